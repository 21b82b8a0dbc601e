using System;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Timber.Runtime
{
    // Build-only free building. Two server-sourced gates in the client's own
    // affordability loop: empty requirements for the preview's status refresh,
    // and a payment skip when the queued requirement is one the local placement
    // already priced to zero. Repair/upgrade calls use other requirement arrays,
    // so they remain paid.
    public static class FreeBuildRuntime
    {
        private static ObjectDB foundIn;
        private static PieceTable hammer;

        private static readonly Piece.Requirement[] Empty = Array.Empty<Piece.Requirement>();

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        private static class Requirements
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, Piece piece, Player.RequirementMode mode, out RequirementState __state)
            {
                __state = default;
                // IsKnown queries keep their real costs. Together with the recipe check in Free,
                // unlearned pieces stay unavailable.
                if (mode == Player.RequirementMode.IsKnown || !Free(__instance, piece)) return;
                __state.Before = piece.m_resources;
                __state.Changed = true;
                // Swaps in the shared Empty array so the finalizer can tell by reference whether
                // anything else replaced it since.
                piece.m_resources = Empty;
            }

            // If vanilla throws after the swap, put the real costs back.
            [HarmonyFinalizer]
            private static Exception Finalizer(Piece piece, RequirementState __state, Exception __exception)
            {
                // Runs on normal return too, so the swap lasts for this one call. The real array
                // is restored only if m_resources still holds Empty.
                if (__state.Changed && piece != null && piece.m_resources == Empty)
                    piece.m_resources = __state.Before;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class Payment
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel)
            {
                // Nonzero quality levels are upgrades, so they stay paid.
                if (qualityLevel != 0) return true;
                var piece = __instance.GetSelectedPiece();
                // Skips payment only for the selected piece's own array. Any other array is paid,
                // even one with equal contents.
                return !Free(__instance, piece) || !ReferenceEquals(requirements, piece.m_resources);
            }
        }

        public struct RequirementState
        {
            // The piece's real array; null means the real, empty costs.
            public Piece.Requirement[] Before;
            public bool Changed;
        }

        /// <summary>
        /// Only the local player, only learned recipes, and only pieces from the hammer's table.
        /// </summary>
        private static bool Free(Player player, Piece piece)
        {
            if (!Plugin.FreeBuild || player == null || player != Player.m_localPlayer || piece == null
                || !player.IsRecipeKnown(piece.m_name))
                return false;
            var table = HammerTable();
            return table != null && table.m_pieces.Contains(piece.gameObject);
        }

        private static PieceTable HammerTable()
        {
            var items = ObjectDB.instance;
            if (items == null) return null;
            // Looks the table up again when ObjectDB is replaced. A failed lookup leaves foundIn
            // null, so the next call retries.
            if (!ReferenceEquals(items, foundIn) || hammer == null)
            {
                var prefab = items.GetItemPrefab("Hammer");
                hammer = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                foundIn = hammer != null ? items : null;
            }
            return hammer;
        }
    }
}
