using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using FM.Lattice;
using FM.UI;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// The Team of the Week mail: a pitch card and a newspaper table of the players, drawn over the page FM shows and taken away again when it goes.
/// </summary>
internal static partial class TotwMail
{
    private const float CardW = 210f;
    private const float CardH = 286f;
    private static VisualElement _pitch;
    private static VisualElement _layer;
    private static float _since;
    private static string _key = "";
    private static float _drawnAt;
    private static int _draws;
    private static float _drawsSince;
    private static VisualElement _tLayer;
    private static VisualElement _tTable;
    private static ValueTuple<VisualElement, StyleFloat, bool> _tHidden;   // the page's own table, to put back when this page goes
    private static Texture2D _white;
    private static Texture2D _disc;
    private static VisualElement _probeDot;
    private static VisualElement _probeRule;
    private static float _drawnTableAt;
    private static string _tKey = "";
    private static readonly Color NInk = new(0.082f, 0.071f, 0.055f);
    private static readonly Color NInk2 = new(0.29f, 0.27f, 0.24f);
    private static readonly Color NRule = new(0.082f, 0.071f, 0.055f, 0.3f);

    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, StyleFloat>> Hidden = new System.Collections.Generic.List<System.ValueTuple<VisualElement, StyleFloat>>();
    private static readonly HashSet<string> Logged = new HashSet<string>();
    /// <summary>
    /// Keyed by the native pointer, so two managed wrappers of one element find the same entry.
    /// </summary>
    private static readonly Dictionary<nint, System.Collections.Generic.List<VisualElement>> Probes = new Dictionary<nint, System.Collections.Generic.List<VisualElement>>();
    private static readonly Dictionary<nint, System.ValueTuple<VisualElement, VisualElement, VisualElement>> Parts = new Dictionary<nint, System.ValueTuple<VisualElement, VisualElement, VisualElement>>();
    private static readonly Dictionary<nint, string> ProbedFor = new Dictionary<nint, string>();
    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, PickingMode>> PitchHotspots = new System.Collections.Generic.List<System.ValueTuple<VisualElement, PickingMode>>();
    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, PickingMode>> Hotspots = new System.Collections.Generic.List<System.ValueTuple<VisualElement, PickingMode>>();

    public static bool Is(VisualElement tile)
    {
        return tile != null && (Tree.ByName(tile, "ClubAward") != null || Tree.ByName(tile, "NationalTeamAward") != null);
    }

    public static void Draw(VisualElement tile)
    {
        // A failing table is logged once per message and does not stop the pitch from being drawn.
        // An exception from the pitch still propagates, after the targets are recorded.
        try
        {
            Table(tile);
        }
        catch (Exception e)
        {
            if (Logged.Add("table" + e.Message)) Plugin.Logger.LogWarning("Team of the week: newspaper table – " + e);
        }
        try
        {
            DrawPitch(tile);
        }
        finally
        {
            // Anything added is remembered either way: whatever has been drawn can be taken away, and a half-drawn one can be taken away too.
            foreach (var t in CardTargets) if (!MailPopups.Targets.Contains(t)) MailPopups.Targets.Add(t);
            foreach (var t in TableTargets) if (!MailPopups.Targets.Contains(t)) MailPopups.Targets.Add(t);
        }
    }

    public static void RemoveAll()
    {
        RemoveCards();
        RemoveTable();
    }

    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>> CardTargets = new System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>>();
    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>> TableTargets = new System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>>();
    private static readonly MailCareers Careers = new MailCareers("Team of the week");

    private static void Drop(System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>> list)
    {
        // Only the entries this list added are taken from the shared target list.
        foreach (var t in list) MailPopups.Targets.Remove(t);
        list.Clear();
    }

    private static SIText LinkOf(Spot sp)
    {
        return Tree.Find(sp.Ind, x => x.TryCast<SIText>() != null && (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0)?.TryCast<SIText>();
    }

    private static void Lists(System.Collections.Generic.List<Spot> spots, System.Collections.Generic.List<string> names)
    {
        var shown = new System.Collections.Generic.List<System.ValueTuple<string, VisualElement, string, SIText>>();
        foreach (var sp in spots)
        {
            // A spot whose surname matches no table name gets "" and is left out of the list.
            var full = names.FirstOrDefault(n => Same(n, sp.Surname)) ?? "";
            // A name part is used only while it is still attached to a panel.
            var name = Parts.TryGetValue(sp.Ind.Pointer, out var part) && part.Item1 != null && part.Item1.panel != null ? part.Item1 : null;
            var link = Tree.Find(sp.Ind, x => x.TryCast<SIText>() != null && (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0)?.TryCast<SIText>();
            if (full.Length > 0 && name != null) shown.Add((full, name, sp.Get("player.BestPositionShortString"), link));
        }
        Careers.Tick(shown);
    }

    private static void EndJobs() => Careers.EndAll();

    private static void NoMouse(VisualElement e)
    {
        if (e == null) return;
        e.pickingMode = PickingMode.Ignore;
        e.tooltip = "";
        // Walks the full hierarchy, so no child of the element catches the mouse or shows a
        // tooltip.
        for (var i = 0; i < e.hierarchy.childCount; i++) NoMouse(e.hierarchy[i]);
    }

    private static VisualElement ListTable(VisualElement tile)
    {
        foreach (var name in new[] { "ClubAward", "NationalTeamAward" })
        {
            var sec = Tree.ByName(tile, name);
            // A section hidden at any level up to the tile is skipped, so whichever of the club
            // and national tables is showing is used.
            if (sec == null || !Shown(sec, tile)) continue;
            var players = Tree.ByName(sec, "Players");
            var t = players == null ? null : Tree.Find(players, x => Tree.TypeName(x) == "StreamedTable");
            // Width is NaN before layout. A table 200 px wide or narrower is not taken.
            if (t != null && !float.IsNaN(t.worldBound.width) && t.worldBound.width > 200f) return t;
        }
        return null;
    }

    private static bool Shown(VisualElement e, VisualElement stop)
    {
        for (var a = e; a != null; a = a.hierarchy.parent)
        {
            var r = a.resolvedStyle;
            if (r.display == DisplayStyle.None || r.visibility != Visibility.Visible) return false;
            // The stop element's own style is checked before the walk ends.
            if (stop != null && a.Pointer == stop.Pointer) break;
        }
        return true;
    }

    private static System.Collections.Generic.List<string> TableNames(VisualElement tile)
    {
        var names = new System.Collections.Generic.List<string>();
        foreach (var row in tile.Query().Class("streamed-table__row").Build().ToList())
        {
            var te = Tree.Find(row, x => { var t = x.TryCast<TextElement>(); return t != null && (t.text ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0; })?.TryCast<TextElement>();
            var name = Bind.Plain(te?.text) ?? "";
            // Names keep row order, each name appears once, and a name of one character or less is
            // dropped.
            if (name.Length > 1 && !names.Contains(name)) names.Add(name);
        }
        return names;
    }

    private static bool Same(string full, string surname)
    {
        if (string.IsNullOrEmpty(surname)) return false;
        full = full.Trim();
        surname = surname.Trim();
        // Matches the whole name or a final word, so "Silva" matches "David Silva" but not
        // "Dasilva", ignoring case.
        return full.Equals(surname, StringComparison.OrdinalIgnoreCase) || full.EndsWith(" " + surname, StringComparison.OrdinalIgnoreCase);
    }

    private static void KeepHidden(System.Collections.Generic.List<Spot> spots)
    {
        foreach (var sp in spots)
        {
            foreach (var h in sp.Ind.Query().Class("object-preview-hover-hotspot").Build().ToList())
                if (h.pickingMode != PickingMode.Ignore) { PitchHotspots.Add((h, h.pickingMode)); h.pickingMode = PickingMode.Ignore; }
            // Each element's inline opacity is recorded only the first time, so a redraw never
            // records the 0 this method sets as the value to restore.
            if (!Hidden.Any(h => h.Item1.Pointer == sp.Ind.Pointer)) Hidden.Add((sp.Ind, sp.Ind.style.opacity));
            // Sets 0 unless the inline opacity is already Undefined and at or below 0.001, so an
            // element already hidden inline is left alone.
            if (!(sp.Ind.style.opacity.keyword == StyleKeyword.Undefined && !(sp.Ind.style.opacity.value > 0.001f))) sp.Ind.style.opacity = 0f;
        }
    }

    private static void RemoveCards()
    {
        Drop(CardTargets);
        // A hotspot is given back its picking mode only if it is still Ignore, so a mode the page
        // has changed since is kept.
        foreach (var h in PitchHotspots) { try { if (h.Item1.pickingMode == PickingMode.Ignore) h.Item1.pickingMode = h.Item2; } catch (Exception) { } }
        PitchHotspots.Clear();
        EndJobs();
        foreach (var h in Hidden)
        {
            // Puts the old value back only while the element still holds the 0 set here; if the
            // page has since set its own opacity, that value stays.
            try { if (h.Item1.style.opacity.keyword == StyleKeyword.Undefined && h.Item1.style.opacity.value < 0.001f) h.Item1.style.opacity = h.Item2; } catch (Exception) { }
        }
        Hidden.Clear();
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        _layer = null;
        _pitch = null;
        _key = "";
        _drawnAt = 0f;
        _spotKeys = new System.Collections.Generic.List<string>();
    }

    /// <summary>A column is found by where its heading is, and failing that by the nearest heading.</summary>
    private static int ColOf(float x, System.Collections.Generic.List<(Rect, string)> heads)
    {
        int col = -1; float best = float.MaxValue;
        for (int i = 0; i < heads.Count; i++)
        {
            var r = heads[i].Item1;
            // A point within 2 px of a heading's edges belongs to that column. Otherwise the
            // heading whose centre is nearest wins, and an empty list gives -1.
            if (x >= r.x - 2 && x <= r.xMax + 2) return i;
            var d = Math.Abs(x - r.center.x);
            if (d < best) { best = d; col = i; }
        }
        return col;
    }

    /// <summary>A goal cell: no goals shows a dash, up to five goals are that many balls, and more than five are one ball and a count.</summary>
    private static void Goals(string text, Rect col, Rect lb, float mid)
    {
        var n = Int(text);
        // Positions are relative to lb, the table layer's bounds, because children of the layer
        // are placed in its own coordinates.
        var cx = col.center.x - lb.x;
        // Zero, negative and unreadable text all give n <= 0 and draw a dash centred across the
        // column.
        if (n <= 0) { NewsArticle.T(_tLayer, "–", col.x - lb.x, mid - 10f, 15f, NInk2, "", col.width).style.unityTextAlign = TextAnchor.UpperCenter; return; }
        // Examples: 3 goals are three balls, 3*8 + 2*4 = 32 px wide; 7 goals are one ball plus
        // "×7", 8 + 26 = 34 px wide, centred on the column.
        var show = Math.Min(n, 5);
        var cap = n > 5;
        if (cap) show = 1;
        // The circles run down the cell's middle line and the count reads on after them.
        const float d = 8f, gap = 4f;
        var totalW = show * d + (show - 1) * gap + (cap ? 26f : 0f);
        var left = cx - totalW / 2f;
        for (int i = 0; i < show; i++)
        {
            var dot = new VisualElement() { name = "jm-totw-dot", pickingMode = PickingMode.Ignore };
            MessagePaper.Place(dot, left + i * (d + gap), mid - d / 2f, d, d);
            Ink(dot, Disc(), NInk);
            _tLayer.Add(dot);
            // Only the first dot is kept as the one the ink check reports on.
            _probeDot ??= dot;
        }
        if (cap) NewsArticle.T(_tLayer, "×" + n, left + d + 3f, mid - 9f, 14f, NInk, "b", 30f);
    }

    /// <summary>The colour a rating is written in.</summary>
    private static Color RatingInk(double r)
    {
        if (r >= 9) return new Color(0.12f, 0.42f, 0.23f);
        if (r >= 8) return new Color(0.20f, 0.47f, 0.25f);
        if (r >= 7.5) return new Color(0.42f, 0.43f, 0.10f);
        if (r >= 7) return new Color(0.60f, 0.42f, 0.10f);
        // A rating of 0 or below, which is what an unreadable value gives, is written in plain ink
        // rather than the low-rating colour.
        return r > 0 ? new Color(0.64f, 0.20f, 0.12f) : NInk;
    }

    /// <summary>A rule in the colour given, drawn into the table's layer.</summary>
    private static void Rule(float x, float y, float w, float h, Color c)
    {
        var r = new VisualElement() { name = "jm-totw-rule", pickingMode = PickingMode.Ignore };
        MessagePaper.Place(r, x, y, w, h);
        Ink(r, White(), c);
        _tLayer.Add(r);
        // Only a thin rule, under 1.5 px, is kept for the ink check.
        if (h < 1.5f) _probeRule ??= r;
    }

    /// <summary>The mark's picture goes in the element's own background image, stretched over it and tinted with the colour given.</summary>
    private static void Ink(VisualElement e, Texture2D tex, Color c)
    {
        e.style.backgroundImage = new StyleBackground(tex);
        e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100f), Length.Percent(100f)));
        e.style.unityBackgroundImageTintColor = c;
    }

    private static Texture2D White()
    {
        if (_white != null) return _white;
        // HideAndDontSave keeps the cached texture alive across scene changes, and it is built
        // once and shared by every mark.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.filterMode = FilterMode.Bilinear;
        _white = tex;
        var px = new Color32[4];
        for (int i = 0; i < 4; i++) px[i] = new Color32(255, 255, 255, 255);
        _white.SetPixels32(px);
        _white.Apply(false, false);
        return _white;
    }

    private static Texture2D Disc()
    {
        if (_disc != null) return _disc;
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.filterMode = FilterMode.Bilinear;
        _disc = tex;
        var px = new Color32[32 * 32];
        // 15.5 is the middle of a 32-pixel row, between indices 15 and 16.
        const float c = 15.5f, radius = 15f;
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                var dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                // This makes a soft edge: a pixel 14.5 from the centre is fully opaque, one at
                // 15.5 or beyond is clear, and between them alpha falls off linearly.
                var a = (byte)(Mathf.Clamp01(radius - dist + 0.5f) * 255f);
                px[y * 32 + x] = new Color32(255, 255, 255, a);
            }
        }
        _disc.SetPixels32(px);
        _disc.Apply(false, false);
        return _disc;
    }

    private static void CheckInk()
    {
        string State(VisualElement e)
        {
            if (e == null) return "none";
            if (e.panel == null) return "gone";
            var st = e.resolvedStyle; var r = e.worldBound; float op = 1;
            // Opacity is multiplied up through the ancestors because a parent's opacity fades
            // everything under it.
            for (var a = e; a != null; a = a.hierarchy.parent) op *= a.resolvedStyle.opacity;
            return $"{(int)r.width}×{r.height:0.#} at {(int)r.x},{(int)r.y}, tint #{ColorUtility.ToHtmlStringRGBA(st.unityBackgroundImageTintColor)}, " +
                   $"bg #{ColorUtility.ToHtmlStringRGBA(st.backgroundColor)}, opacity {op:0.##}, {st.display}/{st.visibility}, picture {(st.backgroundImage.texture != null ? "yes" : "no")}";
        }
        // Logs once, and only after 1.5 s from drawing, so the styles and bounds have been
        // resolved.
        if (_drawnTableAt > 0 && Time.unscaledTime - _drawnTableAt >= 1.5f && Logged.Add("inkcheck"))
            Plugin.Logger.LogInfo($"Team of the week: newspaper table ink – rule {State(_probeRule)}; goal dot {State(_probeDot)}.");
    }

    private static void ShowTable()
    {
        // As with the pitch hotspots, only modes still at Ignore are restored.
        foreach (var h in Hotspots) { try { if (h.Item1.pickingMode == PickingMode.Ignore) h.Item1.pickingMode = h.Item2; } catch (Exception) { } }
        Hotspots.Clear();
        var (table, o, hidden) = _tHidden;
        if (table != null && hidden)
        {
            try { if (table.style.opacity.keyword == StyleKeyword.Undefined && table.style.opacity.value < 0.001f) table.style.opacity = o; }
            catch (Exception) { }
        }
        // Clearing the tuple makes a second call do nothing, so the table's opacity is restored at
        // most once.
        _tHidden = default;
    }

    private static void RemoveTable()
    {
        Drop(TableTargets);
        ShowTable();
        try { _tLayer?.RemoveFromHierarchy(); } catch (Exception) { }
        _tLayer = null; _tTable = null; _tKey = "";
    }

    private static int Int(string v)
    {
        // Dots, commas and spaces are removed first so grouped counts read whole: "1,234" and "1
        // 234" both give 1234. A decimal like "7.5" would give 75, so ratings go through Dbl
        // instead. No digits gives 0.
        var m = Regex.Match((v ?? "").Replace(".", "").Replace(",", "").Replace(" ", ""), @"-?\d+");
        return m.Success && int.TryParse(m.Value, out var n) ? n : 0;
    }

    /// <summary>A rating or an average is a decimal, and some languages write it with a comma.</summary>
    private static double Dbl(string v)
    {
        // "7,45" becomes "7.45" and parses as 7.45 under the invariant culture; no match gives 0.
        var m = Regex.Match((v ?? "").Replace(',', '.'), @"-?\d+(\.\d+)?");
        return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    private static readonly string[] Paths =
    {
        "player.UniqueId", "player.Nation.UniqueId", "player.SquadNumberBlankIfInvalid", "player.BestPositionShortString",
        "player.SeasonStatsCombinedRow.Appearances", "player.SeasonStatsCombinedRow.Goals",
        "player.SeasonStatsCombinedRow.AverageRating", "player.SeasonStatsCombinedRow.CleanSheets",
        "player.TotalCareerClubAppearances", "player.TotalCareerClubGoals", "player.TotalCareerLeagueCleanSheets",
        "player.TotalCareerLeagueAssists", "player.TotalCareerLeaguePlayerOfTheMatchAwards",
        "player.PlayerCareerClubCount", "game.GameName"
    };

    private static System.Collections.Generic.List<string> _spotKeys = new System.Collections.Generic.List<string>();

    /// <summary>
    /// Get gives "" for a path with no value.
    /// </summary>
    private sealed class Spot { public VisualElement Ind; public Vector2 Center; public string Surname = ""; public readonly Dictionary<string, string> V = new(); public string Get(string p) => V.TryGetValue(p, out var s) ? s : ""; }

    private sealed class Cell
    {
        public Rect R;
        public float Size;
        public TextElement Fm;
        public string Text = "";
    }

    private sealed class Line
    {
        public Rect R;
        public Cell Name;
        public Cell Club;
        public readonly Cell[] Col = new Cell[5];
    }
}
