// Stand-in for Crucible (com.cyribex.crucible), the maker's framework, written from its callers:
// sessions read from the game's ZNet, the product registry with capabilities and step-aside
// declarations, the authority that decides whose settings count, settings bound per scope,
// translations, logging and input gates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ZalraRia.Cyribex.Contracts
{
    public static class FeatureOwnerContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
        public static string Id(string feature) => "cyribex.feature-owner." + feature;
    }
}

namespace ZalraRia.Cyribex.Crucible
{
    public enum SessionRole { None, Authority, Client }
    public enum ConfigScope { Cheat, Synced, Administrative, PlayerPreference, Client = PlayerPreference }
    public enum ConfigBlockReason { None, NotRegistered, AwaitingAuthority, ActivationRejected, CompatibilityRejected }
    public enum ConfigValueSource { Local, Server }
    public enum MultiplayerPolicy { Synchronized }
    public enum InputContext { Gameplay }

    public readonly record struct SessionSnapshot(SessionRole Role, bool AuthorityReady, long Generation, string SessionId, long WorldId);
    public readonly record struct ConfigDecision(bool Allowed, ConfigBlockReason Reason, ConfigValueSource Source, bool RequiresServerAmendment);
    public readonly record struct ConfigEntryMetadata(string ProductId, ConfigScope Scope, ConfigDecision Decision);
    public sealed record AmendBatchResult(bool Applied);
    public sealed record SourceMod(string Guid, string Name);

    public sealed record ProductMetadata(string Guid, string Name, Version Version, Version ProtocolVersion,
        Version MinimumPeerProtocol, MultiplayerPolicy Policy, string Family);

    [BepInPlugin("com.cyribex.crucible", "Crucible", "0.3.33")]
    public sealed class Plugin : BaseUnityPlugin
    {
        static ZNet seen;
        static long generation, syncedGeneration = -1;
        static string sessionId = "";

        public static bool IsReady { get; private set; }
        public static CrucibleServices Services { get; } = new CrucibleServices();
        internal static ManualLogSource Log { get; private set; }

        /// <summary>No ZNet: no session. A server or single-player world is its own authority; a
        /// client's authority is ready once the server's sync of this session has arrived.</summary>
        public static SessionSnapshot Session
        {
            get
            {
                var net = ZNet.instance;
                if (net == null) return new SessionSnapshot(SessionRole.None, false, generation, "", 0);
                if (!ReferenceEquals(net, seen))
                {
                    seen = net;
                    generation++;
                    sessionId = Guid.NewGuid().ToString("N");
                }
                var role = net.IsServer() ? SessionRole.Authority : SessionRole.Client;
                return new SessionSnapshot(role, role == SessionRole.Authority || syncedGeneration == generation, generation, sessionId, net.GetWorldUID());
            }
        }

        void Awake()
        {
            Log = Logger;
            SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
            IsReady = true;
        }

        void OnDestroy()
        {
            IsReady = false;
            SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;
        }

        static void OnSynchronized(object sender, ConfigurationSynchronizationEventArgs args) =>
            syncedGeneration = Session.Generation;
    }

    public sealed class CrucibleServices
    {
        internal readonly Dictionary<string, ProductRegistration> products = new Dictionary<string, ProductRegistration>();
        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (products.ContainsKey(metadata.Guid)) throw new InvalidOperationException(metadata.Guid + " is already registered");
            return products[metadata.Guid] = new ProductRegistration(metadata);
        }
    }

    public sealed class ProductRegistration : IDisposable
    {
        internal ProductRegistration(ProductMetadata metadata) => Metadata = metadata;
        public ProductMetadata Metadata { get; }
        public bool Disposed { get; private set; }
        public bool IsActive => !Disposed && CyribexAuthority.ProductActive(Metadata.Guid, out _);

        public void AddCapability<T>(string id, Version version, T value) =>
            Plugin.Services.Capabilities.entries.Add((this, id, version, value));

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            Plugin.Services.products.Remove(Metadata.Guid);
            Plugin.Services.Capabilities.entries.RemoveAll(e => e.Owner == this);
        }
    }

    public sealed class CapabilityRegistry
    {
        internal readonly List<(ProductRegistration Owner, string Id, Version Version, object Value)> entries =
            new List<(ProductRegistration, string, Version, object)>();

        /// <summary>The newest capability of that id with the same major and at least that minor version.</summary>
        public bool TryResolve<T>(string id, Version version, out T value)
        {
            var found = entries.Where(e => e.Id == id && e.Version.Major == version.Major && e.Version >= version && e.Value is T)
                .OrderByDescending(e => e.Version).Select(e => e.Value).FirstOrDefault();
            value = found is T typed ? typed : default;
            return found is T;
        }
    }

    public sealed class StepAsideRegistry
    {
        internal readonly Dictionary<string, List<SourceMod>> declared = new Dictionary<string, List<SourceMod>>();
        internal readonly Dictionary<(string, string), SourceMod> reported = new Dictionary<(string, string), SourceMod>();

        public IReadOnlyList<SourceMod> Declared(string productId) =>
            declared.TryGetValue(productId, out var mods) ? mods : new List<SourceMod>();
    }

    public static class CyribexStepAside
    {
        public static void Declare(string productId, string productName, IEnumerable<SourceMod> mods) =>
            Plugin.Services.StepAside.declared[productId] = mods.ToList();

        /// <summary>Shows and logs the product's translated notice that a module steps aside for a mod.</summary>
        public static void ReportModule(string productId, string module, SourceMod source, string translations, string key)
        {
            Plugin.Services.StepAside.reported[(productId, module)] = source;
            var text = CyribexTranslations.For(translations)?.Format(key, source.Name) ?? key;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
            Plugin.Log?.LogInfo(productId + "/" + module + ": " + text);
        }

        public static void WithdrawModule(string productId, string module) =>
            Plugin.Services.StepAside.reported.Remove((productId, module));
    }

    public static class CyribexAuthority
    {
        /// <summary>Registered and, on a client, run by the server at a version the product's
        /// network strictness accepts.</summary>
        public static bool ProductActive(string guid, out ConfigBlockReason reason)
        {
            reason = ConfigBlockReason.None;
            if (!Plugin.IsReady || !Plugin.Services.products.TryGetValue(guid, out var product)) reason = ConfigBlockReason.NotRegistered;
            else if (Plugin.Session.Role != SessionRole.Client) return true;
            else if (!Plugin.Session.AuthorityReady) reason = ConfigBlockReason.AwaitingAuthority;
            else if (!SynchronizationManager.Instance.ServerPlugins.TryGetValue(guid, out var server)) reason = ConfigBlockReason.ActivationRejected;
            else if (!Compatible(guid, product.Metadata.Version, server)) reason = ConfigBlockReason.CompatibilityRejected;
            return reason == ConfigBlockReason.None;
        }

        static bool Compatible(string guid, Version own, Version server)
        {
            var strictness = Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance != null
                ? info.Instance.GetType().GetCustomAttribute<NetworkCompatibilityAttribute>()?.EnforceSameVersion ?? VersionStrictness.None
                : VersionStrictness.None;
            return strictness == VersionStrictness.None
                || own.Major == server.Major && (strictness == VersionStrictness.Major
                    || own.Minor == server.Minor && (strictness == VersionStrictness.Minor || own.Build == server.Build));
        }

        /// <summary>On a client the server-owned scopes take the server's values and are amended there.</summary>
        public static ConfigDecision Decide(string guid, ConfigScope scope)
        {
            var allowed = ProductActive(guid, out var reason);
            var server = scope != ConfigScope.PlayerPreference && Plugin.Session.Role == SessionRole.Client;
            return new ConfigDecision(allowed, reason, server ? ConfigValueSource.Server : ConfigValueSource.Local, server);
        }
    }

    public static class CyribexConfig
    {
        static readonly Dictionary<ConfigEntryBase, (string Product, ConfigScope Scope)> bound = new Dictionary<ConfigEntryBase, (string, ConfigScope)>();
        static readonly Dictionary<ConfigFile, int> schemas = new Dictionary<ConfigFile, int>();

        public static void EnsureSchema(ConfigFile file, int version) => schemas[file] = version;
        internal static int SchemaVersion(ConfigFile file) => schemas.TryGetValue(file, out var v) ? v : 0;

        static string ProductOf(ConfigFile file) =>
            Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Instance != null && i.Instance.Config == file)?.Metadata.GUID ?? "";

        /// <summary>Server-owned scopes are tagged admin-only, so the server's sync writes them.</summary>
        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value, ConfigDescription description, ConfigScope scope)
        {
            var tags = description.Tags;
            if (scope != ConfigScope.PlayerPreference) tags = tags.Append(new ConfigurationManagerAttributes { IsAdminOnly = true }).ToArray();
            var entry = file.Bind(section, key, value, new ConfigDescription(description.Description, description.AcceptableValues, tags));
            bound[entry] = (ProductOf(file), scope);
            return entry;
        }

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value, string description, ConfigScope scope) =>
            Bind(file, section, key, value, new ConfigDescription(description), scope);

        public static ConfigEntry<bool> BindCheat(ConfigFile file, string section, string key, bool value, string description) =>
            Bind(file, section, key, value, description, ConfigScope.Cheat);

        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T value, string description, ConfigScope scope) =>
            Bind(file, section, key, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { Browsable = false }), scope);

        public static T Effective<T>(ConfigEntry<T> entry, string guid, ConfigScope scope) =>
            Effective(entry, guid, scope, (T)entry.DefaultValue);

        public static T Effective<T>(ConfigEntry<T> entry, string guid, ConfigScope scope, T fallback) =>
            CyribexAuthority.Decide(guid, scope).Allowed ? entry.Value : fallback;

        /// <summary>The decision follows the scope an entry is tracked under while it is blocked.</summary>
        public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigEntryMetadata metadata)
        {
            metadata = default;
            if (entry == null || !bound.TryGetValue(entry, out var b)) return false;
            var scope = CyribexBlockedOptions.TrackedScope(entry) ?? b.Scope;
            metadata = new ConfigEntryMetadata(b.Product, b.Scope, CyribexAuthority.Decide(b.Product, scope));
            return true;
        }

        static bool Editable(ConfigEntryBase entry, string guid) =>
            TryGetMetadata(entry, out var m) && m.ProductId == guid && m.Decision.Allowed && !m.Decision.RequiresServerAmendment;

        public static bool Amend<T>(ConfigEntry<T> entry, string guid, ConfigScope scope, T value)
        {
            if (!Editable(entry, guid)) return false;
            entry.Value = value;
            return true;
        }

        /// <summary>Runs the change only while every entry may be edited on this machine.</summary>
        public static AmendBatchResult AmendBatch(string guid, IReadOnlyList<ConfigEntryBase> entries, Action change, Action applied)
        {
            if (!entries.All(e => Editable(e, guid))) return new AmendBatchResult(false);
            change();
            applied?.Invoke();
            return new AmendBatchResult(true);
        }
    }

    public static class CyribexBlockedOptions
    {
        static readonly Dictionary<ConfigEntryBase, ConfigScope> tracked = new Dictionary<ConfigEntryBase, ConfigScope>();
        public static void Track(string guid, ConfigEntryBase entry, ConfigScope scope, bool hideWhenBlocked = false) => tracked[entry] = scope;
        public static void Untrack(ConfigEntryBase entry) => tracked.Remove(entry);
        internal static ConfigScope? TrackedScope(ConfigEntryBase entry) => tracked.TryGetValue(entry, out var s) ? s : null;
    }

    public static class CyribexHeadless
    {
        public static bool AllowsUi => !Environment.GetCommandLineArgs().Any(a => a == "-nographics" || a == "-batchmode");
    }

    public sealed class CyribexLog
    {
        readonly ManualLogSource source;
        CyribexLog(ManualLogSource source) => this.source = source;
        public static CyribexLog For(ManualLogSource source, string name) => new CyribexLog(source);
        public void Info(string text) => source.LogInfo(text);
        public void Warning(string text) => source.LogWarning(text);
        public void Error(string text) => source.LogError(text);
    }

    public static class CyribexInput
    {
        public static bool GamepadActive => ZInput.IsGamepadActive();
        public static bool Allows(InputContext context) => !global::Console.IsVisible();
    }

    public static class CyribexLanguages
    {
        internal static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["en"] = "English", ["de"] = "German", ["fr"] = "French", ["es"] = "Spanish", ["pl"] = "Polish", ["ru"] = "Russian"
        };
        public static IEnumerable<string> Supported => Names.Keys;
    }

    public sealed record ProductTranslations(string ProductId, IReadOnlyDictionary<string, string> Languages);

    /// <summary>A product's flat JSON catalogues: the game's language first, then English, then the key.</summary>
    public sealed class CyribexTranslations : IDisposable
    {
        static readonly Dictionary<string, CyribexTranslations> registered = new Dictionary<string, CyribexTranslations>();
        readonly string product;
        readonly Func<string> language;
        readonly Dictionary<string, Dictionary<string, string>> catalogs = new Dictionary<string, Dictionary<string, string>>();
        string current = "en";

        CyribexTranslations(string product, Func<string> language) { this.product = product; this.language = language ?? GameLanguage; }

        public static CyribexTranslations Register(BepInPlugin owner, ProductTranslations translations, Func<string> language, ManualLogSource log)
        {
            var result = new CyribexTranslations(translations.ProductId, language);
            foreach (var pair in translations.Languages)
            {
                try { result.catalogs[pair.Key] = JsonSerializer.Deserialize<Dictionary<string, string>>(pair.Value); }
                catch (JsonException e) { log?.LogWarning(owner.Name + " translation " + pair.Key + " unreadable: " + e.Message); }
            }
            result.Update();
            return registered[translations.ProductId] = result;
        }

        internal static CyribexTranslations For(string product) => registered.TryGetValue(product, out var t) ? t : null;

        public static string GameLanguage()
        {
            var name = Localization.instance.GetSelectedLanguage();
            return CyribexLanguages.Names.FirstOrDefault(p => p.Value == name).Key ?? "en";
        }

        public void Update() => current = language();

        public string Text(string key) =>
            catalogs.TryGetValue(current, out var own) && own.TryGetValue(key, out var text) ? text
            : catalogs.TryGetValue("en", out var english) && english.TryGetValue(key, out text) ? text : key;

        public string Format(string key, params object[] values)
        {
            try { return string.Format(CultureInfo.InvariantCulture, Text(key), values); }
            catch (FormatException) { return Text(key); }
        }

        public string Token(string key) => product + "_" + key;

        public void Dispose()
        {
            if (For(product) == this) registered.Remove(product);
        }
    }
}
