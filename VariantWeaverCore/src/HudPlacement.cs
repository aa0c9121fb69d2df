/*
 * Turns a saved HUD size, scale and relative position into a pixel rectangle on the current
 * screen, and Normalize converts a pixel position back into the relative 0–1 form. Both keep the
 * same screen margin, so a position converted one way and then back lands in the same place.
 */
using System;

namespace VariantWeaver.Core
{
    public readonly struct HudBounds
    {
        public readonly float X, Y, Width, Height, Scale;
        public HudBounds(float x, float y, float width, float height, float scale)
        {
            X = x; Y = y; Width = width; Height = height; Scale = scale;
        }
    }

    public static class HudPlacement
    {
        /// <summary>
        /// NaN or infinite input is replaced by the fallback before clamping, so the result always
        /// lies in [min, max].
        /// </summary>
        public static float Clamp(float value, float min, float max, float fallback = 0f)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) value = fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        public static HudBounds Layout(float screenWidth, float screenHeight, float width,
            float height, float scale, float x, float y)
        {
            screenWidth = Clamp(screenWidth, 1f, 32768f, 1920f);
            screenHeight = Clamp(screenHeight, 1f, 32768f, 1080f);
            width = Clamp(width, 260f, 560f, 360f);
            height = Clamp(height, 72f, 1800f, 180f);
            scale = Clamp(scale, 0.65f, 1.6f, 1f);
            // The margin is 12 pixels, or an eighth of the shorter screen side on tiny screens.
            float margin = Math.Min(12f, Math.Min(screenWidth, screenHeight) / 8f);
            // The scale is reduced until the panel fits inside the margins. On an 800×600 screen,
            // a 560×180 panel at scale 1.6 gets min(1.6, 776/560 ≈ 1.386, 576/180 = 3.2) ≈ 1.386.
            float fit = Math.Min(scale, Math.Min((screenWidth - margin * 2f) / width,
                (screenHeight - margin * 2f) / height));
            float scaledWidth = width * fit, scaledHeight = height * fit;
            x = Clamp(x, 0f, 1f, 0.02f);
            y = Clamp(y, 0f, 1f, 0.65f);
            // x is a fraction of the free horizontal space: 0 puts the panel at the left margin
            // and 1 puts it against the right margin.
            float left = margin + x * Math.Max(0f, screenWidth - margin * 2f - scaledWidth);
            float top = margin + y * Math.Max(0f, screenHeight - margin * 2f - scaledHeight);
            return new HudBounds(left, top, scaledWidth, scaledHeight, fit);
        }

        public static float Normalize(float position, float screen, float extent)
        {
            // Expects extent to be the panel's scaled size, matching the free space that Layout
            // computes.
            float margin = Math.Min(12f, Math.Max(1f, screen) / 8f);
            float available = Math.Max(0f, screen - margin * 2f - extent);
            // With less than one pixel of free space, 0 is returned instead of dividing by a
            // near-zero width.
            return available < 1f ? 0f : Clamp((position - margin) / available, 0f, 1f, 0f);
        }
    }
}
