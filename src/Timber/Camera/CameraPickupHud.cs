/*
 * Shows a short-lived panel listing the needs that stop camera auto-pickup. Blocked arms a
 * one-second window while the camera is out; Tick builds the panel lazily under the HUD root,
 * resizes it only when needs, language or canvas width change, and hides it when any condition
 * fails or the window ends. Reset disposes the panel and clears every cache so the next Tick
 * rebuilds.
 */
using TMPro;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Timber.Runtime;

namespace Timber.Camera {
	public static class CameraPickupHud {
		static KitHudPanel panel;
		static Transform owner;
		static TMP_Text label;
		static float expires;
		static int shownNeeds = -1;
		static string shownLanguage;
		// Canvas width the panel size was last measured against. Rebuilt
		// together with the text: a resize with unchanged text must recentre,
		// but the width has to be that of the string currently drawn.
		static float measuredCanvasWidth = -1f;

		/// <summary>
		/// Unscaled time keeps the window running while game time is paused or scaled.
		/// </summary>
		public static void Blocked(Player player) {
			if (CameraState.IsOut(player) && CameraPrefs.PickupPanel.Value)
				expires = Time.unscaledTime + 1f;
		}

		public static void Tick() {
			Player player = Player.m_localPlayer;
			Transform canvas = Hud.instance != null && Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform : null;
			// A destroyed root or a changed HUD root means the panel belongs to a stale canvas, so
			// it is rebuilt.
			if (panel != null && (panel.Root == null || owner != canvas)) Reset();
			if (!CrucibleUiPlugin.Active ||
				!CameraState.Active || !CameraSettings.CameraPickup.Value ||
				!Player.m_enableAutoPickup ||
				!CameraPrefs.PickupPanel.Value || player == null ||
				Time.unscaledTime >= expires ||
				CameraNeeds.Met(player, CameraSettings.PickupNeedsResting, CameraSettings.PickupMinComfort) || canvas == null ||
				KitCanvas.Font == null) {
				panel?.Update(false);
			} else {
				if (panel == null) {
					panel = KitHudPanel.Create(canvas, "Timber_CameraPickup",
						new Vector2(320f, 64f), Vector2.zero,
						"com.cyribex.timber", "Timber_CameraPickup");
					// Creation can fail; leaving panel null makes the next Tick retry.
					if (panel == null) return;
					owner = canvas;
					label = KitCanvas.Text(panel.Content, "Timber_CameraPickupText", "", 20f,
						KitAppearance.Color(KitColorRole.Accent), TextAlignmentOptions.Center, false);
					RectTransform text = label.rectTransform;
					text.anchorMin = Vector2.zero; text.anchorMax = Vector2.one;
					text.offsetMin = new Vector2(16f, 12f); text.offsetMax = new Vector2(-16f, -12f);
					panel.SetInteractive(label, false);
				}

				if (label == null || panel == null) { Reset(); return; }
				RectTransform root = panel.Root;
				if (root == null) { Reset(); return; }
				string currentLanguage = CyribexTranslations.GameLanguage();
				// The needs key, language and canvas width together decide whether text and size
				// are recomputed.
				int needsKey = CameraNeeds.Key(player, CameraSettings.PickupNeedsResting, CameraSettings.PickupMinComfort);
				float canvasWidth = canvas is RectTransform canvasRect ? canvasRect.rect.width : Screen.width;
				if (shownNeeds != needsKey || shownLanguage != currentLanguage ||
					!Mathf.Approximately(measuredCanvasWidth, canvasWidth)) {
					shownNeeds = needsKey; shownLanguage = currentLanguage; measuredCanvasWidth = canvasWidth;
					label.text = TimberText.Text("camera_pickup_needs") + ": " +
						CameraNeeds.Describe(player, CameraSettings.PickupNeedsResting, CameraSettings.PickupMinComfort);
					label.textWrappingMode = TextWrappingModes.NoWrap;
					// Measuring unwrapped gives the one-line width: a 400 wide string on a 1920
					// canvas gives min(max(160, 432), 1888) = 432, then the text is wrapped to 400
					// for its height, at least 48.
					Vector2 oneLine = label.GetPreferredValues(label.text);
					const float margin = 32f; const float minWidth = 160f;
					float wideWidth = Mathf.Min(Mathf.Max(minWidth, oneLine.x + margin), Mathf.Max(minWidth, canvasWidth - margin));
					label.textWrappingMode = TextWrappingModes.Normal;
					Vector2 wrapped = label.GetPreferredValues(label.text, wideWidth - margin, 0f);
					root.sizeDelta = new Vector2(wideWidth, Mathf.Max(48f, wrapped.y + 24f));
				}
				Vector2 position = CameraPrefs.PickupPanelPosition.Value;
				// Centres the panel horizontally on the canvas, then adds the user's x offset; the
				// y offset is applied negated.
				panel.SetPosition(new Vector2(canvasWidth * 0.5f - root.sizeDelta.x * 0.5f + position.x, -position.y));
				panel.Update(true);
			}
		}

		public static void Reset() {
			panel?.Dispose(); panel = null; owner = null; label = null; expires = 0f;
			shownNeeds = -1; shownLanguage = null; measuredCanvasWidth = -1f;
		}
	}
}
