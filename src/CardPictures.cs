/*
 * Makes card-face textures and raw pixel arrays from the JPEG paintings in the plugin's
 * cards/pictures folder, with an optional shape PNG taken from the cards folder. Decoded files
 * stay in Files for the whole session. Finished textures stay in Faces, and Order holds their keys
 * from oldest to newest. Face is the cached entry point and calls Build on a miss. Painted runs
 * the same cover mapping and recolouring but adds no shade, metal or shape alpha. Both use Sample,
 * which reads picture rows from the top down, while the Color32 arrays are stored bottom-up.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace IxveVia;

// Builds the full card faces from painted pictures. Each face is drawn at the size of
// its shape, with the portrait covering it. It is tinted, veiled by a shade ramp and,
// for two-channel pictures, blended with the metal colour.
internal static class CardPictures
{
    /// <summary>
    /// Most composed textures kept at once; each one past this count evicts the oldest.
    /// </summary>
    private const int MaxFaces = 24;

    /// <summary>
    /// Paintings folder beside the plugin assembly; "." stands in when the location has no
    /// directory part.
    /// </summary>
    private static string Dir => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".",
        "cards",
        "pictures"
    );

    // decoded pattern images never destroyed: decoded once, at first need, for the session
    private static readonly Dictionary<string, Pic> Files = new System.Collections.Generic.Dictionary<string, CardPictures.Pic>();

    // the composed face per background, tint, metal, sand and shade, oldest first
    private static readonly Dictionary<string, Texture2D> Faces = new System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D>();
    /// <summary>
    /// Keys in insertion order; a cache hit does not move its key, so eviction is first-in
    /// first-out.
    /// </summary>
    private static readonly List<string> Order = new System.Collections.Generic.List<string>();

    // the painted pixels at the given size, without shape, shade or metal -
    // or null where no picture is to be had
    public static Color[] Painted(CardStyles.Def bg, Color? tint, bool sand, int w, int h)
    {
        if (bg == null || !bg.Image)
        {
            return null;
        }
        Pic src = Load(bg.Id + ".jpg"), grayP = Load(bg.Id + ".gray.jpg");
        if (src == null || grayP == null)
        {
            return null;
        }
        Pic stone = bg.Stone == "light" ? Load(bg.Id + ".stone.jpg") : null;
        // Cover scale: with a 1000x500 source and a 400x400 target, cover = max(0.4, 0.8) = 0.8,
        // so the source scales to 800x400 and offX = 200 crops it evenly at the sides.
        float cover = Math.Max(w / (float)src.W, h / (float)src.H);
        float offX = (src.W * cover - w) / 2f, offY = (src.H * cover - h) / 2f;
        bool original = tint == null;
        Color dark = tint ?? Color.black;
        // Stone mode applies only when a tint is given; a null tint returns the painting's own
        // colours.
        bool portraitStone = bg.Stone == "light" && !original;
        var outPx = new Color[w * h];
        for (int yi = 0; yi < h; yi++)
        {
            // Rows run top-down here and are not flipped, unlike Build, which writes rows
            // bottom-up for the texture.
            float y = yi + 0.5f + offY;
            float gy = y / cover - 0.5f;
            for (int xi = 0; xi < w; xi++)
            {
                float x = xi + 0.5f + offX;
                float gx = x / cover - 0.5f;
                Color val;
                if (original)
                {
                    val = Sample(src, gx, gy);
                }
                else
                {
                    float L = Sample(grayP, gx, gy).r;
                    // Plain recolour keeps the tint's hue at the gray's lightness; on sand, stone
                    // mode multiplies the tint by the gray; otherwise it screens the tint with the
                    // stone gray, falling back to the gray picture when there is no stone file.
                    val = !portraitStone
                        ? SetLum(dark, L)
                        : sand
                            ? new Color(dark.r * L, dark.g * L, dark.b * L)
                            : Screen(dark, Sample(stone ?? grayP, gx, gy).r);
                }

                outPx[yi * w + xi] = val;
            }
        }
        return outPx;
    }

    public static Texture2D Face(CardStyles.Def bg, Color? tint, Color? metal, bool sand, bool shade = true)
    {
        if (bg == null || !bg.Image)
        {
            return null;
        }

        // The metal part enters the key only for two-channel backgrounds, because Build ignores
        // metal otherwise, so the same face is not cached twice.
        var key = bg.Id + "|"
            + (tint is Color t ? ColorUtility.ToHtmlStringRGB(t) : "orig") + "|"
            + (bg.Channels == "two" && metal is Color mm ? ColorUtility.ToHtmlStringRGB(mm) : "orig") + "|"
            + sand + "|" + shade;
        // Unity reports a destroyed texture as null, so a stale entry is rebuilt.
        if (Faces.TryGetValue(key, out var hit) && hit != null)
        {
            return hit;
        }

        Texture2D face = null;
        try
        {
            face = Build(bg, tint, bg.Channels == "two" ? metal : null, sand, shade);
        }
        catch (Exception e)
        {
            // A failed build is logged and returns null; nothing is cached, so the next call tries
            // again.
            Plugin.Logger.LogWarning($"Picture pattern {bg.Id}: {e.Message}");
        }
        if (face == null)
        {
            return null;
        }

        Faces[key] = face;
        Order.Add(key);
        while (Order.Count > MaxFaces)
        {
            var id = Order[0];
            Order.RemoveAt(0);
            if (Faces.TryGetValue(id, out var f) && f != null)
            {
                // Evicted textures are destroyed because they are HideAndDontSave and would
                // otherwise outlive the cache.
                UnityEngine.Object.Destroy(f);
            }
            Faces.Remove(id);
        }
        return face;
    }

    /// <summary>
    /// A missing or undecodable file is cached as null, so it is not looked for again this session.
    /// </summary>
    private static Pic Load(string name)
    {
        if (Files.TryGetValue(name, out var hit))
        {
            return hit;
        }

        var path = System.IO.Path.IsPathRooted(name) ? name : System.IO.Path.Combine(Dir, name);
        Pic loaded = null;
        if (System.IO.File.Exists(path))
        {
            // The 2x2 size is a placeholder, since LoadImage resizes the texture to the decoded
            // image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            if (ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path), false))
            {
                loaded = new Pic { W = tex.width, H = tex.height, Px = tex.GetPixels32() };
            }
            // Only the pixel copy is kept; the temporary texture is destroyed whether or not
            // decoding worked.
            UnityEngine.Object.Destroy(tex);
        }
        Files[name] = loaded;
        return loaded;
    }

    private static Pic Shape(string id, bool sand)
    {
        // the shapes sit in the cards folder, the paintings in pictures/
        var root = System.IO.Path.GetDirectoryName(Dir) ?? ".";
        // The path is rooted, so Load uses it as given, and the full path becomes the cache key.
        return Load(System.IO.Path.Combine(root, $"bg-{id}-{(sand ? "sand" : "slate")}.png"));
    }

    private static Texture2D Build(CardStyles.Def bg, Color? tint, Color? metal, bool sand, bool shade)
    {
        var src = Load(bg.Id + ".jpg");
        var grayP = Load(bg.Id + ".gray.jpg");
        if (src == null || grayP == null)
        {
            return null;
        }
        var metalP = bg.Channels == "two" ? Load(bg.Id + ".metal.jpg") : null;
        var stone = bg.Stone == "light" ? Load(bg.Id + ".stone.jpg") : null;
        var shape = Shape(bg.Id, sand);

        // The shape picture sets the output size; without one, the face matches the painting.
        var w = shape?.W ?? src.W;
        var h = shape?.H ?? src.H;
        // COVERAGE, not fit - the portrait fills the rectangle
        float cover = Math.Max(w / (float)src.W, h / (float)src.H);
        float offX = (src.W * cover - w) / 2f, offY = (src.H * cover - h) / 2f;
        bool original = tint == null;
        var dark = tint ?? Color.black;
        // the color the shade veils towards: the background's own floor for the original,
        // else the tint lightened on sand or darkened on slate
        var floor = original ? bg.Floor : sand ? Mix(dark, Color.white, 0.45f) : Mix(dark, Color.black, 0.3f);
        bool darken = bg.Stone == "light" && !original;
        var mcol = metal ?? Color.black;
        var pix = new Color32[w * h];
        for (int yi = 0; yi < h; yi++)
        {
            // Texture row yi is bottom-up, so py turns it into a top-down row for Sample and the
            // shade ramp.
            int py = h - 1 - yi;
            float pos = (py + 0.5f + offY) / cover - 0.5f;
            // t = 0 is the top edge: a 0.25 veil that fades out by 0.2, then clear until 0.44,
            // then darkening towards the bottom.
            float vert = shade ? ShadeAlpha((py + 0.5f) / h) : 0f;
            for (int xi = 0; xi < w; xi++)
            {
                float pos2 = (xi + 0.5f + offX) / cover - 0.5f;
                var L = Sample(grayP, pos2, pos).r;
                var val = original ? Sample(src, pos2, pos)
                    : darken && sand ? new Color(dark.r * L, dark.g * L, dark.b * L)
                    : darken ? Screen(dark, Sample(stone ?? grayP, pos2, pos).r)
                    : SetLum(dark, L);
                val = Over(val, floor, vert);
                if (metalP != null)
                {
                    // The metal mask may differ in size from the painting, so coordinates are
                    // scaled by the size ratio.
                    var zm = Sample(metalP, pos2 * metalP.W / src.W, pos * metalP.H / src.H).r;
                    // Near-zero mask values are skipped to avoid the extra sampling and blending.
                    if (zm > 0.002f)
                    {
                        // Without a metal colour, masked areas show the original painting; with
                        // one, the metal colour takes the gray's lightness and is then given more
                        // contrast and saturation.
                        var scarf = metal == null ? Sample(src, pos2, pos) : SetLum(mcol, L);
                        scarf = Over(scarf, floor, vert);
                        if (metal != null)
                        {
                            scarf = Saturate(Contrast(scarf, 1.12f), 1.15f);
                        }
                        val = Color.Lerp(val, scarf, zm);
                    }
                }
                var i = yi * w + xi;
                // Shape pixels use the same bottom-up index because the face has the shape's exact
                // size; without a shape, the face is opaque.
                var a = shape != null ? shape.Px[i].a : (byte)255;
                pix[i] = new Color32(
                    (byte)(Mathf.Clamp01(val.r) * 255f + 0.5f),
                    (byte)(Mathf.Clamp01(val.g) * 255f + 0.5f),
                    (byte)(Mathf.Clamp01(val.b) * 255f + 0.5f),
                    a
                );
            }
        }
        var face = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, name = "jm-pic-" + bg.Id };
        face.wrapMode = TextureWrapMode.Clamp;
        face.SetPixels32(pix);
        // No mipmaps, and the CPU copy is released once uploaded.
        face.Apply(false, true);
        return face;
    }

    // bilinear sample at a fractional pixel, clamped to the picture's edge
    private static Color Sample(Pic p, float x, float y)
    {
        // Clamping keeps edge samples inside the picture; x = 2.25 mixes columns 2 and 3 with
        // weight 0.25 on column 3.
        x = Mathf.Clamp(x, 0f, p.W - 1f);
        y = Mathf.Clamp(y, 0f, p.H - 1f);
        int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, p.W - 1), y1 = Math.Min(y0 + 1, p.H - 1);
        float fx = x - x0, fy = y - y0;
        Color P(int xx, int yy)
        {
            // Px is stored bottom-up, so row yy counted from the top is flipped here.
            var c = p.Px[(p.H - 1 - yy) * p.W + xx];
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f);
        }
        return Color.Lerp(Color.Lerp(P(x0, y0), P(x1, y0), fx), Color.Lerp(P(x0, y1), P(x1, y1), fx), fy);
    }

    private static float ShadeAlpha(float t)
    {
        if (t <= 0.2f)
        {
            // Example: t = 0.1 gives 0.125; between 0.44 and 0.6, t = 0.52 gives 0.36.
            return Mathf.Lerp(0.25f, 0f, t / 0.2f);
        }
        if (t <= 0.44f)
        {
            return 0f;
        }
        if (t <= 0.6f)
        {
            return Mathf.Lerp(0f, 0.72f, (t - 0.44f) / 0.16f);
        }
        return t <= 0.76f ? Mathf.Lerp(0.72f, 0.92f, (t - 0.6f) / 0.16f) : 0.92f;
    }

    // source-over of a veil at a stroke alpha
    private static Color Over(Color under, Color top, float alpha)
        => new Color(under.r + (top.r - under.r) * alpha, under.g + (top.g - under.g) * alpha, under.b + (top.b - under.b) * alpha);

    /// <summary>
    /// shareA weights a, so the sand floor is 45% tint and 55% white.
    /// </summary>
    private static Color Mix(Color a, Color b, float shareA)
        => new Color(a.r * shareA + b.r * (1f - shareA), a.g * shareA + b.g * (1f - shareA), a.b * shareA + b.b * (1f - shareA));

    private static Color SetLum(Color c, float l)
    {
        // Shifts all channels by the luminance gap, then pulls any out-of-range channel towards
        // the luminance so n is kept. Example: (0.5, 0, 0) at L = 0.6 becomes (0.95, 0.45, 0.45)
        // with no clipping.
        var d = l - Lum(c);
        var o = new Color(c.r + d, c.g + d, c.b + d);
        float n = Lum(o), lo = Math.Min(o.r, Math.Min(o.g, o.b)), hi = Math.Max(o.r, Math.Max(o.g, o.b));
        if (lo < 0f && n - lo > 1e-6f) o = new Color(n + (o.r - n) * n / (n - lo), n + (o.g - n) * n / (n - lo), n + (o.b - n) * n / (n - lo));
        if (hi > 1f && hi - n > 1e-6f) o = new Color(n + (o.r - n) * (1f - n) / (hi - n), n + (o.g - n) * (1f - n) / (hi - n), n + (o.b - n) * (1f - n) / (hi - n));
        return o;
    }

    // screen of a flat color with a gray
    private static Color Screen(Color c, float s)
        => new Color(1f - (1f - c.r) * (1f - s), 1f - (1f - c.g) * (1f - s), 1f - (1f - c.b) * (1f - s));

    /// <summary>
    /// Luminance weights 0.3, 0.59 and 0.11; SetLum depends on these matching its clipping.
    /// </summary>
    private static float Lum(Color c) => 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;

    /// <summary>
    /// Stretches channels away from 0.5; k = 1.12 maps 0.7 to 0.724.
    /// </summary>
    private static Color Contrast(Color c, float k)
        => new Color(Mathf.Clamp01((c.r - 0.5f) * k + 0.5f), Mathf.Clamp01((c.g - 0.5f) * k + 0.5f), Mathf.Clamp01((c.b - 0.5f) * k + 0.5f));

    private static Color Saturate(Color c, float s)
    {
        // Saturation matrix that keeps luminance; s = 1 gives back the same colour and larger s
        // pushes channels apart.
        const float lr = 0.213f, lg = 0.715f, lb = 0.072f;
        return new Color(
            Mathf.Clamp01((lr + (1f - lr) * s) * c.r + (lg - lg * s) * c.g + (lb - lb * s) * c.b),
            Mathf.Clamp01((lr - lr * s) * c.r + (lg + (1f - lg) * s) * c.g + (lb - lb * s) * c.b),
            Mathf.Clamp01((lr - lr * s) * c.r + (lg - lg * s) * c.g + (lb + (1f - lb) * s) * c.b)
        );
    }

    private sealed class Pic
    {
        public int W, H;
        public Color32[] Px; // bottom-up from Unity
    }
}
