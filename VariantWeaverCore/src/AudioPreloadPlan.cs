/*
 * Picks up to three audio tracks to preload for a position. Enabled zones within 48 units are
 * visited nearest first. From each zone's enter, first and stay graph ids, a breadth-first walk
 * follows Call nodes through published graphs. It collects tracks named by PlayUrlAudio nodes and
 * by the Audio cues of CameraCue nodes, dropping duplicates by audio key. The set of visited
 * graphs is shared by all zones and capped at 128, so each graph is walked at most once per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core {
    // Selects audio reachable from a player's nearby zones.
    public static class AudioPreloadPlan {
        public const int MaximumTracks = 3;
        public const float Margin = 48f;

        /// <summary>
        /// Distance from the position to the zone's outer edge. A sphere uses size.x as its radius;
        /// any other shape uses half the length of its size vector. Example: size (2,4,4) has
        /// length 6, radius 3, so a centre 10 away gives 7. The result is 0 inside, and infinity
        /// when any input is non-finite.
        /// </summary>
        public static double Distance(Zone zone, Vec position) {
            if (zone == null || !position.Finite || !zone.position.Finite ||
                !zone.size.Finite) return double.PositiveInfinity;
            double radius = zone.shape == "Sphere" ? Math.Max(0, zone.size.x)
                : Math.Sqrt(zone.size.DistanceSquared(default)) / 2;
            return Math.Max(0, Math.Sqrt(zone.position.DistanceSquared(position)) - radius);
        }

        public static AudioTrack[] Nearby(WorldData world, Vec position) {
            if (world == null || !position.Finite)
                return Array.Empty<AudioTrack>();
            var result = new List<AudioTrack>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var graphs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var zone in world.zones.Where(z => z.enabled &&
                Distance(z, position) <= Margin).OrderBy(z => Distance(z, position))) {
                var pending = new Queue<string>(new[] { zone.enter, zone.first, zone.stay });
                // The 128-graph limit counts visits across all zones, which stops the walk on
                // large or looping call chains.
                while (pending.Count > 0 && graphs.Count < 128) {
                    string graph = pending.Dequeue();
                    // Empty ids and graphs already visited are skipped, so Call cycles end. A
                    // missing or unpublished id still counts as visited.
                    if (string.IsNullOrEmpty(graph) || !graphs.Add(graph)) continue;
                    var published = world.graphs.Find(g => g.id == graph && g.published);
                    if (published == null) continue;
                    foreach (var node in published.nodes) {
                        if (node.kind == "Call" && !string.IsNullOrEmpty(node.reference))
                            pending.Enqueue(node.reference);
                        // A CameraCue node yields its Audio cue references in time order; an
                        // unknown cue id yields none.
                        string[] ids = node.kind == "PlayUrlAudio"
                            ? new[] { node.reference }
                            : node.kind == "CameraCue"
                                ? world.cameraCues.Find(x => x.id == node.reference)?.cues
                                    .Where(x => x.kind == "Audio")
                                    .OrderBy(x => x.at).Select(x => x.reference).ToArray()
                                      ?? Array.Empty<string>()
                                : Array.Empty<string>();
                        foreach (string trackId in ids) {
                            var track = world.audioTracks.Find(t => t.id == trackId);
                            // Deduplication is by audio key, not by track id, so two tracks with
                            // the same key count once; blank keys are skipped.
                            if (track == null || string.IsNullOrWhiteSpace(
                                MediaRules.AudioKey(track)) || !seen.Add(
                                MediaRules.AudioKey(track))) continue;
                            result.Add(track);
                            // Returns as soon as the third track is found, which makes zone
                            // distance order decide which tracks win.
                            if (result.Count == MaximumTracks) return result.ToArray();
                        }
                    }
                }
            }
            return result.ToArray();
        }
    }
}
