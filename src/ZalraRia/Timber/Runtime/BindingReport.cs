/*
 * Builds a text report of keyboard bindings across loaded BepInEx plugins and flags conflicts that
 * involve this plugin's own bindings. Lines reads every KeyboardShortcut and KeyCode config entry
 * in a stable order and runs them through a ConfigConverter preview to find entries that share a
 * binding. At startup it returns only the conflict lines; otherwise it returns a full report.
 * Summary condenses the startup form into one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Timber.Runtime;

public static class BindingReport
{
    public static IReadOnlyList<string> Lines(bool startup = false)
    {
        var found = new List<Binding>();
        var errors = new List<string>();
        foreach (var info in Chainloader.PluginInfos.Values.Where(p => p.Instance != null)
                     .OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal))
        {
            try
            {
                foreach (var pair in info.Instance.Config.OrderBy(p => p.Key.Section, StringComparer.Ordinal)
                             .ThenBy(p => p.Key.Key, StringComparer.Ordinal))
                {
                    var entry = pair.Value;
                    var owned = info.Metadata.GUID == "com.cyribex.timber";
                    string text;
                    // Owned entries show the value from Plugin.PlayerLocks when that exists, so
                    // the report gives the effective binding rather than the raw config value.
                    if (entry is ConfigEntry<KeyboardShortcut> shortcut)
                        text = (owned && Plugin.PlayerLocks != null
                            ? Plugin.PlayerLocks.Effective(shortcut, shortcut.Value) : shortcut.Value).Serialize();
                    else if (entry is ConfigEntry<KeyCode> key)
                        text = (owned && Plugin.PlayerLocks != null
                            ? Plugin.PlayerLocks.Effective(key, key.Value) : key.Value).ToString();
                    else continue;
                    var label = pair.Key.Section + "." + pair.Key.Key;
                    // Ids come from the running count, so binding.0, binding.1 and so on are
                    // unique and the ToDictionary below cannot meet a duplicate key.
                    found.Add(new Binding
                    {
                        Id = "binding." + found.Count, Label = info.Metadata.Name + " / " + label, Text = text,
                        Own = owned
                    });
                }
            }
            catch (Exception error)
            {
                // An exception skips only the rest of that plugin, and entries it added before the
                // failure stay in the report.
                errors.Add(TimberText.Format("bindings_unreadable", info.Metadata.Name, error.GetType().Name));
            }
        }

        var byId = found.ToDictionary(b => b.Id, StringComparer.Ordinal);
        var preview = new ConfigConverter(new ConversionMapping(1, "Loaded binding report", 0, found.Select(b =>
            new ConversionRule(b.Id, b.Id, "KeyboardShortcut", "", false, true)))).Preview(
            found.Select(b => new KeyValuePair<string, string>(b.Id, b.Text)));
        var duplicates = new List<string>();
        foreach (var conflict in preview.BindingConflicts)
        {
            var bindings = conflict.Choices.Select(c => byId[c.TargetId]).ToArray();
            // Conflicts solely among other plugins are ignored, and one owned binding among the
            // choices is enough to report the whole group.
            if (bindings.Any(b => b.Own))
                duplicates.Add(TimberText.Format("bindings_conflict",
                    KeyLabels.Short(HotkeyChord.Parse(conflict.TargetId)), string.Join("; ",
                        bindings.Select(b => b.Label))));
        }

        // Startup callers get only the conflict lines, which may be none.
        if (startup) return duplicates;

        var result = new List<string> { TimberText.Text("bindings_scope") };
        foreach (var binding in found.Where(b => b.Own))
        {
            // Text that does not parse as a chord is shown as stored.
            result.Add(binding.Label + " = " +
                       (HotkeyChord.TryParse(binding.Text, out var chord) ? KeyLabels.Short(chord) : binding.Text));
        }

        result.AddRange(duplicates.Count == 0 ? new[] { TimberText.Text("bindings_none") } : duplicates);
        result.AddRange(errors);
        result.AddRange(preview.Errors);
        result.Add(TimberText.Text("bindings_tip"));
        return result;
    }

    public static string Summary()
    {
        var startup = Lines(true);
        return startup.Count == 0 ? TimberText.Text("bindings_none") : string.Join(" | ", startup);
    }

    private sealed class Binding
    {
        public string Id = "";
        public string Label = "";
        public string Text = "";
        public bool Own;
    }
}
