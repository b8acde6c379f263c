/*
 * Redraws a positions panel of the host UI as a simplified overlay. Draw hides the original
 * content by setting its opacity to zero. It then reads that content's state (title, compare
 * toggle, pitch dots, visible role rows and tabs) and rebuilds absolutely positioned elements
 * inside one child box. Draw is meant to be called repeatedly: once the box exists it works at
 * most every 0.1 s, and it rebuilds only when a key string built from that state changes.
 * RemoveAll undoes the work by restoring the saved opacities, deleting every box and clearing the
 * key, so the next Draw starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static class PositionsPart
{
    private const string BoxName = "jm-pp";
    /// <summary>
    /// Earliest unscaled time at which the next full Draw may run; it only throttles calls after
    /// the box has been created.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Set after the first full redraw so the diagnostic log line is written only once.
    /// </summary>
    private static bool _logged;

    /// <summary>
    /// Role text of the first checked row, and whether the out-of-possession tab is active; it is
    /// refreshed on every Draw that gets past the early exits.
    /// </summary>
    internal static (string Pos, bool Active) Selected = ("", false);
    /// <summary>
    /// Each hidden element paired with the opacity it had before hiding. RemoveAll uses this to
    /// restore it.
    /// </summary>
    private static readonly List<(VisualElement E, StyleFloat Old)> Faded = new();

    public static void RemoveAll()
    {
        // Restores opacity only on elements still attached to a panel; any exception from a
        // detached element is swallowed so cleanup always finishes.
        foreach (var (e, old) in Faded)
            try { if (e.panel != null) e.style.opacity = old; } catch (Exception) { }
        Faded.Clear();
        // Removes every box with the overlay name from all roots, not just the one last drawn, so
        // stale copies cannot survive.
        foreach (var root in Panels.Roots())
        {
            var all = root.Query(BoxName).Build().ToList();
            for (var i = 0; i < all.Count; i++)
                try { all[i].RemoveFromHierarchy(); } catch (Exception) { }
        }
        // Clearing the key forces the next Draw to rebuild even if nothing changed.
        _key = "";
    }

    public static void Draw(VisualElement posPart)
    {
        if (posPart == null || posPart.panel == null) return;
        var now = Time.unscaledTime;
        var box = Tree.ByName(posPart, BoxName);
        // The first call after the box is missing always runs so the overlay appears at once.
        if (box != null && now < _next) return;              // throttle query cost
        _next = now + 0.10f;

        var content = Tree.Find(posPart, x => x.name == "main-frame" && Tree.Classes(x).Any(c => c.StartsWith("player-report-role-selector", StringComparison.Ordinal)));
        var pitch = Tree.ByName(posPart, "position-selector-pitch");
        // Without the content frame or a visible pitch the panel is left untouched and nothing is
        // faded.
        if (content == null || pitch == null || !Shown.Visible(pitch)) return;

        if (box == null)
        {
            // Ignoring picking lets pointer events pass through the overlay to the invisible
            // original controls.
            box = new VisualElement { name = BoxName, pickingMode = PickingMode.Ignore };
            box.AddToClassList(BoxName);
            box.style.position = Position.Absolute;
            box.style.left = 0; box.style.top = 0; box.style.right = 0; box.style.bottom = 0;
            // Inserted as the first child, so it is drawn behind the panel's other children; the
            // key is reset because the new box is empty.
            posPart.hierarchy.Insert(0, box);
            _key = "";
        }

        // Elements are matched by their Pointer value rather than by reference equality, so an
        // element's original opacity is recorded only once.
        if (!Faded.Any(f => (IntPtr)f.E.Pointer == (IntPtr)content.Pointer))
            Faded.Add((content, content.style.opacity));
        // After the first call the opacity is already an explicit 0 with an undefined keyword, so
        // the style is not rewritten on every tick.
        if (content.style.opacity.value != 0 || content.style.opacity.keyword != StyleKeyword.Undefined)
            content.style.opacity = 0f;

        var r0 = box.worldBound;
        var origin = r0.position;
        // A zero width means layout is not resolved yet; the call returns and a later tick
        // retries.
        if (r0.width <= 0f) return;

        // The key holds every input that shapes the overlay: truncated rects, texts, toggle
        // states, dot colors, stars and the language flag.
        var key = new StringBuilder();
        var title = Tree.ByName(content, "player-pos-title-frame");
        var pos = Bind.Plain(Tree.Text(Tree.ByName(content, "player-pos-text"))) ?? "";
        var compare = Tree.ByName(content, "roles-positions-tables-visible-toggle-button");
        var comparing = compare?.TryCast<Toggle>()?.value == true;          // "only these positions" (Vergleich)
        var compareText = compare == null ? "" : Tree.Texts(compare).Select(t => Bind.Plain(t) ?? "").FirstOrDefault(t => t.Length > 0) ?? "";
        var dots = Dots(pitch, origin);                                      // [rect, color, selected]
        var caption = Bind.Plain(Tree.Text(Tree.ByName(content, "selected-pos-text"))) ?? "";

        // Roles are a virtualized list: only rows inside its viewport are real.
        // Keep rows that overlap the viewport, clipped to it.
        var ip = Tree.ByName(content, "ip-tab-button"); var oop = Tree.ByName(content, "oop-tab-button");
        var table = Tree.ByName(content, "RoleTable");
        var lst = table == null ? null : Tree.Find(table, x => Tree.TypeName(x) == "VirtualisedList");
        var rows = new List<(Rect R, bool On, float Stars, string Role)>();
        if (table != null && lst != null)
        {
            var vp = lst.worldBound;
            // Rows are kept only if they overlap the list viewport by more than 2 px. Example:
            // viewport 100–400 and a row at 90–130 is kept and clipped to 100–130.
            foreach (var row in table.Query(null, "streamed-table__row").Build().ToList())
            {
                var rc = row.worldBound;
                if (rc.height <= 0f || rc.yMax <= vp.yMin + 2f || rc.yMin >= vp.yMax - 2f) continue;
                var chk = Tree.ByName(row, "unity-checkmark");
                // A row counts as checked only when its checkmark is displayed and has real width.
                var on = chk != null && chk.resolvedStyle.display != DisplayStyle.None && chk.layout.width > 0f;
                float stars = 0f;
                // Full stars add 1, half stars add 0.5, and other star elements add nothing. One
                // full, one half and three empty stars give 1.5.
                foreach (var s in row.Query().Build().ToList())
                    if (s.ClassListContains("fm-star-rating-star") || s.ClassListContains("fm-star-rating-star-no-margin"))
                    {
                        var classes = Tree.Classes(s);
                        if (classes.Any(x => x.StartsWith("ability-max", StringComparison.Ordinal))) stars += 1f;
                        else if (classes.Any(x => x.StartsWith("ability-half", StringComparison.Ordinal))) stars += 0.5f;
                    }
                // The role name is taken as the last non-empty text in the row.
                var role = Tree.Texts(row).Select(t => Bind.Plain(t) ?? "").LastOrDefault(t => t.Length > 0) ?? "";
                var b = Local(row);
                float y0 = Math.Max(rc.yMin, vp.yMin) - origin.y, y1 = Math.Min(rc.yMax, vp.yMax) - origin.y;
                rows.Add((new Rect(b.x, y0, b.width, y1 - y0), on, stars, role));
            }
        }
        // FirstOrDefault on a tuple list yields a null Role when nothing is checked, hence the
        // fallback to an empty string.
        Selected = (rows.FirstOrDefault(r => r.On).Role ?? "", oop != null && Active(oop));
        if (title != null) AppendRect(Local(title));
        key.Append(pos).Append(comparing).Append(compareText);
        if (compare != null) AppendRect(Local(compare));
        AppendRect(Local(pitch));
        foreach (var (dr, dc, dsel) in dots) { AppendRect(dr); key.Append(dsel).Append(ColorUtility.ToHtmlStringRGB(dc)); }   // FM recolors logos live (tactic changes) - include the color
        key.Append(caption);
        foreach (var tab in new[] { ip, oop }) if (tab != null) { AppendRect(Local(tab)); key.Append(Active(tab)); }
        foreach (var ro in rows) { AppendRect(ro.R); key.Append(ro.On).Append(ro.Stars).Append(ro.Role); }
        key.Append(Plugin.German);
        var k = key.ToString();
        // An unchanged key skips the rebuild only if the box still has content; a freshly created
        // or cleared box always redraws.
        if (k == _key && box.childCount > 0) return;
        _key = k;
        box.Clear();
        var de = Plugin.German;

        // 1. Title
        if (title != null)
        {
            var r = Local(title);
            // The title block is at least 140 px wide even if the original title frame is
            // narrower.
            var head = Abs(new Rect(r.x + 8, r.y, Math.Max(r.width, 140f), r.height), "jm-pp__head");
            head.Add(Lbl(de ? "POSITIONEN" : "POSITIONS", "jm-pp__title"));
            if (pos.Length > 0) head.Add(Lbl(pos, "jm-pp__postext"));
            box.Add(head);
        }

        // 2. Vergleich toggle, highlighted while it is on
        if (compare != null && compare.worldBound.width > 0f)
        {
            var pill = Abs(Local(compare), "jm-pp__compare");
            if (comparing) pill.AddToClassList("jm-pp__compare--on");
            var ic = new VisualElement { pickingMode = PickingMode.Ignore };
            ic.AddToClassList("game-concepts-compare_small");
            ic.AddToClassList("jm-pp__compare-icon");
            pill.Add(ic);
            pill.Add(Lbl(compareText.Length > 0 ? compareText : de ? "Vergleich" : "Compare", "jm-pp__compare-text"));
            box.Add(pill);
        }

        // 3. Pitch: halfway line, centre circle and both penalty boxes
        var chart = Tree.Find(posPart, x => Tree.Classes(x).Any(c => c.StartsWith("data_display-positions-suitability-default-type-thematic-orientation-landscape-200px", StringComparison.Ordinal)) && x.worldBound.width > 0f);
        // Prefers the suitability chart's bounds when it is laid out and falls back to the pitch
        // element.
        var pr = chart != null ? Local(chart) : Local(pitch);
        var pitch2 = Abs(pr, "jm-pp__pitch");
        foreach (var cls in new[] { "jm-pitch__half", "jm-pitch__circle", "jm-pitch__box jm-pitch__box--l", "jm-pitch__box jm-pitch__box--r" })
        {
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            // Each entry may hold several space-separated classes, which are split and added one
            // by one.
            foreach (var c in cls.Split(' ')) line.AddToClassList(c);
            pitch2.Add(line);
        }
        box.Add(pitch2);

        // 4. Dots: one per position in its suitability color, larger and ringed when selected
        foreach (var (rect, color, selected) in dots)
        {
            // Selected dots are 16 px and others 12 px, each centred on the original indicator's
            // centre.
            var size = selected ? 16f : 12f;
            var dot = Abs(new Rect(rect.center.x - size / 2, rect.center.y - size / 2, size, size), "jm-pp__dot");
            dot.style.backgroundColor = color;
            if (selected) dot.AddToClassList("jm-pp__dot--on");
            box.Add(dot);
        }

        // 5. Caption of the selected position
        if (caption.Length > 0)
        {
            var cap = Tree.ByName(content, "selected-pos-text");
            // With a laid-out caption element the overlay spans the box width minus 6 px on each
            // side. Otherwise it sits inside the bottom 19 px of the pitch area and gets the
            // inside modifier class.
            var base2 = cap != null && cap.worldBound.width > 0f ? Local(cap) : new Rect(pr.x, pr.yMax - 19f, pr.width, 17f);
            var x = cap != null && cap.worldBound.width > 0f ? 6f : pr.x;
            var y = base2.y - 1f;                                                          // enough air above, but the row below must not move
            var w = cap != null && cap.worldBound.width > 0f ? Math.Max(10f, box.layout.width - 12f) : pr.width;
            var overlay = Abs(new Rect(x, y, w, base2.height + 2f), "jm-pp__caption");
            if (cap == null || cap.worldBound.width <= 0f) overlay.AddToClassList("jm-pp__caption--in");
            overlay.Add(Lbl(caption, "jm-pp__caption-text"));
            box.Add(overlay);
        }

        // 6. Ins Spiel / Aus dem Spiel - FM's own tab strip, drawn across its two halves so the active half stays lit
        if (ip != null && oop != null && ip.worldBound.width > 0f)
        {
            var l = Local(ip); var rr = Local(oop);
            // The strip starts at 0 or later and may be cut to the box width. Each tab is then
            // scaled by sc. Example: tabs at x -10 and 90, each 100 wide, give w 190 and sc 0.95,
            // so each part is 95 px.
            var xw = Math.Max(0f, l.x); var xe = rr.xMax;
            var w = xe - xw; if (box.layout.width > 0f) w = Math.Min(w, box.layout.width - xw);
            var seg = Abs(new Rect(xw, l.y, w, Math.Max(l.height, rr.height)), "jm-pp__seg");
            float sc = rr.xMax - l.x > 0f ? w / (rr.xMax - l.x) : 1f;
            foreach (var tab in new[] { ip, oop })
            {
                var part = new VisualElement { pickingMode = PickingMode.Ignore };
                part.AddToClassList("jm-pp__seg-part");
                if (Active(tab)) part.AddToClassList("jm-pp__seg-part--on");
                part.style.width = (float)Math.Floor(tab.worldBound.width * sc);
                part.Add(Lbl(Tree.Texts(tab).Select(x => Bind.Plain(x) ?? "").FirstOrDefault(x => x.Length > 0) ?? "", "jm-pp__seg-text"));
                seg.Add(part);
            }
            box.Add(seg);
        }

        // 7. Role rows (slim list next to the pitch)
        float best = rows.Count == 0 ? 0 : rows.Max(x => x.Stars);
        int bestIx = best <= 0 ? -1 : rows.FindIndex(r => r.On && r.Stars >= best);
        if (bestIx < 0 && best > 0) bestIx = rows.FindIndex(r => r.Stars >= best && r.R.height >= 8);
        float bottom = 0f;
        var S = box.layout.width;
        int rowIx = -1;
        foreach (var (rRaw, rOn, nStars, rRole) in rows)
        {
            rowIx++;
            // Rows shorter than 8 px are skipped, but rowIx still advances so it stays aligned
            // with bestIx.
            if (rRaw.height < 8f) continue;                // skip collapsed rows
            // Rows are clamped to start at x 0 and, once the box has a width, cut so they do not
            // pass its right edge.
            var r = new Rect(Math.Max(0f, rRaw.x), rRaw.y, S > 0f ? Math.Min(rRaw.width, S - Math.Max(0f, rRaw.x)) : rRaw.width, rRaw.height);
            var row = Abs(r, "jm-pp__row");
            bottom = Math.Max(bottom, r.yMax);
            if (rOn) row.AddToClassList("jm-pp__row--on");
            bool isBest = rowIx == bestIx;
            if (isBest) row.AddToClassList("jm-pp__row--best");
            var radio = new VisualElement { pickingMode = PickingMode.Ignore };
            radio.AddToClassList("jm-pp__radio");
            if (rOn) radio.AddToClassList("jm-pp__radio--on");
            row.Add(radio);
            var stars = new VisualElement { pickingMode = PickingMode.Ignore };
            stars.AddToClassList("jm-pp__stars");
            for (int s = 0; s < 5; s++)
            {
                float rem = nStars - s;
                var star = new VisualElement { pickingMode = PickingMode.Ignore };
                // The remaining score picks each star's style. Example: 3.5 stars give three full,
                // one half and one empty.
                star.AddToClassList(rem >= 1 ? "ability-max-potential-level-fullfilled-youth-false" : rem >= 0.5f ? "ability-half-potential-level-none-youth-false" : "ability-minimum-potential-level-none-youth-false");
                star.AddToClassList("jm-pp__star");
                stars.Add(star);
            }
            row.Add(stars);
            row.Add(Lbl(rRole, "jm-pp__role"));
            if (isBest) row.Add(Lbl(de ? "BESTE" : "BEST", "jm-pp__best"));
            box.Add(row);
        }

        // 8. Legend - FM's discrete thematic scale (good -> bad), not a gradient
        var colors = dots.Select(d => d.C)
            .Where(c => Math.Max(c.r, Math.Max(c.g, c.b)) > 0.3f)
            .GroupBy(c => ColorUtility.ToHtmlStringRGB(c))
            .Select(g => g.First())
            .OrderByDescending(c => c.g - c.r)
            .ToList();
        // The legend is drawn only with at least two colors and at least 24 px free below the last
        // row.
        if (colors.Count > 1 && bottom > 0f && box.layout is var bl && bl.height > 0f && bottom + 24 < bl.height)
        {
            var legend = Abs(new Rect(10f, bottom + 8, Math.Max(10f, bl.width - 20f), 14f), "jm-pp__legend");
            legend.Add(Lbl(de ? "Eignung:" : "Suitability:", "jm-pp__legend-text"));
            legend.Add(Lbl(de ? "gut" : "good", "jm-pp__legend-text"));
            // At most six swatches are shown, between the good and weak labels.
            foreach (var c in colors.Take(6))
            {
                var sw = new VisualElement { pickingMode = PickingMode.Ignore };
                sw.AddToClassList("jm-pp__swatch");
                sw.style.backgroundColor = c;
                legend.Add(sw);
            }
            legend.Add(Lbl(de ? "schwach" : "weak", "jm-pp__legend-text"));
            box.Add(legend);
        }

        if (!_logged)
        {
            _logged = true;
            var present = new List<string>();
            // Lists indicators whose filled child is laid out, so the log shows which positions
            // the host actually rendered.
            for (int i = 0; i < pitch.hierarchy.childCount; i++)
            {
                var c = pitch.hierarchy[i];
                if (Tree.TypeName(c) != "FMPitchIndicator") continue;
                var filled = Tree.Find(c, x => x.ClassListContains("position--filled"));
                if (filled != null && filled.worldBound.width > 0f) present.Add(c.name);
            }
            Plugin.Logger.LogInfo($"Positions part redrawn: {dots.Count} positions ({string.Join(" ", present)}), {rows.Count} roles visible, selection '{caption}'{(present.Any(n => n.StartsWith("DM", StringComparison.Ordinal)) ? "." : " - no DM dot from FM!")}");
        }

        // Uses the origin captured from the box, so every rect in this call shares the same
        // box-relative coordinates.
        Rect Local(VisualElement el)        // worldBound is in screen pixels - convert to box-relative
        {
            var wb = el.worldBound;
            return new Rect(wb.x - origin.x, wb.y - origin.y, wb.width, wb.height);
        }

        void AppendRect(Rect area)
        {
            // Truncating to whole pixels keeps sub-pixel layout jitter from changing the key and
            // forcing a redraw.
            key.Append((int)area.x).Append(',').Append((int)area.y).Append(',').Append((int)area.width).Append(',').Append((int)area.height).Append(';');
        }
    }

    // One rect per position with its color and whether FM shows its selected ring
    internal static List<(Rect R, Color C, bool On)> Dots(VisualElement pitch, Vector2 origin)
    {
        // Only direct children of the pitch whose type name matches the indicator type are
        // checked; all other children are ignored.
        var all = new List<(Rect R, Color C, bool On)>();
        for (int i = 0; i < pitch.hierarchy.childCount; i++)
        {
            var pw = pitch.hierarchy[i];
            if (Tree.TypeName(pw) != "FMPitchIndicator") continue;
            var filled = Tree.Find(pw, x => x.ClassListContains("position--filled"));
            if (filled == null || filled.worldBound.width <= 0f)
            {
                // An indicator named DMC that has no laid-out filled child still gets a 12 px dot,
                // centred on the indicator, in a fixed dark color, and it is never selected.
                if (pw.name == "DMC" && pw.worldBound.width > 0f)   // no filled indicator for DMC - stand in with a dark dot
                {
                    var c0 = pw.worldBound.center;
                    all.Add((new Rect(c0.x - 6 - origin.x, c0.y - 6 - origin.y, 12f, 12f), new Color(0.07f, 0.10f, 0.08f), false));
                }
                continue;
            }
            // The attribute indicator inside the filled element supplies the bounds and color; if
            // it is missing, the filled element itself is used.
            var el = Tree.Find(filled, x => x.ClassListContains("position-attribute-indicator")) ?? filled;
            var ring = Tree.Find(filled, x => x.ClassListContains("position-attribute-indicator__selected-ring"));
            var sel = ring != null && ring.resolvedStyle.display != DisplayStyle.None && ring.layout.width > 0f;
            var r = el.worldBound;
            all.Add((new Rect(r.x - origin.x, r.y - origin.y, r.width, r.height), ColorOf(el), sel));
        }
        return all;
    }
    /// <summary>
    /// A tab is treated as active when any of its classes contains "-active-" and not "-inactive-".
    /// </summary>
    private static bool Active(VisualElement t) => Tree.Classes(t).Any(c => c.Contains("-active-") && !c.Contains("-inactive-"));
    /// <summary>
    /// Walks down the first-child chain and returns the first background color with alpha above
    /// 0.2. It also accepts a non-white tint above 0.2 on an element that has a background image.
    /// If neither is found it returns a fixed green.
    /// </summary>
    private static Color ColorOf(VisualElement e)
    {
        // Either a solid backgroundColor, or a background image tinted by unityBackgroundImageTintColor
        for (var n = e; n != null; n = n.hierarchy.childCount > 0 ? n.hierarchy[0] : null)
        {
            var rs = n.resolvedStyle;
            if (rs.backgroundColor.a > 0.2f) return Opaque(rs.backgroundColor);
            if (rs.backgroundImage.texture != null || rs.backgroundImage.sprite != null || rs.backgroundImage.vectorImage != null)
                if (rs.unityBackgroundImageTintColor.a > 0.2f && rs.unityBackgroundImageTintColor != Color.white)
                    return Opaque(rs.unityBackgroundImageTintColor);
        }
        return new Color(0.42f, 0.84f, 0.31f);
    }
    /// <summary>
    /// The alpha is forced to 1 so that partly transparent source colors draw as solid dots and
    /// swatches.
    /// </summary>
    private static Color Opaque(Color c) { c.a = 1f; return c; }
    /// <summary>
    /// Every overlay piece is absolutely placed in box coordinates and ignores picking, like the
    /// box itself.
    /// </summary>
    private static VisualElement Abs(Rect r, string cls)
    {
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.AddToClassList(cls);
        e.style.position = Position.Absolute;
        e.style.left = r.x; e.style.top = r.y; e.style.width = r.width; e.style.height = r.height;
        return e;
    }
    private static Label Lbl(string text, string cls) { var l = new Label(text) { pickingMode = PickingMode.Ignore }; l.AddToClassList(cls); return l; }

    /// <summary>
    /// The key of the last rebuilt overlay. An empty value forces the next Draw to rebuild.
    /// </summary>
    private static string _key = "";
}
