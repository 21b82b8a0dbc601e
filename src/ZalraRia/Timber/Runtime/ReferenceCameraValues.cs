/*
 * Translates settings read from other build-camera mods into Timber's own keys. Map reduces each
 * key to its last dotted part, removes spaces and underscores, lowercases it and looks it up in
 * Targets. Keys with no counterpart become notes, bad panel positions become errors, and the rest
 * come back under "Build Camera." names. Toggle reads a wide set of on/off words into a bool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Timber.Runtime
{
    /// <summary>
    /// Maps the other build cameras' settings onto Timber's "Build Camera" settings. Keys match by
    /// their name alone (any section, case, spaces and underscores ignored).
    /// </summary>
    public static class ReferenceCameraValues
    {
        /// <summary>
        /// Lookup names are already normalised, so an ordinal comparer is enough. Several names
        /// share one target, and the value met last in the input overwrites the earlier one in
        /// mapped.
        /// </summary>
        static readonly Dictionary<string, string> Targets = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["enabled"] = "Enabled", ["toggle"] = "Toggle", ["togglekey"] = "Toggle", ["hotkey"] = "Toggle",
            ["speed"] = "Speed", ["movespeed"] = "Speed", ["cameraspeed"] = "Speed",
            ["maxdistance"] = "Max Distance", ["range"] = "Max Distance",
            ["looksensitivity"] = "Look Sensitivity", ["mousesensitivity"] = "Look Sensitivity",
            ["inverty"] = "Invert Look", ["invertlook"] = "Invert Look",
            ["panelposition"] = "Pickup Panel Position", ["pickuppanelposition"] = "Pickup Panel Position"
        };

        /// <summary>
        /// Screen positions are fractions of the screen ("0.5, 0.1"); they become Timber's offset from
        /// the top centre in units of the given width and height.
        /// </summary>
        public static Dictionary<string, string> Map(IReadOnlyDictionary<string, string> values, float width, float height,
            List<string> notes, List<string> errors)
        {
            var mapped = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in values)
            {
                // For example, "Camera.Move_Speed" becomes "movespeed" and maps to Speed; a key
                // without a dot is used whole.
                string name = pair.Key.Substring(pair.Key.LastIndexOf('.') + 1).Replace(" ", "").Replace("_", "").ToLowerInvariant();
                if (!Targets.TryGetValue(name, out string target)) { notes.Add(TimberText.Format("import_no_counterpart", pair.Key)); continue; }
                string value = pair.Value;
                if (target == "Pickup Panel Position")
                {
                    float[] parts = value.Trim('(', ')', ' ').Split(',')
                        .Select(p => float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
                    // Needs exactly two numbers between 0 and 1; an unparsable part becomes NaN
                    // and fails here.
                    if (parts.Length != 2 || parts.Any(p => float.IsNaN(p) || p < 0f || p > 1f))
                    {
                        errors.Add(TimberText.Format("import_bad_position", pair.Key, value));
                        continue;
                    }
                    // x is measured from the centre and y from the top: "0.5, 0.1" at width 1920
                    // and height 1080 gives "0, 108".
                    value = string.Format(CultureInfo.InvariantCulture, "{0:0.##}, {1:0.##}", (parts[0] - 0.5f) * width, parts[1] * height);
                }
                // Values of every other target are copied as text, unchecked.
                mapped["Build Camera." + target] = value;
            }
            return mapped;
        }

        public static bool Toggle(string text)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "on": case "yes": case "1": case "enabled": return true;
                case "false": case "off": case "no": case "0": case "disabled": return false;
                // Anything else, including null or empty text, throws FormatException.
                default: throw new FormatException("Not an on/off value: " + text);
            }
        }
    }
}
