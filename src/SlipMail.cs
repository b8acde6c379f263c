using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Mail tiles: each section of a tile gets its own rimmed, shadowed photo frame
/// with paper behind it, all parented to one overlay under the tile that ignores
/// picking and follows the tile's own scroll views.
/// </summary>
internal static partial class SlipMail
{
    private sealed class Part
    {
        public Rect R;         // tile-local x,y,w,h
        public ScrollView Sv;  // scroll content it lies in (null → fixed)
        public bool Photo;     // gradient "photo" region
    }
    private sealed class Group
    {
        public ScrollView Sv;
        public VisualElement Clip;   // clipping container, tile-local
        public VisualElement Move;   // its child — the scroll rides this
        public Rect View, Shift;     // last applied world-bound deltas
    }
    private static string _key = ""; // tile-local rects
    private static readonly HashSet<string> Logged = new();
    private const string LayerName = "jm-slips";
    private static readonly List<Group> Groups = new();
    private static VisualElement _tile, _layer;
    private static bool _dumped;

    public static bool Is(VisualElement tile)
    {
        if (tile is null) return false;
        string n = tile.name ?? "";
        float w = tile.layout.width;
        // Width is NaN before the first layout, and narrow tiles are never mail tiles.
        if (float.IsNaN(w) || w < 700f) return false;
        return n == "CustomPortalPreMatchAnalysisBlock"
            || n == "CustomPortalPostMatchFindingsBlock"
            || n.Contains("TeamReport")
            || (Tree.ByName(tile, "Pitch-Frame") != null && Tree.ByName(tile, "Title-Frame") != null);
    }

    public static System.Collections.Generic.IEnumerable<VisualElement> HoverRoots
        => Array.Empty<VisualElement>();

    /// <summary>
    /// Called on every pass: keeps each group's clip and content offset in step
    /// with its scroll view.
    /// </summary>
    public static void Follow()
    {
        if (_tile is null || _layer is null || _layer.panel is null || Groups.Count == 0) return;
        Rect tb = _tile.worldBound;
        if (float.IsNaN(tb.width)) return;
        foreach (var g in Groups)
        {
            VisualElement vp = g.Sv.contentViewport;
            VisualElement ce = g.Sv.contentContainer;
            if (vp is not null && ce is not null)
            {
                Rect vw = vp.worldBound, cw = ce.worldBound;
                if (!float.IsNaN(vw.width) && !float.IsNaN(cw.width))
                {
                    Rect view = new(vw.x - tb.x, vw.y - tb.y, vw.width, vw.height);
                    if (view != g.View)
                    {
                        g.View = view;
                        MessagePaper.Place(g.Clip, view.x, view.y, view.width, view.height);
                    }
                    // This is the content offset inside the viewport. Parts are measured in
                    // content space, so moving Move by it makes them scroll with the content.
                    Rect sh = new(cw.x - vw.x, cw.y - vw.y, 0f, 0f);
                    // Sub-pixel changes are ignored so style is not rewritten on every pass for
                    // jitter.
                    if (Math.Abs(sh.x - g.Shift.x) > 0.25f || Math.Abs(sh.y - g.Shift.y) > 0.25f)
                    {
                        g.Shift = sh;
                        g.Move.style.left = sh.x;
                        g.Move.style.top = sh.y;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The pass from the message hub: finds the wide tile of the open message, frames its
    /// sections again when they have moved, then keeps the frames with their scroll views.
    /// </summary>
    public static void Frame()
    {
        var tile = TrainingMail.Tiles().Find(Is);
        if (tile is null)
        {
            if (_layer is not null) RemoveAll();
            return;
        }
        if (_tile is null || _tile.Pointer != tile.Pointer) RemoveAll();
        _tile = tile;
        Build(tile);
        Follow();
    }

    /// <summary>
    /// One photo frame per section, in one layer placed under FM's sections. Sections in a
    /// scroll view go into that view's group: a clip on the viewport and a mover that Follow
    /// shifts with the content.
    /// </summary>
    private static void Build(VisualElement tile)
    {
        Rect tb = tile.worldBound;
        if (float.IsNaN(tb.width)) return;
        var parts = Sections(tile, tb);
        string key = string.Join(";", parts.Select(p => $"{(int)p.R.x},{(int)p.R.y},{(int)p.R.width},{(int)p.R.height},{p.Photo},{(p.Sv is null ? 0 : p.Sv.Pointer)}"));
        if (key == _key && _layer is not null && _layer.panel is not null) return;
        _key = key;
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        Groups.Clear();
        _layer = new VisualElement { name = LayerName, pickingMode = PickingMode.Ignore };
        MessagePaper.Place(_layer, 0f, 0f, tb.width, tb.height);
        tile.hierarchy.Insert(Under(tile), _layer);
        foreach (var p in parts)
        {
            VisualElement host = _layer;
            if (p.Sv is not null)
            {
                var g = Groups.Find(x => Same(x.Sv, p.Sv));
                if (g is null)
                {
                    g = new Group
                    {
                        Sv = p.Sv,
                        Clip = new VisualElement { name = "jm-slips-clip", pickingMode = PickingMode.Ignore },
                        Move = new VisualElement { name = "jm-slips-move", pickingMode = PickingMode.Ignore },
                    };
                    g.Clip.style.position = Position.Absolute;
                    g.Clip.style.overflow = Overflow.Hidden;
                    g.Move.style.position = Position.Absolute;
                    g.Clip.Add(g.Move);
                    _layer.Add(g.Clip);
                    Groups.Add(g);
                }
                host = g.Move;
            }
            Photo(host, p.R);
        }
        Shirts(tile);
        if (Logged.Add("built" + tile.name + parts.Count))
            Plugin.Logger.LogInfo($"Mail slips: #{tile.name} – {parts.Count} section(s) framed, {parts.Count(p => p.Photo)} photo(s), {Groups.Count} scrolling group(s).");
    }

    /// <summary>The nearest scroll view between e and the tile, or null when e does not scroll.</summary>
    private static ScrollView ScrollOf(VisualElement e, VisualElement tile)
    {
        for (var a = e.hierarchy.parent; a is not null && a.Pointer != tile.Pointer; a = a.hierarchy.parent)
        {
            var sv = a.TryCast<ScrollView>();
            if (sv is not null) return sv;
        }
        return null;
    }

    /// <summary>The mail photo: rim, shadow and paper only, tile-local, untinted.</summary>
    private static void Photo(VisualElement host, Rect r)
    {
        // There is a 6 px margin on each side. Example: a 200×100 section gives a 212×112 folder
        // at r.x−6, r.y−6. The dark print at 6,6 then covers the section exactly.
        float ext = r.width + 12f, exh = r.height + 12f;
        var folder = new VisualElement
            { name = "jm-slip-photo", pickingMode = PickingMode.Ignore };
        MessagePaper.Place(folder, r.x - 6f, r.y - 6f, ext, exh);
        // The mask size is at least 8 px per side.
        var (_, shMask) = MessagePaper.Sheet(Math.Max(8, (int)ext), Math.Max(8, (int)exh),
            false, false, false, true);
        folder.Add(MessagePaper.ShadowOf(shMask, ext, exh, false, false, 0.9f, null));
        var paper = new VisualElement
        {
            name = "jm-slip-print", pickingMode = PickingMode.Ignore,
            style = { backgroundColor = new Color(0.925f, 0.900f, 0.850f, 1f) }
        };
        MessagePaper.Place(paper, 0, 0, ext, exh);
        folder.Add(paper);
        var dark = new VisualElement
        {
            name = "jm-slip-print-dark", pickingMode = PickingMode.Ignore,
            style = { backgroundColor = new Color(0.100f, 0.094f, 0.082f, 1f) }
        };
        MessagePaper.Place(dark, 6f, 6f, r.width, r.height);
        folder.Add(dark);
        host.Add(folder);
    }

    private static int Under(VisualElement tile)
    {
        int i = 0;
        // This returns the index just after any leading "jm-msg-board" children.
        while (i < tile.hierarchy.childCount
            && tile.hierarchy[i].name == "jm-msg-board") i++;
        return i;
    }
    /// <summary>Identity by native pointer, without the native == on possibly destroyed objects.</summary>
    private static bool Same(ScrollView a, ScrollView b)
    {
        // Two nulls count as the same scroll, meaning both parts are fixed.
        if (a is not null) return b is not null && a.Pointer == b.Pointer;
        return b is null;
    }

    private static List<Part> Sections(VisualElement tile, Rect tb)
    {
        var found = new List<VisualElement>();
        Collect(tile, tb.width * tb.height, found, 0, true);
        // Descending into large children can yield too many fragments. Past 14 the tile is
        // collected again, stopping at its direct sections.
        if (found.Count > 14)
        {
            found.Clear();
            Collect(tile, tb.width * tb.height, found, 0, false);
        }
        var parts = new List<Part>();
        var photos = new List<Part>(); // gradients are backgrounds, never panes
        foreach (var e in found)
        {
            Rect wb = e.worldBound;
            if (wb.width < 80 || wb.height < 30) continue;
            ScrollView sv = ScrollOf(e, tile);
            Rect anchor = tb;
            if (sv is not null)
            {
                // Local coords must be in the CONTENT's space: the ScrollView
                // translates its content container, so these worldBounds already
                // include the scroll, and measuring against the viewport would
                // carry the offset again.
                Rect? cw = sv.contentContainer?.worldBound;
                // With no measurable content container, the part is treated as fixed against the
                // tile.
                if (cw is null || float.IsNaN(cw.Value.width)) sv = null; // home cleared since
                else anchor = cw.Value;
            }
            Rect r = new(wb.x - anchor.x, wb.y - anchor.y, wb.width, wb.height);
            // Photo regions skip the containment and push-apart steps and are returned ahead of
            // the panes.
            if (Dark(e, wb)) { photos.Add(new Part { R = r, Sv = sv, Photo = true }); continue; }
            // Rect.Contains excludes the max edge, so one pixel is taken off. An equal rect then
            // counts as contained, and a duplicate in the same scroll is skipped. The outermost
            // pane is kept and any it already holds are removed.
            if (!parts.Any(o => Same(o.Sv, sv)
                && o.R.Contains(r.min) && o.R.Contains(r.max - Vector2.one)))
            {
                parts.RemoveAll(o => Same(o.Sv, sv)
                    && r.Contains(o.R.min) && r.Contains(o.R.max - Vector2.one));
                parts.Add(new Part { R = r, Sv = sv });
            }
        }
        // Panes in the same scroll that overlap slightly are pushed apart: the
        // later one is moved below or beside the earlier one.
        for (int i = 0; i < parts.Count; i++)
            for (int j = i + 1; j < parts.Count; j++)
            {
                if (!Same(parts[i].Sv, parts[j].Sv)) continue;
                Rect a = parts[i].R, b = parts[j].R;
                if (!a.Overlaps(b)) continue;
                // A slight overlap is one less than half of b's size. Example: a.yMax 100, b.y 90,
                // b.height 60 gives overlap 10, under 30, so b becomes y 104, height 46. Height is
                // cut before y moves because it uses the old y.
                if (b.y >= a.y && b.y < a.yMax && a.yMax - b.y < b.height * 0.5f)
                { b.height -= a.yMax - b.y + 4f; b.y = a.yMax + 4f; }
                else if (b.x >= a.x && b.x < a.xMax && a.xMax - b.x < b.width * 0.5f)
                { b.width -= a.xMax - b.x + 4f; b.x = a.xMax + 4f; }
                parts[j].R = b;
            }
        // Push-apart can shrink panes, so the limit here is below the 80×30 entry filter.
        parts.RemoveAll(p => p.R.width < 60 || p.R.height < 24);
        parts.InsertRange(0, photos);
        return parts;
    }

    private static void Collect(VisualElement e, float tileArea, List<VisualElement> found,
        int depth, bool deeper)
    {
        var kids = new List<VisualElement>();
        for (int i = 0; i < e.hierarchy.childCount; i++)
        {
            var ch = e.hierarchy[i];
            // Our own "jm" elements are skipped so the overlay is never taken for a section.
            if ((ch.name ?? "").StartsWith("jm", StringComparison.Ordinal)) continue;
            var cs = ch.resolvedStyle;
            if (cs.display == DisplayStyle.None || cs.visibility != Visibility.Visible) continue;
            Rect w = ch.worldBound;
            if (float.IsNaN(w.width) || w.width < 40 || w.height < 18) continue;
            kids.Add(ch);
        }
        // A leaf at depth 0 is the tile itself and is not a section.
        if (kids.Count == 0) { if (depth > 0) found.Add(e); return; }
        // A single-child chain is followed down, capped at depth 16.
        if (kids.Count == 1 && depth < 16) { Collect(kids[0], tileArea, found, depth + 1, deeper); return; }
        foreach (var ch in kids)
        {
            Rect w = ch.worldBound;
            // A child covering over half the tile is descended once only, since false is passed
            // down.
            if (deeper && w.width * w.height > tileArea * 0.5f && depth < 16)
                Collect(ch, tileArea, found, depth + 1, false);
            else found.Add(ch);
        }
    }

    /// <summary>A photo region: a visible gradient that covers most of the section.</summary>
    private static bool Dark(VisualElement e, Rect wb)
    {
        var kids = e.Query<VisualElement>(null).Build().ToList();
        // At most 60 descendants are inspected per section.
        for (int i = 0; i < kids.Count && i < 60; i++)
        {
            var k = kids[i];
            Rect w = k.worldBound;
            if (w.width < wb.width * 0.8f || w.height < wb.height * 0.8f) continue;
            if (k.resolvedStyle.opacity < 0.3f || !Tree.TypeName(k).Contains("Gradient")) continue;
            return true;
        }
        return false;
    }

    private static void Shirts(VisualElement tile)
    {
        // Formation pitches: FMTacticsPanel > FMTacticsShirt per-slot strips.
        // A shirt is matched only through ITS panel.
        var panels = new List<VisualElement>();
        var kids0 = tile.Query<VisualElement>(null).Build().ToList();
        for (int i = 0; i < kids0.Count; i++) if (Tree.TypeName(kids0[i]) == "FMTacticsPanel") panels.Add(kids0[i]);
        if (panels.Count == 0) return;
        int n = 0;
        foreach (var panel in panels)
        {
            var kk = panel.Query<VisualElement>(null).Build().ToList();
            for (int q = 0; q < kk.Count; q++)
            {
                var s = kk[q];
                if (Tree.TypeName(s) != "FMTacticsShirt" || s.resolvedStyle.display == DisplayStyle.None) continue;
                // Shirts are deduplicated by native pointer, but n counts every match, including
                // ones already listed.
                if (!PitchFaces.MailShirts.Any(x => x.Pointer == s.Pointer)) PitchFaces.MailShirts.Add(s);
                n++;
            }
        }
        // The count is part of the key, so a changed shirt count logs again.
        string logKey = "shirts" + tile.name + n;
        if (Logged.Add(logKey))
            Plugin.Logger.LogInfo($"Mail slips: #{tile.name} has {panels.Count} formation pitch(es) of FM's, {n} shirt(s) get faces.");
        // No shirt found: dump the formation subtree once.
        if (n == 0 && !_dumped)
        {
            _dumped = true;
            try { TreeDump.WriteSubtree(panels[0], "mail-formation"); }
            catch (Exception ex) { Plugin.Logger.LogInfo("Mail slips: dump failed – " + ex.Message); }
        }
    }

    public static void RemoveAll()
    {
        FindingNames.RemoveAll();
        Groups.Clear();
        try { _layer?.RemoveFromHierarchy(); }
        catch (Exception) { }
        _layer = null;
        _tile = null;
        // Clearing the key makes the next build start from scratch.
        _key = "";
        PitchFaces.MailShirts.Clear();
    }
}
