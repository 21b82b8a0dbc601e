using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;

namespace Timber.Camera {
	/// <summary>
	/// A camera setting's effective value: Crucible's decision for its scope, and for a player
	/// preference the server's value while a lock holds it.
	/// </summary>
	public sealed class CameraValue<T> {
		readonly ConfigEntry<T> entry;
		readonly ConfigScope scope;
		readonly T fallback;

		public CameraValue(ConfigEntry<T> entry, ConfigScope scope, T fallback) {
			this.entry = entry; this.scope = scope; this.fallback = fallback;
		}

		public T Value {
			get {
				T own = CyribexConfig.Effective(entry, ZalraRia.Timber.Runtime.Plugin.Guid, scope, fallback);
				var locks = ZalraRia.Timber.Runtime.Plugin.PlayerLocks;
				return scope == ConfigScope.PlayerPreference && locks != null ? locks.Effective(entry, own) : own;
			}
		}
	}
}
