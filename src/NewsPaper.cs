/*
 * Turns the game's news card into a newspaper page, one step per frame. Frame looks for the
 * largest shown panel whose name contains "News" and ends in "Card", and offers it to NewsArticle
 * first. If NewsArticle declines the card, Frame inserts a sheet before the card in its parent,
 * opens the parent's overflow and veils the card; the sheet holds a shadow, a paper stack and a
 * paper layer with a masthead. Pass then walks the card's descendants on a timer, hiding large
 * pictures, turning fills to paper, borders to rules, squaring corners and inking light texts.
 * Original style values are kept in Changed, Opened and Hidden, and RemoveAll restores each one
 * only where the style still holds the value set here.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx.Unity.IL2CPP.UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static class NewsPaper
{
    /// <summary>
    /// Paper is the fill for light surfaces and Paper2 the fill for surfaces that were dark.
    /// </summary>
    private static readonly Color Paper = new(0.886f, 0.863f, 0.804f);
    private static readonly Color Paper2 = new(0.835f, 0.804f, 0.733f);
    private static readonly Color Ink = new(0.129f, 0.114f, 0.094f);
    private static readonly Color Ink3 = new(0.369f, 0.337f, 0.29f);
    private static readonly Color Rule = new(0.129f, 0.114f, 0.094f, 0.55f);
    /// <summary>
    /// Clear has Paper's RGB with zero alpha, so large fills become see-through and RemoveAll can
    /// still tell them apart from Paper.
    /// </summary>
    private static readonly Color Clear = new(0.886f, 0.863f, 0.804f, 0f);
    /// <summary>
    /// Ink at 7% alpha, used as the fill of buttons.
    /// </summary>
    private static readonly Color BtnTint = new(0.129f, 0.114f, 0.094f, 0.07f);
    /// <summary>
    /// Keyed by the element's native pointer, so the same element found by a later query maps to
    /// the same record.
    /// </summary>
    private static readonly Dictionary<nint, Mine> Changed = new();
    private static readonly HashSet<string> Logged = new();
    private static float _nextFind;
    private static float _nextPass;

    /// <summary>
    /// Holds an element's inline style values from before they were overridden, plus flags for
    /// which overrides happened; RemoveAll restores only the flagged ones.
    /// </summary>
    private sealed class Mine
    {
        public VisualElement E;
        public StyleColor OldBg, OldColor, OldBorder;
        public StyleBackground OldImage;
        public StyleLength OldRadius;
        public bool Bg, Color, Image, Border, Radius;
        public bool Ink;
        public global::UnityEngine.Color InkColour;
    }

    private static VisualElement _card;
    private static int _passes;

    /// <summary>
    /// Height in pixels reserved above the card for the masthead; it is added to the sheet height
    /// and subtracted from its top.
    /// </summary>
    private const float MastH = 58f;
    private static VisualElement _np;
    private static VisualElement _npShadow;
    private static VisualElement _npStack;
    private static VisualElement _npSheet;
    private static VisualElement _npFrame;
    private static VisualElement _classed;
    /// <summary>
    /// Sheet position and size as x, y, width, height; width and height are kept once set and are
    /// only recomputed after a reset to default.
    /// </summary>
    private static Vector4 _npAt;
    private static int _mastW;
    private static int _jumps;
    private static Label _mastTitle;
    private static Rect _lastLay;
    private static VisualElement _veiled;
    private static StyleFloat _veilOld;
    private static float _veilSince;
    /// <summary>
    /// Card width and card height plus MastH, as "WxH", that the sheet was last built for; an empty
    /// value forces a rebuild.
    /// </summary>
    private static string _npSize = "";
    /// <summary>
    /// Containers whose overflow was opened, each with its earlier value, so DropSheet can put it
    /// back.
    /// </summary>
    private static readonly List<(VisualElement, StyleEnum<Overflow>)> Opened = new();
    private static readonly List<(VisualElement, StyleFloat)> Hidden = new();
    private static string _watch = "";

    /// <summary>
    /// Walks from e up through its parents and returns true if e or any ancestor is a panel named
    /// like the news card. This is Frame's name test without the shown and width checks.
    /// </summary>
    internal static bool InNewsCard(VisualElement e)
    {
        for (var a = e; a != null; a = a.hierarchy.parent)
        {
            if (Panels.IsPanel(a))
            {
                var n = a.name ?? "";
                if (n.IndexOf("News", StringComparison.Ordinal) >= 0 &&
                    n.EndsWith("Card", StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps whichever element has the largest world-bound area. The comparison is strict, so the
    /// first of equal areas wins, and with area starting at 0 an element with zero area is never
    /// picked.
    /// </summary>
    private static void Area(VisualElement e, ref VisualElement biggest, ref float area)
    {
        var a = e.worldBound.width * e.worldBound.height;
        if (a > area)
        {
            area = a;
            biggest = e;
        }
    }

    /// <summary>
    /// Decides whether a text sits on a surface papered here by walking up from it. The first
    /// papered ancestor gives true. A fill with alpha of 0.6 or more, any background image or an
    /// Image found first gives false, so text on its own surface keeps its colour. Reaching a panel
    /// boundary or the root also gives false. The card is in the set, so it is matched before its
    /// own panel check.
    /// </summary>
    private static bool OnPaper(VisualElement e, HashSet<nint> papered)
    {
        for (var a = e; a != null; a = a.hierarchy.parent)
        {
            if (papered.Contains(a.Pointer))
            {
                return true;
            }
            var s = a.resolvedStyle;
            if (s.backgroundColor.a >= 0.6f || s.backgroundImage.texture != null ||
                s.backgroundImage.renderTexture != null || s.backgroundImage.sprite != null ||
                a.TryCast<Image>()?.image != null)
            {
                return false;
            }
            if (Panels.IsPanel(a))
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the element's record, creating and registering an empty one the first time.
    /// </summary>
    private static Mine Get(VisualElement e)
    {
        if (!Changed.TryGetValue(e.Pointer, out var m))
        {
            m = new Mine { E = e };
            Changed[e.Pointer] = m;
        }
        return m;
    }

    /// <summary>
    /// Relative luminance with Rec. 709 weights; for Ink it gives about 0.027+0.082+0.007 ≈ 0.12,
    /// well under the 0.5 used here to split dark from light.
    /// </summary>
    private static float Lum(global::UnityEngine.Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

    /// <summary>
    /// Sum of absolute RGB differences, ignoring alpha; a border within 0.05 of Rule counts as
    /// already ruled.
    /// </summary>
    private static float ColorDiff(global::UnityEngine.Color a, global::UnityEngine.Color b) =>
        Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b);

    /// <summary>
    /// Clears the paper layer and rebuilds the masthead for width w: a centred title, the date at
    /// the left, the club and issue at the right, and two rules.
    /// </summary>
    private static void Masthead(int w)
    {
        for (var i = _npSheet.hierarchy.childCount - 1; i >= 0; i--)
        {
            _npSheet.hierarchy[i].RemoveFromHierarchy();
        }
        var g = Plugin.German;
        var ink = new Color(0.082f, 0.071f, 0.055f);
        var ink3 = new Color(0.294f, 0.275f, 0.243f);
        var title = NewsArticle.T(_npSheet, g ? "FUSSBALL-ZEITUNG" : "FOOTBALL DAILY", 0f, 6f, 34f, ink, "b", w);
        _mastTitle = title;
        title.style.unityTextAlign = TextAnchor.UpperCenter;
        title.style.letterSpacing = 2f;
        var kicker = NewsArticle.T(_npSheet, NewsArticle.Today(g, true), 26f, 24f, 12f, ink3, "i", 300f);
        kicker.style.unityTextAlign = TextAnchor.UpperLeft;
        var name = Career.ManagerClubName ?? "";
        var today = PortalPage.GameToday();
        // The issue number is the game date's day of year, or 1 when there is no game date.
        var issue = $"Nº {(today.HasValue ? today.Value.DayOfYear : 1)} · €2,50";
        // A 300 px label at w - 326 ends 26 px from the right edge, mirroring the date label at x
        // 26.
        var meta = NewsArticle.T(
            _npSheet, (name.Length > 0 ? name + " · " : "") + issue,
            w - 326, 24f, 12f, ink3, "i", 300f);
        meta.style.unityTextAlign = TextAnchor.UpperRight;
        // A thick 4 px rule at y 48 and a thin 1 px rule at MastH - 4 = 54, each inset 22 px on
        // both sides.
        foreach (var (y, h) in new[] { (48f, 4f), (MastH - 4f, 1f) })
        {
            var r = new VisualElement { pickingMode = PickingMode.Ignore };
            Place(r, 22f, y, w - 44, h);
            r.style.backgroundColor = new Color(ink.r, ink.g, ink.b, 0.85f);
            _npSheet.Add(r);
        }
    }

    private static void Place(VisualElement e, float x, float y, float w, float h)
    {
        e.style.position = Position.Absolute;
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
    }

    private static int _watchLogs;

    /// <summary>
    /// Diagnostic log of how visible the headline, its ink copy, the masthead and the sheet are; it
    /// logs only when the description changes, and at most 60 times.
    /// </summary>
    private static void Watch()
    {
        if (_watchLogs >= 60 || _card == null)
        {
            return;
        }
        var head = Tree.ByName(_card, "newsHeadlineText")?.TryCast<TextElement>();
        var mine = InkText.CopyOf(head);
        var line = "fm " + Seen(head) + " | copy " + Seen(mine) + " | masthead " + Seen(_mastTitle)
                   + " | sheet " + Seen(_npSheet) + (_veiled != null ? " | veiled" : "");
        if (line == _watch)
        {
            return;
        }
        _watch = line;
        _watchLogs++;
        Plugin.Logger.LogInfo($"Newspaper watch, frame {Time.frameCount} ({Time.unscaledTime:0.00} s): {line}");
    }

    /// <summary>
    /// Describes an element's visibility: "none" for null, "gone" when detached from a panel, else
    /// the product of opacities up the chain. The first display-none ancestor ends the walk, and
    /// the first hidden one is noted. For example, opacity 1 under a parent at 0.5 and a
    /// grandparent at 0 reports op 0.00.
    /// </summary>
    private static string Seen(VisualElement e)
    {
        if (e == null)
        {
            return "none";
        }
        if (e.panel == null)
        {
            return "gone";
        }
        var op = 1f;
        var cause = "";
        for (var a = e; a != null; a = a.hierarchy.parent)
        {
            var s = a.resolvedStyle;
            op *= s.opacity;
            if (s.display == DisplayStyle.None)
            {
                cause = " display-none@" + (ReferenceEquals(a, e) ? "self" : "#" + a.name);
                break;
            }
            if (s.visibility != Visibility.Visible && cause.Length == 0)
            {
                cause = " hidden@" + (ReferenceEquals(a, e) ? "self" : "#" + a.name);
            }
        }
        var b = e.worldBound;
        var t = e.TryCast<TextElement>();
        var col = t != null ? " #" + ColorUtility.ToHtmlStringRGB(((VisualElement)t).resolvedStyle.color) : "";
        return $"op {op:0.00}{cause}{col} at {b.x:0},{b.y:0} {b.width:0}x{b.height:0}";
    }

    /// <summary>
    /// Keeps the sheet aligned with the card's layout every frame. The sheet shares the card's
    /// parent, so layout coordinates line up.
    /// </summary>
    private static void Follow()
    {
        if (_np == null || _np.panel == null || _npFrame == null || _npFrame.panel == null)
        {
            return;
        }
        var l = _npFrame.layout;
        if (float.IsNaN(l.width) || l.width < 300f)
        {
            return;
        }
        if (_lastLay.width > 0)
        {
            // Position or height changes of more than 2 px are logged, up to 12 times.
            if (Math.Abs(l.y - _lastLay.y) > 2f || Math.Abs(l.height - _lastLay.height) > 2f)
            {
                if (_jumps++ < 12)
                {
                    Plugin.Logger.LogInfo($"Newspaper window: FM's window moved – " +
                                          $"y {_lastLay.y:0} → {l.y:0}, height {_lastLay.height:0} → {l.height:0}.");
                }
            }
        }
        _lastLay = l;
        var make = (int)Mathf.Round(l.width);
        var makeH = (int)Mathf.Round(l.height + MastH);
        var m = 26;
        // A 26 px margin all round plus the masthead above. A card at 100,200 sized 800×500 gives
        // make 800, makeH 558 and a sheet at 74,116 sized 852×610.
        var wantAt = new Vector4(l.x - m, l.y - MastH - m,
            _npAt.z > 0 ? _npAt.z : make + 2 * m, _npAt.w > 0 ? _npAt.w : makeH + 2 * m);
        // Moves smaller than 0.5 px (squared distance 0.25) are ignored, so the sheet is not
        // restyled every frame.
        if ((wantAt - _npAt).sqrMagnitude > 0.25f)
        {
            _npAt = wantAt;
            Place(_np, wantAt.x, wantAt.y, wantAt.z, wantAt.w);
        }
        // A card size different from the built one makes the next Pass run at once.
        if (make + "x" + makeH != _npSize)
        {
            _nextPass = 0f;
        }
    }

    /// <summary>
    /// True when there is no headline element, since there is nothing to wait for, and false while
    /// its text is empty. Otherwise it is true if InkText holds a copy, or if the headline is
    /// already dark and has no white runs; &amp;&amp; binds tighter than ||.
    /// </summary>
    private static bool HeadInked(VisualElement card)
    {
        var head = Tree.ByName(card, "newsHeadlineText")?.TryCast<TextElement>();
        if (head == null)
        {
            return true;
        }
        if (string.IsNullOrEmpty(head.text))
        {
            return false;
        }
        return InkText.Has(head) || Lum(head.resolvedStyle.color) < 0.5f && !InkText.HasWhite(head.text);
    }

    private static void Unveil()
    {
        try
        {
            // Opacity is put back only if it is still 0 and the card is still attached; failures
            // are ignored.
            if (_veiled?.panel != null && _veiled.style.opacity.value == 0f)
            {
                _veiled.style.opacity = _veilOld;
            }
        }
        catch (Exception) { }
        _veiled = null;
    }

    /// <summary>
    /// Takes the sheet down and resets every sheet field so Frame builds a new one. Overflow and
    /// picture opacity are restored only if they still hold the values set here. Changed is left
    /// for RemoveAll.
    /// </summary>
    private static void DropSheet()
    {
        Unveil();
        InkText.Remove("news");
        try
        {
            _np?.RemoveFromHierarchy();
        }
        catch (Exception) { }
        foreach (var (e, was) in Opened)
        {
            try
            {
                if (e.style.overflow.value == Overflow.Visible)
                {
                    e.style.overflow = was;
                }
            }
            catch (Exception) { }
        }
        foreach (var (e, was) in Hidden)
        {
            try
            {
                if (e.style.opacity.value == 0f)
                {
                    e.style.opacity = was;
                }
            }
            catch (Exception) { }
        }
        try
        {
            _classed?.RemoveFromClassList("jm-np");
        }
        catch (Exception) { }
        Opened.Clear();
        Hidden.Clear();
        _classed = null;
        _npFrame = _npSheet = _npStack = _npShadow = _np = null;
        _npSize = "";
        _mastW = 0;
        _lastLay = default;
        _mastTitle = null;
        _watch = "";
    }

    /// <summary>
    /// Every frame: finds FM's news card (twice a second), hands it to the article page first; a card
    /// the article leaves to FM becomes a newspaper – a sheet with masthead around it, FM's surfaces
    /// turned to paper and its texts to ink, the card veiled until its headline is inked.
    /// </summary>
    public static void Frame()
    {
        var now = Time.unscaledTime;
        if (now >= _nextFind)
        {
            // The card search runs at most twice a second.
            _nextFind = now + 0.5f;
            VisualElement best = null;
            var area = 0f;
            foreach (var tree in Panels.Roots())
            {
                var found = Tree.Find(tree, x => Panels.IsPanel(x) && (x.name ?? "").IndexOf("News", StringComparison.Ordinal) >= 0
                    && (x.name ?? "").EndsWith("Card", StringComparison.Ordinal) && Panels.IsShown(x) && x.worldBound.width >= 300f);
                if (found != null) Area(found, ref best, ref area);
            }
            // Compared by native pointer, so finding the same card again keeps all its state.
            if (best?.Pointer != _card?.Pointer)
            {
                // A different card, or none, undoes everything done to the old one.
                RemoveAll();
                _card = best;
                _passes = 0;
                _nextPass = 0f;
                if (best != null) Plugin.Logger.LogInfo($"Newspaper: FM's news card #{best.name} {best.worldBound.width:0}×{best.worldBound.height:0} found.");
            }
        }
        if (_card == null) return;
        if (_card.panel == null)
        {
            RemoveAll();
            return;
        }
        if (NewsArticle.Frame(_card))
        {
            // The page has the card: a newspaper already laid on it goes (the page is set anew).
            if (_np != null) RemoveAll();
            return;
        }
        var parent = _card.hierarchy.parent;
        if (parent == null) return;
        // No sheet yet, or it was detached: leftovers are dropped and a new sheet is built.
        if (_np == null || _np.panel == null)
        {
            DropSheet();
            _npFrame = _card;
            _np = new VisualElement { name = "jm-np-sheet", pickingMode = PickingMode.Ignore };
            _npShadow = new VisualElement { name = "jm-np-shadow", pickingMode = PickingMode.Ignore };
            _npStack = new VisualElement { name = "jm-np-stack", pickingMode = PickingMode.Ignore };
            _npSheet = new VisualElement { name = "jm-np-paper", pickingMode = PickingMode.Ignore };
            _np.Add(_npShadow);
            _np.Add(_npStack);
            _np.Add(_npSheet);
            // Before FM's card, so the sheet lies under it.
            parent.hierarchy.Insert(parent.hierarchy.IndexOf(_card), _np);
            _classed = _card;
            _card.AddToClassList("jm-np");
            // The sheet reaches past the card, so the card's parent may not clip it.
            Opened.Add((parent, parent.style.overflow));
            parent.style.overflow = Overflow.Visible;
            // The card is hidden until its headline is inked, so it does not show in its own
            // colours first.
            _veiled = _card;
            _veilOld = _card.style.opacity;
            _veilSince = now;
            _card.style.opacity = 0f;
        }
        var l = _npFrame.layout;
        var size = Mathf.Round(l.width) + "x" + Mathf.Round(l.height + MastH);
        // NaN or narrow layouts are skipped until the card has a real size.
        if (!float.IsNaN(l.width) && l.width >= 300f && size != _npSize)
        {
            // A new size of FM's card: the sheet is measured and made anew.
            _npSize = size;
            // Zeroing _npAt makes Follow compute a new width and height.
            _npAt = default;
            Follow();
            int w = (int)_npAt.z, h = (int)_npAt.w, sm = NewsArticle.ShadowMargin;
            var tex = NewsArticle.SheetTextures(w, h);
            // The shadow reaches ShadowMargin past the sheet on every side and is shifted down by
            // half that margin.
            Place(_npShadow, -sm, -sm / 2f, w + 2 * sm, h + 2 * sm);
            _npShadow.style.backgroundImage = new StyleBackground(tex.Item2);
            _npStack.Clear();
            NewsArticle.Stack(_npStack, tex.Item1, 0f, 0f, w, h);
            Place(_npSheet, 0f, 0f, w, h);
            _npSheet.style.backgroundImage = new StyleBackground(tex.Item1);
            foreach (var e in new[] { _npShadow, _npSheet })
                e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100f), Length.Percent(100f)));
            Masthead(w);
            _mastW = w;
        }
        Follow();
        // The veil lifts once the headline is inked, or after one second at most.
        if (_veiled != null && (HeadInked(_card) || now - _veilSince > 1f)) Unveil();
        if (now >= _nextPass) Pass(now);
        Watch();
    }

    /// <summary>
    /// FM's card on our paper: large pictures hidden, fills turned to paper (clear where large,
    /// buttons tinted), lines to rules, corners square, light texts to ink – the headline and texts
    /// with white runs through an ink copy.
    /// </summary>
    private static void Pass(float now)
    {
        // The first three passes come 0.15 s apart, later ones 0.6 s apart.
        _nextPass = now + (_passes++ < 3 ? 0.15f : 0.6f);
        var cb = _card.worldBound;
        var area = cb.width * cb.height;
        if (float.IsNaN(area) || area < 1f) return;
        var head = Tree.ByName(_card, "newsHeadlineText");
        // The card itself counts as paper, so texts that reach it without an own surface get
        // inked.
        var papered = new HashSet<nint> { _card.Pointer };
        foreach (var e in _card.Query().Build().ToList())
        {
            // Elements named "jm-" are skipped, so added layers are not restyled.
            if ((e.name ?? "").StartsWith("jm-", StringComparison.Ordinal)) continue;
            var b = e.worldBound;
            if (float.IsNaN(b.width) || b.width < 1f) continue;
            var r = e.resolvedStyle;
            var t = e.TryCast<TextElement>();
            if (t == null)
            {
                var image = r.backgroundImage.texture != null || r.backgroundImage.sprite != null ||
                            r.backgroundImage.renderTexture != null || e.TryCast<Image>()?.image != null;
                if (image)
                {
                    // Pictures covering at least 30% of the card are hidden, each element only
                    // once, with its earlier opacity kept.
                    if (b.width * b.height >= area * 0.3f && !Hidden.Exists(x => x.Item1.Pointer == e.Pointer))
                    {
                        Hidden.Add((e, e.style.opacity));
                        e.style.opacity = 0f;
                    }
                    continue;
                }
                var m = Get(e);
                // Fills with alpha of 0.25 or more are replaced; the original value is recorded
                // only the first time.
                if (r.backgroundColor.a >= 0.25f)
                {
                    if (!m.Bg)
                    {
                        m.OldBg = e.style.backgroundColor;
                        m.Bg = true;
                    }
                    // Buttons get BtnTint, fills of 40% or more of the card become Clear, and the
                    // rest become Paper2 if dark or Paper otherwise. On a 1000×600 card (600000),
                    // an 800×400 panel (320000) is over 240000 and goes Clear.
                    var want = Tree.TypeName(e).Contains("Button") ? BtnTint
                        : b.width * b.height >= area * 0.4f ? Clear
                        : Lum(r.backgroundColor) < 0.5f ? Paper2 : Paper;
                    if (e.style.backgroundColor.value != want) e.style.backgroundColor = want;
                    papered.Add(e.Pointer);
                }
                // A visible border not already near Rule becomes a 1 px rule on all sides, once
                // per element.
                if (!m.Border && r.borderTopWidth > 0.4f && r.borderTopColor.a > 0.05f && ColorDiff(r.borderTopColor, Rule) > 0.05f)
                {
                    m.OldBorder = e.style.borderTopColor;
                    m.Border = true;
                    e.style.borderLeftColor = e.style.borderRightColor = e.style.borderBottomColor = e.style.borderTopColor = Rule;
                    e.style.borderLeftWidth = e.style.borderRightWidth = e.style.borderBottomWidth = e.style.borderTopWidth = 1f;
                }
                // Corners are squared only on elements whose fill was replaced.
                if (!m.Radius && r.borderTopLeftRadius > 0f && m.Bg)
                {
                    m.OldRadius = e.style.borderTopLeftRadius;
                    m.Radius = true;
                    e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = 0f;
                }
                continue;
            }
            // Texts that are already copied, empty or not on paper are left alone.
            if (InkText.Has(t) || string.IsNullOrEmpty(t.text) || !OnPaper(t, papered)) continue;
            // The headline and texts with white runs go through an InkText copy under the "news"
            // key instead of a colour change.
            if (head != null && t.Pointer == head.Pointer || InkText.HasWhite(t.text))
            {
                InkText.Keep(t, Ink, "news");
                continue;
            }
            // Texts that are already dark keep their colour.
            if (Lum(r.color) <= 0.5f) continue;
            var mt = Get(t);
            if (!mt.Color)
            {
                mt.OldColor = t.style.color;
                mt.Color = true;
            }
            // Small print is the lighter ink.
            mt.Ink = true;
            mt.InkColour = r.fontSize < 13f ? Ink3 : Ink;
            if (t.style.color.value != mt.InkColour) t.style.color = mt.InkColour;
        }
    }

    /// <summary>
    /// Undoes everything: the article page, the sheet, and each recorded style change. Values
    /// changed by the game since then are left as they are. Each element is restored inside its own
    /// try, so one failure does not stop the rest.
    /// </summary>
    public static void RemoveAll()
    {
        NewsArticle.Remove();
        DropSheet();
        foreach (var m in Changed.Values)
        {
            try
            {
                var e = m.E;
                var bg = e.style.backgroundColor.value;
                if (m.Bg && (bg == Paper || bg == Paper2 || bg == Clear || bg == BtnTint))
                {
                    e.style.backgroundColor = m.OldBg;
                }
                if (m.Border)
                {
                    var c = e.style.borderTopColor;
                    if (c.value == Rule || c.value == Clear)
                    {
                        e.style.borderLeftColor = e.style.borderRightColor = e.style.borderBottomColor = e.style.borderTopColor = m.OldBorder;
                        // Border widths return to no inline value, so the game's stylesheet widths
                        // apply again.
                        e.style.borderLeftWidth = e.style.borderRightWidth = e.style.borderBottomWidth = e.style.borderTopWidth = new StyleFloat(StyleKeyword.Null);
                    }
                }
                if (m.Image)
                {
                    e.style.backgroundImage = m.OldImage;
                }
                if (m.Radius)
                {
                    var r = e.style.borderTopLeftRadius;
                    // Radius is restored only while it is still the 0 set by Pass.
                    if (r.value.value == 0)
                    {
                        e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = m.OldRadius;
                    }
                }
                if (e.TryCast<TextElement>() is { } t && m.Color
                    && (t.style.color.value == Ink || t.style.color.value == Ink3))
                {
                    t.style.color = m.OldColor;
                }
            }
            catch (Exception) { }
        }
        Changed.Clear();
        _card = null;
    }
}
