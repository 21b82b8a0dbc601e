/*
 * Decides whether the build camera may run alongside competing camera mods. Initialize binds the
 * settings, ResolveSources inspects loaded plugins to pick a blocking competitor, and Tick follows
 * OpenKeep's Enabled option, exits the camera when it is not Allowed and reports the step-aside
 * once per session. Reset undoes all of it so the sequence can run again.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace Timber.Camera {
	public static class CameraModule {
		public const string Section = "Build Camera";
		public const string NoStation = "camera_no_station";
		public const string EntryNeeds = "camera_entry_needs";
		public const string Resting = "camera_resting";
		public const string Comfort = "camera_comfort";

		static CameraBindings bindings;
		static bool sourcesReady;
		static SourceMod blocked;
		static SourceMod openkeepSource;
		static ConfigEntry<bool> openkeepEnabled;
		static bool carturPresent;
		static long noticedSession = -1;

		/// <summary>
		/// sourcesReady stays false until ResolveSources runs, so the camera is unavailable before
		/// then.
		/// </summary>
		public static bool Allowed =>
			sourcesReady && blocked == null && ZalraRia.Timber.Runtime.Plugin.Active &&
			ZalraRia.Timber.Runtime.Plugin.AllowsUi && CameraSettings.Enabled.Value;

		public static void Initialize(ConfigFile config) {
			bindings = new CameraBindings(config);
			CameraSettings.Bind(bindings);
			CameraPrefs.Bind(bindings);
		}

		public static void ResolveSources() {
			var cartur = new SourceMod("com.veyrin.valheim.carturbuildcamera", "Cartur's Build Camera");
			var hammers = new SourceMod("Toralf.BuildCameraCHE", "Build Camera Custom Hammers Edition");
			var openkeep = new SourceMod("brindleteam.openkeep", "OpenKeep Build Camera");

			// An empty declaration list for this GUID marks the first resolve, so competitors are
			// declared only once.
			bool firstResolve = ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.Declared("com.cyribex.timber").Count == 0;
			if (firstResolve) CyribexStepAside.Declare("com.cyribex.timber", "Timber",
				new[] { cartur, hammers, openkeep, new SourceMod("com.veyrin.valheim.carturflooring", "Cartur's Flooring") });
			bool cartFound = Chainloader.PluginInfos.ContainsKey(cartur.Guid);
			bool hamFound = Chainloader.PluginInfos.ContainsKey(hammers.Guid);
			// Cartur's camera and the Custom Hammers edition always block, Cartur winning when
			// both are loaded; OpenKeep is only considered when neither is present.
			carturPresent = cartFound || hamFound;
			if (carturPresent) {
				blocked = cartFound ? cartur : hammers;
			} else if (Chainloader.PluginInfos.TryGetValue(openkeep.Guid, out var openkeepInfo)) {
				BaseUnityPlugin instance = openkeepInfo.Instance;
				openkeepSource = openkeep;
				// Without a plugin instance or matching entry, openkeepEnabled stays null and
				// OpenKeep is treated as enabled, so it blocks.
				if (instance != null)
					instance.Config.TryGetEntry(new ConfigDefinition("11. Build Camera", "Enabled"), out openkeepEnabled);
				if (openkeepEnabled == null || openkeepEnabled.Value) blocked = openkeep;
			}

			sourcesReady = true;
		}

		public static void Tick() {
			// Only OpenKeep can change at runtime; resetting noticedSession makes a newly blocking
			// state report again.
			if (!carturPresent && openkeepSource != null) {
				SourceMod now = openkeepEnabled == null || openkeepEnabled.Value ? openkeepSource : null;
				if (now != blocked) {
					blocked = now;
					noticedSession = -1;
					// Withdrawing, not leaving the resolved value behind, so a
					// bundle that was bowing out can come back as the owner the
					// moment the competitor's checkbox is unticked.
					if (blocked == null) CyribexStepAside.WithdrawModule("com.cyribex.timber", "camera");
				}
			}

			if (!Allowed || Player.m_localPlayer == null) CameraState.Exit();
			// noticedSession holds the generation last reported, so a new session or a reset to -1
			// triggers exactly one more report.
			if (blocked != null && Player.m_localPlayer != null && noticedSession != ZalraRia.Cyribex.Crucible.Plugin.Session.Generation) {
				noticedSession = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
				CyribexStepAside.ReportModule("com.cyribex.timber", "camera", blocked, "timber",
					"step_aside_camera");
			}
		}

		/// <summary>
		/// Prefers a KitNotice when the source registration and Crucible UI are active, otherwise
		/// falls back to MessageHud's centre message.
		/// </summary>
		public static void Center(string text) {
			if (ZalraRia.Timber.Runtime.Plugin.AllowsUi && MessageHud.instance != null) {
				ProductRegistration source = ZalraRia.Timber.Runtime.Plugin.Source;
				if (source != null && source.IsActive && CrucibleUiPlugin.Active) {
					KitNotices.Show(source, new KitNotice(text, KitNoticeKind.Information, "", 0, null, true,
						false, true));
					return;
				}
				MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false);
			}
		}

		public static void Reset() {
			CameraState.Exit();
			CameraPickupHud.Reset();
			CircletLight.Reset();
			CircletSource.Reset();
			bindings?.Dispose();
			bindings = null;
			if (ZalraRia.Cyribex.Crucible.Plugin.IsReady)
				CyribexStepAside.WithdrawModule("com.cyribex.timber", "camera");
			openkeepSource = null; openkeepEnabled = null; carturPresent = false; sourcesReady = false; blocked = null;
			noticedSession = -1;
		}
	}
}
