/*
 * Checks authored camera cues and audio tracks before they are used. Each method throws
 * InvalidOperationException with a message for the user on the first rule that fails.
 * ValidateCamera runs its own range checks, then CameraTimeline.Validate, then a distance limit
 * between consecutive points. ValidateAudioParameters is a single range check. SceneSetups.Create
 * calls both on the objects it uses.
 */
namespace VariantWeaver.Core;

using System;
using System.Linq;

public static class SceneRules
{
    public static void ValidateCamera(CameraCue cue)
    {
        // Ids must parse as 32 hex digits in Guid "N" form. Each point's coordinates must stay
        // within ±20,000 and its field of view within 20–110.
        if (cue == null || !Guid.TryParseExact(cue.id, "N", out _) || !Name(cue.name) || cue.points == null || cue.points.Count < 1
        || cue.points.Count > 16 || !Finite(cue.seconds) || cue.seconds < .1F || cue.seconds > 20 || !Finite(cue.holdSeconds) || cue.holdSeconds < 0 || cue.holdSeconds > 30
        || cue.points.Any(x => x == null || !x.position.Finite || !x.rotation.Finite || Math.Abs(x.position.x) > 20000 || Math.Abs(x.position.y) > 20000 || Math.Abs(x.position.z) > 20000 || !Finite(x.fov) || x.fov < 20 || x.fov > 110))
            throw new InvalidOperationException("Use 1–16 camera points, 0.1–20 travel seconds, and a hold up to 30 seconds.");
        CameraTimeline.Validate(cue);
        // Distances are compared squared, which avoids a square root. Points at (0,0,0) and
        // (300,400,0) give 250,000, which is not above the limit, so they pass.
        double maximum = 500D * 500D;
        for (int index = 1; index < cue.points.Count; index++)
            if (cue.points[index - 1].position.DistanceSquared(cue.points[index].position) > maximum) throw new InvalidOperationException("Keep consecutive camera points within 500 metres.");
    }
    public static void ValidateAudioParameters(AudioTrack track)
    {
        if (track == null || !Guid.TryParseExact(track.id, "N", out _) || !Name(track.name) || track.priority < -100 || track.priority > 100 || !Finite(track.volume) || track.volume < 0 || track.volume > 1
        || !Finite(track.seconds) || track.seconds < 1 || track.seconds > 600 || !Finite(track.fadeInSeconds) || track.fadeInSeconds < 0 || track.fadeInSeconds > 30
        || !Finite(track.fadeOutSeconds) || track.fadeOutSeconds < 0 || track.fadeOutSeconds > 30)
            throw new InvalidOperationException("Use volume 0–1, a duration of 1–600 seconds, and fades of 0–30 seconds.");
    }
    static bool Name(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 80 && !name.Any(char.IsControl);
    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
