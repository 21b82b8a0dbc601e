/*
 * Decides which player settings the server has locked and which value each locked setting takes.
 * LockList.Parse splits the server's comma list, looks each id up and sorts it into locked,
 * unknown or not lockable. LockedValues.Compose writes the locked ids' server values into one
 * escaped string, and Decode reads it back. PlayerLocks.Evaluate then locks an id only while
 * bound, listed and carrying a value. Id matching ignores case throughout; only Compose's sort is
 * ordinal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Timber.Config
{
    /// <summary>A setting id ("Section.Key") and whether the server may lock it.</summary>
    public readonly struct LockTarget
    {
        public LockTarget(string id, bool lockable) { Id = id; Lockable = lockable; }
        public string Id { get; }
        public bool Lockable { get; }
    }

    /// <summary>The server's "Locked Player Settings" list, split into locked, unknown and unlockable ids.</summary>
    public sealed class LockList
    {
        public static readonly LockList Empty = new LockList(new string[0], new string[0], new string[0]);

        readonly HashSet<string> locked;

        LockList(IEnumerable<string> locked, IReadOnlyList<string> unknown, IReadOnlyList<string> notLockable)
        {
            // The set is case-insensitive, so Contains matches "build camera.speed" against "Build
            // Camera.Speed".
            this.locked = new HashSet<string>(locked, StringComparer.OrdinalIgnoreCase);
            Unknown = unknown;
            NotLockable = notLockable;
        }

        public IReadOnlyCollection<string> Locked => locked;
        public IReadOnlyList<string> Unknown { get; }
        public IReadOnlyList<string> NotLockable { get; }

        public static LockList Parse(string text, Func<string, LockTarget?> lookup)
        {
            var locked = new List<string>(); var unknown = new List<string>(); var notLockable = new List<string>();
            // Null text gives no entries. Blank parts are dropped, and a repeat in any case keeps
            // only its first spelling, so "A, a,, B" yields A and B.
            foreach (string id in (text ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                LockTarget? target = lookup(id);
                if (target == null) unknown.Add(id);
                else if (!target.Value.Lockable) notLockable.Add(id);
                else locked.Add(target.Value.Id);
            }
            return new LockList(locked, unknown, notLockable);
        }

        public bool Contains(string id) => locked.Contains(id);

        public string Describe() =>
            "locked [" + string.Join(", ", Locked) + "], unknown [" + string.Join(", ", Unknown) +
            "], not lockable [" + string.Join(", ", NotLockable) + "]";
    }

    /// <summary>The locked settings' server values carried in one string: "id=value" pairs, each part escaped.</summary>
    public static class LockedValues
    {
        /// <summary>
        /// Ids are sorted ordinally so the same list always gives the same string. Ids whose value
        /// is null are left out, which leaves them unlocked in Evaluate. Escaping stops commas and
        /// equals signs inside a part from splitting pairs: "a=1,b" becomes "a%3D1%2Cb".
        /// </summary>
        public static string Compose(LockList list, Func<string, string> valueOf) =>
            string.Join(",", list.Locked.OrderBy(id => id, StringComparer.Ordinal)
                .Select(id => (id, value: valueOf(id))).Where(p => p.value != null)
                .Select(p => Uri.EscapeDataString(p.id) + "=" + Uri.EscapeDataString(p.value)));

        public static IReadOnlyDictionary<string, string> Decode(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Escaped parts contain no "=", so the first one is always the separator. A pair
                // with an empty key or no "=" is skipped, and a later duplicate overwrites an
                // earlier one.
                int split = pair.IndexOf('=');
                if (split > 0) values[Uri.UnescapeDataString(pair.Substring(0, split))] = Uri.UnescapeDataString(pair.Substring(split + 1));
            }
            return values;
        }
    }

    public readonly struct LockVerdict
    {
        public LockVerdict(bool locked, string serverText) { Locked = locked; ServerText = serverText; }
        public bool Locked { get; }
        public string ServerText { get; }
    }

    public static class PlayerLocks
    {
        /// <summary>Locked only while bound to a server that lists the id as lockable and carries its value.</summary>
        public static LockVerdict Evaluate(string id, bool bound, LockList list, IReadOnlyDictionary<string, string> values) =>
            bound && list.Contains(id) && values.TryGetValue(id, out string text) ? new LockVerdict(true, text) : default;
    }
}
