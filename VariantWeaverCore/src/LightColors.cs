/*
 * Converts between hex colour text and Vec colours whose channels run from 0 to 1.
 */
using System;
using System.Globalization;
namespace VariantWeaver.Core
{
    public static class LightColors
    {
        public static bool TryHex(string text, out Vec color)
        {
            color = default; var value = (text ?? "").Trim(); if (value.StartsWith("#", StringComparison.Ordinal)) value = value.Substring(1);
            // Three-digit shorthand doubles each digit, so "#f80" becomes "ff8800".
            if (value.Length == 3) value = value[0].ToString() + value[0] + value[1] + value[1] + value[2] + value[2];
            if (value.Length != 6 || !uint.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex)) return false;
            color = new Vec((hex >> 16 & 255) / 255f, (hex >> 8 & 255) / 255f, (hex & 255) / 255f); return true;
        }
        public static string ToHex(Vec color) { return "#" + Channel(color.x) + Channel(color.y) + Channel(color.z); }
        /// <summary>
        /// NaN and infinity become 0, and values are clamped to 0–1 and rounded half away from
        /// zero. For example, 0.5 gives 127.5, which rounds to 128 and is written as "80".
        /// </summary>
        private static string Channel(float value) { if (float.IsNaN(value) || float.IsInfinity(value)) value = 0f; return ((int)Math.Round(Math.Max(0, Math.Min(1, value)) * 255f, MidpointRounding.AwayFromZero)).ToString("X2", CultureInfo.InvariantCulture); }
    }
}
