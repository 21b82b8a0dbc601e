/*
 * Runs the local player's build camera every frame. Tick reads the keyboard shortcut or the
 * gamepad chord; while the camera is out, it either leaves or moves the camera and picks up drops
 * near it. While the camera is in, it checks availability, a workbench in range and the entry
 * needs before entering. CameraNeeds turns the resting and comfort requirements into a two-bit
 * key, and both the yes/no check and the message text come from that key. CarturLook applies the
 * look preferences, and everything here reads CameraSettings and CameraPrefs, so their Bind must
 * have run first.
 */
using System.Collections.Generic;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Timber.Runtime;

namespace Timber.Camera {
	/// <summary>The local player's toggle, and what the camera does each frame while out.</summary>
	public static class CameraToggle {
		public const string Station = "$piece_workbench";

		public static void Tick(Player player) {
			// Only the local player drives the camera. A null player or another player's tick
			// stops here, before the light tick as well.
			if (player == null || !ReferenceEquals(player, Player.m_localPlayer)) return;
			// && binds tighter than ||, so the gameplay-input gate applies only to the keyboard
			// shortcut; the gamepad chord counts regardless.
			bool pressed = CyribexInput.Allows(InputContext.Gameplay) && CameraPrefs.Toggle.Value.IsDown() || PadToggle.Pressed();
			if (CameraState.IsOut(player)) {
				// A press while out always leaves, without rechecking settings or needs. A frame
				// that leaves neither moves the camera nor picks anything up.
				if (pressed) CameraState.Exit();
				else { CameraState.Move(Time.deltaTime); Pickup(player); }
			} else if (pressed) {
				// The entry checks stop at the first failure and each shows its own centre
				// message: camera not allowed, then no workbench within build range of the body,
				// then unmet entry needs.
				if (!CameraModule.Allowed) CameraModule.Center(TimberText.Text("camera_unavailable"));
				else if (CraftingStation.HaveBuildStationInRange(Station, player.transform.position) == null)
					CameraModule.Center(TimberText.Text(CameraModule.NoStation));
				else if (!CameraNeeds.Met(player, CameraSettings.EntryNeedsResting, CameraSettings.EntryMinComfort))
					CameraModule.Center(TimberText.Format(CameraModule.EntryNeeds,
						CameraNeeds.Describe(player, CameraSettings.EntryNeedsResting, CameraSettings.EntryMinComfort)));
				else CameraState.Enter(player);
			}
			// Runs on every local tick, in or out of the camera, and after any enter or exit made
			// this frame.
			CircletLight.Tick(player);
		}

		/// <summary>Takes the wanted drops within the pickup's radius of the camera, or shows the unmet needs.</summary>
		static void Pickup(Player player) {
			// Both the server rule and the game's auto-pickup switch must be on; otherwise nothing
			// is taken and no panel shows.
			if (!CameraSettings.CameraPickup.Value || !Player.m_enableAutoPickup) return;
			if (!CameraNeeds.Met(player, CameraSettings.PickupNeedsResting, CameraSettings.PickupMinComfort)) {
				CameraPickupHud.Blocked(player);
				return;
			}
			MagpiePickup pickup = MagpiePickup.Resolve(player);
			if (pickup == null) return;
			// Distance is measured from the camera, not the body. The loop runs over a copy, so
			// drops leaving s_instances during TryTake cannot break the enumeration.
			foreach (ItemDrop item in ItemDrop.s_instances.ToArray())
				if (item != null && Vector3.Distance(item.transform.position, CameraState.Position) <= pickup.Radius && pickup.Wanted(item))
					pickup.TryTake(item);
		}
	}

	/// <summary>Resting and comfort needs; Key has one bit for each unmet need.</summary>
	public static class CameraNeeds {
		/// <summary>
		/// Bit 1 is set when resting is required and the player isn't resting, and bit 2 when
		/// comfort is below the minimum. For example, resting required while not resting, with
		/// comfort 3 against a minimum of 5, gives 1 | 2 = 3.
		/// </summary>
		public static int Key(Player player, CameraValue<bool> resting, CameraValue<int> comfort) =>
			(resting.Value && !player.IsResting() ? 1 : 0) | (player.GetComfortLevel() < comfort.Value ? 2 : 0);

		public static bool Met(Player player, CameraValue<bool> resting, CameraValue<int> comfort) =>
			Key(player, resting, comfort) == 0;

		public static string Describe(Player player, CameraValue<bool> resting, CameraValue<int> comfort) {
			int key = Key(player, resting, comfort);
			var needs = new List<string>();
			// Resting is listed before comfort, joined by ", ". With a key of 0 the result is an
			// empty string.
			if ((key & 1) != 0) needs.Add(TimberText.Text(CameraModule.Resting));
			if ((key & 2) != 0) needs.Add(TimberText.Format(CameraModule.Comfort, comfort.Value));
			return string.Join(", ", needs);
		}
	}

	public static class CarturLook {
		public static Vector2 Adjust(Vector2 delta) {
			float sensitivity = CameraPrefs.LookSensitivity.Value;
			// Only the vertical axis is inverted: sensitivity 2 with invert on turns (3, 4) into
			// (6, -8).
			return new Vector2(delta.x * sensitivity, delta.y * sensitivity * (CameraPrefs.InvertLook.Value ? -1f : 1f));
		}
	}
}
