using System;
using System.Collections.Generic;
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
