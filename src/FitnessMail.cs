/*
 * Replaces the returning-players table in an open message with a layer of note cards, one per
 * player, each stamped with a verdict. On every Frame call the tile is located. The first time, or
 * when the tile changes, an absolutely placed layer is added inside FM's post and the table is
 * faded to zero opacity, so it keeps its layout and its rows can still be read. Each pass then
 * grows the table's scroller, reads the rows and rebuilds the cards only when a key made of width,
 * row data and notes changes. Grow then sets the post's min-height so the layer fits. All state is
 * static, and RemoveAll restores only the styles that still hold the values set here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

// The fitness test mail: reads FM's table of returning players and draws one note card per player, with a verdict
// taken from the doctor's sentence and the test result.
internal static class FitnessMail
{
    /// <summary>
    /// Starts with "jm", the prefix Texts uses to skip elements this code adds when it reads FM's
    /// text back.
    /// </summary>
    private const string LayerName = "jm-ft";

    /// <summary>
    /// The key of the last Build. Every real key contains "|", so resetting this to "" makes the
    /// next Frame with a usable width rebuild.
    /// </summary>
    private static string _key = "";

    /// <summary>
    /// Keys prefixed "say", "grow" and "built" make each log line appear once. The 60 cap on
    /// sentence logs counts all three kinds, and the set is never cleared, not even by RemoveAll.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    // Our layer, for the hover handler; empty once the layer is gone.
    public static IEnumerable<VisualElement> HoverRoots =>
        _layer == null || _layer.panel == null ? Array.Empty<VisualElement>() : new[] { _layer };

    /// <summary>
    /// Pixel sizes: side padding, column gap, card height and head height.
    /// </summary>
    private const float PadX = 20f, Gap = 18f, CardH = 178f, HeadH = 36f;
    /// <summary>
    /// The height counted for the foot notes block when Build works out how tall the layer must be.
    /// </summary>
    private static float _fineH = 96f;

    /// <summary>
    /// _post and _table come from the same lookups Is uses, so Frame can rely on them once Is has
    /// passed. _fine is the notes block of the last Build, or null.
    /// </summary>
    private static VisualElement _tile, _post, _layer, _table, _fine;
    /// <summary>
    /// _need is the layer height from the last Build. _needAt is the value _need had when Grow last
    /// set a min-height, so a later drop can shrink the post by the difference.
    /// </summary>
    private static float _needAt, _need;

    /// <summary>
    /// The element faded to opacity 0, which RemoveAll restores.
    /// </summary>
    private static VisualElement _hidden;
    /// <summary>
    /// The post that received a min-height from Grow.
    /// </summary>
    private static VisualElement _minHost;

    // What we did to FM's block and table, so RemoveAll can undo it.
    private static VisualElement _grown;
    /// <summary>
    /// Our name labels paired with FM's name text and kind 0. These are registered in
    /// MailPopups.Targets, which Frame and Build keep in step with this list.
    /// </summary>
    private static readonly List<(VisualElement node, SIText owner, int kind)> Targets = new();
    /// <summary>
    /// -1 means no min-height has been set yet.
    /// </summary>
    private static float _minSet = -1f, _grownSet = -1f;

    /// <summary>
    /// The order green, amber, red is also the order Build groups cards in, and Status uses indexes
    /// 0, 1 and 2 as its colour bands.
    /// </summary>
    private static readonly (string Verdict, string De, string En, Color Colour)[] Verdicts =
    {
        ("green", "Einsatzbereit", "Ready", new Color(0.180f, 0.478f, 0.271f)),
        ("amber", "Beobachten", "Monitor", new Color(0.722f, 0.412f, 0.118f)),
        ("red",   "Nicht aufstellen", "Don't select", new Color(0.659f, 0.196f, 0.122f)),
    };

    // A little turn per card so the grid doesn't read as ruled boxes.
    private static readonly float[] Turns = { -0.35f, 0.25f, -0.15f, 0.30f, -0.25f, 0.20f };

    /// <summary>
    /// A tile qualifies only when it holds both the post-state element and an element named
    /// "table".
    /// </summary>
    public static bool Is(VisualElement tile) =>
        tile != null
        && Tree.ByClass(tile, "medical-recently-returned-post-state") != null
        && Tree.ByName(tile, "table") != null;

    /// <summary>
    /// Plain text through Bind.Plain. A null element, a null result or any exception gives "".
    /// </summary>
    private static string Txt(TextElement t)
    {
        try { return t == null ? "" : Bind.Plain(t.text ?? "") ?? ""; } catch (Exception) { return ""; }
    }

    /// <summary>
    /// Collects the SIText elements from e's query in the order it returns them, dropping any whose
    /// name starts with "jm".
    /// </summary>
    private static List<SIText> Texts(VisualElement e)
    {
        var list = new List<SIText>();
        var all = e.Query().Build().ToList();
        for (var i = 0; i < all.Count; i++)
        {
            // TryCast yields null for non-SIText elements, and the null check below filters them
            // out.
            var t = all[i].TryCast<SIText>()!;
            if (t != null && !((t.name ?? "").StartsWith("jm", StringComparison.Ordinal))) list.Add(t);
        }
        return list;
    }

    /// <summary>
    /// Returns the whole first class that starts with prefix, taken from the element Tree.Find
    /// picks, and returns that element in at. If no element matches, it returns "" and a null at.
    /// </summary>
    private static string ClassWith(VisualElement root, string prefix, out VisualElement at)
    {
        at = Tree.Find(root, x => Tree.Classes(x).Any(c => c.StartsWith(prefix, StringComparison.Ordinal)));
        return at == null
            ? ""
            : Tree.Classes(at).First(c => c.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// For each laid-out row, each text is sorted into a field by its binding path, its name or its
    /// class. The first match wins, because every branch ends with continue.
    /// </summary>
    private static List<Row> ReadRows(VisualElement table)
    {
        var rows = new List<Row>();
        var all = table.Query(className: "streamed-table__row").Build().ToList();
        for (var i = 0; i < all.Count; i++)
        {
            var r0 = all[i];

            // Skip rows FM hides or has not laid out yet.
            if (r0.resolvedStyle.display == DisplayStyle.None) continue;
            var b = r0.worldBound;
            // A NaN height or one under 8 px means FM has not sized the row yet.
            if (float.IsNaN(b.height) || b.height < 8f) continue;
            var row = new Row { Y = b.y };
            foreach (var t in Texts(r0))
            {
                var b0 = Bind.PathOf(t) ?? "";
                var cls = Tree.Classes(t);
                // Only the first text named "primary-text" becomes the name. The element is kept
                // so its link can be reused on the card.
                if (t.name == "primary-text" && row.NameText == null) { row.NameText = t; continue; }
                if (b0.IndexOf("AgreedPlayingTime", StringComparison.OrdinalIgnoreCase) >= 0) { row.Role = Txt(t); continue; }
                if (b0.IndexOf("InjuryDescription", StringComparison.OrdinalIgnoreCase) >= 0) { row.Injury = Txt(t); continue; }
                if (b0.IndexOf("injurytimemissed", StringComparison.OrdinalIgnoreCase) >= 0) { row.Days = Txt(t); continue; }
                if (cls.Any(c => c.StartsWith("fitness-test-result-text-colour-", StringComparison.Ordinal)))
                {
                    row.Test = Txt(t);
                    // 32 is the length of "fitness-test-result-text-colour-", so this leaves the
                    // suffix. For example "…-colour-pass" gives "pass".
                    var kind = cls.First(c => c.StartsWith("fitness-test-result-text-colour-", StringComparison.Ordinal)).Substring(32);
                    row.TestKind = kind.Contains("pass") ? "pass" : kind.Contains("fail") ? "fail" : "na";
                    continue;
                }
                // The first "textwrap" text is taken as the doctor's sentence. Later ones are
                // ignored.
                if (cls.Contains("textwrap") && row.Say.Length == 0) row.Say = Txt(t);
            }
            row.Name = Txt(row.NameText);
            // Rows without a name are dropped, so later code can assume Name is non-empty.
            if (row.Name.Length == 0) continue;
            // When the class gave neither pass nor fail, the shown text decides. "nicht bestanden"
            // fails the pass test because it starts with "nicht", then matches fail.
            if (row.TestKind == "na")
            {
                var tl = row.Test.ToLowerInvariant();
                if (tl.StartsWith("pass") || tl.StartsWith("bestanden")) row.TestKind = "pass";
                else if (tl.StartsWith("fail") || tl.Contains("nicht bestanden")) row.TestKind = "fail";
            }
            row.SharpCls = ClassWith(r0, "scaling-icons-sharpness-sharpness-", out _);
            // A class ending "…sharpness-sharpness-5" gives Sharp 5. Only one digit is read, and
            // no match leaves 0.
            var ms = Regex.Match(row.SharpCls, @"sharpness-sharpness-(\d)");
            if (ms.Success) row.Sharp = int.Parse(ms.Groups[1].Value);
            row.CondCls = ClassWith(r0, "scaling-icons-condition-level-", out _);
            var mc = Regex.Match(row.CondCls, @"condition-level-(\d)");
            if (mc.Success) row.Cond = int.Parse(mc.Groups[1].Value);
            // A visible "jm-lf" image is preferred. Otherwise FM's "PersonImage" is captured
            // through Shown.Pic.
            var lf = Tree.ByName(r0, "jm-lf")?.TryCast<Image>();
            if (lf != null && lf.image != null && lf.resolvedStyle.display != DisplayStyle.None) row.Face = new Pic { Texture = lf.image };
            else
            {
                var og = Tree.ByName(r0, "PersonImage");
                if (og != null) row.Face = Shown.Pic(og, 0);
            }

            // The verdict comes from the doctor's sentence and the test result.
            row.Verdict = VerdictOf(row.Say, row.TestKind, out row.Mins);
            // Each distinct sentence is logged once, while the shared set holds fewer than 60
            // keys.
            if (Logged.Count < 60 && Logged.Add("say" + row.Say))
                Plugin.Logger.LogInfo($"Fitness test mail: \"{row.Say}\" (test {row.Test} = {row.TestKind}) → {row.Verdict}{(row.Mins > 0 ? $", at most {row.Mins} min" : "")}.");
            rows.Add(row);
        }

        // World Y order puts the cards in the table's top-to-bottom order, whatever order the
        // query returned.
        rows.Sort((a, b) => a.Y.CompareTo(b.Y));
        return rows;
    }

    // A failed test always reads red; otherwise the sentence on the card decides, and the test result is the fallback.
    private static string VerdictOf(string say, string test, out int mins)
    {
        // Matching is on lowercase text, so the phrase lists below are all lowercase.
        var s = (say ?? "").ToLowerInvariant();
        // Needs two or three digits before a minute word, so "45 minutes" matches but "5 min" does
        // not.
        var m = Regex.Match(s, @"(\d{2,3})\s*(?:min|minute|minuten)");
        // Only 1 to 89 counts as a cap. "90 minutes" gives 0.
        mins = m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 0 && n < 90 ? n : 0;
        string[] no =
        {
            "not yet fit", "should not", "not be selected", "not be considered", "not available", "unavailable",
            "not fit", "nicht aufgestellt", "nicht einsatzfähig", "nicht fit", "sollte nicht", "nicht berücksichtigt",
        };
        string[] caution = { "monitor", "short of", "risk", "caution", "careful", "aggravat", "beobacht", "risiko", "vorsicht", "noch nicht ganz" };
        string[] yes = { "recovered fully", "fully recovered", "available for selection", "fit to play", "fully fit", "ready", "vollständig erholt", "voll einsatzfähig", "einsatzbereit", "verfügbar" };
        // A sentence saying "should be limited to 60 minutes" sets mins to 60. With no red phrase
        // and no failed test, the next line then makes it amber even if the test passed.
        if (test == "fail" || no.Any(s.Contains)) return "red";
        if (mins > 0 || caution.Any(s.Contains)) return "amber";
        if (yes.Any(s.Contains) || test == "pass") return "green";
        // No phrase matched and no pass recorded, so the card is amber.
        return "amber";
    }

    /// <summary>
    /// Walks the parent chain comparing Pointer values, and stops at the root.
    /// </summary>
    private static bool Under(VisualElement e, VisualElement stop)
    {
        for (var at = e; at != null; at = at.hierarchy.parent)
            if (at.Pointer == stop.Pointer) return true;
        return false;
    }

    // FM's table scrolls inside its own scroller; grow it by exactly what its content overflows by, so every row is
    // laid out, and log what was done.
    private static void GrowTable(VisualElement table)
    {
        var scroll = Tree.ByClass(table, "virtualised-list__scroll-view");
        var content = scroll == null ? null : Tree.ByName(scroll, "unity-content-container");
        var viewport = scroll == null ? null : Tree.ByName(scroll, "unity-content-viewport");
        // Without FM's scroller parts there is nothing to measure, so the table is left as it is.
        if (content == null || viewport == null) return;
        var ch = content.layout.height;
        var vh = viewport.layout.height;
        // Only grows when the content exceeds the viewport by more than 2 px.
        if (float.IsNaN(ch) || float.IsNaN(vh) || ch <= vh + 2f) return;
        // A table of 300 px, content of 500 and a viewport of 250 gives 300 + 250 + 2 = 552.
        var want = table.layout.height + (ch - vh) + 2f;
        // Skips rewriting the style when the wanted height is within 1 px of the last one set.
        if (Math.Abs(want - _grownSet) < 1f) return;
        table.style.minHeight = want;
        _grown = table;
        _grownSet = want;
        Plugin.Logger.LogInfo($"Fitness test mail: FM's table showed {(int)vh} of {(int)ch} px – grown to {(int)want} px so every row is there.");
    }

    // Sets a min-height on FM's post so the layer fits, shrinking it again when the layer needs less; logs what it did.
    private static void Grow(VisualElement tile, VisualElement post)
    {
        var th = tile.layout.height;
        var ph = post.layout.height;
        // _need under 50 means no Build has produced a layer yet.
        if (float.IsNaN(th) || float.IsNaN(ph) || _need < 50f) return;
        float set;
        // Shrinks by how far _need fell. With _minSet 600, _needAt 800 and _need 700, this gives
        // max(60, 500) = 500.
        if (_minSet > 0f && _need < _needAt - 4f) set = Math.Max(60f, _minSet - (_needAt - _need));
        else if (th >= _need - 1f) return;
        else set = Mathf.Ceil(Math.Max(ph, _minSet > 0f ? _minSet : 0f) + (_need - th));
        // Never asks for more than the layer itself needs.
        set = Math.Min(set, Mathf.Ceil(_need));
        if (Math.Abs(set - _minSet) < 1f) return;
        post.style.minHeight = set;
        _minHost = post;
        _minSet = set;
        _needAt = _need;
        // One log line per distinct height set.
        if (Logged.Add("grow" + ((int)set).ToString()))
            Plugin.Logger.LogInfo($"Fitness test mail: layer needs {(int)_need} px – FM's block min-height {(int)set} (tile {(int)th}).");
    }

    // The pass from the message hub: finds the returning-players post of the open message, lays
    // the layer over it with FM's table faded out, rebuilds the cards when the rows or notes
    // change, grows FM's block to fit and keeps the name targets registered with MailPopups.
    public static void Frame()
    {
        // Only the first tile that passes Is is used.
        var tile = TrainingMail.Tiles().Find(Is);
        if (tile == null)
        {
            if (_layer != null) RemoveAll();
            return;
        }

        // A different tile, or a layer no longer on a panel, restarts everything from a clean
        // state.
        if (_tile == null || _tile.Pointer != tile.Pointer || _layer == null || _layer.panel == null)
        {
            RemoveAll();
            _tile = tile;
            _post = Tree.ByClass(tile, "medical-recently-returned-post-state");
            _table = Tree.ByName(tile, "table");
            // The layer ignores the pointer, while the cards, head and notes set Position, so
            // clicks between them reach FM.
            _layer = new VisualElement { name = LayerName, pickingMode = PickingMode.Ignore };
            _layer.style.position = Position.Absolute;
            _layer.style.left = 0f;
            _layer.style.top = 0f;
            _layer.style.right = 0f;
            _post.Add(_layer);
            // FM's table keeps its layout, so its rows can still be read, but is not seen.
            _hidden = _table;
            _table.style.opacity = 0f;
        }

        GrowTable(_table);
        var rows = ReadRows(_table);
        // The post's own texts outside the table: the first is the subtitle, the next four the
        // titles and bodies of the notes at the foot.
        var notes = Texts(_post).Where(t => !Under(t, _table) && t.resolvedStyle.display != DisplayStyle.None)
            .Select(Txt).Where(t => t.Length > 0).ToList();
        string N(int i) => i < notes.Count ? notes[i] : "";
        // GrowTable and ReadRows have already run. Only the building of cards waits for a usable
        // width.
        var w = _post.layout.width;
        if (float.IsNaN(w) || w < 100f) return;
        // Width, every row's shown values and the notes. A change in any of these rebuilds the
        // cards.
        var key = (int)w + "|" + string.Join(";", rows.Select(r => r.Name + r.Verdict + r.Test + r.Sharp + r.Cond + r.Mins)) + "|" + string.Join(";", notes);
        if (key != _key)
        {
            _key = key;
            Build(w, rows, N(0), N(1), N(2), N(3), N(4));
        }

        Grow(tile, _post);
        // The Contains check re-adds targets that MailPopups dropped, without adding duplicates.
        foreach (var tg in Targets) if (!MailPopups.Targets.Contains(tg)) MailPopups.Targets.Add(tg);
    }

    private static void Build(float w, List<Row> rows, string subtitle, string t1, string b1, string t2, string b2)
    {
        // Clearing the layer also drops the old name labels, so their targets are unregistered
        // before new ones are made.
        _layer.Clear();
        foreach (var tg in Targets) MailPopups.Targets.Remove(tg);
        Targets.Clear();
        // y is the running top of the next block in layer pixels.
        var y = 16f;

        // The head: title, optional subtitle and a count per verdict.
        var head = Box(_layer, "jm-ft-head", PadX, y, w - PadX * 2, HeadH);
        NotePaper.Add(head);
        head.style.rotate = new Rotate(new Angle(-0.10f, AngleUnit.Degree));
        var hrow = E(head, "jm-ft-head__row");
        L(hrow, Loc.T("ZURÜCK AUS VERLETZUNG", "BACK FROM INJURY"), "jm-ft-title");
        if (subtitle.Length > 0) L(hrow, subtitle, "jm-ft-sub");
        var counts = E(hrow, "jm-ft-counts");
        foreach (var v in Verdicts)
        {
            var n = rows.Count(r => r.Verdict == v.Verdict);
            if (n == 0) continue;
            var pill = E(counts, "jm-ft-count");
            E(pill, "jm-ft-count__dot").style.backgroundColor = v.Colour;
            L(pill, n + " " + Loc.T(v.De, v.En), "jm-ft-count__t");
        }

        Pin(head);
        // 66 moves past the head: 16 of top margin, 36 of height and 14 of space.
        y += 66;

        // One card per row, grouped by verdict, three to a line.
        var colW = Mathf.Floor((w - PadX * 2 - Gap * 2) / 3);
        var n0 = 0;
        foreach (var v in Verdicts)
        foreach (var r in rows.Where(r => r.Verdict == v.Verdict))
        {
            // n0 counts across all verdict groups, so a new group continues on the same line
            // instead of starting a fresh one.
            var col = n0 % 3;
            var card = Card(r, v, n0);
            // Card 4 falls in column 1, at x = 20 + 274 + 18 = 292. It is also dropped 3 px, as
            // every middle column is.
            MessagePaper.Place(card, PadX + col * (colW + Gap), y + (col % 2 == 1 ? 3 : 0), colW, CardH);
            _layer.Add(card);
            n0++;
            // A full line of three moves y down by 178 + 26 = 204.
            if (col == 2) y += CardH + 26;
        }

        // A partly filled last line still takes a full card height.
        if (n0 % 3 != 0) y += CardH + 26;
        y += 2;

        // Up to two notes at the foot; the block is left out when all their texts are empty.
        _fine = null;
        if (t1.Length + b1.Length + t2.Length + b2.Length > 0)
        {
            var fine = new VisualElement { name = "jm-ft-fine", pickingMode = PickingMode.Position };
            fine.AddToClassList("jm-ft-fine");
            fine.style.position = Position.Absolute;
            fine.style.left = 30f;
            fine.style.top = y;
            fine.style.width = w - PadX * 3;
            fine.style.rotate = new Rotate(new Angle(0.10f, AngleUnit.Degree));
            NotePaper.Add(fine);
            foreach (var pile in new[] { (t1, b1), (t2, b2) })
            {
                var (title, body) = pile;
                // A pile with an empty title and an empty body adds no column.
                if (title.Length + body.Length == 0) continue;
                var col = E(fine, "jm-ft-fine__col");
                if (title.Length > 0) L(col, title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), "jm-ft-fine__t");
                if (body.Length > 0) L(col, body, "jm-ft-fine__b");
            }

            Pin(fine);
            _layer.Add(fine);
            _fine = fine;
            // _fineH is added rather than the block's measured height.
            y += _fineH + Gap;
        }

        // Grow reads this to size FM's post.
        _need = y;
        if (Logged.Add("built" + rows.Count)) Plugin.Logger.LogInfo($"Fitness test mail: {rows.Count} cards ({string.Join(", ", Verdicts.Select(v => rows.Count(r => r.Verdict == v.Verdict) + " " + v.Verdict))}), layer {(int)w}×{(int)y}.");
    }

    private static VisualElement Card(Row r, (string Verdict, string De, string En, Color Colour) v, int i)
    {
        var card = new VisualElement { name = "jm-ft-card", pickingMode = PickingMode.Position };
        card.AddToClassList("jm-ft-card");
        // i is the card's position in Build's order, so the tilt cycles through the six turns.
        card.style.rotate = new Rotate(new Angle(Turns[i % Turns.Length], AngleUnit.Degree));
        NotePaper.Add(card);

        // The verdict's colour stamped across the top, with its mark and word; the tilt is set after the paper.
        var strip = E(card, "jm-ft-strip");
        NotePaper.Add(strip, v.Colour, false);
        // Card 0 gets −(−0.35) × 1.6 − 0.6 = −0.04°, so the strip sits almost level.
        strip.style.rotate = new Rotate(new Angle(-Turns[i % Turns.Length] * 1.6f - 0.6f, AngleUnit.Degree));
        Mark(E(strip, "jm-ft-strip__vi"), v.Verdict, v.Colour);
        L(strip, Loc.T(v.De, v.En).ToUpper(System.Globalization.CultureInfo.CurrentCulture), "jm-ft-strip__t");

        // FM's test result as a stamp, styled by its kind.
        if (r.Test.Length > 0) L(E(card, "jm-ft-stamp jm-ft-stamp--" + r.TestKind), r.Test.ToUpper(System.Globalization.CultureInfo.CurrentCulture), "jm-ft-stamp__t");
        var inner = E(card, "jm-ft-card__top");
        var face = E(inner, "jm-ft-face");
        if (r.Face != null && r.Face.Alive)
        {
            var img = new Image { name = "jm-ft-img", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleAndCrop };
            img.AddToClassList("jm-ft-face__img");
            r.Face.ShowIn(img);
            face.Add(img);
        }
        else L(face, string.Concat(r.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(s => s.Substring(0, 1))), "jm-ft-face__ini");

        var who = E(inner, "jm-ft-who");
        // The <u> tags underline the name through rich text.
        var nm = L(who, "<u>" + r.Name + "</u>", "jm-ft-name");

        // The name opens the player through FM's own link on the row.
        if (r.NameText != null)
        {
            nm.pickingMode = PickingMode.Position;
            // Copied into locals so the click handler keeps this row's link and name.
            var link = r.NameText;
            var nm0 = r.Name;
            Hover.OnClick(nm, () => FmNav.OpenLink("fitness test " + nm0, link));
            // Kind 0 marks a name target. Build and RemoveAll unregister these targets from
            // MailPopups.
            Targets.Add((nm, link, 0));
        }

        if (r.Role.Length > 0) L(who, r.Role, "jm-ft-role");
        if (r.Say.Length > 0) L(card, r.Say, "jm-ft-say");

        var foot = E(card, "jm-ft-foot");
        var fl = E(foot, "jm-ft-foot__line");
        if (r.Injury.Length > 0) L(fl, r.Injury, "jm-ft-inj");
        if (r.Days.Length > 0) L(fl, r.Days, "jm-ft-days");
        if (r.Mins > 0)
        {
            var m = E(fl, "jm-ft-mins");
            Clock(m);
            L(m, Loc.T("höchstens ", "max. ") + r.Mins + " min", "jm-ft-mins__t");
        }

        var st = E(foot, "jm-ft-foot__line jm-ft-foot__line--st");
        // Sharpness is counted out of 7 and condition out of 5.
        Status(st, r.SharpCls, Loc.T("Praxis", "Sharpness"), r.Sharp, 7);
        Status(st, r.CondCls, Loc.T("Kondition", "Condition"), r.Cond, 5);
        Pin(card);
        return card;
    }

    // Sharpness and condition: FM's icon class, the word, and pips coloured by how full the value is.
    private static void Status(VisualElement parent, string cls, string word, int n, int of)
    {
        var row = E(parent, "jm-ft-st");
        var ico = E(row, "jm-ft-st__ico");
        if (cls.Length > 0) ico.AddToClassList(cls);
        L(row, word, "jm-ft-st__t");
        // A value of 0, meaning no digit was found in the class, shows the icon and word without
        // pips.
        if (n <= 0) return;
        var f = (float)n / of;
        // Sharpness 5 of 7 is 0.71, which is green. Condition 2 of 5 is 0.4, amber, and 1 of 5 is
        // red.
        var band = f >= 0.7f ? Verdicts[0].Colour : f >= 0.4f ? Verdicts[1].Colour : Verdicts[2].Colour;
        var pips = E(row, "jm-ft-pips");
        for (var i = 0; i < of; i++)
        {
            var p = E(pips, "jm-ft-pip");
            if (i < n) p.style.backgroundColor = band;
        }

        row.tooltip = word + " " + n + "/" + of;
    }

    // The verdict's mark in its colour: a tick for green, a cross for red, a "!" for amber.
    private static void Mark(VisualElement disc, string kind, Color col)
    {
        // Amber gets a "!" label. Green and red are drawn from two bars.
        if (kind == "amber")
        {
            L(disc, "!", "jm-ft-strip__bang").style.color = col;
            return;
        }

        var a = E(disc, "jm-ft-mark");
        var b = E(disc, "jm-ft-mark");
        a.style.backgroundColor = col;
        b.style.backgroundColor = col;
        if (kind == "green")
        {
            // A short bar at 45° and a longer one at −50° form a tick.
            MessagePaper.Place(a, 3.6f, 10.6f, 6.4f, 2.4f);
            a.style.rotate = new Rotate(new Angle(45f, AngleUnit.Degree));
            MessagePaper.Place(b, 6.2f, 8.4f, 10f, 2.4f);
            b.style.rotate = new Rotate(new Angle(-50f, AngleUnit.Degree));
        }
        else
        {
            // Two equal bars at the same spot, turned ±45°, form a cross.
            MessagePaper.Place(a, 4.5f, 8.8f, 11f, 2.4f);
            a.style.rotate = new Rotate(new Angle(45f, AngleUnit.Degree));
            MessagePaper.Place(b, 4.5f, 8.8f, 11f, 2.4f);
            b.style.rotate = new Rotate(new Angle(-45f, AngleUnit.Degree));
        }
    }

    // A small clock for the minutes cap: a face with two hands.
    private static void Clock(VisualElement parent)
    {
        var c = E(parent, "jm-ft-clock");
        // Two differently sized bars serve as the hour and minute hands.
        MessagePaper.Place(E(c, "jm-ft-clock__h"), 3.7f, 1.2f, 1.6f, 3.8f);
        MessagePaper.Place(E(c, "jm-ft-clock__h"), 4.4f, 4.2f, 2.8f, 1.5f);
    }

    // A pin on top of a note.
    internal static void Pin(VisualElement parent) => E(E(parent, "jm-tp-pin"), "jm-tp-pin__shine");

    /// <summary>
    /// The element is named and classed with the same string and placed absolutely through
    /// MessagePaper.Place.
    /// </summary>
    private static VisualElement Box(VisualElement parent, string name, float x, float y, float w, float h)
    {
        var e = new VisualElement { name = name, pickingMode = PickingMode.Position };
        e.AddToClassList(name);
        MessagePaper.Place(e, x, y, w, h);
        parent.Add(e);
        return e;
    }

    /// <summary>
    /// cls may hold several classes separated by spaces. The element ignores the pointer.
    /// </summary>
    private static VisualElement E(VisualElement parent, string cls)
    {
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
        parent.Add(e);
        return e;
    }

    /// <summary>
    /// Like E, but a Label holding text.
    /// </summary>
    private static Label L(VisualElement parent, string text, string cls)
    {
        var l = new Label(text) { pickingMode = PickingMode.Ignore };
        foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) l.AddToClassList(c);
        parent.Add(l);
        return l;
    }

    /// <summary>
    /// Each restore below runs only if the style still holds the value set here, so a value FM set
    /// meanwhile is left alone. Every step is guarded, so the reset always finishes.
    /// </summary>
    public static void RemoveAll()
    {
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        _layer = null;
        foreach (var tg in Targets) MailPopups.Targets.Remove(tg);
        Targets.Clear();
        // Opacity counts as ours only while it is still about 0.
        try { if (_hidden != null && _hidden.style.opacity.keyword == StyleKeyword.Undefined && _hidden.style.opacity.value < 0.001f) _hidden.style.opacity = StyleKeyword.Null; } catch (Exception) { }
        try { if (_minHost != null && _minHost.style.minHeight.keyword == StyleKeyword.Undefined && Math.Abs(_minHost.style.minHeight.value.value - _minSet) < .5f) _minHost.style.minHeight = StyleKeyword.Null; } catch (Exception) { }
        try { if (_grown != null && _grown.style.minHeight.keyword == StyleKeyword.Undefined && Math.Abs(_grown.style.minHeight.value.value - _grownSet) < .5f) _grown.style.minHeight = StyleKeyword.Null; } catch (Exception) { }
        _grown = null;
        _minHost = null;
        _hidden = null;
        // Back to -1 so Grow and GrowTable treat the next heights as first settings.
        _minSet = _grownSet = -1f;
        _fine = null;
        _table = _post = _tile = null;
        _key = "";
        _need = 0f;
        _needAt = 0f;
    }

    /// <summary>
    /// One player's data read from a table row.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// A row starts as "na" and "amber" until ReadRows and VerdictOf fill it.
        /// </summary>
        public string Name = "", Role = "", Injury = "", Days = "", Test = "", TestKind = "na", Say = "", Verdict = "amber";
        public int Sharp, Cond, Mins;
        public string SharpCls = "", CondCls = "";
        public SIText NameText;
        public Pic Face;
        /// <summary>
        /// The row's world Y, used only for sorting.
        /// </summary>
        public float Y;
    }
}
