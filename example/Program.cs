// The host's part: loads Crucible, its UI plug-in and Timber as the game's loader does, starts a
// single-player world with a local player by a workbench, runs frames, hands each typed line to
// the game console and prints what the console, centre messages and the log show. At the end of
// input it closes the game, so the plug-ins are destroyed and Timber shuts down.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
ManualLogSource.Written += line => System.Console.WriteLine("log     | " + line);
MessageHud.Shown += (type, text) => System.Console.WriteLine("message | " + text);
global::Console.Printed += text => System.Console.WriteLine("console | " + text);

foreach (var ui in new[] { typeof(Hud), typeof(MessageHud), typeof(global::Console), typeof(GameCamera), typeof(ObjectDB) })
    new GameObject(ui.Name).AddComponent(ui);
Chainloader.Load(typeof(ZalraRia.Cyribex.Crucible.Plugin));
Chainloader.Load(typeof(ZalraRia.Cyribex.Crucible.UI.CrucibleUiPlugin));
Chainloader.Load(typeof(ZalraRia.Timber.Runtime.Plugin));
Engine.Frame(1f / 60f);

new GameObject("ZNet").AddComponent<ZNet>();
ZNet.m_world = new World { m_uid = 4242 };
new GameObject("Workbench").AddComponent<CraftingStation>();
Player.m_localPlayer = new GameObject("Player", typeof(ZNetView)).AddComponent<Player>();
Engine.Frame(1f / 60f);

System.Console.WriteLine("Type console lines (timber, timber bindings, timber import cartur ...); end of input closes the game.");
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0) global::Console.instance.TryRunCommand(line);
    Engine.Frame(1f / 60f);
}
Engine.Quit();
