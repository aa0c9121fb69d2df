/*
 * Parses scene dialogue that may hold nested color tags and reveals it one visible character at a
 * time. Parse splits text into tokens, each a color tag or one visible text element, enforces the
 * limits, and keeps normalized markup, plain text and the visible count. Reveal rebuilds a prefix
 * from the tokens, closes any open colors and caches the last result; Visible turns elapsed time
 * into a count for it. ColorSelection wraps part of raw markup in a new tag and reparses it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VariantWeaver.Core
{
    public sealed class SceneDialogueText
    {
        public const int MaximumCharacters = 500;
        public const int MaximumMarkupLength = 2000;
        public const int MaximumColorDepth = 8;
        public const string DefaultColor = "#F2DDB2";
        private readonly List<string> tokens;
        private string lastVisible = "";
        private int lastCount = -1;

        public string Text { get; }
        public string PlainText { get; }
        public int CharacterCount { get; }
        private SceneDialogueText(string text, string plain, List<string> tokens, int count)
        { Text = text; PlainText = plain; this.tokens = tokens; CharacterCount = count; }

        /// <summary>
        /// Accepts '#' followed by six hex digits in either case.
        /// </summary>
        public static bool IsColor(string color)
        {
            if (color == null || color.Length != 7 || color[0] != '#') return false;
            for (int index = 1; index < color.Length; index++)
                if (!Uri.IsHexDigit(color[index])) return false;
            return true;
        }

        public static SceneDialogueText Parse(
            string text, int maximumCharacters = MaximumCharacters,
            int maximumMarkupLength = MaximumMarkupLength)
        {
            // Custom limits must stay within 1 to 12000 visible characters and 1 to 48000 markup
            // characters.
            if (maximumCharacters < 1 || maximumCharacters > 12000 ||
                maximumMarkupLength < 1 || maximumMarkupLength > 48000)
                throw new InvalidOperationException("Invalid dialogue text limit.");
            if (text == null || text.Length > maximumMarkupLength)
                throw new InvalidOperationException(
                    "Scene dialogue supports 500 characters and 2000 characters including color tags.");
            List<string> tokens = new List<string>();
            StringBuilder plain = new StringBuilder();
            int depth = 0, count = 0;
            for (int index = 0; index < text.Length;)
            {
                // A tag runs to the next '>' and must be exactly </color> or the 15-character
                // <color=#RRGGBB>. Tag names match ignoring case, and colors are stored upper
                // case.
                if (text[index] == '<')
                {
                    int close = text.IndexOf('>', index);
                    if (close < 0) throw InvalidColors();
                    string tag = text.Substring(index, close - index + 1);
                    if (tag.Equals("</color>", StringComparison.OrdinalIgnoreCase))
                    {
                        if (depth == 0) throw InvalidColors();
                        depth--; tokens.Add("</color>");
                    }
                    else if (tag.Length == 15 &&
                        tag.StartsWith("<color=", StringComparison.OrdinalIgnoreCase) &&
                        IsColor(tag.Substring(7, 7)))
                    {
                        // More than 8 nested colors is rejected.
                        if (++depth > MaximumColorDepth) throw InvalidColors();
                        tokens.Add("<color=" + tag.Substring(7, 7).ToUpperInvariant() + ">");
                    }
                    else throw InvalidColors();
                    index = close + 1;
                    continue;
                }
                // A '>' outside a tag, and control characters other than newline, carriage return
                // and tab, are rejected.
                if (text[index] == '>' ||
                    (char.IsControl(text[index]) && text[index] != '\n' &&
                     text[index] != '\r' && text[index] != '\t'))
                    throw InvalidColors();
                if ((char.IsHighSurrogate(text[index]) &&
                        (index + 1 == text.Length || !char.IsLowSurrogate(text[index + 1]))) ||
                    char.IsLowSurrogate(text[index]))
                    throw new InvalidOperationException("Scene dialogue contains an incomplete character.");
                // A text element, such as a surrogate pair or a letter with combining marks, may
                // span several chars but counts as one visible character.
                string visible = StringInfo.GetNextTextElement(text, index);
                tokens.Add(visible); plain.Append(visible); index += visible.Length;
                if (++count > maximumCharacters)
                    throw new InvalidOperationException(
                        "Scene dialogue supports up to 500 visible characters.");
            }
            // Every opened color must be closed.
            if (depth != 0) throw InvalidColors();
            return new SceneDialogueText(string.Concat(tokens), plain.ToString(), tokens, count);
        }

        public string Visible(double elapsed, float speed)
        {
            // Reveals half of speed elements per second, so elapsed 4 at speed 10 gives 20. A
            // speed of zero or less shows everything.
            int count = speed <= 0f ? CharacterCount :
                (int)Math.Min(CharacterCount, Math.Max(0d, elapsed) * speed * 0.5d);
            return Reveal(count);
        }

        public static string ColorSelection(string text, int first, int last, string color)
        {
            // Parsing first makes an invalid original fail before the selection is checked. first
            // and last index the raw markup, with last exclusive.
            Parse(text, MaximumCharacters, MaximumMarkupLength);
            if (!IsColor(color) || first < 0 || last <= first || last > text.Length)
                throw new InvalidOperationException("Select the words you want to color first.");
            string inner = text.Substring(first, last - first);
            if (inner.IndexOfAny(new[] { '<', '>' }) >= 0)
                throw new InvalidOperationException("Select the words without their existing color tags.");
            // Reparsing applies the depth and length limits to the result and returns its
            // normalized form.
            return Parse(text.Substring(0, first) + "<color=" + color.ToUpperInvariant() + ">" +
                inner + "</color>" + text.Substring(last), MaximumCharacters,
                MaximumMarkupLength).Text;
        }

        public string Reveal(int count)
        {
            count = Math.Max(0, Math.Min(CharacterCount, count));
            // A repeated count returns the stored string without rebuilding it.
            if (count == lastCount) return lastVisible;
            lastCount = count;
            if (count == 0) return lastVisible = "";
            if (count == CharacterCount) return lastVisible = Text;
            StringBuilder builder = new StringBuilder();
            int visible = 0, depth = 0;
            foreach (string token in tokens)
            {
                // Tags keep being copied after the last revealed element until the next visible
                // one, and open colors are closed afterwards. "ab<color=#FF0000>c</color>" at
                // count 2 gives "ab<color=#FF0000></color>".
                if (token[0] == '<')
                {
                    depth += token == "</color>" ? -1 : 1;
                    builder.Append(token);
                    continue;
                }
                if (visible == count) break;
                builder.Append(token); visible++;
            }
            while (depth-- > 0) builder.Append("</color>");
            return lastVisible = builder.ToString();
        }

        private static InvalidOperationException InvalidColors() =>
            new InvalidOperationException("Use complete <color=#RRGGBB>word</color> tags. Other text tags are not supported.");
    }
}
