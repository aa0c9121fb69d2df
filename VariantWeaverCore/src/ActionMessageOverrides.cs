/*
 * Rewrites action messages with configured text, either on an exact match or through templates
 * whose {valueN} placeholders capture parts of the message. Read checks a serialized catalog
 * strictly and turns it into an original-to-replacement dictionary, throwing on the first bad
 * entry. The constructor takes such pairs leniently, skips entries it cannot use, and splits the
 * rest into an exact-match table and a list of templates. Resolve then matches a message and
 * Expand fills the replacement's {reason}, {action} and captured placeholders. Both paths cap
 * entry count, text length and total UTF-8 size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VariantWeaver.Core;

/// <summary>
/// Serialized message file; Read accepts only schema 1 and at most MaximumEntries messages.
/// </summary>
[Serializable] public sealed class ActionMessageCatalog {
    public int schema = 1;
    public List<ActionMessageReplacement> messages = new();
}
[Serializable] public sealed class ActionMessageReplacement {
    public string original = "";
    public string replacement = "";
}
public sealed class ActionMessageOverrides {
    /// <summary>
    /// Limits shared by Read and the constructor: entries, characters per text (also the cap on
    /// expanded output), and summed UTF-8 bytes of originals plus replacements.
    /// </summary>
    public const int MaximumEntries = 2048, MaximumText = 4096, MaximumBytes = 128 * 1024;
    sealed class Template {
        internal string original, replacement;
        /// <summary>
        /// literals has one more element than names, holding the text before, between and after
        /// placeholders; the first and last may be empty, inner ones never are. literalLength
        /// counts non-whitespace characters across all literals.
        /// </summary>
        internal string[] literals, names;
        internal int literalLength;
    }
    /// <summary>
    /// Originals without placeholders, compared ordinally; a later duplicate key overwrites the
    /// earlier one.
    /// </summary>
    readonly Dictionary<string, string> exact = new(StringComparer.Ordinal);
    readonly List<Template> templates = new();
    /// <summary>
    /// Unlike Read, this skips bad entries instead of throwing and does not check replacement
    /// placeholders; only the first MaximumEntries pairs are read.
    /// </summary>
    public ActionMessageOverrides(IEnumerable<KeyValuePair<string, string>> values) {
        var accepted = 0;
        foreach (var item in (values ?? Enumerable.Empty<KeyValuePair<string, string>>()).Take(MaximumEntries)) {
            if (!ValidText(item.Key) || !ValidText(item.Value)) continue;
            var template = Parse(item.Key, item.Value);
            // An original containing {value that does not parse as a template is dropped rather
            // than kept as exact text.
            if (item.Key.Contains("{value") && template == null) continue;
            accepted += Encoding.UTF8.GetByteCount(item.Key + item.Value);
            // Bytes are charged before the template filter below, so dropped templates still
            // count, and the first entry past the budget ends loading.
            if (accepted > MaximumBytes) break;
            if (template == null) exact[item.Key] = item.Value;
            else if (template.literalLength >= 8 && template.names.Length <= 8) templates.Add(template);
        }
        // Resolve tries templates with more fixed text first, so they win when several could
        // match.
        templates.Sort((left, right) => right.literalLength.CompareTo(left.literalLength));
    }

    /// <summary>
    /// Throws InvalidOperationException on the first invalid entry, so a catalog is accepted whole
    /// or not at all.
    /// </summary>
    public static Dictionary<string, string> Read(ActionMessageCatalog catalog) {
        if (catalog == null || catalog.schema != 1 || catalog.messages == null || catalog.messages.Count > MaximumEntries)
            throw new InvalidOperationException("The message file has an unsupported format or too many entries.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var bytes = 0;
        foreach (var entry in catalog.messages) {
            if (entry == null || !ValidText(entry.original))
                throw new InvalidOperationException("Each message needs an original text up to 4096 characters.");
            // Blank or unchanged replacements are skipped silently, before the duplicate check,
            // and add nothing to the byte total.
            if (string.IsNullOrWhiteSpace(entry.replacement) || entry.replacement == entry.original) continue;
            if (!ValidText(entry.replacement)) throw new InvalidOperationException("A replacement message is empty, too long or has unsupported control characters.");
            var template = Parse(entry.original, entry.replacement);
            if (entry.original.Contains("{value") && template == null)
                throw new InvalidOperationException("A message template has an invalid or repeated value placeholder.");
            if (template != null && (template.literalLength < 8 || template.names.Length > 8))
                throw new InvalidOperationException("A message template needs at least eight fixed visible characters and no more than eight values.");
            var names = template?.names ?? Array.Empty<string>();
            if (!ValidReplacement(entry.replacement, names))
                throw new InvalidOperationException("Use only the original message's value placeholders, {reason} or {action}.");
            if (result.ContainsKey(entry.original)) throw new InvalidOperationException("The message file has duplicate replacements for the same original.");
            bytes += Encoding.UTF8.GetByteCount(entry.original + entry.replacement);
            if (bytes > MaximumBytes) throw new InvalidOperationException("Changed message text exceeds 128 KiB.");
            result.Add(entry.original, entry.replacement);
        }
        return result;
    }

    public string Resolve(string message, string action = "") {
        if (string.IsNullOrEmpty(message) || message.Length > MaximumText) return message;
        if (exact.TryGetValue(message, out var replacement)) return Expand(replacement, message, action, Array.Empty<string>(), Array.Empty<string>());
        foreach (var template in templates) {
            // Example: original "Cannot open {value1} because {value2}." gives literals "Cannot
            // open ", " because " and "."; the message "Cannot open door because locked." passes
            // this check and yields value1 "door" and value2 "locked".
            if (!message.StartsWith(template.literals[0], StringComparison.Ordinal) || !message.EndsWith(template.literals[^1], StringComparison.Ordinal)) continue;
            var values = new string[template.names.Length];
            var cursor = template.literals[0].Length;
            var matched = true;
            for (var index = 0; index < values.Length && matched; index++) {
                var next = template.literals[index + 1];
                // The last value takes the rest of the message up to the trailing literal. Otherwise
                // each value stops at the first occurrence of the next literal, making the match lazy.
                var end = index == values.Length - 1 ? message.Length - next.Length : message.IndexOf(next, cursor, StringComparison.Ordinal);
                // end is -1 when the next literal is missing; for the last value it falls below
                // cursor when the leading and trailing literals would overlap. Empty values are
                // allowed.
                if (end < cursor) matched = false;
                else { values[index] = message.Substring(cursor, end - cursor); cursor = end + next.Length; }
            }
            if (matched && cursor == message.Length) return Expand(template.replacement, message, action, template.names, values);
        }
        return message;
    }

    /// <summary>
    /// Returns null when the original has no usable placeholder, repeats a placeholder name, or has
    /// two placeholders with nothing between them, since those captures could not be separated.
    /// </summary>
    static Template Parse(string original, string replacement) {
        var names = new List<string>(); var literals = new List<string>(); var start = 0;
        for (var index = 0; index < original.Length; index++) {
            if (!original.AsSpan(index).StartsWith("{value".AsSpan(), StringComparison.Ordinal)) continue;
            var close = original.IndexOf('}', index + 6);
            // Braces other than {value1} to {value8} stay in the literal text, and the scan moves
            // on by one character.
            if (close < 0 || !int.TryParse(original.Substring(index + 6, close - index - 6), out var valueIndex) || valueIndex is < 1 or > 8) continue;
            var name = original.Substring(index + 1, close - index - 1);
            if (names.Contains(name) || (names.Count > 0 && index == start)) return null;
            literals.Add(original.Substring(start, index - start)); names.Add(name);
            index = close; start = close + 1;
        }
        if (names.Count == 0) return null;
        literals.Add(original.Substring(start));
        return new Template {
            original = original, replacement = replacement, names = names.ToArray(), literals = literals.ToArray(),
            literalLength = literals.Sum(value => value.Count(character => !char.IsWhiteSpace(character)))
        };
    }
    /// <summary>
    /// Each brace pair in a replacement must name reason, action or one of the original's
    /// placeholders; a { with no later } fails.
    /// </summary>
    static bool ValidReplacement(string value, string[] names) {
        for (var index = 0; index < value.Length; index++) {
            if (value[index] != '{') continue;
            var close = value.IndexOf('}', index + 1); if (close < 0) return false;
            var name = value.Substring(index + 1, close - index - 1);
            if (name != "reason" && name != "action" && !names.Contains(name)) return false;
            index = close;
        }
        return true;
    }
    /// <summary>
    /// reason is the original message: it fills {reason} and is returned whole if the output would
    /// pass MaximumText.
    /// </summary>
    static string Expand(string template, string reason, string action, string[] names, string[] values) {
        var result = new StringBuilder();
        for (var index = 0; index < template.Length; index++) {
            if (template[index] == '{') {
                var close = template.IndexOf('}', index + 1);
                if (close >= 0) {
                    var name = template.Substring(index + 1, close - index - 1);
                    var valueIndex = Array.IndexOf(names, name);
                    // Unknown names give null, so their { is appended as plain text below and
                    // scanning resumes after it.
                    var value = name == "reason" ? reason : name == "action" ? action : valueIndex >= 0 ? values[valueIndex] : null;
                    if (value != null) { result.Append(value); index = close; if (result.Length > MaximumText) return reason; continue; }
                }
            }
            result.Append(template[index]);
            if (result.Length > MaximumText) return reason;
        }
        return result.ToString();
    }
    /// <summary>
    /// Rejects null, whitespace-only and over-long text, and any control character other than
    /// newline, carriage return and tab.
    /// </summary>
    static bool ValidText(string text) => !string.IsNullOrWhiteSpace(text) && text.Length <= MaximumText && !text.Any(
        value => char.IsControl(value) && value != '\n' && value != '\r' && value != '\t');
}
