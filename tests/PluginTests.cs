/*
 * Tests the plugin's lifecycle and its integration with Crucible. Loading writes every config
 * section, logs registration and readies the console command. Disposing the host unloads Timber
 * fully: Ready goes false, setting references are cleared, Harmony patches are removed and the
 * debug_build capability disappears. Other tests cover rejection without Crucible, the off notice
 * on servers lacking a matching Timber, capability lookups and text fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Timber.Runtime;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using TimberPlugin = ZalraRia.Timber.Runtime.Plugin;

namespace Timber.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Loads_registers_its_settings_and_command_then_shuts_down()
        {
            // Disposed by hand in the middle of the test, so the state after shutdown can be
            // asserted.
            var game = new TestGame();
            string cfg = File.ReadAllText(Path.Combine(game.Folder, "com.cyribex.timber.cfg"));
            foreach (var part in new[] { "[Cheats]", "Ignore Support", "Free Build", "Build Everywhere", "[Build Camera]", "[Repair]", "[Flooring]", "[Server]" })
                Assert.Contains(part, cfg);
            Assert.Contains(game.Log, l => l.Contains("Timber registered"));
            Assert.True(TimberPlugin.Ready);
            Assert.StartsWith("timber:", Assert.Single(game.Type("timber")));
            game.Dispose();
            Assert.False(TimberPlugin.Ready);
            Assert.Null(TimberPlugin.FreeBuildSetting);
            Assert.False(Harmony.HasAnyPatches(TimberPlugin.Guid));
            Assert.False(CruciblePlugin.Services.Capabilities.TryResolve<Func<bool>>(FeatureOwnerContract.Id("debug_build"), new Version(1, 0), out _));
        }

        [Fact]
        public void Without_Crucible_it_is_rejected_and_every_gate_is_false()
        {
            // Crucible is left out while its UI plugin still loads, so Timber refuses to
            // initialise and reports every gate as false.
            using var game = new TestGame(crucible: false);
            game.StartWorld();
            Assert.Contains(game.Log, l => l.Contains("Timber initialization rejected"));
            Assert.False(TimberPlugin.Ready || TimberPlugin.Active || TimberPlugin.IgnoreSupport || TimberPlugin.FreeBuild || TimberPlugin.BuildEverywhere);
        }

        [Fact]
        public void The_off_notice_shows_once_per_session_when_the_server_lacks_timber_or_its_version()
        {
            using var game = new TestGame();
            string off = TimberText.Text(TimberText.OffNoServer);
            // A client with no server data yet gets no notice.
            game.StartWorld(false);
            game.Frame(5);
            Assert.DoesNotContain(off, game.Messages);
            // Each JoinServer is a new session. A server without Timber shows the notice once, and
            // a server at 0.3.0 shows it again. The notice stays at two for 0.2.9, which is
            // accepted, and Timber stays active.
            game.JoinServer(null);
            game.Frame(5);
            Assert.Single(game.Messages, off);
            Assert.Contains(game.Log, l => l.EndsWith(off));
            game.JoinServer("0.3.0");
            game.Frame(5);
            Assert.Equal(2, game.Messages.Count(m => m == off));
            game.JoinServer("0.2.9");
            game.Frame(5);
            Assert.Equal(2, game.Messages.Count(m => m == off));
            Assert.True(TimberPlugin.Active);
        }

        [Fact]
        public void Diagnostics_and_the_debug_build_owner_resolve_through_Crucible()
        {
            using var game = new TestGame();
            game.StartWorld();
            var capabilities = CruciblePlugin.Services.Capabilities;
            // The diagnostics capability id is built from Timber's GUID and resolves at version
            // 1.0 to a delegate returning status lines.
            Assert.True(capabilities.TryResolve("cyribex.diagnostics." + TimberPlugin.Guid, new Version(1, 0), out Func<IReadOnlyList<string>> lines));
            Assert.Contains("Free Build: False; Build Everywhere: False; reference import registered", lines());
            Assert.True(capabilities.TryResolve(FeatureOwnerContract.Id("debug_build"), FeatureOwnerContract.ContractVersion, out Func<bool> owner) && owner());
        }

        [Fact]
        public void Texts_fall_back_to_English_then_to_the_key()
        {
            using var game = new TestGame();
            string english = game.Type("timber").Single();
            try
            {
                // German falls back to the English text after a frame, and an unknown key returns
                // the key itself. The finally block restores English for later tests.
                Localization.instance.m_language = "German";
                game.Frame();
                Assert.Equal(english, game.Type("timber").Single());
                Assert.Equal("no_such_key", TimberText.Text("no_such_key"));
            }
            finally { Localization.instance.m_language = "English"; }
        }
    }
}
