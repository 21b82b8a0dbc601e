using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Timber.Config;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using CyribexPlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Timber.Runtime
{
    // Client side of "Locked Player Settings": runtime values of named local
    // settings come from the server configuration (hidden carrier, server-bound)
    // so every client simulates the same. Locks only bind on clients, so
    // server/single-player values stay free.
    public sealed class PlayerSettingsLocks : IDisposable
    {
        private readonly ConfigFile file;
        private readonly Dictionary<string, ConfigEntryBase> locals = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LockTarget> known = new Dictionary<string, LockTarget>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<ConfigEntryBase> tracked = new HashSet<ConfigEntryBase>();
        private readonly TimberSyncReceipt receipt = new TimberSyncReceipt();
        private readonly CyribexLog log;
        private readonly ConfigEntry<string> listEntry;
        private readonly ConfigEntry<string> carrier;
        private LockList locks = LockList.Empty;
        private IReadOnlyDictionary<string, string> values = new Dictionary<string, string>();
        private string listText = "";
        private string valuesText = "";
        private bool dirty = true;
        private float next;
        private bool disposed, refreshing;

        public PlayerSettingsLocks(ConfigFile file, CyribexLog log)
        {
            this.file = file;
            this.log = log;
            foreach (ConfigDefinition definition in file.Keys)
            {
                ConfigEntryBase entry = file[definition];
                string id = definition.Section + "." + definition.Key;
                bool safe = CyribexConfig.TryGetMetadata(entry, out var md)
                    && md.ProductId == Plugin.Guid && md.Scope == ConfigScope.PlayerPreference;
                known[id] = new LockTarget(id, safe);
                if (safe) locals[id] = entry;
            }
            listEntry = CyribexConfig.Bind(file, "Server", "Locked Player Settings", "",
                "Comma-separated Local Section.Key ids whose runtime values follow this server. Empty preserves player choices.",
                ConfigScope.Administrative);
            carrier = CyribexConfig.BindHidden(file, "Server", "Locked Player Values", "",
                "Managed serialized server values for Locked Player Settings; do not edit.", ConfigScope.Administrative);
            CyribexBlockedOptions.Track(Plugin.Guid, listEntry, ConfigScope.Administrative);
            file.SettingChanged += OnChanged;
            SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
            Refresh();
        }

        private void OnChanged(object sender, SettingChangedEventArgs args) => dirty = true;

        private void OnSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
        {
            if (args.UpdatedPluginGUIDs == null || !args.UpdatedPluginGUIDs.Contains(Plugin.Guid)
                || !CyribexPlugin.IsReady) return;
            receipt.Observe();
            dirty = true;
            Refresh();
        }

        private LockList Parse(string text) => LockList.Parse(text, id => known.TryGetValue(id, out LockTarget t) ? t : null);

        private bool ServerBinds() => CyribexPlugin.IsReady
            && CyribexPlugin.Session.Role == SessionRole.Client
            && receipt.CurrentGeneration == CyribexPlugin.Session.Generation
            && CyribexAuthority.Decide(Plugin.Guid, ConfigScope.Administrative).Source == ConfigValueSource.Server;

        public void Tick()
        {
            if (disposed) return;
            float now = Time.unscaledTime;
            if (!dirty && now < next) return;
            next = now + 0.5f;
            Refresh();
        }

        private void Refresh()
        {
            if (disposed || refreshing) return;
            refreshing = true;
            try
            {
                dirty = false;
                if (CyribexPlugin.IsReady && CyribexPlugin.Session.Role != SessionRole.Client)
                {
                    string composed = LockedValues.Compose(Parse(listEntry.Value), id =>
                        locals.TryGetValue(id, out ConfigEntryBase e) ? e.GetSerializedValue() : null);
                    if (composed != carrier.Value) CyribexConfig.Amend(carrier, Plugin.Guid, ConfigScope.Administrative, composed);
                }
                string lists = CyribexConfig.Effective(listEntry, Plugin.Guid, ConfigScope.Administrative, "");
                if (lists != listText)
                {
                    listText = lists;
                    locks = lists.Length <= 1048576 ? Parse(lists) : LockList.Empty;
                    if (locks.Unknown.Count > 0 || locks.NotLockable.Count > 0)
                        log.Warning("Locked Player Settings: " + locks.Describe());
                }
                string payload = CyribexConfig.Effective(carrier, Plugin.Guid, ConfigScope.Administrative, "");
                if (payload != valuesText)
                {
                    valuesText = payload;
                    values = payload.Length <= 1048576 ? LockedValues.Decode(payload) : new Dictionary<string, string>();
                }
                bool bound = ServerBinds();
                foreach (var pair in locals)
                {
                    bool locked = PlayerLocks.Evaluate(pair.Key, bound, locks, values).Locked;
                    if (locked && tracked.Add(pair.Value))
                    {
                        CyribexBlockedOptions.Untrack(pair.Value);
                        CyribexBlockedOptions.Track(Plugin.Guid, pair.Value, ConfigScope.Administrative);
                    }
                    else if (!locked && tracked.Remove(pair.Value))
                    {
                        CyribexBlockedOptions.Untrack(pair.Value);
                        CyribexBlockedOptions.Track(Plugin.Guid, pair.Value, ConfigScope.PlayerPreference);
                    }
                }
            }
            catch (Exception e) { log.Warning("Player setting lock refresh: " + e.GetType().Name + ": " + e.Message); }
            finally { refreshing = false; }
        }

        public bool IsLocked(ConfigEntryBase entry)
        {
            if (disposed || entry == null) return false;
            string id = entry.Definition.Section + "." + entry.Definition.Key;
            if (!locals.TryGetValue(id, out ConfigEntryBase known) || !ReferenceEquals(known, entry)) return false;
            if (dirty) Refresh();
            return PlayerLocks.Evaluate(id, ServerBinds(), locks, values).Locked;
        }

        // Runtime value for a lockable entry: server value while locked, otherwise own.
        public T Effective<T>(ConfigEntry<T> entry, T own)
        {
            if (disposed) return own;
            var verdict = PlayerLocks.Evaluate(entry.Definition.Section + "." + entry.Definition.Key, ServerBinds(), locks, values);
            if (!verdict.Locked) return own;
            try
            {
                var value = (T)TomlTypeConverter.ConvertToValue(verdict.ServerText, entry.SettingType);
                return entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value)
                    ? (T)entry.DefaultValue : value;
            }
            catch (Exception) { return (T)entry.DefaultValue; }
        }

        public string Describe() => "Local locks: " + locks.Describe() + "; current server receipt: " + ServerBinds();

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            file.SettingChanged -= OnChanged;
            SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;
            foreach (ConfigEntryBase entry in tracked)
            {
                CyribexBlockedOptions.Untrack(entry);
                CyribexBlockedOptions.Track(Plugin.Guid, entry, ConfigScope.PlayerPreference);
            }
            tracked.Clear();
            CyribexBlockedOptions.Untrack(listEntry);
        }
    }
}
