/*
 * Holds the static state the profile layout keeps between updates, and the helpers that change
 * FM's UI elements while recording enough to undo those changes. MoveTile records a tile's old
 * parent, child index and inline position and size styles in Tiles before reparenting it; Overlay
 * and Flow build on MoveTile to place a tile either absolutely as a transparent overlay or in the
 * flex flow. Invisible, Widened, Unpicked and Styles keep the other changes. RemoveAll walks all
 * of these records to give the game's elements back, then clears the caches and keys. Prune and
 * Purge drop only the records whose elements have left their panel, and the small tree helpers
 * climb parents with step caps and compare elements by Pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static partial class ProfileLayout
{
    // ---- state saving, so quitting the mod gives the game back exactly as it was. -------------
    private sealed class Saved
    {
        /// <summary>
        /// Element whose inline styles were recorded; RemoveAll writes every field below back onto
        /// it.
        /// </summary>
        public VisualElement E;
        public StyleEnum<DisplayStyle> Display;
        public StyleEnum<Visibility> Visibility;
        /// <summary>
        /// Padding holds one value that RemoveAll writes to all four sides, as Radius is written to
        /// all four corners and BorderColor to all four borders.
        /// </summary>
        public StyleLength Width, MarginRight, MarginTop, MarginLeft, MarginBottom, Height, MaxHeight, MinWidth,
            MaxWidth, Padding, FontSize;
        public StyleEnum<Position> Position;
        public StyleEnum<Align> AlignItems, AlignSelf;
        public StyleEnum<Justify> Justify;
        public StyleEnum<Wrap> Wrap;
        public StyleEnum<Overflow> Overflow;
        public StyleFloat Shrink, Grow, Opacity;
        public StyleColor Bg, BorderColor;
        public StyleBackground BgImage;
        public StyleFloat BorderTop, BorderBottom, BorderLeft, BorderRight;
        public StyleLength Radius;
        public StyleTranslate Translate;
        public StyleScale Scale;
        public StyleTransformOrigin Origin;
    }

    /// <summary>
    /// Inline-style snapshots restored by RemoveAll; Purge and Prune drop entries whose element is
    /// no longer on a panel.
    /// </summary>
    private static readonly List<Saved> Styles = new();
    /// <summary>
    /// One record per moved tile, matched by Pointer in MoveTile; RemoveAll uses it to reinsert the
    /// tile and restore its styles.
    /// </summary>
    private static readonly List<Tile> Tiles = new();
    /// <summary>
    /// These six keys, together with _bandKey and _readWho, are reset to empty by RemoveAll.
    /// </summary>
    private static string _attrKey = "";
    private static string _infoKey = "";
    private static string _paintKey = "";
    private static string _prosKey = "";
    private static string _readWho = "";
    /// <summary>
    /// Found, Missed and Kids are emptied by RemoveAll.
    /// </summary>
    private static readonly Dictionary<string, VisualElement> Found = new();
    private static readonly Dictionary<string, float> Missed = new();
    private static int _memoryVersion = -1;
    private static float _exportedAt = -10f;
    private static int _markVersion = -1;
    private static Dictionary<string, string> _probes = new();
    private static float _posRightAt = -10f;
    private static string _fitLogged = "";
    private static readonly Dictionary<nint, Rect> SubGeo = new();
    private static string _subLog = "";
    private static float _emptySince = -1f;
    private static string _emptyLogged = "";
    private static readonly Dictionary<nint, string> ColumnKeys = new();
    private static readonly HashSet<string> UnknownAttrs = new();
    private static readonly HashSet<string> FallbackLogged = new();
    private static readonly Dictionary<string, Dictionary<string, int>> ProfileMarks = new();
    /// <summary>
    /// RoleMarks, TableFm and TableApprox compare keys with ordinal ignore-case, so names differing
    /// only in letter case share one entry; ProfileMarks compares them case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, int>> RoleMarks = new(StringComparer.OrdinalIgnoreCase);
    private static (string Who, float At) _roleCandidate = ("", 0f);
    private static readonly HashSet<string> RoleChecked = new();
    private static readonly Dictionary<string, Dictionary<string, int>> TableFm = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Dictionary<string, int>> TableApprox = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> DetailsSeen = new();
    private static string _bandKey = "";
    private static string _bandClub = "";
    private static string _bandPos = "";
    private static readonly string[] LeaguePaths =
        { "person.Club.Division.LongName", "person.Club.DomesticDivision.LongName",
          "person.Club.MainTeam.Division.LongName", "person.Club.Division.FullName" };
    private static string _leagueLogged = "";
    private static string _shiftLogged = "";
    private static readonly List<ScrollView> Scrolls = new();
    private static readonly Dictionary<string, VisualElement> Kids = new();
    private static string _trainingKey = "";

    /// <summary>Tiles given the attribute minimum width or switched off - undone when the mod quits.</summary>
    internal static readonly List<VisualElement> Widened = new();
    /// <summary>Tiles whose picking mode we switched off so they stop swallowing the clicks that meant another tile,
    /// with what each had before - put back only once they are out of the profile clickable, nothing else touched.</summary>
    internal static readonly List<(VisualElement E, PickingMode Was)> Unpicked = new();
    private static readonly HashSet<string> UnpickLogged = new();
    /// <summary>
    /// Elements hidden by Invisible; each is held once, compared by Pointer.
    /// </summary>
    private static readonly List<VisualElement> Invisibles = new();

    private static readonly string[] SmallTiles = { "Happiness", "Fitness", "PlayerForm", "PlayerTrainingOverview" };
    /// <summary>
    /// Tally matches a leading "a / b" with optional spaces and captures both numbers, so " 12 / 20
    /// left" gives 12 and 20. FirstNumber takes the first run of digits anywhere, so "Age 23" gives
    /// 23.
    /// </summary>
    private static readonly Regex Tally = new(@"^\s*(\d+)\s*/\s*(\d+)");
    private static readonly Regex FirstNumber = new(@"\d+");

    /// <summary>Parts whose picking mode was switched off get it back once they are no longer inside the safe area.</summary>
    private static void GiveBackOutside(VisualElement safeArea)
    {
        // Counts only the elements whose picking mode was actually restored.
        int left = 0;
        // Walks backwards so RemoveAt(i) does not shift entries that are still to be visited.
        for (int i = Unpicked.Count - 1; i >= 0; i--)
        {
            (VisualElement e, PickingMode was) = Unpicked[i];
            bool inArea;
            // An element off its panel, a null safe area or a failing Within check all count as
            // outside, so the element gets its old mode back.
            try { inArea = e.panel != null && safeArea != null && Within(e, safeArea); }
            catch (Exception) { inArea = false; }
            if (inArea) continue;
            // The entry is removed even if restoring throws, so a failing element is not retried
            // on every call; left counts only successful restores.
            try { e.pickingMode = was; left++; } catch (Exception) { }
            Unpicked.RemoveAt(i);
        }
        if (left > 0) Plugin.Logger.LogInfo($"Profile: {left} switched-off FM parts outside the profile clickable again.");
    }

    /// <summary>Whether the element lies in the positions part, the actions or one of the mod's own "jm-" parts,
    /// found before the safe area is reached.</summary>
    private static bool Seen(VisualElement e, VisualElement posPart, VisualElement actions, VisualElement safeArea)
    {
        // Climbs through hierarchy.parent, one element per step, starting with the element itself.
        for (VisualElement cur = e; cur != null; cur = cur.hierarchy.parent)
        {
            // Reaching the safe area means the element belongs to none of those parts.
            if (safeArea != null && cur.Pointer == safeArea.Pointer) return false;
            // Checked after the safe-area test, so a part that sits above the safe area is never
            // reached and does not count.
            if ((posPart != null && cur.Pointer == posPart.Pointer) || (actions != null && cur.Pointer == actions.Pointer)) return true;
            // A "jm-" prefix on the name or on any class marks one of the mod's own parts.
            if ((cur.name ?? "").StartsWith("jm-", StringComparison.Ordinal) || Tree.Classes(cur).Any(c => c.StartsWith("jm-", StringComparison.Ordinal))) return true;
        }
        return false;
    }

    /// <summary>Obscured how, if it is - else null.</summary>
    private static string Unseen(VisualElement e)
    {
        // Starts at the parent, so the nearest hidden or near-transparent ancestor is reported
        // first; for example, a parent with opacity 0.02 gives "#name is transparent".
        for (VisualElement cur = e.hierarchy.parent; cur != null; cur = cur.hierarchy.parent)
        {
            if (cur.resolvedStyle.visibility == Visibility.Hidden) return "#" + cur.name + " is hidden";
            if (cur.resolvedStyle.opacity < 0.05f) return "#" + cur.name + " is transparent";
        }
        // Only the element's own opacity is checked, not its own visibility, and only once no
        // ancestor obscures it.
        return e.resolvedStyle.opacity < 0.05f ? "transparent" : null;
    }

    private static void Invisible(VisualElement e)
    {
        if (e == null) return;
        // Deduplicated by Pointer, so RemoveAll visits each element once.
        if (!Invisibles.Any(v => v.Pointer == e.Pointer)) Invisibles.Add(e);
        // Writes only when the inline value is not already an explicit Hidden, so repeated calls
        // do not set the style again.
        if (e.style.visibility.value != Visibility.Hidden || e.style.visibility.keyword != StyleKeyword.Undefined) e.style.visibility = Visibility.Hidden;
    }

    /// <summary>Moves a tile under another parent, first recording where it was and the styles it had,
    /// so that <see cref="RemoveAll"/> can put it back.</summary>
    private static void MoveTile(VisualElement tile, VisualElement to, bool grow)
    {
        // No-op for a null tile or one already under the target parent.
        if (tile == null || Same(tile.hierarchy.parent, to)) return;
        VisualElement from = tile.hierarchy.parent;
        if (from == null) return;
        // A tile already recorded is only reparented, keeping its first record, so RemoveAll
        // returns it to its original parent and styles rather than to an intermediate one.
        if (Tiles.Any(t => Same(t.E, tile))) { to.Add(tile); return; }
        // The index is read before the move, while the tile is still under its old parent.
        Tiles.Add(new Tile
        {
            E = tile, Parent = from, Index = from.hierarchy.IndexOf(tile), Position = tile.style.position,
            Left = tile.style.left, Top = tile.style.top, Right = tile.style.right, Bottom = tile.style.bottom,
            Width = tile.style.width, Height = tile.style.height, Basis = tile.style.flexBasis,
            Grow = tile.style.flexGrow, Shrink = tile.style.flexShrink
        });
        to.Add(tile);
        tile.style.position = Position.Relative;
        tile.style.left = tile.style.top = tile.style.right = tile.style.bottom = tile.style.width = tile.style.height = StyleKeyword.Auto;
        // Grown or not is decided by the caller.
        tile.style.flexBasis = grow ? StyleKeyword.Undefined : StyleKeyword.Auto;
        tile.style.flexGrow = grow ? 1f : 0f;
        tile.style.flexShrink = 1f;
        // This class makes Seen treat the tile as one of the mod's parts; RemoveAll takes it off
        // again.
        tile.AddToClassList("jm-tiles__tile");
        if (Plugin.Verbose) Plugin.Logger.LogInfo($"Tile moved into the profile layer: {tile.name} → {to.name}");
    }

    /// <summary>A click anywhere in the box opens FM's own page; the tooltip says so unless it already has one.</summary>
    private static void Clickable(VisualElement box, System.Action open)
    {
        // Skips a box that already has a click handler, so repeated calls do not stack handlers.
        if (box == null || Hover.HasClick(box)) return;
        Hover.OnClick(box, open);
        if (string.IsNullOrEmpty(box.tooltip)) box.tooltip = Loc.T("Klick: FMs Seite öffnen", "Click: open FM's page");
    }

    /// <summary>Moves the tile into the wrap as an absolute, transparent overlay at the given top and height.</summary>
    private static void Overlay(VisualElement tile, VisualElement wrap, float top, float height)
    {
        if (tile == null) return;
        MoveTile(tile, wrap, false);
        // MoveTile returns early for a tile without a parent, leaving it where it is.
        if (!Same(tile.hierarchy.parent, wrap)) return;  // it could not be moved
        // Each write below is guarded so a per-update call leaves styles that already match
        // untouched; top and height are percentages of the wrap, so top 25 and height 50 cover its
        // middle half.
        if (tile.style.position.value != Position.Absolute) tile.style.position = Position.Absolute;
        SetLength(tile.style.left, 0, LengthUnit.Pixel, v => tile.style.left = v);
        SetLength(tile.style.right, 0, LengthUnit.Pixel, v => tile.style.right = v);
        SetLength(tile.style.top, top, LengthUnit.Percent, v => tile.style.top = v);
        SetLength(tile.style.height, height, LengthUnit.Percent, v => tile.style.height = v);
        if (tile.style.width.keyword != StyleKeyword.Auto) tile.style.width = StyleKeyword.Auto;
        // Opacity 0 keeps the tile in the wrap's layout but invisible.
        if (tile.style.opacity.keyword != StyleKeyword.Undefined || tile.style.opacity.value != 0f) tile.style.opacity = 0f;
    }

    /// <summary>Moves the tile into the row as a relative, growing item in the flow.</summary>
    private static void Flow(VisualElement tile, VisualElement row)
    {
        if (tile == null) return;
        MoveTile(tile, row, true);
        if (tile.style.position.value != Position.Relative) tile.style.position = Position.Relative;
        if (tile.style.top.keyword != StyleKeyword.Auto) tile.style.top = StyleKeyword.Auto;
        if (tile.style.height.keyword != StyleKeyword.Auto) tile.style.height = StyleKeyword.Auto;
        // Opacity is set back to 1 only when an explicit inline value is present, such as the 0
        // that Overlay sets.
        if (tile.style.opacity.keyword == StyleKeyword.Undefined && tile.style.opacity.value != 1f) tile.style.opacity = 1f;
        if (tile.style.flexGrow.value != 1f) tile.style.flexGrow = 1f;
    }

    private static void SetLength(StyleLength now, float v, LengthUnit unit, System.Action<StyleLength> set)
    {
        // Skips the write when an explicit length in the same unit is within 0.1; an existing
        // 10.05% with v = 10 is kept, while an existing 10px with a request for 10% is rewritten.
        if (now.keyword == StyleKeyword.Undefined && now.value.unit == unit && Math.Abs(now.value.value - v) < 0.1f) return;
        set(new StyleLength(new Length(v, unit)));
    }

    /// <summary>Drops the records of tiles whose old parent and of styles whose element are no longer on a panel.</summary>
    private static void Purge()
    {
        // A tile whose old parent is gone cannot be put back, so it is removed from wherever it
        // now sits.
        for (int i = Tiles.Count - 1; i >= 0; i--)
            if (Tiles[i].Parent.panel == null) { Tiles[i].E.RemoveFromHierarchy(); Tiles.RemoveAt(i); }
        Styles.RemoveAll(s => s.E.panel == null);
    }

    /// <summary>Everything back to the game's own state - for when the mod quits.</summary>
    public static void RemoveAll()
    {
        // Order matters here: tiles and picking modes first, then visibility, widths and saved
        // styles, then the layer and caches.
        PositionsPart.RemoveAll();
        // Reverse order rebuilds the original positions: with children A, B, C, moving A records
        // index 0 and then moving B also records 0; restoring B at 0 gives B, C, and then A at 0
        // gives A, B, C.
        for (int i = Tiles.Count - 1; i >= 0; i--)
        {
            Tile t = Tiles[i];
            // Each tile is restored in its own try, so one failure does not stop the rest.
            try
            {
                t.E.RemoveFromClassList("jm-tiles__tile");
                if (t.Parent.panel != null)
                {
                    // The index is clamped in case the parent has fewer children now; index 5
                    // under 3 children inserts at position 3, the end.
                    int j = Math.Min(t.Index, t.Parent.hierarchy.childCount);
                    t.Parent.hierarchy.Insert(j, t.E);
                    t.E.style.position = t.Position;
                    t.E.style.left = t.Left; t.E.style.top = t.Top; t.E.style.right = t.Right; t.E.style.bottom = t.Bottom;
                    t.E.style.width = t.Width; t.E.style.height = t.Height;
                    t.E.style.flexBasis = t.Basis; t.E.style.flexGrow = t.Grow; t.E.style.flexShrink = t.Shrink;
                    // Opacity and display are not part of the record, so they are cleared to let
                    // the stylesheet decide.
                    t.E.style.opacity = StyleKeyword.Null;
                    t.E.style.display = StyleKeyword.Null;
                }
                else t.E.RemoveFromHierarchy();
            }
            catch (Exception) { }
        }
        Tiles.Clear();
        // Every switched-off element gets its mode back here, whether or not it is inside the safe
        // area.
        foreach ((VisualElement e, PickingMode was) in Unpicked)
            try { e.pickingMode = was; } catch (Exception) { }
        Unpicked.Clear();
        _pickScanFor = nint.Zero;
        foreach (VisualElement v in Invisibles)
            try
            {
                // Visibility is cleared only if it is still the explicit Hidden set by Invisible;
                // a value changed since then is left alone.
                if (v.style.visibility.keyword == StyleKeyword.Undefined && v.style.visibility.value == Visibility.Hidden)
                    v.style.visibility = StyleKeyword.Null;
            }
            catch (Exception) { }
        Invisibles.Clear();
        foreach (VisualElement w in Widened)
            try
            {
                // minWidth is cleared only while it still equals AttrMinWidth, and display only
                // while it is still an explicit Flex.
                if (w.style.minWidth.keyword == StyleKeyword.Undefined && w.style.minWidth.value.value == AttrMinWidth)
                    w.style.minWidth = StyleKeyword.Null;
                if (w.style.display.keyword == StyleKeyword.Undefined && w.style.display.value == DisplayStyle.Flex)
                    w.style.display = StyleKeyword.Null;
            }
            catch (Exception) { }
        Widened.Clear();
        foreach (Saved s in Styles)
            try
            {
                s.E.style.display = s.Display; s.E.style.visibility = s.Visibility; s.E.style.width = s.Width;
                s.E.style.marginRight = s.MarginRight; s.E.style.marginTop = s.MarginTop; s.E.style.marginLeft = s.MarginLeft; s.E.style.marginBottom = s.MarginBottom;
                s.E.style.position = s.Position; s.E.style.height = s.Height; s.E.style.maxHeight = s.MaxHeight;
                s.E.style.minWidth = s.MinWidth;
                s.E.style.alignItems = s.AlignItems; s.E.style.alignSelf = s.AlignSelf; s.E.style.justifyContent = s.Justify; s.E.style.flexWrap = s.Wrap;
                s.E.style.backgroundColor = s.Bg; s.E.style.borderTopColor = s.E.style.borderBottomColor = s.E.style.borderLeftColor = s.E.style.borderRightColor = s.BorderColor;
                s.E.style.backgroundImage = s.BgImage;
                s.E.style.borderTopWidth = s.BorderTop; s.E.style.borderBottomWidth = s.BorderBottom; s.E.style.borderLeftWidth = s.BorderLeft; s.E.style.borderRightWidth = s.BorderRight;
                s.E.style.opacity = s.Opacity; s.E.style.borderTopLeftRadius = s.E.style.borderTopRightRadius = s.E.style.borderBottomLeftRadius = s.E.style.borderBottomRightRadius = s.Radius;
                s.E.style.translate = s.Translate;
                s.E.style.overflow = s.Overflow; s.E.style.paddingLeft = s.E.style.paddingRight = s.E.style.paddingTop = s.E.style.paddingBottom = s.Padding;
                s.E.style.flexShrink = s.Shrink; s.E.style.flexGrow = s.Grow;
                s.E.style.maxWidth = s.MaxWidth; s.E.style.fontSize = s.FontSize;
                s.E.style.scale = s.Scale; s.E.style.transformOrigin = s.Origin;
            }
            catch (Exception) { }
        Styles.Clear();
        ClubColours.ClearProfileHeader = false;
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        _layer = null;
        _logged = false;
        // Emptied so that no later comparison matches a key computed before the quit.
        _bandKey = _readWho = _prosKey = _paintKey = _infoKey = _attrKey = "";
        StateTiles.Reset();
        Found.Clear();
        Missed.Clear();
        Kids.Clear();
        _cacheFor = nint.Zero;
        _subGrid = nint.Zero;
        SubGeo.Clear();
        SubPages.RemoveAll();
        EndFade();
        RestoreHidden(false);
    }

    /// <summary>The per-Update tear-down: only the records pointing at what is already destroyed.</summary>
    public static void Prune()
    {
        // Returns early when no style record was dropped and the layer is absent or still on a
        // panel; unlike Purge, it leaves Tiles alone.
        if (Styles.RemoveAll(s => s.E.panel == null) == 0 && (_layer == null || _layer.panel != null)) return;
        if (_layer != null && _layer.panel == null) _layer = null;
    }

    private static VisualElement VisibleBanner(VisualElement body)
    {
        // The three names are tried in this order; the first that is displayed and has a height
        // above zero wins, else null.
        foreach (string n in new[] { "report-player-banner-max", "report-player-banner-max-1", "report-player-banner-min-1" })
        {
            VisualElement c = Tree.ByName(body, n);
            if (c == null || c.resolvedStyle.display == DisplayStyle.None) continue;
            if (c.worldBound.height > 0f) return c;
        }
        return null;
    }

    private static VisualElement PathText(VisualElement root, string part)
    {
        if (root == null) return null;
        // First SIText whose binding path contains part, compared ignoring case; a missing path
        // counts as empty.
        return Tree.Find(root, x => Tree.TypeName(x) == "SIText" &&
                                    (Bind.PathOf(x) ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0, 0);
    }

    private static VisualElement ColumnOf(VisualElement e)
    {
        // Climbs until the parent has at least six children and returns the child just below it;
        // for a label in a cell in a row under an eight-child grid, that is the row. Gives null if
        // no such parent is met within 20 steps.
        for (int i = 0; e?.hierarchy.parent != null && i < 20; i++)
        {
            VisualElement p = e.hierarchy.parent;
            if (p.hierarchy.childCount >= 6) return e;
            e = p;
        }
        return null;
    }

    private static VisualElement TopChild(VisualElement container, VisualElement e)
    {
        // Returns the ancestor, or e itself, that sits directly under container, searching at most
        // 40 levels; null otherwise.
        for (int i = 0; e != null && i < 40; i++, e = e.hierarchy.parent)
            if (Same(e.hierarchy.parent, container)) return e;
        return null;
    }

    /// <summary>
    /// Compares by Pointer; a null on either side is never the same, so Same(null, null) is false.
    /// </summary>
    private static bool Same(VisualElement a, VisualElement b)
        => a != null && b != null && a.Pointer == b.Pointer;

    private static VisualElement Ancestor(VisualElement e, string name)
    {
        // Includes e itself, compares the name exactly and stops after 20 levels.
        for (int i = 0; e != null && i < 20; i++, e = e.hierarchy.parent)
            if (e.name == name) return e;
        return null;
    }

    /// <summary>Furthest right edge of the visible children, up to four levels down, leaving out those 900px wide or more.</summary>
    private static void RightmostEdge(VisualElement e, int depth, ref float right)
    {
        // Goes at most four levels below the starting depth; the caller supplies the starting
        // value of right.
        if (depth > 4) return;
        for (int i = 0; i < e.hierarchy.childCount; i++)
        {
            VisualElement c = e.hierarchy[i];
            // Hidden children are skipped together with their whole subtree.
            if (c.resolvedStyle.display == DisplayStyle.None || c.resolvedStyle.visibility == Visibility.Hidden) continue;
            Rect b = c.worldBound;
            // Zero-sized children or those at least 900px wide add nothing themselves, but their
            // children are still searched.
            if (b.width > 0 && b.height > 0 && b.width < 900) right = Math.Max(right, b.xMax);
            RightmostEdge(c, depth + 1, ref right);
        }
    }

    /// <summary>2 for a key attribute row, 1 for a preferred one, else 0.</summary>
    internal static int MarkFromClasses(VisualElement e)
    {
        if (e == null) return 0;
        foreach (string c in Tree.Classes(e))
        {
            // The first attributes-row class decides; "key" is tested before "prefer", so a class
            // with both gives 2. Contains is case-sensitive.
            if (!c.StartsWith("attributes-row", StringComparison.Ordinal)) continue;
            if (c.Contains("key")) return 2;
            if (c.Contains("prefer")) return 1;
        }
        return 0;
    }

    /// <summary>
    /// True only when a single class has the attributes-row prefix, contains key or prefer, and
    /// also contains oop.
    /// </summary>
    internal static bool OopFromClasses(VisualElement e)
        => e != null && Tree.Classes(e).Any(c => c.StartsWith("attributes-row", StringComparison.Ordinal)
                                                 && (c.Contains("key") || c.Contains("prefer")) && c.Contains("oop"));
}
