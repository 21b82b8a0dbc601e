/*
 * Hosts the plugins in a stubbed game for tests. The constructor points the BepInEx config path at
 * a fresh temp folder and hooks log, console and HUD messages into three lists. It creates the
 * game singletons, then loads Crucible (optional), its UI, any extra plugins and finally Timber,
 * in that order. StartWorld, JoinServer and Sync build server or client sessions and feed synced
 * values through Jotunn's SynchronizationManager, while Frame, Press and Type drive the engine,
 * input and console. Dispose unhooks everything and deletes the folder, and the assembly attribute
 * runs tests one at a time because this state is static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using TimberPlugin = ZalraRia.Timber.Runtime.Plugin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Timber.Tests
{
    /// <summary>The host as the example runs it.</summary>
    public sealed class TestGame : IDisposable
    {
        /// <summary>
        /// Log gathers every log line, Console the console output, and Messages the HUD message
        /// texts, for tests to search after acting.
        /// </summary>
        public readonly List<string> Log = new List<string>(), Console = new List<string>(), Messages = new List<string>();
        /// <summary>
        /// A unique folder per instance keeps config files and backups from leaking between tests.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "timber-tests-" + Guid.NewGuid().ToString("N"));
        public Player Player;

        public TestGame(bool crucible = true, params Type[] others)
        {
            Paths.ConfigPath = Folder;
            ManualLogSource.Written += Log.Add;
            global::Console.Printed += Console.Add;
            MessageHud.Shown += OnShown;
            foreach (var ui in new[] { typeof(Hud), typeof(MessageHud), typeof(global::Console), typeof(GameCamera), typeof(ObjectDB) })
                new GameObject(ui.Name).AddComponent(ui);
            // Crucible loads before Timber and is skipped only when a test wants the rejection
            // path.
            if (crucible) Chainloader.Load(typeof(ZalraRia.Cyribex.Crucible.Plugin));
            Chainloader.Load(typeof(ZalraRia.Cyribex.Crucible.UI.CrucibleUiPlugin));
            foreach (var other in others) Chainloader.Load(other);
            Chainloader.Load(typeof(TimberPlugin));
            Frame();
        }

        void OnShown(MessageHud.MessageType type, string text) => Messages.Add(text);

        public ConfigFile Config => Chainloader.PluginInfos[TimberPlugin.Guid].Instance.Config;
        /// <summary>
        /// Throws KeyNotFoundException when that section and key are not bound with type T.
        /// </summary>
        public ConfigEntry<T> Entry<T>(string section, string key) =>
            Config.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<T> entry) ? entry : throw new KeyNotFoundException(key);

        public Player StartWorld(bool server = true)
        {
            // The server flag picks the session kind, and a client also gets a ZRpc standing for
            // its server connection.
            new GameObject("ZNet").AddComponent<ZNet>().m_isServer = server;
            if (!server) ZNet.instance.m_serverRPC = new ZRpc();
            ZNet.m_world = new World { m_uid = 77 };
            new GameObject("Workbench").AddComponent<CraftingStation>();
            // Sets both the static local player and this host's Player, so the cheats treat it as
            // local.
            Player = Player.m_localPlayer = new GameObject("Player", typeof(ZNetView)).AddComponent<Player>();
            Frame();
            return Player;
        }

        /// <summary>A client session whose server runs Timber at that version (null: none).</summary>
        public void JoinServer(string timberVersion, params (string Id, string Value)[] values)
        {
            // The old ZNet is destroyed first, so each join is a fresh client session.
            if (ZNet.instance != null) UnityEngine.Object.Destroy(ZNet.instance.gameObject);
            StartWorld(false);
            var plugins = new Dictionary<string, Version>();
            // A null version leaves Timber out of the plugin map, like a server that does not run
            // it.
            if (timberVersion != null) plugins[TimberPlugin.Guid] = Version.Parse(timberVersion);
            Sync(plugins, values);
        }

        /// <summary>
        /// Values are keyed "Section.Key" under Timber's GUID, and one frame follows so the plugin
        /// can react.
        /// </summary>
        public void Sync(IReadOnlyDictionary<string, Version> plugins, params (string Id, string Value)[] values)
        {
            SynchronizationManager.Instance.ReceiveFromServer(plugins, new Dictionary<string, IReadOnlyDictionary<string, string>>
            {
                [TimberPlugin.Guid] = values.ToDictionary(v => v.Id, v => v.Value)
            });
            Frame();
        }

        public void Frame(int count = 1, float dt = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Engine.Frame(dt);
        }

        /// <summary>
        /// Held keys go down first and the main key last, one frame runs, then all are released
        /// together.
        /// </summary>
        public void Press(KeyCode key, params KeyCode[] held)
        {
            foreach (var k in held) Input.Press(k);
            Input.Press(key);
            Frame();
            foreach (var k in held.Append(key)) Input.Release(k);
        }

        public List<string> Type(string line)
        {
            // Returns only the lines this command printed, by skipping the console lines that were
            // already there.
            int before = Console.Count;
            global::Console.instance.TryRunCommand(line);
            return Console.Skip(before).ToList();
        }

        public static Piece Prefab(string name, params Type[] components)
        {
            // Piece and ZNetView come first, then the extra components. The object is left
            // inactive so it works as a template for Instantiate.
            var go = new GameObject(name, components.Prepend(typeof(ZNetView)).Prepend(typeof(Piece)).ToArray());
            go.SetActive(false);
            var piece = go.GetComponent<Piece>();
            piece.m_name = name;
            return piece;
        }

        public void Dispose()
        {
            // The engine quits and the plugin table is cleared, so the next TestGame loads fresh.
            // The hooks are removed so earlier lists stop collecting.
            Engine.Quit();
            Chainloader.PluginInfos.Clear();
            ManualLogSource.Written -= Log.Add;
            global::Console.Printed -= Console.Add;
            MessageHud.Shown -= OnShown;
            Player.m_localPlayer = null;
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
