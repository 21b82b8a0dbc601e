/*
 * Defines the build camera's settings in two groups: the server's rules for entering the camera
 * and picking items up through it, and the player's own input, look and pickup-panel preferences.
 * Both Bind methods register every key under CameraModule.Section through one CameraBindings
 * instance. They keep the returned CameraValue handles in static properties, which stay null until
 * Bind runs, so CameraToggle, CameraNeeds and CarturLook may read them only afterwards. The two
 * groups differ in the boolean after the description: the rules pass true or leave it out, and the
 * preferences always pass false.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Timber.Camera {
	/// <summary>The server's rules for the build camera, synced to every client.</summary>
	public static class CameraSettings {
		public static CameraValue<bool> Enabled { get; private set; }
		public static CameraValue<float> MaxDistance { get; private set; }
		/// <summary>
		/// EntryNeedsResting and EntryMinComfort are checked together by CameraNeeds when the
		/// toggle is pressed outside the camera. Either unmet need blocks entry and is named in the
		/// message.
		/// </summary>
		public static CameraValue<bool> EntryNeedsResting { get; private set; }
		public static CameraValue<int> EntryMinComfort { get; private set; }
		public static CameraValue<bool> CameraPickup { get; private set; }
		/// <summary>
		/// PickupNeedsResting and PickupMinComfort are checked on every frame the camera is out. An
		/// unmet need makes CameraToggle.Pickup show CameraPickupHud instead of taking drops.
		/// </summary>
		public static CameraValue<bool> PickupNeedsResting { get; private set; }
		public static CameraValue<int> PickupMinComfort { get; private set; }

		public static void Bind(CameraBindings bindings) {
			string s = CameraModule.Section;
			Enabled = bindings.Bind(s, "Enabled", true, "Allows the build camera.");
			MaxDistance = bindings.Bind(s, "Max Distance", 20f, "How far the camera may move from the body.",
				true, new AcceptableValueRange<float>(1f, 100f));
			EntryNeedsResting = bindings.Bind(s, "Entry Needs Resting", false, "The camera can only be entered while resting.");
			// The 0 to 30 range bounds the comfort level compared in CameraNeeds.Key. At the
			// default 0, the check fails only for a comfort level below zero.
			EntryMinComfort = bindings.Bind(s, "Entry Min Comfort", 0, "Comfort level needed to enter the camera.",
				true, new AcceptableValueRange<int>(0, 30));
			// Pickup through the camera also needs the game's own auto-pickup switch on;
			// CameraToggle.Pickup checks both before it looks at any needs.
			CameraPickup = bindings.Bind(s, "Camera Pickup", true, "Items near the camera are picked up while auto-pickup is on.");
			PickupNeedsResting = bindings.Bind(s, "Pickup Needs Resting", false, "Camera pickup only works while resting.");
			PickupMinComfort = bindings.Bind(s, "Pickup Min Comfort", 0, "Comfort level needed for camera pickup.",
				true, new AcceptableValueRange<int>(0, 30));
		}
	}

	/// <summary>The player's own build camera preferences (lockable by the server).</summary>
	public static class CameraPrefs {
		public static CameraValue<KeyboardShortcut> Toggle { get; private set; }
		public static CameraValue<string> GamepadToggle { get; private set; }
		public static CameraValue<float> Speed { get; private set; }
		public static CameraValue<float> LookSensitivity { get; private set; }
		public static CameraValue<bool> InvertLook { get; private set; }
		public static CameraValue<bool> PickupPanel { get; private set; }
		public static CameraValue<Vector2> PickupPanelPosition { get; private set; }
		public static CameraValue<CameraLightShadows> LightShadows { get; private set; }

		public static void Bind(CameraBindings bindings) {
			string s = CameraModule.Section;
			// The main key is B and LeftControl is its modifier, so the toggle fires when B goes
			// down while left Ctrl is held.
			Toggle = bindings.Bind(s, "Toggle", new KeyboardShortcut(KeyCode.B, KeyCode.LeftControl),
				"Enters and leaves the build camera.", false);
			GamepadToggle = bindings.Bind(s, "Gamepad Toggle", "JoyLBumper + JoyRBumper + JoyButtonY",
				"Gamepad buttons held together, the last one pressed, to enter and leave the camera.", false);
			Speed = bindings.Bind(s, "Speed", 10f, "Camera speed in metres per second.", false,
				new AcceptableValueRange<float>(1f, 50f));
			// CarturLook.Adjust multiplies both look axes by this value, so the default 1 leaves
			// input unchanged; for example, 2 turns a delta of (3, 4) into (6, 8).
			LookSensitivity = bindings.Bind(s, "Look Sensitivity", 1f, "Multiplies the mouse or stick look.", false,
				new AcceptableValueRange<float>(0.1f, 10f));
			InvertLook = bindings.Bind(s, "Invert Look", false, "Inverts the camera's vertical look.", false);
			PickupPanel = bindings.Bind(s, "Pickup Panel", true, "Shows which needs hold back camera pickup.", false);
			// The default (0, 120) keeps the panel horizontally centred with a 120-unit vertical
			// offset. ReferenceCameraValues builds the same kind of offset from imported screen
			// fractions.
			PickupPanelPosition = bindings.Bind(s, "Pickup Panel Position", new Vector2(0f, 120f),
				"Offset of the pickup panel from the top centre of the screen.", false);
			LightShadows = bindings.Bind(s, "Light Shadows", CameraLightShadows.Original,
				"Shadows of the player's light while it follows the camera.", false);
		}
	}
}
