using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
///     Overlay layer kept over an FM focus tile (name frame with streamed table, or a lineup list), redrawn each
///     frame while the layer sits on a panel.
/// </summary>
internal static partial class FocusMail
{
    private static VisualElement? _layer;
    private static VisualElement? _table;
    private static VisualElement? _tile;
    private static readonly List<VisualElement> Strips = new();
    private static string _key = "";
    private static readonly HashSet<string> Logged = new();

    internal static bool Is(VisualElement? tile)
    {
        // && binds tighter than ||, so a tile qualifies with both a name frame and a streamed
        // table, or as a lineup.
        return tile != null && (Tree.ByName(tile, "FocusNameFrame") != null && Tree.ByName(tile, "StreamedTable") != null
                                || Lineup(tile));
    }

    private static bool Lineup(VisualElement tile)
    {
        return Tree.ByName(tile, "LineupList") != null && Tree.ByName(tile, "HighlightedBackground") != null;
    }

    public static void Frame()
    {
        Attach();
        if (_tile == null || _layer == null || _layer.panel == null) return;
        try
        {
            // Errors from Draw are swallowed so that a failure in one frame doesn't stop later
            // frames.
            Draw(_tile);
        }
        catch (Exception)
        {
        }
    }

    // Finds the focus tile of the open message and puts the layer on it; a gone tile takes the
    // layer away.
    private static void Attach()
    {
        var tile = TrainingMail.Tiles().Find(Is);
        if (tile == null)
        {
            if (_layer != null) RemoveAll();
            return;
        }
        if (_tile != null && _tile.Pointer == tile.Pointer && _layer?.panel != null) return;
        RemoveAll();
        _tile = tile;
        _layer = new VisualElement { name = "jm-focus", pickingMode = PickingMode.Ignore };
        _layer.style.position = Position.Absolute;
        _layer.style.left = 0f;
        _layer.style.top = 0f;
        _layer.style.right = 0f;
        _layer.style.bottom = 0f;
        // First child, so the strips lie under FM's rows.
        tile.Insert(0, _layer);
    }

    // A marker strip under each row the tile focuses on: every row of the name frame's table, or
    // the highlighted rows of a lineup. The strips are placed again only when a row has moved.
    private static void Draw(VisualElement tile)
    {
        var rows = new List<VisualElement>();
        if (Lineup(tile))
        {
            _table = Tree.ByName(tile, "LineupList");
            foreach (var h in tile.Query("HighlightedBackground").Build().ToList())
                if (h.resolvedStyle.display != DisplayStyle.None && h.resolvedStyle.opacity > 0.01f) rows.Add(h);
        }
        else
        {
            _table = Tree.ByName(tile, "StreamedTable");
            foreach (var r in _table.Query(className: "streamed-table__row").Build().ToList())
                if (r.resolvedStyle.display != DisplayStyle.None) rows.Add(r);
        }
        var lb = _layer.worldBound;
        var rects = new List<Rect>();
        foreach (var r in rows)
        {
            var b = r.worldBound;
            // Rows not laid out yet (NaN) or thinner than 8 px get no strip.
            if (float.IsNaN(b.width) || b.height < 8f) continue;
            rects.Add(new Rect(b.x - lb.x, b.y - lb.y, b.width, b.height));
        }
        var key = string.Join(";", rects.Select(r => $"{(int)r.x},{(int)r.y},{(int)r.width},{(int)r.height}"));
        if (key == _key) return;
        _key = key;
        foreach (var s in Strips) s.RemoveFromHierarchy();
        Strips.Clear();
        for (var i = 0; i < rects.Count; i++)
        {
            var strip = new VisualElement { name = "jm-focus-strip", pickingMode = PickingMode.Ignore };
            strip.AddToClassList("jm-focus-strip");
            // Every other strip a shade lighter, so the rows read apart.
            if (i % 2 == 1) strip.AddToClassList("jm-focus-strip--alt");
            MessagePaper.Place(strip, rects[i].x - 4f, rects[i].y, rects[i].width + 8f, rects[i].height);
            _layer.Add(strip);
            Strips.Add(strip);
        }
        if (Logged.Add("strips" + rects.Count))
            Plugin.Logger.LogInfo($"Focus mail: {rects.Count} strip(s) under FM's {(Lineup(tile) ? "lineup" : "table")} rows.");
    }

    public static void RemoveAll()
    {
        try
        {
            _layer?.RemoveFromHierarchy();
        }
        catch (Exception)
        {
        }

        // Fields are reset even when removal throws, so Frame does nothing until a new layer is
        // set.
        _layer = null;
        _table = null;
        _tile  = null;
        Strips.Clear();
        _key = "";
    }
}
