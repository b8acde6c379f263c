using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Our own page over FM's Portal, filled from FM's own tiles. Every value is read from the live page
/// on each visit, so nothing is pinned to a date or a club.
/// </summary>
internal static partial class PortalPage
{
    public const string LayerName = "jm-po";
    private const float DW = 1854f, DH = 948f;

    private static VisualElement _layer, _canvas, _host, _inbox;
    private static ScrollView _fmScroll;
    private static float _next, _hostTry;
    private static int _reports;
    private static bool? _iconsWork;
    private const string NF = "game.GameCurrentManager.Club.MainTeam.NextFixture.";
    private static int _slowLogs;

    private static Texture2D _noise, _dots;

    private static bool _newWheelBroken, _oldWheelBroken;

    private static void Once(string key, string text)
    {
        // Logged holds every key seen, so each message is written once per session.
        if (Logged.Add(key)) Plugin.Logger.LogInfo(text);
    }

    public static IEnumerable<VisualElement> HoverRoots
    {
        get
        {
            // Empty while the layer is missing or detached from its panel.
            if (_layer == null || _layer.panel == null) return Array.Empty<VisualElement>();
            // Only our own layer.
            return new[] { _layer };
        }
    }

    public static void Frame()
    {
        Wheel();

        // Wheel runs every frame; the page itself is re-read at most every 0.4 s. Unscaled time
        // keeps this going when the game's time scale is changed.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.4f;

        VisualElement overview = null, mainGrid = null;
        foreach (var panel in Panels.FindAll("PortalScreen"))
        {
            if (!Shown.Visible(panel)) continue;
            overview = Tree.ByName(panel, "Overview");
            // Both ends must sit inside this page: a half-loaded page leaves one of the two tracking a
            // stale layout.
            mainGrid = Tree.ByName(overview, "GridLayoutElementContent");
            if (mainGrid != null && Shown.Visible(mainGrid)) break;
            // Both are reset, so a later panel is never paired with an earlier panel's overview.
            mainGrid = null; overview = null;
        }
        // Leaving the Portal for ANY reason – card, theme menu, search – must hand the tiles back in
        // that same frame.
        if (overview == null)
        {
            // Also runs when only hidden tiles remain, so none stay faded after the page is gone.
            if (_layer != null || Hidden.Count > 0) RemoveAll();
            return;
        }
        var b = overview.worldBound;
        if (b.width < 900 || b.height < 460)
        {
            // The width is part of the key, so each distinct too-small width is logged once.
            Once("small" + (int)b.width, $"Portal: not enough room ({(int)b.width}×{(int)b.height}) – FM's page stays.");
            if (_layer != null) RemoveAll();
            return;
        }
        try { Draw(overview, mainGrid); }
        catch (Exception e) { if (Logged.Add("err" + e.Message)) Plugin.Logger.LogWarning("Portal: " + e); }
    }

    public static void RemoveAll()
    {
        // Nothing shown and nothing hidden: nothing to undo.
        if (_layer == null && _host == null && Hidden.Count == 0) return;
        // The page goes first and the host second, each guarded on its own: when losing the Portal
        // the game can dispose either before us, and a dead reference must cost neither of the rest.
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        try { _host?.RemoveFromHierarchy(); } catch (Exception) { }
        // Exactly what Hide() did, to exactly the elements it touched.
        foreach (var (e, op, vis) in Hidden.Values)
        {
            try
            {
                // Each value is restored only while it still holds what Hide() wrote; anything FM
                // has set in the meantime is left as FM set it.
                if (e.style.opacity.value == 0) e.style.opacity = op;
                if (e.style.visibility.value == Visibility.Hidden) e.style.visibility = vis;
            }
            catch (Exception) { }
        }
        // Cleared so the next visit hides and records afresh.
        Hidden.Clear();
        _inbox = null; _host = null; _canvas = null; _layer = null; _fmScroll = null;
        // Forgets every box and key, so the next visit draws each block anew.
        Boxes.Clear(); Keys.Clear(); Probes.Clear(); IconChecks.Clear();
    }

    /// Not display:none – that would zero FM's layout along with it. The remembered style comes back
    /// on leaving.
    private static void Hide(VisualElement e)
    {
        if (e == null) return;
        // Only the first sighting is remembered; later calls would otherwise record the zeroed
        // style and hand that back on leaving. Keyed by native pointer, so any wrapper of the same
        // element finds this entry.
        if (!Hidden.ContainsKey(e.Pointer)) Hidden[e.Pointer] = (e, e.style.opacity, e.style.visibility);
        // Already off: leave it alone instead of rewriting the same values every frame.
        if (e.style.opacity.value != 0) e.style.opacity = 0f;
        // An unset or inherited visibility reports a keyword rather than Hidden, so only an inline
        // Hidden set here counts as already done.
        if (e.style.visibility.keyword != StyleKeyword.Undefined || e.style.visibility.value != Visibility.Hidden) e.style.visibility = Visibility.Hidden;
    }

    /// One pass over the page: our layer over the overview, FM's state read, FM's tiles faded, each
    /// block redrawn where its key changed.
    private static void Draw(VisualElement overview, VisualElement mainGrid)
    {
        // A layer lost with its page, or left on another overview, is built anew over this one.
        if (_layer == null || _layer.panel == null || !Is(_layer.hierarchy.parent, overview))
        {
            _layer?.RemoveFromHierarchy();
            _layer = El(null, 0, 0, 0, 0);
            _layer.name = LayerName;
            _layer.AddToClassList(LayerName);
            _canvas = El(_layer, 0, 0, DW, DH);
            _canvas.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(0f, 0f));
            // hierarchy.Add places it over FM's tiles, bypassing any content container.
            overview.hierarchy.Add(_layer);
        }
        // The design size scaled to fit the overview whole, centred across its width.
        var size = overview.layout.size;
        float s = Math.Min(size.x / DW, size.y / DH);
        _layer.style.width = size.x; _layer.style.height = size.y;
        _canvas.style.left = (size.x - DW * s) / 2;
        _canvas.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));

        Host(mainGrid);
        var d = Read(mainGrid);
        foreach (var n in new[] { "Messages", "ClubTeamReport", "DataHub", "TransferBudget", "WageBudget", "News", "FixtureSchedule", "LeagueTable", "Training" })
            Hide(Tree.ByName(mainGrid, n));

        // The head across the top; below it the inbox, the paper over the fixtures, the table, and
        // budgets, week and Data Hub in the last column.
        bool de = Plugin.German;
        Section("head", 0, 0, DW, 142, HeadKey(d, de), b => Head(b, d, de));
        Section("inbox", 0, 150, 470, 798, InboxKey(d, de), b => Inbox(b, d, de));
        Section("paper", 483, 150, 680, 470, PaperKey(d, de), b => Paper(b, d, de));
        Section("fixtures", 483, 632, 680, 316, FixKey(d, de), b => Fixtures(b, d, de));
        Section("table", 1176, 150, 332, 798, TableKey(d, de), b => Table(b, d, de));
        Section("money", 1522, 150, 332, 262, MoneyKey(d, de), b => Money(b, d, de));
        Section("week", 1522, 422, 332, 258, WeekKey(d, de), b => Week(b, d, de));
        Section("hub", 1522, 690, 332, 258, HubKey(d, de), b => Hub(b, d, de));
        CheckIcons();
        // Slow draws are logged at most five times per session.
        if (Steps.Count > 0 && _slowLogs++ < 5)
            Plugin.Logger.LogInfo("Portal: slow blocks " + string.Join(", ", Steps.Select(x => $"{x.Step} {x.Ms} ms")) + ".");
        Steps.Clear();
        Report(d);
    }

    /// Presses FM's own control behind one of our rows or links.
    private static void Press(VisualElement fmButton) => FmNav.Press("Portal " + fmButton?.name, fmButton);

    private static void Log(string text) => Plugin.Logger.LogInfo(text);

    /// Screen order, top to bottom.
    private static float Top(VisualElement e) => e.worldBound.y;

    // ---- one box per block of the page ---------------------------------------------------------
    // Each block lives under its own box under _canvas and is redrawn only when its key changes.

    private static void Section(string name, float x, float y, float w, float h, string key, Action<VisualElement> draw)
    {
        // A box detached from its panel is rebuilt like a missing one.
        if (!Boxes.TryGetValue(name, out var box) || box.panel == null)
        {
            box = El(_canvas, x, y, w, h);
            box.name = "jm-po-" + name;
            Boxes[name] = box; Keys.Remove(name);   // rebuilt under different roots: settle this one again
        }
        if (Keys.TryGetValue(name, out var old) && old == key) return;
        // The key is stored before drawing, so a draw that throws is not retried until its key
        // changes.
        Keys[name] = key;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        box.Clear();
        // The draw is caught here, so the log line names the box that broke.
        try { draw(box); }
        catch (Exception e) { if (Logged.Add("box" + name + e.Message)) Plugin.Logger.LogWarning($"Portal ({name}): {e}"); }
        // Draws taking 4 ms or more are recorded in Steps.
        if (sw.ElapsedMilliseconds >= 4) Steps.Add((name, sw.ElapsedMilliseconds));
    }

    /// The hidden holder of our probes, set beside one of FM's own bound texts (a club path preferred).
    private static void Host(VisualElement grid)
    {
        if (_host != null && _host.panel != null) return;
        // A failed search is retried at most every 5 seconds.
        if (Time.unscaledTime < _hostTry) return;
        var anchor = Tree.Find(grid, x => (Bind.PathOf(x) ?? "").StartsWith("club.", StringComparison.OrdinalIgnoreCase))
                     ?? Tree.Find(grid, x => Bind.PathOf(x) != null);
        if (anchor?.hierarchy.parent == null)
        {
            _hostTry = Time.unscaledTime + 5f;
            Once("noanchor", "Portal: no bound FM text found – kick-off time missing.");
            return;
        }
        _host = new VisualElement { name = "jm-po-host", pickingMode = PickingMode.Ignore };
        _host.style.position = Position.Absolute;
        // Zero-sized, absolutely placed, hidden and unpickable, so the probes take no room in FM's
        // layout and catch no clicks.
        _host.style.width = _host.style.height = 0f;
        _host.style.visibility = Visibility.Hidden;
        // Probes of an earlier, detached host are dropped before the new set is filled in.
        Probes.Clear();
        foreach (var path in Single)
        {
            var probe = Bind.Probe(path);
            _host.Add(probe);
            Probes[path] = probe;
        }
        // The host becomes the anchor's sibling; hierarchy.Add places it there directly, bypassing
        // any content container.
        anchor.hierarchy.parent.hierarchy.Add(_host);
        Bind.Now(_host, 0);
        Once("host", "Portal: probe set beside FM's text " + Bind.PathOf(anchor) + ".");
    }

    // ---- reading FM's state -------------------------------------------------------------------

    /// A probe's value, or "" while FM still reports a binding, a type name or null instead of it.
    private static string V(string path)
    {
        if (!Probes.TryGetValue(path, out var p) || p.panel == null) return "";
        var s = (Bind.Value(p) ?? "").Trim();
        // A backtick marks a generic type name such as "List`1"; those and FM's namespaced type
        // names mean the binding has not resolved yet.
        return s.Contains("`") || s.StartsWith("SI.", StringComparison.Ordinal) || s.StartsWith("FM.", StringComparison.Ordinal) || s == "null" ? "" : s;
    }

    private static Data Read(VisualElement grid)
    {
        var d = new Data();
        Try("Datum", () => ReadDate(d));

        Try("Posteingang", () => ReadInbox(d, Tree.ByName(grid, "Messages")));
        Try("Gegner", () => ReadReport(d, Tree.ByName(grid, "ClubTeamReport")));
        Try("Data Hub", () => ReadHub(d, Tree.ByName(grid, "DataHub")));
        Try("Budgets", () => ReadMoney(d, grid));
        Try("Nachrichten", () => ReadNews(d, Tree.ByName(grid, "News")));
        Try("Spielplan", () => ReadFixtures(d, Tree.ByName(grid, "FixtureSchedule")));
        Try("Tabelle", () => ReadTable(d, Tree.ByName(grid, "LeagueTable")));
        Try("Training", () => ReadWeek(d, Tree.ByName(grid, "Training")));
        return d;
    }

    /// One reader's failure must cost that cell only.
    private static void Try(string what, Action a)
    {
        try { a(); }
        catch (Exception e) { if (Logged.Add("read" + what + e.Message)) Plugin.Logger.LogWarning($"Portal: {what} not read – {e.Message}"); }
    }

    /// FM's own clock: the date sits in Month, the time in Time.
    private static void ReadDate(Data d)
    {
        foreach (var el in Panels.FindAll("Month"))
        {
            var t = Bind.Plain(Tree.Text(el));
            // The first Month text that is laid out and parses wins.
            if (string.IsNullOrEmpty(t) || !Laid(el)) continue;
            d.Today = ParseDate(t);
            if (d.Today.HasValue) break;
        }
        foreach (var el in Panels.FindAll("Time"))
        {
            var t = Bind.Plain(Tree.Text(el));
            // Needs H:MM or HH:MM at the start; anything after it is kept, e.g. "21:30".
            if (string.IsNullOrEmpty(t) || !System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d{1,2}:\d{2}")) continue;
            if (!Laid(el)) continue;
            d.Clock = t;
            break;
        }
    }

    /// The date FM is simulating (null before there is one), read on demand.
    internal static DateTime? GameToday()
    {
        var d = new Data();
        // Any failure reads as no date.
        try { ReadDate(d); } catch (Exception) { }
        return d.Today;
    }

    private static DateTime? ParseDate(string t)
    {
        t = (t ?? "").Trim();
        // The trailing digit run picks the format set, e.g. "24" selects the two-digit-year
        // formats; a leading four-digit year ("2024-8-17") keeps the four-digit ones.
        var year = System.Text.RegularExpressions.Regex.Match(t, @"^\d{4}\D|(\d+)\s*$").Groups[1].Value;
        // Day-first formats are tried before month-first, so an ambiguous "3/7/2024" reads as 3
        // July.
        var fmts = year.Length == 2 ? new[] { "d/M/yy", "d.M.yy", "M/d/yy" } : new[] { "d/M/yyyy", "d.M.yyyy", "M/d/yyyy", "yyyy-M-d" };
        foreach (var f in fmts)
        {
            if (!DateTime.TryParseExact(t, f, System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.None, out var v)) continue;
            // Two-digit years land in 2000–2099 whatever the parser's own century rule says:
            // "3/7/24" gives 3 July 2024 and "99" gives 2099.
            if (year.Length == 2) return new DateTime(2000 + v.Year % 100, v.Month, v.Day);
            // A four-digit parse at or below 1900 falls through to the next format.
            if (v.Year > 1900) return v;
        }
        return null;
    }

    // ---- FM's tiles, located by where they actually sit ----------------------------------------
    // The tiles' leaf names (Messages, ClubTeamReport …) recur further down the overview as buried
    // duplicates, so reads only accept objects that FM has laid out.

    private static List<VisualElement> All(VisualElement root, string name, string cls = null)
    {
        var r = new List<VisualElement>();
        if (root == null) return r;
        try
        {
            // A null name or class matches any element. A failing query yields an empty list.
            var l = root.Query(name, cls).Build().ToList();
            for (int i = 0, n = l.Count; i < n; i++) r.Add(l[i]);
        }
        catch (Exception) { }
        return r;
    }

    private static bool Laid(VisualElement e) => e != null && e.layout.width > 0 && e.layout.height > 0;

    /// Whether an element may be drawn at all: FM must have laid it out AND every visual style up its
    /// chain, up to stop, must allow it to appear – a faded or hidden parent still lays its child out.
    private static bool ShownIn(VisualElement e, VisualElement stop)
    {
        for (var a = e; a != null; a = a.hierarchy.parent)
        {
            // Opacity under 0.05 counts as hidden.
            if (a.resolvedStyle.display == DisplayStyle.None || a.resolvedStyle.visibility == Visibility.Hidden
                || a.resolvedStyle.opacity < 0.05f) return false;
            // A size-less parent counts as hidden.
            if (a.layout.width <= 0 || a.layout.height <= 0) return false;
            // The stop element is checked like every other before it ends the walk. Reaching the
            // root without meeting it also counts as shown.
            if (Is(a, stop)) return true;
        }
        return true;
    }

    /// <summary>
    /// Identity is by native pointer, not managed reference, so two wrappers of one element compare
    /// equal.
    /// </summary>
    private static bool Is(VisualElement a, VisualElement b) =>
        a != null && b != null && a.Pointer == b.Pointer;

    private static string Txt(VisualElement e) => Bind.Plain(Tree.Text(e)) ?? "";

    /// Raw glyph text, for fields that carry meaning in their own spacing, such as an "a - h" score.
    private static string Raw(VisualElement e) => Tree.Text(e) ?? "";

    private static VisualElement TileButton(VisualElement tile) =>
        All(tile, "layout-tile-interaction-button").FirstOrDefault(Laid);

    /// The inbox rows, their selection state, and FM's own tab pills.
    private static void ReadInbox(Data d, VisualElement tile)
    {
        if (tile == null) return;
        // FM's tab pills carry their counts as "(n)" text.
        foreach (var n in new[] { "AllMessagesTutorial", "NewMessagesTutorial", "TaskMessagesTutorial", "UnreadMessagesTutorial" })
        {
            var t = Tree.ByName(tile, n);
            if (t == null) continue;
            var btn = Tree.Find(t, x => x.ClassListContains("sibutton"));
            if (btn == null) continue;
            var txt = Txt(Tree.ByName(btn, "text"));
            var m = System.Text.RegularExpressions.Regex.Match(txt, @"\((\d+)\)");
            // Count is -1 when the pill shows no "(n)".
            d.Tabs.Add(new Tab { Label = n, Count = m.Success ? int.Parse(m.Groups[1].Value) : -1,
                                 On = btn.ClassListContains("buttongroup__button--active"), Button = btn });
        }
        // Several scroll views carry the same class; the tallest laid-out one is the one the rows
        // scroll in.
        ScrollView best = null;
        foreach (var sv in All(tile, null, "virtualised-list__scroll-view"))
        {
            if (!Laid(sv)) continue;
            var s = sv.TryCast<ScrollView>();
            if (s == null) continue;
            // On equal heights the first one found is kept.
            if (best != null && sv.layout.height <= best.layout.height) continue;
            best = s;
        }
        _fmScroll = best;
        // Without a usable scroll view the whole tile serves as the viewport.
        var view = best?.contentViewport?.worldBound ?? tile.worldBound;
        // The message rows FM has laid out, top to bottom, each dated by the separator of its row.
        // Off-screen rows keep a leftover layout.y, so visibility is judged by the row's own world
        // rect against the list viewport.
        var ev = new List<(float sy, Msg m, string day)>();
        foreach (var btn in All(tile, "NewsItemButton"))
        {
            if (!Laid(btn)) continue;
            var row = btn.hierarchy.parent;
            // Climbs at most four parents looking for the row that holds a date separator.
            for (var up = 0; up < 4 && row != null && Tree.ByName(row, "IsDateSeparator") == null; up++)
                row = row.hierarchy.parent;
            var day = "";
            var sep = row == null ? null : Tree.ByName(row, "IsDateSeparator");
            if (Laid(sep)) day = Txt(Tree.ByName(sep, "text"));
            var head = Tree.ByName(btn, "MessageHeadline");
            var last = row == null ? null : Tree.ByName(row, "SIStyleSetter_IsLastSelected");
            var m = new Msg
            {
                Sender  = Txt(Tree.ByName(btn, "PersonSenderName")),
                Tag     = Txt(Tree.ByClass(btn, "message-tag-text")),
                Subject = Txt(head),
                Time    = Txt(Tree.ByName(btn, "TimeSent")),
                // FM's own unread style class, directly on the headline's sitext – no role guessing
                Unread  = head != null && head.ClassListContains("portal-messages-item-message-text-unread"),
                Selected = last != null && last.ClassListContains("message-last-selected"),
                Button  = btn,
                TagColour = TagColourOf(Tree.ByClass(btn, "message-tag-text"))
            };
            // Rows with neither subject nor sender are skipped.
            if (m.Subject.Length == 0 && m.Sender.Length == 0) continue;
            ev.Add((btn.worldBound.center.y, m, day));
        }
        ev.Sort((a, b) => a.sy.CompareTo(b.sy));
        // cur follows the latest separator, including those of rows scrolled out above. Only the
        // first visible row may borrow it; later rows without their own separator get "". Rows
        // below the viewport are still taken.
        var cur = ""; var newest = true;
        foreach (var (sy, msg, day) in ev)
        {
            if (day.Length > 0) cur = day;
            // Only the top edge is tested: a row whose centre sits above the viewport is dropped.
            if (sy < view.yMin) continue;      // scrolled out of the list (or under the header)
            msg.Day = day.Length > 0 ? day : (newest ? cur : "");
            newest = false;
            d.Msgs.Add(msg);
        }
    }

    /// What the game shows of the next opponent, read where FM drew it – the ClubTeamReport tile.
    private static void ReadReport(Data d, VisualElement tile)
    {
        if (tile == null) return;
        d.ReportButton = TileButton(tile);
        var has = Tree.ByName(tile, "HasTeamReport");
        d.HasReport = Laid(has);
        if (!d.HasReport) { d.NoReport = Txt(Tree.ByName(tile, "NoReportSupportingText")); return; }
        // Rows in layout order: name, venue, "League position" label, position, date
        var rows = Tree.Texts(Tree.ByName(has, "name")).Select(Bind.Plain).Where(t => t.Length > 0).ToList();
        if (rows.Count > 0) d.Opp = rows[0];
        // The venue row is one to three characters in brackets, such as "(H)".
        d.OppVenue = rows.FirstOrDefault(t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^\(.{1,3}\)$")) ?? "";
        // The last row is taken as the date only when there are at least three rows.
        d.OppWhen  = rows.Count > 2 ? rows[rows.Count - 1] : "";
        var byName = All(has, null, "sitext");
        d.OppDescText = byName.FirstOrDefault(x => Bind.PathOf(x) == "Team.Description");
        d.OppDesc = Txt(d.OppDescText);
        d.Formation = Txt(byName.FirstOrDefault(x => Bind.PathOf(x) == "Team.MostUsedFormation"));
        d.OppCrest = Shown.Pic(Tree.ByName(has, "ClubIcon"));
        // The form strip: one bar per result, coloured by FM's win/draw/loss class, read left to right.
        var bars = new List<(float x, char r)>();
        foreach (var b in All(has, null, "data_display-graphs-bar_chart-bar"))
        {
            if (!Laid(b)) continue;
            // Bars with none of the three classes are dropped rather than shown as unknown.
            var r = b.ClassListContains("team-form-win") ? 'W' : b.ClassListContains("team-form-draw") ? 'D' : b.ClassListContains("team-form-loss") ? 'L' : '?';
            if (r != '?') bars.Add((b.worldBound.x, r));
        }
        // Ordered by on-screen x, whatever their order in the tree.
        d.OppForm = bars.OrderBy(x => x.x).Select(x => x.r).ToList();
    }

    // ---- the Data Hub ----------------------------------------------------------------------------
    /// The DataHub tile's laid-out texts: the first is its head line, the second its text.
    private static void ReadHub(Data d, VisualElement tile)
    {
        if (tile == null) return;
        d.HubButton = TileButton(tile);
        var texts = new List<string>();
        foreach (var t in All(tile, "text"))
        {
            if (!Laid(t)) continue;
            var tx = Txt(t);
            if (tx != null && tx.Length > 0) texts.Add(tx);
        }
        if (texts.Count > 0) d.HubHead = texts[0];
        if (texts.Count > 1) d.HubText = texts[1];
    }

    // ---- the two values that drive every decision ---------------------------------------------
    private static void ReadMoney(Data d, VisualElement grid)
    {
        var transfer = Tree.ByName(grid, "TransferBudget");
        var wage     = Tree.ByName(grid, "WageBudget");
        d.TransferFree  = Txt(Tree.ByName(transfer, "AvailableValueText"));
        d.TransferSpent = Txt(Tree.ByName(transfer, "SpendingValueText"));
        d.WageFree      = Txt(Tree.ByName(wage, "AvailableValueText"));
        d.WageSpent     = Txt(Tree.ByName(wage, "SpendingValueText"));
        d.TransferButton = TileButton(transfer);
        d.WageButton = TileButton(wage);
    }

    /// Marks decoded in an earlier pass, by head line. Marks no longer in use are buried, and the
    /// oldest 50 heads go once more than 200 are kept.
    private static void KeepMarks(string head, List<Pic> marks)
    {
        if (SeenMarks.TryGetValue(head, out var old))
        {
            // Marks missing from the new list are buried; those still present carry over.
            foreach (var p in old) if (!marks.Contains(p)) Graveyard.Bury(p);
        }
        else
        {
            // Only new heads enter SeenOrder, so eviction goes by first sighting, not last use.
            SeenOrder.Add(head);
            // At 201 heads the 50 oldest go with their marks buried, leaving 151.
            if (SeenOrder.Count > 200)
            {
                foreach (var k in SeenOrder.Take(50))
                    if (SeenMarks.Remove(k, out var gone)) foreach (var p in gone) Graveyard.Bury(p);
                SeenOrder.RemoveRange(0, 50);
            }
        }
        SeenMarks[head] = marks;
    }
}
