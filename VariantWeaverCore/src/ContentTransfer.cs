using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace VariantWeaver.Core
{
    /// <summary>
    /// Network form of a message. "z" + base64 of the GZip-compressed UTF-8 text, or "p" + the text itself when
    /// compressing would not make it shorter.
    /// </summary>
    public static class ContentTransfer
    {
        /// <summary>
        /// Size in UTF-8 bytes, which is what storage limits measure (multi-byte text counts for more).
        /// </summary>
        public static int ByteCount(string text) => text == null ? 0 : Encoding.UTF8.GetByteCount(text);

        public static string Encode(string text, int maxBytes)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text ?? "");
            if (raw.Length > maxBytes) throw new InvalidDataException("WeaverEditor message is too large to transfer.");
            using var output = new MemoryStream();
            using (var zip = new GZipStream(output, CompressionLevel.Fastest, true)) zip.Write(raw, 0, raw.Length);
            string packed = "z" + Convert.ToBase64String(output.GetBuffer(), 0, (int)output.Length);
            return packed.Length < (text ?? "").Length + 1 ? packed : "p" + (text ?? "");
        }

        /// <summary>
        /// Reading stops once the unpacked text passes maxBytes, so a small payload cannot expand without bound.
        /// </summary>
        public static string Decode(string payload, int maxBytes)
        {
            if (string.IsNullOrEmpty(payload) || payload.Length - 1L > 2L * maxBytes) throw new InvalidDataException("WeaverEditor transfer exceeds its size limit.");
            if (payload[0] == 'p')
            {
                string text = payload.Substring(1);
                if (ByteCount(text) > maxBytes) throw new InvalidDataException("WeaverEditor message exceeds its size limit.");
                return text;
            }
            byte[] packed = Convert.FromBase64String(payload.Substring(1));
            using var zip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress);
            using var output = new MemoryStream();
            byte[] buffer = new byte[81920];
            int read;
            while ((read = zip.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (output.Length + read > maxBytes) throw new InvalidDataException("Expanded WeaverEditor message exceeds its size limit.");
                output.Write(buffer, 0, read);
            }
            return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
        }
    }
}
