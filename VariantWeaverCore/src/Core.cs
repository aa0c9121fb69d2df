/*
 * Models camera cues as ordered points and turns elapsed time into the pair of points to blend. It
 * also converts simple cues to per-point timelines and checks cues and their music or dialogue
 * entries, rewrites chest claim times when chest settings change, and declares serializable
 * content containers. Duration, Arrival and Sample all build on Travel, so the first point and Cut
 * points add no travel time anywhere. Validate relies on Duration to bound cue start times.
 * ChestCooldowns edits the shared world.claims dictionary in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VariantWeaver.Core
{
    public static class CameraTimeline
    {
        /// <summary>
        /// Validate uses these to cap a timeline's total seconds and the number of entries in
        /// cue.cues.
        /// </summary>
        public const float MaximumDuration = 600; public const int MaximumCues = 64;
        /// <summary>
        /// A null or empty cue lasts 0. A simple cue lasts seconds plus holdSeconds. A timeline
        /// sums travel and hold per point, e.g. travel 2,2,2 with holds 1,0,3 gives 0+1+2+0+2+3 =
        /// 8.
        /// </summary>
        public static double Duration(CameraCue cue)
        {
            if (cue == null || cue.points == null || cue.points.Count == 0) return 0;
            if (!cue.timeline) return cue.seconds + cue.holdSeconds;
            double total = 0;
            for (int i = 0; i < cue.points.Count; i++) total += Travel(cue, i) + cue.points[i].holdSeconds;
            return total;
        }
        /// <summary>
        /// The first point has nothing to travel from, and a Cut jumps, so both count as zero
        /// travel.
        /// </summary>
        public static float Travel(CameraCue cue, int index) { return index == 0 || cue.points[index].transition == "Cut" ? 0 : cue.points[index].travelSeconds; }
        /// <summary>
        /// Time at which the camera reaches a point. A simple cue spaces points evenly, e.g.
        /// seconds 6 with 4 points puts index 2 at 4. A timeline adds travel up to and including
        /// the point plus earlier holds, e.g. 0+1+2+0+2 = 5 in the Duration example.
        /// </summary>
        public static double Arrival(CameraCue cue, int index)
        {
            if (index < 0 || index >= cue.points.Count) throw new ArgumentOutOfRangeException("index");
            if (!cue.timeline)
                return cue.points.Count > 1 ? cue.seconds * index / (cue.points.Count - 1.0) : 0;
            double elapsed = 0;
            for (int i = 0; i <= index; i++) { elapsed += Travel(cue, i); if (i < index) elapsed += cue.points[i].holdSeconds; }
            return elapsed;
        }
        /// <summary>
        /// Negative times clamp to 0, while NaN or infinity throw.
        /// </summary>
        public static CameraSample Sample(CameraCue cue, double elapsed)
        {
            if (cue == null || cue.points == null || cue.points.Count == 0) throw new InvalidOperationException("Add a camera first.");
            if (!double.IsFinite(elapsed)) throw new ArgumentOutOfRangeException("elapsed");
            elapsed = Math.Max(0, elapsed);
            if (!cue.timeline)
            {
                // Seconds are floored at 0.1 to avoid dividing by zero, and progress is capped at
                // 1. Example: seconds 6, 4 points, elapsed 2.5 gives 1.25, so the sample blends
                // points 1 and 2 at Smooth(0.25) = 0.15625.
                double position = Math.Min(1, elapsed / Math.Max(0.1, cue.seconds)) * (cue.points.Count - 1);
                int from = (int)Math.Floor(position);
                // The Min keeps to in range once progress reaches the last point.
                return new CameraSample(from, Math.Min(from + 1, cue.points.Count - 1), Smooth((float)(position - from)));
            }
            // Each point owns a travel segment ending at its arrival, then a hold. The travel > 0
            // test skips index 0, so i - 1 never goes negative.
            double start = 0;
            for (int i = 0; i < cue.points.Count; i++)
            {
                float travel = Travel(cue, i);
                if (travel > 0 && elapsed < start + travel)
                {
                    float t = (float)((elapsed - start) / travel);
                    return new CameraSample(i - 1, i, cue.points[i].transition == "Linear" ? t : Smooth(t));
                }
                start += travel;
                if (elapsed < start + cue.points[i].holdSeconds) return new CameraSample(i, i, 0);
                start += cue.points[i].holdSeconds;
            }
            // Past the end, the camera rests on the last point.
            int last = cue.points.Count - 1;
            return new CameraSample(last, last, 0);
        }
        /// <summary>
        /// Splits cue.seconds evenly into each point's travel and puts cue.holdSeconds on the last
        /// point. An existing timeline is returned unchanged, so its per-point values survive.
        /// </summary>
        public static void Enable(CameraCue cue)
        {
            if (cue.timeline) return;
            for (int i = 0; i < cue.points.Count; i++)
            {
                CameraPoint point = cue.points[i];
                point.travelSeconds = cue.points.Count > 1 ? cue.seconds / (cue.points.Count - 1) : 3;
                point.holdSeconds = i == cue.points.Count - 1 ? cue.holdSeconds : 0;
                point.transition = "Smooth";
            }
            // A lone point's whole duration becomes hold time, but holds over 30 fail Validate.
            // The excess goes to a copied Cut point with a new id, e.g. 20 + 15 gives holds of 30
            // and 5.
            if (cue.points.Count == 1)
            {
                float total = cue.seconds + cue.holdSeconds;
                cue.points[0].holdSeconds = Math.Min(30, total);
                if (total > 30)
                {
                    CameraPoint extended = CopyPoint(cue.points[0], true);
                    extended.label = "Continued hold"; extended.transition = "Cut"; extended.travelSeconds = 0; extended.holdSeconds = total - 30;
                    cue.points.Add(extended);
                }
            }
            cue.timeline = true;
        }
        /// <summary>
        /// The point is removed first, so to indexes the final list, e.g. moving 0 to 2 turns A,B,C
        /// into B,C,A.
        /// </summary>
        public static void Move(CameraCue cue, int from, int to)
        {
            if (from < 0 || to < 0 || from >= cue.points.Count || to >= cue.points.Count) throw new ArgumentOutOfRangeException("Choose a camera inside this shot.");
            CameraPoint point = cue.points[from]; cue.points.RemoveAt(from); cue.points.Insert(to, point);
        }
        /// <summary>
        /// Throws InvalidOperationException at the first broken rule. Point ids must parse as
        /// 32-digit Guid "N" strings and be distinct.
        /// </summary>
        public static void Validate(CameraCue cue)
        {
            if (cue.points.Any(x => !Guid.TryParseExact(x.id, "N", out _)) || cue.points.Select(x => x.id).Distinct().Count() != cue.points.Count) throw new InvalidOperationException("Camera point IDs must be unique within the shot.");
            foreach (CameraPoint point in cue.points)
            {
                if ((point.label ?? "").Length > 80 || (point.label ?? "").Any(c => char.IsControl(c) || c == '<' || c == '>')) throw new InvalidOperationException("Camera labels can contain 80 plain characters.");
                // Travel, hold and transition limits apply only to timelines, and transition must
                // be one of the three listed names.
                if (cue.timeline && (!float.IsFinite(point.travelSeconds) || point.travelSeconds < 0 || point.travelSeconds > 20 || !float.IsFinite(point.holdSeconds) || point.holdSeconds < 0 || point.holdSeconds > 30 || !new[] { "Cut", "Linear", "Smooth" }.Contains(point.transition))) throw new InvalidOperationException("Each camera supports 0–20 travel seconds and 0–30 hold seconds.");
            }
            // Duration is computed after the point checks, and cue start times must lie within it.
            double duration = Duration(cue);
            if (cue.timeline && (duration < 0.1 || duration > MaximumDuration)) throw new InvalidOperationException("The timeline must last between 0.1 and " + MaximumDuration + " seconds.");
            // A null cue list is rejected as well as an oversized one.
            if (cue.cues == null || cue.cues.Count > MaximumCues) throw new InvalidOperationException("A timeline supports up to " + MaximumCues + " music or dialogue cues.");
            // Every cue needs a Guid id, a known kind, a start inside the timeline and 1–30
            // seconds. Audio cues also need a Guid reference. The text then goes to
            // SceneDialogueText.Parse with limits 500 and 2000, and its color and speed are
            // checked.
            foreach (SceneTimelineCue timeline in cue.cues)
                if (timeline == null || !Guid.TryParseExact(timeline.id, "N", out _) || !new[] { "Audio", "Dialogue", "StopAudio" }.Contains(timeline.kind) || !float.IsFinite(timeline.at) || timeline.at < 0 || timeline.at > duration || !float.IsFinite(timeline.seconds) || timeline.seconds < 1 || timeline.seconds > 30 || (timeline.kind == "Audio" && !Guid.TryParseExact(timeline.reference, "N", out _))) throw new InvalidOperationException("Keep cues inside the timeline; dialogue lasts 1–30 seconds and uses up to 500 characters.");
                else { SceneDialogueText.Parse(timeline.text, 500, 2000); if (!SceneDialogueText.IsColor(timeline.textColor) || !float.IsFinite(timeline.textSpeed) || timeline.textSpeed < 0 || timeline.textSpeed > 200) throw new InvalidOperationException("Choose a text color such as #F2DDB2 and a text speed from 0 to 200 percent."); }
            if (cue.cues.Select(x => x.id).Distinct().Count() != cue.cues.Count) throw new InvalidOperationException("Timeline cue IDs must be unique.");
        }
        /// <summary>
        /// Copies each field by assignment. newId gives the copy a fresh id from Id.New, as Enable
        /// does so ids stay distinct.
        /// </summary>
        public static CameraPoint CopyPoint(CameraPoint point, bool newId = false)
        {
            return new CameraPoint { id = newId ? Id.New() : point.id, label = point.label, position = point.position, rotation = point.rotation, fov = point.fov, travelSeconds = point.travelSeconds, holdSeconds = point.holdSeconds, transition = point.transition };
        }
        /// <summary>
        /// Smoothstep: 0 stays 0, 0.5 stays 0.5 and 1 stays 1, with zero slope at both ends.
        /// </summary>
        private static float Smooth(float t) { return t * t * (3 - 2 * t); }
    }
    [Serializable]
    public class Choice
    {
        public string text = "Continue", target = "", group = "Conversation", lockReason = ""; public bool available = true, showLocked = true; public double delay = 0; public TradeOffer trade; public QuestDialogueCard quest; public List<DialogueRequirement> requirements = new List<DialogueRequirement>();
    }
    public static class ChestCooldowns
    {
        /// <summary>
        /// Sentinel claim time for a chest that can never be claimed again. IsPermanent treats
        /// anything from 1e100 up as permanent.
        /// </summary>
        public const double Permanent = double.MaxValue / 2;
        private static bool IsPermanent(double until) { return until >= 1e100; }
        /// <summary>
        /// Rewrites claim times for keys beginning "chest:&lt;id&gt;:" after the chest's settings
        /// change from previous to current, and reports whether any entry changed.
        /// </summary>
        public static bool Update(WorldData world, EventChest previous, EventChest current, double now)
        {
            bool changed = false;
            string prefix = "chest:" + current.id + ":";
            // ToArray snapshots the keys so entries can be assigned during the loop.
            foreach (string key in world.claims.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            {
                double until = world.claims[key], result = until;
                // Switching to once makes existing claims permanent. A permanent claim on a
                // repeatable chest restarts a full cooldown from now. A changed cooldown shifts a
                // running claim by the difference, e.g. until now+80, old 100, new 50 gives
                // now+30, never earlier than now.
                if (current.once) { if (previous != null && !previous.once) result = Permanent; }
                else if (IsPermanent(until)) result = now + current.cooldown;
                else if (previous != null && !previous.once && previous.cooldown != current.cooldown && until > now) result = Math.Max(now, until - previous.cooldown + current.cooldown);
                if (result != until) { world.claims[key] = result; changed = true; }
            }
            return changed;
        }
        /// <summary>
        /// Passing each chest as both previous and current means only the permanent-to-cooldown
        /// branch can fire.
        /// </summary>
        public static bool Repair(WorldData world, double now) { bool changed = false; foreach (EventChest chest in world.chests) changed |= Update(world, chest, chest, now); return changed; }
        /// <summary>
        /// Accepts up to one 365-day year and rounds up to whole seconds, e.g. 3661.2 becomes 3662
        /// and reads "1h 1m". An input of 1 reads "1 second".
        /// </summary>
        public static string Remaining(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || seconds > 3.1536e7) throw new ArgumentOutOfRangeException("seconds");
            TimeSpan time = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            if (time.TotalDays >= 1) return time.Days + "d " + time.Hours + "h";
            if (time.TotalHours >= 1) return time.Hours + "h " + time.Minutes + "m";
            if (time.TotalMinutes >= 1) return time.Minutes + "m " + time.Seconds + "s";
            return time.Seconds + (time.Seconds == 1 ? " second" : " seconds");
        }
    }
    [Serializable]
    public class ChestReward
    {
        public bool consume;
        public string key = "", weaverToken = "", weaverType = "", weaverBinding = "";
        public int keyCount = 1;
        public List<ItemAmount> items = new List<ItemAmount>();
    }
    /// <summary>
    /// Bundles every kind of world content in one serializable object, with format defaulting to 1.
    /// </summary>
    [Serializable]
    public sealed class ContentPackage
    {
        public int format = 1;
        public string name = "Content package";
        public Vec origin;
        public List<Graph> graphs = new List<Graph>();
        public List<Npc> npcs = new List<Npc>();
        public List<Zone> zones = new List<Zone>();
        public List<Spawner> spawners = new List<Spawner>();
        public List<EventChest> chests = new List<EventChest>();
        public List<Kit> kits = new List<Kit>();
        public List<Warp> warps = new List<Warp>();
        public List<WarpPortal> warpPortals = new List<WarpPortal>();
        public List<WorldDecoration> decorations = new List<WorldDecoration>();
        public List<LightPreset> lightPresets = new List<LightPreset>();
        public List<CameraCue> cameraCues = new List<CameraCue>();
        public List<AudioTrack> audioTracks = new List<AudioTrack>();
        public List<MediaAsset> mediaAssets = new List<MediaAsset>();
        public List<CostumeReward> costumeRewards = new List<CostumeReward>();
        public List<PropHuntEvent> propHunts = new List<PropHuntEvent>();
        public List<CustomEventDefinition> customEvents = new List<CustomEventDefinition>();
        public List<WorldObjectGroup> objectGroups = new List<WorldObjectGroup>();
    }
    /// <summary>
    /// Id and Name read public fields named id and name by reflection. They throw if value is null,
    /// lacks such a field, or the field isn't a string.
    /// </summary>
    public sealed class ContentRecord
    {
        public string kind;
        public object value;
        public string Id { get { return (string)value.GetType().GetField("id").GetValue(value); } }
        public string Name { get { return (string)value.GetType().GetField("name").GetValue(value); } }
    }
}
