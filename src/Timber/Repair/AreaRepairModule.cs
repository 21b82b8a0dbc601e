/*
 * After a successful hammer repair by the local player, also repairs every damaged piece within
 * the synced Area Repair radius of the repaired one; the default radius of 0 turns this off.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using TimberPlugin = ZalraRia.Timber.Runtime.Plugin;

namespace Timber.Repair {
	/// <summary>A hammer repair also repairs the damaged pieces within the Area Repair radius.</summary>
	public static class AreaRepairModule {
		static ConfigEntry<float> radius;

		public static void Initialize(ConfigFile config) {
			radius = CyribexConfig.Bind(config, "Repair", "Area Repair", 0f,
				new ConfigDescription("Radius in metres around a repaired piece whose damaged pieces are repaired too; 0 turns it off.",
					new AcceptableValueRange<float>(0f, 50f)), ConfigScope.Synced);
			CyribexBlockedOptions.Track(TimberPlugin.Guid, radius, ConfigScope.Synced);
		}

		public static void Reset() {
			if (radius != null) CyribexBlockedOptions.Untrack(radius);
			radius = null;
		}

		[HarmonyPatch(typeof(Player), nameof(Player.Repair))]
		static class Hammer {
			static void Postfix(Player __instance, Piece piece, bool __result) {
				// Only successful repairs by the local player count. Nothing happens before
				// Initialize, after Reset or while the plugin is inactive.
				if (!__result || radius == null || !TimberPlugin.Active || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
				float range = CyribexConfig.Effective(radius, TimberPlugin.Guid, ConfigScope.Synced);
				if (range <= 0f) return;
				// Distance is measured between piece positions, over a copied list; with a radius
				// of 10, a damaged wall 9.5 m from the repaired piece is repaired too.
				foreach (WearNTear wear in WearNTear.GetAllInstances().ToArray())
					if (wear.GetHealthPercentage() < 1f && Vector3.Distance(wear.transform.position, piece.transform.position) <= range)
						wear.Repair();
			}
		}
	}
}
