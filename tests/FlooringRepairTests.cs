/*
 * Tests the flooring and area-repair options. OtherFlooringPlugin is an empty plugin under the
 * GUID Timber treats as the other flooring mod, and loading it makes Timber's flooring stand aside
 * with one message. The placement test puts a smelter and a campfire, both marked not-on-wood,
 * onto a placed floor, and checks that each goes down only with its own option. It also checks
 * that switching Smelters On Floors off again removes the standing smelter. The repair test checks
 * that one hammer repair heals every damaged wall within the Area Repair radius.
 */
using BepInEx;
using UnityEngine;
using Xunit;

namespace Timber.Tests
{
    /// <summary>
    /// Only the GUID matters; the plugin has no members.
    /// </summary>
    [BepInPlugin("com.veyrin.valheim.carturflooring", "Cartur's Flooring", "1.0.0")]
    public class OtherFlooringPlugin : BaseUnityPlugin { }

    public class FlooringRepairTests
    {
        [Fact]
        public void Flooring_steps_aside_while_the_other_flooring_mod_is_loaded()
        {
            using var game = new TestGame(true, typeof(OtherFlooringPlugin));
            game.StartWorld();
            game.Entry<bool>("Flooring", "Smelters On Floors").Value = true;
            game.Frame(3);
            // Even with the option on, smelters stay inactive, and the notice appears exactly once
            // across three frames.
            Assert.False(global::Timber.Flooring.FiresRuntime.SmeltersActive);
            Assert.Single(game.Messages, "Timber's flooring steps aside for Cartur's Flooring.");
        }

        [Fact]
        public void Fires_and_smelters_may_stand_on_wooden_floors_only_with_their_options()
        {
            using var game = new TestGame();
            var player = game.StartWorld();
            player.m_selectedPiece = TestGame.Prefab("floor", typeof(WearNTear));
            // The placed floor becomes m_placeOn, so the next pieces count as resting on it, half
            // a unit up.
            player.m_placeOn = player.TryPlacePiece();
            player.m_placePoint = new Vector3(0, 0.5f, 0);
            player.m_selectedPiece = TestGame.Prefab("smelter", typeof(WearNTear), typeof(Smelter));
            var fire = TestGame.Prefab("campfire", typeof(Fireplace));
            // The test sets m_notOnWood on both pieces and expects the flag still true afterwards.
            // So the option overrides the flag at placement rather than clearing it.
            fire.m_notOnWood = player.m_selectedPiece.m_notOnWood = true;
            Assert.True(player.TryPlacePiece() == null);
            game.Entry<bool>("Flooring", "Smelters On Floors").Value = true;
            var smelter = player.TryPlacePiece();
            game.Frame(3);
            Assert.True(smelter != null);
            Assert.True(player.m_selectedPiece.m_notOnWood);
            game.Entry<bool>("Flooring", "Smelters On Floors").Value = false;
            game.Frame();
            // Within one frame of the option going off, the smelter already standing on the floor
            // is removed.
            Assert.True(smelter == null);

            player.m_selectedPiece = fire;
            // Fires on Floors is a separate option, so the campfire is refused until it is
            // switched on.
            Assert.True(player.TryPlacePiece() == null);
            game.Entry<bool>("Flooring", "Fires On Floors").Value = true;
            Assert.True(player.TryPlacePiece() != null);
        }

        [Fact]
        public void A_hammer_repair_mends_the_damaged_pieces_within_the_radius()
        {
            using var game = new TestGame();
            var player = game.StartWorld();
            // With a radius of 5, walls at x = 0 and x = 4 are in range and the wall at x = 6 is
            // not.
            game.Entry<float>("Repair", "Area Repair").Value = 5f;
            var prefab = TestGame.Prefab("wall", typeof(WearNTear));
            WearNTear Damaged(float x)
            {
                var wear = Object.Instantiate(prefab.gameObject, new Vector3(x, 0, 0)).GetComponent<WearNTear>();
                wear.Damage(50f);
                return wear;
            }
            var hit = Damaged(0);
            var near = Damaged(4);
            var far = Damaged(6);
            Assert.True(player.Repair(hit.GetComponent<Piece>()));
            Assert.Equal(new[] { 1f, 1f, 0.5f }, new[] { hit.GetHealthPercentage(), near.GetHealthPercentage(), far.GetHealthPercentage() });
        }
    }
}
