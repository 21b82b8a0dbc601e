/*
 * Harmony prefix on Player.SetControls that, while CameraState reports the player out, zeroes
 * movement and clears every action flag before the game applies them.
 */
using HarmonyLib;
using UnityEngine;

namespace Timber.Camera {
	[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
	public static class CameraControlsPatch {
		[HarmonyPrefix]
		public static void Prefix(Player __instance, ref Vector3 movedir, ref bool block, ref bool blockHold,
			ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge) {
			if (!CameraState.IsOut(__instance)) return;
			movedir = Vector3.zero;
			block = blockHold = jump = crouch = run = autoRun = dodge = false;
		}
	}
}
