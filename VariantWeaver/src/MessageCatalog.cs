/*
 * Keeps a table of message replacements read from messages.json next to the BepInEx config,
 * exposed only while the enabled setting is on. Bind must run first: it creates the file or adds
 * missing default originals, writes the file back only when rows were added, and loads it. Tick
 * polls the file and calls Reload once a change has held steady across two checks. Failures keep
 * the previous table and log a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class MessageCatalog
{
    /// <summary>
    /// 2 MiB, checked against stream length, decoded char count and the UTF-8 byte count of the
    /// text.
    /// </summary>
    private const long MaximumFileBytes = 2097152;
    private static readonly Dictionary<string, string> empty = new(StringComparer.Ordinal);
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<int> reloadSeconds;
    private static string path;
    private static Dictionary<string, string> replacements = empty;
    /// <summary>
    /// loaded* hold the file state last read or written; observed* hold the state seen at the
    /// latest check.
    /// </summary>
    private static DateTime loadedTime;
    private static DateTime observedTime;
    private static long loadedLength;
    private static long observedLength;
    /// <summary>
    /// A time and length that failed to parse or exceeded the size limit, so that content is not
    /// retried each tick; length -1 means none.
    /// </summary>
    private static DateTime rejectedTime;
    private static long rejectedLength = -1;
    private static double nextCheck;
    private static string lastError = "";

    internal static IEnumerable<KeyValuePair<string, string>> Replacements =>
        (enabled?.Value ?? false) ? replacements : empty;

    internal static void Bind(ConfigFile config)
    {
        enabled = config.Bind("Action messages", "Message file enabled", true, "Use messages.json in BepInEx/config/VariantWeaver for extra server messages. Edit replacement text; a blank replacement uses the usual message. Restrictions do not change.");
        reloadSeconds = config.Bind("Action messages", "Message file reload seconds", 2,
            new ConfigDescription("Check the server message file for changes while the game is running.", new AcceptableValueRange<int>(1, 60)));
        path = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), "VariantWeaver", "messages.json");
        replacements = empty;
        nextCheck = 0;
        loadedTime = observedTime = DateTime.MinValue;
        loadedLength = observedLength = -1;
        rejectedLength = -1;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            bool write = !File.Exists(path);
            var catalog = write ? new ActionMessageCatalog() : ReadFile();
            var existing = new HashSet<string>(catalog.messages.Select(row => row.original), StringComparer.Ordinal);
            foreach (string original in MessageCatalogDefaults.Originals.Concat(ActionMessagePresentation.Originals))
            {
                // Skips originals already present and stops adding once the list holds 2048 rows.
                if (!existing.Add(original) || catalog.messages.Count >= 2048) continue;
                catalog.messages.Add(new ActionMessageReplacement { original = original });
                write = true;
            }
            // Validated before the write, so a catalog that Read rejects is never written back.
            var loaded = ActionMessageOverrides.Read(catalog);
            if (write) File.WriteAllText(path, Transport.Json(catalog, true), new UTF8Encoding(false));
            replacements = loaded;
            Record(new FileInfo(path));
        }
        catch (Exception error) { Warn(error); }
    }

    internal static bool Tick(double now)
    {
        if (path == null || now < nextCheck) return false;
        // Clamped to 1–60 even when unbound; a value of 2 schedules the next check 2 seconds
        // later.
        nextCheck = now + Math.Max(1, Math.Min(60, reloadSeconds?.Value ?? 2));
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || (file.LastWriteTimeUtc == loadedTime && file.Length == loadedLength)) return false;
            if (file.LastWriteTimeUtc == rejectedTime && file.Length == rejectedLength) return false;
            // A new time or length is only noted here, and Reload runs on a later check that sees
            // the same values, so a half-written file is not read. With 2 seconds, an edit loads 2
            // to 4 seconds later.
            if (file.LastWriteTimeUtc != observedTime || file.Length != observedLength)
            {
                observedTime = file.LastWriteTimeUtc;
                observedLength = file.Length;
                return false;
            }
            return Reload();
        }
        catch (Exception error) { Warn(error); return false; }
    }

    internal static bool Reload()
    {
        try
        {
            var loaded = ActionMessageOverrides.Read(ReadFile());
            // Reports a change when counts differ or any key is new or maps to different text.
            bool changed = loaded.Count != replacements.Count || loaded.Any(value =>
                !replacements.TryGetValue(value.Key, out string old) || old != value.Value);
            replacements = loaded;
            Record(new FileInfo(path));
            rejectedLength = -1;
            lastError = "";
            return changed;
        }
        catch (Exception error)
        {
            // JSON errors and InvalidOperationException, which the size checks throw, mark this
            // time and length rejected; other errors retry on the next check.
            if (error is Newtonsoft.Json.JsonException || error is InvalidOperationException)
            {
                var file = new FileInfo(path);
                if (file.Exists) { rejectedTime = file.LastWriteTimeUtc; rejectedLength = file.Length; }
            }
            Warn(error);
            return false;
        }
    }

    private static ActionMessageCatalog ReadFile()
    {
        // FileShare.ReadWrite allows reading while another process holds the file open for
        // writing.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            if (stream.Length > MaximumFileBytes)
                throw new InvalidOperationException("The message file must be no larger than 2 MiB.");
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                var builder = new StringBuilder();
                char[] buffer = new char[4096];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Each char needs at least one UTF-8 byte, so this stops reading early; the
                    // byte count below catches multi-byte text.
                    if (builder.Length + count > MaximumFileBytes)
                        throw new InvalidOperationException("The message file must be no larger than 2 MiB.");
                    builder.Append(buffer, 0, count);
                }
                string json = builder.ToString();
                if (Encoding.UTF8.GetByteCount(json) > MaximumFileBytes)
                    throw new InvalidOperationException("The message file must be no larger than 2 MiB.");
                var catalog = Transport.Parse<ActionMessageCatalog>(json);
                // Run only to validate; the result is discarded and callers read the catalog
                // again.
                ActionMessageOverrides.Read(catalog);
                return catalog;
            }
        }
    }

    private static void Record(FileInfo file)
    {
        // Refresh drops cached metadata, so the stamp reflects a write just made in Bind.
        file.Refresh();
        loadedTime = observedTime = file.LastWriteTimeUtc;
        loadedLength = observedLength = file.Length;
    }

    private static void Warn(Exception error)
    {
        string message = "The message file could not be loaded. Existing messages were kept: " + error.GetBaseException().Message;
        // A repeated warning is logged once; a successful Reload clears it.
        if (message == lastError) return;
        lastError = message;
        Plugin.Instance?.LogWarning(message);
    }
}
