/*
 * Keeps a cache folder of files named by MediaRules.FileName, with partial transfers written under
 * a .pending subfolder. Begin creates a Stage that accepts chunks only in order; Commit finishes
 * it, checks size, hash, header and image limits, and moves it into place under commitGate unless
 * a valid copy is already there. ReadChunk serves 49152-byte slices of a stored file at aligned
 * offsets.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using VariantWeaver.Core;

namespace VariantWeaver;

internal sealed class MediaStore
{
    internal readonly string Root;
    private readonly string pending;
    private readonly object commitGate = new();

    internal MediaStore(string directory)
    {
        Root = Path.GetFullPath(directory);
        pending = Path.Combine(Root, ".pending");
        // Creating the pending folder also creates Root; part files older than one day are then
        // removed.
        Directory.CreateDirectory(pending);
        foreach (var path in Directory.EnumerateFiles(pending, "*.part"))
            if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-1)) TryDelete(path);
    }

    internal string FilePath(MediaAsset asset) => Path.Combine(Root, MediaRules.FileName(asset));
    internal bool Exists(MediaAsset asset) => File.Exists(FilePath(asset)) &&
        new FileInfo(FilePath(asset)).Length == asset.bytes;

    /// <summary>
    /// Counts top-level files only, so part files in .pending are excluded from the quota.
    /// </summary>
    internal long UsedBytes() => Directory.EnumerateFiles(Root)
        .Sum(path => new FileInfo(path).Length);

    /// <summary>
    /// A random file name and CreateNew in Stage give each transfer its own part file.
    /// </summary>
    internal Stage Begin(MediaAsset asset) => new(Path.Combine(pending, Guid.NewGuid().ToString("N") + ".part"), asset.bytes);

    internal byte[] ReadChunk(MediaAsset asset, int offset)
    {
        MediaRules.Validate(asset, 16777216);
        // Offsets must be aligned multiples of 49152 below the size: a 100000-byte file allows 0,
        // 49152 and 98304.
        if (offset < 0 || offset >= asset.bytes || offset % 49152 != 0)
            throw new InvalidDataException("Invalid media transfer offset.");
        using var stream = new FileStream(FilePath(asset), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != asset.bytes) throw new InvalidDataException("The media file is missing or damaged.");
        stream.Position = offset;
        var bytes = new byte[Math.Min(49152, asset.bytes - offset)];
        ReadExactly(stream, bytes);
        return bytes;
    }

    /// <summary>
    /// Loops because Stream.Read can return fewer bytes than requested; 0 means the stream ended
    /// early.
    /// </summary>
    internal static void ReadExactly(Stream stream, byte[] bytes)
    {
        int used = 0;
        while (used < bytes.Length)
        {
            int count = stream.Read(bytes, used, bytes.Length - used);
            if (count == 0) throw new EndOfStreamException("The file ended during the transfer.");
            used += count;
        }
    }

    /// <summary>
    /// Reading and decoding happen before the lock; if a valid destination already exists, Commit
    /// returns and the caller's Dispose deletes the part file.
    /// </summary>
    internal void Commit(Stage stage, MediaAsset asset, long quota, CancellationToken cancellation,
        ImageLimits imageLimits = null)
    {
        MediaRules.Validate(asset, 16777216);
        stage.Finish(); cancellation.ThrowIfCancellationRequested();
        ValidateFile(stage.Path, asset, imageLimits); // Expensive read and decode work happen outside the atomic apply lock.
        cancellation.ThrowIfCancellationRequested();
        lock (commitGate)
        {
            cancellation.ThrowIfCancellationRequested();
            var destination = FilePath(asset);
            bool corrupt = false; long corruptBytes = 0;
            if (File.Exists(destination))
            {
                try { ValidateFile(destination, asset, imageLimits); return; }
                catch (InvalidDataException) { corrupt = true; corruptBytes = new FileInfo(destination).Length; }
            }
            // A corrupt destination's bytes count as freed because it is replaced: used 400,
            // corrupt 5, file 5 and quota 400 passes.
            if (UsedBytes() - corruptBytes + asset.bytes > quota)
                throw new IOException("The media folder is full. Raise the media budget or archive unused files after backing up the world.");
            cancellation.ThrowIfCancellationRequested();
            if (corrupt)
                // Replace the corrupt destination in one step rather than a separate delete and move.
                File.Replace(stage.Path, destination, null);
            else File.Move(stage.Path, destination);
        }
    }

    internal sealed class Stage : IDisposable
    {
        private FileStream stream;
        internal readonly string Path;
        internal readonly int Length;
        internal int Written { get; private set; }

        internal Stage(string path, int length)
        {
            // Sizes from 12 bytes to 16 MiB are accepted, matching the limit used by
            // MediaRules.Validate.
            if (length < 12 || length > 16777216) throw new InvalidDataException("Media file size is outside the limit.");
            Path = path; Length = length;
            stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }

        internal void Append(byte[] bytes, int offset)
        {
            // Chunks must come in order and be full-sized except the last, so Written always
            // equals the next expected offset.
            if (stream == null || bytes == null || bytes.Length < 1 || bytes.Length > 49152 ||
                offset != Written || bytes.Length != Math.Min(49152, Length - Written))
                throw new InvalidDataException("The media chunks are incomplete or out of order. Retry the import.");
            stream.Write(bytes, 0, bytes.Length); Written += bytes.Length;
        }

        internal void Finish()
        {
            if (Written != Length) throw new InvalidDataException("The media upload is incomplete.");
            if (stream == null) return;
            // Flush and release the share. Commit validates and moves this exact temp file.
            stream.Flush(); stream.Dispose(); stream = null;
        }

        /// <summary>
        /// Deletes the part file as well; after Commit has moved it, only the missing path remains.
        /// </summary>
        public void Dispose()
        {
            stream?.Dispose(); stream = null;
            TryDelete(Path);
        }
    }

    /// <summary>
    /// Hashes the whole stream, then checks the first 64 KiB header, then reads the full bytes
    /// again for images to check dimensions.
    /// </summary>
    internal static void ValidateFile(string path, MediaAsset asset, ImageLimits imageLimits = null)
    {
        MediaRules.Validate(asset, 16777216);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != asset.bytes || MediaRules.Hash(stream) != asset.hash)
            throw new InvalidDataException("Media checksum failed; the original file was not replaced.");
        stream.Position = 0;
        var header = new byte[Math.Min(65536, asset.bytes)];
        ReadExactly(stream, header);
        if (!MediaRules.HeaderMatches(header, asset.extension))
            throw new InvalidDataException("The file contents do not match a supported PNG/JPG, MP3, Vorbis OGG or WAV file.");
        if (asset.kind == "Image")
        {
            stream.Position = 0;
            var image = new byte[asset.bytes];
            ReadExactly(stream, image);
            if (!WorldImageRules.ValidImage(image, imageLimits ?? new ImageLimits()))
                throw new InvalidDataException("The image exceeds the server pixel/dimension limit or has an invalid header.");
        }
    }

    internal static void TryDelete(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
