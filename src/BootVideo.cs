using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace IxveVia;

/// <summary>
/// Covers the start-up of the game with its own animation.
///
/// The title card is drawn on a root Canvas in sorting order 32000 over the game's own boot
/// scene, with every part keeping its aspect ratio on any screen format. It ends when the
/// option is off, the UI has taken over the screen, or the start-up takes too long.
/// </summary>
internal static class BootVideo
{
    private const string Scene = "BootToInit";
    private const string RootName = "jm-boot-intro";
    private static float _start = -1f;
    private static bool _over;
    private static bool _tried;
    // Keys fixed: "bg", "logo", "top", "main", "sub", "loading"
    private static readonly Dictionary<string, Texture2D> Tex = [];
    private static bool _told;
    private static bool _swept;
    private static string? _lastScene;
    private static GameObject? _root;
    private static RawImage? _black;
    private static RawImage? _bg, _logo, _top, _main, _sub, _line, _loading;
    private static readonly Color Gold = new(0.886f, 0.698f, 0.227f, 1f);

    public static void Tick()
    {
        if (_over) return;
        try
        {
            var sn = SceneManager.GetActiveScene().name;
            if (sn != _lastScene) { Plugin.Logger.LogInfo($"Boot video: scene '{sn}'."); _lastScene = sn; }
            // End: option off, the UI has taken over the screen, or the start-up has taken too long.
            if (!Plugin.StartBackground.Value || BootScreen.UiSeen || Time.realtimeSinceStartup > 240f) { End(); return; }
            if (_root == null)
            {
                // Wait for the boot scene itself, then draw over it.
                if (sn != Scene || !Load()) return;
                Build();
                _start = Time.unscaledTime;
                Plugin.Logger.LogInfo($"Boot video: own overlay running ({Screen.width}×{Screen.height}).");
            }
            Draw(Time.unscaledTime - _start);
        }
        catch (System.Exception e)
        {
            // Any failure ends the overlay for good instead of retrying every frame.
            Plugin.Logger.LogWarning("Boot video: " + e.Message);
            End();
        }
    }

    private static void End()
    {
        // Set first so Tick stops for good even if the teardown below throws.
        _over = true;
        Remove(_root, "Ende");
        _root = null;
        foreach (var t in Tex.Values) if (t != null) Object.Destroy(t);
        Tex.Clear();
        Plugin.Logger.LogInfo(_start >= 0f ? $"Boot video: own overlay finished after {Time.unscaledTime - _start:0.0} s." : "Boot video: not covered (scene 'BootToInit' not seen).");
    }

    /// <summary>
    /// Removes the overlay: switch off first (immediately no longer visible), then destroy.
    /// If destroying fails, it is tried once more immediately.
    /// </summary>
    private static void Remove(GameObject? go, string why)
    {
        if (go == null) return;
        // Destroy only takes effect at frame end, so deactivating first hides the overlay at once.
        try { go.SetActive(false); } catch (System.Exception) { }
        try { Object.Destroy(go); }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"Boot video: teardown ({why}) – Destroy failed: {e.Message}");
            try { Object.DestroyImmediate(go); } catch (System.Exception) { /* stay pending */ }
        }
    }

    /// <summary>
    /// Late check for a Canvas under our overlay name. If the overlay is still alive,
    /// remove it now.
    /// </summary>
    public static void Sweep()
    {
        // Runs only once, and only after End.
        if (!_over || _swept) return;
        _swept = true;
        try
        {
            var n = 0;
            // FindObjectsOfTypeAll also returns inactive and HideAndDontSave objects, which the
            // overlay root is.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Canvas>()))
            {
                var c = o.TryCast<Canvas>();
                if (c == null || c.gameObject.name != RootName) continue;
                n++;
                Plugin.Logger.LogWarning($"Boot video: overlay still alive in the game ({(c.gameObject.activeInHierarchy ? "on" : "off")}) – removed now.");
                Remove(c.gameObject, "Spiel");
            }
            Plugin.Logger.LogInfo(n == 0 ? "Boot video: checked in the game – no overlay left." : $"Boot video: {n} leftover(s) removed in the game.");
        }
        catch (System.Exception e) { Plugin.Logger.LogWarning("Boot video: check in the game – " + e.Message); }
    }

    // ---------------- Overlay on a Canvas, sorting order 32000 ----------------

    private static void Build()
    {
        // Kept across scene loads; only End or Sweep removes it.
        _root = new GameObject(RootName) { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(_root);
        var cv = _root.AddComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        cv.sortingOrder = 32000;
        // Creation order is sibling order and so draw order: black at the back, loading mark on
        // top.
        _black = Img("black", null);
        _black.color = Color.black;
        _bg = Img("bg", Tex["bg"]);
        _line = Img("line", null);   // gold line, plain colour
        _logo = Img("logo", Tex["logo"]);
        _top = Img("top", Tex["top"]);
        _main = Img("main", Tex["main"]);
        _sub = Img("sub", Tex["sub"]);
        _loading = Img("loading", Tex["loading"]);
    }

    private static RawImage Img(string name, Texture2D? tex)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root!.transform, false);
        var r = go.AddComponent<RawImage>();
        if (tex != null) r.texture = tex;
        r.raycastTarget = false;
        var rt = r.rectTransform;
        // With centred anchors and pivot, sizeDelta is the full size and anchoredPosition an
        // offset from the window centre, as Put expects.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        return r;
    }

    private static float Ease(float t, float from, float to)
    {
        // Clamped, so times before from give 0 and after to give 1; from and to must differ.
        // Ease(0.5, 0, 1) = 1 − 0.5³ = 0.875.
        var x = Mathf.Clamp01((t - from) / (to - from));
        // Ease-out: fast in, soft arrival.
        return 1f - (1f - x) * (1f - x) * (1f - x);
    }

    /// <summary>Size and position of a part – centre point measured from the top-left edge, in screen pixels.</summary>
    private static void Put(RawImage img, float cx, float cy, float w, float h, float alpha, Color? tint = null)
    {
        var sw = Screen.width; var sh = Screen.height;
        var rt = img.rectTransform;
        rt.sizeDelta = new Vector2(w, h);
        // (cx, cy) from the top edge – converted to an offset from the centre of the window.
        rt.anchoredPosition = new Vector2(cx - sw / 2f, sh / 2f - cy);
        var c = tint ?? Color.white; c.a = alpha;
        img.color = c;
    }

    /// <summary>
    /// One frame of the animation – all sizes/positions relative to a 2160-pixel-high
    /// reference window.
    /// </summary>
    private static void Draw(float t)
    {
        var sw = Screen.width; var sh = Screen.height;
        // Example: a 1080-pixel-high window gives s = 0.5.
        var s = sh / 2160f;

        Put(_black!, sw / 2f, sh / 2f, sw + 4f, sh + 4f, 1f, Color.black);

        // Background: cover scaling for the window, slow zoom 1.06→1.0, fading in first.
        var bg = Tex["bg"];
        var bgZoom = 1.06f - 0.06f * Ease(t, 0f, 6f);
        // The larger ratio fills the window and crops the overflow; a 1920×1080 picture on
        // 2560×1080 gets 1.333 × zoom.
        var cover = Mathf.Max((float)sw / bg.width, (float)sh / bg.height) * bgZoom;
        Put(_bg!, sw / 2f, sh / 2f, bg.width * cover, bg.height * cover, Ease(t, 0f, 1.4f));

        // === Title unit ===
        var logo = Tex["logo"]; var top = Tex["top"]; var main = Tex["main"]; var sub = Tex["sub"];
        var lineW = main.width * 0.55f * s;
        var lineH = Mathf.Max(2f, 6f * s);

        // Gaps in reference pixels before each part (logo, top line, title, gold line, subtitle);
        // the parts are laid in one stack.
        float[] gaps = [0f, 70f, 40f, 44f, 44f];
        // Order must match gaps and the y indices: logo, top, main, gold line, subtitle.
        float[] heights = [logo.height * s, top.height * s, main.height * s, lineH, sub.height * s];
        var stackH = 0f;
        for (var i = 0; i < 5; i++) stackH += gaps[i] * s + heights[i];
        // yy starts at the top edge of the stack; each y[i] is a part's top edge, its centre y[i]
        // + heights[i]/2.
        var yy = (sh - stackH) / 2f;   // vertically centred
        var cx = sw / 2f;
        var y = new float[5];
        for (var i = 0; i < 5; i++)
        {
            yy += gaps[i] * s;
            y[i] = yy;
            yy += heights[i];
        }

        // Logo: fade in 0.6–1.5 s, scaling 0.85→1.0 – does not move.
        var prog = Ease(t, 0.6f, 1.5f);
        var sc = 0.85f + 0.15f * prog;
        Put(_logo!, cx, y[0] + heights[0] / 2f, logo.width * s * sc, logo.height * s * sc, prog);
        // Top line: rises 30 reference px while fading in, 1.2–2.0 s.
        var tp = Ease(t, 1.2f, 2.0f);
        // cy grows downward, so the extra offset starts the part 30 reference px lower and shrinks
        // to 0.
        Put(_top!, cx, y[1] + heights[1] / 2f + (1f - tp) * 30f * s, top.width * s, top.height * s, tp);
        // Main title: same rise, 1.45–2.3 s.
        var up = Ease(t, 1.45f, 2.3f);
        Put(_main!, cx, y[2] + heights[2] / 2f + (1f - up) * 30f * s, main.width * s, main.height * s, up);
        // Subtitle: same rise, 2.1–2.9 s.
        var cp = Ease(t, 2.1f, 2.9f);
        Put(_sub!, cx, y[4] + heights[4] / 2f + (1f - cp) * 30f * s, sub.width * s, sub.height * s, cp);
        // Gold line grows outward from the centre, 1.8–2.8 s.
        var g = lineW * Ease(t, 1.8f, 2.8f);
        // Shown fully opaque only once wider than half a pixel.
        Put(_line!, cx, y[3] + lineH / 2f, g, lineH, g > 0.5f ? 1f : 0f, Gold);

        // === Loading symbol (fades in from 2.6 s; after 3 s it pulses) ===
        var ls = Tex["loading"];
        // At t = 3 both branches give 1 (Ease is 1, cos 0 is 1), so the pulse starts without a
        // jump; it then swings between 0.6 and 1.0 about every 2.4 s.
        var la = t < 3f ? Ease(t, 2.6f, 3.0f) : 0.6f + 0.4f * (0.5f + 0.5f * Mathf.Cos((t - 3f) * 2.6f));
        var lw = ls.width * s; var lh = ls.height * s;
        Put(_loading!, sw - 220f * s - lw / 2f, sh - 200f * s - lh / 2f, lw, lh, la);
    }

    private static bool Load()
    {
        // Loading is tried once; later calls succeed only if all six textures arrived, so one
        // missing file keeps the overlay off for good.
        if (_tried) return Tex.Count == 6;
        _tried = true;
        var dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".";
        var part = Path.Combine(dir, "data", "boot");   // next to the plugin dll
        (string Key, string File)[] want = [("bg", "bg.jpg"), ("logo", "logo.png"), ("top", "top.png"),
            ("main", "main.png"), ("sub", "sub.png"), ("loading", Plugin.German ? "loading-de.png" : "loading-en.png")];
        foreach (var (key, file) in want)
        {
            var path = Path.Combine(part, file);
            if (!File.Exists(path)) { Plugin.Logger.LogInfo($"Boot video: data/boot/{file} missing – FM's video stays."); return false; }
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path), true)) { Plugin.Logger.LogInfo($"Boot video: {file} not readable."); return false; }
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Tex[key] = t;
        }
        if (!_told) { _told = true; Plugin.Logger.LogInfo("Boot video: parts loaded."); }
        return true;
    }
}
