using Il2CppInterop.Runtime;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Club-coloured backgrounds bleeding into match day.
///
/// In a match, every large element of the match panels that paints its own
/// saturated background (line-up panel navy, the match's pitch green and the
/// like) goes low-saturation. White, black, paper and greys are left alone.
/// The team-picture board gets dark cardboard and a traffic-yellow edge.
///
/// Scans go per panel (only our Panels), at most every 0.35 s.
/// </summary>
internal static class MatchColours
{
    private static readonly System.Collections.Generic.HashSet<string> Panels_ = new System.Collections.Generic.HashSet<string>
    {
        "TeamLineupPanel", "TeamTalkPanel", "CutsceneCrossFade", "TeamNewsPanel",
        "MatchLoadingScreen", "MatchSubsPanel", "HalfTimePanel", "FullTimePanel"
    };

    private static float _next;
    private static bool _boardLogged;
    private static readonly System.Collections.Generic.HashSet<string> Logged = new System.Collections.Generic.HashSet<string>();

    public static void Tick()
    {
        if (!ClubColours.InMatch || UnityEngine.Time.unscaledTime < _next) { return; }
        // Unscaled time keeps the 0.35 s throttle running when the time scale is zero.
        _next = UnityEngine.Time.unscaledTime + 0.35f;
        // The shown panels are copied into a list first, so changes made while sweeping cannot
        // disturb the loop.
        foreach (var panel in new System.Collections.Generic.List<UnityEngine.UIElements.VisualElement>(Panels.Shown()))
        {
            if (!Panels_.Contains(panel.name ?? "") || panel.resolvedStyle.display == UnityEngine.UIElements.DisplayStyle.None) { continue; }
            Sweep(panel);
            ClubColours.DampIn(panel);
        }
    }

    private static void Sweep(UnityEngine.UIElements.VisualElement panel)
    {
        var all = panel.Query().Build().ToList();
        var toned = 0;
        for (var i = 0; i < all.Count; i++)
        {
            var e = all[i];
            if ((e.name ?? "").StartsWith("jm-")) { continue; }
            // Team-picture board: handled on its own (see LineupBoard).
            // The navy's hidden, our cardboard shows.
            if (e.name == "Background" && e.hierarchy.parent != null
                && e.hierarchy.parent.ClassListContains("team-lineup-sitv-body")) { LineupBoard(e); continue; }
            var r = e.layout;
            // Layout is NaN before the first layout pass. Small elements are skipped: width at
            // least 120, height at least 30 and area at least 20000, so 150x100 (15000) stays as
            // it is.
            if (float.IsNaN(r.width) || r.width < 120f || r.height < 30f || r.width * r.height < 20000f) { continue; }
            var c = e.resolvedStyle.backgroundColor;
            if (c.a < 0.25f) { continue; }
            var t = Tone(c);
            if (t == null) { continue; }
            var c0 = e.style.backgroundColor;
            // An undefined keyword means an inline colour is already set; if it matches the tone,
            // nothing is rewritten, counted or logged on later ticks. Tone of an already toned
            // colour gives the same colour again.
            if (c0.keyword == UnityEngine.UIElements.StyleKeyword.Undefined && Close(c0.value, t.Value)) { continue; }
            e.style.backgroundColor = new UnityEngine.UIElements.StyleColor(t.Value);
            toned++;
            var key = panel.name + "|" + e.name + "|" + Tree.TypeName(e);
            // At most 60 distinct keys are logged. Count is checked first, so the set stops
            // growing.
            if (Logged.Count < 60 && Logged.Add(key))
            { Plugin.Logger.LogInfo($"Match scene {panel.name}: club colour muted - {Tree.TypeName(e)} #{e.name} .{string.Join(" .", Classes(e))} {(int)r.width}x{(int)r.height} #{UnityEngine.ColorUtility.ToHtmlStringRGBA(c)} → #{UnityEngine.ColorUtility.ToHtmlStringRGBA(t.Value)}."); }
        }
    }

    /// <summary>Saturation from 0.22 up: green/navy/orange toned; white,
    /// black, paper and greys left alone.</summary>
    internal static UnityEngine.Color? Tone(UnityEngine.Color c)
    {
        UnityEngine.Color.RGBToHSV(c, out float h, out float s, out float v);
        // Greys, white, black and near-black stay untouched, e.g. s 0.15 or v 0.05.
        if (s < 0.22f || v < 0.06f) { return null; }
        var dark = v < 0.36f;
        // Dark colours where blue exceeds red by more than 0.035 and is at least green become the
        // fixed ink.
        var bluePurple = dark && c.b - c.r > 0.035f && c.b >= c.g;
        if (bluePurple)
        {
            // Nudge dark royal-purple cards to a neutral ink.
            return new UnityEngine.Color(0.110f, 0.102f, 0.094f, c.a);
        }
        // Saturation is capped at 0.42 (0.32 when dark). Light colours get value at most 0.50,
        // dark ones exactly 0.17. For example, s 0.8, v 0.7 becomes s 0.42, v 0.50.
        var nv = UnityEngine.Mathf.Min(s, dark ? 0.32f : 0.42f);
        var mv = dark ? 0.17f : UnityEngine.Mathf.Min(v, 0.50f);
        var n = UnityEngine.Color.HSVToRGB(h, nv, mv);
        n.a = c.a;
        return n;
    }

    private static bool Close(UnityEngine.Color a, UnityEngine.Color b) =>
        UnityEngine.Mathf.Abs(a.r - b.r) + UnityEngine.Mathf.Abs(a.g - b.g) + UnityEngine.Mathf.Abs(a.b - b.b) + UnityEngine.Mathf.Abs(a.a - b.a) < 0.01f;

    // The team picture: the Image tint is cleared, the dark cardboard goes
    // under it as background, the fill turns dark ink and the frame gets a
    // traffic-yellow top border with faint yellow edges.
    private static void LineupBoard(UnityEngine.UIElements.VisualElement e)
    {
        if (e.TryCast<UnityEngine.UIElements.Image>() is { } img && img.tintColor.a > 0f)
        { img.tintColor = UnityEngine.Color.clear; }
        var sprite = SkinPaper.Dark();                                                   // dark cardboard
        // An existing background image is kept; the cardboard only fills an empty one.
        if (sprite != null && e.resolvedStyle.backgroundImage.texture == null)
        {
            e.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(sprite);
            e.style.backgroundSize = new UnityEngine.UIElements.StyleBackgroundSize(new UnityEngine.UIElements.BackgroundSize(UnityEngine.UIElements.BackgroundSizeType.Cover));
        }
        var fill = new UnityEngine.Color(0.122f, 0.118f, 0.110f, 0.96f);
        if (!Close(e.resolvedStyle.backgroundColor, fill))
        {
            e.style.backgroundColor = new UnityEngine.UIElements.StyleColor(fill);
        }
        var pencil = new UnityEngine.Color(0.914f, 0.753f, 0.165f, 0.45f);
        // Borders are added only while the top border is thinner than 0.5.
        if (e.resolvedStyle.borderTopWidth < 0.5f)
        {
            e.style.borderTopWidth = new UnityEngine.UIElements.StyleFloat(2f);
            e.style.borderBottomWidth = new UnityEngine.UIElements.StyleFloat(1f);
            e.style.borderLeftWidth = new UnityEngine.UIElements.StyleFloat(1f);
            e.style.borderRightWidth = new UnityEngine.UIElements.StyleFloat(1f);
            e.style.borderTopColor = new UnityEngine.UIElements.StyleColor(new UnityEngine.Color(0.914f, 0.753f, 0.165f, 1f));
            e.style.borderBottomColor = new UnityEngine.UIElements.StyleColor(pencil);
            e.style.borderLeftColor = new UnityEngine.UIElements.StyleColor(pencil);
            e.style.borderRightColor = new UnityEngine.UIElements.StyleColor(pencil);
        }
        if (!_boardLogged)
        {
            _boardLogged = true;
            Plugin.Logger.LogInfo($"Line-up: FM's background picture (navy, purple corners) hidden, dark cardboard below" + (sprite == null ? " - cardboard missing, colour only" : "") + ".");
        }
    }

    private static System.Collections.Generic.List<string> Classes(UnityEngine.UIElements.VisualElement e)
    {
        var r = new System.Collections.Generic.List<string>();
        try
        {
            // Up to six classes; any failure yields an empty list.
            var list = e.GetClasses()?.TryCast<Il2CppSystem.Collections.Generic.List<string>>();
            if (list != null) { for (var i = 0; i < list.Count && i < 6; i++) { r.Add(list[i]); } }
        }
        catch (System.Exception) { }
        return r;
    }
}
