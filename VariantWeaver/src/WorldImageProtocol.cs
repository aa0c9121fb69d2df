/*
 * Defines the limits, validation and on-disk storage for world images. ImageLimits carries byte,
 * dimension, pixel and scale limits and clamps them with Bounded. WorldImageRules holds local
 * config, the limits last set through SetServerLimits (bumping LimitsVersion on change), URL
 * allow-listing, and structural PNG and JPEG checks that read only headers, lengths and checksums.
 * WorldImageStore keeps saved images as files named by the SHA-256 hex of their content: data is
 * written in order into a Stage under .pending, checked for full length by Finish, and moved into
 * place by Commit, while readers serve whole files or 48 KiB chunks.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Configuration;

namespace VariantWeaver;

[Serializable]
public sealed class ImageLimits
{
  public int maxBytes = WorldImageRules.HardMaximumBytes;
  public int maxDimension = WorldImageRules.HardMaximumDimension;
  public int maxPixels = WorldImageRules.MaximumPixels;
  public float maxScale = 16f;
  /// <summary>
  /// Clamps bytes to 256 KiB–16 MiB, dimension to 1024–4096 and scale to 1–16; maxPixels is reset
  /// to the constant whatever came in. Example: maxBytes 100 000 becomes 262 144, maxDimension 8000
  /// becomes 4096.
  /// </summary>
  internal ImageLimits Bounded() => new()
  {
    maxBytes = Math.Max(256 * 1024, Math.Min(WorldImageRules.HardMaximumBytes, maxBytes)),
    maxDimension = Math.Max(1024, Math.Min(WorldImageRules.HardMaximumDimension, maxDimension)),
    maxPixels = WorldImageRules.MaximumPixels,
    maxScale = Math.Max(1f, Math.Min(16f, maxScale))
  };
}
internal static class WorldImageRules
{
  static ConfigEntry<int> maximumMegabytes;
  static ConfigEntry<int> maximumDimension;
  static ConfigEntry<float> maximumScale;
  static ConfigEntry<string> allowedHosts;
  static ConfigEntry<bool> downloadUrlImages;
  internal const int HardMaximumBytes = 16 * 1024 * 1024;
  /// <summary>
  /// These read clientLimits, the limits last set by SetServerLimits, not the local config entries.
  /// </summary>
  internal static int MaximumBytes => clientLimits.maxBytes;
  internal const int MaximumPixels = 16 * 1024 * 1024;
  internal const int HardMaximumDimension = 4096;
  internal static int MaximumDimension => clientLimits.maxDimension;
  internal static float MaximumScale => clientLimits.maxScale;
  /// <summary>
  /// Starts at the hard maxima until SetServerLimits replaces it.
  /// </summary>
  static ImageLimits clientLimits = new();
  /// <summary>
  /// Rises only when clientLimits actually changes, so a change is detectable by comparing
  /// versions.
  /// </summary>
  internal static int LimitsVersion { get; private set; }
  static readonly uint[] crcTable = BuildCrcTable();
  internal static string LimitDescription => FormatBytes(MaximumBytes) + " and " + MaximumDimension + " × " + MaximumDimension;
  internal static ImageLimits ClientLimits => clientLimits.Bounded();
  /// <summary>
  /// Before BindSettings runs, hosts read as empty and URL downloads as enabled.
  /// </summary>
  internal static string AllowedHosts => allowedHosts?.Value ?? "";
  internal static bool DownloadUrlImages => downloadUrlImages?.Value ?? true;
  internal static void BindSettings(ConfigFile config)
  {
    downloadUrlImages = config.Bind("World images", "Download URL images", true,
      "Load URL images from approved hosts for everyone. Turn off to show wooden placeholders.");
    allowedHosts = config.Bind("World images", "Allowed image hosts", "",
      "Comma-separated HTTP(S) image hosts approved by the server. Empty disables URL images; uploaded PNG/JPG images still work.");
    maximumMegabytes = config.Bind("World images", "Maximum image file size (MB)", 16,
      "Maximum size of each new upload or URL image, from 1 to 16 MiB. Saved uploads are kept when this is lowered.");
    maximumDimension = config.Bind("World images", "Maximum image dimensions", HardMaximumDimension,
      "Maximum width or height of a new image, from 1024 to 4096 pixels.");
    maximumScale = config.Bind("World images", "Maximum image scale", 16f,
      "Largest image display size allowed for new placements, from 1 to 16.");
  }

  /// <summary>
  /// Built from local config; megabytes clamp to 1–16 before conversion, so 40 gives 16 MiB and 0
  /// gives 1 MiB.
  /// </summary>
  internal static ImageLimits ServerLimits => new ImageLimits
  {
    maxBytes = Math.Max(1, Math.Min(16, maximumMegabytes?.Value ?? 16)) * 1024 * 1024,
    maxDimension = maximumDimension?.Value ?? HardMaximumDimension,
    maxScale = maximumScale?.Value ?? 16f
  }.Bounded();

  /// <summary>
  /// A null argument means defaults; identical bounded values leave clientLimits and the version
  /// unchanged.
  /// </summary>
  internal static void SetServerLimits(ImageLimits limits)
  {
    ImageLimits bounded = (limits ?? new()).Bounded();
    if (bounded.maxBytes == clientLimits.maxBytes && bounded.maxDimension == clientLimits.maxDimension && bounded.maxScale == clientLimits.maxScale) return;
    clientLimits = bounded;
    LimitsVersion++;
  }
  /// <summary>
  /// Below 1 MiB shows whole KiB rounded up, otherwise MiB with up to two decimals: 1500 gives "2
  /// KiB", 3 145 728 gives "3 MiB".
  /// </summary>
  internal static string FormatBytes(long bytes) => bytes < 1024 * 1024
    ? Math.Ceiling(bytes / 1024d) + " KiB"
    : (bytes / 1048576d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " MiB";

  internal static bool AllowedUrl(string value, string hosts)
  {
    // Accepts only absolute http or https URLs on the scheme's default port, without user info,
    // not loopback, at most 2048 characters, and not an IP literal host. The host must equal one
    // comma-separated entry, ignoring case and surrounding spaces; subdomains are not covered, and
    // IdnHost is compared, so internationalized names match their punycode form.
    if (!Uri.TryCreate(value, UriKind.Absolute, out Uri url) || url.Scheme is not ("https" or "http") || url.Port != url.Scheme switch { "https" => 443, _ => 80 }
      || url.UserInfo != "" || url.IsLoopback || value.Length > 2048) return false;
    if (System.Net.IPAddress.TryParse(url.Host, out _)) return false;
    return (hosts ?? "").Split(',').Any(x => string.Equals(x.Trim(), url.IdnHost, StringComparison.OrdinalIgnoreCase));
  }
  /// <summary>
  /// Falls back to clientLimits and also enforces the hard byte cap. The 24-byte minimum covers the
  /// PNG signature, IHDR length and type, and both dimension fields. Anything without the PNG
  /// signature is checked as JPEG.
  /// </summary>
  internal static bool ValidImage(byte[] bytes, ImageLimits limits = null)
  {
    limits ??= clientLimits;
    if (bytes == null || bytes.Length < 24 || bytes.Length > limits.maxBytes || bytes.Length > HardMaximumBytes) return false;
    if (bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71 && bytes[4] == 13 && bytes[5] == 10 && bytes[6] == 26 && bytes[7] == 10)
      return ValidPng(bytes, limits);
    return ValidJpeg(bytes, limits);
  }
  /// <summary>
  /// Each chunk is length, type, data and CRC, hence 12 bytes beyond its data. The first chunk must
  /// be a 13-byte IHDR with valid dimensions, and IHDR may not recur. Success needs an empty IEND
  /// that ends the buffer exactly, after at least one IDAT.
  /// </summary>
  static bool ValidPng(byte[] bytes, ImageLimits limits)
  {
    int offset = 8;
    bool data = false;
    while (offset + 12 <= bytes.Length)
    {
      uint raw = BigEndian(bytes, offset);
      // A length larger than the remaining bytes is rejected before the int cast, so later offset
      // sums stay in range.
      if (raw > bytes.Length - offset - 12) return false;
      int length = (int)raw;
      bool header = ChunkIs(bytes, offset, "IHDR");
      if (offset == 8)
      {
        if (!header || length != 13 || !ValidDimensions(BigEndian(bytes, offset + 8), BigEndian(bytes, offset + 12), limits)) return false;
      }
      else if (header) return false;
      uint expected = BigEndian(bytes, offset + 8 + length);
      // The CRC covers type plus data and sits right after the data.
      if (ChunkCrc(bytes, offset + 4, length + 4) != expected) return false;
      if (ChunkIs(bytes, offset, "IDAT")) data = true;
      if (ChunkIs(bytes, offset, "IEND")) return data && length == 0 && offset + 12 == bytes.Length;
      offset += length + 12;
    }
    return false;
  }
  /// <summary>
  /// Requires SOI at the start and EOI at the end, then walks marker segments. Extra 0xFF fill
  /// bytes are skipped; TEM and RST0–7 have no length field. A zero marker, a second SOI or an
  /// early EOI rejects.
  /// </summary>
  static bool ValidJpeg(byte[] bytes, ImageLimits limits)
  {
    if (bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[^2] != 0xFF || bytes[^1] != 0xD9) return false;
    int offset = 2;
    bool frame = false;
    while (offset + 2 <= bytes.Length)
    {
      if (bytes[offset++] != 0xFF) return false;
      while (offset < bytes.Length && bytes[offset] == 0xFF) offset++;
      if (offset == bytes.Length) return false;
      byte marker = bytes[offset++];
      if (marker is 0 or 0xD8 or 0xD9) return false;
      if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7) continue;
      if (offset + 2 > bytes.Length) return false;
      // The big-endian length includes its own two bytes, so offset + length lands on the next
      // marker.
      int length = (bytes[offset] << 8) | bytes[offset + 1];
      if (length < 2 || offset + length > bytes.Length) return false;
      // SOF0–SOF3: precision, height, width, component count, then three bytes per component; a
      // second frame header rejects.
      if (marker is >= 0xC0 and <= 0xC3)
      {
        if (frame || length < 8) return false;
        int components = bytes[offset + 7];
        if (components is < 1 or > 4 || length != 8 + components * 3) return false;
        int height = (bytes[offset + 3] << 8) | bytes[offset + 4], width = (bytes[offset + 5] << 8) | bytes[offset + 6];
        if (!ValidDimensions((uint)width, (uint)height, limits)) return false;
        frame = true;
      }
      // Stops at the first start-of-scan, which needs a prior frame and must leave entropy data
      // before the closing EOI; nothing later is inspected.
      if (marker == 0xDA) return frame && length >= 6 && offset + length < bytes.Length - 2;
      offset += length;
    }
    return false;
  }
  /// <summary>
  /// Both sides must be non-zero and within both the given and hard caps; the product is 64-bit, so
  /// 4096 × 4096 = 16 777 216 compares without overflow.
  /// </summary>
  static bool ValidDimensions(uint width, uint height, ImageLimits limits) => width > 0 && height > 0
    && width <= limits.maxDimension && height <= limits.maxDimension && width <= HardMaximumDimension && height <= HardMaximumDimension
    && (ulong)width * height <= MaximumPixels && limits.maxPixels > 0
    && (ulong)width * height <= (ulong)limits.maxPixels;
  static uint BigEndian(byte[] bytes, int offset) => ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
  static bool ChunkIs(byte[] bytes, int offset, string name) => bytes[offset + 4] == name[0] && bytes[offset + 5] == name[1] && bytes[offset + 6] == name[2] && bytes[offset + 7] == name[3];
  /// <summary>
  /// Table-driven CRC-32 as PNG defines it: reflected polynomial 0xEDB88320, all-ones initial value
  /// and final XOR.
  /// </summary>
  static uint ChunkCrc(byte[] bytes, int offset, int count)
  {
    uint crc = uint.MaxValue;
    for (int i = offset; i < offset + count; i++) crc = crcTable[(crc ^ bytes[i]) & 255] ^ (crc >> 8);
    return crc ^ uint.MaxValue;
  }
  static uint[] BuildCrcTable()
  {
    var result = new uint[256];
    for (uint i = 0; i < result.Length; i++)
    {
      uint value = i;
      for (int bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
      result[i] = value;
    }
    return result;
  }
  /// <summary>
  /// Lowercase hex SHA-256, 64 characters, the form ValidHash accepts and the store uses as a file
  /// name.
  /// </summary>
  internal static string ImageHash(byte[] bytes)
  {
    using var hash = SHA256.Create();
    return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
  }
}
internal sealed class WorldImageStore
{
  /// <summary>
  /// Largest piece Stage.Append accepts and the most ReadChunk returns.
  /// </summary>
  internal const int ChunkBytes = 48 * 1024;
  readonly string root;
  /// <summary>
  /// Creating .pending inside root keeps Commit's File.Move within root.
  /// </summary>
  internal WorldImageStore(string directory)
  {
    root = Path.GetFullPath(directory);
    Directory.CreateDirectory(root);
    Directory.CreateDirectory(Path.Combine(root, ".pending"));
  }
  /// <summary>
  /// Only 64 lowercase hex characters pass, so no separator or dot reaches ImagePath.
  /// </summary>
  internal static bool ValidHash(string hash) => hash?.Length == 64 && hash.All(character =>
    character is >= '0' and <= '9' or >= 'a' and <= 'f');
  string ImagePath(string hash)
  {
    if (!ValidHash(hash)) throw new InvalidDataException("This image reference is invalid.");
    return Path.Combine(root, hash + ".image");
  }
  internal long Length(string hash)
  {
    var file = new FileInfo(ImagePath(hash));
    // A missing or over-cap file reports 0 instead of throwing; an invalid hash still throws in
    // ImagePath.
    return file.Exists && file.Length <= WorldImageRules.HardMaximumBytes ? file.Length : 0;
  }
  internal byte[] ReadAll(string hash)
  {
    // Re-hashing means a file altered on disk is reported as damaged instead of returned.
    byte[] bytes = File.ReadAllBytes(ImagePath(hash));
    if (bytes.Length > WorldImageRules.HardMaximumBytes || WorldImageRules.ImageHash(bytes) != hash)
      throw new InvalidDataException("This saved image is damaged.");
    return bytes;
  }
  /// <summary>
  /// Returns up to ChunkBytes from offset and the total length through length, without re-hashing.
  /// Example: a 100 000-byte file read at 98 304 returns 1 696 bytes. Reads loop because Read may
  /// return fewer bytes than asked.
  /// </summary>
  internal byte[] ReadChunk(string hash, int offset, out int length)
  {
    using var file = new FileStream(ImagePath(hash), FileMode.Open, FileAccess.Read, FileShare.Read);
    length = checked((int)file.Length);
    if (length < 24 || length > WorldImageRules.HardMaximumBytes || offset < 0 || offset >= length) throw new InvalidDataException("This saved image is unavailable.");
    var buffer = new byte[Math.Min(ChunkBytes, length - offset)];
    file.Seek(offset, SeekOrigin.Begin);
    int filled = 0;
    while (filled < buffer.Length)
    {
      int read = file.Read(buffer, filled, buffer.Length - filled);
      if (read == 0) throw new EndOfStreamException("The saved image could not be read.");
      filled += read;
    }
    return buffer;
  }
  /// <summary>
  /// A random name per stage, and CreateNew in Stage, keep concurrent uploads from sharing a file.
  /// </summary>
  internal Stage Begin(int length) => new(Path.Combine(root, ".pending", Guid.NewGuid().ToString("N") + ".part"), length);
  /// <summary>
  /// Validates against default ImageLimits, the hard maxima rather than clientLimits, then writes
  /// through a Stage in ChunkBytes pieces. Disposing the stage deletes the pending file if Commit
  /// did not move it.
  /// </summary>
  internal string Save(byte[] bytes)
  {
    if (!WorldImageRules.ValidImage(bytes, new())) throw new InvalidDataException("The saved image is invalid.");
    string hash = WorldImageRules.ImageHash(bytes);
    using Stage stage = Begin(bytes.Length);
    for (int offset = 0; offset < bytes.Length; offset += ChunkBytes)
      stage.Append(bytes.Skip(offset).Take(Math.Min(ChunkBytes, bytes.Length - offset)).ToArray(), offset);
    Commit(stage, hash);
    return hash;
  }
  /// <summary>
  /// Closes the stage after the full-length check and returns its content without moving it.
  /// </summary>
  internal byte[] ReadComplete(Stage stage)
  {
    stage.Finish();
    return File.ReadAllBytes(stage.Path);
  }
  /// <summary>
  /// Names follow content hashes, so an existing target is kept and the staged copy is left for
  /// Dispose to delete; the existing file must still match the length and hash or an error is
  /// thrown with it untouched.
  /// </summary>
  internal void Commit(Stage stage, string hash)
  {
    stage.Finish();
    string target = ImagePath(hash);
    if (File.Exists(target))
    {
      byte[] existing = File.ReadAllBytes(target);
      if (existing.Length != stage.Length || WorldImageRules.ImageHash(existing) != hash)
        throw new InvalidDataException("A saved image file is damaged. Keep the old image and check the server files.");
      return;
    }
    File.Move(stage.Path, target);
  }
  /// <summary>
  /// Write-once staging file: each Append must start at Written and the total may not exceed the
  /// declared Length.
  /// </summary>
  internal sealed class Stage : IDisposable
  {
    internal readonly string Path;
    internal readonly int Length;
    FileStream stream;
    internal int Written { get; private set; }
    internal Stage(string path, int length)
    {
      if (length < 24 || length > WorldImageRules.HardMaximumBytes) throw new InvalidDataException("The image exceeds its file limit.");
      Path = path;
      Length = length;
      stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
    }
    internal void Append(byte[] bytes, int offset)
    {
      if (stream == null || bytes == null || bytes.Length == 0 || bytes.Length > ChunkBytes || offset != Written || Written + bytes.Length > Length)
        throw new InvalidDataException("The image transfer is incomplete. Try saving it again.");
      stream.Write(bytes, 0, bytes.Length);
      Written += bytes.Length;
    }
    /// <summary>
    /// Throws unless exactly Length bytes arrived, flushes to disk and closes; repeated calls do
    /// nothing more.
    /// </summary>
    internal void Finish()
    {
      if (Written != Length) throw new InvalidDataException("The image transfer is incomplete.");
      if (stream == null) return;
      stream.Flush(true);
      stream.Dispose();
      stream = null;
    }
    /// <summary>
    /// Deletes the staged file if it still exists, so an abandoned or duplicate upload leaves
    /// nothing in .pending.
    /// </summary>
    public void Dispose()
    {
      stream?.Dispose();
      stream = null;
      if (File.Exists(Path)) File.Delete(Path);
    }
  }
}
