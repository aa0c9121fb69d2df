/*
 * Prepares narration text and builds cache keys for synthesized speech. Prepare optionally strips
 * rich-text markup through SceneDialogueText, then collapses white space and drops control
 * characters while counting toward a character limit. CacheKey hashes the model version, voice,
 * speed and text into a lowercase SHA-256 hex string, so a change in any of them gives a different
 * key.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace VariantWeaver.Core
{
    public static class NarrationText
    {
        public static string Prepare(string text, bool richText, int maximumCharacters)
        {
            if (maximumCharacters < 1 || maximumCharacters > 4000) throw new ArgumentOutOfRangeException("maximumCharacters");
            if (text == null) text = "";
            if (text.Length > 48000) throw new InvalidOperationException("Narration text is too long.");
            if (richText) text = SceneDialogueText.Parse(text, 12000, 48000).PlainText;
            // Collapse all Unicode white space into single spaces and drop control characters.
            var builder = new StringBuilder();
            bool pendingSpace = false; int count = 0;
            foreach (var raw in text)
            {
                // Leading white space is dropped because pendingSpace stays false while the
                // builder is empty. A run of white space becomes one space, written only before
                // the next kept character.
                if (char.IsWhiteSpace(raw)) { pendingSpace = builder.Length > 0; continue; }
                if (char.IsControl(raw)) continue;
                // The joining space counts toward the limit. With a limit of 5, "abcd efg" builds
                // "abcd " and then stops, and the final Trim leaves "abcd".
                if (pendingSpace && count < maximumCharacters) { builder.Append(' '); count++; }
                pendingSpace = false;
                if (count >= maximumCharacters) break;
                builder.Append(raw); count++;
            }
            // A surrogate pair must not be split by the configured limit.
            if (builder.Length > 0 && char.IsHighSurrogate(builder[builder.Length - 1])) --builder.Length;
            return builder.ToString().Trim();
        }
        public static string CacheKey(string text, string voice, float speed, string modelVersion)
        {
            if (voice != "male" && voice != "female") throw new InvalidOperationException("Choose a male or female narrator.");
            if (float.IsNaN(speed) || float.IsInfinity(speed) || speed < .75f || speed > 1.5f) throw new InvalidOperationException("Speaking speed must be between 0.75 and 1.5.");
            // Speed uses round-trip formatting, so distinct float values never produce the same
            // text.
            var source = modelVersion + "\n" + voice + "\n" + speed.ToString("R", CultureInfo.InvariantCulture) + "\n" + text;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var value in hash) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }
    }
}
