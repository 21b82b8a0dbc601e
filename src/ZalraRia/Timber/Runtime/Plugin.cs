/*
 * Registers the Timber product with the Crucible host, binds three cheat toggles and hands the
 * shared config file to the camera, repair, fires, lock and import modules, then applies the
 * assembly's Harmony patches. Ready is set only at the end of Awake, and any exception there sends
 * control to Shutdown, which reverses the setup. Start and Update both return early unless Ready
 * is set, so modules are not ticked after a rejected startup. The static FreeBuild,
 * BuildEverywhere and IgnoreSupport properties combine Ready, product activation and the
 * authority-resolved cheat value into one bool.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using CyribexPlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Timber.Runtime
{
    [BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.33")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.22")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.timber";
        public const string Name = "Timber";
        public const string Version = "0.2.3";
        public const string Family = "Forge";

        /// <summary>
        /// Generation of the last session that showed the "off, no server" notice; starting at -1
        /// lets Update show that notice at most once per session generation.
        /// </summary>
        private long noticedSession = -1;
        private ProductRegistration registration;
        private Harmony harmony;
        private CyribexLog log;

        /// <summary>
        /// Finds the loaded plugin instance by Guid through the Chainloader; it yields null when
        /// the plugin is not loaded or when Shutdown has cleared the registration.
        /// </summary>
        internal static ProductRegistration Source => Chainloader.PluginInfos.TryGetValue(Guid, out var info) ? (info.Instance as Plugin)?.registration : null;
        internal static CyribexLog Log { get; private set; }
        public static ReferenceImport Importer { get; private set; }
        public static PlayerSettingsLocks PlayerLocks { get; private set; }

        public static bool Ready { get; private set; }
        public static bool AllowsUi { get; private set; }
        public static ConfigEntry<bool> IgnoreSupportSetting { get; private set; }
        public static ConfigEntry<bool> FreeBuildSetting { get; private set; }
        /// <summary>
        /// Active is checked first, so a blocked product reports false even if the toggle is on;
        /// the null check covers reads before Awake binds the entry and after Shutdown clears it.
        /// </summary>
        public static bool FreeBuild => Active
            && FreeBuildSetting != null
            && CyribexConfig.Effective(FreeBuildSetting, Guid, ConfigScope.Cheat);
        public static ConfigEntry<bool> BuildEverywhereSetting { get; private set; }
        public static bool BuildEverywhere => Active
            && BuildEverywhereSetting != null
            && CyribexConfig.Effective(BuildEverywhereSetting, Guid, ConfigScope.Cheat);
        // Master gate for every Timber feature except the local-only lock files:
        public static bool Active => Ready && CyribexAuthority.ProductActive(Guid, out _);
        // Build-check gate only; rain/fire/damage endure regardless of support.
        public static bool IgnoreSupport => Active
            && IgnoreSupportSetting != null
            && CyribexConfig.Effective(IgnoreSupportSetting, Guid, ConfigScope.Cheat);

        private void Awake()
        {
            log = CyribexLog.For(Logger, Name);
            Log = log;
            try
            {
                // Throwing here reaches the catch below, which runs Shutdown and leaves Ready
                // false.
                if (!CyribexPlugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
                registration = CyribexPlugin.Services.Register(new ProductMetadata(
                    Guid, Name, System.Version.Parse(Version), new Version(0, 1), new Version(0, 1),
                    MultiplayerPolicy.Synchronized, Family));
                AllowsUi = CyribexHeadless.AllowsUi;
                CyribexConfig.EnsureSchema(Config, 1);
                IgnoreSupportSetting = CyribexConfig.BindCheat(Config, "Cheats", "Ignore Support", false,
                    "Pieces placed while enabled keep standing without support after it is disabled. Existing pieces are " +
                    "unchanged. Does not prevent rain, fire or attack damage.");
                // Each cheat entry is tracked under cheat scope here, and Shutdown untracks it
                // before clearing the property.
                CyribexBlockedOptions.Track(Guid, IgnoreSupportSetting, ConfigScope.Cheat);
                FreeBuildSetting = CyribexConfig.BindCheat(Config, "Cheats", "Free Build", false,
                    "Hammer pieces (including ships) cost no materials. Pieces must still be learned. Station, DLC and " +
                    "placement checks remain. Does not enable the game no-cost debug mode.");
                CyribexBlockedOptions.Track(Guid, FreeBuildSetting, ConfigScope.Cheat);
                BuildEverywhereSetting = CyribexConfig.BindCheat(Config, "Cheats", "Build Everywhere", false,
                    "Place and remove pieces inside no-build zones (dungeons, villages, boss altars). Wards, stations, " +
                    "support and the other placement checks still apply.");
                CyribexBlockedOptions.Track(Guid, BuildEverywhereSetting, ConfigScope.Cheat);
                TimberText.Initialize(Info.Metadata, Logger);
                global::Timber.Camera.CameraModule.Initialize(Config);
                global::Timber.Repair.AreaRepairModule.Initialize(Config);
                global::Timber.Flooring.FiresRuntime.Initialize(Config);
                // The PlayerSettingsLocks constructor reads file.Keys once, so only entries
                // already bound to Config can be locked; constructing it after the module
                // Initialize calls lets their entries be candidates.
                PlayerLocks = new PlayerSettingsLocks(Config, log);
                Importer = new ReferenceImport(Config);
                CommandManager.Instance.AddConsoleCommand(new TimberCommand());
                // The lambda runs on every diagnostics request, so it reports current state;
                // PlayerLocks can be null after Shutdown, hence the fallback text.
                registration.AddCapability<Func<IReadOnlyList<string>>>(
                    "cyribex.diagnostics." + Guid, new Version(1, 0),
                    () => new[]
                    {
                        "selective support-wear kernel + adopted OpenKeep camera core",
                        $"support cheat: {CyribexAuthority.Decide(Guid, ConfigScope.Cheat).Reason}",
                        $"camera core: {(global::Timber.Camera.CameraModule.Allowed)}",
                        $"Free Build: {FreeBuild}; Build Everywhere: {BuildEverywhere}; reference import registered",
                        $"UI allowed: {AllowsUi}",
                        PlayerLocks?.Describe() ?? "Local locks unavailable",
                        BindingReport.Summary()
                    });
                // Registers a capability under the debug_build feature-owner id whose callback
                // returns true on every call.
                registration.AddCapability<Func<bool>>(FeatureOwnerContract.Id("debug_build"),
                    FeatureOwnerContract.ContractVersion, () => true);
                // Patches go in only after every setting is bound, and Ready becomes true after
                // patching, so the patches' gates read false until this point.
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                Ready = true;
                log.Info("Timber registered: support-wear kernel and build camera core; full backlog remains pending.");
            }
            catch (Exception e) { log.Error("Timber initialization rejected: " + e); Shutdown(); }
        }

        private void Start()
        {
            if (!Ready) return;
            // If source detection fails, Shutdown clears Ready and the check below skips the
            // binding report.
            try { global::Timber.Camera.CameraModule.ResolveSources(); global::Timber.Flooring.FiresRuntime.ResolveSources(); }
            catch (Exception e) { log?.Error("Timber source detection rejected: " + e); Shutdown(); }
            if (!Ready) return;
            try { foreach (var line in BindingReport.Lines(true)) log?.Warning(line); }
            catch (Exception e) { log?.Warning("Binding report unavailable: " + e.GetType().Name); }
        }

        private void Update()
        {
            if (!Ready) return;
            // Tick refreshes the locks at most every half second unless a setting change has
            // marked them dirty.
            PlayerLocks?.Tick();
            TimberText.Tick();
            global::Timber.Camera.CameraModule.Tick();
            global::Timber.Flooring.FiresRuntime.Tick();
            if (AllowsUi) global::Timber.Camera.CameraPickupHud.Tick();
            SessionSnapshot session = CyribexPlugin.Session;
            // Nothing is done until authority is ready, and nothing is repeated for a generation
            // already noticed.
            if (!session.AuthorityReady || noticedSession == session.Generation) return;
            if (CyribexAuthority.ProductActive(Guid, out ConfigBlockReason r)) return;
            // Only activation or compatibility rejection produces the notice; other block reasons
            // leave noticedSession unchanged, so they are checked again on later frames.
            if (r != ConfigBlockReason.ActivationRejected && r != ConfigBlockReason.CompatibilityRejected) return;
            noticedSession = session.Generation;
            string text = TimberText.Text(TimberText.OffNoServer);
            // Without UI or before the HUD exists the notice is only logged.
            if (AllowsUi && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
            log?.Info(text);
        }

        private void OnDestroy() => Shutdown();

        private void Shutdown()
        {
            // Null-conditional calls and cleared fields let OnDestroy call this again after a
            // failed Awake without disposing the same objects twice.
            Ready = false; Importer?.Dispose(); Importer = null; PlayerLocks?.Dispose(); PlayerLocks = null; harmony?.UnpatchSelf(); harmony = null;
            SupportRuntime.Reset(); global::Timber.Repair.AreaRepairModule.Reset(); global::Timber.Camera.CameraModule.Reset();
            global::Timber.Flooring.FiresRuntime.Reset();
            // Untracking mirrors the Track calls in Awake; an entry that was never bound is
            // skipped by the null check.
            if (IgnoreSupportSetting != null) CyribexBlockedOptions.Untrack(IgnoreSupportSetting);
            IgnoreSupportSetting = null;
            if (FreeBuildSetting != null) CyribexBlockedOptions.Untrack(FreeBuildSetting);
            FreeBuildSetting = null;
            if (BuildEverywhereSetting != null) CyribexBlockedOptions.Untrack(BuildEverywhereSetting);
            BuildEverywhereSetting = null;
            TimberText.Shutdown();
            // The registration is released last, after every module has been reset.
            registration?.Dispose(); registration = null;
        }
    }
}
