/*
 * xUnit tests that start a world through TestGame, press Ctrl+B to toggle the build camera, and
 * step frames to check its behaviour. While the camera is out, moving and looking go to the camera
 * instead of the body. Entering can be refused, and the message says which requirement is missing.
 * The camera steps aside for another plugin's build camera while that plugin's entry is on. Wanted
 * drops near the camera are picked up. The player's light and wisp follow the camera. Each test
 * owns a TestGame in a using block, so each one starts from a fresh world.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using Timber.Camera;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using Object = UnityEngine.Object;

namespace Timber.Tests
{
    /// <summary>
    /// This plugin holds only the config entry the camera looks for: section "11. Build Camera",
    /// key "Enabled", default true. The third test flips it to see the camera yield and come back.
    /// </summary>
    [BepInPlugin("brindleteam.openkeep", "OpenKeep", "1.0.0")]
    public class OpenKeepPlugin : BaseUnityPlugin
    {
        void Awake() => Config.Bind("11. Build Camera", "Enabled", true);
    }

    public class CameraTests
    {
        /// <summary>
        /// B and LeftControl go down in one press call. Each call toggles the camera, either out or
        /// back in.
        /// </summary>
        static void Toggle(TestGame game) => game.Press(KeyCode.B, KeyCode.LeftControl);

        [Fact]
        public void The_toggle_takes_the_camera_out_within_reach_while_the_body_stays()
        {
            using var game = new TestGame();
            var player = game.StartWorld();
            Toggle(game);
            Assert.True(CameraState.IsOut(player));
            ZInput.SetButton("Forward", true);
            // After 30 frames of Forward the camera is at (0, 2, 5). After 300 more frames it
            // stops 20 units from the body, which is its reach (asserted to 3 decimals).
            game.Frame(30);
            Assert.Equal(new Vector3(0, 2, 5), CameraState.Position);
            game.Frame(300);
            ZInput.SetButton("Forward", false);
            Assert.Equal(20f, Vector3.Distance(player.transform.position, CameraState.Position), 3);
            // While the camera is out, run, jump, a move of (1, 0, 0) and a 30 yaw look leave the
            // body at the origin with yaw 0. The game camera gets the yaw of 30 and sits at the
            // camera's position.
            player.SetControls(new Vector3(1, 0, 0), false, false, true, false, true, false, false);
            player.SetMouseLook(new Vector2(30, 0));
            game.Frame();
            Assert.Equal(Vector3.zero, player.transform.position);
            Assert.Equal(0f, player.m_lookYaw);
            Assert.Equal(30f, GameCamera.instance.m_yaw);
            Assert.Equal(CameraState.Position, GameCamera.instance.transform.position);
            Toggle(game);
            Assert.False(CameraState.Active);
        }

        [Fact]
        public void Entry_is_refused_without_station_needs_or_permission()
        {
            using var game = new TestGame();
            var player = game.StartWorld();
            // The world starts with exactly one workbench, and removing it makes the first toggle
            // fail for want of a station in range.
            Object.Destroy(Object.FindObjectsOfType<CraftingStation>().Single());
            Toggle(game);
            new GameObject("Workbench").AddComponent<CraftingStation>();
            game.Entry<bool>("Build Camera", "Entry Needs Resting").Value = true;
            game.Entry<int>("Build Camera", "Entry Min Comfort").Value = 3;
            // A workbench is back, but resting and comfort 3 are now required, so this toggle
            // lists both unmet needs.
            Toggle(game);
            player.m_resting = true;
            player.m_comfortLevel = 3;
            game.Entry<bool>("Build Camera", "Enabled").Value = false;
            // The needs are now met, but the camera is disabled, so the third refusal reads "not
            // available here". The three messages are checked in order.
            Toggle(game);
            Assert.Equal(new[] { "The build camera needs a workbench in range.", "The build camera needs: resting, comfort 3",
                "The build camera is not available here." }, game.Messages);
            Assert.False(CameraState.Active);
        }

        [Fact]
        public void OpenKeeps_camera_makes_it_step_aside_while_enabled()
        {
            using var game = new TestGame(true, typeof(OpenKeepPlugin));
            var openkeep = Object.FindObjectsOfType<OpenKeepPlugin>().Single().Config;
            Assert.True(openkeep.TryGetEntry(new ConfigDefinition("11. Build Camera", "Enabled"), out ConfigEntry<bool> enabled));
            game.StartWorld();
            // Three frames show the step-aside notice exactly once while the other plugin's entry
            // is true.
            game.Frame(3);
            const string notice = "Timber's build camera steps aside for OpenKeep Build Camera.";
            Assert.Single(game.Messages, notice);
            enabled.Value = false;
            game.Frame();
            Toggle(game);
            Assert.True(CameraState.Active);
            // Turning the other camera back on pushes this camera out within one frame and shows
            // the notice a second time, so it appears twice in all.
            enabled.Value = true;
            game.Frame();
            Assert.False(CameraState.Active);
            Assert.Equal(2, game.Messages.Count(m => m == notice));
        }

        [Fact]
        public void Pickup_takes_wanted_drops_near_the_camera_or_shows_the_unmet_needs()
        {
            using var game = new TestGame();
            var player = game.StartWorld();
            var one = new Version(1, 0);
            var picker = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata("test.pickup", "Pickup", one, one, one, MultiplayerPolicy.Synchronized, ""));
            try
            {
                // The pickup capability has a range of 3, wants only drops named "Wood", and picks
                // one up by destroying it.
                picker.AddCapability("cyribex.pickup", one, Tuple.Create<Func<object, float>, Func<object, object, bool>, Func<object, object, bool>>(
                    p => 3f, (p, item) => ((ItemDrop)item).name == "Wood", (p, item) => { Object.Destroy(((ItemDrop)item).gameObject); return true; }));
                Toggle(game);
                ItemDrop Drop(string name)
                {
                    var drop = new GameObject(name).AddComponent<ItemDrop>();
                    drop.transform.position = CameraState.Position;
                    return drop;
                }
                var wood = Drop("Wood");
                var stone = Drop("Stone");
                game.Frame();
                // One frame takes the wanted Wood placed at the camera and leaves the Stone.
                Assert.True(wood == null && stone != null);

                // With "Pickup Needs Resting" on and the player not resting, new Wood stays and a
                // single text names the unmet need. Resting clears that text on the next frame.
                game.Entry<bool>("Build Camera", "Pickup Needs Resting").Value = true;
                var wanted = Drop("Wood");
                game.Frame(2);
                Assert.Equal("Camera pickup needs: resting", Object.FindObjectsOfType<TMP_Text>().Single().text);
                Assert.True(wanted != null);
                player.m_resting = true;
                game.Frame();
                Assert.Empty(Object.FindObjectsOfType<TMP_Text>());
            }
            finally { picker.Dispose(); }
        }

        [Fact]
        public void The_players_light_and_the_wisp_follow_the_camera()
        {
            using var game = new TestGame();
            var player = game.StartWorld();
            // A soft-shadowed light parented to the player stands for a worn light. The camera
            // gets its own copy of it at the camera's position.
            var circlet = new GameObject("Circlet", typeof(Light));
            circlet.transform.SetParent(player.transform);
            circlet.GetComponent<Light>().shadows = LightShadows.Soft;
            var wisp = new SE_Demister { m_ttl = 1f };
            player.AddStatusEffect(wisp);
            Toggle(game);
            game.Frame();
            var copy = Object.FindObjectsOfType<Light>().Single(l => l.gameObject != circlet);
            Assert.Equal(CameraState.Position, copy.transform.position);
            Assert.Equal(LightShadows.Soft, copy.shadows);
            Assert.Equal(CameraState.Position + wisp.m_offset, wisp.m_ballInstance.transform.position);
            Assert.Same(wisp.m_ballInstance, SE_DemisterCameraPatch.Ball);
            // Setting "Light Shadows" to Off turns the copy's shadows to None after one frame.
            game.Entry<CameraLightShadows>("Build Camera", "Light Shadows").Value = CameraLightShadows.Off;
            game.Frame();
            Assert.Equal(LightShadows.None, copy.shadows);
            // The wisp's m_ttl is 1, so these frames end it, and the patch's Ball reference goes
            // back to null.
            game.Frame(60);
            Assert.Null(SE_DemisterCameraPatch.Ball);
            // Toggling back removes the copy, which leaves only the circlet's light.
            Toggle(game);
            Assert.Single(Object.FindObjectsOfType<Light>());
        }
    }
}
