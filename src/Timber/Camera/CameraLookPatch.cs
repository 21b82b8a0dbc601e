/*
 * While the player is out, mouse look steers the camera when gameplay input is allowed, then is
 * zeroed so the character does not turn from it.
 */
using HarmonyLib;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;

namespace Timber.Camera {
	[HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
	public static class CameraLookPatch {
		[HarmonyPrefix]
		public static void Prefix(Player __instance, ref Vector2 mouseLook) {
			if (!CameraState.IsOut(__instance)) return;
			if (CyribexInput.Allows(InputContext.Gameplay))
				CameraState.Look(CarturLook.Adjust(mouseLook));
			mouseLook = Vector2.zero;
		}
	}
}
