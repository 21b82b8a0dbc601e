using HarmonyLib;
using UnityEngine;

namespace Timber.Camera {
	/// <summary>The local player's own light: the one its worn gear gives.</summary>
	public static class CircletSource {
		static Player owner;
		static Light light;

		public static Light Find(Player player) {
			if (!ReferenceEquals(owner, player) || light == null) { owner = player; light = player.GetComponentInChildren<Light>(); }
			return light != null && light.enabled && light.gameObject.activeInHierarchy ? light : null;
		}

		public static void Reset() { owner = null; light = null; }
	}

	/// <summary>While the camera is out and the player's light shines, a light like it stands at the camera.</summary>
	public static class CircletLight {
		static GameObject copy;

		public static void Tick(Player player) {
			Light source = CameraState.IsOut(player) ? CircletSource.Find(player) : null;
			if (source == null) { Reset(); return; }
			if (copy == null) copy = new GameObject("Timber_CameraLight", typeof(Light));
			Light light = copy.GetComponent<Light>();
			light.color = source.color; light.intensity = source.intensity; light.range = source.range;
			CameraLightShadows shadows = CameraPrefs.LightShadows.Value;
			light.shadows = shadows == CameraLightShadows.Original ? source.shadows
				: shadows == CameraLightShadows.Hard ? LightShadows.Hard
				: shadows == CameraLightShadows.Soft ? LightShadows.Soft : LightShadows.None;
			copy.transform.position = CameraState.Position;
		}

		public static void Reset() {
			if (copy != null) Object.Destroy(copy);
			copy = null;
		}
	}

	/// <summary>While the camera is out, the wisp's ball floats by the camera and its effect keeps ageing.</summary>
	[HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.UpdateStatusEffect))]
	public static class SE_DemisterCameraPatch {
		internal static GameObject Ball { get; private set; }

		[HarmonyPrefix]
		public static bool Prefix(SE_Demister __instance, float dt) {
			if (!(__instance.m_character is Player player) || !CameraState.IsOut(player) || __instance.m_ballInstance == null) return true;
			DemisterAge.Update(__instance, dt);
			Ball = __instance.m_ballInstance;
			Ball.transform.position = CameraState.Position + __instance.m_offset;
			return false;
		}

		public static void CleanupBall(GameObject ball) {
			if (ReferenceEquals(ball, Ball)) Ball = null;
		}
	}
}
