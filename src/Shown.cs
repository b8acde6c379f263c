using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>What the game shows right now - finding what is on screen instead of guessing which page it is. One walk over the open window answers every "what did FM write?".</summary>
internal static class Shown
{
    /// <summary>
    /// Keyed by the element's native pointer, so a bound path is looked up once per element; an
    /// element without a path is cached as empty and is skipped again on later walks.
    /// </summary>
    static readonly Dictionary<nint, string> PathCache = new();

    /// <summary>Every shown text (sitext) on the page, by its data path - the single pass everything else reads from. A page can have several readouts for one path, so each path keeps all its fields.</summary>
    public static Dictionary<string, List<VisualElement>> Texts(VisualElement root)
    {
        var map = new Dictionary<string, List<VisualElement>>();
        if (root is null) return map;
        // The path cache is emptied once it grows too large.
        if (PathCache.Count > 60000) PathCache.Clear();
        foreach (var e in root.Query(className: "sitext").Build().ToList())
        {
            if (!PathCache.TryGetValue(e.Pointer, out var path))
            {
                // Paths are stored in lower case, and Value lowers the path it is asked for, so
                // lookups ignore case.
                path = Bind.PathOf(e)?.ToLowerInvariant() ?? "";
                PathCache[e.Pointer] = path;
            }
            // An element with no bound path never enters the map.
            if (path.Length == 0) continue;
            // Most paths have a single readout, so each list starts with room for one.
            if (!map.TryGetValue(path, out var l)) map[path] = l = new List<VisualElement>(1);
            l.Add(e);
        }
        return map;
    }

    /// <summary>The value FM last wrote to this field - the visible one when a path has several; null when none is visible.</summary>
    public static string? Value(Dictionary<string, List<VisualElement>> map, string path)
    {
        if (!map.TryGetValue(path.ToLowerInvariant(), out var list)) return null;
        // The first visible field in query order wins. If every field is hidden, the result is
        // null, the same as for an unknown path.
        foreach (var e in list) if (Visible(e)) return Bind.Value(e);
        return null;
    }

    /// <summary>Whether this part of the window is on screen now: laid out with a size, and neither it nor any parent set to display none.</summary>
    public static bool Visible(VisualElement e)
    {
        // An element not yet laid out has zero size, so it counts as hidden even if its style says
        // otherwise.
        if (e.layout.width <= 0f || e.layout.height <= 0f) return false;
        for (var n = e; n != null; n = n.hierarchy.parent)
            if (n.resolvedStyle.display == DisplayStyle.None) return false;
        return true;
    }

    /// <summary>The picture a crest element carries - the logo box is an Image, or an Image somewhere below it. A depth-first hunt.</summary>
    public static Texture? Picture(VisualElement e, int depth = 0)
    {
        // The hunt stops below 30 levels and reports nothing found there.
        if (e is null || depth > 30) return null;
        var im = e.TryCast<Image>();
        // Only a raster counts here. An Image showing just a sprite or a vector is passed over,
        // and the search goes on into its children.
        if (im?.image != null) return im.image;
        for (int i = 0, n = e.hierarchy.childCount; i < n; i++)
        {
            var t = Picture(e.hierarchy[i], depth + 1);
            if (t != null) return t;
        }
        return null;
    }

    /// <summary>Any shape a crest can take - raster, sprite or vector - found depth-first.</summary>
    public static Pic? Pic(VisualElement e, int depth = 0)
    {
        if (e is null || depth > 30) return null;
        var im = e.TryCast<Image>();
        // An Image with nothing set does not end the hunt; its children are still searched.
        if (im != null && (im.image != null || im.sprite != null || im.vectorImage != null))
            return new Pic { Texture = im.image, Sprite = im.sprite, Vector = im.vectorImage, Uv = im.uv };
        for (int i = 0, n = e.hierarchy.childCount; i < n; i++)
        {
            var p = Pic(e.hierarchy[i], depth + 1);
            if (p != null) return p;
        }
        return null;
    }
}

/// <summary>A crest as FM gave it: raster, sprite or vector.</summary>
internal sealed class Pic
{
    public Texture? Texture;
    public Sprite? Sprite;
    public VectorImage? Vector;
    public Rect Uv = new(0, 0, 1, 1);
    public nint Source;
    public bool Alive => Texture != null || Sprite != null || Vector != null;

    /// <summary>Our own rasters - copies made by us - are keepers: made by us and buried by us.</summary>
    public bool Own;

    /// <summary>FM's own picture behind this crest - the sprite, the texture or the vector, whichever is set first.</summary>
    public nint SourceOf => Sprite != null ? Sprite.Pointer : Texture != null ? Texture.Pointer : Vector != null ? Vector.Pointer : nint.Zero;

    /// <summary>A copy of this crest that survives FM rebinding the window. Drawn once, into its own RenderTexture no bigger than the size asked for.</summary>
    public Pic Copy(int size = 64)
    {
        // Returning this means no copy was made, so a caller can tell by reference whether it got
        // a new copy.
        if (Own || !Alive) return this;                   // a keeper is already our own
        var src = Sprite != null ? Sprite.texture : Texture;
        if (src is null || src.width <= 0 || src.height <= 0) return this;
        try
        {
            // A sprite's rect is in atlas pixels and becomes 0..1 UVs. For example, x 64 in a
            // 256-wide atlas gives 0.25.
            var uv = Sprite != null ? new Rect(Sprite.textureRect.x / src.width, Sprite.textureRect.y / src.height,
                                               Sprite.textureRect.width / src.width, Sprite.textureRect.height / src.height) : Uv;
            float w = uv.width * src.width, h = uv.height * src.height;
            if (w <= 0 || h <= 0) return this;
            // For example, a 256×128 source at size 64 gives r = 0.25 and a 64×32 copy. A 32×16
            // source gives r = 1 and stays 32×16.
            float r = Math.Min(1f, size / (float)Math.Max(w, h));          // a copy never grows the picture it was taken from
            // Each side is kept at least one pixel, even for a very thin picture.
            int wp = Math.Max(1, (int)Math.Round(w * r)), hp = Math.Max(1, (int)Math.Round(h * r));
            // No depth buffer is needed for a flat copy. DontUnloadUnusedAsset keeps the copy
            // through unused-asset unloads, so it goes only when it is given up.
            var rt = new RenderTexture(wp, hp, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { name = "jm-copy", hideFlags = HideFlags.DontUnloadUnusedAsset };
            rt.filterMode = FilterMode.Bilinear;
            rt.Create();
            Blit(src, uv, rt);
            // Source records whose picture this was taken from, so a caller can see whether the
            // crest behind it changed.
            return new() { Texture = rt, Own = true, Source = SourceOf };
        }
        catch (Exception ex) { Plugin.Logger.LogWarning("Copying crest: " + ex.Message); return this; }
    }

    /// <summary>Redraws this crest into an existing copy. Only a raster source that is not our own is drawn, and only into a copy that is a RenderTexture.</summary>
    public void CopyInto(Pic? copy)
    {
        // Sprites are skipped because the redraw uses Uv, not the sprite's own rect.
        if (copy?.Texture is null || Own || Sprite != null || Texture is null) return;
        try
        {
            var rt = copy.Texture.TryCast<RenderTexture>();
            if (rt != null) Blit(Texture, Uv, rt);
        }
        catch (Exception) { }
    }

    static void Blit(Texture src, Rect uv, RenderTexture rt)
    {
        // Graphics.Blit changes the active render target. Putting the old one back keeps later
        // drawing aimed where it was.
        var old = RenderTexture.active;
        // The scale is the UV size and the offset the UV origin, so only the crest's part of the
        // source fills the copy.
        Graphics.Blit(src, rt, new Vector2(uv.width, uv.height), new Vector2(uv.x, uv.y));
        RenderTexture.active = old;
    }

    /// <summary>Draw this crest into FM's Image box whatever its shape - a raster, a sprite (with its own UVs), or a vector.</summary>
    public void ShowIn(Image i)
    {
        // Sprite wins over vector, and vector over raster, in the same order SourceOf uses.
        if (Sprite != null) i.sprite = Sprite;
        else if (Vector != null) i.vectorImage = Vector;
        else { i.image = Texture; i.uv = Uv; }
    }
}

/// <summary>Textures buried until they are safe to free: a texture is kept for a while after it is given up, so no draw can still be using it.</summary>
internal static class Graveyard
{
    const float Delay = 60f;                               // a draw is a fraction of a second, so a minute cannot be mid-draw
    static readonly List<(Texture t, float buried)> Dead = new();
    static readonly HashSet<nint> Buried = new();          // one grave per texture - a texture can only be buried once
    static float _next;
    static int _freed;
    static double _freedMb;
    static float _report;

    /// <summary>
    /// Only our own copies are buried; a picture the game owns never reaches the graveyard.
    /// </summary>
    public static void Bury(Pic? p) { if (p is { Own: true, Texture: { } t }) Bury(t); }

    public static void Bury(Texture? t)
    {
        if (t is null) return;
        try
        {
            if (!Buried.Add(t.Pointer)) return;            // already buried - one grave, one free
            // The time is unscaled, so a paused or slowed game does not stretch the delay.
            Dead.Add((t, Time.unscaledTime));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Every frame from the ticker, at work every 5 s: frees the textures buried at least
    /// <see cref="Delay"/> ago and logs the running total at most every 10 minutes.
    /// </summary>
    public static void Sweep()
    {
        var now = Time.unscaledTime;
        if (now < _next) return;
        _next = now + 5f;
        // Graves are in burial order, so the ripe ones are at the front.
        var n = 0;
        while (n < Dead.Count && now - Dead[n].buried >= Delay) n++;
        if (n == 0) return;
        for (var i = 0; i < n; i++)
        {
            var t = Dead[i].t;
            try
            {
                Buried.Remove(t.Pointer);
                _freedMb += t.width * (double)t.height * 4 / (1024 * 1024);   // RGBA32, mipmaps not counted
                t.TryCast<RenderTexture>()?.Release();
                UnityEngine.Object.Destroy(t);
                _freed++;
            }
            catch (Exception) { }
        }
        Dead.RemoveRange(0, n);
        if (now < _report) return;
        _report = now + 600f;
        Plugin.Logger.LogInfo($"Graveyard: {_freed} textures freed so far (about {_freedMb:0.0} MB), {Dead.Count} waiting.");
    }
}

/// <summary>Paper textures under our pages and header bars. The files are data - data/paper-light.jpg and data/paper-dark.jpg beside the dll; without them nothing is drawn over the plain colours. Loaded on demand, once.</summary>
internal static class SkinPaper
{
    static Texture2D? _dark;
    static bool _tried;
    /// <summary>The light paper our pages stand on; without the file a page shows FM's own surface.</summary>
    static Texture2D? _light;
    static bool _triedLight;

    public static Texture2D? Light()
    {
        // The flag is set before loading, so a missing or broken file is tried only once a
        // session; later calls return null without touching the disk.
        if (_triedLight) return _light;
        _triedLight = true;
        try
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "data", "paper-light.jpg");
            if (!System.IO.File.Exists(path)) { Plugin.Logger.LogInfo("Pages: data/paper-light.jpg missing - FM's paper of the skin."); return null; }
            // The 2×2 size is a placeholder that LoadImage replaces with the file's size. Passing
            // true drops the CPU-side copy after upload.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, System.IO.File.ReadAllBytes(path), true)) return null;
            t.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontSaveInEditor;
            // Clamp keeps the paper's edges from wrapping into each other.
            t.wrapMode = TextureWrapMode.Clamp;
            _light = t;
            Plugin.Logger.LogInfo($"Pages: light paper loaded ({t.width}×{t.height}).");
        }
        catch (Exception ex) { Plugin.Logger.LogInfo("Pages: light paper not readable - " + ex.Message); }
        return _light;
    }

    public static Texture2D? Dark()
    {
        if (_tried) return _dark;
        _tried = true;
        try
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "data", "paper-dark.jpg");
            if (!System.IO.File.Exists(path)) { Plugin.Logger.LogInfo("Header bars: data/paper-dark.jpg missing - plain charcoal."); return null; }
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, System.IO.File.ReadAllBytes(path), true)) return null;
            t.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontSaveInEditor;
            t.wrapMode = TextureWrapMode.Clamp;
            _dark = t;
            Plugin.Logger.LogInfo("Header bars: dark cardboard loaded.");
        }
        catch (Exception ex) { Plugin.Logger.LogInfo("Header bars: cardboard not readable - " + ex.Message); }
        return _dark;
    }
}

/// <summary>Which folder FM keeps its skins in - the root path, from a running Lattice subsystem's Skins. It is written to a note on disk for the installer to read.</summary>
internal static class SkinRoot
{
    static bool _done;
    static float _next;
    static int _tries;

    public static void Tick()
    {
        if (_done || Time.unscaledTime < _next) return;
        // It asks at most once every five seconds.
        _next = Time.unscaledTime + 5f;
        if (++_tries > 60) { _done = true; return; }       // five minutes of asking, then give up
        string? root = null;
        try
        {
            var subs = SI.Core.GameSubsystems.s_subsystems;
            for (int i = 0; subs != null && i < subs.Count && root == null; i++)
                if (subs[i]?.TryCast<FM.Lattice.LatticeSubsystem>() is { } lat)
                    root = lat.Skins?.m_skinsRoot;
        }
        catch (Exception ex) { _done = true; Plugin.Logger.LogInfo("FM's skins folder not readable: " + ex.Message); return; }
        if (string.IsNullOrEmpty(root)) return;            // the subsystems are not always up this early
        // The task is marked done before writing, so a failed write is not retried.
        _done = true;
        try
        {
            var dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia");
            var note = System.IO.Path.Combine(dir, "skins-root.txt");
            // The note is trimmed before comparing, so a trailing newline does not force a
            // rewrite.
            if (System.IO.File.Exists(note) && System.IO.File.ReadAllText(note).Trim() == root) return;  // the same folder again - no rewrite
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(note, root);
            Plugin.Logger.LogInfo($"FM's skins folder: {root} (noted for the installer).");
        }
        catch (Exception ex) { Plugin.Logger.LogInfo("FM's skins folder not noted: " + ex.Message); }
    }
}

/// <summary>The release as the website sees it, checked once a session: a JSON file names the version and its points; newer than ours - a notice on FM's start screen. Nothing installs itself; the player chooses. Offline, or the site down, a note in the log and nothing else.</summary>
internal static class SkinUpdate
{
    const string Version = "1.31.0";
    // version and points; test override (env var), like the licence server's
    static string Info => (System.Environment.GetEnvironmentVariable("SELRATEC_UPDATE_URL") is { Length: > 0 } u
        ? u.TrimEnd('/') : "https://skin-updates.example") + "/downloads/IxveViaSkin.json";
    const string Zip = "https://skin-updates.example/downloads/IxveViaSkin.zip?from=update";
    /// <summary>The product page, where the changes behind a version are described.</summary>
    public const string Page = "https://skin-updates.example/products/journeyman-skin";

    static bool _started, _later;
    /// <summary>
    /// These are written on the worker thread and read on the main thread.
    /// </summary>
    static volatile string? _latest;
    static volatile string[] _notes = System.Array.Empty<string>(), _notesEn = System.Array.Empty<string>();

    /// <summary>The newer version, or null - asked once while the start screen is built.</summary>
    public static string? Newer => _later || _latest == null || Compare(_latest, Version) <= 0 ? null : _latest;

    /// <summary>The points in the player's language - German, or English falling back to German when there are none.</summary>
    public static IReadOnlyList<string> Notes => !Loc.German ? (_notesEn.Length == 0 ? _notes : _notesEn) : _notes;

    /// <summary>Fire the check - once, from a plain thread; one request a session.</summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        // The request runs off the main thread. Every failure is caught inside, so the discarded
        // task never faults unseen.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // The ten-second limit ends the check promptly when offline.
                using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd($"IxveVia/{Version}");
                using var doc = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(Info));
                var root = doc.RootElement;
                var v = root.TryGetProperty("version", out var vp) ? vp.GetString() : null;
                _notes = Points(root, "notes");
                _notesEn = Points(root, "notesEn");
                // The version is written last, so a reader that sees it also sees the points.
                _latest = v;
                // A missing version compares as all zeros and is logged as up to date.
                Plugin.Logger.LogInfo(Compare(v ?? "", Version) > 0 ? $"Update: version {v} on skin-updates.example (installed {Version}) - notice on the start screen." : $"Update: up to date ({Version}, website {v}).");
            }
            catch (Exception ex) { Plugin.Logger.LogInfo($"Update: skin-updates.example not reachable ({ex.Message})."); }
        });
    }

    /// <summary>The changelog points in one language: up to four list lines, trimmed, with the **bold** markers removed.</summary>
    static string[] Points(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String
            ? (p.GetString() ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("- ") || l.StartsWith("* ")).Select(l => l[2..].Replace("**", "").Trim()).Where(l => l.Length > 0).Take(4).ToArray()
            : System.Array.Empty<string>();

    /// <summary>Versions compare part by part, dot-separated, ignoring anything after a dash - anything unreadable counts as zero.</summary>
    public static int Compare(string a, string b)
    {
        // For example, "1.31.0-beta" gives 1, 31, 0, and "1.x" gives 1, 0. Missing parts count as
        // zero, so "1.31" equals "1.31.0".
        static int[] Parts(string s) => (s ?? "").Split('-')[0].Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var x = Parts(a);
        var y = Parts(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var d = (i < x.Length ? x[i] : 0) - (i < y.Length ? y[i] : 0);
            if (d != 0) return Math.Sign(d);
        }
        return 0;
    }

    /// <summary>The notice box, or null - the points, the install line, and download, what's new and later buttons.</summary>
    public static VisualElement? Box()
    {
        var v = Newer;
        if (v == null) return null;
        var box = Mk.El("jm-upd");
        box.name = "jm-upd";
        var head = Mk.El("jm-upd__head");
        head.Add(Mk.Lbl(Loc.T("UPDATE VERFÜGBAR", "UPDATE AVAILABLE"), "jm-upd__tag"));
        head.Add(Mk.Lbl(v, "jm-upd__ver"));
        box.Add(head);
        box.Add(Mk.Lbl(Loc.T($"Du hast {Version}.", $"You have {Version}."), "jm-upd__have"));
        foreach (var pt in Notes)                      // the website's own words on what changed, in the player's language
        {
            var point = Mk.El("jm-upd__point");
            point.Add(Mk.Lbl("•", "jm-upd__dot"));
            // A long point is cut to 117 characters plus " …", so it never runs past 120.
            point.Add(Mk.Lbl(pt.Length > 120 ? pt[..117].TrimEnd() + " …" : pt, "jm-upd__text"));
            box.Add(point);
        }
        // The install instruction is the platform's own wording: on Windows the installer is a file with a name; on macOS it is copying two folders.
        box.Add(Mk.Lbl(Platform.Mac
            ? Loc.T("Installieren: FM schließen, dann Skin- und Plugin-Ordner aus der Zip wie beim ersten Mal kopieren.", "To install: close FM, then copy the skin and plugin folders from the zip like the first time.")
            : Loc.T("Installieren: FM schließen, dann „Installieren - Install.cmd“ aus der Zip starten.", "To install: close FM, then run “Installieren - Install.cmd” from the zip."), "jm-upd__how"));
        var buttons = Mk.El("jm-upd__buttons");
        buttons.Add(Mk.Button(Loc.T("Herunterladen", "Download"), true, () => Mk.Open(Zip)));
        buttons.Add(Mk.Button(Loc.T("Was ist neu", "What's new"), false, () => Mk.Open(Page)));
        // Later only hides the notice for this session; the next start screen build gets no box.
        buttons.Add(Mk.Button(Loc.T("Später", "Later"), false, () => { _later = true; Plugin.Logger.LogInfo("Update: notice hidden for this session."); }));
        box.Add(buttons);
        return box;
    }
}
