// Stand-in for UnityEngine's textures, sprites and image conversion (the real engine can't be had here; pixels are kept in memory).
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color32[] m_pixels = new Color32[0];
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public uint updateCount { get; internal set; }
        internal void Allocate(int w, int h) { m_width = Math.Max(0, w); m_height = Math.Max(0, h); m_pixels = new Color32[m_width * m_height]; }
        internal override void AfterClone() => m_pixels = (Color32[])m_pixels.Clone();
    }

    public class Texture2D : Texture
    {
        static Texture2D s_white;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
            var c = new Color32(205, 205, 205, 255);
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!s_white) { s_white = new Texture2D(4, 4); Array.Fill(s_white.m_pixels, new Color32(255, 255, 255, 255)); }
                return s_white;
            }
        }

        public Color GetPixel(int x, int y)
        {
            if (m_pixels.Length == 0) return Color.clear;
            // Coordinates are always clamped here, whatever wrapMode is set. Unity clamps or
            // repeats according to wrapMode.
            x = Mathf.Clamp(x, 0, m_width - 1); y = Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = color;
        }
        public Color[] GetPixels()
        {
            var r = new Color[m_pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = m_pixels[i];
            return r;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i];
        }
        /// <summary>
        /// Uploads nothing here; each overload only bumps updateCount.
        /// </summary>
        public void Apply() => updateCount++;
        public void Apply(bool updateMipmaps) => updateCount++;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => updateCount++;
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= src.m_width || sy >= src.m_height) continue;
                    SetPixel(destX + x, destY + y, src.m_pixels[sy * src.m_width + sx]);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth;
        public RenderTextureFormat format;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Allocate(width, height); this.depth = depth; this.format = format; }
        /// <summary>
        /// Always allocates a new texture. Unity reuses textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        /// <summary>
        /// Destroys the texture rather than returning it to a pool as Unity does.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
        public bool Create() => true;
        public bool IsCreated() => !m_destroyed;
        /// <summary>
        /// Does nothing here, so IsCreated stays true until the texture is destroyed. Unity frees
        /// the texture so that IsCreated turns false.
        /// </summary>
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies nearest pixels with no shader or filtering, and leaves RenderTexture.active
        /// unchanged. Unity's Blit draws through a material and sets active to dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.m_height; y++)
                for (int x = 0; x < dest.m_width; x++)
                {
                    if (source.m_width == 0 || source.m_height == 0) return;
                    int sx = x * source.m_width / dest.m_width, sy = y * source.m_height / dest.m_height;
                    dest.m_pixels[y * dest.m_width + x] = source.m_pixels[sy * source.m_width + sx];
                }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Allocate(img.Width, img.Height);
            tex.updateCount++;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.m_pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = tex.m_pixels[y * w + x]; int d = ((h - 1 - y) * w + x) * 4;
                    raw[d] = c.r; raw[d + 1] = c.g; raw[d + 2] = c.b; raw[d + 3] = c.a;
                }
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(raw, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// pixelsPerUnit is ignored here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
