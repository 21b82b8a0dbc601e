/*
 * The prefixes on ghost placement and piece removal raise a thread-static depth counter, and their
 * finalizers lower it. While the counter is above zero, the no-build location check returns false
 * without running.
 */
using HarmonyLib;

namespace ZalraRia.Timber.Runtime;

/// <summary>Lets the local player place and remove pieces inside no-build locations when enabled.</summary>
public static class BuildEverywhereRuntime
{
    /// <summary>
    /// This is a counter rather than a flag, so when a nested guarded call closes first, the outer
    /// one stays open.
    /// </summary>
    [System.ThreadStatic] private static int depth;

    private static bool Open(global::Player player)
    {
        if (player == null || !ReferenceEquals(player, global::Player.m_localPlayer) ||
            !Plugin.BuildEverywhere) return false;
        depth++;
        return true;
    }

    private static void Close(bool opened)
    {
        if (opened && depth > 0) depth--;
    }

    [HarmonyPatch(typeof(global::Player), nameof(global::Player.UpdatePlacementGhost))]
    private static class Ghost
    {
        private static void Prefix(global::Player __instance, out bool __state)
        {
            // __state records whether this call opened, so the finalizer closes only what it
            // opened.
            __state = Open(__instance);
        }

        private static System.Exception Finalizer(bool __state, System.Exception __exception)
        {
            // Finalizers run even when the original throws, so an exception cannot leave the check
            // disabled, and the exception is passed on unchanged.
            Close(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(global::Player), nameof(global::Player.RemovePiece))]
    private static class Remove
    {
        private static void Prefix(global::Player __instance, out bool __state)
        {
            __state = Open(__instance);
        }

        private static System.Exception Finalizer(bool __state, System.Exception __exception)
        {
            Close(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(global::Location), nameof(global::Location.IsInsideNoBuildLocation))]
    private static class Zone
    {
        private static bool Prefix(ref bool __result)
        {
            if (depth == 0) return true;
            __result = false;
            return false;
        }
    }
}
