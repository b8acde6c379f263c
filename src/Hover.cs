using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Hit testing for our own controls drawn over FM's UI: the tooltip label, registered
/// buttons and open modal cards.
/// </summary>
internal static class Hover
{
    private static Label _tip;
    private static VisualElement _over;
    private static float _overSince, _nextScan;
    private static bool _shown;
    private static string _placedFor;

    /// <summary>Our own root elements; cleared once the game's UI is gone.</summary>
    private static readonly List<VisualElement> Roots = new();

    /// <summary>A button's element, and the action its press triggers.</summary>
    private static readonly Dictionary<nint, (VisualElement e, Action action)> Clicks = new();

    /// <summary>Open modal cards: while one is under the pointer, only what is inside it is clickable.</summary>
    internal static readonly List<VisualElement> Modal = new();

    /// <summary>Each maps a picked element to the control that owns it, or null when it does not.</summary>
    internal static readonly List<Func<VisualElement, VisualElement>> Owners = new();

    private static nint _fontFrom;
    private static int _toldCovered, _toldPage;
    private static float _lastShown = -10f;

    /// <summary>The first owner any of <see cref="Owners"/> names for the picked element, the element itself otherwise.</summary>
    private static VisualElement OwnerOf(VisualElement picked)
    {
        foreach (var f in Owners)
        {
            // An owner function that throws is skipped, and the rest are still asked.
            try { var o = f(picked); if (o != null) return o; } catch (Exception) { }
        }
        return picked;
    }

    /// <summary>
    /// Registers one of our own controls as a button, picked by its rectangle.
    /// </summary>
    public static void OnClick(VisualElement e, Action action)
    {
        if (e == null) return;
        e.pickingMode = PickingMode.Position;
        e.AddToClassList("jm-click");
        // Keyed by the native pointer, so registering the same element again replaces its action
        // instead of adding a second entry.
        Clicks[e.Pointer] = (e, action);
    }

    /// <summary>Whether the element was registered with <see cref="OnClick"/>.</summary>
    public static bool HasClick(VisualElement e) => e != null && Clicks.ContainsKey(e.Pointer);

    /// <summary>The deepest visible element under the pointer that has a tooltip of its own.</summary>
    private static VisualElement Deepest(VisualElement e, Vector2 p, int depth)
    {
        // The depth cap of 40 bounds the recursion on deep trees.
        if (depth > 40 || e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return null;
        var w = e.worldBound;
        var inside = w.Contains(p);
        // Children are searched even outside the bound, except under an element with a
        // non-empty bound that clips with overflow Hidden.
        if (!inside && w.width > 0 && w.height > 0 && e.style.overflow.value == Overflow.Hidden) return null;
        // Later children are drawn on top, so they are searched first.
        for (var i = e.hierarchy.childCount - 1; i >= 0; i--)
        {
            var d = Deepest(e.hierarchy[i], p, depth + 1);
            if (d != null) return d;
        }
        return inside && !string.IsNullOrEmpty(e.tooltip) ? e : null;
    }

    /// <summary>
    /// Runs the action of the smallest registered button under the pointer that nothing
    /// of FM's covers; while a modal card is under the pointer, only buttons inside it
    /// count. Buttons whose element is gone are dropped.
    /// </summary>
    private static void Click()
    {
        // Dead entries are collected here and removed after the loop, since the dictionary cannot
        // change while it is being enumerated.
        var gone = new List<nint>();
        (VisualElement e, Action action) best = default;
        var bestArea = float.MaxValue;
        VisualElement only = null;
        foreach (var r in Modal)
        {
            if (r == null || r.panel == null) continue;
            // The first open card containing the pointer wins; cards no longer in a panel are
            // passed over.
            if (MouseInput.InPanel(r, out var m) && r.worldBound.Contains(m)) { only = r; break; }
        }
        foreach (var kv in Clicks)
        {
            var e = kv.Value.e;
            if (e == null || e.panel == null) { gone.Add(kv.Key); continue; }
            if (!Visible(e) || !MouseInput.InPanel(e, out var p)) continue;
            if (only != null && !Under(e, only)) continue;
            var w = e.worldBound;
            if (!w.Contains(p) || Covered(e, p)) continue;
            var a = w.width * w.height;
            // The smallest area wins, so a 40x20 button (800) nested in a 200x100 one (20000)
            // takes the click; on equal areas the earlier entry stays.
            if (a >= bestArea) continue;
            bestArea = a;
            best = kv.Value;
        }
        // Runs whether or not a button was hit.
        foreach (var k in gone) Clicks.Remove(k);
        if (best.action == null) return;
        // A failing action is logged, not rethrown, so input handling goes on.
        try { best.action(); } catch (Exception ex) { Plugin.Logger.LogWarning($"Click: {ex.Message}"); }
    }

    /// <summary>
    /// Whether FM's own element lies in front of <paramref name="e"/> at the point -
    /// clicking then hits the panel, not the button we have drawn there.
    /// </summary>
    private static bool Covered(VisualElement e, Vector2 p)
    {
        try
        {
            var hit = e.panel?.Pick(p);
            // Nothing picked at the point means nothing covers the button.
            if (hit == null) return false;
            // Inside one of our own controls the click belongs to that control.
            hit = OwnerOf(hit);
            // The outermost of our own ("jm-") ancestors stands for the element.
            var layer = e;
            // The loop keeps overwriting layer, so the topmost "jm-" ancestor is the one that
            // remains.
            for (var up = e; up != null; up = up.hierarchy.parent)
            {
                if ((up.name ?? "").StartsWith("jm-", StringComparison.Ordinal)) layer = up;
            }
            // A page laid out after ours is drawn and hit-tested on top of it.
            var page = PageAbove(layer, p);
            if (page != null)
            {
                // Only the first six such cases are logged, to keep the log short; covered buttons
                // are logged three times at most.
                if (_toldPage++ < 6) Plugin.Logger.LogInfo($"Hover: #{layer.name} lies under a later page of FM's ({Tree.TypeName(page)} #{page.name}) - no tooltip, no click.");
                return true;
            }
            // A hit inside our own layer, or one that contains it, is not in front of it.
            if (Under(hit, layer) || Under(layer, hit)) return false;
            if (!Visible(hit)) return false;
            // Only a surface that is actually drawn - a colour, a texture or a render
            // texture - counts; transparent containers cover nothing.
            var hid = false;
            // Walks up from the hit, stopping at the first ancestor of the layer, because
            // ancestors are drawn behind it.
            for (var h = hit; h != null && !Under(layer, h); h = h.hierarchy.parent)
            {
                var cs = h.resolvedStyle;
                // A background alpha of 0.5 or less counts as transparent.
                if (cs.backgroundColor.a <= 0.5f && cs.backgroundImage.texture == null && cs.backgroundImage.sprite == null && cs.backgroundImage.renderTexture == null) continue;
                hid = true;
                break;
            }
            if (!hid) return false;
            if (_toldCovered++ < 3) Plugin.Logger.LogInfo($"Hover: #{e.name} lies under FM's #{hit.name} ({Tree.TypeName(hit)}) - no tooltip, no click.");
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The first drawn surface under the point in a page laid out after
    /// <paramref name="layer"/> or after one of its ancestors among their siblings.
    /// </summary>
    internal static VisualElement PageAbove(VisualElement layer, Vector2 p)
    {
        for (var e = layer; e != null; e = e.hierarchy.parent)
        {
            var up = e.hierarchy.parent;
            if (up == null) break;
            // Only siblings after e are checked; earlier ones are drawn below it.
            var i = up.hierarchy.IndexOf(e);
            var n = up.hierarchy.childCount;
            for (var s = i + 1; s < n; s++)
            {
                var hit = Surface(up.hierarchy[s], p, 0);
                if (hit != null) return hit;
            }
        }
        return null;
    }

    /// <summary>A drawn element under the point - colour, texture or render texture - naming it; transparent containers are passed through.</summary>
    private static VisualElement Surface(VisualElement e, Vector2 p, int depth)
    {
        // The depth cap of 9 limits how far into a page the search goes.
        if (e == null || depth > 9) return null;
        // Our own controls never count as covering.
        if ((e.name ?? "").StartsWith("jm-", StringComparison.Ordinal)) return null;
        var r = e.resolvedStyle;
        if (r.display == DisplayStyle.None || r.visibility == Visibility.Hidden || r.opacity <= 0.01f) return null;
        var w = e.worldBound;
        // A NaN bound means the element has no layout yet.
        if (float.IsNaN(w.x) || !w.Contains(p)) return null;
        // A drawn element is returned before its children are looked at, since it covers the point
        // whatever lies inside it.
        if (r.backgroundColor.a > 0.5f || r.backgroundImage.texture != null || r.backgroundImage.sprite != null || r.backgroundImage.renderTexture != null) return e;
        for (var i = e.hierarchy.childCount - 1; i >= 0; i--)
        {
            var d = Surface(e.hierarchy[i], p, depth + 1);
            if (d != null) return d;
        }
        return null;
    }

    /// <summary>True when <paramref name="e"/> is <paramref name="root"/> or inside it.</summary>
    private static bool Under(VisualElement e, VisualElement root)
    {
        // Identity is compared by native pointer; at most 60 ancestors are walked.
        for (var n = 0; e != null && n < 60; n++, e = e.hierarchy.parent)
            if (e.Pointer == root.Pointer) return true;
        return false;
    }

    /// <summary>False when the element or any ancestor is not drawn at all.</summary>
    private static bool Visible(VisualElement e)
    {
        // Opacity of 0.01 or less counts as not drawn, as in Surface.
        for (var n = 0; e != null && n < 40; n++, e = e.hierarchy.parent)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden || e.resolvedStyle.opacity <= 0.01f)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Once a frame with the roots of our own controls: a left press runs <see cref="Click"/>, and
    /// the tooltip of the element the pointer rests on is shown beside it, unless FM covers it.
    /// </summary>
    public static void Frame(IEnumerable<VisualElement> roots)
    {
        Roots.Clear();
        foreach (var r in roots) if (r != null && r.panel != null) Roots.Add(r);
        if (MouseInput.LeftPressed()) Click();
        var now = Time.unscaledTime;
        // The tree walk runs twenty times a second, not every frame.
        if (now < _nextScan) return;
        _nextScan = now + 0.05f;
        VisualElement over = null;
        var p = default(Vector2);
        foreach (var r in Roots)
            if (MouseInput.InPanel(r, out p) && (over = Deepest(r, p, 0)) != null) break;
        if (over == null || Covered(over, p))
        {
            if (_shown) _lastShown = now;
            _over = null;
            HideTip();
            return;
        }
        if (_over == null || _over.Pointer != over.Pointer) { _over = over; _overSince = now; }
        // A rest of 0.4 s brings the tooltip up; while one shows, or within a second after, 0.05 s.
        if (now - _overSince < (_shown || now - _lastShown < 1f ? 0.05f : 0.4f)) return;
        ShowTip(over, p);
    }

    /// <summary>Shows the element's tooltip in FM's font, on top of its panel, placed once per element and text.</summary>
    private static void ShowTip(VisualElement e, Vector2 p)
    {
        var root = e.panel.visualTree;
        if (_tip == null)
        {
            _tip = new Label { name = "jm-tip", pickingMode = PickingMode.Ignore };
            _tip.AddToClassList("jm-tip");
            var s = _tip.style;
            s.position = Position.Absolute;
            s.maxWidth = 420f;
            s.whiteSpace = WhiteSpace.Normal;
            s.fontSize = 14f;
            s.color = new Color(0.92f, 0.9f, 0.85f, 1f);
            s.backgroundColor = new Color(0.11f, 0.102f, 0.094f, 0.96f);
            s.paddingLeft = s.paddingRight = 8f;
            s.paddingTop = s.paddingBottom = 5f;
            s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = 4f;
        }
        if (_tip.panel != e.panel)
        {
            root.Add(_tip);
            _placedFor = null;
            _fontFrom = 0;
        }
        // The font is taken from the first of FM's texts in the panel, once per panel and label.
        if (_fontFrom != root.Pointer)
        {
            _fontFrom = root.Pointer;
            var fm = Tree.Find(root, x => x.TryCast<TextElement>() != null && !(x.name ?? "").StartsWith("jm-", StringComparison.Ordinal));
            if (fm != null)
            {
                _tip.style.unityFontDefinition = fm.resolvedStyle.unityFontDefinition;
                _tip.style.unityFont = fm.resolvedStyle.unityFont;
            }
        }
        _tip.text = e.tooltip;
        _tip.style.display = DisplayStyle.Flex;
        _tip.BringToFront();
        _shown = true;
        var key = e.Pointer + "|" + e.tooltip;
        if (_placedFor == key) return;
        _placedFor = key;
        // Below right of the pointer; flipped above it, or moved left, where the panel ends.
        var size = _tip.MeasureTextSize(e.tooltip, 404f, VisualElement.MeasureMode.AtMost, 0f, VisualElement.MeasureMode.Undefined) + new Vector2(16f, 10f);
        var w = root.worldBound;
        var x = p.x + 14f;
        var y = p.y + 20f;
        if (x + size.x > w.xMax) x = Math.Max(w.x, w.xMax - size.x - 4f);
        if (y + size.y > w.yMax) y = Math.Max(w.y, p.y - size.y - 8f);
        _tip.style.left = x;
        _tip.style.top = y;
    }

    /// <summary>Takes the tooltip down.</summary>
    private static void HideTip()
    {
        _shown = false;
        _placedFor = null;
        // State is cleared even when the label is missing, detached or already hidden.
        if (_tip == null || _tip.panel == null || _tip.style.display.value == DisplayStyle.None) return;
        _tip.style.display = DisplayStyle.None;
    }

    /// <summary>Called once the game's UI is gone: the elements are destroyed with it.</summary>
    public static void RemoveAll()
    {
        _tip?.RemoveFromHierarchy();
        _tip = null; _over = null;
        // Modal and Owners are not cleared here.
        Clicks.Clear();
        Roots.Clear();
    }
}
