/*
 * Helpers that read, build and restyle an overlay layer placed over the game's profile screen in
 * UI Toolkit. Before most inline style changes to the game's own elements, the code calls Save,
 * which records that element's original inline styles once in Styles. Layer and Child keep the
 * overlay's elements in Kids and rebuild them once they come off the panel. Paint uses a combined
 * key so the tree is repainted only when the inputs change. NoScroll and Actions pin scroll
 * offsets and the action strip on each call, and most setters write a style only when the current
 * value differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static partial class ProfileLayout
{
    /// <summary>
    /// Checks the element itself and at most seven ancestors above it: any with resolved display
    /// None gives false. A null element, or a hidden ancestor higher up than that, still counts as
    /// shown.
    /// </summary>
    private static bool Shown(VisualElement? e)
    {
        for (var i = 0; e != null && i < 8; i++, e = e.hierarchy.parent)
            if (e.resolvedStyle.display == DisplayStyle.None)
                return false;
        return true;
    }

    /// <summary>Every visible text, top to bottom.</summary>
    private static void VisibleTexts(VisualElement? e, List<string> into, int depth = 0)
    {
        // Depth-first walk with parent text before children's. Null elements, depth beyond 40 and
        // resolved-hidden elements end the branch, so nothing inside a hidden subtree is
        // collected.
        if (e == null || depth > 40 || e.resolvedStyle.display == DisplayStyle.None)
            return;
        // Tooltip subtrees are skipped, matched by type name string.
        if (Tree.TypeName(e) == "Tooltip")
            return;
        // Whitespace-only texts are dropped and the rest are trimmed before they are added.
        var t = Bind.Plain(Tree.Text(e));
        if (!string.IsNullOrWhiteSpace(t))
            into.Add(t.Trim());
        for (var i = 0; i < e.hierarchy.childCount; i++)
            VisibleTexts(e.hierarchy[i], into, depth + 1);
    }

    /// <summary>
    /// One cell of the band: a caption above its content.
    /// </summary>
    private static VisualElement Cell(string caption, VisualElement content)
    {
        // Ignore keeps the cell out of pointer picking. The caption label is added before the
        // content, so it comes first among the children.
        var cell = new VisualElement { pickingMode = PickingMode.Ignore };
        cell.AddToClassList("jm-band__cell");
        cell.Add(Text(caption, "jm-band__caption"));
        cell.Add(content);
        return cell;
    }

    /// <summary>
    /// The star classes of the best-rated role under the position part.
    /// </summary>
    private static List<string> BestRoleStars(VisualElement posPart)
    {
        // Each container is scored from its star class strings: 0.5 if the string contains "half",
        // else 1 if it contains "fullfilled" or "-full", else 0. For example, two full, one half
        // and one empty star give 2.5.
        var best = new List<string>();
        // Starting at -1 lets the first container with any classes win even when its score is 0.
        // Because the comparison is strict, the earlier container wins on a tie. The result is an
        // empty list when no container has classes.
        double bestScore = -1;
        foreach (var container in posPart.Query(null, "fm-star-rating-container").Build().ToList())
        {
            var classes = StarClasses(container);
            if (classes.Count == 0)
                continue;
            var score = classes.Sum(c => c.Contains("half") ? 0.5 : c.Contains("fullfilled") || c.Contains("-full") ? 1 : 0);
            if (score > bestScore)
            {
                bestScore = score; best = classes;
            }
        }
        return best;
    }

    /// <summary>
    /// One star per class list; a dash when there are none.
    /// </summary>
    private static VisualElement Stars(List<string> classes)
    {
        // An empty list gives a single dash label instead of stars.
        var row = Row("jm-band__stars-row");
        if (classes.Count == 0)
        {
            row.Add(Text("–", "jm-band__value"));
            return row;
        }
        foreach (var cls in classes)
        {
            var star = new VisualElement { pickingMode = PickingMode.Ignore };
            // Each entry is a space-separated class list, applied class by class before the common
            // jm-star class.
            foreach (var c in cls.Split(' '))
                star.AddToClassList(c);
            star.AddToClassList("jm-star");
            // Explicit size, or flex-shrink takes them.
            star.style.width = 26;
            star.style.height = 26;
            row.Add(star);
        }
        return row;
    }

    /// <summary>
    /// A muted caption label followed by the given value, inside one row.
    /// </summary>
    private static VisualElement Line(string caption, VisualElement value)
    {
        var row = Row("jm-band__row");
        row.Add(Text(caption, "jm-band__muted"));
        row.Add(value);
        return row;
    }

    /// <summary>
    /// A bare row that ignores pointer picking, with one class applied.
    /// </summary>
    private static VisualElement Row(string cls)
    {
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.AddToClassList(cls);
        return row;
    }

    /// <summary>
    /// Hands a click on the element over to the game's own button.
    /// </summary>
    private static void Link(VisualElement? e, string what, Func<VisualElement?> fmButton)
    {
        // Does nothing for a null element or an empty name.
        if (e == null || what.Length == 0)
            return;
        e.AddToClassList("jm-band__link");
        // fmButton is called only when the click happens, so the game's button is looked up at
        // press time.
        Hover.OnClick(e, () => FmNav.Press(what, fmButton()));
        // An existing tooltip is kept. Otherwise a German or English text is picked through Loc.T.
        if (string.IsNullOrEmpty(e.tooltip))
            e.tooltip = Loc.T("Klick: " + what + " öffnen", "Click: open " + what);
    }

    /// <summary>
    /// Logs what each probed path holds for the league, at most eight times.
    /// </summary>
    private static void LogLeague(string comp)
    {
        // The probed paths are LeaguePaths followed by three division name paths.
        var probe = LeaguePaths.Concat(new[] { "person.Club.Division.Name", "person.Club.Division.ShortName",
            "person.Club.DomesticDivision.Name" });
        // p[7..] drops the first seven characters, which for the three added paths is the
        // "person." prefix. The line is built before the check so that it can be compared with the
        // last logged one.
        var line = "comp.Name " + comp + "; " + string.Join(", ", probe.Select(p => p[7..] + " '" + Probe(p) + "'"));
        // Nothing is logged for an empty competition name or a repeat of the previous line. The
        // counter only grows here, so at most eight lines are ever logged.
        if (comp.Length == 0 || line == _leagueLogged || _leagueLogs >= 8)
            return;
        _leagueLogged = line;
        _leagueLogs++;
        Plugin.Logger.LogInfo("League in the header: " + line);
    }

    private static void Actions(VisualElement? actions, VisualElement card)
    {
        // Works only once both the card and the action strip have a laid-out width.
        if (actions == null || card.worldBound.width <= 0 || actions.layout.width <= 0)
            return;
        // Saved before the first inline change so that the original styles are recorded.
        Save(actions);
        // Inline visibility is forced to Visible when it is unset or holds anything else.
        if (actions.style.visibility.keyword != StyleKeyword.Undefined ||
            actions.style.visibility.value != Visibility.Visible)
            actions.style.visibility = Visibility.Visible;

        // The card width is rounded to whole pixels, and it is written only when the current width
        // differs by more than half a pixel.
        var width = (float)Math.Round(card.worldBound.width);
        if (Math.Abs(actions.style.width.value.value - width) > 0.5f)
            actions.style.width = width;

        var button = Get("actions-button", () => Tree.ByClass(actions, "buttons-button-primary-default"));
        if (button != null)
        {
            Save(button);
            if (Math.Abs(button.style.width.value.value - width) > 0.5f)
                button.style.width = width;
            // The primary button is fixed at 36 pixels high.
            if (button.style.height.value.value != 36f)
                button.style.height = 36;
        }

        // The target is the card's bottom-left corner plus a 6-pixel gap, measured against where
        // the strip sits now.
        var delta = new Vector2(card.worldBound.xMin, card.worldBound.yMax + 6f) - actions.worldBound.position;
        if (Math.Abs(delta.x) > 0.5f || Math.Abs(delta.y) > 0.5f)
        {
            var t = actions.style.translate.value;
            // The delta is added to the existing pixel translate, and non-pixel parts count as 0.
            // Example: translate (10,0), strip at (100,400), card xMin 120 and yMax 380 give a
            // target of (120,386), a delta of (20,-14) and a new translate of (30,-14).
            var x = (t.x.unit == LengthUnit.Pixel ? t.x.value : 0) + delta.x;
            var y = (t.y.unit == LengthUnit.Pixel ? t.y.value : 0) + delta.y;
            actions.style.translate = new Translate(x, y);
        }
    }

    /// <summary>
    /// Builds an identity string for what the image shows: "s" plus the sprite pointer, "v" plus
    /// the vector image pointer, or "t" plus the texture pointer and the uv rect. Null gives "-".
    /// The same texture with another uv rect gives another key.
    /// </summary>
    private static string LogoKey(Image? i)
    {
        if (i == null)
            return "-";
        if (i.sprite != null)
            return "s" + i.sprite.Pointer;
        if (i.vectorImage != null)
            return "v" + i.vectorImage.Pointer;
        return "t" + (i.image == null ? 0 : i.image.Pointer) + i.uv;
    }

    /// <summary>
    /// Depth-first search, capped at depth 30, for the first Image that holds a texture, sprite or
    /// vector image. Image elements with none of these are passed over, but their children are
    /// still searched.
    /// </summary>
    private static Image? FirstImage(VisualElement? e, int depth = 0)
    {
        if (e == null || depth > 30)
            return null;
        var image = ((Il2CppObjectBase?)e)?.TryCast<Image>();
        if (image != null && (image.image != null || image.sprite != null || image.vectorImage != null))
            return image;
        for (var i = 0; i < e.hierarchy.childCount; i++)
        {
            var found = FirstImage(e.hierarchy[i], depth + 1);
            if (found != null)
                return found;
        }
        return null;
    }

    private static void Paint(VisualElement layer, Color? club)
    {
        // With no club colour a fixed fallback colour is used, and the alpha is forced to 1 either
        // way.
        var accent = club ?? new Color(0.8862745f, 0.69803923f, 0.22745098f);
        accent.a = 1;
        // The key joins the accent hex, hashes of the content keys, the tile and build counters
        // and the tile count. Layer resets _paintKey to empty, so a rebuilt layer always repaints.
        var key = ColorUtility.ToHtmlStringRGB(accent) + "|" + _attrKey.GetHashCode() + "|" + _infoKey.GetHashCode() + "|" +
                  _prosKey.GetHashCode() + "|" + StateTiles.Version + "|" + ProfileExtras.Builds + "|" + Tiles.Count + "|" +
                  _bandKey.GetHashCode();
        if (key == _paintKey)
            return;
        _paintKey = key;
        PaintTree(layer, accent, Surface(club), 0);
    }

    /// <summary>
    /// The tile material, a touch above the page.
    /// </summary>
    private static Color Surface(Color? club)
        => new(0.14901961f, 0.14117648f, 0.13333334f, 1);

    /// <summary>
    /// Clears background and borders from the position part up to the block, then gives the
    /// position part the surface colour, a hairline border and rounded corners.
    /// </summary>
    private static void Flatten(VisualElement block, VisualElement posPart, Color surface)
    {
        // Only when posPart exists.
        if (posPart == null)
            return;
        // Walks up from posPart's parent, clearing the inline background colour, background image
        // and border widths. The block itself is included. If the block is never met, the walk
        // runs to the root.
        for (var parent = posPart.hierarchy.parent; parent != null; parent = parent.hierarchy.parent)
        {
            Save(parent);
            // Writes clear only when a keyword is set or the colour is not fully transparent.
            if (parent.style.backgroundColor.keyword != StyleKeyword.Undefined ||
                parent.style.backgroundColor.value.a > 0)
                parent.style.backgroundColor = Color.clear;
            if (parent.style.backgroundImage.keyword != StyleKeyword.None)
                parent.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            BorderWidth(parent, 0);
            if (Same(parent, block))
                break;
        }
        // posPart then gets the surface colour, a 1-pixel border in the hairline colour and a
        // 6-pixel radius. Only the top border colour and the top-left radius are checked before
        // all four sides or corners are written.
        Save(posPart);
        if (!SameColor(posPart.style.backgroundColor, surface))
            posPart.style.backgroundColor = surface;
        BorderWidth(posPart, 1);
        var hairline = new Color(0.92156863f, 0.8980392f, 0.85490197f, 0.1f);
        if (!SameColor(posPart.style.borderTopColor, hairline))
            Border(posPart, hairline);
        var r = posPart.style.borderTopLeftRadius;
        if (r.value.value != 6f)
            posPart.style.borderTopLeftRadius = posPart.style.borderTopRightRadius =
                posPart.style.borderBottomRightRadius = posPart.style.borderBottomLeftRadius = 6;
    }

    /// <summary>
    /// Only the top and left widths are checked. If both hold w as an explicit value, nothing is
    /// written; otherwise all four sides are set.
    /// </summary>
    private static void BorderWidth(VisualElement e, float w)
    {
        var t = e.style.borderTopWidth;
        if (t.keyword == StyleKeyword.Undefined && t.value == w)
        {
            t = e.style.borderLeftWidth;
            if (t.keyword == StyleKeyword.Undefined && t.value == w)
                return;
        }
        e.style.borderTopWidth = e.style.borderLeftWidth = e.style.borderRightWidth = e.style.borderBottomWidth = w;
    }

    /// <summary>
    /// True only for an explicit inline colour whose channels are each within 0.004 of c, which is
    /// just over one step of 1/255. Any keyword counts as different, so the colour gets written.
    /// </summary>
    private static bool SameColor(StyleColor s, Color c)
        => s.keyword == StyleKeyword.Undefined && Math.Abs(s.value.r - c.r) < 0.004f &&
           Math.Abs(s.value.g - c.g) < 0.004f && Math.Abs(s.value.b - c.b) < 0.004f &&
           Math.Abs(s.value.a - c.a) < 0.004f;

    /// <summary>
    /// Caps the grid content at one viewport height and keeps every scroll view around the header at the top.
    /// </summary>
    private static void NoScroll(VisualElement content)
    {
        // Runs only once the viewport has a height and at least one child.
        var viewport = Get("viewport", () => Tree.ByName(content, "unity-content-viewport"));
        if (viewport == null || viewport.layout.height <= 0 || viewport.hierarchy.childCount == 0)
            return;
        // One viewport height becomes the maximum height of the viewport's first child and of the
        // grid content element, and both get overflow hidden. A missing grid content element is
        // skipped.
        var one = viewport.layout.height;
        foreach (var e in new[]
                 {
                     viewport.hierarchy[0],
                     Get("gridcontent", () => Tree.ByName(content, "GridLayoutElementContent")),
                 })
        {
            if (e == null)
                continue;
            Save(e);
            // One pixel of tolerance, and any keyword forces the write.
            if (e.style.maxHeight.keyword != StyleKeyword.Undefined || Math.Abs(e.style.maxHeight.value.value - one) > 1)
                e.style.maxHeight = one;
            if (e.style.overflow.value != Overflow.Hidden)
                e.style.overflow = Overflow.Hidden;
        }
        // Between the viewport and the content, the nearest ScrollView gets its vertical offset
        // reset to 0, and the walk stops there. The horizontal offset is kept.
        for (var p = viewport.hierarchy.parent; p != null && !Same(p, content); p = p.hierarchy.parent)
        {
            var s = ((Il2CppObjectBase?)p)?.TryCast<ScrollView>();
            if (s == null)
                continue;
            if (s.scrollOffset.y != 0)
                s.scrollOffset = new Vector2(s.scrollOffset.x, 0);
            break;
        }

        if (_header == null)
            return;
        // The Scrolls list is rebuilt only when the header element changes. It collects
        // ScrollViews from the header up to GridSafeArea, then those above GridSafeArea up to the
        // root.
        if (!Same(_scrollFor, _header))
        {
            _scrollFor = _header;
            Scrolls.Clear();
            for (var p = _header.hierarchy.parent; p != null && p.name != "GridSafeArea"; p = p.hierarchy.parent)
            {
                var s = ((Il2CppObjectBase?)p)?.TryCast<ScrollView>();
                if (s != null)
                    Scrolls.Add(s);
            }
            // Without a GridSafeArea ancestor, the first loop has already reached the root and
            // this one does nothing.
            for (var p = Ancestor(_header, "GridSafeArea")?.hierarchy.parent; p != null; p = p.hierarchy.parent)
            {
                var s = ((Il2CppObjectBase?)p)?.TryCast<ScrollView>();
                if (s != null)
                    Scrolls.Add(s);
            }
        }
        foreach (var s in Scrolls)
        {
            // Scroll views no longer on a panel are skipped. The others have both offsets reset to
            // zero.
            if (s.panel == null)
                continue;
            if (s.scrollOffset.y != 0 || s.scrollOffset.x != 0)
                s.scrollOffset = Vector2.zero;
        }

        // Runs after the offsets are reset, so it reports only a shift that remains.
        ShiftCheck();
    }

    /// <summary>
    /// Reached from NoScroll only after _header has been checked for null.
    /// </summary>
    private static void ShiftCheck()
    {
        var safeArea = Get("safe", () => Ancestor(_header, "GridSafeArea"));
        if (safeArea == null || _header!.worldBound.height <= 0)
            return;
        var delta = _header.worldBound.yMin - safeArea.worldBound.yMin;
        // Logs only when the header sits at least 5 pixels above the safe area's top. For example,
        // a header at yMin 90 with the safe area at 100 gives -10, which is logged.
        if (delta > -5)
            return;
        var line = new StringBuilder();
        // One entry per element from the header up to and including GridSafeArea: type, name,
        // layout y and height, any non-zero translate, and the vertical offset of ScrollViews. The
        // walk stops once the text passes 3000 characters.
        for (var p = _header; p != null; p = p.hierarchy.parent)
        {
            var tr = p.resolvedStyle.translate;
            line.Append(Tree.TypeName(p)).Append(" #").Append(p.name).Append(" y=").Append(p.layout.y.ToString("0"))
                .Append(" h=").Append(p.layout.height.ToString("0"));
            if (tr.y != 0 || tr.x != 0)
                line.Append(" translate=").Append(tr.x.ToString("0")).Append('/').Append(tr.y.ToString("0"));
            if (((Il2CppObjectBase?)p)?.TryCast<ScrollView>() is { } sv)
                line.Append(" scroll=").Append(sv.scrollOffset.y.ToString("0"));
            line.Append(" | ");
            if (p.name == "GridSafeArea" || line.Length > 3000)
                break;
        }
        var log = line.ToString();
        // An identical chain is logged only once in a row.
        if (log == _shiftLogged)
            return;
        _shiftLogged = log;
        Plugin.Logger.LogInfo($"Profile shifted by {delta:0}: {log}");
    }

    private static void PaintTree(VisualElement? e, Color accent, Color surface, int depth)
    {
        // Recursion is capped at depth 6 below the layer.
        if (e == null || depth > 6)
            return;
        // The accent at three alphas: 0.35 for borders, 0.22 for key rows and 0.2 for the band
        // fade tint.
        var mist = accent;
        mist.a = 0.35f;
        var mistLight = accent;
        mistLight.a = 0.22f;
        var wash = accent;
        wash.a = 0.2f;
        if (e.ClassListContains("jm-band__fade"))
            e.style.unityBackgroundImageTintColor = wash;
        if (e.ClassListContains("jm-attrs") || e.ClassListContains("jm-info") || e.ClassListContains("jm-careerbox") ||
            e.ClassListContains("jm-tile"))
            e.style.backgroundColor = surface;
        if (e.ClassListContains("jm-careerbox"))
            Border(e, mist);
        if (e.ClassListContains("jm-attrs__title") || e.ClassListContains("jm-info__title") ||
            e.ClassListContains("jm-careerbox__title") || e.ClassListContains("jm-band__number") ||
            e.ClassListContains("jm-tile__title"))
            e.style.color = accent;
        if (e.ClassListContains("jm-attrs__row--key"))
            e.style.backgroundColor = mistLight;
        // Preferred rows pass 0.45 to PrefColour when they are also the legend swatch, and 0.22
        // otherwise.
        if (e.ClassListContains("jm-attrs__row--pref"))
            e.style.backgroundColor = PrefColour(accent,
                e.ClassListContains("jm-attrs__legend-swatch") ? 0.45f : 0.22f);
        if (e.ClassListContains("jm-dot--on") || e.ClassListContains("jm-booking--on") ||
            e.ClassListContains("jm-bar--top") || e.ClassListContains("jm-train__fill"))
        {
            e.style.backgroundColor = accent;
            Border(e, accent);
        }
        // A jm-tiles__tile element is still painted by the rules above, but its children are not
        // visited.
        if (e.ClassListContains("jm-tiles__tile"))
            return;
        for (var i = 0; i < e.hierarchy.childCount; i++)
            PaintTree(e.hierarchy[i], accent, surface, depth + 1);
    }

    /// <summary>
    /// Sets the same colour on all four border sides.
    /// </summary>
    private static void Border(VisualElement e, Color c)
        => e.style.borderTopColor = e.style.borderLeftColor = e.style.borderRightColor =
            e.style.borderBottomColor = c;

    /// <summary>
    /// True only when the inline value is explicit and equals v. A keyword makes it false.
    /// </summary>
    private static bool Is<T>(StyleEnum<T> s, T v) where T : struct, IConvertible
        => s.keyword == StyleKeyword.Undefined && EqualityComparer<T>.Default.Equals(s.value, v);

    private static Label Text(string text, string cls)
    {
        // A null text becomes an empty label.
        var l = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
        l.AddToClassList(cls);
        return l;
    }

    private static Label Label(VisualElement parent, string name, string cls)
    {
        // Reuses an element with that name under the parent when it is a Label. Otherwise a new
        // Label is created and appended.
        if (((Il2CppObjectBase?)Tree.ByName(parent, name))?.TryCast<Label>() is { } found)
            return found;
        var l = new Label { name = name, pickingMode = PickingMode.Ignore };
        l.AddToClassList(cls);
        parent.Add(l);
        return l;
    }

    private static void SetText(Label l, string text)
    {
        // Empty or null text hides the label with display None, and any other text shows it. Text
        // and display are written only when they change.
        if (text == null)
            text = "";
        if (l.text != text)
            l.text = text;
        var d = text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        if (l.style.display.value != d)
            l.style.display = d;
    }

    /// <summary>
    /// The layer, a child of the safe area. It is built again once it is no longer attached there.
    /// </summary>
    private static VisualElement Layer(VisualElement safeArea)
    {
        // Reused while it is on a panel with the safe area as its direct hierarchy parent.
        if (_layer != null && _layer.panel != null && Same(_layer.hierarchy.parent, safeArea))
            return _layer;
        // Cached children belong to the old layer, so the cache is emptied before the layer is
        // rebuilt.
        Kids.Clear();
        _layer?.RemoveFromHierarchy();
        _layer = new VisualElement { name = LayerName, pickingMode = PickingMode.Ignore };
        _layer.AddToClassList(LayerName);
        safeArea.hierarchy.Add(_layer);
        // Emptying the keys makes the next Paint and the content builders run again on the new
        // layer. The tile and extras state is reset as well.
        _paintKey = _bandKey = _readWho = _prosKey = _infoKey = _attrKey = "";
        StateTiles.Reset();
        ProfileExtras.Reset();
        return _layer;
    }

    /// <summary>
    /// The child is created once and looked up from then on.
    /// </summary>
    private static VisualElement Child(VisualElement parent, string name, string cls)
    {
        // A cached entry counts only while it is on a panel under the same parent. Otherwise an
        // element with that name is looked up under the parent, and only then is a new one created
        // and cached.
        if (Kids.TryGetValue(name, out var found) && found.panel != null && Same(found.hierarchy.parent, parent))
            return found;
        var again = Tree.ByName(parent, name);
        if (again != null)
        {
            Kids[name] = again;
            return again;
        }
        var e = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        e.AddToClassList(cls);
        parent.Add(e);
        Kids[name] = e;
        return e;
    }

    private static bool TrainingShown(VisualElement? training)
    {
        // The StateTiles.HasTraining result is cached per person key and training element pointer,
        // and recomputed when that key changes or after 2 seconds of unscaled time. For example,
        // checks at 10 and 11.5 reuse the result, while a check at 12.1 recomputes it.
        var now = Time.unscaledTime;
        var key = _readWho + "|" + (training is null ? 0 : training.Pointer);
        if (key != _trainingKey || now - _trainingAt > 2f)
        {
            _trainingKey = key;
            _trainingAt = now;
            _trainingShown = StateTiles.HasTraining(training);
        }
        return _trainingShown;
    }

    /// <summary>
    /// Places the box by its world corner in the layer's space and sizes it.
    /// </summary>
    private static void Place(VisualElement box, VisualElement layer, float x, float y, float w, float h)
    {
        PlaceAt(box, layer, x, y);
        // Negative heights are clamped to 0, and width and height are written only when off by
        // more than half a pixel.
        h = Math.Max(0, h);
        if (Math.Abs(box.style.width.value.value - w) > 0.5f)
            box.style.width = w;
        if (Math.Abs(box.style.height.value.value - h) > 0.5f)
            box.style.height = h;
    }

    /// <summary>
    /// Place only, no size.
    /// </summary>
    private static void PlaceAt(VisualElement e, VisualElement layer, float x, float y)
    {
        // The world corner is converted into the layer's local space. The element is made
        // absolute, and left and top are written only when off by more than half a pixel.
        var corner = layer.WorldToLocal(new Vector2(x, y));
        if (e.style.position.value != Position.Absolute)
            e.style.position = Position.Absolute;
        if (Math.Abs(e.style.left.value.value - corner.x) > 0.5f)
            e.style.left = corner.x;
        if (Math.Abs(e.style.top.value.value - corner.y) > 0.5f)
            e.style.top = corner.y;
    }

    private static void Save(VisualElement e)
    {
        // Only the first snapshot per element is kept, so later calls cannot overwrite the
        // original values. Only the top border colour, top padding and top-left radius are
        // recorded among their sides and corners.
        if (Styles.Any(s => s.E == e))
            return;
        Styles.Add(new Saved
        {
            E = e,
            Display = e.style.display,
            Visibility = e.style.visibility,
            Width = e.style.width,
            MarginRight = e.style.marginRight,
            MarginTop = e.style.marginTop,
            MarginLeft = e.style.marginLeft,
            MarginBottom = e.style.marginBottom,
            Position = e.style.position,
            Height = e.style.height,
            MaxHeight = e.style.maxHeight,
            MinWidth = e.style.minWidth,
            AlignItems = e.style.alignItems,
            AlignSelf = e.style.alignSelf,
            Justify = e.style.justifyContent,
            Wrap = e.style.flexWrap,
            Shrink = e.style.flexShrink,
            Grow = e.style.flexGrow,
            MaxWidth = e.style.maxWidth,
            Bg = e.style.backgroundColor,
            BorderColor = e.style.borderTopColor,
            BgImage = e.style.backgroundImage,
            BorderTop = e.style.borderTopWidth,
            BorderBottom = e.style.borderBottomWidth,
            BorderLeft = e.style.borderLeftWidth,
            BorderRight = e.style.borderRightWidth,
            Opacity = e.style.opacity,
            Radius = e.style.borderTopLeftRadius,
            Translate = e.style.translate,
            Overflow = e.style.overflow,
            Padding = e.style.paddingTop,
            FontSize = e.style.fontSize,
            Scale = e.style.scale,
            Origin = e.style.transformOrigin,
        });
    }

    /// <summary>
    /// Saves the original styles before setting display None, and does nothing for null.
    /// </summary>
    private static void Hide(VisualElement? e)
    {
        if (e == null)
            return;
        Save(e);
        if (e.style.display.value != DisplayStyle.None)
            e.style.display = DisplayStyle.None;
    }

    private static bool Within(VisualElement? e, VisualElement root)
    {
        // True when e is root or a descendant of it, comparing native pointers; a null e gives
        // false.
        for (var p = e; p != null; p = p.hierarchy.parent)
            if (p.Pointer == root.Pointer)
                return true;
        return false;
    }
}
