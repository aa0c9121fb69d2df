/*
 * Accumulates downloaded audio bytes in 64 KiB blocks under a size limit, then exports them as one
 * array or a new file. The limit comes from a callback, clamped to 1 byte..16 MiB and re-read on
 * each check. Overflow is tracked rather than thrown: a declared content length, an attempted
 * write or invalid input marks the buffer as Exceeded. AudioLimits derives the configured limit in
 * MiB from the server config or the client's view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace VariantWeaver
{
    internal sealed class AudioDownloadBuffer : IDisposable
    {
        internal const int BytesPerMiB = 1024 * 1024;
        internal const int MaximumBytes = 16 * BytesPerMiB;

        private const int BlockSize = 64 * 1024;
        private readonly Func<int> limit;
        private readonly List<byte[]> blocks = new List<byte[]>();
        private int length;
        private ulong contentLength;
        private long attemptedLength;
        private bool invalidData;
        private bool disposed;

        internal AudioDownloadBuffer(Func<int> limit)
        {
            this.limit = limit ?? throw new ArgumentNullException(
                nameof(limit));
        }

        /// <summary>
        /// For example, a callback returning 0 gives 1 byte, and one returning 100 MiB gives 16
        /// MiB.
        /// </summary>
        internal int LimitBytes => Math.Max(1,
            Math.Min(MaximumBytes, limit()));
        internal long Length => length;
        internal bool Exceeded
        {
            get
            {
                // Once a rejected write records an attempted length over the limit, Exceeded stays
                // true unless the limit is raised.
                long observed = Math.Max(length, attemptedLength);
                return invalidData || contentLength > (ulong)LimitBytes
                    || observed > LimitBytes;
            }
        }

        /// <summary>
        /// Returns false instead of throwing for bad arguments, disposal or overflow. A rejected
        /// chunk stores none of its bytes.
        /// </summary>
        internal bool Receive(byte[] data, int count)
        {
            if (disposed) return false;
            if (data == null || count < 0 || count > data.Length)
            {
                invalidData = true;
                return false;
            }
            // Compares against the space left instead of adding to length, so a huge count cannot
            // overflow int. For example, with 10 bytes left, a 20 byte chunk is refused and
            // attemptedLength becomes limit + 10.
            if (Exceeded || count > LimitBytes - length)
            {
                attemptedLength = (long)length + count;
                return false;
            }
            int source = 0;
            while (source < count)
            {
                // The write position maps to a block and an offset. For example, length 70000
                // gives block 1, offset 4464, and a chunk crossing a block boundary is split over
                // two blocks.
                int block = length / BlockSize;
                int offset = length % BlockSize;
                if (block == blocks.Count)
                    blocks.Add(new byte[BlockSize]);
                int copied = Math.Min(count - source, BlockSize - offset);
                Buffer.BlockCopy(data, source, blocks[block], offset,
                    copied);
                source += copied;
                length += copied;
            }
            return true;
        }

        internal void SetContentLength(ulong value)
        {
            contentLength = value;
        }

        internal byte[] ToArray()
        {
            byte[] output = new byte[length];
            int destination = 0;
            foreach (byte[] block in blocks)
            {
                // Only the last block is partly filled, so copying stops at length.
                int copied = Math.Min(block.Length, length - destination);
                Buffer.BlockCopy(block, 0, output, destination, copied);
                destination += copied;
            }
            return output;
        }

        internal void WriteFile(string path, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // CreateNew makes this fail if the file already exists. Cancellation is checked before
            // writing, between blocks and after closing.
            using (FileStream stream = new FileStream(path,
                FileMode.CreateNew, FileAccess.Write, FileShare.Read,
                BlockSize, FileOptions.SequentialScan))
            {
                int remaining = length;
                foreach (byte[] block in blocks)
                {
                    token.ThrowIfCancellationRequested();
                    int count = Math.Min(block.Length, remaining);
                    stream.Write(block, 0, count);
                    remaining -= count;
                }
            }
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Frees the blocks; later Receive calls return false.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            blocks.Clear();
            length = 0;
        }
    }

    internal static class AudioLimits
    {
        internal const int DefaultFileMb = 16;

        /// <summary>
        /// The server uses its own config. A client uses the value from View, or 16 when none is
        /// available. The result is clamped to 1..16 MiB, so for example 64 becomes 16.
        /// </summary>
        internal static int FileMb(Plugin plugin)
        {
            int configured = plugin.IsServer
                ? plugin.AudioMaximumFileMb.Value
                : plugin.View?.audioMaximumFileMb
                    ?? DefaultFileMb;
            return Math.Max(1,
                Math.Min(DefaultFileMb, configured));
        }

        internal static int FileBytes(Plugin plugin)
        {
            return FileMb(plugin) * AudioDownloadBuffer.BytesPerMiB;
        }

        internal static string TooLarge(Plugin plugin)
        {
            return "Audio file exceeds " + FileMb(plugin) + " MiB.";
        }
    }
}
