// Stand-in for UnityEngine's textures (Texture, Texture2D, RenderTexture, Sprite), their enums, ImageConversion and
// Graphics.Blit. Every texture holds real RGBA pixels, rows bottom-up as in Unity; PNG/JPG decoding is StbImageSharp's.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        internal Color32[] Px;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Alloc(int w, int h) { width = w; height = h; Px = new Color32[w * h]; }
        internal void Fill(Color c) { Px ??= new Color32[width * height]; Array.Fill(Px, (Color32)c); }

        internal Color32 At(int x, int y)
        {
            if (Px == null) return default;
            x = Wrap(x, width); y = Wrap(y, height);
            return Px[y * width + x];
        }

        /// <summary>
        /// Only Repeat wraps around. Clamp, Mirror and MirrorOnce all clamp to the edge here, while
        /// Unity mirrors the texture for Mirror and MirrorOnce.
        /// </summary>
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);

        // u, v in 0..1 from the bottom left, filtered by filterMode.
        internal Color Sample(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            if (filterMode == FilterMode.Point) return At((int)MathF.Round(x), (int)MathF.Round(y));
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            var bottom = Color.Lerp(At(x0, y0), At(x0 + 1, y0), fx);
            var top = Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain flag is ignored and no mipmaps are made, whereas Unity allocates a full
        /// chain of mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Alloc(width, height); }

        public TextureFormat format { get; internal set; }
        public bool isReadable { get; private set; } = true;

        void Readable() { if (!isReadable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }

        public Color GetPixel(int x, int y) { Readable(); return At(x, y); }
        public Color32[] GetPixels32() { Readable(); return (Color32[])Px.Clone(); }

        public void SetPixels32(Il2CppStructArray<Color32> pixels)
        {
            Readable();
            Color32[] colors = pixels;
            if (colors.Length != Px.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, Px, colors.Length);
        }

        /// <summary>
        /// Only the readable flag changes here, and pixel writes show in sampling at once, whereas
        /// Unity needs Apply to upload them to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        // Raw bytes in the texture's format, rows bottom-up.
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            if (data.Length < Px.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0, o = 0; i < Px.Length; i++, o += bpp)
                Px[i] = bpp switch
                {
                    1 => new Color32(255, 255, 255, data[o]),
                    3 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    _ => format == TextureFormat.ARGB32 ? new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]) : new Color32(data[o], data[o + 1], data[o + 2], data[o + 3])
                };
        }

        // Copies from the active RenderTexture (the blank screen when none is active); source is in its pixels, bottom-up.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    // Destination pixels out of range are skipped silently, and source pixels
                    // outside the render texture wrap or clamp, where Unity logs a read out of
                    // bounds as an error.
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    Px[dy * width + dx] = from == null ? new Color32(0, 0, 0, 255) : from.At(sx, sy);
                }
        }

        internal void Load(int w, int h, Color32[] px, TextureFormat f) { width = w; height = h; Px = px; format = f; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { this.width = width; this.height = height; }

        public static RenderTexture active { get; set; }
        public bool Create() { Px ??= new Color32[width * height]; return true; }
        public bool IsCreated() => Px != null;
        public void Release() => Px = null;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // Sprites here are never packed into an atlas, so the rect on the texture is the sprite's rect.
        public Rect textureRect => rect;
        /// <summary>
        /// The pivot is dropped here, while Unity's Sprite keeps it and reports it through its
        /// pivot property.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        // PNG or JPG into the texture, which takes the image's size; rows flipped to Unity's bottom-up order.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable = false)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory((byte[])data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img?.Data == null) return false;
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int o = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            tex.Load(img.Width, img.Height, px, img.SourceComp == ColorComponents.RedGreenBlue ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }

    public static class Graphics
    {
        // Draws all of dest from source at uv * scale + offset; dest becomes the active render target, as in Unity.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            dest.Create();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Px[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y);
            RenderTexture.active = dest;
        }
    }
}
