// Stand-in for Crucible's conversion and key tools, written from their callers: the list of
// registered imports, a converter that previews typed values and binding clashes and applies them
// to a validated target (backup, then one atomic write), the .cfg reader and hotkey chords.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed record ConversionRegistration(string Id, string ProductId, string SourceProduct, string Display,
        Func<bool> Available, Func<object> Preview, Func<object, IReadOnlyDictionary<string, string>, bool, string> Apply);
    public sealed record ConversionMapping(int Version, string Name, int TargetSchema, IEnumerable<ConversionRule> Rules);
    public sealed record ConversionRule(string SourceId, string TargetId, string Type, string Scale, bool Required, bool Binding);
    public sealed record ConversionValue(string SourceId, string TargetId, object Value);
    public sealed record BindingConflict(string TargetId, IReadOnlyList<ConversionValue> Choices);
    public sealed record ConversionPreview(IReadOnlyList<ConversionValue> Values, IReadOnlyList<string> Errors, IReadOnlyList<BindingConflict> BindingConflicts);
    public sealed record ConversionResult(int Written);

    public interface IConversionTarget
    {
        int SchemaVersion { get; }
        void Backup();
        void WriteAtomic(IReadOnlyDictionary<string, object> values);
    }

    public interface IValidatedConversionTarget : IConversionTarget
    {
        void Validate(IReadOnlyDictionary<string, object> values);
    }

    public static class CyribexConversion
    {
        static readonly List<ConversionRegistration> registered = new List<ConversionRegistration>();
        public static IReadOnlyList<ConversionRegistration> Registered => registered;

        public static IDisposable Register(ConversionRegistration registration)
        {
            registered.Add(registration);
            return new Removal(() => registered.Remove(registration));
        }

        public static IValidatedConversionTarget Target(ConfigFile file) => new FileTarget(file);

        sealed class Removal : IDisposable
        {
            Action remove;
            public Removal(Action remove) => this.remove = remove;
            public void Dispose() { remove?.Invoke(); remove = null; }
        }

        sealed class FileTarget : IValidatedConversionTarget
        {
            readonly ConfigFile file;
            public FileTarget(ConfigFile file) => this.file = file;
            public int SchemaVersion => CyribexConfig.SchemaVersion(file);

            ConfigEntryBase Entry(string id) =>
                file.FirstOrDefault(p => p.Key.ToString() == id).Value ?? throw new ArgumentException("Unknown target " + id);

            Dictionary<ConfigEntryBase, object> Converted(IReadOnlyDictionary<string, object> values) =>
                values.Select(v => (Entry: Entry(v.Key), v.Value)).ToDictionary(v => v.Entry, v =>
                    v.Entry.SettingType.IsInstanceOfType(v.Value) ? v.Value
                        : TomlTypeConverter.ConvertToValue(Convert.ToString(v.Value, CultureInfo.InvariantCulture), v.Entry.SettingType));

            public void Validate(IReadOnlyDictionary<string, object> values)
            {
                foreach (var pair in Converted(values))
                    if (pair.Key.Description.AcceptableValues?.IsValid(pair.Value) == false)
                        throw new ArgumentException("Out of range: " + pair.Key.Definition);
            }

            public void Backup() => File.Copy(file.ConfigFilePath, file.ConfigFilePath + ".bak", true);

            public void WriteAtomic(IReadOnlyDictionary<string, object> values)
            {
                var converted = Converted(values);
                var saving = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                try { foreach (var pair in converted) pair.Key.BoxedValue = pair.Value; }
                finally { file.SaveOnConfigSet = saving; }
                file.Save();
            }
        }
    }

    public sealed class ConfigConverter
    {
        readonly ConversionMapping mapping;
        public ConfigConverter(ConversionMapping mapping) => this.mapping = mapping;

        /// <summary>Converts each value by its rule; equal chords of binding rules are conflicts.</summary>
        public ConversionPreview Preview(IEnumerable<KeyValuePair<string, string>> values)
        {
            var rules = mapping.Rules.ToDictionary(r => r.SourceId, StringComparer.Ordinal);
            var converted = new List<ConversionValue>();
            var errors = new List<string>();
            foreach (var pair in values)
            {
                if (!rules.TryGetValue(pair.Key, out var rule)) { errors.Add(pair.Key + ": no rule"); continue; }
                try { converted.Add(new ConversionValue(rule.SourceId, rule.TargetId, Convert(rule, pair.Value))); }
                catch (Exception e) when (e is FormatException or OverflowException or ArgumentException) { errors.Add(rule.SourceId + ": " + e.Message); }
            }
            errors.AddRange(rules.Values.Where(r => r.Required && converted.All(v => v.SourceId != r.SourceId)).Select(r => r.SourceId + ": missing"));
            var conflicts = converted.Where(v => rules[v.SourceId].Binding && (string)v.Value != "None")
                .GroupBy(v => (string)v.Value).Where(g => g.Count() > 1)
                .Select(g => new BindingConflict(g.Key, g.ToList())).ToList();
            return new ConversionPreview(converted, errors, conflicts);
        }

        static object Convert(ConversionRule rule, string text)
        {
            double Number() => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
                * (double.TryParse(rule.Scale, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) ? scale : 1d);
            switch (rule.Type)
            {
                case "KeyboardShortcut": return string.IsNullOrWhiteSpace(text) || text.Trim() == "None" ? "None" : HotkeyChord.Parse(text).ToString();
                case "Boolean": return bool.Parse(text.Trim());
                case "String": return text;
                case "Int32": return checked((int)Math.Round(Number()));
                case "Single": return (float)Number();
                case "Double": return Number();
            }
            var names = rule.Scale.Split(',');
            return names.FirstOrDefault(n => string.Equals(n, text.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new FormatException("Expected one of " + rule.Scale);
        }

        /// <summary>Each conflict needs the binding kept; choices replace a target's value.</summary>
        public ConversionResult Apply(ConversionPreview preview, IValidatedConversionTarget target,
            IReadOnlyDictionary<string, string> choices, IReadOnlyDictionary<string, string> bindings)
        {
            if (target.SchemaVersion < mapping.TargetSchema) throw new InvalidOperationException("Target schema is older than " + mapping.Name);
            if (preview.Errors.Count > 0) throw new InvalidOperationException("The preview has errors");
            var values = preview.Values.ToDictionary(v => v.TargetId, v => choices.TryGetValue(v.TargetId, out var chosen) ? chosen : v.Value);
            foreach (var conflict in preview.BindingConflicts)
            {
                if (!bindings.TryGetValue(conflict.TargetId, out var kept)) throw new InvalidOperationException("Choose the binding for " + conflict.TargetId);
                foreach (var choice in conflict.Choices.Where(c => c.TargetId != kept)) values.Remove(choice.TargetId);
            }
            target.Validate(values);
            target.Backup();
            target.WriteAtomic(values);
            return new ConversionResult(values.Count);
        }
    }

    public static class CfgText
    {
        /// <summary>Each "Key = Value" of a BepInEx .cfg as "prefix.Section.Key".</summary>
        public static IEnumerable<KeyValuePair<string, string>> Read(string text, string prefix) =>
            ConfigFile.ReadPairs(text).Select(p => new KeyValuePair<string, string>(prefix + "." + p.Section + "." + p.Key, p.Value));
    }

    /// <summary>A key with held modifiers; the text form is KeyboardShortcut's, modifiers sorted.</summary>
    public sealed class HotkeyChord
    {
        static readonly KeyCode[] ModifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };

        HotkeyChord(KeyCode key, KeyCode[] modifiers) { Key = key; Modifiers = modifiers; }
        public KeyCode Key { get; }
        public IReadOnlyList<KeyCode> Modifiers { get; }

        public static HotkeyChord Parse(string text)
        {
            var keys = (text ?? "").Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => Enum.TryParse(k, true, out KeyCode code) && code != KeyCode.None ? code : throw new FormatException("Unknown key " + k))
                .Distinct().ToList();
            if (keys.Count == 0) throw new FormatException("Empty chord");
            var main = keys.FirstOrDefault(k => !ModifierKeys.Contains(k), keys[0]);
            return new HotkeyChord(main, keys.Where(k => k != main).OrderBy(k => k).ToArray());
        }

        public static bool TryParse(string text, out HotkeyChord chord)
        {
            try { chord = Parse(text); return true; }
            catch (FormatException) { chord = null; return false; }
        }

        public override string ToString() => string.Join(" + ", new[] { Key }.Concat(Modifiers));
        public override bool Equals(object obj) => obj is HotkeyChord other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public static class KeyLabels
    {
        /// <summary>"Ctrl+B": modifiers first, by their short names.</summary>
        public static string Short(HotkeyChord chord) => string.Join("+", chord.Modifiers.Concat(new[] { chord.Key }).Select(k =>
        {
            var name = k.ToString();
            return name.EndsWith("Control") ? "Ctrl" : name.EndsWith("Shift") ? "Shift" : name.EndsWith("Alt") ? "Alt"
                : name.StartsWith("Alpha") ? name.Substring(5) : name.StartsWith("Keypad") ? "Num" + name.Substring(6) : name;
        }).Distinct());
    }
}
