/*
 * Finds the visible training detail a few times a second and draws a pointer-ignoring layer over
 * its player header, so the game's text, icons, rating, area grid and selectors appear again in
 * the mod's styling. Frame finds the detail and hands it to Draw. Draw fades the header, widens
 * the surrounding card through Compact, asks TrainingBoard for the board, and then collects
 * drawing actions and a layout key in a Ctx. The layer is rebuilt only when that key changes.
 * Every opacity, background and layout style written to a game element is recorded first in
 * _faded, _cleared or Styled, so Restore and RemoveAll can put it back; the recording must
 * therefore happen before the write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// The training screen, redrawn.
///
/// The player header is faded and drawn again on a layer of its own: name, captions,
/// the training rating as a chip, the grid of areas as a pitch with dots and a legend,
/// and the selectors as plain fields. The tab row and the attribute list give way to
/// the training board whenever it is there.
/// </summary>
internal static class TrainingPage
{
    /// <summary>
    /// Serves as both the overlay's element name and its USS class; RemoveAll finds the layers to
    /// tear down by this name.
    /// </summary>
    private const string LayerName = "jm-tp";

    /// <summary>
    /// Whether this page is redrawn.
    /// </summary>
    public const bool Enabled = true;

    /// <summary>
    /// Unscaled time before which Frame does nothing. Time.unscaledTime ignores Time.timeScale, so
    /// the redraw keeps running while the game is paused.
    /// </summary>
    private static float _next;

    /// <summary>
    /// The pointer of the card the training screen is in, while it is restyled.
    /// </summary>
    internal static IntPtr CardFrame;

    /// <summary>
    /// Messages already logged. Adding to the set is the test, so each distinct warning or info
    /// line is written once; Draw also stops logging info lines once the set holds twelve entries.
    /// </summary>
    private static readonly HashSet<string> Logged = new HashSet<string>();

    /// <summary>
    /// Per-frame entry point. The first visible training-tool panel that has a visible "detail"
    /// element is drawn. When none exists, anything recorded is restored.
    /// </summary>
    public static void Frame()
    {
        float now = Time.unscaledTime;
        if (now < _next)
        {
            return;
        }
        // A call at 10.00 s sets the next run to 10.15 s, so calls at 10.05 and 10.10 return at
        // once. The layout is therefore read at most about seven times a second.
        _next = now + 0.15f;

        VisualElement detail = null;
        foreach (VisualElement panel in Panels.FindAll("TeamIndividualTrainingTool"))
        {
            if (!Shown.Visible(panel))
            {
                continue;
            }

            VisualElement d = Tree.ByName(panel, "detail");
            if (d != null && Shown.Visible(d))
            {
                detail = d;
                // Only one detail is drawn per tick, even if several panels are visible.
                break;
            }
        }

        if (detail == null)
        {
            // Restore only puts back recorded styles, fades and cleared backgrounds; removing the
            // drawn layers is RemoveAll's work. With nothing recorded, there is nothing to walk.
            if (_faded.Count > 0 || _cleared.Count > 0)
            {
                Restore();
            }
            return;
        }

        try
        {
            Draw(detail);
        }
        catch (Exception ex)
        {
            // Keyed by message, so a failure that repeats every tick is logged once, while a
            // different message is logged again.
            if (Logged.Add("err" + ex.Message))
            {
                Plugin.Logger.LogWarning("Training page: " + ex);
            }
        }
    }

    /// <summary>
    /// Gives back every style change and removes the redraw.
    /// </summary>
    public static void RemoveAll()
    {
        // Nothing drawn or restyled since the last removal: nothing to undo, and no tree to walk.
        if (_key.Length == 0 && _faded.Count == 0 && _cleared.Count == 0 && Styled.Count == 0) return;
        // Styles go back first, while the game elements are still in the tree alongside the drawn
        // layers.
        Restore();

        foreach (VisualElement root in Panels.Roots())
        {
            // ToList takes the query results before any removal, so the tree is not changed while
            // it is being walked. The per-element try lets one failed removal leave the rest
            // unaffected. The second query also removes the elements named "jm-tb".
            foreach (var element in root.Query(name: LayerName).Build().ToList())
            {
                try { element.RemoveFromHierarchy(); } catch (Exception) { }
            }

            foreach (var element in root.Query(name: "jm-tb").Build().ToList())
            {
                try { element.RemoveFromHierarchy(); } catch (Exception) { }
            }
        }

        // An empty key means nothing is drawn, so the next Draw always rebuilds.
        _key = "";
    }

    // ---------------------------------------------------------------------
    // Making the screen wider
    //
    // Every style written here is noted first, so it can be put back. The tree
    // underneath is untouched.

    private sealed class Was
    {
        /// <summary>
        /// Inline style values as they were before Keep's first write, one snapshot per element.
        /// Unstyle writes each of them back. Opacity is not part of this; _faded holds it.
        /// </summary>
        public VisualElement E;
        public StyleEnum<DisplayStyle> Display;
        public StyleEnum<FlexDirection> Dir;
        public StyleLength Width;
        public StyleLength MarginLeft;
        public StyleFloat Grow;
        public StyleFloat Shrink;
        public StyleColor Bg;
        public StyleBackground Img;
        public StyleColor BorderL;
        public StyleColor BorderR;
        public StyleColor BorderT;
        public StyleColor BorderB;
    }

    /// <summary>
    /// Elements in the order they were first kept; an element appears at most once.
    /// </summary>
    private static readonly List<Was> Styled = new List<Was>();

    /// <summary>
    /// A second Keep of the same element returns it without taking a new snapshot, so the stored
    /// values stay the game's originals and not the mod's restyle. The element is returned, null
    /// included, so the call can sit inside a condition before the first write.
    /// </summary>
    private static VisualElement Keep(VisualElement e)
    {
        if (e == null || Styled.Any(w => w.E == e))
        {
            return e;
        }
        IStyle s = e.style;
        Styled.Add(new Was
        {
            E = e,
            Display = s.display,
            Dir = s.flexDirection,
            Width = s.width,
            MarginLeft = s.marginLeft,
            Grow = s.flexGrow,
            Shrink = s.flexShrink,
            Bg = s.backgroundColor,
            Img = s.backgroundImage,
            BorderL = s.borderLeftColor,
            BorderR = s.borderRightColor,
            BorderT = s.borderTopColor,
            BorderB = s.borderBottomColor,
        });
        return e;
    }

    private static void Unstyle()
    {
        foreach (Was w in Styled)
        {
            try
            {
                // A panel that was closed between frames belongs to a screen that
                // has been thrown away. Writing into it changes nothing.
                if (w.E.panel == null)
                {
                    // The try around each entry lets one failing element leave the others to be
                    // restored.
                    continue;
                }
                IStyle s = w.E.style;
                s.display = w.Display;
                s.flexDirection = w.Dir;
                s.width = w.Width;
                s.marginLeft = w.MarginLeft;
                s.flexGrow = w.Grow;
                s.flexShrink = w.Shrink;
                s.backgroundColor = w.Bg;
                s.backgroundImage = w.Img;
                s.borderLeftColor = w.BorderL;
                s.borderRightColor = w.BorderR;
                s.borderTopColor = w.BorderT;
                s.borderBottomColor = w.BorderB;
            }
            catch (Exception) { }
        }
        // Cleared, so the next Compact snapshots afresh from whatever the game has set by then.
        Styled.Clear();
    }

    /// <summary>
    /// The backgrounds and borders drawn in place of the game's. The colours are the mod's.
    /// </summary>
    private static readonly Color PageColour = new Color(0.192f, 0.180f, 0.165f);
    /// <summary>
    /// The inner grid's fill, slightly darker than the card's PageColour.
    /// </summary>
    private static readonly Color BlockColour = new Color(0.165f, 0.153f, 0.141f);
    /// <summary>
    /// A light edge at 10% alpha, used for all four borders of the inner grid.
    /// </summary>
    private static readonly Color EdgeColour = new Color(0.922f, 0.898f, 0.855f, 0.10f);

    /// <summary>
    /// Walking up from detail's parent, the first ancestor named "frame" becomes body, and the
    /// first one named "Card-frame" becomes card and ends the walk. A card met before any frame
    /// leaves body null. Each write comes after a Keep, and most writes are skipped once applied,
    /// so running this every tick is harmless.
    /// </summary>
    private static void Compact(VisualElement detail, VisualElement header)
    {
        VisualElement body = null;                    // inner grid
        // Both are assigned further down, from the header and not from the walk.
        VisualElement column = null, split = null; // outer headers + drill
        VisualElement card = null;                    // frame holding both columns
        for (VisualElement v = detail.hierarchy.parent; v != null; v = v.hierarchy.parent)
        {
            if (body == null && v.name == "frame")
            {
                body = v;
            }
            if (v.name == "Card-frame")
            {
                card = v;
                break;
            }
        }

        if (body != null)
        {
            Keep(body);
            body.style.backgroundColor = BlockColour;
            IStyle bs = body.style;
            IStyle bb = body.style;
            // bs and bb are the same style object as body.style, so this one chained assignment
            // sets all four border colours to EdgeColour.
            body.style.borderTopColor = body.style.borderBottomColor =
            bb.borderRightColor = bs.borderLeftColor = EdgeColour;

            VisualElement left = body.hierarchy.childCount > 0 ? body.hierarchy[0] : null;
            // The first child counts as the left column only if it carries the width-30-percent
            // class.
            if (left != null && left.ClassListContains("width-30-percent") && Keep(left) != null)
            {
                // Only the numeric part is compared, so once it reads 27 the width is not written
                // again. A column at 30% becomes 27% with a 400 px floor.
                if (left.style.width.value.value != 27f)
                {
                    left.style.width = Length.Percent(27f);
                    left.style.minWidth = 400f;
                }
            }
        }

        if (card != null)
        {
            // Published for other code while the restyle lasts; Restore sets it back to
            // IntPtr.Zero.
            CardFrame = card.Pointer;
            Keep(card);
            // Without this the card's own background paints straight over the one set on `body`.
            card.style.backgroundColor = PageColour;
            // StyleKeyword.None drops the card's illustrated background image.
            card.style.backgroundImage = StyleKeyword.None;
        }

        // The column that holds the game's own position labels is hidden.
        VisualElement positions = Tree.ByName(header, "Natural");
        // The column is the parent of the element named "Natural". It is kept before it is hidden,
        // so Unstyle brings its display back.
        column = positions?.hierarchy.parent;
        if (column != null && Keep(column) != null && column.style.display != DisplayStyle.None)
        {
            column.style.display = DisplayStyle.None;
        }
        // The training options and the positions, side by side.
        VisualElement training = Tree.ByName(header, "trainingoptions");
        VisualElement played = Tree.ByName(header, "positions");
        split = training?.hierarchy.parent;
        // Applied only when the training options and the positions share one parent. Keep sits
        // inside the condition so the snapshot comes before the first write. A row direction
        // already set means the layout is done and this block is skipped.
        if (split != null && played != null && played.hierarchy.parent == split && Keep(split).style.flexDirection != FlexDirection.Row)
        {
            split.style.flexDirection = FlexDirection.Row;
            split.style.width = StyleKeyword.Auto;
            split.style.flexGrow = 1f;
            split.style.flexShrink = 1f;
            split.style.marginLeft = 16f;
            // Each half is set to 50% and allowed to shrink, so the two share the row evenly.
            foreach (VisualElement part in new[] { training, played })
            {
                Keep(part);
                part.style.width = Length.Percent(50f);
                part.style.flexShrink = 1f;
            }
        }
    }

    // ---------------------------------------------------------------------
    // Fading the game's own panels so nothing is drawn over them

    private static readonly List<(VisualElement E, StyleFloat Value)> _faded = new List<(VisualElement E, StyleFloat Value)>();
    /// <summary>
    /// _faded holds each element with its opacity from before the first fade. _cleared holds each
    /// ancestor of a kept element with its background colour and image from before they were made
    /// transparent.
    /// </summary>
    private static readonly List<(VisualElement E, StyleColor Colour, StyleBackground Image)> _cleared = new List<(VisualElement E, StyleColor Colour, StyleBackground Image)>();

    /// <summary>
    /// Undoes, in order, the card pointer, the layout styles, the opacities and the backgrounds,
    /// then empties each list so later fades record afresh.
    /// </summary>
    private static void Restore()
    {
        CardFrame = IntPtr.Zero;
        Unstyle();

        foreach (var item in _faded)
        {
            try
            {
                // The screens here are thrown away and built again when the window reopens,
                // so the element a fade was taken from is usually gone by the time this runs.
                if (item.E.panel != null)
                {
                    item.E.style.opacity = item.Value;
                }
            }
            catch (Exception) { }
        }
        _faded.Clear();

        foreach (var item in _cleared)
        {
            try
            {
                if (item.E.panel != null)
                {
                    item.E.style.backgroundColor = item.Colour;
                    item.E.style.backgroundImage = item.Image;
                }
            }
            catch (Exception) { }
        }
        _cleared.Clear();
    }

    /// <summary>
    /// Opacity is recorded only on the first fade of an element, so the value stored is the game's
    /// own and not the 0 written here.
    /// </summary>
    private static void Fade(VisualElement e)
    {
        if (e == null)
        {
            return;
        }
        if (!_faded.Any(f => f.E == e))
        {
            _faded.Add((e, e.style.opacity));
        }
        // Skips the write when the inline value is already a plain 0, so a faded element is not
        // marked dirty every tick.
        if (e.style.opacity.value != 0f || e.style.opacity.keyword != StyleKeyword.Undefined)
        {
            e.style.opacity = 0f;
        }
    }

    private static void Unfade(VisualElement e)
    {
        if (e == null)
        {
            return;
        }
        // Matched by native pointer, walking backward so RemoveAt does not skip the next entry.
        for (int i = _faded.Count - 1; i >= 0; i--)
        {
            if (_faded[i].E.Pointer == e.Pointer)
            {
                e.style.opacity = _faded[i].Value;
                _faded.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Three cases. A subtree with no kept element inside is faded whole, because one opacity on
    /// its root hides every descendant. An element that is itself kept is left alone. An ancestor
    /// of a kept element cannot be faded, since that would hide the kept child too, so its
    /// background is cleared instead and the walk goes on into its children. For a header holding a
    /// wrapper around the picture, the header and wrapper are cleared, the picture stays, and the
    /// wrapper's other children are faded.
    /// </summary>
    private static void FadeExcept(VisualElement root, List<VisualElement> keep, int depth = 0)
    {
        // The depth cap of 40 bounds the recursion on a deep tree.
        if (root == null || depth > 40)
        {
            return;
        }
        if (!keep.Any(k => Within(k, root)))
        {
            Fade(root);
            return;
        }
        if (keep.Any(k => k.Pointer == root.Pointer))
        {
            return;
        }
        // The backgrounds are saved once, on the first visit, so a repeat call never records the
        // transparent value as the original.
        if (!_cleared.Any(x => x.E.Pointer == root.Pointer))
        {
            _cleared.Add((root, root.style.backgroundColor, root.style.backgroundImage));
            root.style.backgroundColor = new Color(0, 0, 0, 0);
            root.style.backgroundImage = StyleKeyword.None;
        }
        for (int i = 0; i < root.hierarchy.childCount; i++)
        {
            FadeExcept(root.hierarchy[i], keep, depth + 1);
        }
    }

    /// <summary>
    /// True when root is e itself or any ancestor of e, compared by native pointer.
    /// </summary>
    private static bool Within(VisualElement e, VisualElement root)
    {
        for (VisualElement v = e; v != null; v = v.hierarchy.parent)
        {
            if (v.Pointer == root.Pointer)
            {
                return true;
            }
        }
        return false;
    }

    // ---------------------------------------------------------------------

    private static string _key = "";

    /// <summary>
    /// Runs on every throttled tick. Fading and compacting are reapplied each time, while the
    /// layer's children are rebuilt only when the layout key differs from the last one drawn.
    /// </summary>
    private static void Draw(VisualElement detail)
    {
        VisualElement header = Tree.ByName(detail, "PlayerHeader");
        VisualElement tabRow = Tree.ByName(detail, "TabRow");
        // The attribute list is the element named "Attributes" whose type name is
        // ComponentElement; other elements with that name are passed over.
        VisualElement attrs = Tree.Find(detail, x => x.name == "Attributes" && Tree.TypeName(x) == "ComponentElement");
        if (header == null)
        {
            return;
        }

        VisualElement layer = Tree.ByName(detail, LayerName);
        // The layer is created once per detail and found by name afterwards. Absolute with all
        // four edges at 0, it covers the whole detail, and ignoring the pointer lets clicks reach
        // the game underneath.
        if (layer == null)
        {
            layer = new VisualElement { name = LayerName, pickingMode = PickingMode.Ignore };
            layer.AddToClassList(LayerName);
            layer.style.position = Position.Absolute;
            layer.style.left = 0f;
            layer.style.top = 0f;
            layer.style.right = 0f;
            layer.style.bottom = 0f;
            // Inserted as the first child of detail's hierarchy. The key is reset so the first
            // pass into a new layer always builds.
            detail.hierarchy.Insert(0, layer);
            _key = "";
        }
        // A freshly inserted layer has no size until layout runs; this pass returns, and a later
        // tick draws.
        Rect lr = layer.worldBound;
        if (lr.width <= 0f)
        {
            return;
        }

        // -----------------------------------------------------------------
        // The header is faded and redrawn, all but the picture and the flag.

        List<VisualElement> keep = new List<VisualElement>();
        // The player's picture and nation flag stay visible and are not redrawn.
        foreach (string badge in new[] { "thumbnails-alt-person-picture", "NationFlag_Small" })
        {
            VisualElement b = Tree.ByName(header, badge);
            if (b != null)
            {
                keep.Add(b);
            }
        }
        FadeExcept(header, keep);
        Compact(detail, header);

        string name = Txt(Tree.ByName(header, "player-name"));
        // TrainingBoard.Draw reports whether a board is now shown. That result decides whether the
        // tab row and attribute list give way to it.
        bool hasBoard = TrainingBoard.Draw(detail, header, attrs, name, RatingOf(header));

        // Fade only once the board is there to cover it. The no-data case puts the
        // opacity back.
        if (hasBoard)
        {
            Fade(tabRow);
            Fade(attrs);
        }
        else
        {
            Unfade(tabRow);
            Unfade(attrs);
            // Without data, any board left from an earlier pass is taken away as well.
            TrainingBoard.Remove(detail);
        }

        // Origin is read once, so every rectangle recorded this pass is relative to the same layer
        // position.
        Ctx c = new Ctx { Layer = layer, Origin = layer.worldBound.position };

        // Marks the picture and flag, with their sitext descendants, as done so Leftovers does not
        // draw their text again.
        foreach (VisualElement v in keep)
        {
            MarkDone(c, v);
        }

        // DrawHeader runs first so that Done is complete before Leftovers looks for unclaimed
        // text.
        DrawHeader(c, header);
        Leftovers(c, header);

        // The language flag and the board flag are part of the key, so switching either forces a
        // rebuild even when every position is unchanged.
        c.Key.Append(Plugin.German).Append(hasBoard);
        string key = c.Key.ToString();
        // If the header, selectors and text are all unchanged and the layer still has children,
        // the recorded actions are dropped unrun.
        if (key == _key && layer.childCount > 0)
        {
            return;
        }
        _key = key;

        // The actions run in recording order, so later parts (text, dots) sit above earlier ones
        // (card, pitch).
        layer.Clear();
        foreach (Action draw in c.Draws)
        {
            draw();
        }

        string line = "header yes, board " + (hasBoard ? "yes" : "no") + ", " + c.Draws.Count + " parts";
        // Add runs before the count test, so a new line is logged only while the set, including
        // that line, holds fewer than twelve entries.
        if (Logged.Add(line) && Logged.Count < 12)
        {
            Plugin.Logger.LogInfo("Training page redrawn: " + line + ".");
        }
    }

    /// <summary>
    /// Gives TrainingBoard the rating as the game shows it, for example "7,4". It uses the same
    /// lookup that DrawHeader uses for the chip.
    /// </summary>
    private static string RatingOf(VisualElement header)
    {
        VisualElement box = Tree.ByName(header, "TrainingRating");
        if (box == null)
        {
            return "";
        }
        // This takes the first "text" under TrainingRating that parses as a number, a German
        // comma read as the point. It returns "" if there is no such text or no box.
        VisualElement number = Tree.Find(box, x => x.name == "text" && double.TryParse(Txt(x).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        return number != null ? Txt(number) : "";
    }

    // ---------------------------------------------------------------------

    private sealed class Ctx
    {
        /// <summary>
        /// Layer receives the built elements. Origin is the layer's world position, used to turn
        /// world bounds into layer coordinates.
        /// </summary>
        public VisualElement Layer;
        public Vector2 Origin;
        /// <summary>
        /// A fingerprint of everything this pass would draw. Each helper appends positions and text
        /// to it.
        /// </summary>
        public readonly StringBuilder Key = new StringBuilder();
        /// <summary>
        /// Drawing actions recorded during the pass and run only when the key changed.
        /// </summary>
        public readonly List<Action> Draws = new List<Action>();
        /// <summary>
        /// Native pointers of game elements already redrawn; Leftovers skips them.
        /// </summary>
        public readonly HashSet<IntPtr> Done = new HashSet<IntPtr>();

        /// <summary>
        /// World bounds made relative to the layer. A world rect at (300, 120) with the origin at
        /// (100, 20) becomes (200, 100), with the same size.
        /// </summary>
        public Rect R(VisualElement e)
        {
            Rect w = e.worldBound;
            return new Rect(w.x - Origin.x, w.y - Origin.y, w.width, w.height);
        }

        /// <summary>
        /// Cast to int, so a movement within the same whole pixel leaves the key unchanged: 12.7
        /// and 12.2 both append 12.
        /// </summary>
        public void K(VisualElement e)
        {
            Rect r = R(e);
            Key.Append((int)r.x).Append(',').Append((int)r.y).Append(',').Append((int)r.width).Append(',').Append((int)r.height).Append(';');
        }
    }

    /// <summary>
    /// Claims the element and every descendant carrying the sitext class.
    /// </summary>
    private static void MarkDone(Ctx c, VisualElement e)
    {
        if (e == null)
        {
            return;
        }
        c.Done.Add(e.Pointer);
        foreach (VisualElement t in e.Query(null, "sitext").Build().ToList())
        {
            c.Done.Add(t.Pointer);
        }
    }

    /// <summary>
    /// Null gives "", and the bound text is trimmed, so whitespace-only text counts as empty for
    /// callers.
    /// </summary>
    private static string Txt(VisualElement e)
    {
        return e == null ? "" : (Bind.Plain(Tree.Text(e)) ?? "").Trim();
    }

    /// <summary>
    /// A piece of the game's text, drawn over where it already is. The layer ignores
    /// the pointer, so clicks still reach the game.
    /// </summary>
    private static void TextAt(Ctx c, VisualElement e, string cls, string text = null, float minWidth = 0f)
    {
        // Null or hidden elements are skipped.
        if (e == null || !Shown.Visible(e))
        {
            return;
        }
        // Claimed before the empty test, so an empty text is still kept out of Leftovers.
        c.Done.Add(e.Pointer);
        string t = text ?? Txt(e);
        if (t.Length == 0)
        {
            return;
        }
        Rect r = c.R(e);
        // Widens from the left edge only. A 140 px name with a 200 px minimum is drawn 200 px
        // wide.
        if (r.width < minWidth)
        {
            r.width = minWidth;
        }
        c.K(e);
        c.Key.Append(t);
        // Rect and text are captured now; the label is built only if the key changed.
        c.Draws.Add(() => c.Layer.Add(Lbl(r, t, cls)));
    }

    /// <summary>
    /// The class string is part of the key, so a box that changes class in the same place, such as
    /// a chip tone, forces a rebuild. fill runs only when the box is actually built.
    /// </summary>
    private static void BoxAt(Ctx c, Rect r, string cls, Action<VisualElement> fill = null)
    {
        c.Key.Append((int)r.x).Append(',').Append((int)r.y).Append(',').Append((int)r.width).Append(',').Append((int)r.height).Append(cls).Append(';');
        c.Draws.Add(() =>
        {
            VisualElement b = Abs(r, cls);
            fill?.Invoke(b);
            c.Layer.Add(b);
        });
    }

    /// <summary>
    /// An icon, drawn with the game element's own classes.
    /// </summary>
    private static void IconAt(Ctx c, VisualElement e)
    {
        if (e == null || e.worldBound.width <= 0f)
        {
            return;
        }
        Rect r = c.R(e);
        // The class list is copied now, so the drawn icon uses the classes the game had at
        // recording time. Joining them into the key redraws when an icon changes.
        List<string> classes = Tree.Classes(e).ToList();
        c.K(e);
        c.Key.Append(string.Join(".", classes));
        c.Draws.Add(() =>
        {
            VisualElement i = Abs(r, "jm-tp__icon");
            foreach (string k in classes)
            {
                i.AddToClassList(k);
            }
            c.Layer.Add(i);
        });
    }

    // -- Header: the player's name block and the two year panels ------------

    private static void DrawHeader(Ctx c, VisualElement header)
    {
        // The card box takes the header's whole rectangle and is recorded first, so it is drawn
        // beneath everything else in the header.
        Rect hr = c.R(header);

        // The card itself. Its own illustrated frame is taken off with the rest of
        // the header, so this stands in for it.
        BoxAt(c, new Rect(hr.x, hr.y, hr.width, hr.height), "jm-tp__card");

        TextAt(c, Tree.ByName(header, "squad-number"), "jm-tp__number");
        TextAt(c, Tree.ByName(header, "player-name"), "jm-tp__name", null, 200f);
        TextAt(c, Tree.ByName(header, "MediaDescription"), "jm-tp__desc", null, 180f);

        foreach (string wanted in new[] { "Current", "Potential" })
        {
            VisualElement col = Tree.ByName(header, wanted);
            if (col == null)
            {
                continue;
            }
            // "CURRENT" / "POTENTIAL" captions; the abilities row under each is icons only.
            TextAt(c, Tree.ByName(col, "text"), "jm-tp__cap");
            foreach (VisualElement row in col.Query(null, null).Build().ToList())
            {
                // Every descendant is visited, and only those with a class starting with
                // "ability-" become icons.
                if (!Tree.Classes(row).Any(x => x.StartsWith("ability-", StringComparison.Ordinal)))
                {
                    continue;
                }
                IconAt(c, row);
            }
        }

        // Workload — "LIGHT / NORMAL / HEAVY", with the game's own word underneath.
        VisualElement wl = Tree.ByName(header, "Workload");
        if (wl != null)
        {
            TextAt(c, Tree.ByName(wl, "text"), "jm-tp__cap");
            TextAt(c, Tree.ByName(wl, "value"), "jm-tp__value");
        }

        // The training rating, as a pill in the colour the rating is scaled in.
        VisualElement box = Tree.ByName(header, "TrainingRating");
        if (box != null)
        {
            // The caption is the first "text" under the rating with more than three characters, so
            // a short number is not mistaken for it.
            TextAt(c, Tree.Find(box, x => x.name == "text" && Txt(x).Length > 3), "jm-tp__cap");
            VisualElement number = Tree.Find(box, x => x.name == "text" && double.TryParse(Txt(x).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _));
            if (number != null && Shown.Visible(number))
            {
                c.Done.Add(number.Pointer);
                string value = Txt(number);
                // A failed parse leaves d at 0, which gives the "low" tone.
                double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
                // The chip is placed over StyleSetter when present, otherwise over the number
                // itself.
                VisualElement setter = Tree.ByName(box, "StyleSetter") ?? number;
                Rect br = c.R(setter);
                // 7.5 or more is good, 6.8 to below 7.5 is mid, and anything lower is low: 7.5 is
                // good, 7.0 mid, 6.5 low.
                string tone = d >= 7.5 ? "good" : d >= 6.8 ? "mid" : "low";
                // The chip reaches 4 px past each side and is at least 46 px wide. A 30 px setter
                // gives 46, a 50 px setter gives 58.
                BoxAt(c, new Rect(br.x - 4f, br.y - 1f, Math.Max(br.width + 8f, 46f), br.height + 4f), "jm-tp__chip jm-tp__chip--" + tone,
                    f => f.Add(Lbl(value, "jm-tp__chip-text")));
            }
        }

        // -- The grid of areas of training --------------------------------

        VisualElement grid = Tree.ByName(header, "PositionSelector");
        if (grid != null && Shown.Visible(grid))
        {
            // The pitch box matches the grid's own rectangle, so the dots below fall on it.
            Rect gr = c.R(grid);

            // The same pitch as the positions' preview, with the half-way line, the
            // centre circle and the two penalty boxes.
            BoxAt(c, gr, "jm-pp__pitch", f =>
            {
                // Each entry is a space-separated class list for one pitch marking.
                foreach (string line in new[]
                {
                    "jm-pitch__half",
                    "jm-pitch__circle jm-tp__circle",
                    "jm-pitch__box jm-pitch__box--l",
                    "jm-pitch__box jm-pitch__box--r",
                })
                {
                    VisualElement m = new VisualElement { pickingMode = PickingMode.Ignore };
                    foreach (string cls in line.Split(' '))
                    {
                        m.AddToClassList(cls);
                    }
                    f.Add(m);
                }
            });

            // One dot per area, bigger where the area is chosen, in the colour the
            // game gives it. Read where the dots are, so a game-drawn pitch still
            // lines up.
            foreach ((Rect area, Color tint, bool chosen) in PositionsPart.Dots(grid, c.Origin))
            {
                // Chosen areas get an 11 px dot, others 8 px, centred on the area. A chosen area
                // centred at (50, 40) gives a dot at (44.5, 34.5, 11, 11).
                float d = chosen ? 11f : 8f;
                Rect dr = new Rect(area.center.x - d / 2f, area.center.y - d / 2f, d, d);
                Color colour = tint;
                // The lowercase hex class, such as "c" followed by six hex digits, puts the colour
                // into the key through BoxAt, so a tint change redraws.
                BoxAt(c, dr, "jm-pp__dot" + (chosen ? " jm-pp__dot--on" : "") + " c" + ColorUtility.ToHtmlStringRGB(colour).ToLowerInvariant(),
                    b => b.style.backgroundColor = colour);
            }

            // The game's reading words, drawn again where they were, each with a dot
            // in its own colour.
            foreach (string cls in new[] { "Natural", "Accomplished", "Competent", "Unconvincing", "Awkward", "Makeshift" })
            {
                // Each word is looked up under the header by its wrapper's name. Wrappers without
                // a visible "text" child are skipped.
                VisualElement wrap = Tree.ByName(header, cls);
                VisualElement t = wrap == null ? null : Tree.ByName(wrap, "text");
                if (t == null || !Shown.Visible(t))
                {
                    continue;
                }
                // The colour the game resolved is read now and used for both the dot and the word.
                Color colour = t.resolvedStyle.color;
                Rect tr = c.R(t);
                c.Done.Add(t.Pointer);
                string word = Txt(t);
                c.K(t);
                c.Key.Append(word).Append(ColorUtility.ToHtmlStringRGB(colour));
                c.Draws.Add(() =>
                {
                    // A 7 px dot sits 11 px left of the word, centred on it vertically. A word at
                    // y 100 with height 20 puts the dot's top at 106.5.
                    VisualElement dot = Abs(new Rect(tr.x - 11f, tr.y + tr.height / 2f - 3.5f, 7f, 7f), "jm-tp__legend-dot");
                    dot.style.backgroundColor = colour;
                    c.Layer.Add(dot);
                    Label l = Lbl(tr, word, "jm-tp__legend");
                    l.style.color = colour;
                    c.Layer.Add(l);
                });
            }
        }

        // -- The selectors: focus, intensity and the two roles -------------

        foreach (string wanted in new[] { "focus", "intensity", "iprole", "ooprole" })
        {
            // Skipped when the selector is missing or hidden.
            VisualElement outer = Tree.ByName(header, wanted);
            if (outer == null || !Shown.Visible(outer))
            {
                continue;
            }
            // The caption is the first SIText found, searched only when the selector has children.
            VisualElement label = outer.hierarchy.childCount > 0
                ? Tree.Find(outer, x => Tree.TypeName(x) == "SIText")
                : null;
            TextAt(c, label, "jm-tp__cap", null, 160f);
            VisualElement dd = Tree.Find(outer, x => Tree.TypeName(x) == "SIDropdown");
            if (dd != null)
            {
                string value = "";
                // The last visible, non-empty sitext in the dropdown wins as the shown value.
                foreach (VisualElement t in dd.Query(null, "sitext").Build().ToList())
                {
                    if (Shown.Visible(t) && Txt(t).Length > 0)
                    {
                        value = Txt(t);
                    }
                }
                // Claims every dropdown text so Leftovers does not draw the value a second time.
                MarkDone(c, dd);
                BoxAt(c, c.R(dd), "jm-tp__field", f =>
                {
                    f.Add(Lbl(value, "jm-tp__field-text"));
                    f.Add(Lbl("▾", "jm-tp__field-arrow"));
                });
                // BoxAt's key covers only the rectangle and class, so the value is added here to
                // redraw when the selection changes.
                c.Key.Append(value);
            }
        }
    }

    // -- The practice tab row ----------------------------------------------

    private static void DrawTabs(Ctx c, VisualElement tabRow)
    {
        // Attributes / Coach Report share the profile's segmented pill.
        VisualElement attr = Tree.ByName(tabRow, "AttributesTab");
        VisualElement report = Tree.ByName(tabRow, "CoachReportTab");
        // Both tabs must exist and the attributes tab must be visible; the two are then drawn as
        // one segmented box.
        if (attr != null && report != null && Shown.Visible(attr))
        {
            Rect ar = c.R(attr);
            Rect rr = c.R(report);
            // Text and active state are read now. The key and the drawn pills both come from this
            // snapshot.
            var parts = new (VisualElement E, string Text, bool On)[]
            {
                (attr, Txt(Tree.Find(attr, x => Tree.TypeName(x) == "SIText")), Active(attr)),
                (report, Txt(Tree.Find(report, x => Tree.TypeName(x) == "SIText")), Active(report)),
            };
            MarkDone(c, attr);
            MarkDone(c, report);
            foreach (var p in parts)
            {
                c.Key.Append(p.Text).Append(p.On);
            }
            // Spans from the attributes tab's left edge to the report tab's right edge, as tall as
            // the taller tab.
            BoxAt(c, new Rect(ar.x, ar.y, rr.xMax - ar.x, Math.Max(ar.height, rr.height)), "jm-pp__seg",
                seg =>
                {
                    foreach (var p in parts)
                    {
                        VisualElement pill = new VisualElement { pickingMode = PickingMode.Ignore };
                        pill.AddToClassList("jm-pp__seg-part");
                        if (p.On)
                        {
                            pill.AddToClassList("jm-pp__seg-part--on");
                        }
                        // Each pill takes its tab's width at build time, so the halves follow the
                        // game's tabs.
                        pill.style.width = p.E.worldBound.width;
                        pill.Add(Lbl(p.Text, "jm-pp__seg-text"));
                        seg.Add(pill);
                    }
                });
        }

        // The button's text is drawn over where the game puts it.
        VisualElement start = Tree.ByName(tabRow, "primary-text");
        // Drawn in place, and widened to 160 px for the no-progression notice.
        TextAt(c, start, "jm-tp__link");
        TextAt(c, Tree.ByName(tabRow, "NoProgressionText"), "jm-tp__muted", null, 160f);
    }

    /// <summary>
    /// A tab counts as active when a class contains "-active-" but not "-inactive-".
    /// </summary>
    private static bool Active(VisualElement t)
    {
        return Tree.Classes(t).Any(x => x.Contains("-active-") && !x.Contains("-inactive-"));
    }

    // -- The attribute list ------------------------------------------------

    private static readonly string[] Frames = new[] { "TechnicalFrame", "SetPiecesFrame", "MentalsFrame", "PhysicalFrame", "GoalkeepingFrame", "GKTechnicalFrame" };

    /// <summary>
    /// Draws the attribute rows with their marks, the legend swatches, and finally the feet and
    /// traits block. A missing accent falls back to the fixed gold given here.
    /// </summary>
    private static void DrawAttributes(Ctx c, VisualElement attrs)
    {
        // The gold is the game's club accent for the page (CSS --jm-profile-accent),
        // so it follows the team's colours instead of being fixed.
        Color accent = ClubColours.ProfileAccent(attrs.panel?.visualTree ?? attrs) ?? new Color(0.886f, 0.698f, 0.227f);

        // Group headers (STRENGTH, TECHNICAL, …).
        foreach (VisualElement g in attrs.Query(null, "secondary-text-colour").Build().ToList())
        {
            // Only SIText headers that are visible, drawn upper-cased with a 120 px minimum width.
            if (Tree.TypeName(g) == "SIText" && Shown.Visible(g))
            {
                TextAt(c, g, "jm-tp__group", Txt(g).ToUpperInvariant(), 120f);
            }
        }

        // Attribute rows.
        foreach (VisualElement row in attrs.Query(null, null).Build().ToList())
        {
            // A row must carry an "attributes-row-number…" class, be a BindableSwitchElement and
            // be visible. The class's suffix later decides the mark.
            string scope = Tree.Classes(row).FirstOrDefault(x => x.StartsWith("attributes-row-number", StringComparison.Ordinal));
            if (scope == null || Tree.TypeName(row) != "BindableSwitchElement" || !Shown.Visible(row))
            {
                continue;
            }
            // Rows scrolled out of the list's view.
            VisualElement view = Ancestor(row, "virtualised-list__view");
            // Rows are skipped once they lie fully outside the virtualised view, with 1 px of
            // slack. In a view from 100 to 400, a row from 380 to 410 is drawn, and one from 399.5
            // to 430 is skipped.
            if (view != null && (row.worldBound.yMax <= view.worldBound.yMin + 1f || row.worldBound.yMin >= view.worldBound.yMax - 1f))
            {
                continue;
            }

            // The game's bindable name and value, read once.
            VisualElement nameLabel = Tree.Find(row, x => (Bind.PathOf(x) ?? "").EndsWith("AttributeTypeInfo.Name", StringComparison.OrdinalIgnoreCase));
            // The name is found by its binding path ending in AttributeTypeInfo.Name. Rows without
            // a name are left to the game.
            VisualElement valueLabel = Tree.ByName(row, "badge-text");
            string n = Txt(nameLabel);
            string v = Txt(valueLabel);
            if (n.Length == 0)
            {
                continue;
            }
            MarkDone(c, row);

            // The suffix "-key" gives 2, "-preference" gives 1, "-training-focus" gives 3, and
            // anything else gives 0. Only mark 2 uses the accent tint.
            int mark = scope.EndsWith("-key") ? 2 : scope.EndsWith("-preference") ? 1
                : scope.EndsWith("-training-focus") ? 3 : 0;
            Rect hr = c.R(row);
            // The numeric value picks the colour class of the value label.
            int num = ProfileLayout.ValueOf(v);
            c.K(row);
            c.Key.Append(n).Append(v).Append(mark);
            // Copied into a local so the deferred action uses this pass's accent.
            Color a = accent;
            c.Draws.Add(() =>
            {
                // The row card is inset 2 px at the sides and 1 px at the top and bottom, so
                // adjacent rows keep a gap.
                VisualElement card = Abs(new Rect(hr.x + 2f, hr.y + 1f, hr.width - 4f, hr.height - 2f), "jm-tp__row");
                if (mark == 2)
                {
                    Color tint = a;
                    // The key row's background is the accent at 22% alpha.
                    tint.a = 0.22f;
                    card.style.backgroundColor = tint;
                    card.AddToClassList("jm-tp__row--key");
                }
                else if (mark == 1)
                {
                    card.AddToClassList("jm-tp__row--pref");
                }
                else if (mark == 3)
                {
                    card.AddToClassList("jm-tp__row--focus");
                }
                card.Add(Lbl(n, "jm-tp__attr"));
                Label vl = Lbl(v, "jm-tp__val");
                vl.AddToClassList(ProfileLayout.ValueClass(num));
                card.Add(vl);
                c.Layer.Add(card);
            });

            foreach (VisualElement ico in row.Query(null, null).Build().ToList())
            {
                if (!Tree.Classes(ico).Any(x => x.StartsWith("scaling-icons-training-", StringComparison.Ordinal)))
                {
                    continue;
                }
                // Only icons with a laid-out width are drawn; zero-width ones are hidden by the
                // game.
                if (ico.worldBound.width > 0f)
                {
                    IconAt(c, ico);
                }
            }
        }

        // Key / Preference / Training Focus legend.
        VisualElement swatch = Tree.ByName(attrs, "AttributesKey");
        if (swatch != null && Shown.Visible(swatch))
        {
            // FocusFrame and TrainingFocusFrame share the focus swatch class.
            foreach ((string nm, string cls) in new[]
            {
                ("KeyFrame", "jm-tp__sw--key"), ("PreferredFrame", "jm-tp__sw--pref"),
                ("FocusFrame", "jm-tp__sw--focus"), ("TrainingFocusFrame", "jm-tp__sw--focus"),
            })
            {
                VisualElement e = Tree.ByName(swatch, nm);
                if (e == null || !Shown.Visible(e))
                {
                    continue;
                }
                VisualElement t = Tree.Find(e, x => Tree.TypeName(x) == "SIText");
                if (t == null)
                {
                    continue;
                }
                Rect r = c.R(t);
                // A 10 px square sits 14 px left of the label, centred on it vertically. Only the
                // key swatch is filled, with the accent at 70% alpha.
                BoxAt(c, new Rect(r.x - 14f, r.y + r.height / 2f - 5f, 10f, 10f), "jm-tp__sw " + cls, cls == "jm-tp__sw--key"
                    ? f => { Color k = accent; k.a = 0.7f; f.style.backgroundColor = k; }
                    : null);
                TextAt(c, t, "jm-tp__muted");
            }
        }

        DrawFeetAndTraits(c, attrs);
    }

    /// <summary>
    /// The search starts at the parent, so e's own classes are not considered.
    /// </summary>
    private static VisualElement Ancestor(VisualElement e, string cls)
    {
        for (VisualElement v = e.hierarchy.parent; v != null; v = v.hierarchy.parent)
        {
            if (v.ClassListContains(cls))
            {
                return v;
            }
        }
        return null;
    }

    // -- Footedness and special traits, at the bottom of the list -----------

    private static void DrawFeetAndTraits(Ctx c, VisualElement attrs)
    {
        // The whole block is claimed up front, so none of its game text comes back through
        // Leftovers.
        VisualElement block = Tree.ByName(attrs, "FootednessAndTraitsFrame");
        if (block == null || !Shown.Visible(block))
        {
            return;
        }

        // Read now, so the deferred build uses this pass's language, which is also part of the
        // key.
        bool de = Plugin.German;
        MarkDone(c, block);
        Rect fr = c.R(block);

        // -- Footedness: a boot and the steps per foot, and the same bound
        //    word the game draws underneath --

        List<(string Foot, string Word, int Steps, int Range)> feet = new List<(string, string, int, int)>();
        // Left is read before right, and the drawn order follows that.
        VisualElement foot = Tree.ByName(block, "PlayerReportFootednessBlock");
        if (foot != null)
        {
            foreach ((string remap, string side) in new[] { ("LeftFootRemapper", "left"), ("RightFootRemapper", "right") })
            {
                VisualElement rm = Tree.ByName(foot, remap);
                VisualElement stepper = Tree.ByName(rm, "stepper");
                if (stepper == null)
                {
                    continue;
                }
                // Steps are the stepper's children, and the foot's count is how many of them carry
                // the selected class.
                int count = stepper.hierarchy.childCount;
                int on = 0;
                for (int i = 0; i < count; i++)
                {
                    if (stepper.hierarchy[i].ClassListContains("stepper-step--selected"))
                    {
                        on++;
                    }
                }
                // The foot's word is found by its binding path ending in footednessString.
                VisualElement word = Tree.Find(rm, x => (Bind.PathOf(x) ?? "").EndsWith("footednessString", StringComparison.OrdinalIgnoreCase));
                string value = Bind.Plain(Tree.Text(word)) ?? "";
                // Range is at least 1, so the scale below never divides by zero.
                feet.Add((side, value, on, Math.Max(count, 1)));
            }
        }

        // -- Special traits, each as a card with a coin and a caption --

        List<string> traits = Traits.Of(Tree.ByName(block, "PlayerTraitsList"));
        VisualElement none = Tree.ByName(block, "PlayerTraitsNoDataText");
        string noneText = none != null && Shown.Visible(none) ? Txt(none) : "";

        // Covers the block's rectangle, every foot's steps, range and word, the traits and the
        // empty-state text, so any of them changing rebuilds the panel.
        c.Key.Append((int)fr.x).Append((int)fr.y).Append((int)fr.width).Append((int)fr.height)
            .Append(string.Join(",", feet.Select(f => f.Foot + f.Steps + "/" + f.Range + f.Word)))
            .Append(string.Join(",", traits)).Append(noneText);

        // The panel is built in one piece: feet title, both feet, traits heading with count, then
        // the trait grid.
        c.Draws.Add(() =>
        {
            VisualElement panel = Abs(fr, "jm-tf");
            panel.Add(Lbl(de ? "FÜSSE" : "FEET", "jm-tf__title"));

            VisualElement foots = new VisualElement { pickingMode = PickingMode.Ignore };
            foots.AddToClassList("jm-tf__feet");
            // Each foot is scaled to 0–20 for its colour class. Three of five steps gives 20·3/5 =
            // 12, and the step count is first clamped to 0..range.
            foreach ((string side, string word, int on, int range) in feet)
            {
                // A foot is drawn against the slider's twenty.
                int value = (int)Math.Round(20f * Math.Clamp(on, 0, range) / range);

                VisualElement f = new VisualElement { pickingMode = PickingMode.Ignore };
                f.AddToClassList("jm-tf__foot");
                VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
                // The boot icon class is built from the side, so left and right get their own
                // boots.
                icon.AddToClassList("special-icons-" + side + "-foot-size-xxl--128px--strength-strong");
                icon.AddToClassList("jm-foot");
                icon.AddToClassList(ProfileLayout.ValueClass(value));
                icon.style.width = 36f;
                icon.style.height = 36f;
                f.Add(icon);

                VisualElement words = new VisualElement { pickingMode = PickingMode.Ignore };
                words.AddToClassList("jm-tf__footwords");
                words.Add(new Label(side == "left"
                    ? (de ? "LINKS" : "LEFT")
                    : (de ? "RECHTS" : "RIGHT")) { pickingMode = PickingMode.Ignore });
                words[0].AddToClassList("jm-tf__footside");
                // An empty bound word shows as a dash, so the line keeps its height.
                VisualElement bound = new Label(word.Length > 0 ? word : "–") { pickingMode = PickingMode.Ignore };
                bound.AddToClassList("jm-tf__footword");
                bound.AddToClassList(ProfileLayout.ValueClass(value));
                words.Add(bound);

                VisualElement marks = new VisualElement { pickingMode = PickingMode.Ignore };
                marks.AddToClassList("jm-tf__steps");
                // One mark per step of the range, with the first "on" marks lit in the foot's
                // value colour.
                for (int i = 0; i < range; i++)
                {
                    VisualElement step = new VisualElement { pickingMode = PickingMode.Ignore };
                    step.AddToClassList("jm-tf__step");
                    if (i < on)
                    {
                        step.AddToClassList("jm-tf__step--on");
                        step.AddToClassList(ProfileLayout.ValueClass(value));
                    }
                    marks.Add(step);
                }
                words.Add(marks);
                f.Add(words);

                foots.Add(f);
            }
            panel.Add(foots);

            VisualElement head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("jm-tf__head");
            head.Add(new Label(de ? "SPIELWEISE" : "TRAITS") { pickingMode = PickingMode.Ignore });
            head[0].AddToClassList("jm-tf__title");
            // The count appears only when there is at least one trait.
            if (traits.Count > 0)
            {
                Label count = new Label(traits.Count.ToString(CultureInfo.InvariantCulture)) { pickingMode = PickingMode.Ignore };
                count.AddToClassList("jm-tf__count");
                head.Add(count);
            }
            panel.Add(head);

            VisualElement grid = new VisualElement { pickingMode = PickingMode.Ignore };
            grid.AddToClassList("jm-tf__grid");
            // With no traits, the game's own no-data text is used if it was visible, otherwise a
            // fixed phrase in the current language.
            if (traits.Count == 0)
            {
                Label empty = new Label(noneText.Length > 0 ? noneText : (de ? "Keine besonderen Spielweisen" : "No traits")) { pickingMode = PickingMode.Ignore };
                empty.AddToClassList("jm-tf__none");
                grid.Add(empty);
            }
            foreach (string trait in traits)
            {
                VisualElement t = new VisualElement { pickingMode = PickingMode.Ignore };
                t.AddToClassList("jm-tf__trait");
                // Past five traits each card takes the half-width class, so the grid uses two
                // columns.
                if (traits.Count > 5)
                {
                    t.AddToClassList("jm-tf__trait--half");
                }
                VisualElement coin = new VisualElement { pickingMode = PickingMode.Ignore };
                coin.AddToClassList("jm-tf__coin");
                // An icon with no texture falls back to the sparkles icon. Every icon is tinted
                // with the same coin colour.
                Image icon = new Image { pickingMode = PickingMode.Ignore, image = CardParts.Tex("icon-" + Traits.IconOf(trait)) ?? CardParts.Tex("icon-sparkles"), scaleMode = ScaleMode.ScaleToFit, tintColor = CardParts.Coin("g") };
                icon.AddToClassList("jm-tf__icon");
                coin.Add(icon);
                t.Add(coin);
                Label text = new Label(trait) { pickingMode = PickingMode.Ignore };
                text.AddToClassList("jm-tf__text");
                t.Add(text);
                grid.Add(t);
            }
            panel.Add(grid);

            c.Layer.Add(panel);
        });
    }

    // -- Leftovers: any plain game text not claimed above --------------------

    private static void Leftovers(Ctx c, VisualElement part)
    {
        // Every visible sitext under the part not claimed by an earlier step is drawn in place, so
        // nothing the fade hid stays unreadable.
        foreach (VisualElement t in part.Query(null, "sitext").Build().ToList())
        {
            // Tooltip text is left out, since it appears only while hovering.
            if (c.Done.Contains(t.Pointer) || !Shown.Visible(t) || InTooltip(t))
            {
                continue;
            }
            string text = Txt(t);
            if (text.Length == 0)
            {
                continue;
            }
            Rect r = c.R(t);
            // The game's resolved size is copied only above 4 px, so a size still being resolved
            // does not shrink the text.
            float size = t.resolvedStyle.fontSize;
            c.K(t);
            c.Key.Append(text);
            c.Draws.Add(() =>
            {
                // Labels are at least 20 px wide so very short words are not clipped.
                Label l = Lbl(new Rect(r.x, r.y, Math.Max(r.width, 20f), r.height), text, "jm-tp__text");
                if (size > 4f)
                {
                    l.style.fontSize = size;
                }
                c.Layer.Add(l);
            });
        }
    }

    /// <summary>
    /// The check starts at the parent, and any ancestor whose type name is Tooltip counts.
    /// </summary>
    private static bool InTooltip(VisualElement e)
    {
        for (VisualElement v = e.hierarchy.parent; v != null; v = v.hierarchy.parent)
        {
            if (Tree.TypeName(v) == "Tooltip")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An absolutely placed, pointer-ignoring element at the given layer rectangle. Empty parts
    /// from doubled spaces in the class string are skipped.
    /// </summary>
    private static VisualElement Abs(Rect r, string cls)
    {
        VisualElement e = new VisualElement { pickingMode = PickingMode.Ignore };
        foreach (string c in cls.Split(' '))
        {
            if (c.Length > 0)
            {
                e.AddToClassList(c);
            }
        }
        e.style.position = Position.Absolute;
        e.style.left = r.x;
        e.style.top = r.y;
        e.style.width = r.width;
        e.style.height = r.height;
        return e;
    }

    /// <summary>
    /// The same label, pinned to a layer rectangle like Abs.
    /// </summary>
    private static Label Lbl(Rect r, string text, string cls)
    {
        Label l = Lbl(text, cls);
        l.style.position = Position.Absolute;
        l.style.left = r.x;
        l.style.top = r.y;
        l.style.width = r.width;
        l.style.height = r.height;
        return l;
    }

    /// <summary>
    /// A pointer-ignoring label. The class string is split on spaces, and empty parts are skipped.
    /// </summary>
    private static Label Lbl(string text, string cls)
    {
        Label l = new Label(text) { pickingMode = PickingMode.Ignore };
        foreach (string c in cls.Split(' '))
        {
            if (c.Length > 0)
            {
                l.AddToClassList(c);
            }
        }
        return l;
    }
}
