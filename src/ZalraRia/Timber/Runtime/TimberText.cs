/*
 * Reads each supported language's embedded JSON text into one shared catalog and wraps lookups to
 * return the bare key while no catalog exists. Call Initialize first; after Shutdown clears the
 * catalog, lookups fall back again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalraRia.Cyribex.Crucible;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Timber.Runtime {
  public static class TimberText {
    public const string OffNoServer = "off_no_server";
    private static CyribexTranslations catalog;
    public static void Initialize(BepInPlugin metadata, ManualLogSource log) {
      var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (var code in CyribexLanguages.Supported) {
        using var stream = typeof(TimberText).Assembly.GetManifestResourceStream($"Timber.localization.{code}.json");
        // A language with no embedded resource is skipped, not an error.
        if (stream is null) continue;
        using var reader = new StreamReader(stream);
        // Dictionary.Add throws if two supported codes differ only in letter case.
        values.Add(code, reader.ReadToEnd());
      }
      catalog = CyribexTranslations.Register(metadata, new ProductTranslations("timber", values), null, log);
    }
    public static string Text(string key) => catalog?.Text(key) ?? key;
    public static string Format(string key, params object[] values) => catalog?.Format(key, values) ?? key;
    /// <summary>
    /// The $ prefix is added even on fallback: key "x" without a catalog yields "$x".
    /// </summary>
    public static string Token(string key) => "$" + (catalog?.Token(key) ?? key);
    public static void Tick() => catalog?.Update();
    public static void Shutdown() { catalog?.Dispose(); catalog = null; }
  }
}
