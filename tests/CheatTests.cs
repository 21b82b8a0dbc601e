/*
 * Tests the three building cheats through the TestGame host. Each test starts a world, switches an
 * entry in the Cheats section, and checks what TryPlacePiece, HaveRequirements, ConsumeResources
 * or RemovePiece then return. A second player made by Other aims at the same piece and point, so
 * the tests can show that only Player.m_localPlayer gets the effect. The last test checks that a
 * client ignores its own Free Build setting and uses whatever value the server syncs.
 */
using System;
using UnityEngine;
using Xunit;
using TimberPlugin = ZalraRia.Timber.Runtime.Plugin;

namespace Timber.Tests
{
    public class CheatTests
    {
        /// <summary>
        /// Builds a second player with ID 2 that is never assigned to Player.m_localPlayer, so its
        /// placement result shows how the cheats treat anyone who is not the local player.
        /// </summary>
        static Player Other(Piece piece, Vector3 point)
        {
            var other = new GameObject("Other", typeof(ZNetView)).AddComponent<Player>();
            other.m_playerID = 2; other.m_selectedPiece = piece; other.m_placePoint = point;
            return other;
        }

        [Fact]
        public void Ignore_support_keeps_the_local_players_pieces_standing()
        {
            using var game = new TestGame();
            var player = game.StartWorld();
            var cheat = game.Entry<bool>("Cheats", "Ignore Support");
            player.m_selectedPiece = TestGame.Prefab("wall", typeof(WearNTear));
            player.m_placePoint = new Vector3(0, 2, 0);
            // The cheat is read at placement time, so the piece placed while it is on keeps
            // m_noSupportWear, while the identical piece placed after it is turned off does not.
            cheat.Value = true;
            var kept = player.TryPlacePiece();
            var others = Other(player.m_selectedPiece, player.m_placePoint).TryPlacePiece();
            cheat.Value = false;
            var broken = player.TryPlacePiece();
            // Three frames let unsupported pieces be torn down. The checks compare with == null
            // because Unity's overloaded equality reports a destroyed object as null.
            game.Frame(3);
            Assert.True(kept != null);
            Assert.True(kept.GetComponent<WearNTear>().m_noSupportWear);
            Assert.True(broken == null && others == null);
        }

        [Fact]
        public void Free_build_pays_nothing_for_learned_hammer_pieces_only()
        {
            using var game = new TestGame();
            var player = game.StartWorld();
            var wood = new GameObject("Wood").AddComponent<ItemDrop>();
            var hammer = new GameObject("Hammer").AddComponent<ItemDrop>();
            // The hammer needs a PieceTable so that wall can be listed as a hammer piece. Foreign
            // is learned but never added to the table.
            hammer.m_itemData.m_shared.m_buildPieces = new PieceTable();
            ObjectDB.instance.m_items.Add(hammer.gameObject);
            var wall = TestGame.Prefab("wall");
            var foreign = TestGame.Prefab("foreign");
            // Both pieces share one requirement array costing 2 wood. Keeping the reference in
            // costs lets the test show the array is not swapped out.
            var costs = wall.m_resources = foreign.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
            player.m_knownRecipes.UnionWith(new[] { "wall", "foreign" });
            hammer.m_itemData.m_shared.m_buildPieces.m_pieces.Add(wall.gameObject);
            game.Entry<bool>("Cheats", "Free Build").Value = true;
            // Stocks exactly one piece's cost, so the later counts show whether a placement paid.
            player.m_inventory.AddItem("", 2);

            player.m_selectedPiece = wall;
            Assert.True(player.TryPlacePiece() != null);
            Assert.Same(costs, wall.m_resources);
            // While Free Build is on, the test expects HaveRequirements in IsKnown mode to answer
            // false for the wall.
            Assert.False(player.HaveRequirements(wall, Player.RequirementMode.IsKnown));
            player.m_selectedPiece = foreign;
            Assert.True(player.TryPlacePiece() != null);
            // Foreign is learned but is not a hammer piece, so it is paid for and the stock drops
            // from 2 to 0.
            Assert.Equal(0, player.m_inventory.CountItems(""));
            player.m_inventory.AddItem("", 2);
            // Spending the wall's costs directly still takes the items, so the exemption belongs
            // to placement and not to ConsumeResources.
            player.ConsumeResources(wall.m_resources, 1);
            Assert.Equal(0, player.m_inventory.CountItems(""));
            player.m_knownRecipes.Remove("wall");
            player.m_selectedPiece = wall;
            // With the recipe forgotten and nothing left to pay with, the wall is refused even
            // under Free Build.
            Assert.True(player.TryPlacePiece() == null);
        }

        [Fact]
        public void Build_everywhere_lets_the_local_player_build_in_no_build_zones()
        {
            using var game = new TestGame();
            var player = game.StartWorld();
            // The Location makes a no-build zone, and the check below confirms the point (3, 0, 0)
            // lies inside it.
            new GameObject("Village").AddComponent<Location>();
            player.m_selectedPiece = TestGame.Prefab("floor", typeof(WearNTear));
            player.m_placePoint = new Vector3(3, 0, 0);
            Assert.True(player.TryPlacePiece() == null);
            game.Entry<bool>("Cheats", "Build Everywhere").Value = true;
            var placed = player.TryPlacePiece();
            Assert.True(placed != null);
            Assert.True(Location.IsInsideNoBuildLocation(player.m_placePoint));
            // The second player is still refused at the same point, and the local player can
            // remove what it placed there.
            Assert.True(Other(player.m_selectedPiece, player.m_placePoint).TryPlacePiece() == null);
            Assert.True(player.RemovePiece(placed));
        }

        [Fact]
        public void On_a_client_the_cheats_take_the_servers_values()
        {
            using var game = new TestGame();
            // The local config says true, but a client started by StartWorld(false) keeps Free
            // Build off until a server sends a value. Synced keys take the form "Section.Key".
            game.Entry<bool>("Cheats", "Free Build").Value = true;
            game.StartWorld(false);
            Assert.False(TimberPlugin.FreeBuild);
            game.JoinServer(TimberPlugin.Version, ("Cheats.Free Build", "false"));
            Assert.False(TimberPlugin.FreeBuild);
            game.JoinServer(TimberPlugin.Version, ("Cheats.Free Build", "true"));
            Assert.True(TimberPlugin.FreeBuild);
        }
    }
}
