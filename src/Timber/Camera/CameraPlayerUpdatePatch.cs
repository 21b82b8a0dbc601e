/*
 * Postfix on Player.Update driving CameraToggle.Tick per updated player when the plugin is ready
 * and allows UI.
 */
using HarmonyLib;
using ZalraRia.Timber.Runtime;

namespace Timber.Camera {
	[HarmonyPatch(typeof(Player), "Update")]
	public static class CameraPlayerUpdatePatch {
		[HarmonyPostfix]
		public static void Postfix(Player __instance) {
			if (Plugin.Ready && Plugin.AllowsUi) CameraToggle.Tick(__instance);
		}
	}
}
