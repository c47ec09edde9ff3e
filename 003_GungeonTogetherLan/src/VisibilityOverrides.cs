using System;
using System.Collections.Generic;

namespace GungeonTogether.Lan
{
    // Temporary visibility overrides with an explicit restore policy.
    //
    // This type touches only what it was told to and remembers what it changed; it never
    // enumerates anything beyond the items it tracks.
    //
    // Enforce() is the re-assert: tracked items that have become visible again are hidden again.
    internal sealed class VisibilityOverrides<T> where T : class
    {
        private readonly Func<T, bool> alive, enabled;
        private readonly Action<T, bool> setEnabled;
        private readonly Dictionary<T, bool> original = new Dictionary<T, bool>(); // item -> original enabled
        internal int Count { get { return original.Count; } }

        internal VisibilityOverrides(Func<T, bool> alive, Func<T, bool> enabled, Action<T, bool> setEnabled)
        {
            this.alive = alive; this.enabled = enabled; this.setEnabled = setEnabled;
        }

        // Record the ORIGINAL state once, then apply the override. Re-tracking does not re-record.
        internal void Track(T item)
        {
            if (item == null || !alive(item)) return;
            // The first recorded state wins, so tracking an already hidden item again cannot
            // record false as its original.
            if (!original.ContainsKey(item)) original.Add(item, enabled(item));
            if (enabled(item)) setEnabled(item, false);
        }

        // Forget what was recorded for the item, so Restore() does not write over its state.
        internal void Forget(T item) { if (item != null) original.Remove(item); }

        // Re-apply the override. Only ever hides.
        internal void Enforce()
        {
            // Only items recorded by Track are touched; items that are no longer alive are
            // skipped, not removed.
            foreach (var item in original.Keys)
                if (alive(item) && enabled(item)) setEnabled(item, false);
        }

        // Put back exactly what was recorded.
        internal void Restore()
        {
            // Dead items are skipped, yet every entry is cleared afterwards, so a later Track
            // records fresh originals.
            foreach (var pair in original)
                if (alive(pair.Key)) setEnabled(pair.Key, pair.Value);
            original.Clear();
        }
    }
}
