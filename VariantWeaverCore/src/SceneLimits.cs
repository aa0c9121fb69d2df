/*
 * Limits for camera scenes, and how long to wait for a camera cue's receipt.
 */
using System;

namespace VariantWeaver.Core
{
    public static class SceneLimits
    {
        public const int MaximumPoints = 16;
        public const float MaximumTravelSeconds = 20f;
        public const float MaximumHoldSeconds = 30f;
        public const float MaximumFadeSeconds = 30f;
        public const float CameraRadius = 500f;
        public const double CameraStartupWaitSeconds = 60d;

        public static double CameraReceiptSeconds(CameraCue cue) =>
            CameraReceiptSeconds(cue, false);
        /// <summary>
        /// The cue's duration plus 10 seconds, at least 30, plus 60 when waiting for ready: a
        /// 45-second cue gives 55, or 115.
        /// </summary>
        public static double CameraReceiptSeconds(CameraCue cue, bool waitForReady) =>
            Math.Max(30d, CameraTimeline.Duration(cue) + 10d) +
            (waitForReady ? CameraStartupWaitSeconds : 0d);
    }
}
