/*
 * Creates camera config entries through CyribexConfig, as synced or client-scoped, registers each
 * with CyribexBlockedOptions and remembers it so Dispose can untrack everything it bound. Callers
 * receive a CameraValue wrapping the entry, its scope and its default.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;

namespace Timber.Camera {
	public sealed class CameraBindings {
		readonly ConfigFile config;
		readonly List<ConfigEntryBase> tracked = new List<ConfigEntryBase>();

		public CameraBindings(ConfigFile config) {
			this.config = config;
		}

		/// <summary>
		/// The short overload forwards an empty tag array, so both overloads share one binding
		/// path.
		/// </summary>
		public CameraValue<T> Bind<T>(string section, string key, T value, string description, bool synced = true,
			AcceptableValueBase acceptableValues = null) =>
			Bind(section, key, value, description, synced, acceptableValues, new object[0]);

		public CameraValue<T> Bind<T>(string section, string key, T value, string description, bool synced,
			AcceptableValueBase acceptableValues, params object[] tags) {
			ConfigScope scope = synced ? ConfigScope.Synced : ConfigScope.Client;
			ConfigEntry<T> entry = CyribexConfig.Bind(config, section, key, value,
				new ConfigDescription(description, acceptableValues, tags), scope);
			CyribexBlockedOptions.Track("com.cyribex.timber", entry, scope, true);
			tracked.Add(entry);
			return new CameraValue<T>(entry, scope, value);
		}

		/// <summary>
		/// Clearing after untracking means a second Dispose on the same instance does nothing.
		/// </summary>
		public void Dispose() {
			foreach (ConfigEntryBase entry in tracked) CyribexBlockedOptions.Untrack(entry);
			tracked.Clear();
		}
	}
}
