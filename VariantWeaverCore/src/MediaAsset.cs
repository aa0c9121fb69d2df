/*
 * Describes uploaded media files, the rules for accepting them and the tuning limits for media
 * transfer. MediaRules derives the kind from the extension, validates asset records and checks
 * file headers against the claimed extension. It also computes lowercase SHA-256 hashes and copies
 * validated assets onto audio tracks or image decorations, clearing their URL fields. Stored names
 * are hash plus extension, so identical content shares a file name. MediaPerformance clamps
 * configured counts and timeouts into fixed ranges.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class MediaAsset
    {
        public string id = Id.New();
        public string name = "New media";
        public string kind = "Image";
        public string hash = "";
        public string extension = ".png";
        public int bytes;
        public int revision = 1;
    }
    public static class MediaRules
    {
        public const int MaximumBytes = 16 * 1024 * 1024;
        public const int ChunkBytes = 48 * 1024;
        public const int MaximumAssets = 200;
        public static bool ValidHash(string hash)
        {
            // Only 64 lowercase hex digits pass, which matches the output of Hash, so uppercase
            // hashes are rejected.
            return hash != null && hash.Length == 64 && hash.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }
        public static string Kind(string extension)
        {
            switch ((extension ?? "").ToLowerInvariant())
            {
                case ".png": case ".jpg": case ".jpeg": return "Image";
                case ".mp3": case ".ogg": case ".wav": return "Audio";
                default: throw new InvalidDataException("Choose a PNG/JPG image or an MP3/OGG/WAV audio file.");
            }
        }
        public static void Validate(MediaAsset asset, int maximumBytes = MaximumBytes)
        {
            // The size limit is the smaller of the fixed 16 MiB cap and the caller's limit, and
            // the 12-byte minimum matches HeaderMatches. The extension must already be lowercase
            // and its derived kind must equal the stored kind. An unsupported or null extension
            // throws from Kind with that method's own message.
            if (asset == null || !Guid.TryParseExact(asset.id, "N", out _) || string.IsNullOrWhiteSpace(asset.name) || asset.name.Length > 80 || asset.name.Any(c => char.IsControl(c) || c == '<' || c == '>') ||
                !ValidHash(asset.hash) || asset.bytes < 12 || asset.bytes > Math.Min(MaximumBytes, maximumBytes) ||
                asset.extension != asset.extension?.ToLowerInvariant() || Kind(asset.extension) != asset.kind || asset.revision < 1)
                throw new InvalidDataException("Use a valid media name, file type, hash and file size within the server limit.");
        }
        public static bool HeaderMatches(byte[] bytes, string extension)
        {
            bool Match(int start, string text)
            {
                return start >= 0 && start + text.Length <= bytes.Length && Encoding.ASCII.GetString(bytes, start, text.Length) == text;
            }
            if (bytes == null || bytes.Length < 12) return false;
            extension = (extension ?? "").ToLowerInvariant();
            // A PNG must be at least 24 bytes, start with the fixed eight-byte signature and have
            // the chunk name IHDR at offset 12.
            if (extension == ".png") return bytes.Length >= 24 && bytes.Take(8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}) && Match(12,"IHDR");
            if (extension == ".jpg" || extension == ".jpeg") return bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
            if (extension == ".wav") return Match(0,"RIFF") && Match(8,"WAVE");
            if (extension == ".ogg")
            {
                if (!Match(0, "OggS") || bytes.Length < 35) return false;
                // An Ogg page header is 27 bytes, followed by a segment table whose length is byte
                // 26. The first packet must be packet type 1 followed by "vorbis". Example: if
                // byte 26 is 1, the payload starts at 28 and at least 35 bytes are needed.
                int payload = 27 + bytes[26];
                return payload + 7 <= bytes.Length && bytes[payload] == 1 && Match(payload + 1, "vorbis");
            }
            if (extension == ".mp3")
            {
                // A leading ID3 tag is accepted when its major version byte is 2, 3 or 4.
                // Otherwise, the first three bytes must pass fixed bit-mask checks.
                if (Match(0, "ID3")) return bytes[3] >= 2 && bytes[3] <= 4;
                return bytes[0] == 255 && (bytes[1] & 224) == 224 && (bytes[1] & 24) != 8 && (bytes[1] & 6) != 0 && (bytes[2] & 240) != 0 && (bytes[2] & 240) != 240 && (bytes[2] & 12) != 12;
            }
            return false;
        }
        public static string Hash(Stream stream)
        {
            // Reads from the stream's current position to its end and writes each digest byte as
            // two lowercase hex digits.
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
        public static string Hash(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes, false)) return Hash(stream);
        }
        public static string FileName(MediaAsset asset) { Validate(asset); return asset.hash + asset.extension; }
        public static string AudioKey(AudioTrack track)
        {
            // Tracks without a media id are keyed by URL, and uploaded ones by hash and extension,
            // so identical uploads share a key.
            return string.IsNullOrEmpty(track.mediaId) ? track.url : "media:" + track.mediaHash + track.mediaExtension;
        }
        public static MediaAsset FromTrack(AudioTrack track) { return new MediaAsset { id = track.mediaId, name = track.name, kind = "Audio", hash = track.mediaHash, extension = track.mediaExtension, bytes = track.mediaBytes }; }
        public static MediaAsset FromImage(WorldDecoration image) { return new MediaAsset { id = image.mediaId, name = image.name, kind = "Image", hash = image.imageHash, extension = image.mediaExtension, bytes = image.mediaBytes }; }
        public static void Apply(MediaAsset asset, AudioTrack track)
        {
            // Validation runs before any assignment, so a rejected asset leaves the track
            // unchanged.
            Validate(asset); if (asset.kind != "Audio") throw new InvalidDataException("Choose audio for an audio track.");
            track.mediaId = asset.id; track.mediaHash = asset.hash; track.mediaExtension = asset.extension; track.mediaBytes = asset.bytes; track.url = "";
        }
        public static void Apply(MediaAsset asset, WorldDecoration image)
        {
            Validate(asset); if (asset.kind != "Image" || image.kind != "Image") throw new InvalidDataException("Choose an image for an image placement.");
            // The target decoration must itself be an image. Its URL and inline data are cleared
            // and it is marked as uploaded.
            image.mediaId = asset.id; image.imageHash = asset.hash; image.mediaExtension = asset.extension; image.mediaBytes = asset.bytes; image.imageUrl = ""; image.imageData = ""; image.uploaded = true;
        }
    }
    public static class MediaPerformance
    {
        public const int DefaultDecodedClips = 4;
        public const int DefaultDownloads = 32;
        public const int DefaultDownloadsPerPlayer = 2;
        public const int DefaultUploads = 2;
        public const int DefaultUrlTimeout = 12, DefaultDecodeTimeout = 15, DefaultReplyTimeout = 60, DefaultQueueTimeout = 120;
        public static int DecodedClips(int value) { return Math.Max(2, Math.Min(16, value)); }
        public static int Downloads(int value) { return Math.Max(1, Math.Min(64, value)); }
        /// <summary>
        /// Per-player downloads are clamped to 1–4 and never exceed the clamped total, so a value
        /// of 4 with a total of 2 gives 2.
        /// </summary>
        public static int DownloadsPerPlayer(int value, int total) { return Math.Min(Downloads(total), Math.Max(1, Math.Min(4, value))); }
        public static int Uploads(int value) { return Math.Max(1, Math.Min(4, value)); }
        public static int ChunkInterval(int value) { return Math.Max(0, Math.Min(250, value)); }
        public static int ClipTimeout(int value) { return Math.Max(5, Math.Min(DefaultQueueTimeout, value)); }
        public static int ReplyTimeout(int value) { return Math.Max(DefaultDecodeTimeout, Math.Min(300, value)); }
        public static int ReadRetention(double requestedReplySeconds)
        {
            // Invalid or non-positive requests use ReplyTimeout's 300-second ceiling. Other
            // requests are clamped to 15–300 and truncated. Both paths add 30, so 42.7 gives 72
            // and NaN gives 330.
            return double.IsNaN(requestedReplySeconds) || double.IsInfinity(requestedReplySeconds) || requestedReplySeconds <= 0.0
                ? ReplyTimeout(int.MaxValue) + 30
                : (int)Math.Min(300.0, Math.Max(15.0, requestedReplySeconds)) + 30;
        }
        public static int QueueTimeout(int value) { return Math.Max(30, Math.Min(600, value)); }
        public static int IdleSeconds(int value) { return Math.Max(0, Math.Min(3600, value)); }
        /// <summary>
        /// The value is clamped to 32–1024 and read as mebibytes, so 10 gives 32 MiB.
        /// </summary>
        public static long DiskCacheBytes(int value) { return (long)Math.Max(DefaultDownloads, Math.Min(1024, value)) * 1048576; }
        public static double RetrySeconds(double value)
        {
            // Non-finite or non-positive values fall back to 2 seconds, the top of the 0.02–2
            // range.
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0 ? 2.0 : Math.Max(0.02, Math.Min(2.0, value));
        }
    }
}
