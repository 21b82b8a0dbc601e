/*
 * Lets fireplaces and smelters be placed on wooden floors when the synced Fires On Floors or
 * Smelters On Floors option is on. It does this by clearing the selected piece's not-on-wood flag
 * around each placement-ghost update and restoring it afterwards. Initialize binds and tracks both
 * options, and ResolveSources later decides whether to step aside for the other flooring mod.
 * Nothing runs until both have happened and the plugin is active. Tick reports the step aside once
 * per session generation, and Reset untracks the options, withdraws the report and returns every
 * field to its starting state.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ZalraRia.Cyribex.Crucible;
using TimberPlugin = ZalraRia.Timber.Runtime.Plugin;

namespace Timber.Flooring {
	/// <summary>
	/// Fires and smelters on wooden floors. Steps aside while the other flooring mod is loaded.
	/// </summary>
	public static class FiresRuntime {
		public const string Section = "Flooring";
		const string OtherFlooring = "com.veyrin.valheim.carturflooring";

		static ConfigEntry<bool> fires;
		static ConfigEntry<bool> smelters;
		/// <summary>
		/// Stays false until ResolveSources runs, so Running is false and the patch does nothing
		/// before the other mod has been looked for.
		/// </summary>
		static bool sourcesReady;
		/// <summary>
		/// Non-null means this module steps aside. If the other mod is loaded but not among the
		/// declared step-asides, this stays null and the module runs anyway.
		/// </summary>
		static SourceMod blocked;
		/// <summary>
		/// The last session generation already reported; Reset puts it back to -1 along with the
		/// other fields.
		/// </summary>
		static long noticedSession = -1;

		static bool Running => sourcesReady && blocked == null && TimberPlugin.Active;
		/// <summary>
		/// A null entry, before Initialize or after Reset, counts as off. Otherwise the value comes
		/// from CyribexConfig.Effective in the synced scope rather than from the local entry alone.
		/// </summary>
		static bool On(ConfigEntry<bool> entry) => entry != null && CyribexConfig.Effective(entry, TimberPlugin.Guid, ConfigScope.Synced);

		public static bool SmeltersActive => Running && On(smelters);

		public static void Initialize(ConfigFile config) {
			fires = CyribexConfig.Bind(config, Section, "Fires On Floors", false,
				"Fires may be placed on wooden floors.", ConfigScope.Synced);
			smelters = CyribexConfig.Bind(config, Section, "Smelters On Floors", false,
				"Smelters may be placed on wooden floors and keep standing there without support.", ConfigScope.Synced);
			CyribexBlockedOptions.Track(TimberPlugin.Guid, fires, ConfigScope.Synced);
			CyribexBlockedOptions.Track(TimberPlugin.Guid, smelters, ConfigScope.Synced);
		}

		public static void ResolveSources() {
			blocked = Chainloader.PluginInfos.ContainsKey(OtherFlooring)
				? ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.Declared(TimberPlugin.Guid).FirstOrDefault(m => m.Guid == OtherFlooring)
				: null;
			sourcesReady = true;
		}

		/// <summary>Reports the step aside once per session generation.</summary>
		public static void Tick() {
			long session = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
			// Nothing is reported while not blocked or before a local player exists. The
			// comparison with noticedSession keeps it to one report per generation.
			if (blocked == null || Player.m_localPlayer == null || noticedSession == session) return;
			noticedSession = session;
			CyribexStepAside.ReportModule(TimberPlugin.Guid, "flooring", blocked, "timber", "step_aside_flooring");
		}

		public static void Reset() {
			if (fires != null) CyribexBlockedOptions.Untrack(fires);
			if (smelters != null) CyribexBlockedOptions.Untrack(smelters);
			// Withdrawal is skipped when the Cyribex plugin isn't ready, but the fields below are
			// cleared either way.
			if (ZalraRia.Cyribex.Crucible.Plugin.IsReady) CyribexStepAside.WithdrawModule(TimberPlugin.Guid, "flooring");
			fires = smelters = null; blocked = null; sourcesReady = false; noticedSession = -1;
		}

		/// <summary>Lifts the piece's not-on-wood rule for the one placement check.</summary>
		[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
		static class Placement {
			/// <summary>
			/// __state carries the piece whose flag was cleared over to the Finalizer; null means
			/// there is nothing to restore.
			/// </summary>
			static void Prefix(Player __instance, out Piece __state) {
				__state = null;
				Piece piece = __instance.GetSelectedPiece();
				if (piece == null || !piece.m_notOnWood || !Running) return;
				// A fireplace needs the fire option and a smelter needs the smelter option; a
				// piece with neither component keeps its rule.
				if (!(piece.GetComponent<Fireplace>() != null && On(fires) || piece.GetComponent<Smelter>() != null && On(smelters))) return;
				// This edits the selected piece itself, so the flag must be put back after the
				// check, or the piece would stay allowed on wood.
				piece.m_notOnWood = false;
				__state = piece;
			}

			/// <summary>
			/// A Harmony finalizer runs even when UpdatePlacementGhost throws, so the flag is
			/// restored in every case. Returning the incoming exception lets it propagate
			/// unchanged.
			/// </summary>
			static Exception Finalizer(Piece __state, Exception __exception) {
				if (__state != null) __state.m_notOnWood = true;
				return __exception;
			}
		}
	}
}
