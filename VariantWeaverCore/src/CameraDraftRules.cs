/*
 * Stores a captured utility-camera shot in an existing cinematic draft, by inserting a new point
 * or replacing one in place. Store checks the pose and a 20–110 FOV, finds the index, caps inserts
 * at 16 points and keeps each point within 500 m of its neighbours before writing. The file also
 * declares a timeline cue record with defaults and an immutable sample holding two ints and a
 * float.
 */
using System;
using System.Linq;

namespace VariantWeaver.Core {
    // Utility-camera inserts/replaces for an already stored cinematic draft.
    public static class CameraDraftPlacement {
        /// <summary>
        /// Squared so it can be compared directly with DistanceSquared without a square root:
        /// 250000.
        /// </summary>
        const double MaximumConsecutiveDistanceSquared = 500.0 * 500.0;

        // Replace keeps stable id, label, timing and transition; position,
        // rotation and FOV are captured. Insert always uses normal defaults.
        // Returns the index of the stored point.
        public static int Store(CameraCue cue, CameraPoint replace, CameraPoint point) {
            if (cue?.points == null || point == null || !point.position.Finite ||
                !point.rotation.Finite || float.IsNaN(point.fov) ||
                float.IsInfinity(point.fov) || point.fov < 20 || point.fov > 110)
                throw new InvalidOperationException(
                    "Enter a valid camera position, rotation and FOV.");
            // An insert targets the end of the list. A replace uses IndexOf, which gives -1 when
            // that point is gone.
            int index = replace == null ? cue.points.Count
                : cue.points.IndexOf(replace);
            if (index < 0) throw new InvalidOperationException(
                "This camera is no longer in the draft.");
            // The 16-point cap applies only to inserts, so replacing works on a full shot. An
            // insert is checked only against the current last point; a replace is checked against
            // both neighbours.
            if (replace == null && index >= 16)
                throw new InvalidOperationException(
                    "This shot has 16 cameras. Press Esc to finish or remove a point in the editor.");
            // Reject a placement farther than 500 metres from an adjacent point.
            if (index > 0 && cue.points[index - 1].position.DistanceSquared(
                point.position) > MaximumConsecutiveDistanceSquared ||
                replace != null && index + 1 < cue.points.Count &&
                cue.points[index + 1].position.DistanceSquared(point.position) >
                MaximumConsecutiveDistanceSquared)
                throw new InvalidOperationException(
                    "Keep consecutive camera points within 500 metres.");
            // A new object is always stored, so a caller still holding the old replaced point will
            // hit the "no longer in the draft" error on a later replace.
            CameraPoint stored = new() {
                id = replace?.id ?? Id.New(),
                label = replace?.label ?? "",
                position = point.position,
                rotation = point.rotation,
                fov = point.fov,
                travelSeconds = replace?.travelSeconds ?? 3f,
                holdSeconds = replace?.holdSeconds ?? 1f,
                transition = replace?.transition ?? "Smooth"
            };
            if (replace == null) cue.points.Add(stored);
            else cue.points[index] = stored;
            // For an insert into three points this is 3, the new last index.
            return index;
        }
    }

    [Serializable] public sealed class SceneTimelineCue {
        public string id = Id.New();
        public string kind = "Dialogue";
        public string reference = "";
        public float at;
        public string text = "";
        public float seconds = 4;
        public float textSpeed;
        public string textColor = "#F2DDB2";
    }

    public readonly struct CameraSample {
        public readonly int from, to; public readonly float blend;
        public CameraSample(int from, int to, float blend) {
            this.from = from; this.to = to; this.blend = blend;
        }
    }
}
