/*
 * Tests the bindings and import subcommands of the timber console command. Two stub plugins bind
 * keys so the bindings report can be checked. Ctrl+B is shared with Timber's Build Camera toggle
 * and must be reported. F7 is shared only by the two stubs and must not appear. The import test
 * writes a reference mod's config into the test folder, previews and applies it, and checks the
 * stored values and the backup file. It also checks that apply refuses a stale preview and refuses
 * invalid values.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;

namespace Timber.Tests
{
    /// <summary>
    /// Binds Ctrl+B, the shortcut Timber's Build Camera.Toggle holds by default, and F7, which
    /// clashes only with ThirdPlugin.
    /// </summary>
    [BepInPlugin("test.other", "Other", "1.0.0")]
    public class OtherPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Config.Bind("Keys", "Open", new KeyboardShortcut(KeyCode.LeftControl, KeyCode.B));
            Config.Bind("Keys", "Map", KeyCode.F7);
        }
    }

    [BepInPlugin("test.third", "Third", "1.0.0")]
    public class ThirdPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This F7 plus OtherPlugin's F7 form a clash with no Timber binding in it, so the report
        /// must leave it out.
        /// </summary>
        void Awake() => Config.Bind("Keys", "Zoom", new KeyboardShortcut(KeyCode.F7));
    }

    public class CommandTests
    {
        [Fact]
        public void Bindings_report_lists_own_bindings_and_clashes_with_other_plugins_only()
        {
            using var game = new TestGame(true, typeof(OtherPlugin), typeof(ThirdPlugin));
            const string clash = "Ctrl+B is bound by: Timber / Build Camera.Toggle; Other / Keys.Open";
            // The clash line is already logged at load, and the log carries no "Tip:" line.
            Assert.Contains(game.Log, l => l.EndsWith(clash));
            Assert.DoesNotContain(game.Log, l => l.Contains("Tip:"));
            var report = game.Type("timber bindings");
            Assert.Contains("Timber / Build Camera.Toggle = Ctrl+B", report);
            Assert.Contains(clash, report);
            Assert.DoesNotContain(report, l => l.Contains("F7"));
            // Rebinding the toggle to K removes the only clash that involves Timber.
            game.Entry<KeyboardShortcut>("Build Camera", "Toggle").Value = new KeyboardShortcut(KeyCode.K);
            Assert.Contains("No clashes with other plug-ins' bindings.", game.Type("timber bindings"));
        }

        [Fact]
        public void Import_previews_applies_and_refuses_stale_or_invalid_previews()
        {
            using var game = new TestGame();
            game.StartWorld();
            // Exactly these four conversions, in this order, are registered with Crucible under
            // ids starting "timber.".
            Assert.Equal(new[] { "timber.cartur", "timber.toralf", "timber.flooring", "timber.openkeep" },
                CyribexConversion.Registered.Select(r => r.Id).Where(id => id.StartsWith("timber.")));
            // An unknown source name answers with a single usage line, and applying before any
            // preview is refused.
            Assert.StartsWith("timber import cartur|", game.Type("timber import elsewhere").Single());
            Assert.StartsWith("Preview first", game.Type("timber import cartur apply").Single());
            string source = Path.Combine(game.Folder, "com.veyrin.valheim.carturbuildcamera.cfg");
            // Move Speed and Enabled have counterparts, Fancy Blur has none, and the Hud panel
            // position is given as two fractions.
            File.WriteAllText(source, "[General]\nEnabled = off\nMove Speed = 15\nFancy Blur = 1\n[Hud]\nPanel Position = 0.6, 0.2\n");

            var preview = game.Type("timber import cartur");
            Assert.Contains("cartur.Build Camera.Speed → Build Camera.Speed = 15", preview);
            Assert.Contains(preview, l => l.StartsWith("General.Fancy Blur has no counterpart"));
            // Three values are imported: Move Speed, Enabled and Panel Position. Fancy Blur is
            // skipped. The 0.6, 0.2 position is stored as (192, 216).
            Assert.Contains("Imported 3 value(s); the previous settings are kept as a backup.", game.Type("timber import cartur apply"));
            Assert.Equal(15f, game.Entry<float>("Build Camera", "Speed").Value);
            Assert.False(game.Entry<bool>("Build Camera", "Enabled").Value);
            Assert.Equal(new Vector2(192, 216), game.Entry<Vector2>("Build Camera", "Pickup Panel Position").Value);
            // Applying keeps the previous config as a .bak file and saves the new value into
            // Timber's own config file.
            Assert.True(File.Exists(Path.Combine(game.Folder, "com.cyribex.timber.cfg.bak")));
            Assert.Contains("Speed = 15", File.ReadAllText(Path.Combine(game.Folder, "com.cyribex.timber.cfg")));

            game.Type("timber import cartur");
            File.WriteAllText(source, "[General]\nMove Speed = 20\n");
            // The source changed after the preview, so apply refuses and asks for a fresh preview.
            Assert.Contains("preview again", game.Type("timber import cartur apply").Single());

            File.WriteAllText(source, "[General]\nMove Speed = fast\nEnabled = maybe\n");
            preview = game.Type("timber import cartur");
            // Neither "fast" nor "maybe" parses, so both lines are flagged, apply is refused, and
            // Speed keeps its earlier 15.
            Assert.Equal(2, preview.Count(l => l.StartsWith("Invalid: Build Camera.")));
            Assert.Contains("invalid reference values", game.Type("timber import cartur apply").Single());
            Assert.Equal(15f, game.Entry<float>("Build Camera", "Speed").Value);
        }
    }
}
