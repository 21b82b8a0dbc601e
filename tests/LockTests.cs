/*
 * Tests server-locked player settings. As the server, the test locks a list naming one lockable
 * entry, one unknown entry and a cheat, and checks that the log reports the latter two. It then
 * reads the carrier value written to Locked Player Values. A client joining with that list and
 * carrier gets the entry locked and its value replaced by the server's, and an import that would
 * set it is blocked. A later sync with an empty list unlocks the entry and restores the client's
 * own value.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Timber.Camera;
using Xunit;
using TimberPlugin = ZalraRia.Timber.Runtime.Plugin;

namespace Timber.Tests
{
    public class LockTests
    {
        [Fact]
        public void A_client_follows_the_servers_locked_player_settings()
        {
            using var game = new TestGame();
            game.StartWorld();
            // The awkward value holds a comma, an equals sign and a newline, so the carrier must
            // keep all three intact.
            const string awkward = "A, B = C\nD", list = "Build Camera.Gamepad Toggle, Build Camera.Nope, Cheats.Free Build";
            var pad = game.Entry<string>("Build Camera", "Gamepad Toggle");
            pad.Value = awkward;
            game.Entry<string>("Server", "Locked Player Settings").Value = list;
            game.Frame();
            Assert.Contains(game.Log, l => l.Contains("Locked Player Settings: ") && l.Contains("unknown [Build Camera.Nope]") && l.Contains("not lockable [Cheats.Free Build]"));
            // On the server itself, the locked entry stays unlocked.
            Assert.False(TimberPlugin.PlayerLocks.IsLocked(pad));
            string carrier = game.Entry<string>("Server", "Locked Player Values").Value;

            pad.Value = "Mine";
            game.JoinServer(TimberPlugin.Version, ("Server.Locked Player Settings", list), ("Server.Locked Player Values", carrier));
            Assert.True(TimberPlugin.PlayerLocks.IsLocked(pad));
            Assert.Equal(awkward, CameraPrefs.GamepadToggle.Value);
            File.WriteAllText(Path.Combine(game.Folder, "brindleteam.openkeep.cfg"), "[11. Build Camera]\nGamepad Toggle = X\n");
            game.Type("timber import openkeep");
            Assert.Contains("Server-locked", game.Type("timber import openkeep apply").Single());

            // Reusing Jotunn's current ServerPlugins keeps the plugin versions unchanged and only
            // sends an empty lock list.
            game.Sync(SynchronizationManager.Instance.ServerPlugins, ("Server.Locked Player Settings", ""));
            Assert.False(TimberPlugin.PlayerLocks.IsLocked(pad));
            Assert.Equal("Mine", CameraPrefs.GamepadToggle.Value);
        }
    }
}
