// Stand-in for Jotunn, the modding library: console commands handed to the game console, the
// network compatibility attribute and the server's configuration sync. ReceiveFromServer is the
// stand-in's server sync: it records the server's plug-ins, writes the server's values into this
// client's synced (admin-only) entries and raises OnConfigurationSynchronized.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public bool? Browsable;
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public void AddConsoleCommand(ConsoleCommand command) => global::Console.AddCommand(command.Name, command.Run);
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public HashSet<string> UpdatedPluginGUIDs { get; set; }
        public bool InitialSynchronization { get; set; }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>The plug-ins and versions the server reported with its last sync.</summary>
        public IReadOnlyDictionary<string, Version> ServerPlugins { get; private set; } = new Dictionary<string, Version>();

        /// <summary>Values are keyed by plug-in GUID, then "Section.Key", in the .cfg's text form.</summary>
        public void ReceiveFromServer(IReadOnlyDictionary<string, Version> plugins,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> values)
        {
            var initial = ServerPlugins.Count == 0;
            ServerPlugins = plugins;
            var updated = new HashSet<string>();
            foreach (var plugin in values)
            {
                if (!plugins.ContainsKey(plugin.Key) || !Chainloader.PluginInfos.TryGetValue(plugin.Key, out var info) || info.Instance == null) continue;
                foreach (var pair in info.Instance.Config)
                    if (pair.Value.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true)
                        && plugin.Value.TryGetValue(pair.Key.ToString(), out var text))
                        pair.Value.SetSerializedValue(text);
                updated.Add(plugin.Key);
            }
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs { UpdatedPluginGUIDs = updated, InitialSynchronization = initial });
        }
    }
}
