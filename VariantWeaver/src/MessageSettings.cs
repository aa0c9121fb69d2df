using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using VariantWeaver.Core;
namespace VariantWeaver;

/// <summary>
/// The server's wording for player messages: one setting per action message template (ActionMessages.Definitions),
/// "Other message overrides" (a JSON object of exact original text to replacement), and the message file of
/// MessageCatalog. Export is what clients receive in their snapshot; template keys are plain, exact-text keys start
/// with "$text:".
/// </summary>
internal static class MessageSettings
{
    private const string Section = "Action messages";
    private static readonly Dictionary<string, ConfigEntry<string>> templates = new(StringComparer.Ordinal);
    private static ConfigEntry<string> other;
    private static Dictionary<string, string> exported;
    private static ActionMessageOverrides overrides;
    private static string lastError = "";

    internal static void Bind(ConfigFile config)
    {
        templates.Clear();
        foreach (var definition in ActionMessages.Definitions)
        {
            var entry = config.Bind(Section, definition.Label, definition.Default,
                "Message shown for: " + definition.Label + "." + (definition.Placeholders.Length > 0 ? " Placeholders: " + string.Join(", ", definition.Placeholders.Select(name => "{" + name + "}")) + "." : ""));
            entry.SettingChanged += (sender, args) => Invalidate();
            templates[definition.Key] = entry;
        }
        other = config.Bind(Section, "Other message overrides", "",
            "JSON object of exact message text to replacement text, for example {\"Please wait a moment for the image.\":\"The image is on its way.\"}. Blank uses the usual messages.");
        other.SettingChanged += (sender, args) => Invalidate();
        MessageCatalog.Bind(config);
        Invalidate();
    }

    internal static void Invalidate() { exported = null; overrides = null; }

    internal static Dictionary<string, string> Export()
    {
        if (exported != null) return new Dictionary<string, string>(exported, StringComparer.Ordinal);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var definition in ActionMessages.Definitions)
            result[definition.Key] = templates.TryGetValue(definition.Key, out var entry) && ActionMessages.ValidTemplate(definition, entry.Value) ? entry.Value : definition.Default;
        foreach (var pair in ExactOverrides()) result["$text:" + pair.Key] = pair.Value;
        exported = result;
        return new Dictionary<string, string>(exported, StringComparer.Ordinal);
    }

    internal static string Present(string message, string action = "")
    {
        overrides ??= new ActionMessageOverrides(ExactOverrides());
        return overrides.Resolve(message, action);
    }

    /// <summary>
    /// The message file's replacements, then the setting's; a setting entry wins over a file entry for the same text.
    /// A setting that does not parse or validate is ignored with one warning.
    /// </summary>
    private static Dictionary<string, string> ExactOverrides()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in MessageCatalog.Replacements) result[pair.Key] = pair.Value;
        string text = other?.Value ?? "";
        if (string.IsNullOrWhiteSpace(text)) return result;
        try
        {
            var values = Transport.Parse<Dictionary<string, string>>(text) ?? new Dictionary<string, string>();
            var catalog = new ActionMessageCatalog { messages = values.Select(pair => new ActionMessageReplacement { original = pair.Key, replacement = pair.Value }).ToList() };
            foreach (var pair in ActionMessageOverrides.Read(catalog)) result[pair.Key] = pair.Value;
            lastError = "";
        }
        catch (Exception error)
        {
            string message = "'Other message overrides' was ignored: " + error.GetBaseException().Message;
            if (message != lastError) { lastError = message; Plugin.Instance?.LogWarning(message); }
        }
        return result;
    }
}
