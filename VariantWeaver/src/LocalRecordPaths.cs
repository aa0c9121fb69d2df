/*
 * Resolves and reads local recovery records kept as one file per id hash inside a directory per
 * scope hash. The current layout names both by compact hashes and an older one by raw hex, and
 * lookups try current first. On Windows each path goes through ReadablePath so long paths still
 * open.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VariantWeaver;

internal static class LocalRecordPaths
{
    /// <summary>
    /// 16 &lt;&lt; 20 is 16,777,216 bytes; larger records are refused before any text is read.
    /// </summary>
    private const long MaxRecordBytes = 16L << 20;
    /// <summary>
    /// The 4 extra characters in the length check give the long-path prefix to paths within 4
    /// characters of the limit as well.
    /// </summary>
    public static string Current(string baseDirectory, string scopeHash, string idHash) =>
        ReadablePath(Path.Combine(baseDirectory, CompactHash(scopeHash), CompactHash(idHash) + ".json"), 4);

    public static string Existing(string baseDirectory, string scopeHash, string idHash)
    {
        string current = Current(baseDirectory, scopeHash, idHash);
        if (Exists(current, false)) return current;
        string legacy = ReadablePath(Path.Combine(baseDirectory, scopeHash, idHash + ".json"));
        return Exists(legacy, false) ? legacy : null;
    }

    public static IEnumerable<string> ScopeDirectories(string baseDirectory, string scopeHash)
    {
        string current = ReadablePath(Path.Combine(baseDirectory, CompactHash(scopeHash)));
        if (Exists(current, true)) yield return current;
        string legacy = ReadablePath(Path.Combine(baseDirectory, scopeHash));
        if (Exists(legacy, true)) yield return legacy;
    }

    public static string ReadAllText(string path)
    {
        using var stream = new FileStream(ReadablePath(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaxRecordBytes)
            throw new InvalidDataException("The local recovery record is too large.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static DateTime LastWriteTimeUtc(string path) =>
        File.GetLastWriteTimeUtc(ReadablePath(path));
    /// <summary>
    /// Turns 64 hex characters into 32 bytes, then URL-safe base64 without padding: the
    /// 44-character base64 drops its single '=', giving 43-character names; non-hex input throws
    /// from Convert.ToByte.
    /// </summary>
    private static string CompactHash(string hash)
    {
        if (hash == null || hash.Length != 64) throw new ArgumentException("A full SHA-256 hash is required.", nameof(hash));
        byte[] bytes = new byte[32];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hash.Substring(i * 2, 2), 16);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static bool Exists(string path, bool directory)
    {
        try
        {
            // A file where a directory is expected, or the reverse, throws instead of counting as
            // absent; only not-found errors return false.
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0 != directory)
                throw new InvalidDataException("The local recovery path has an unexpected file type.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    private static string ReadablePath(string path, int suffixLength = 0)
    {
        if (Path.DirectorySeparatorChar != '\\' || path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
        string full = Path.GetFullPath(path);
        // For example, a 270-character C:\ path becomes \\?\C:\..., and a \\server\share path
        // becomes \\?\UNC\server\share.
        if (full.Length + suffixLength < 260) return full;
        return full.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
    }
}
