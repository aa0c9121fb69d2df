/*
 * Tracks competing music sources keyed by owner and picks the one that should play. Set adds or
 * refreshes a source, with a priority clamped to ±1000 and an increasing order number;
 * BeginPlayback moves a source from its load deadline to its playback end; Winner first prunes
 * sources past their current deadline, then returns the highest priority, newest on ties. Remove,
 * RemoveSource and RemoveZonesExcept drop sources by owner, by parent, or by zone membership.
 * AudioGraphWaitRules derives how long a caller waits: load time, plus track length and grace when
 * it waits for the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core {
    // Highest priority wins; equal priority chooses the newest command.
    public sealed class AudioFocus {
        readonly System.Collections.Generic.Dictionary<string, AudioFocusEntry> entries = new(StringComparer.Ordinal);
        /// <summary>
        /// Strictly increasing counter that ranks equal-priority entries by recency; only Clear
        /// resets it to 0.
        /// </summary>
        long order;

        public int Count => entries.Count;

        public System.Collections.Generic.IEnumerable<AudioFocusEntry> Entries =>
            entries.Values;

        public AudioFocusEntry Set(string owner, AudioTrack track,
            int priority, double now, string parent = "") {
            if (string.IsNullOrEmpty(owner) || owner.Length > 160 ||
                parent == null || parent.Length > 160 || track == null ||
                !double.IsFinite(now))
                throw new ArgumentException("Audio needs a valid source and time.");
            SceneRules.ValidateAudioParameters(track);
            AudioFocusEntry found;
            // Restart holds only when the owner already has the same track id, audio key and loop
            // flag; the existing entry is then reused, so it keeps its order and started state.
            bool restart = entries.TryGetValue(owner, out found) &&
                found.track.id == track.id &&
                MediaRules.AudioKey(found.track) == MediaRules.AudioKey(track) &&
                found.track.loop == track.loop;
            // The 32-source cap applies only to new owners; an existing owner may always swap its
            // track.
            if (!restart && entries.Count >= 32 && !entries.ContainsKey(owner))
                throw new InvalidOperationException(
                    "Too many simultaneous music sources.");
            if (!restart)
                found = new AudioFocusEntry { owner = owner, order = ++order };
            found.track = track;
            found.parent = parent;
            // Out-of-range priorities are clamped, e.g. 5000 becomes 1000 and -2000 becomes -1000.
            found.priority = Math.Max(-1000, Math.Min(1000, priority));
            // Both deadlines are reset. With now = 10 and a 60 s track, expires = 70 and
            // pendingUntil = 190.
            found.expires = now + track.seconds;
            found.pendingUntil = now + 180;
            entries[owner] = found;
            return found;
        }

        public AudioFocusEntry Winner(double now) {
            // Unstarted entries expire on pendingUntil, started ones on expires. Keys are copied
            // with ToArray before removal so the dictionary is not changed while it is enumerated.
            foreach (string owner in entries
                .Where(x => (x.Value.started
                    ? x.Value.expires : x.Value.pendingUntil) <= now)
                .Select(x => x.Key).ToArray()) entries.Remove(owner);
            return entries.Values
                .OrderByDescending(x => x.priority)
                .ThenByDescending(x => x.order)
                .FirstOrDefault();
        }

        public void BeginPlayback(string owner, double begins) {
            if (!double.IsFinite(begins))
                throw new ArgumentOutOfRangeException(nameof(begins));
            // Unknown owners and already started entries are ignored, so the first begin time
            // sticks.
            if (!entries.TryGetValue(owner, out var entry) || entry.started)
                return;
            entry.started = true;
            entry.expires = begins + entry.track.seconds;
        }

        public bool Remove(string owner) => owner != null && entries.Remove(owner);

        public void RemoveSource(string source) {
            if (string.IsNullOrEmpty(source)) return;
            // Removes the source itself and entries whose parent is that source; only direct
            // children are matched.
            foreach (string owner in entries
                .Where(x => x.Key == source || x.Value.parent == source)
                .Select(x => x.Key).ToArray()) entries.Remove(owner);
        }

        public void RemoveZonesExcept(ISet<string> owners) {
            // && binds tighter than ||, so an entry goes if its own key is a "zone:" owner not in
            // the set, or if its parent is such a zone.
            foreach (string owner in entries
                .Where(x => x.Key.StartsWith("zone:", StringComparison.Ordinal) &&
                    !owners.Contains(x.Key) ||
                    x.Value.parent.StartsWith("zone:", StringComparison.Ordinal) &&
                    !owners.Contains(x.Value.parent))
                .Select(x => x.Key).ToArray()) entries.Remove(owner);
        }

        public void Clear() { entries.Clear(); order = 0; }
    }

    public static class AudioGraphWaitRules {
        public const double LoadSeconds = 180.0;
        public const double CompletionGraceSeconds = 5.0;

        /// <summary>
        /// Example: a 60 s track waited to completion gives 180 + 60 + 5 = 245 s; without waiting
        /// it is 180 s.
        /// </summary>
        public static double ReceiptSeconds(AudioTrack track,
            bool waitUntilFinished) {
            SceneRules.ValidateAudioParameters(track);
            return LoadSeconds + (waitUntilFinished
                ? track.seconds + CompletionGraceSeconds : 0);
        }
    }
}
