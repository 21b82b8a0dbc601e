using HarmonyLib;
using UnityEngine;

namespace Timber.Camera {
	/// <summary>
	/// The camera out of the body: where it is and where it looks. Only the local player's body
	/// can be left, and the camera never goes farther from it than the Max Distance setting.
	/// </summary>
	public static class CameraState {
		static Player body;
		static float yaw, pitch;

		public static bool Active => body != null;
		public static Vector3 Position { get; private set; }

		public static bool IsOut(Player player) =>
			body != null && player != null && ReferenceEquals(player, body) && ReferenceEquals(player, Player.m_localPlayer);

		public static void Enter(Player player) {
			body = player;
			Position = player.transform.position + Vector3.up * 2f;
			yaw = player.m_lookYaw; pitch = player.m_lookPitch;
		}

		public static void Look(Vector2 delta) {
			yaw += delta.x;
			pitch = Mathf.Clamp(pitch - delta.y, -89f, 89f);
		}

		/// <summary>Moves by the movement buttons, turned by the camera's yaw, within reach of the body.</summary>
		public static void Move(float dt) {
			float forward = Axis("Forward", "Backward"), right = Axis("Right", "Left"), up = Axis("Jump", "Crouch");
			float sin = Mathf.Sin(yaw * Mathf.Deg2Rad), cos = Mathf.Cos(yaw * Mathf.Deg2Rad);
			Vector3 step = new Vector3(forward * sin + right * cos, up, forward * cos - right * sin) * (CameraPrefs.Speed.Value * dt);
			Vector3 next = Position + step, offset = next - body.transform.position;
			float reach = CameraSettings.MaxDistance.Value;
			Position = offset.magnitude <= reach ? next : body.transform.position + offset * (reach / offset.magnitude);
		}

		static float Axis(string positive, string negative) =>
			(ZInput.GetButton(positive) ? 1f : 0f) - (ZInput.GetButton(negative) ? 1f : 0f);

		public static void Exit() {
			body = null;
			CircletLight.Reset();
		}

		/// <summary>While out, the game camera shows the build camera's view.</summary>
		[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
		static class Follow {
			static void Postfix(GameCamera __instance) {
				if (!Active) return;
				__instance.transform.position = Position;
				__instance.m_yaw = yaw; __instance.m_pitch = pitch;
			}
		}
	}
}
