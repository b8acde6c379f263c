using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using SI.Bindable;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Mutes the club-coloured gradients the client draws to dark, neutral tones and keeps the
/// text and icons on them readable. It also tracks whether a match screen is open, marks the
/// match overview when it shows no 3D picture, and logs the match layers and cameras.
/// </summary>
internal static class ClubColours
{
    static bool _paperLogged;
    static int _matchLogs;
    static string _dumpFor;
    static float _dumpAt;
    static bool Restored;
    static bool _tacticsLogged;
    static bool _bandLogged;
    static bool _paperBarLogged;

    static readonly string[] Names = ["Nation", "Club", "PlayerGradient", "PlayerNationGradient",
        "CompGradient", "ClubGradient", "NationGradient", "ContinentGradient", "NationalTeamGradient",
        "PlayerReportHeaderGradient", "ClubReportHeaderGradient", "NonPlayerReportHeaderGradient"];
    // The match screens' own backgrounds stay untouched: they show the match as it is played.
    static readonly HashSet<string> MatchScreens = new(){"OverviewPrototype", "TeamLineupPanel",
        "TeamTalkPanel", "CutsceneCrossFade", "TeamNewsPanel", "MatchLoadingScreen",
        "MatchSubsPanel", "HalfTimePanel", "FullTimePanel"};
    public static bool ClearProfileHeader { get; set; }
    // A rendered image under the element counts as a live picture.
    static bool Live(VisualElement e)
    {
        if (e == null) return false;
        var im = e.TryCast<Image>();
        if (im?.image != null && im.image.TryCast<RenderTexture>() != null) return true;
        return e.resolvedStyle.backgroundImage.renderTexture != null;
    }
    public static bool InMatch { get; private set; }
    public static bool InOverview { get; private set; }

    // The slow pass, also with the plugin switched off. A match gets FM's backgrounds back and
    // keeps them until it is over; outside a match the named bars and headers go anthracite with
    // the club colour as a line at the bottom, and every other large club gradient is muted.
    public static void Tick()
    {
        bool was = InMatch;
        MatchPanels();
        if (InMatch) { GiveBack(); return; }
        if (was) { TakeBackPaper(); Restored = false; }
        var seen = new HashSet<nint>();
        foreach (var root in Panels.Roots()) { Bars(root, seen); Damp(root, seen); }
    }

    // The gradients named in Names. The client's pair and the accent taken from it are recorded
    // before the anthracite goes on; one already in our colours is left alone.
    static void Bars(VisualElement root, HashSet<nint> seen)
    {
        var list = root.Query(null, "sigradient").Build().ToList();
        for (int i = 0; i < list.Count; i++)
        {
            var g = list[i].TryCast<SIGradient>();
            if (g == null || Array.IndexOf(Names, g.name) < 0 || !seen.Add(g.Pointer)) continue;
            Color s = g.m_startColour, e = g.m_endColour;
            bool head = g.name.EndsWith("ReportHeaderGradient", StringComparison.Ordinal);
            Color toS = head ? HeaderStart : BarStart, toE = head ? HeaderEnd : BarEnd;
            if ((s.a < 0.02f && e.a < 0.02f) || (Same(s, toS) && Same(e, toE))) continue;
            Pairs[g.Pointer] = (Opaque(s), Opaque(e));
            var accent = Accent[g.Pointer] = AccentFrom(s, e);
            g.ApplyColours(toS, toE);
            g.style.borderBottomWidth = 3;
            g.style.borderBottomColor = accent;
            Handled.Add(g.Pointer);
            Contrast(BarOf(g), 0, false);
            if (DampLogged.Add(g.name))
                Plugin.Logger.LogInfo($"Club colour: SIGradient #{g.name} (in #{ParentName(g)}) #{ColorUtility.ToHtmlStringRGBA(s)}/#{ColorUtility.ToHtmlStringRGBA(e)} → anthracite, line #{ColorUtility.ToHtmlStringRGB(accent)}.");
        }
    }

    static void MatchPanels()
    {
        var live = new List<VisualElement>();
        string screen = null;
        bool full = false;
        foreach (var p in Panels.Shown())
        {
            // Hidden panels and panels under 2 units wide do not count.
            if (p.resolvedStyle.display == DisplayStyle.None || p.worldBound.width < 2) continue;
            // The first match screen in Panels.Shown() order names the scene.
            if (MatchScreens.Contains(p.name) && screen == null) screen = p.name;
            live.Add(p);
        }
        // The full-screen simulation is a child of another panel, so it is looked up in the roots.
        foreach (var root in Panels.Roots())
        {
            var fm = root.Q("FullscreenMatchSimulation");
            if (fm is null || fm.layout.width <= 2 || fm.resolvedStyle.display == DisplayStyle.None) continue;
            full = true;
            // A named match screen takes precedence in the log; the full-screen view only sets the
            // name when no screen is shown.
            screen ??= "FullscreenMatchSimulation";
        }
        bool was = InMatch;
        InMatch = screen is not null;
        if (InMatch && !was) Plugin.Logger.LogInfo($"Match scene ({screen}{(full ? ", full-screen match" : "")}): skin leaves FM's backgrounds alone.");
        if (!InMatch && was) Plugin.Logger.LogInfo("Match scene over: skin colours again.");
        MatchCheck.Tick(screen);
        // The overview counts as pictureless only outside full-screen view and while MatchCheck
        // reports no camera.
        bool picture = screen == "OverviewPrototype" && !full && !MatchCheck.CameraOn;
        bool changed = picture != InOverview;
        if (changed)
        {
            InOverview = picture;
            Plugin.Logger.LogInfo(picture ? "Match overview without 3D picture: skin colours it (paper, boxes, bars)."
                                          : "Match overview left or 3D picture on: skin leaves FM's backgrounds alone.");
        }
        // While in a match this runs every tick. OverviewClass only toggles elements whose class
        // differs, so repeats are cheap. On leaving, the change removes the class once.
        if (InMatch || changed)
        {
            OverviewClass(picture);
        }
        // each match scene's interface is saved once, a few seconds after it first shows
        if (InMatch && Dumped.Add(screen)) { _dumpFor = screen; _dumpAt = UnityEngine.Time.unscaledTime + 3f; }
        if (_dumpFor != null && UnityEngine.Time.unscaledTime >= _dumpAt)
        {
            Plugin.Logger.LogInfo($"Match scene {_dumpFor}: saving the interface (self-check for a black picture).");
            _dumpFor = null;
            // A failed dump is logged and does not stop the match tracking.
            try { TreeDump.Write(); } catch (Exception e) { Plugin.Logger.LogWarning($"Dump: {e.Message}"); }
        }
        // At most 6 distinct layer logs are written, since _matchLogs only ever grows.
        if (!InMatch || _matchLogs >= 6) return;
        var sb = new System.Text.StringBuilder(screen);
        foreach (var p in live)
        {
            var bg = p.resolvedStyle;
            string img = bg.backgroundImage.renderTexture != null ? " 3D"
                : bg.backgroundImage.texture != null || bg.backgroundImage.sprite != null ? " image" : "";
            sb.Append($" | {p.name} {(int)p.worldBound.width}x{(int)p.worldBound.height} #{ColorUtility.ToHtmlStringRGBA(bg.backgroundColor)}{img}");
        }
        foreach (var root in Panels.Roots())
        {
            // images narrower than 200 units are buttons or swatches
            foreach (var im in root.Query(null, "unity-image").Build().ToList())
            {
                if (im.layout.width < 200) continue;
                string t = Tree.TypeName(im);
                if (t.Contains("RenderTexture") || Live(im))
                {
                    var pic = im.TryCast<Image>();
                    string tex = pic?.image == null ? "no image" : $"{pic.image.GetIl2CppType().Name} {pic.image.width}x{pic.image.height}";
                    bool hidden = false;
                    // Any ancestor that is hidden, not displayed, or nearly transparent makes the
                    // image invisible.
                    for (var p = im; p != null; p = p.hierarchy.parent)
                        if (p.resolvedStyle.display == DisplayStyle.None || p.resolvedStyle.visibility == UnityEngine.UIElements.Visibility.Hidden || p.resolvedStyle.opacity < 0.01f) { hidden = true; break; }
                    var tint = pic != null ? pic.tintColor : Color.white;
                    sb.Append($" [{t} #{im.name} in #{im.hierarchy.parent?.hierarchy.parent?.name} {(int)im.worldBound.width}x{(int)im.worldBound.height} {tex}, tint #{ColorUtility.ToHtmlStringRGBA(tint)}, {(hidden ? "invisible" : "visible")}]");
                }
            }
        }
        string msg = sb.ToString();
        // A message identical to the last one is neither logged nor counted.
        if (msg == _matchSig) return;
        _matchSig = msg;
        _matchLogs++;
        Plugin.Logger.LogInfo($"Match running – FM's layers: {msg}");
        LogCameras();
    }

    // Logs every camera, which camera feeds each large 3D picture, and the loaded scenes.
    internal static void LogCameras()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            // FindObjectsOfTypeAll also returns inactive cameras, so the log includes ones that
            // are off.
            var all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Camera>());
            sb.Append($"{all.Length} cameras");
            var cams = new List<Camera>();
            foreach (var o in all)
            {
                var cam = o.TryCast<Camera>();
                if (cam == null) continue;
                cams.Add(cam);
                var rt = cam.targetTexture;
                string target = rt == null ? "screen" : $"{rt.name} {rt.width}x{rt.height}{(rt.IsCreated() ? "" : " NOT CREATED")}";
                sb.Append($" | {cam.name} {(cam.isActiveAndEnabled ? "on" : "off")} depth {cam.depth} → {target}, mask {cam.cullingMask}, {cam.clearFlags} #{ColorUtility.ToHtmlStringRGBA(cam.backgroundColor)}");
            }
            foreach (var root in Panels.Roots())
                foreach (var im in root.Query(null, "unity-image").Build().ToList())
                {
                    if (im.layout.width < 200 || !Tree.TypeName(im).Contains("RenderTexture")) continue;
                    var rt = im.TryCast<Image>()?.image?.TryCast<RenderTexture>();
                    if (rt == null) continue;
                    string fed = "no camera";
                    foreach (var cam in cams)
                        if (cam.targetTexture != null && cam.targetTexture.Pointer == rt.Pointer)
                            { fed = $"{cam.name}{(cam.isActiveAndEnabled ? " (on)" : " (OFF)")}"; break; }
                    sb.Append($" || 3D picture '{rt.name}' {rt.width}x{rt.height} {(rt.IsCreated() ? "created" : "NOT CREATED")}, drawn by: {fed}");
                }
            sb.Append(" || Scenes:");
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var s = SceneManager.GetSceneAt(i);
                sb.Append($" {s.name}{(s.isLoaded ? "" : " (loading)")}");
            }
            Plugin.Logger.LogInfo($"Match running – cameras: {sb}");
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Match running – cameras: {e.Message}"); }
    }

    static void OverviewClass(bool on)
    {
        foreach (var root in Panels.Roots())
            foreach (var n in new[] { "OverviewPrototype", "OverviewHeader" })
            { var e = root.Q(n); if (e is not null && e.ClassListContains("jm-ov") != on) e.EnableInClassList("jm-ov", on); }
    }

    static void GiveBack()
    {
        // Runs once a match; Tick clears Restored when the match is over.
        if (Restored) return;
        Restored = true;
        int back = 0;
        foreach (var root in Panels.Roots())
        {
            var plate = root.Q("GameWorldBackground");
            if (plate is not null)
            {
                var glyph = plate.Q("background_image");
                if (glyph is not null) { glyph.style.opacity = 1; back++; }
                // StyleKeyword.None forces no image even where a stylesheet sets one.
                // StyleKeyword.Null would hand the image back to the stylesheet.
                plate.style.backgroundImage = new StyleBackground(StyleKeyword.None);
                plate.style.backgroundColor = Color.clear;
                back++;
            }
            foreach (var f in root.Query("Card-frame", (string)null).Build().ToList())
                if (Papered.Remove(f.Pointer))
                {
                    f.style.unityBackgroundImageTintColor = StyleKeyword.Null;
                    f.style.backgroundImage = StyleKeyword.Null;
                    if (f.TryCast<Image>() is Image im) im.tintColor = Color.white;
                    back++;
                }
        }
        Plugin.Logger.LogInfo($"Match scene: {back} background parts given back to FM.");
    }

    static void TakeBackPaper()
    {
        foreach (var root in Panels.Roots())
        {
            var plate = root.Q("GameWorldBackground");
            // Null drops the inline values GiveBack set, so the plate falls back to its
            // stylesheet.
            if (plate is not null) { plate.style.backgroundImage = StyleKeyword.Null; plate.style.backgroundColor = StyleKeyword.Null; }
        }
    }

    static readonly HashSet<string> LiveLogged = new();

    static void LogLive(string what)
    {
        // Each description is logged once.
        if (LiveLogged.Add(what)) Plugin.Logger.LogInfo($"3D picture: {what} shows FM's 3D picture – stays visible.");
    }

    // The two colours the client built for the profile header's gradient, as recorded when
    // it was muted. A pair that barely differs gets a darker second colour.
    public static (Color A, Color B)? ProfilePair(VisualElement root)
    {
        var bg = root == null ? null : root.Q("PlayerReportHeaderGradient");
        if (bg != null && Pairs.TryGetValue(bg.Pointer, out var ab))
        {
            var (a, b) = ab;
            // The pair barely differs when the channel differences sum to under 0.12. Example:
            // both ends at 0.5 grey give b = 0.5 × 0.55 = 0.275.
            if (Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.12f)
                b = Color.Lerp(a, Color.black, 0.45f);
            return (a, b);
        }
        return null;
    }

    static Color Opaque(Color c) => new(c.r, c.g, c.b, 1);

    // The colours of the first visible SIGradient under the root: the recorded original pair
    // if it was muted, its current colours otherwise, made opaque.
    public static (Color A, Color B)? GradientUnder(VisualElement root)
    {
        var list = root == null ? null : root.Query(null, "sigradient").Build().ToList();
        for (int i = 0; list != null && i < list.Count; i++)
        {
            var g = list[i].TryCast<SIGradient>();
            if (g == null) continue;
            Color s, e;
            if (Pairs.TryGetValue(g.Pointer, out var saved))
            { s = saved.A; e = saved.B; }
            else
            { s = g.m_startColour; e = g.m_endColour; }
            // A gradient with both ends transparent is skipped, and the next one is tried.
            if (s.a <= 0 && e.a <= 0) continue;
            s = Opaque(s); e = Opaque(e);
            if (Mathf.Abs(s.r - e.r) + Mathf.Abs(s.g - e.g) + Mathf.Abs(s.b - e.b) < 0.12f)
                e = Color.Lerp(s, Color.black, 0.45f);
            return (s, e);
        }
        return null;
    }
    public static Color? ProfileAccent(VisualElement root)
    {
        var bg = root == null ? null : root.Q("PlayerReportHeaderGradient");
        return bg != null && Accent.TryGetValue(bg.Pointer, out var a) ? a : null;
    }

    // Mutes every large SIGradient under the root once; a gradient still showing the colours
    // it was muted to only gets its bar's contrast refreshed, at most every 3 seconds.
    static void Damp(VisualElement root, HashSet<nint> seen)
    {
        // Clearing keeps the map bounded. A gradient seen again afterwards is not muted twice:
        // GradTone returns an already muted colour unchanged, so it takes the Same branch below
        // and only gets re-recorded.
        if (Damped.Count > 600) Damped.Clear();
        var list = root.Query(null, "sigradient").Build().ToList();
        for (int i = 0; i < list.Count; i++)
        {
            var g = list[i].TryCast<SIGradient>();
            // A gradient reached from more than one root is handled once per pass; the caller owns
            // the set.
            if (g == null || !seen.Add(g.Pointer)) continue;
            var r = g.layout;
            // Layout is NaN before the first layout pass. The area rule drops thin strips: 500x24
            // = 12000 passes, but 300x30 = 9000 does not.
            if (float.IsNaN(r.width) || r.width < 120 || r.height < 24 || r.width * r.height < 12000
                || g.resolvedStyle.display == DisplayStyle.None) continue;
            // The skin's own elements and anything under them keep the colours the skin gave them.
            if ((g.name ?? "").StartsWith("jm-") || InLetter(g)) continue;
            Color s = g.m_startColour, e = g.m_endColour;
            if (s.a < 0.02f && e.a < 0.02f) continue;
            // Still holding the colours it was muted to. If the client rewrites them, for example
            // for another club, they differ here and the gradient is muted again.
            if (Damped.TryGetValue(g.Pointer, out var done) && Same(s, done.S) && Same(e, done.E))
            {
                // Only bars up to 220 high are re-checked, and at most every 3 seconds per
                // gradient.
                if (r.height <= 220 && (!Contrasted.TryGetValue(g.Pointer, out float at) || UnityEngine.Time.unscaledTime - at > 3f))
                {
                    Contrasted[g.Pointer] = UnityEngine.Time.unscaledTime;
                    Contrast(BarOf(g), 0, false);
                }
                continue;
            }
            var toS = GradTone(s);
            var toE = GradTone(e);
            // GradTone leaves a transparent end untouched. Without taking the other end's tone,
            // the fade would run through the club colour.
            if (toS.a < 0.02f && toE.a >= 0.02f) toS = new Color(toE.r, toE.g, toE.b, toS.a);
            if (toE.a < 0.02f && toS.a >= 0.02f) toE = new Color(toS.r, toS.g, toS.b, toE.a);
            // Already dark and neutral, so it is recorded without changing it. Pairs is not
            // overwritten, so a recorded original survives a clear of Damped.
            if (Same(s, toS) && Same(e, toE))
            {
                Damped[g.Pointer] = (s, e);
                continue;
            }
            // The pair is recorded before ApplyColours, so it holds the client's colours and not
            // the muted ones.
            Pairs[g.Pointer] = (Opaque(s), Opaque(e));
            g.ApplyColours(toS, toE);
            // The colours are read back from the gradient, so the check above compares them with
            // what it really holds.
            Damped[g.Pointer] = (g.m_startColour, g.m_endColour);
            Contrasted[g.Pointer] = UnityEngine.Time.unscaledTime;
            Contrast(BarOf(g), 0, false);
            string key = g.name + "|" + Classes(g) + "|" + ParentName(g);
            // At most 80 distinct name/class/parent keys are logged.
            if (DampLogged.Count < 80 && DampLogged.Add(key))
                Plugin.Logger.LogInfo($"Club gradient muted – SIGradient #{g.name} .{Classes(g)} (in #{ParentName(g)}) {(int)r.width}x{(int)r.height} #{ColorUtility.ToHtmlStringRGBA(s)}/#{ColorUtility.ToHtmlStringRGBA(e)} → #{ColorUtility.ToHtmlStringRGBA(toS)}/#{ColorUtility.ToHtmlStringRGBA(toE)}.");
        }
    }

    static readonly Dictionary<nint, (Color S, Color E)> Damped = new();
    internal static HashSet<nint> Handled { get; private set; } = [];
    /// <summary>
    /// Each call starts with a fresh set, so deduplication covers only this panel.
    /// </summary>
    internal static void DampIn(VisualElement panel) => Damp(panel, new HashSet<nint>());
    // The dark tone a gradient colour is muted to. Near-black goes to neutral anthracite,
    // muted colours go dark and neutral, vivid ones keep their hue with less saturation.
    // Colours that are already dark and muted are left alone.
    internal static Color GradTone(Color c)
    {
        // A fully transparent colour is returned unchanged; its tone is filled in by the caller.
        if (c.a < 0.02f) return c;
        Color.RGBToHSV(c, out _, out float s, out float v);
        Color o;
        // Examples: pure red (1,0,0) has s=1 and v=1, so it becomes HSV(hue 0, s 0.38, v 0.28). A
        // grey with v=0.5 and s=0.1 becomes HSV(0.08, 0.10, 0.20).
        if (v < 0.13f)                                      // already near-black: neutral anthracite
            o = Anthracite;
        else if (s < 0.22f)                                 // muted: neutral dark
        {
            if (v <= 0.29f) return c;   // already dark enough
            o = Color.HSVToRGB(0.08f, 0.10f, 0.14f + 0.12f * v);
        }
        else
        {
            if (s <= 0.39f && v <= 0.29f) return c;         // dark and muted already
            // a dark blue goes to neutral anthracite
            if (v < 0.36f && c.b - c.r > 0.035f && c.b >= c.g)
                o = Anthracite;
            else
                o = Color.HSVToRGB(h(c), Mathf.Min(s, 0.38f), 0.14f + 0.14f * v);
        }
        o.a = c.a;
        return o;

        static float h(Color col) { Color.RGBToHSV(col, out float hh, out _, out _); return hh; }
    }

    static string ParentName(VisualElement e)
    {
        var p = e.hierarchy.parent;
        // Returns the first named ancestor within 6 levels, otherwise "?".
        for (int i = 0; p != null && i < 6; i++, p = p.hierarchy.parent)
            if (!string.IsNullOrEmpty(p.name)) return p.name;
        return "?";
    }

    static string Classes(VisualElement e)
    {
        var list = new List<string>();
        try
        {
            // Only the first five classes are taken, which is enough for the log.
            var l = e.GetClasses()?.TryCast<Il2CppSystem.Collections.Generic.List<string>>();
            if (l != null) for (int i = 0; i < l.Count && i < 5; i++) list.Add(l[i]);
        }
        catch (Exception) { }
        return string.Join(" .", list);
    }
    static Color AccentFrom(Color a, Color b)
    {
        a.a = 1; b.a = 1;
        // The first colour bright enough is used, otherwise gold. Pure blue (luma 0.072) fails the
        // 0.18 threshold.
        if (Luma(a) >= 0.18f) return a;
        if (Luma(b) >= 0.18f) return b;
        return Gold;
    }

    static VisualElement BarOf(VisualElement g)
    {
        // the element that defines the bar's thickness – the carrier wraps the gradient
        var p = g; float gh = g.layout.height;
        // Climbs at most 8 parents while each is no more than 4 units taller. For a 40-high
        // gradient, a 44-high parent is taken and a 45-high one stops the climb.
        for (int i = 0; i < 8; i++)
        {
            var q = p.hierarchy.parent;
            if (q == null || q.layout.height > gh + 4) break;
            p = q;
        }
        return p;
    }

    // Dark text and dark-tinted images on a muted bar get the light ink colour.
    static void Contrast(VisualElement e, int depth, bool onLight)
    {
        // The depth is capped at 40 so deep trees cannot recurse without bound.
        if (e == null || depth > 40) return;
        if (e.name == "jm-card" || e.resolvedStyle.display == DisplayStyle.None) return;
        // whatever the skin already drew is left alone
        if (Inked(e)) return;
        var bg = e.resolvedStyle.backgroundColor;
        // An opaque enough background decides light or dark for its whole subtree. Transparent
        // ones inherit the parent's decision.
        if (bg.a > 0.5f) onLight = Luma(bg) > 0.5f;
        if (!onLight)
        {
            // Only visible dark text (luma under 0.35, alpha over 0.3) is recoloured; light text
            // stays.
            if (e.TryCast<TextElement>() is { } t && Luma(t.resolvedStyle.color) < 0.35f && t.resolvedStyle.color.a > 0.3f)
                t.style.color = Ink;
            var tint = e.resolvedStyle.unityBackgroundImageTintColor;
            if (tint.a > 0.3f && Luma(tint) < 0.35f && e.resolvedStyle.backgroundImage.texture != null)
                e.style.unityBackgroundImageTintColor = Ink;
        }
        for (var c = 0; c < e.hierarchy.childCount; c++)
            Contrast(e.hierarchy[c], depth + 1, onLight);
    }

    // Whether the element or one of its ancestors was drawn by the skin.
    static bool InLetter(VisualElement e)
    {
        int hops = 0;
        // Looks at the element and up to 39 ancestors.
        for (var p = e; p != null && hops < 40; p = p.hierarchy.parent, hops++) if (Inked(p)) return true;
        return false;
    }

    static bool Inked(VisualElement e)
    {
        var nm = e.name ?? "";
        return nm == "jm-ink" || nm == "jm-na" || nm == "jm-np"
            || e.ClassListContains("jm-msg") || e.ClassListContains("jm-np");
    }

    /// <summary>
    /// Rec. 709 luma weights.
    /// </summary>
    static float Luma(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
    /// <summary>
    /// The tolerance of 0.01 per channel, alpha included, absorbs float drift after ApplyColours.
    /// </summary>
    static bool Same(Color a, Color b) =>
        Math.Abs(a.r - b.r) < 0.01f && Math.Abs(a.g - b.g) < 0.01f && Math.Abs(a.b - b.b) < 0.01f && Math.Abs(a.a - b.a) < 0.01f;
    static Color Rgb(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f, 1);

    static readonly Color BarStart = Rgb(42, 39, 36);
    static readonly Color BarEnd = Rgb(26, 24, 22);
    static readonly Color HeaderStart = new(42 / 255f, 39 / 255f, 36 / 255f, 0.92f);
    static readonly Color HeaderEnd = new(36 / 255f, 34 / 255f, 32 / 255f, 0.55f);
    static readonly Color Ink = Rgb(235, 229, 218);
    static readonly Dictionary<nint, Color> Accent = new();
    static readonly Dictionary<nint, (Color A, Color B)> Pairs = new();    // the colours the client built
    static readonly HashSet<nint> Papered = [];
    static string _matchSig = "";
    static readonly Dictionary<nint, float> Contrasted = new();
    static readonly HashSet<string> Dumped = [];
    static readonly HashSet<string> DampLogged = [];
    static readonly Color Anthracite = new(0.11f, 0.102f, 0.094f, 1f);
    static readonly Color Gold = Rgb(226, 178, 58);
    static readonly Color ContinueStart = Rgb(196, 154, 51);
    static readonly Color ContinueEnd = Rgb(140, 106, 28);
}
