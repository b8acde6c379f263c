using BepInEx.Logging;
using FM.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

// <summary>
// Presses a club crest into a card: the crest's shape becomes a faint tinted body with a
// shadow on one side and a light rim on the other, baked once per club and card shade
// (sand or slate) into a texture and shown as a static image.
// </summary>
internal static class CrestEmboss
{
    public const int Size = 176;                                                // the badge on a pass card
    private const int N = 256;                                                  // the baked badge
    /// <summary>
    /// Rounded to a 3-pixel offset for shadow and rim.
    /// </summary>
    private const float Relief = 2.56f;

    // -------------------------------------------------------------- keys

    private static string KeyOf(string club, int id, bool sand) => $"{club}|{id}|{(sand ? "sand" : "slate")}";

    /// <summary>
    /// Keys evicted from Baked report false and are baked again on the next Fill.
    /// </summary>
    public static bool Ready(string club, int id, bool sand) => Baked.ContainsKey(KeyOf(club, id, sand));

    // <summary>
    // Fills the holder with a pressed crest: the baked badge when the picture is in hand,
    // otherwise FM's crest kept hidden until its picture lands and the badge can be baked,
    // or a faint plain crest. id is FM's picture id for the club, zero when there is none.
    // </summary>
    // <param name="id">The source's own key.</param>
    public static void Fill(VisualElement holder, string club, int id, bool sand)
    {
        if (holder == null) return;
        holder.Clear();
        // A refill drops any pending wait for this holder, so an older crest arriving later cannot
        // replace the new content. Holders are compared by native pointer.
        Waiting.RemoveAll(w => w.Holder.Pointer == holder.Pointer);
        var key = KeyOf(club, id, sand);
        // A key that failed once is never baked again this session.
        if (!Baked.TryGetValue(key, out var tex) && !Failed.Contains(key) && !string.IsNullOrEmpty(club) && PageMemory.CrestOf(club) is { } pic)
            tex = Bake(pic, key, sand);                                         // an ex-club whose picture is still in hand from an earlier page
        if (tex != null) { Show(holder, tex); return; }

        // A failed key or an id of zero goes straight to the faint plain crest.
        var fm = !Failed.Contains(key) && id > 0 ? FmImages.Club(id, "jm-card__club") : null;
        if (fm != null)
        {
            fm.style.width = fm.style.height = Size;
            // The crest stays in the tree at opacity 0 so its picture can load, and Tick watches
            // it.
            fm.style.opacity = 0;                                               // nothing visible until the badge baked
            holder.Add(fm);
            Waiting.Add(new Wait { Holder = holder, Fm = fm, Key = key, Sand = sand, Since = Time.unscaledTime });
            return;
        }
        Faint(holder, CardStyles.CrestImage(club, id, false), sand);
    }

    // <summary>Watches for the crest's picture to arrive, so the badge appears at once.</summary>
    public static void Tick()
    {
        if (Waiting.Count == 0) return;
        var now = Time.unscaledTime;
        // Walks backwards so RemoveAt does not skip an entry.
        for (int i = Waiting.Count - 1; i >= 0; i--)
        {
            var w = Waiting[i];
            // Dropped when the holder left its panel or a later Fill cleared the crest away.
            if (w.Holder.panel == null || w.Fm.parent == null) { Waiting.RemoveAt(i); continue; }

            var pic = Shown.Pic(w.Fm, 0);
            if (pic == null || !pic.Alive)
            {
                // Same opacities as Faint.
                if (now - w.Since > 10) { Waiting.RemoveAt(i); w.Fm.style.opacity = w.Sand ? .14f : .12f; }  // no picture coming: the faint crest
                continue;
            }
            Waiting.RemoveAt(i);                                                // the moment the crest is here

            // Another holder may have baked the same key meanwhile.
            var tex = Baked.TryGetValue(w.Key, out var made) ? made : Bake(pic, w.Key, w.Sand);
            if (tex != null)
            {
                // Removes the hidden crest before the badge goes in.
                w.Holder.Clear();
                Show(w.Holder, tex);
            }
            else w.Fm.style.opacity = w.Sand ? .14f : .12f;                    // baking failed: a faint crest, as before
        }
    }

    private static void Show(VisualElement holder, Texture2D tex)
    {
        var img = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit, image = tex };
        img.style.width = img.style.height = Size;
        holder.Add(img);
    }

    // <summary>The plain crest on its own, faint: the first paint, and a picture with no source to bake from.</summary>
    private static void Faint(VisualElement holder, VisualElement? img, bool sand)
    {
        if (img == null) return;
        img.style.width = img.style.height = Size;
        img.style.opacity = sand ? .14f : .12f;
        holder.Add(img);
    }

    private static Texture2D? Bake(Pic pic, string key, bool sand)
    {
        // A picture of our own is read where it sits; one FM owns is copied at the badge's
        // size first, since a foreign one cannot be touched.
        if (pic == null || !pic.Alive || pic.Vector != null) { Failed.Add(key); return null; }
        var src = pic.Own ? pic : pic.Copy(N);
        if (src == null || !src.Own) { Failed.Add(key); return null; }          // nothing of our own to read, and a foreign one cannot be touched

        // The copy's render target is dropped once it has been read.
        var copied = !pic.Own && src != pic;
        var rt = src.Texture?.TryCast<RenderTexture>();
        if (rt == null) { Failed.Add(key); return null; }
        // ReadPixels reads from the active render target. The previous one is restored on both
        // paths.
        var prev = RenderTexture.active;
        Color32[] data; int w, h;
        try
        {
            RenderTexture.active = rt;
            // Read at the target's own size. Press scales it to N afterwards.
            var big = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            big.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            data = big.GetPixels32(); w = big.width; h = big.height;
            UnityEngine.Object.Destroy(big);
            RenderTexture.active = prev;
            if (copied) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            var texture = Press(data, w, h, sand);
            texture.name = "jm-crest-pressed";
            Baked[key] = texture;
            Order.Add(key);
            // Oldest bakes go first, and their textures are destroyed.
            while (Order.Count > 40)                                             // a session's clubs are a handful; bound it anyway
            {
                var old = Order[0]; Order.RemoveAt(0);
                if (Baked.TryGetValue(old, out var t) && t != null) UnityEngine.Object.Destroy(t);
                Baked.Remove(old);
            }
            // Only the first 12 bakes are logged.
            if (_logged++ < 12) Plugin.Logger.LogInfo($"Club crest pressed into the card: {key} ({w}×{h} → {N}).");
            return texture;
        }
        catch (Exception ex)
        {
            RenderTexture.active = prev;
            Failed.Add(key);
            Plugin.Logger.LogWarning($"Pressing the club crest {key}: {ex.Message}");
            return null;
        }
    }

    private static Texture2D Press(Color32[] src, int sw, int sh, bool sand)
    {
        // Fit the crest into the square, centred.
        float scale = MathF.Min((float)N / sw, (float)N / sh);
        // Example: a 128×64 crest gets scale min(2, 4) = 2 and becomes 256×128, with oy = 64:
        // centred, with 64 empty rows above and below.
        float ox = (N - sw * scale) / 2f, oy = (N - sh * scale) / 2f;
        var cov = new float[N * N];
        var lum = new float[N * N];
        for (int y = 0; y < N; y++)
        {
            // The ±0.5 maps pixel centres to pixel centres, so sampling lines up with the source
            // grid.
            float v = (y + .5f - oy) / scale - .5f;
            for (int x = 0; x < N; x++)
            {
                float u = (x + .5f - ox) / scale - .5f;
                var s = Sample(src, sw, sh, u, v);
                cov[y * N + x] = s.a;
                // Samples are premultiplied, so luminance is divided by coverage. Near-empty
                // pixels get 0 rather than a division by almost nothing.
                lum[y * N + x] = s.a > 1e-3f ? (.2126f * s.r + .7152f * s.g + .0722f * s.b) / s.a : 0f;
            }
        }
        var fill = sand ? SandFill : SlateFill;
        var low = sand ? SandLow : SlateLow;
        var high = sand ? SandHigh : SlateHigh;
        int off = Mathf.RoundToInt(Relief);

        var px = new Color32[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float c = cov[y * N + x];
                // outside the crest, next to its edge: shadow on one side, light rim on the other
                float sh_ = At(cov, x - off, y - off) * (1 - c);                 // crest up and left of here: shadow
                float dp = At(cov, x + off, y + off) * (1 - c);                  // crest down and right of here: light rim
                var col = new Color(0, 0, 0, 0);
                // Layers in order: body, highlight, shadow, rim. Each later one sits over the
                // earlier.
                col = Over(col, fill, fill.a * c);
                // Spreads luminance: 0.5 stays 0.5, 0.222 or less gives 0, 0.778 or more gives 1.
                float hi = Mathf.Clamp01(1.8f * lum[y * N + x] - .4f);
                col = Over(col, new Color(hi, hi, hi), .16f * c);
                col = Over(col, low, low.a * sh_);
                col = Over(col, high, high.a * dp);
                int i = (N - 1 - y) * N + x;                                     // texture rows run bottom-up
                // The +0.5 rounds to the nearest byte.
                px[i] = new Color32((byte)(Mathf.Clamp01(col.r) * 255 + .5f), (byte)(Mathf.Clamp01(col.g) * 255 + .5f),
                                    (byte)(Mathf.Clamp01(col.b) * 255 + .5f), (byte)(Mathf.Clamp01(col.a) * 255 + .5f));
            }

        var t = new Texture2D(N, N, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.wrapMode = TextureWrapMode.Clamp;
        t.SetPixels32(px);
        // No mipmaps. The CPU copy is dropped, so the texture cannot be read back later.
        t.Apply(false, true);
        return t;
    }

    // coverage outside the square is transparent, never clamped
    private static float At(float[] a, int x, int y) => x < 0 || y < 0 || x >= N || y >= N ? 0f : a[y * N + x];

    /// <summary>
    /// Lays c at opacity t over a non-premultiplied colour. Example: over transparent with t =
    /// 0.16, the result is c at alpha 0.16.
    /// </summary>
    private static Color Over(Color under, Color c, float t)
    {
        if (t <= 0) return under;
        float a = t + under.a * (1 - t);
        if (a <= 0) return new Color(0, 0, 0, 0);
        return new Color((c.r * t + under.r * under.a * (1 - t)) / a, (c.g * t + under.g * under.a * (1 - t)) / a,
                         (c.b * t + under.b * under.a * (1 - t)) / a, a);
    }

    // bilinear and premultiplied; outside the picture is transparent
    private static Color Sample(Color32[] src, int w, int h, float x, float y)
    {
        Color At(int px, int py)
        {
            if (px < 0 || py < 0 || px >= w || py >= h) return new Color(0, 0, 0, 0);
            var c = src[(h - 1 - py) * w + px];                                  // data rows run bottom-up
            float a = c.a / 255f;
            // Premultiplied, so blending with the transparent outside fades alpha without
            // darkening the edge colour.
            return new Color(c.r / 255f * a, c.g / 255f * a, c.b / 255f * a, a);
        }
        // FloorToInt rather than truncation, so slightly negative coordinates at the edges sample
        // the transparent outside.
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        var top = Color.Lerp(At(x0, y0), At(x0 + 1, y0), fx);
        var bot = Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), fx);
        return Color.Lerp(top, bot, fy);
    }

    // -------------------------------------------------------------- fields

    private static readonly Dictionary<string, Texture2D?> Baked = new();
    private static readonly List<string> Order = new();
    private static readonly HashSet<string> Failed = new();
    private static readonly List<Wait> Waiting = new();                          // plain crests waiting for their picture
    private sealed class Wait
    {
        public VisualElement Holder = null!, Fm = null!;
        public string Key = "";
        public bool Sand;
        public float Since;
    }

    // Slate cards: a faint dark body, a deep dark shadow and a light rim.
    private static readonly Color SlateFill = new(0, 0, 0, .16f);
    private static readonly Color SlateLow = new(0, 0, 0, .85f), SlateHigh = new(1, 1, 1, .42f);

    // Sand cards: a warm brown body and shadow, a near-white rim.
    private static readonly Color SandFill = new(.3137255f, .21568628f, .09803922f, .10f);
    private static readonly Color SandLow = new(.19607843f, .1254902f, .05490196f, .60f);
    private static readonly Color SandHigh = new(1, 1, 1, .95f);

    private static int _logged;
}
