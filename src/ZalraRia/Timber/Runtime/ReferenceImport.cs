/*
 * Imports settings from four other mods' BepInEx config files into Timber's own config through a
 * preview-then-apply flow, registered with the Cyribex conversion system and also reachable from
 * the console. Preview reads and hashes the source file, maps its keys onto Timber targets, and
 * keeps only valid values that differ from the current ones. It also records hashes of the source
 * and target and the session generation. Apply rechecks every one of these through Admission
 * before the batch amendment, inside it, and again at each validate, backup and write step. The
 * same file holds Harmony patches that suspend no-support wear for protected pieces and smelters,
 * the "timber" console command, and a client session receipt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using Jotunn.Configs;
using Jotunn.Entities;

namespace ZalraRia.Timber.Runtime
{
    /// <summary>
    /// Must be built on the thread that will use it: Check compares later calls against the thread
    /// captured here, and Dispose unregisters every conversion this instance added.
    /// </summary>
    public sealed class ReferenceImport : IDisposable
    {
        /// <summary>
        /// Keyed by the id users type in the command. File is resolved under the BepInEx config
        /// folder, and Product and Display are passed to the registration. Display also names the
        /// converter built in Preview.
        /// </summary>
        static readonly Dictionary<string, (string File, string Product, string Display)> Sources = new(StringComparer.Ordinal)
        {
            ["cartur"] = ("com.veyrin.valheim.carturbuildcamera.cfg", "com.veyrin.valheim.carturbuildcamera", "Cartur Build Camera"),
            ["toralf"] = ("Toralf.BuildCameraCHE.cfg", "Toralf.BuildCameraCHE", "Build Camera Custom Hammers Edition"),
            ["flooring"] = ("com.veyrin.valheim.carturflooring.cfg", "com.veyrin.valheim.carturflooring", "Cartur Flooring"),
            ["openkeep"] = ("brindleteam.openkeep.cfg", "brindleteam.openkeep", "OpenKeep")
        };
        /// <summary>
        /// registrations holds the handles returned by Register so Dispose can undo them; console
        /// caches the last preview per id for the "apply" command.
        /// </summary>
        readonly ConfigFile config; readonly List<IDisposable> registrations = new();
        readonly Dictionary<string, PreviewDocument> console = new(StringComparer.Ordinal); readonly int thread = Thread.CurrentThread.ManagedThreadId;
        bool disposed;
        /// <summary>
        /// Registers one conversion per source. Its availability check turns false once disposed or
        /// when the source file is absent, and its apply callback routes to Apply.
        /// </summary>
        public ReferenceImport(ConfigFile config)
        {
            this.config = config;
            foreach (var source in Sources)
            {
                var id = source.Key;
                registrations.Add(CyribexConversion.Register(new(
                    "timber." + id,
                    "com.cyribex.timber",
                    source.Value.Product,
                    source.Value.Display,
                    () => !disposed && File.Exists(PathFor(id)),
                    () => Preview(id),
                    (document, resolutions, backup) =>
                    {
                        // The callback refuses to run unless the caller asks for a backup of the
                        // target.
                        if (!backup) throw new InvalidOperationException("Timber imports require a target backup.");
                        return Apply(document as PreviewDocument ?? throw new ArgumentException("Wrong Timber preview"), resolutions);
                    })));
            }
        }
        /// <summary>
        /// An id missing from Sources throws from the dictionary lookup, so callers check Sources
        /// first.
        /// </summary>
        string PathFor(string id) => Path.Combine(Paths.ConfigPath, Sources[id].File);
        /// <summary>
        /// Every public entry point runs through here: a disposed importer, a foreign thread or an
        /// unready plugin all throw before any file is touched.
        /// </summary>
        void Check()
        {
            if (disposed || thread != Thread.CurrentThread.ManagedThreadId || !Plugin.Ready)
                throw new InvalidOperationException("Timber importer is unavailable on this thread.");
        }
        /// <summary>
        /// Safe to call twice. Clearing the preview cache makes a later console "apply" report that
        /// a preview is needed first.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (var registration in registrations) registration.Dispose();
            registrations.Clear(); console.Clear();
        }
        static string Read(string path)
        {
            return Read(path, out _);
        }
        /// <summary>
        /// The size limit is checked before hashing, so a file over 1,048,576 bytes is never read.
        /// The hash covers the raw bytes, including any BOM, and is uppercase hex with no dashes
        /// (64 characters). The stream is rewound before decoding. The decoder throws on invalid
        /// UTF-8 instead of substituting characters.
        /// </summary>
        static string Read(string path, out string hash)
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 1024 * 1024) throw new IOException("Reference config exceeds 1 MiB");
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            stream.Position = 0;
            using StreamReader reader = new(stream, new UTF8Encoding(false, true), true);
            return reader.ReadToEnd();
        }
        /// <summary>
        /// Same hex format as Read, but over the UTF-8 bytes of a string.
        /// </summary>
        static string Hash(string text)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
        string TargetHash()
        {
            // Joins the saved file text, or the word "missing", with every live entry as
            // "Section.Key=value", sorted ordinally by section and then key. Changing either the
            // file on disk or an in-memory value therefore changes this hash and invalidates older
            // previews.
            return Hash((File.Exists(config.ConfigFilePath) ? Read(config.ConfigFilePath) : "missing") + "\n" + string.Join("\n", config.Keys.OrderBy(k => k.Section, StringComparer.Ordinal).ThenBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Section + "." + k.Key + "=" + TomlTypeConverter.ConvertToString(config[k].BoxedValue, config[k].SettingType))));
        }
        /// <summary>
        /// Single throws when no key or more than one key forms the given "Section.Key". Preview
        /// filters against knownTargets before calling it.
        /// </summary>
        ConfigEntryBase Entry(string target) => config[config.Keys.Single(k => k.Section + "." + k.Key == target)];
        public PreviewDocument Preview(string id)
        {
            Check(); if (!Sources.ContainsKey(id)) throw new ArgumentException("Use cartur, toralf, flooring or openkeep");
            var raw = Read(PathFor(id), out var sourceHash);
            // Drops the first seven characters of each key, leaving the "Section.Key" form used by
            // the lookups below. Two keys that become equal after slicing make ToDictionary throw.
            var values = CfgText.Read(raw, "source").ToDictionary(p => p.Key[7..], p => p.Value, StringComparer.Ordinal);
            var notes = new List<string>();
            var errors = new List<string>();
            var outside = new Dictionary<string, string>(StringComparer.Ordinal);
            if (id == "cartur" || id == "toralf")
            {
                // The HUD root rectangle is used when it exists; otherwise the screen size is
                // passed to the camera mapping.
                var root = Hud.instance?.m_rootObject?.transform as UnityEngine.RectTransform;
                foreach (var item in ReferenceCameraValues.Map(values, root != null ? root.rect.width : UnityEngine.Screen.width, root != null ? root.rect.height : UnityEngine.Screen.height, notes, errors))
                    outside.Add(item.Key, item.Value);
            }
            else if (id == "flooring")
            {
                // Renames four General keys into the Flooring section; keys absent from the source
                // are simply not imported.
                foreach (var item in new[] { ("FloorsAreRoofs", "Floors Are Roofs"), ("FiresOnFloors", "Fires On Floors"), ("SmeltersOnFloors", "Smelters On Floors"), ("FloorsDontDecay", "Floors Dont Decay") })
                    if (values.TryGetValue("General." + item.Item1, out var value)) outside.Add("Flooring." + item.Item2, value);
            }
            else
            {
                // For openkeep, "11. Build Camera." is 17 characters, so a hypothetical "11. Build
                // Camera.X" maps to "Build Camera.X". Build On Wood becomes "True" whenever its
                // value is not blank. Any "14. " key adds a single note, whatever the number of
                // such keys.
                var skippedPenalty = false;
                foreach (var pair in values)
                {
                    if (pair.Key.StartsWith("11. Build Camera.", StringComparison.Ordinal)) outside["Build Camera." + pair.Key[17..]] = pair.Value;
                    else if (pair.Key == "8. Homestead.Area Repair") outside["Repair.Area Repair"] = pair.Value;
                    else if (pair.Key == "8. Homestead.Build On Wood") outside["Flooring.Fires On Floors"] = (!string.IsNullOrWhiteSpace(pair.Value)).ToString();
                    else if (pair.Key.StartsWith("14. ", StringComparison.Ordinal)) skippedPenalty = true;
                }
                if (skippedPenalty) notes.Add(TimberText.Text("import_openkeep_skipped"));
            }
            var rules = new List<ConversionRule>(); var mapped = new List<KeyValuePair<string, string>>();
            // The set of real "Section.Key" targets, so unknown names become notes instead of
            // failing in Entry.
            var knownTargets = new HashSet<string>(config.Keys.Select(k => k.Section + "." + k.Key), StringComparer.Ordinal);
            foreach (var item in outside)
            {
                if (!knownTargets.Contains(item.Key)) { notes.Add(TimberText.Format("import_unknown_target", item.Key)); continue; }
                // The catch below only absorbs argument, format and overflow failures; these
                // become errors that block Apply, while other exceptions propagate to the caller.
                var entry = Entry(item.Key); var value = item.Value;
                try
                {
                    // Booleans go through Toggle first so that the source's own spelling is
                    // normalised before TOML conversion.
                    if (entry.SettingType == typeof(bool)) value = ReferenceCameraValues.Toggle(value).ToString();
                    var converted = TomlTypeConverter.ConvertToValue(value, entry.SettingType);
                    if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(converted))
                        throw new FormatException("Outside Timber's accepted range");
                    // Values equal to the current setting are reported as notes and left out of
                    // the plan, so the plan contains only changes.
                    if (Equals(converted, entry.BoxedValue)) { notes.Add(TimberText.Format("import_unchanged", item.Key, value)); continue; }
                }
                catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException) { errors.Add(item.Key + ": " + ex.Message); continue; }
                // Type names the converter sees: "KeyboardShortcut", the enum's own name, "String"
                // for Vector2 and Vector3, otherwise the CLR name such as "Boolean" or "Single".
                var type = entry.SettingType == typeof(KeyboardShortcut) ? "KeyboardShortcut" : entry.SettingType.IsEnum ? entry.SettingType.Name : entry.SettingType == typeof(UnityEngine.Vector2) || entry.SettingType == typeof(UnityEngine.Vector3) ? "String" : entry.SettingType.Name;
                // For enums the allowed names are listed comma-separated; other types get an empty
                // string.
                var scale = entry.SettingType.IsEnum ? string.Join(",", Enum.GetNames(entry.SettingType)) : "";
                // The rule id prefixes the source, e.g. "flooring.Flooring.Fires On Floors".
                var sourceId = id + "." + item.Key;
                rules.Add(new(sourceId, item.Key, type, scale, false, entry.SettingType == typeof(KeyboardShortcut)));
                mapped.Add(new(sourceId, value));
            }
            var converter = new ConfigConverter(new(1, Sources[id].Display, 0, rules));
            // The hashes and generation captured here are what Admission compares against before
            // anything is written.
            return new PreviewDocument(this, id, converter, converter.Preview(mapped), notes, errors, sourceHash, TargetHash(), Cyribex.Crucible.Plugin.Session.Generation);
        }
        /// <summary>
        /// Rejects a preview that came from another importer, or whose source bytes, target hash or
        /// session generation has changed. It also rejects one carrying any error, and one
        /// targeting a setting that is player-locked or not currently editable as a Timber setting
        /// without a server amendment.
        /// </summary>
        void Admission(PreviewDocument document)
        {
            Check();
            if (!ReferenceEquals(document.Owner, this)) throw new ArgumentException("Preview belongs to another Timber importer");
            // The source is re-read and rehashed each time, so an edit between preview and apply
            // is caught.
            Read(PathFor(document.Id), out var sourceHash);
            if (document.Generation != Cyribex.Crucible.Plugin.Session.Generation || document.SourceSha256 != sourceHash || document.TargetSha256 != TargetHash())
                throw new InvalidOperationException("Source, target or session changed; preview again.");
            if (document.Errors.Count != 0) throw new ArgumentException("Preview contains invalid reference values");
            foreach (var value in document.Plan.Values)
            {
                var entry = Entry(value.TargetId);
                if (Plugin.PlayerLocks?.IsLocked(entry) == true) throw new InvalidOperationException("Server-locked Local setting cannot be imported: " + value.TargetId);
                if (!CyribexConfig.TryGetMetadata(entry, out var metadata) || metadata.ProductId != "com.cyribex.timber" || !metadata.Decision.Allowed || metadata.Decision.RequiresServerAmendment)
                    throw new InvalidOperationException("Apply on the authority machine while this target is editable: " + value.TargetId);
            }
        }
        /// <summary>
        /// Admission runs first so stale previews fail before anything happens; an empty plan
        /// returns a message without amending.
        /// </summary>
        public string Apply(PreviewDocument document, IReadOnlyDictionary<string, string> resolutions)
        {
            Admission(document);
            if (document.Plan.Values.Count == 0) return TimberText.Text("import_no_changes");
            // Resolution keys starting with "binding:" (8 characters) are split off with the
            // prefix removed; e.g. "binding:Build Camera.Toggle" becomes "Build Camera.Toggle".
            // All other keys are passed as choices.
            var choices = resolutions.Where(p => !p.Key.StartsWith("binding:", StringComparison.Ordinal)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            var bindings = resolutions.Where(p => p.Key.StartsWith("binding:", StringComparison.Ordinal)).ToDictionary(p => p.Key[8..], p => p.Value, StringComparer.Ordinal);
            // The batch locks each distinct target entry. Admission is repeated inside the
            // callback because state may change before the batch runs. A refused batch, or one
            // whose callback never set result, throws.
            ConversionResult result = null; if (!CyribexConfig.AmendBatch("com.cyribex.timber", document.Plan.Values.Select(v => Entry(v.TargetId)).Distinct().ToArray(), () => { Admission(document); result = document.Converter.Apply(document.Plan, new CheckedTarget(this, document), choices, bindings); }, null).Applied || result == null) throw new InvalidOperationException("Current authority or synchronization refused the import.");
            return TimberText.Format("import_applied", result.Written);
        }
        /// <summary>
        /// args[0] is "import", args[1] the source id (case-insensitive), and args[2] must be
        /// exactly "apply". Any exception is turned into a single "import_stopped" line instead of
        /// escaping to the console.
        /// </summary>
        public IEnumerable<string> Command(string[] args)
        {
            try
            {
                var id = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                if (!Sources.ContainsKey(id)) return new[] { "timber import cartur|toralf|flooring|openkeep [apply]" };
                // Applies the cached preview with no resolutions. The cache entry is kept, so a
                // preview that has gone stale keeps failing Admission until a new preview replaces
                // it.
                if (args.Length > 2 && args[2] == "apply") return new[] { console.TryGetValue(id, out var preview) ? Apply(preview, new Dictionary<string, string>()) : TimberText.Text("import_preview_first") };
                // Each preview replaces the cached one for that id and is printed one line per
                // entry.
                var document = Preview(id); console[id] = document; return document.ToString().Split('\n');
            }
            catch (Exception ex) { return new[] { TimberText.Format("import_stopped", ex.Message) }; }
        }
        /// <summary>
        /// Wraps the config's conversion target so that Validate, Backup and WriteAtomic each
        /// re-run Admission immediately before delegating.
        /// </summary>
        sealed class CheckedTarget : IValidatedConversionTarget
        {
            readonly ReferenceImport owner; readonly PreviewDocument preview; readonly IConversionTarget target;
            internal CheckedTarget(ReferenceImport owner, PreviewDocument preview) { this.owner = owner; this.preview = preview; target = CyribexConversion.Target(owner.config); }
            public int SchemaVersion => target.SchemaVersion;
            /// <summary>
            /// Values that are not already of the setting's type are formatted with the invariant
            /// culture and converted through TOML before the range check; the inner target
            /// validates first.
            /// </summary>
            public void Validate(IReadOnlyDictionary<string, object> values) { owner.Admission(preview); ((IValidatedConversionTarget)target).Validate(values); foreach (var value in values) { var entry = owner.Entry(value.Key); var converted = entry.SettingType.IsInstanceOfType(value.Value) ? value.Value : TomlTypeConverter.ConvertToValue(Convert.ToString(value.Value, CultureInfo.InvariantCulture), entry.SettingType); if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(converted)) throw new ArgumentException("Invalid target: " + value.Key); } }
            /// <summary>
            /// Backup requires the Timber config to exist on disk; an unsaved config stops the
            /// import here.
            /// </summary>
            public void Backup() { owner.Admission(preview); if (!File.Exists(owner.config.ConfigFilePath)) throw new IOException("Save Timber config before importing"); target.Backup(); }
            public void WriteAtomic(IReadOnlyDictionary<string, object> values) { owner.Admission(preview); target.WriteAtomic(values); }
        }
        public sealed class PreviewDocument
        {
            /// <summary>
            /// Errors merges the errors gathered during mapping with those from the converter's
            /// plan, so Admission rejects the preview if either list has entries.
            /// </summary>
            internal PreviewDocument(ReferenceImport owner, string id, ConfigConverter converter, ConversionPreview plan, IReadOnlyList<string> notes, IReadOnlyList<string> errors, string source, string target, long generation) { Owner = owner; Id = id; Converter = converter; Plan = plan; Notes = notes; Errors = errors.Concat(plan.Errors).ToArray(); SourceSha256 = source; TargetSha256 = target; Generation = generation; }
            internal ReferenceImport Owner { get; } internal string Id { get; } internal ConfigConverter Converter { get; } internal long Generation { get; }
            public ConversionPreview Plan { get; } public IReadOnlyList<string> Notes { get; } public IReadOnlyList<string> Errors { get; }
            public string SourceSha256 { get; } public string TargetSha256 { get; }
            /// <summary>
            /// Lines appear in a fixed order: heading, planned values, notes, errors, binding
            /// collisions, then the source and target hashes.
            /// </summary>
            public override string ToString() => string.Join("\n", new[] { TimberText.Format("import_review", Id) }.Concat(Plan.Values.Select(v => v.SourceId + " → " + v.TargetId + " = " + v.Value)).Concat(Notes).Concat(Errors.Select(e => TimberText.Format("import_invalid", e))).Concat(Plan.BindingConflicts.Select(c => TimberText.Format("import_collision", c.TargetId))).Concat(new[] { TimberText.Format("import_source_hash", SourceSha256), TimberText.Format("import_target_hash", TargetSha256) }));
        }
    }

    /// <summary>
    /// Pieces placed while support is ignored get a ZDO flag, and while such a piece, or a smelter
    /// when smelters are active, updates wear, m_noSupportWear is forced off.
    /// </summary>
    public static class SupportRuntime
    {
        static readonly int ProtectedHash = global::StringExtensionMethods.GetStableHashCode("timber.ignoreSupport");
        /// <summary>
        /// Per-thread flag that is true only while a local player's PlacePiece call runs with
        /// IgnoreSupport on.
        /// </summary>
        [ThreadStatic] static bool placingProtected;
        public static void Reset() { placingProtected = false; }
        public struct WearState { public bool Applied; public bool Original; }
        [HarmonyLib.HarmonyPatch(typeof(Player), "PlacePiece")]
        static class Placement
        {
            /// <summary>
            /// The previous value is saved and restored by the finalizer even when PlacePiece
            /// throws, so nested calls leave the flag as they found it.
            /// </summary>
            [HarmonyLib.HarmonyPrefix] static void Prefix(Player __instance, out bool __state) { __state = placingProtected; placingProtected = __instance == Player.m_localPlayer && Plugin.IgnoreSupport; }
            [HarmonyLib.HarmonyFinalizer] static Exception Finalizer(bool __state, Exception __exception) { placingProtected = __state; return __exception; }
        }
        [HarmonyLib.HarmonyPatch(typeof(Piece), "SetCreator")]
        static class Created
        {
            [HarmonyLib.HarmonyPostfix] static void Postfix(Piece __instance, long uid)
            {
                var player = Player.m_localPlayer; var nview = __instance.m_nview;
                // The flag is written only by the ZDO owner, and only for a WearNTear piece whose
                // creator is the local player placing it.
                if (!placingProtected || !Plugin.Active || player == null || player.GetPlayerID() != uid || __instance.GetCreator() != uid || __instance.GetComponent<WearNTear>() == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                nview.GetZDO().Set(ProtectedHash, true);
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        static class Wear
        {
            /// <summary>
            /// Applied marks that a swap happened, so the finalizer restores only what this prefix
            /// changed.
            /// </summary>
            [HarmonyLib.HarmonyPrefix] static void Prefix(WearNTear __instance, out WearState __state)
            {
                __state = default; var nview = __instance.m_nview;
                if (!Plugin.Active || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                var protectedPiece = nview.GetZDO().GetBool(ProtectedHash);
                var smelter = global::Timber.Flooring.FiresRuntime.SmeltersActive && __instance.GetComponent<Smelter>() != null;
                if (!protectedPiece && !smelter) return;
                __state.Original = Adopted.SupportWearKernel.Swap(ref __instance.m_noSupportWear, false); __state.Applied = true;
            }
            /// <summary>
            /// Restores the original m_noSupportWear value after UpdateWear, including when it
            /// throws, and passes the exception on unchanged.
            /// </summary>
            [HarmonyLib.HarmonyFinalizer] static Exception Finalizer(WearNTear __instance, WearState __state, Exception __exception) { if (__state.Applied) Adopted.SupportWearKernel.Restore(ref __instance.m_noSupportWear, __state.Original); return __exception; }
        }
    }

    public sealed class TimberCommand : ConsoleCommand
    {
        public override string Name => "timber";
        public override string Help => TimberText.Text("command_help");
        public override void Run(string[] args)
        {
            var first = args != null && args.Length != 0 ? args[0] : "";
            // When no importer exists, a single "import_unavailable" line is printed instead.
            if (first == "bindings") foreach (var line in BindingReport.Lines(false)) global::Console.instance?.Print(line);
            else if (first == "import") foreach (var line in Plugin.Importer?.Command(args) ?? new[] { TimberText.Text("import_unavailable") }) global::Console.instance?.Print(line);
            else global::Console.instance?.Print(Help);
        }
    }

    /// <summary>
    /// Remembers the network and server connection seen by Observe and reports the session
    /// generation only while that same client connection and session are still current.
    /// </summary>
    internal sealed class TimberSyncReceipt
    {
        global::ZNet network;
        global::ZRpc server;
        string epoch = "";
        long world;

        internal void Observe()
        {
            // Only a non-server instance keeps a server RPC. Epoch and world are cleared on every
            // call, so a stale session is never carried forward.
            network = global::ZNet.instance; server = network != null && !network.IsServer() ? network.GetServerRPC() : null;
            epoch = ""; world = 0;
            if (server != null && server.IsConnected() && Cyribex.Crucible.Plugin.IsReady)
            {
                var session = Cyribex.Crucible.Plugin.Session;
                if (session.Role == Cyribex.Crucible.SessionRole.Client && !string.IsNullOrEmpty(session.SessionId)) { epoch = session.SessionId; world = session.WorldId; }
            }
        }

        internal long CurrentGeneration
        {
            get
            {
                // Returns -1 if the plugin is not ready, the connection is lost, or ZNet or its
                // server RPC has been replaced since Observe.
                if (!Cyribex.Crucible.Plugin.IsReady || network == null || server == null || !server.IsConnected() || !ReferenceEquals(network, global::ZNet.instance) || network.IsServer() || !ReferenceEquals(server, network.GetServerRPC())) return -1;
                var session = Cyribex.Crucible.Plugin.Session;
                if (session.Role != Cyribex.Crucible.SessionRole.Client || !session.AuthorityReady || session.WorldId == 0 || string.IsNullOrEmpty(session.SessionId)) return -1;
                // When Observe ran before a session id existed, the first valid session seen here
                // becomes the remembered one.
                if (epoch.Length == 0) { epoch = session.SessionId; world = session.WorldId; }
                // A different session id or world than the one remembered yields -1 instead of the
                // new session's generation.
                return epoch == session.SessionId && world == session.WorldId ? session.Generation : -1;
            }
        }
    }
}
