/*
 * Lays its own hand-drawn board over the game's team report block on a mail tile and keeps the
 * board in step with what the game shows. Each Draw pass reads the block into a Report. That
 * covers the fixture header, the news, the manager, the three top players, the shirts on the pitch
 * and the thumbs-up and thumbs-down lists. Report.Key turns the Report into a string, and the
 * board is rebuilt only once that key has held for 0.3 s. Values the block does not show are read
 * through probe texts, which Probe caches per parent element and binding path. Click and popup
 * pairs are collected in Targets and PopupTargets during Build, and Draw wires them after each
 * build. RemoveAll removes the layer and the probes, and restores the styles set here where they
 * still hold the values set here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Match day – the tactics already broken down the way a video team does it.
/// FM's own ticket opens it (<see cref="ClubOverview.MailTicket" />).
/// </summary>
internal static partial class TeamReportMail
{
    /// <summary>The paste is reused only while its inputs are exactly what it was built from.</summary>
    private static string _key = "";

    /// <summary>The cache is kept only while what feeds it is exactly what it was read from.</summary>
    private static string _readKey = "";

    /// <summary>
    /// The tile being drawn on. Draw compares its Pointer with the incoming tile, and a different
    /// tile starts everything from scratch.
    /// </summary>
    private static VisualElement _tile;
    /// <summary>
    /// The lowest ancestor of TacticsField that holds both FixtureCard and the strengths block, or
    /// the tile itself. It is hidden while the board stands over it.
    /// </summary>
    private static VisualElement _block;
    /// <summary>
    /// The board's root ("jm-tr"). It is inserted as the next sibling of _block and scaled from DW
    /// units to the block's width.
    /// </summary>
    private static VisualElement _layer;
    /// <summary>
    /// Time of the last build. It stays 0 until the first build, and that is what lets the "first
    /// drawn" log line be written only once.
    /// </summary>
    private static float _drawnAt;
    /// <summary>
    /// When the current tile was taken up. It is used for the delay in the first-drawn log and for
    /// the 3 s wait before the tree dump.
    /// </summary>
    private static float _since;
    /// <summary>
    /// The latest read whose key differed from the one before; Build draws from it.
    /// </summary>
    private static Report _read;
    /// <summary>
    /// Time of the last read. It is set to -10 on a new tile, so the 0.5 s check passes on the
    /// first pass.
    /// </summary>
    private static float _readAt;
    /// <summary>
    /// When the read key last changed. Build waits until 0.3 s have passed since then.
    /// </summary>
    private static float _readChanged;
    /// <summary>
    /// Never cleared, not even by RemoveAll, so the subtree dump is written at most once.
    /// </summary>
    private static bool _dumped;

    /// <summary>
    /// The inline style values an element had before they were overwritten, kept so GiveBack can
    /// put them back.
    /// </summary>
    private sealed class Lifted
    {
        public VisualElement E;
        public StyleEnum<Visibility> Vis;
        public StyleFloat Op;
        public StyleTranslate Tr;
        public bool Placed;
    }

    /// <summary>
    /// One player on the game's pitch: its shirt element, its name element, its centre as U,V
    /// fractions of the field, its plain shirt name, its rating text and the values probed for each
    /// path in Paths.
    /// </summary>
    private sealed class Spot
    {
        public VisualElement Root;
        public VisualElement NameEl;
        public float U;
        public float V;
        public string Shirt = "";
        public string Rating = "";
        public readonly Dictionary<string, string> Vals = new();

        /// <summary>
        /// A path that was never probed gives "", and Int and Dbl then turn that into 0, so card
        /// numbers need no null checks.
        /// </summary>
        public string Get(string p) => Vals.TryGetValue(p, out var v) ? v : "";
    }

    /// <summary>
    /// One entry of a thumbs-up or thumbs-down list: a plain title and a body in which the game's
    /// links are kept as &lt;u&gt; underlines.
    /// </summary>
    private sealed class Item
    {
        public string Title = "";
        public string Text = "";
    }

    /// <summary>
    /// Everything one read pass takes from the block. Build draws only from this, and Key condenses
    /// it for comparison.
    /// </summary>
    private sealed class Report
    {
        public readonly ClubOverview.TicketInfo Ticket = new();
        public VisualElement HomeEl;
        public VisualElement AwayEl;
        /// <summary>
        /// Text has links turned into &lt;u&gt;, Icon is the game's icon classes for the row, and
        /// Link is the game's linked text element, or null when the line carries no link.
        /// </summary>
        public readonly List<(string Text, List<string> Icon, VisualElement Link)> News = new();
        public string Manager = "";
        public int ManagerId;
        public VisualElement ManagerEl;
        public readonly List<(string Label, string Value)> Facts = new();
        /// <summary>
        /// One row per top-player box. Rated is true only for the third row (the rating), which
        /// picks a coloured chip instead of the plain Count chip.
        /// </summary>
        public readonly List<(string Role, string Name, string Value, int Id, bool Rated, VisualElement Link)> Players = new();
        public readonly List<Spot> Spots = new();
        /// <summary>
        /// Drop marks a dropdown, and Fm is the game's control that the matching slip presses.
        /// </summary>
        public readonly List<(string Name, bool Active, bool Drop, VisualElement Fm)> Views = new();
        public string Formation = "";
        public string Mentality = "";
        public string NoMatch = "";
        public readonly List<Item> Pros = new();
        public readonly List<Item> Cons = new();
        public string ProsWord = "";
        public string ConsWord = "";
        public VisualElement ProsMore;
        public VisualElement ConsMore;
        public string ProsMoreText = "";
        public string ConsMoreText = "";
        /// <summary>
        /// Index into Spots of the player to ring, or -1 for none.
        /// </summary>
        public int Watch = -1;
        public string WatchWhy = "";
        public string KeyPlayer = "";

        /// <summary>
        /// Builds the string Draw compares between reads. Only what is appended here can make the
        /// board redraw; a change that leaves this string the same is not drawn.
        /// </summary>
        public string Key()
        {
            var sb = new StringBuilder();
            var t = Ticket;
            // The ticket fields are separated by '|'. The picture counts only by whether it is
            // there, not by what it shows.
            sb.Append(t.Comp).Append('|').Append(t.Time).Append('|').Append(t.Date)
              .Append('|').Append(t.HomeId).Append(t.HomeName)
              .Append('|').Append(t.AwayId).Append(t.AwayName)
              .Append('|').Append(t.Ground).Append('|').Append(t.Chip)
              .Append('|').Append(t.Picture != null);
            // Only the values of the stub entries are appended, not their labels.
            foreach (var s in t.Stub) sb.Append('|').Append(s.Item2);
            foreach (var n in News) sb.Append("|n").Append(n.Text).Append(string.Join(",", n.Icon));
            sb.Append("|m").Append(Manager).Append(ManagerId);
            foreach (var f in Facts) sb.Append('|').Append(f.Value);
            foreach (var p in Players) sb.Append("|p").Append(p.Name).Append(p.Value).Append(p.Id);
            foreach (var s in Spots)
            {
                // Positions are cut to steps of 1/50 of the field, so jitter inside a step does
                // not redraw. For example, U = 0.503 and U = 0.519 both give 25.
                sb.Append("|s").Append(s.Shirt).Append('@').Append((int)(s.U * 50f)).Append(',').Append((int)(s.V * 50f));
                // Every probed value of the card joins the key, so a changed stat redraws the
                // card.
                foreach (string path in Paths) sb.Append(',').Append(s.Get(path));
            }
            foreach (var v in Views) sb.Append("|v").Append(v.Name).Append(v.Active);
            sb.Append("|f").Append(Formation).Append(Mentality).Append(NoMatch).Append("|w").Append(Watch);
            // The lists add each title and only the length of its body, so a body changed to text
            // of the same length leaves the key unchanged.
            foreach (var i in Pros) sb.Append("|+").Append(i.Title).Append(i.Text.Length);
            foreach (var i in Cons) sb.Append("|-").Append(i.Title).Append(i.Text.Length);
            // The two version counters join the key, so a change in either redraws the board even
            // when nothing read from the block has changed.
            sb.Append('|').Append(ProsMore is not null).Append(ConsMore is not null)
              .Append(PageMemory.SettledVersion).Append(FaceCache.Version);
            return sb.ToString();
        }
    }

    /// <summary>What a card is read from, for each player on the pitch.</summary>
    private static readonly string[] Paths =
    {
        "player.UniqueId", "player.Nation.UniqueId", "player.SquadNumberBlankIfInvalid", "player.BestPositionShortString",
        "player.SeasonStatsCombinedRow.Appearances", "player.SeasonStatsCombinedRow.Goals",
        "player.SeasonStatsCombinedRow.AverageRating", "player.SeasonStatsCombinedRow.CleanSheets",
        "player.TotalCareerClubAppearances", "player.TotalCareerClubGoals", "player.TotalCareerLeagueCleanSheets",
        "player.TotalCareerLeagueAssists", "player.TotalCareerLeaguePlayerOfTheMatchAwards",
        "player.PlayerCareerClubCount", "player.FirstName",
    };

    /// <summary>
    /// Draw passes it each spot's name, element, position and name text on every pass; RemoveAll
    /// ends it first.
    /// </summary>
    private static readonly MailCareers Careers = new("Team report");
    /// <summary>
    /// Keys of log lines already written. HashSet.Add returns false for a repeat, so each distinct
    /// message is logged once.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    /// <summary>
    /// Ties one of our labels to the game's linked text. That is the element itself when its text
    /// holds "&lt;link", else the first descendant whose text does. A click then opens that link,
    /// and the label joins the popup targets. When no linked text is found, the pair goes to
    /// Targets, and Draw then has the label press the game's element.
    /// </summary>
    private static void NameTarget(VisualElement fm, VisualElement mine, string who)
    {
        // A news line without a link arrives with a null fm and gets no click at all.
        if (fm is null || mine is null) return;
        var text = fm.TryCast<SIText>();
        bool linked = text is not null && (Tree.Text(text) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!linked) text = Tree.Find(fm, x => x.TryCast<SIText>() is not null
            && (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0, 0)?.TryCast<SIText>();
        if (text is null) { Targets.Add((fm, mine)); return; }
        Hover.OnClick(mine, () => FmNav.OpenLink($"team report {who}", text));
        PopupTargets.Add((mine, text, 0));
    }

    /// <summary>
    /// Keyed by element pointer. GiveBack restores each entry and then empties the map.
    /// </summary>
    private static readonly Dictionary<nint, Lifted> Lifts = new();

    /// <summary>
    /// Elements whose overflow was set to Visible, each with the value it had before.
    /// </summary>
    private static readonly List<(VisualElement E, StyleEnum<Overflow> Was)> Opened = new();

    /// <summary>
    /// Pairs of (game control, our element). Build refills it and Draw then gives each of our
    /// elements a click that runs Press on the game's control.
    /// </summary>
    private static readonly List<(VisualElement b, VisualElement tile)> Targets = new();

    /// <summary>
    /// Our own copies of the entries added to MailPopups.Targets, so DropPopupTargets can take out
    /// exactly those and leave the rest.
    /// </summary>
    private static readonly List<(VisualElement b, SIText text, int show)> PopupTargets = new();

    /// <summary>
    /// Probe texts keyed by "parent pointer|path", each with the owner tag it was made for.
    /// </summary>
    private static readonly Dictionary<string, (VisualElement E, string Owner)> Probes = new();

    /// <summary>
    /// Removes from the shared popup list only the entries added here, then forgets them.
    /// </summary>
    private static void DropPopupTargets()
    {
        foreach (var t in PopupTargets) MailPopups.Targets.Remove(t);
        PopupTargets.Clear();
    }

    /// <summary>
    /// A tile counts as the team report only when it is laid out at least 600 wide and holds all
    /// three named parts. A NaN width, meaning not yet laid out, fails the check.
    /// </summary>
    public static bool Is(VisualElement tile)
    {
        if (tile is null) return false;
        float w1 = tile.layout.width;
        if (float.IsNaN(w1) || w1 < 600f) return false;
        return Tree.ByName(tile, "TacticsField") is not null
            && Tree.ByName(tile, "FixtureCard") is not null
            && Tree.ByName(tile, "TeamReport_StrengthAndWeaknessesBlock") is not null;
    }

    /// <summary>
    /// Paths whose probe gave a link. Probe returns "" for them from then on and never binds them
    /// again.
    /// </summary>
    private static readonly HashSet<string> Banned = new();

    /// <summary>
    /// The block hidden by Draw, together with its visibility before that.
    /// </summary>
    private static (VisualElement E, StyleEnum<Visibility> Vis) _hidden;

    private static void GiveBackHidden()
    {
        if (_hidden.E is not null)
        {
            try
            {
                // The old visibility goes back only while the inline value is still the Hidden set
                // here, so a value set by anything else in the meantime is left as it is.
                if (_hidden.E.style.visibility.keyword == StyleKeyword.Undefined && _hidden.E.style.visibility.value == Visibility.Hidden)
                    _hidden.E.style.visibility = _hidden.Vis;
            }
            catch (Exception) { }
        }
        // Cleared even when the restore threw, so a later call does not touch the same element
        // again.
        _hidden = (null, default);
    }

    /// <summary>
    /// Undoes everything Draw and Build did to the game's tree. Each restore is wrapped on its own,
    /// so one element that fails does not stop the others.
    /// </summary>
    private static void GiveBack()
    {
        foreach (var l in Lifts.Values)
        {
            try
            {
                var e = l.E;
                // Each field is restored only while its inline value is the kind written here:
                // visibility still Visible, opacity still about 0, translate still set.
                if (e.style.visibility.keyword == StyleKeyword.Undefined && e.style.visibility.value == Visibility.Visible)
                    e.style.visibility = l.Vis;
                if (e.style.opacity.keyword == StyleKeyword.Undefined && e.style.opacity.value < 0.001f)
                    e.style.opacity = l.Op;
                if (e.style.translate.keyword == StyleKeyword.Undefined)
                    e.style.translate = l.Tr;
            }
            catch (Exception) { }
        }
        Lifts.Clear();

        foreach (var (e, was) in Opened)
            try { if (e.style.overflow.keyword == StyleKeyword.Undefined && e.style.overflow.value == Overflow.Visible) e.style.overflow = was; } catch (Exception) { }
        Opened.Clear();
        GiveBackHidden();

        // A probe is removed only while it still sits in a panel; the map is emptied either way.
        foreach (var (k, o) in Probes.Values)
            try { if (k.panel is not null) k.RemoveFromHierarchy(); } catch (Exception) { }
        Probes.Clear();
        Targets.Clear();
        DropPopupTargets();
    }

    /// <summary>Takes our page down and gives back whatever we changed on the game's.</summary>
    public static void RemoveAll()
    {
        // Careers is ended before the tree is given back.
        Careers.EndAll();
        GiveBack();
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        _layer = null;
        _tile = null;
        _block = null;
        // Clearing _key makes the next Draw build the board even when the read key comes out the
        // same as before.
        _key = "";
        _read = null;
    }

    /// <summary>
    /// The pass from the message hub on the team report tile: FM's block is hidden under our board,
    /// read again twice a second, and drawn again once what it shows has held still for 0.3 s.
    /// </summary>
    public static void Draw(VisualElement tile)
    {
        float now = Time.unscaledTime;
        // A different tile, or a layer that has fallen out of its panel, starts from scratch.
        // RemoveAll clears the layer, and a new one is inserted below.
        if (_tile is null || _tile.Pointer != tile.Pointer || _layer is null || _layer.panel is null)
        {
            RemoveAll();
            _tile = tile;
            _since = now;
            _readAt = -10f;
            _readKey = "";
            // The block is the lowest element that holds the pitch, the fixture and the notes.
            var field = Tree.ByName(tile, "TacticsField");
            _block = field;
            // Climbs from TacticsField until an ancestor holds both FixtureCard and the strengths
            // block, stopping at the tile. With no TacticsField the loop never runs, and the block
            // becomes the tile.
            while (_block is not null && _block.Pointer != tile.Pointer
                   && !(Tree.ByName(_block, "FixtureCard") is not null && Tree.ByName(_block, "TeamReport_StrengthAndWeaknessesBlock") is not null))
                _block = _block.hierarchy.parent;
            _block ??= tile;
            _layer = new VisualElement { name = "jm-tr", pickingMode = PickingMode.Ignore };
            _layer.style.position = Position.Absolute;
            _layer.style.left = 0f;
            _layer.style.top = 0f;
            _layer.style.width = DW;
            // Top-left origin, so the scale set below grows the board right and down from the
            // block's corner.
            _layer.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(0f, 0f));
            // FM's block is hidden whole; our board lies over it, right after it, so it stays shown and
            // takes the clicks.
            var up = _block.hierarchy.parent;
            // Inserted right after the block, so among its siblings the board is drawn on top of
            // it.
            up.hierarchy.Insert(up.hierarchy.IndexOf(_block) + 1, _layer);
            // The block's visibility is saved before it is hidden, so GiveBackHidden can restore
            // it.
            _hidden = (_block, _block.style.visibility);
            _block.style.visibility = Visibility.Hidden;
            // The parent's overflow is opened, so a board taller than the block (it is at least
            // 600 high) is not clipped.
            Opened.Add((up, up.style.overflow));
            up.style.overflow = Overflow.Visible;
        }
        float bw = _block.layout.width, bh = _block.layout.height;
        // Before layout, or when the block is narrower than 100, the whole pass is skipped,
        // reading included.
        if (float.IsNaN(bw) || bw < 100f) return;
        // Styles are written only when they differ, so an unchanged layout is not written again on
        // every pass.
        if (_layer.style.left.value.value != _block.layout.x) _layer.style.left = _block.layout.x;
        if (_layer.style.top.value.value != _block.layout.y) _layer.style.top = _block.layout.y;
        // The board is drawn DW wide and scaled to the block; it is at least 600 high.
        float s = bw / DW;
        float dh = Mathf.Round(Math.Max(600f, bh / s));
        if (Math.Abs(_layer.style.scale.value.value.x - s) > 0.001f)
            _layer.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
        if (Math.Abs(_layer.style.height.value.value - dh) > 0.5f) _layer.style.height = dh;
        // The block is read at most every 0.5 s.
        if (now - _readAt >= 0.5f)
        {
            _readAt = now;
            var r = Read(_block, tile);
            string k = r.Key();
            // Only a changed key replaces _read and restarts the 0.3 s settle time; an equal read
            // is thrown away.
            if (k != _readKey)
            {
                _readKey = k;
                _readChanged = now;
                _read = r;
            }
        }
        // The board height joins the key, so a resize redraws the board even when the content is
        // the same.
        string key = _readKey + "|" + (int)dh;
        // The build waits until the read has held for 0.3 s, so a block still filling in is not
        // drawn half done.
        if (_read is not null && key != _key && now - _readChanged >= 0.3f)
        {
            _key = key;
            Build(_read, dh);
            // Our ticket's clubs, the view slips and "show all" press FM's own.
            foreach (var (fm, mine) in Targets)
                if (fm is not null && mine is not null) Hover.OnClick(mine, () => Press(fm));
            // Logged only before the first build, while _drawnAt is still 0.
            if (_drawnAt <= 0f)
                Plugin.Logger.LogInfo($"Team report: first drawn {now - _since:0.0} s after the mail was found (board {DW:0}×{dh:0} at {s:0.00}).");
            _drawnAt = now;
        }
        // No shirts found 3 s after taking up the tile triggers a single dump of the block's
        // subtree.
        if (!_dumped && _read is not null && _read.Spots.Count == 0 && now - _since > 3f)
        {
            _dumped = true;
            TreeDump.WriteSubtree(_block, "team-report");
        }
        // The names on our board take FM's popup like the mail's own names.
        foreach (var t in PopupTargets)
            if (!MailPopups.Targets.Contains(t)) MailPopups.Targets.Add(t);
        // Careers is ticked on every pass, not only on builds, with each spot's display name,
        // element, best position and name text.
        if (_read is not null)
            Careers.Tick(_read.Spots.Select(sp => (Who(sp), sp.Root, sp.Get("player.BestPositionShortString"), sp.NameEl?.TryCast<SIText>())));
    }

    /// <summary>FM's own control behind one of ours: its button pressed, else its link run.</summary>
    private static void Press(VisualElement fm)
    {
        var button = fm.TryCast<SIButton>() ?? Tree.Find(fm, x => x.TryCast<SIButton>() is not null)?.TryCast<SIButton>();
        if (button is not null)
        {
            Plugin.Logger.LogInfo($"Team report: click – FM's button #{button.name} pressed.");
            button.SimulateButtonClick(false);
            return;
        }
        var text = Tree.Find(fm, x => (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0)?.TryCast<SIText>();
        if (text is not null) FmNav.OpenLink("team report " + (Bind.Plain(text.text) ?? ""), text);
    }

    // ─── layout ────────────────────────────────────────────────────────────

    private static readonly Color Ink = new(0.129f, 0.114f, 0.094f);
    private static readonly Color Ink2 = new(0.294f, 0.275f, 0.243f);
    private static readonly Color Ink3 = new(0.369f, 0.337f, 0.290f);
    private static readonly Color Rule = new(0.129f, 0.114f, 0.094f, 0.18f);
    /// <summary>
    /// Ok colours the thumbs-up flag, its dots and the mentality line; Bad colours the thumbs-down
    /// side and the watch tag.
    /// </summary>
    private static readonly Color Ok = new(0.180f, 0.478f, 0.271f);
    private static readonly Color Bad = new(0.659f, 0.196f, 0.122f);
    private static readonly Color ChalkInk = new(0.945f, 0.929f, 0.894f, 0.55f);
    /// <summary>
    /// The background of a top-player chip that is not a rating.
    /// </summary>
    private static readonly Color Count = new(0.294f, 0.275f, 0.243f);

    /// <summary>
    /// The board's width in its own units. Draw scales it by the block width divided by DW, so
    /// every position in Build is in these units.
    /// </summary>
    private const float DW = 1212f;
    /// <summary>
    /// A card's unscaled size. Cards are drawn at a scale from CardArrange, or at 0.3 when no
    /// layout is found.
    /// </summary>
    private const float CardW = 210f, CardH = 286f;
    /// <summary>
    /// Three columns with 18-unit margins: left 18–396, pitch 414–824 and right 842–1194, leaving
    /// 18 to the 1212 edge.
    /// </summary>
    private const float LX = 18f, LW = 378f;     // left column (x, width)
    private const float PX = 414f, PW = 410f;    // pitch
    private const float NX = 842f, NW = 352f;    // right column

    // ─── reading ───────────────────────────────────────────────────────────

    /// <summary>The name on the shirt, with the first name in front where the shirt lacks it.</summary>
    private static string Who(Spot sp)
    {
        string shirt = Bind.Plain(sp.Shirt ?? "").Trim();
        string first = Bind.Plain(sp.Get("player.FirstName")).Trim();
        if (first.Length == 0 || shirt.Length == 0
            || shirt.Equals(first, StringComparison.OrdinalIgnoreCase)
            || shirt.StartsWith(first + " ", StringComparison.OrdinalIgnoreCase))
            return shirt;
        return first + " " + shirt;
    }

    /// <summary>
    /// The header parts are read before the pitch and the lists, and Watch runs last because it
    /// needs KeyPlayer, Spots, News and both lists.
    /// </summary>
    private static Report Read(VisualElement block, VisualElement tile)
    {
        var r = new Report();
        var fix = Tree.ByName(block, "FixtureCard");
        if (fix is not null)
        {
            ReadFixture(r, fix);
            ReadNews(r, fix);
            ReadManager(r, fix);
            ReadPlayers(r, fix);
            // The key player's id is probed, not read from the block; Watch compares it with each
            // spot's probed id.
            r.KeyPlayer = Probe(fix, "team.KeyPlayer.UniqueId");
        }
        var field = Tree.ByName(block, "TacticsField");
        if (field is not null) ReadPitch(r, field);
        var sw = Tree.ByName(block, "TeamReport_StrengthAndWeaknessesBlock");
        if (sw is not null)
        {
            // The two lists are told apart by the thumbs icon class on their section label.
            ReadList(sw, "ui-concepts-thumbs-up_medium", r.Pros, out r.ProsWord, out r.ProsMore, out r.ProsMoreText);
            ReadList(sw, "ui-concepts-thumbs-down_medium", r.Cons, out r.ConsWord, out r.ConsMore, out r.ConsMoreText);
        }
        Watch(r, tile);
        return r;
    }

    private static void ReadFixture(Report r, VisualElement fix)
    {
        var t = r.Ticket;
        // Falls back to the whole card when the header is not named.
        var head = Tree.ByName(fix, "TeamReport_FixtureHeader") ?? fix;

        // The kickoff time's parent row also holds the date and the city.
        var time = FindPath(head, "fixture.KickoffTime");
        t.Time = time is null ? "" : Bind.Value(time);
        var row = time?.hierarchy.parent;                     // where the date and the city sit

        if (row is not null)
        {
            var texts = new List<string>();
            for (int i = 0; i < row.hierarchy.childCount; i++)
            {
                var c = row.hierarchy[i];
                // Elements whose names start with "jm" are added here, so they are never read
                // back.
                if ((c.name ?? "").StartsWith("jm", StringComparison.Ordinal)) continue;
                string s = Bind.Plain(Tree.Text(c));
                // A child with its own text is a candidate for the date. A child without text is
                // taken as the competition box, and only the first such lettered text becomes the
                // competition.
                if (s is not null) { texts.Add(s); continue; }
                // The competition box is an icon and its name.
                var word = Tree.Texts(c).Select(Bind.Plain).FirstOrDefault(x => x.Any(char.IsLetter));
                if (word is not null && t.Comp.Length == 0) t.Comp = word;
            }
            // The date is the last text in the row that has a digit and is not the kickoff time.
            t.Date = texts.LastOrDefault(x => x.Any(char.IsDigit) && x != t.Time) ?? "";
        }

        // The two lines the table boxes carry, with the clubs named.
        var rows = new List<(VisualElement el, string v)>();
        // Every element under the header bound to the league position is collected in tree order.
        // The first is taken as home and the second as away, and each row is the parent of the
        // bound element.
        foreach (var e in head.Query().Build().ToList())
        {
            string pth = Bind.PathOf(e);
            if (pth is not null && pth.Equals("team.LeaguePositionString", StringComparison.OrdinalIgnoreCase))
                rows.Add((e.hierarchy.parent, Bind.Value(e)));
        }
        if (rows.Count >= 2)
        {
            t.HomeName = ClubName(rows[0].el, out r.HomeEl);
            t.AwayName = ClubName(rows[1].el, out r.AwayEl);
        }

        t.HomeId = Int(Probe(head, "fixture.HomeTeam.ClubForObjectLookupData.UniqueId"));
        t.AwayId = Int(Probe(head, "fixture.AwayTeam.ClubForObjectLookupData.UniqueId"));
        // Our manager's club id. HOME or AWAY is chosen only when it is above 0 and equals one
        // side; otherwise the chip is empty.
        int us = Int(Probe(head, "game.GameCurrentManager.Club.UniqueId"));
        bool de = Plugin.German;
        t.Chip = us > 0 && us == t.HomeId ? (de ? "HEIM" : "HOME")
               : us > 0 && us == t.AwayId ? (de ? "AUSWÄRTS" : "AWAY") : "";

        // Where the match is played, as the game knows it, with the stadium's picture
        // on it where the catalogue has one.
        var ground = Probe(head, "fixture.Stadium.NameForComp");
        t.Ground = ground;
        // The stadium is looked up only with a ground name and a known home club; otherwise it is
        // 0.
        int stadium = ground.Length > 0 && t.HomeId > 0
            ? Int(StadiumTable.Named(ground, t.HomeId.ToString(CultureInfo.InvariantCulture)))
            : 0;
        t.Picture = ClubOverview.StadiumPicture(stadium, t.HomeId);

        if (ClubColours.GradientUnder(head) is { } bar)
        { t.C1 = bar.Item1; t.C2 = bar.Item2; }
        t.Notch = new Color(0.70f, 0.56f, 0.375f);

        // Added only when at least one position is known. For example, "3rd" and "" give "3rd :
        // –".
        if (rows.Count >= 2 && (rows[0].v.Length > 0 || rows[1].v.Length > 0))
            t.Stub.Add((de ? "TABELLE" : "TABLE", $"{(rows[0].v.Length > 0 ? rows[0].v : "–")} : {(rows[1].v.Length > 0 ? rows[1].v : "–")}", 17f));
    }

    private static void ReadNews(Report r, VisualElement fix)
    {
        // The news list is the first BindingSetter outside the header that holds a
        // StreamedObjectList.
        var doc = Tree.FindOutside(fix, x => Tree.TypeName(x) == "BindingSetter" && Tree.Find(x, y => Tree.TypeName(y) == "StreamedObjectList") is not null, "TeamReport_FixtureHeader");
        if (doc is null) return;
        var lst = Tree.Find(doc, y => Tree.TypeName(y) == "StreamedObjectList");

        foreach (var item in Items(lst))
        {
            // Each item gives its first shown text element that has a letter; an item without one
            // is skipped.
            var text = Tree.Find(item, x => x.TryCast<TextElement>() is not null
                    && (Bind.Plain(Tree.Text(x)) ?? "").Any(char.IsLetter) && Shown(x, item));
            if (text is null) continue;
            string line = Tree.Text(text) ?? "";
            // The game's element is kept only when the line carries a link, so a line without one
            // gets no click.
            r.News.Add((Rich(line), IconOf(item),
                line.IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0 ? text : null));
        }
    }

    /// <summary>
    /// The manager in the fixture card (outside its header): his linked name, his id from the same
    /// binding, and the label–value lines beside him.
    /// </summary>
    private static void ReadManager(Report r, VisualElement fix)
    {
        // The first shown SIText outside the header whose binding path contains "Manager" and
        // whose text has a letter.
        var name = Tree.FindOutside(fix, x => x.TryCast<SIText>() is not null
            && (Bind.PathOf(x) ?? "").IndexOf("Manager", StringComparison.OrdinalIgnoreCase) >= 0
            && (Bind.Plain(Tree.Text(x)) ?? "").Any(char.IsLetter) && Shown(x, fix), "TeamReport_FixtureHeader");
        if (name is null) return;
        r.Manager = Bind.Plain(Tree.Text(name)) ?? "";
        r.ManagerEl = name;
        // "team.Manager.Name" gives the id at "team.Manager.UniqueId".
        string path = Bind.PathOf(name);
        int dot = path.LastIndexOf('.');
        // A path with no dot, or a dot at index 0, leaves ManagerId at 0. The probe sits beside
        // the name, under its parent.
        if (dot > 0) r.ManagerId = Int(Probe(name.hierarchy.parent, path.Substring(0, dot) + ".UniqueId"));
        // The facts sit in the rows of the name's grandparent; the row that holds the name itself
        // is skipped.
        var box = name.hierarchy.parent?.hierarchy.parent;
        if (box is null) return;
        foreach (var row in Kids(box))
        {
            if (Inside(name, row)) continue;
            var texts = Tree.Texts(row).Select(Bind.Plain).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            // At most three facts, each a label and its value.
            if (texts.Count == 2 && r.Facts.Count < 3) r.Facts.Add((texts[0], texts[1]));
        }
    }

    /// <summary>
    /// The club's name beside its table line: the linked text in the row, or a bound name, looked for
    /// up to two levels above the row.
    /// </summary>
    private static string ClubName(VisualElement row, out VisualElement el)
    {
        el = null;
        // Tries the row, its parent and its grandparent in turn, and stops at the first level with
        // a hit. At each level a shown linked text wins over a shown element bound to a path
        // ending in "Name".
        for (int up = 0; row is not null && el is null && up < 3; up++, row = row.hierarchy.parent)
        {
            var box = row;
            el = Tree.Find(box, x => (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0 && Shown(x, box))
                 ?? Tree.Find(box, x => (Bind.PathOf(x) ?? "").EndsWith("Name", StringComparison.OrdinalIgnoreCase) && Shown(x, box));
        }
        return el is null ? "" : Bind.Plain(Tree.Text(el)) ?? "";
    }

    /// <summary>The items FM's list shows now (its list items, else its shown children).</summary>
    private static IEnumerable<VisualElement> Items(VisualElement list)
    {
        var items = new List<VisualElement>();
        if (list is null) return items;
        // The shown virtualised-list items are preferred. When there are none, the shown children
        // of the list's content container are used, with our own jm elements left out.
        foreach (var e in list.Query(null, "virtualised-list__item").Build().ToList())
            if (Shown(e, list)) items.Add(e);
        return items.Count > 0 ? items : Kids(list.contentContainer ?? list);
    }

    /// <summary>
    /// The players on FM's pitch: each shirt (else each linked name) with its place on the pitch 0..1,
    /// its name, rating and FM's values probed in it; and the view switches, the formation and
    /// mentality, or FM's note when there is no match.
    /// </summary>
    private static void ReadPitch(Report r, VisualElement field)
    {
        Rect fb = field.worldBound;
        // A field that is not laid out, or is under 10 wide, is not read, which leaves Spots,
        // Views and the formation empty.
        if (float.IsNaN(fb.width) || fb.width < 10f) return;
        // Shirts are the shown FMTacticsShirt elements. Only when there are none are they built
        // from linked texts.
        var roots = Under(field).Where(x => Tree.TypeName(x) == "FMTacticsShirt" && Shown(x, field)).ToList();
        if (roots.Count == 0)
            foreach (var x in field.Query().Build().ToList())
            {
                if (x.TryCast<SIText>() is null || (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) < 0 || !Shown(x, field)) continue;
                // Up to the element that holds only this one name.
                var top = x;
                // Climbs from the link while the parent still holds exactly one linked text. For
                // example, name, parent box, grandparent with two names: it stops at the parent
                // box.
                while (top.hierarchy.parent is { } p && p.Pointer != field.Pointer
                       && Under(p).Count(y => (Tree.Text(y) ?? "").Contains("<link")) == 1)
                    top = p;
                roots.Add(top);
            }
        foreach (var root in roots)
        {
            Rect b = root.worldBound;
            // A shirt with no width has no place to map to and is skipped.
            if (float.IsNaN(b.width) || b.width < 1f) continue;
            // A linked text names the spot, else any SIText with a letter in it.
            var name = Tree.Find(root, x => (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0)
                       ?? Tree.Find(root, x => x.TryCast<SIText>() is not null && (Bind.Plain(Tree.Text(x)) ?? "").Any(char.IsLetter));
            var sp = new Spot
            {
                Root = root, NameEl = name,
                U = Mathf.Clamp01((b.center.x - fb.x) / fb.width), V = Mathf.Clamp01((b.center.y - fb.y) / fb.height),
                Shirt = Bind.Plain(Tree.Text(name)) ?? "",
                Rating = Tree.Texts(root).Select(Bind.Plain).FirstOrDefault(x => Regex.IsMatch(x ?? "", @"^\d+[.,]\d+$")) ?? "",
            };
            // Probes made under a shirt carry the owner "pitch", so a probe held under another
            // owner for the same key is replaced.
            foreach (string path in Paths) sp.Vals[path] = Probe(root, path, "pitch");
            r.Spots.Add(sp);
        }
        // View switches are the shown SIButtons and dropdowns on the field that have a label. One
        // counts as active when a class contains "selected" or "active", or ends in "--on".
        foreach (var e in field.Query().Build().ToList())
        {
            string type = Tree.TypeName(e);
            bool drop = type.Contains("Dropdown");
            if ((type != "SIButton" && !drop) || !Shown(e, field)) continue;
            string label = Tree.Texts(e).Select(Bind.Plain).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
            if (label.Length == 0) continue;
            bool active = Tree.Classes(e).Any(c => c.Contains("selected") || c.Contains("active") || c.EndsWith("--on", StringComparison.Ordinal));
            r.Views.Add((label, active, drop, e));
        }
        // Texts outside the shirts, in tree order; the formation, the mentality and the no-match
        // note come from these.
        var texts = Under(field).Where(x => x.TryCast<TextElement>() is not null && Shown(x, field) && !Inside(x, roots)).ToList();
        for (int i = 0; i < texts.Count; i++)
        {
            string t = Bind.Plain(Tree.Text(texts[i])) ?? "";
            // The first text starting like "4-4-2" or "4-2-3-1" (a digit followed by 2 to 4
            // dash-digit groups) becomes the formation. Later matches are ignored.
            if (r.Formation.Length == 0 && Regex.IsMatch(t.Trim(), @"^\d(-\d){2,4}"))
            {
                r.Formation = t.Trim();
                // The mentality is the next text with a word in it.
                r.Mentality = texts.Skip(i + 1).Select(x => Bind.Plain(Tree.Text(x)) ?? "").FirstOrDefault(x => x.Any(char.IsLetter) && x.Length < 40) ?? "";
            }
        }
        // With no shirts on the pitch, the first text with at least 12 letters is taken as the
        // game's note.
        if (r.Spots.Count == 0)
            r.NoMatch = texts.Select(x => Bind.Plain(Tree.Text(x)) ?? "").FirstOrDefault(x => x.Count(char.IsLetter) >= 12) ?? "";
    }

    private static bool Inside(VisualElement e, List<VisualElement> boxes) => boxes.Any(b => Inside(e, b));

    /// <summary>The element and everything under it, as a list of our own.</summary>
    private static List<VisualElement> Under(VisualElement e)
    {
        var all = new List<VisualElement>();
        foreach (var x in e.Query().Build().ToList()) all.Add(x);
        return all;
    }

    /// <summary>
    /// The player to watch: the team's key player where he is on the pitch, else the first whose
    /// surname the news or the notes name.
    /// </summary>
    private static void Watch(Report r, VisualElement tile)
    {
        // The key player is used when one of the spots has his probed id; FindIndex gives -1
        // otherwise.
        r.Watch = r.KeyPlayer.Length > 0 ? r.Spots.FindIndex(sp => sp.Get("player.UniqueId") == r.KeyPlayer) : -1;
        if (r.Watch >= 0) { r.WatchWhy = "key player"; return; }
        var said = Words(string.Join(" ", r.News.Select(n => Bind.Plain(n.Text))
            .Concat(r.Pros.Concat(r.Cons).Select(i => i.Title + " " + Bind.Plain(i.Text)))));
        // A spot counts as named when every word of its surname is in the report's text. For
        // example, "de Lange" needs both "de" and "lange". An empty surname never matches.
        r.Watch = r.Spots.FindIndex(sp => Words(Last(Who(sp))) is { Count: > 0 } w && w.All(said.Contains));
        r.WatchWhy = r.Watch >= 0 ? "named in the report" : "";
    }

    private static void ReadPlayers(Report r, VisualElement fix)
    {
        // The three top player boxes: box is two levels above the scorer's stat, its
        // second child holds the names, its third the rating. Our own (jm*) elements
        // never count.
        var names = FindPath(fix, "team.TopGoalscorerPlayer.StatValue");
        // With no scorer stat, or a box with fewer than three children, the Players list stays
        // empty.
        var box = names?.hierarchy.parent?.hierarchy.parent;
        if (box is null || box.hierarchy.childCount < 3) return;

        var mirror = box.hierarchy[1];
        var cells = new List<VisualElement>();
        for (int i = 0; i < mirror.hierarchy.childCount; i++)
        {
            var c = mirror.hierarchy[i];
            // Name cells are the children of the second child that are not ours and have children
            // of their own.
            if (!(c.name ?? "").StartsWith("jm", StringComparison.Ordinal) && c.hierarchy.childCount > 0) cells.Add(c);
        }
        var assists = FindPath(fix, "team.MostAssistsPlayer.StatValue");
        // The rating is the last decimal-looking text in the box's third child.
        string rating = Tree.Texts(box.hierarchy[2]).Select(Bind.Plain)
            .LastOrDefault(x => Regex.IsMatch(x ?? "", @"^\d+[.,]\d+$")) ?? "";

        bool de = Plugin.German;
        string[] roles = { de ? "Bester Torschütze" : "Top scorer",
                           de ? "Meiste Vorlagen" : "Most assists",
                           de ? "Beste Ø-Note" : "Best av. rating" };
        // Roles, values and cells are paired by index, so a missing cell drops its row and every
        // row after it.
        string[] values = { Bind.Value(names), assists is null ? "" : Bind.Value(assists), rating };

        for (int i = 0; i < 3 && i < cells.Count; i++)
        {
            // the underlined name inside
            var link = Tree.Find(cells[i], x => (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0 && Shown(x, cells[i]));
            string nm = Bind.Plain(Tree.Text(link)) ?? "";
            var bound = Tree.Find(cells[i], x => Tree.TypeName(x) == "BindingRemapper");
            // The id is probed only where a cell has a BindingRemapper and a name; otherwise it is
            // 0 and no face is looked up.
            int id = bound is not null && nm.Length > 0 ? Int(Probe(bound, "binding.UniqueId")) : 0;
            // A row without a name keeps its role but loses its value, which draws "no data".
            r.Players.Add((roles[i], nm, nm.Length > 0 ? values[i] : "", id, i == 2, link));
        }
    }

    private static void ReadList(VisualElement sw, string icon, List<Item> into,
        out string word, out VisualElement more, out string moreText)
    {
        word = moreText = "";
        more = null;
        var iconEl = Tree.ByClass(sw, icon);
        if (iconEl is null) return;

        VisualElement section = null, lst = null;
        // Climbs from the icon's parent until an ancestor holds a StreamedObjectList. Without one,
        // the section stays null and the list is empty.
        for (var p = iconEl.hierarchy.parent; p is not null && section is null; p = p.hierarchy.parent)
        {
            lst = Tree.Find(p, x => Tree.TypeName(x) == "StreamedObjectList");
            if (lst is not null) section = p;
            if (p.Pointer == sw.Pointer) break;     // never out of this page's own block
        }
        if (section is null) return;

        // The label wearing the section's own icon gives its word.
        word = Tree.Texts(iconEl.hierarchy.parent).Select(Bind.Plain).FirstOrDefault(x => x.Length > 0) ?? "";
        // The one that opens the full list – told apart from the items' own links by
        // where it sits, not by its class, which differs between the two sections.
        var more_ = Tree.Find(section, x => (Tree.TypeName(x) == "SIButton" || x.ClassListContains("button-tertiary"))
            && !Inside(x, lst) && Shown(x, section));
        if (more_ is not null)
        {
            more = more_;
            moreText = Tree.Texts(more_).Select(Bind.Plain).FirstOrDefault(x => x.Length > 0) ?? "";
        }

        // In each item, the first shown non-blank text is the title and the rest, joined with
        // spaces, is the body. An item with no text is skipped.
        foreach (var item in Items(lst))
        {
            var texts = new List<string>();
            foreach (var e in item.Query().Build().ToList())
                if (e.TryCast<TextElement>() is not null && Shown(e, item))
                {
                    string s = Tree.Text(e);
                    if (!string.IsNullOrWhiteSpace(Bind.Plain(s))) texts.Add(s);
                }
            if (texts.Count == 0) continue;
            into.Add(new Item { Title = Bind.Plain(texts[0]), Text = string.Join(" ", texts.Skip(1).Select(Rich)) });
        }
    }

    // ─── drawing ───────────────────────────────────────────────────────────

    private static void Build(Report r, float dh)
    {
        // Every build starts from an empty layer and empty target lists, so nothing is left over
        // from the previous draw.
        _layer.Clear();
        Targets.Clear();
        DropPopupTargets();
        bool de = Plugin.German;

        VisualElement ticket = null;
        if (r.Ticket.HomeName.Length > 0 || r.Ticket.AwayName.Length > 0)
        {
            // The manager's surname goes on the ticket stub. This only happens when a ticket is
            // drawn, and once per report, which is drawn again when only the board's size changes.
            if (r.Manager.Length > 0 && !r.Ticket.Stub.Exists(s => s.Item1 == (de ? "TRAINER" : "MANAGER")))
                r.Ticket.Stub.Add((de ? "TRAINER" : "MANAGER", Last(r.Manager), 14f));
            // The ticket is drawn only when a club name was read.
            ticket = ClubOverview.MailTicket(_layer, r.Ticket, LX, 20f, 0.8f);
            Tape(_layer, -12f, 12f, -38f);
            Tape(_layer, 366f, 112f, -38f);

            // The two underlined club names on the ticket lead to the game's own.
            var clubs = new List<VisualElement>();
            // The club names are the ticket's texts in the jm-co__t class that start with "<u>";
            // the first is paired with home and the second with away.
            foreach (var e in ticket.Query(null, "jm-co__t").Build().ToList())
                if ((e.TryCast<TextElement>()?.text ?? "").StartsWith("<u>", StringComparison.Ordinal))
                    clubs.Add(e);
            if (clubs.Count >= 2)
            {
                if (r.HomeEl is not null) Targets.Add((r.HomeEl, clubs[0]));
                if (r.AwayEl is not null) Targets.Add((r.AwayEl, clubs[1]));
            }
        }

        // The left column starts below the ticket, or at the top when there is none.
        float y = ticket is not null ? 144f : 20f;
        int newsRows = Math.Max(1, Math.Min(5, r.News.Count));
        float newsH = 48f + newsRows * 26f;
        float managerH = r.Manager.Length > 0 ? 48f + Math.Max(76f, 26f + r.Facts.Count * 20f) : 70f;
        float playersH = 44f + Math.Max(1, r.Players.Count) * 36f;
        float room = dh - 12f - y;
        // Worked example: 3 news, 2 facts, 3 players and dh 600 give newsH 126, managerH 124 and
        // playersH 152, room 444, gap (444 − 402) / 3 = 14. The gap is kept between 8 and 18.
        float gap = Math.Max(8f, Math.Min(18f, (room - newsH - managerH - playersH) / 3f));

        News(r, LX, y, newsH, de);
        y += newsH + gap;
        Manager(r, 20f, y, managerH, de);
        y += managerH + gap;
        // The players note never runs past the board's bottom, and it is never lower than 60.
        Players(r, LX, y, Math.Min(playersH, Math.Max(60f, dh - 10f - y)), de);

        Pitch(r, dh, de);

        // Two equal notes fill the right column. With dh 600 each is 263 high: the first at 22,
        // the second at 309, ending at 572.
        float noteH = (dh - 22f - 24f - 28f) / 2f;
        Notes(r.Pros, r.ProsWord.Length > 0 ? r.ProsWord : de ? "Stärken" : "Strengths", true,
            r.ProsMore, r.ProsMoreText, NX, 22f, noteH, de);
        Notes(r.Cons, r.ConsWord.Length > 0 ? r.ConsWord : de ? "Schwächen" : "Weaknesses", false,
            r.ConsMore, r.ConsMoreText, 846f, 22f + noteH + 24f, noteH, de);

        // Logged once for each combination of counts and watch index.
        if (Logged.Add("drawn" + r.Spots.Count + r.News.Count + r.Pros.Count + r.Cons.Count + r.Watch))
        {
            string ticketText = ticket is not null
                ? r.Ticket.HomeName + " v " + r.Ticket.AwayName + " (" + r.Ticket.Comp + ", " + r.Ticket.Time
                  + ", stub " + string.Join(" / ", r.Ticket.Stub.Select(s => s.Item1 + " " + s.Item2)) + ")"
                : "none";
            Plugin.Logger.LogInfo($"Team report: drawn – ticket {ticketText}, news {r.News.Count}, "
                + $"manager '{r.Manager}' ({r.Facts.Count} facts), players {r.Players.Count(p => p.Name.Length > 0)}, "
                + $"{r.Spots.Count} cards ({string.Join(", ", r.Spots.Select(s => Who(s) + "#" + s.Get("player.UniqueId")))}), "
                + $"views [{string.Join(", ", r.Views.Select(v => v.Name + (v.Active ? "*" : "")))}], "
                + $"formation '{r.Formation}' '{r.Mentality}', strengths {r.Pros.Count} / weaknesses {r.Cons.Count} "
                + $"(see more {(r.ProsMore is not null ? "yes" : "no")}/{(r.ConsMore is not null ? "yes" : "no")}), "
                + $"watched {(r.Watch >= 0 ? r.Spots[r.Watch].Shirt : "-")} ({r.WatchWhy}), key player {r.KeyPlayer}, "
                + $"block {(int)_block.worldBound.width}×{(int)_block.worldBound.height}.");
        }
    }

    private static void News(Report r, float x, float y, float h, bool de)
    {
        var note = Note(x, y, LW, h);
        Lbl(note, de ? "TEAMNEWS" : "TEAM NEWS", 16f, 14f);
        if (r.News.Count == 0)
        {
            L(note, de ? "Keine Meldungen." : "No news.", 16f, 40f, 14f, Ink2, "r");
            return;
        }
        // At most five lines are drawn; the count of the rest goes to the top right.
        for (int i = 0; i < r.News.Count && i < 5; i++)
        {
            float top = 40f + i * 26f;
            var (text, icon, link) = r.News[i];
            float left = 16f;
            if (icon.Count > 0)
            {
                // The icon box carries the game's own icon classes, so it shows the same icon.
                var ic = Box(note, 16f, top + 1f, 18f, 18f);
                foreach (string c in icon) ic.AddToClassList(c);
                left = 42f;
            }
            var line = L(note, text, left, top, 14f, Ink2, "r", LW - left - 16f);
            // A line without a link passes a null fm, so NameTarget attaches nothing.
            NameTarget(link, line, Bind.Plain(text) ?? "");
        }
        if (r.News.Count > 5)
            L(note, "+ " + (r.News.Count - 5), 328f, 14f, 13f, Ink3, "r");
    }

    private static void Manager(Report r, float x, float y, float h, bool de)
    {
        var note = Note(x, y, LW, h);
        Lbl(note, de ? "TRAINER" : "MANAGER", 16f, 14f);
        if (r.Manager.Length == 0)
        {
            L(note, de ? "Keine Angaben." : "No data available.", 16f, 40f, 14f, Ink2, "r");
            return;
        }
        float left = 16f;
        // The face is looked up by the manager's id; without one the name starts at the note's
        // left edge.
        Texture2D face = r.ManagerId > 0 ? GraphicsIndex.Face(r.ManagerId.ToString(CultureInfo.InvariantCulture)) : null;
        if (face != null)
        {
            var pic = Box(note, 16f, 38f, 64f, 76f);
            pic.style.backgroundImage = new StyleBackground(face);
            pic.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            pic.style.borderTopLeftRadius = pic.style.borderTopRightRadius =
                pic.style.borderBottomRightRadius = pic.style.borderBottomLeftRadius = 4f;
            left = 93f;
        }
        var name = L(note, "<u>" + r.Manager + "</u>", left, 36f, 18f, Ink, "serif", LW - left - 16f);
        NameTarget(r.ManagerEl, name, r.Manager);
        for (int i = 0; i < r.Facts.Count; i++)
        {
            // Each fact takes a 20-unit row from 64, with the label 92 wide and the value 96 to
            // its right.
            L(note, r.Facts[i].Label, left, 64f + i * 20f, 14f, Ink2, "r", 92f);
            L(note, r.Facts[i].Value, left + 96f, 64f + i * 20f, 14f, Ink, "sb", LW - left - 112f);
        }
    }

    private static void Players(Report r, float x, float y, float h, bool de)
    {
        var note = Note(x, y, LW, h);
        Lbl(note, de ? "SPIELER" : "PLAYERS", 16f, 14f);
        for (int i = 0; i < r.Players.Count; i++)
        {
            float top = 34f + i * 36f;
            // A row that would not fit inside the note's height ends the list there.
            if (top + 34f > h) break;
            var (role, name, value, id, rated, link) = r.Players[i];
            if (i > 0) Box(note, 16f, top, 346f, 1f).style.backgroundColor = Rule;

            var roleLabel = L(note, role.ToUpperInvariant(), 16f, top + 3f, 12.5f, Ink3, "bcs", 112f);
            roleLabel.style.whiteSpace = WhiteSpace.Normal;
            roleLabel.style.height = 30f;
            roleLabel.style.unityTextAlign = TextAnchor.MiddleLeft;

            if (name.Length == 0)
            {
                L(note, de ? "Keine Angaben" : "No data available", 137f, top + 9f, 14f, Ink3, "r");
            }
            else
            {
                float left = 137f;
                Texture2D face = id > 0 ? GraphicsIndex.Face(id.ToString(CultureInfo.InvariantCulture)) : null;
                if (face != null)
                {
                    var pic = Box(note, 137f, top + 4f, 28f, 28f);
                    pic.style.backgroundImage = new StyleBackground(face);
                    pic.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
                    pic.style.borderTopLeftRadius = pic.style.borderTopRightRadius =
                        pic.style.borderBottomRightRadius = pic.style.borderBottomLeftRadius = 4f;
                    left = 174f;
                }
                var nameLabel = L(note, "<u>" + name + "</u>", left, top + 8f, 15f, Ink, "serif", LW - left - 70f);
                NameTarget(link, nameLabel, name);
                if (value.Length > 0)
                {
                    var chip = L(note, value, 316f, top + 6f, 15f, Color.white, "bc", 46f, TextAnchor.MiddleCenter);
                    chip.style.height = 24f;
                    // Ratings take the RatingColour band; goals and assists use the plain Count
                    // colour.
                    chip.style.backgroundColor = rated ? RatingColour(Dbl(value)) : Count;
                    chip.style.borderTopLeftRadius = chip.style.borderTopRightRadius =
                        chip.style.borderBottomRightRadius = chip.style.borderBottomLeftRadius = 3f;
                }
            }
        }
    }

    private static Color RatingColour(double r)
    {
        // For example, 7.6 takes the second band and 7.2 the third. A rating that does not parse
        // is 0 and falls to the last colour.
        if (r >= 8d) return new Color(0.18f, 0.478f, 0.271f);
        if (r >= 7.5) return new Color(0.369f, 0.498f, 0.165f);
        if (r >= 7d) return new Color(0.722f, 0.412f, 0.118f);
        return new Color(0.659f, 0.196f, 0.122f);
    }

    private static void Pitch(Report r, float dh, bool de)
    {
        // The pitch is 12 from the top and bottom of the board.
        float ph = dh - 24f;
        var pitch = Box(_layer, PX, 12f, PW, ph);
        pitch.name = "jm-tr-pitch";
        pitch.AddToClassList("jm-tr-pitch");

        // the markings
        Chalk(pitch, 8f, 8f, 394f, ph - 16f, true, true, true, true);
        // The halfway line is a zero-height box that draws only its top border.
        Chalk(pitch, 8f, ph / 2f - 1f, 394f, 0f, true, false, false, false);
        // A 100-wide circle at x 155, centred on 205, the middle of PW.
        var circle = Chalk(pitch, 155f, ph / 2f - 50f, 100f, 100f, true, true, true, true);
        circle.style.borderTopLeftRadius = circle.style.borderTopRightRadius =
            circle.style.borderBottomRightRadius = circle.style.borderBottomLeftRadius = 50f;
        // The top penalty area leaves its top side open, because the outline above already draws
        // that line.
        Chalk(pitch, 110f, 8f, 190f, 82f, false, true, true, true);
        Chalk(pitch, 161f, 8f, 88f, 32f, false, true, true, true);
        // The bottom areas leave their bottom side open, for the same reason.
        Chalk(pitch, 110f, ph - 8f - 82f, 190f, 82f, true, true, false, true);
        Chalk(pitch, 161f, ph - 8f - 32f, 88f, 32f, true, true, false, true);

        // The card layer lets cards, the ring and the tag reach past the pitch.
        var cards = Box(pitch, 0f, 0f, PW, ph);
        cards.style.overflow = Overflow.Visible;

        int n = r.Spots.Count;
        float scale = 0.36f;
        var cx = new float[n];
        var cy = new float[n];
        if (n > 0)
        {
            float[] tx = r.Spots.Select(q => q.U * PW).ToArray();
            float[] ty = r.Spots.Select(q => q.V * ph).ToArray();

            // Centre the formation: the median middle of the rows goes to the pitch's middle.
            float rowTol = ph * 0.035f;
            // Spots are taken in order of height, and a row is every spot within 3.5 % of the
            // pitch height. The middle of its x span is recorded only for the row's lowest index,
            // and only when the row has at least two spots.
            var mids = new List<float>();
            foreach (int i in Enumerable.Range(0, n).OrderBy(k => ty[k]))
            {
                var row = Enumerable.Range(0, n).Where(j => Math.Abs(ty[j] - ty[i]) <= rowTol).ToList();
                if (row.Count >= 2 && row.Min() == i)
                    mids.Add((row.Min(j => tx[j]) + row.Max(j => tx[j])) / 2f);
            }
            // 205 is half of PW. For example, a median row middle of 190 gives a shift of 15.
            float shift = mids.Count > 0 ? 205f - mids.OrderBy(m => m).ElementAt(mids.Count / 2) : 0f;
            // The shift is applied only when it is over 0.5 and under 32.8, which is 8 % of the
            // pitch width.
            if (Math.Abs(shift) > 0.5f && Math.Abs(shift) < 32.8f)
                for (int i = 0; i < n; i++) tx[i] += shift;

            float back = ty.Max();
            // Keepers are the spots on the deepest row that also sit in the bottom quarter.
            bool[] keepers = r.Spots.Select(q => q.V * ph >= back - 1f && q.V > 0.75f).ToArray();

            CardArrange.Result res = null;
            float tol = ph * 0.035f;
            float closest = float.MaxValue;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (Math.Abs(ty[i] - ty[j]) <= tol)
                        closest = Math.Min(closest, Math.Abs(tx[i] - tx[j]));
            // The largest scale comes from the closest gap within a row. For example, a gap of 70
            // gives 64 / 210 = 0.305. Without two spots in one row it is 0.4, and it is always
            // kept between 0.26 and 0.4.
            float most = closest < float.MaxValue ? Math.Clamp((closest - 6f) / CardW, 0.26f, 0.4f) : 0.4f;

            try
            {
                // A failed layout is logged once per message, and the fallback below is used.
                res = CardArrange.Solve(tx, ty, keepers, PW, ph, CardW, CardH, 6f, -6f, most, 0.26f, false, -4f, 4f);
            }
            catch (Exception ex)
            {
                if (Logged.Add("solve" + ex.Message))
                    Plugin.Logger.LogInfo("Team report: card layout – " + ex.Message);
            }

            if (res is not null)
            {
                scale = res.S;
                for (int i = 0; i < n; i++) { cx[i] = res.X[i]; cy[i] = res.Y[i]; }
            }
            else
            {
                scale = 0.3f;
                for (int i = 0; i < n; i++)
                {
                    // The fallback keeps each 63 × 85.8 card at least 6 inside the pitch; 404 is
                    // the right edge minus 6.
                    cx[i] = Math.Clamp(tx[i], 6f + CardW * scale / 2f, 404f - CardW * scale / 2f);
                    cy[i] = Math.Clamp(ty[i], 6f + CardH * scale / 2f, ph - 6f - CardH * scale / 2f);
                }
            }

            // Logged once for each count, outcome and scale.
            if (Logged.Add("layout" + n + (res is not null) + scale.ToString("0.00", CultureInfo.InvariantCulture)))
            {
                string how = res is null ? "no layout found – clamped"
                    : "laid out" + (res.Overlap < 1f ? $", {res.Overlap * 100f:0} % of each seen" : "");
                string near = closest < float.MaxValue ? closest.ToString("0", CultureInfo.InvariantCulture) : "-";
                Plugin.Logger.LogInfo($"Team report: {n} cards at {scale:0.00} (at most {most:0.00}, closest in a row {near}) on {PW:0}×{ph:0} ({how}) – "
                    + string.Join(", ", Enumerable.Range(0, n).Select(k => $"{r.Spots[k].Shirt} {tx[k]:0},{ty[k]:0}→{cx[k]:0},{cy[k]:0}")) + ".");
            }
        }

        float cw = CardW * scale, ch = CardH * scale;
        for (int i = 0; i < n; i++)
        {
            var sp = r.Spots[i];
            string pos = sp.Get("player.BestPositionShortString");
            VisualElement card = null;
            try
            {
                // The card is placed by its top-left corner, so half the scaled size is taken off
                // the centre.
                card = ClubOverview.MailCard(cards, Who(sp),
                    Int(sp.Get("player.UniqueId")), Int(sp.Get("player.Nation.UniqueId")),
                    sp.Get("player.SquadNumberBlankIfInvalid"), pos,
                    Int(sp.Get("player.SeasonStatsCombinedRow.Appearances")),
                    Dbl(sp.Get("player.SeasonStatsCombinedRow.AverageRating")),
                    Int(sp.Get("player.SeasonStatsCombinedRow.Goals")),
                    Int(sp.Get("player.SeasonStatsCombinedRow.CleanSheets")),
                    Int(sp.Get("player.TotalCareerClubAppearances")),
                    Int(sp.Get("player.TotalCareerClubGoals")),
                    Int(sp.Get("player.TotalCareerLeagueCleanSheets")),
                    Int(sp.Get("player.TotalCareerLeagueAssists")),
                    Int(sp.Get("player.TotalCareerLeaguePlayerOfTheMatchAwards")),
                    Int(sp.Get("player.PlayerCareerClubCount")),
                    cx[i] - cw / 2f, cy[i] - ch / 2f, scale, out _, Bind.Plain(sp.Shirt ?? "").Trim());
                // The card and everything in it ignore the pointer and carry no tooltip.
                NoMouse(card);
            }
            catch (Exception ex)
            {
                if (Logged.Add("card" + ex.Message))
                    Plugin.Logger.LogInfo("Team report: card failed – " + ex.Message);
            }

            // The card's name band opens the player, as the shirt's name does in the game.
            var band = card is null ? null : Tree.ByName(card, "jm-band");
            var nameText = sp.NameEl?.TryCast<SIText>();
            if (band is not null && nameText is not null)
            {
                string who = Who(sp);
                Hover.OnClick(band, () => FmNav.OpenLink($"team report {who}", nameText));
                PopupTargets.Add((band, nameText, 0));
            }

            if (i == r.Watch)
            {
                // The ring reaches 15 past each side and 12 above and below, is rounded to half
                // its shorter side and is tilted −6°.
                var ring = Box(cards, cx[i] - cw / 2f - 15f, cy[i] - ch / 2f - 12f, cw + 30f, ch + 24f);
                ring.name = "jm-tr-watch";
                float radius = Math.Min(cw + 30f, ch + 24f) / 2f;
                ring.style.borderTopLeftRadius = ring.style.borderTopRightRadius =
                    ring.style.borderBottomRightRadius = ring.style.borderBottomLeftRadius = radius;
                ring.style.borderTopWidth = ring.style.borderRightWidth =
                    ring.style.borderBottomWidth = ring.style.borderLeftWidth = 3.2f;
                var red = new Color(0.753f, 0.224f, 0.169f, 0.92f);
                ring.style.borderTopColor = ring.style.borderRightColor =
                    ring.style.borderBottomColor = ring.style.borderLeftColor = red;
                ring.style.rotate = new StyleRotate(new Rotate(new Angle(-6f)));

                // The tag sits just above the ring's top-left corner.
                var tag = Box(cards, cx[i] - cw / 2f - 14f, cy[i] - ch / 2f - 30f, 100f, 28f);
                NotePaper.Add(tag, 100f, 28f);
                tag.style.rotate = new StyleRotate(new Rotate(new Angle(-3f)));
                var tagText = L(tag, de ? "IM BLICK" : "WATCH HIM", 0f, 0f, 13f, Bad, "bc", 0f, TextAnchor.MiddleCenter);
                tagText.style.width = 100f;
                tagText.style.height = 28f;
                tagText.style.letterSpacing = 1.2f;
            }
        }

        // The game's note is shown only when no shirts were read.
        if (r.NoMatch.Length > 0 && n == 0)
        {
            var msg = L(pitch, r.NoMatch, 85f, ph / 2f - 16f, 15f, new Color(0.95f, 0.93f, 0.89f), "sb", 240f, TextAnchor.MiddleCenter);
            msg.style.height = 32f;
            msg.style.backgroundColor = new Color(0.08f, 0.07f, 0.06f, 0.72f);
            msg.style.borderTopLeftRadius = msg.style.borderTopRightRadius =
                msg.style.borderBottomRightRadius = msg.style.borderBottomLeftRadius = 4f;
        }

        // The game's view switches, each a slip on the pitch's corner.
        for (int v = 0; v < r.Views.Count; v++)
        {
            var (label, active, drop, fm) = r.Views[v];
            // The slips stack 29 apart, down from the pitch's top-left corner (x 424 is the
            // pitch's left edge plus 10).
            var slip = Box(_layer, 424f, 22f + v * 29f, 132f, 26f);
            NotePaper.Add(slip, 132f, 26f);
            // Buttons that are not active are faded; dropdowns keep full opacity.
            if (!active && !drop) slip.style.opacity = 0.86f;
            if (active) Box(slip, 0f, 0f, 5f, 26f).style.backgroundColor = Ink;
            L(slip, label, 14f, 0f, 13.5f, active ? Ink : Ink2, active ? "bc" : "sb", drop ? 96f : 112f, TextAnchor.MiddleLeft).style.height = 26f;
            if (drop)
            {
                var chevron = Box(slip, 112f, 5f, 16f, 16f);
                chevron.AddToClassList("ui-concepts-chevron-down_small");
                chevron.style.unityBackgroundImageTintColor = Ink;
            }
            // Each slip presses its game control through Targets.
            Targets.Add((fm, slip));
        }

        if (r.Formation.Length > 0)
        {
            float fw = 150f;
            float fh = r.Mentality.Length > 0 ? 44f : 30f;
            // The formation note sits at the pitch's bottom-right, 6 in from the side and 8 up
            // from the bottom.
            var shape = Box(_layer, 824f - fw - 6f, 12f + ph - fh - 8f, fw, fh);
            NotePaper.Add(shape, fw, fh);
            Tape(shape, 40f, -10f, 3f);
            L(shape, r.Formation, 10f, 6f, 13f, Ink, "bc", fw - 20f);
            if (r.Mentality.Length > 0)
                L(shape, r.Mentality, 10f, 24f, 12f, Ok, "sb", fw - 20f);
        }
    }

    private static void Notes(List<Item> items, string word, bool up, VisualElement more, string moreText,
        float x, float y, float h, bool de)
    {
        var note = Note(x, y, NW, h);
        Color tone = up ? Ok : Bad;

        // the flag with the thumb and the section's word
        var flag = Box(note, -9f, -11f, 0f, 26f);
        // The width is auto, so the flag grows to fit the thumb and the word.
        flag.style.width = StyleKeyword.Auto;
        flag.style.flexDirection = FlexDirection.Row;
        flag.style.alignItems = Align.Center;
        flag.style.paddingLeft = 9f;
        flag.style.paddingRight = 12f;
        flag.style.backgroundColor = tone;
        flag.style.rotate = new StyleRotate(new Rotate(new Angle(up ? -2f : -1.4f)));
        var thumb = new VisualElement { pickingMode = PickingMode.Ignore };
        thumb.AddToClassList(up ? "ui-concepts-thumbs-up_small" : "ui-concepts-thumbs-down_small");
        thumb.style.width = thumb.style.height = 14f;
        thumb.style.marginRight = 7f;
        thumb.style.unityBackgroundImageTintColor = Color.white;
        flag.Add(thumb);
        var title = new Label { text = word.ToUpperInvariant(), pickingMode = PickingMode.Ignore };
        title.AddToClassList("jm-co__t");
        title.AddToClassList("jm-co--bc");
        title.style.fontSize = 14f;
        title.style.color = Color.white;
        title.style.letterSpacing = 1.4f;
        flag.Add(title);

        if (more is not null)
        {
            var all = L(note, (de ? "Alle anzeigen" : "Show all") + " ›", 228f, 9f, 13f, Ink3, "sb", 110f, TextAnchor.UpperRight);
            // "Show all" is drawn only when the section has its own control, and it presses that
            // control.
            Targets.Add((more, all));
        }

        var list = Box(note, 16f, 34f, 320f, h - 44f);
        list.style.overflow = Overflow.Hidden;
        float at = 0f, room = h - 44f;
        int shown = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // The line count is estimated at 6.7 units per character in 320. For example, 100
            // characters make 670 / 320 = 2.09, rounded up to 3 lines, so the item needs 26 + 51 =
            // 77.
            int lines = Math.Max(1, (int)Math.Ceiling(Bind.Plain(it.Text).Length * 6.7f / 320f));
            float need = 26f + lines * 17f;
            // The first item is always drawn, even when taller than the note; the list clips
            // whatever overflows.
            if (at + need > room && shown > 0) break;
            if (i > 0) Box(list, 0f, at, 320f, 1f).style.backgroundColor = Rule;
            var dot = Box(list, 0f, at + 12f, 8f, 8f);
            dot.style.backgroundColor = tone;
            dot.style.borderTopLeftRadius = dot.style.borderTopRightRadius =
                dot.style.borderBottomRightRadius = dot.style.borderBottomLeftRadius = 4f;
            L(list, it.Title.ToUpperInvariant(), 15f, at + 6f, 15f, Ink, "bc", 305f).style.letterSpacing = 0.9f;
            var body = L(list, it.Text, 0f, at + 26f, 13.5f, Ink2, "r", 320f);
            body.style.whiteSpace = WhiteSpace.Normal;
            body.style.overflow = Overflow.Visible;
            at += need;
            shown++;
        }
        if (items.Count == 0)
            L(list, de ? "Keine Angaben." : "No data available.", 0f, 6f, 14f, Ink2, "r");

        // When items were left out, a line is logged once per side, count and number shown.
        if (shown < items.Count && Logged.Add("cut" + up + items.Count + shown))
            Plugin.Logger.LogInfo($"Team report: {(up ? "strengths" : "weaknesses")} note shows {shown} of {items.Count} (note {h:0} high).");
    }

    // ─── the game's bindings ───────────────────────────────────────────────

    /// <summary>
    /// A bound text of our own under <paramref name="parent" />, kept while it stays where it
    /// was put; a path that turns out to give a link is taken out and never bound again.
    /// </summary>
    private static string Probe(VisualElement parent, string path, string owner = "")
    {
        // Each parent element and path share one probe. A probe that left its panel or its parent,
        // or was made for another owner, is removed and made again.
        if (parent is null || Banned.Contains(path)) return "";
        string key = parent.Pointer.ToInt64().ToString() + "|" + path;
        if (Probes.TryGetValue(key, out var held)
            && (held.E.panel is null || held.E.hierarchy.parent is null || held.Owner != owner))
        {
            try { held.E.RemoveFromHierarchy(); } catch (Exception) { }
            Probes.Remove(key);
            held = default;
        }

        if (held.E is null)
        {
            // Past 300 entries, probes no longer in a panel are dropped. Past 400, no new probe is
            // made and "" is returned.
            if (Probes.Count > 300)
                foreach (string k in Probes.Where(x => x.Value.E.panel is null).Select(x => x.Key).ToList())
                    Probes.Remove(k);
            if (Probes.Count > 400) return "";
            SIText probe = Bind.Probe(path);
            parent.Add(probe);
            // The new probe is bound at once, so its text can be read in the same call.
            Bind.Now(probe, 0);
            held = (probe, owner);
            Probes[key] = held;
        }

        string text = Tree.Text(held.E) ?? "";
        // A path whose text holds "<link" is banned. Its probe is removed and "" is returned from
        // then on.
        if (text.IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            Banned.Add(path);
            try { held.E.RemoveFromHierarchy(); } catch (Exception) { }
            Probes.Remove(key);
            Plugin.Logger.LogInfo($"Team report: probe {path} gave a link – taken out, not bound again.");
            return "";
        }
        string plain = Bind.Plain(text) ?? "";
        // Text beginning with "SI." is returned as "".
        return plain.StartsWith("SI.", StringComparison.Ordinal) ? "" : plain;
    }

    /// <summary>
    /// Finds the first element whose binding path equals the given path, ignoring case.
    /// </summary>
    private static VisualElement FindPath(VisualElement e, string path) =>
        Tree.Find(e, x =>
        {
            string p = Bind.PathOf(x);
            return p is not null && p.Equals(path, StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>The shown children, our own (jm*) left out.</summary>
    private static List<VisualElement> Kids(VisualElement e)
    {
        var kids = new List<VisualElement>();
        for (int i = 0; i < e.hierarchy.childCount; i++)
        {
            var c = e.hierarchy[i];
            // Leaves out our jm elements and children hidden with display None.
            if (!(c.name ?? "").StartsWith("jm", StringComparison.Ordinal) && c.resolvedStyle.display != DisplayStyle.None)
                kids.Add(c);
        }
        return kids;
    }

    private static List<string> IconOf(VisualElement item)
    {
        // The first shown element with an icon class gives all of its icon classes; no icon gives
        // an empty list.
        var icon = Tree.Find(item, x => Tree.Classes(x).Any(IsIcon) && x.resolvedStyle.display != DisplayStyle.None);
        return icon is not null ? Tree.Classes(icon).Where(IsIcon).ToList() : new List<string>();
    }

    /// <summary>
    /// An icon class has one of the four family prefixes and ends in "_small" or "_medium", or
    /// contains "injur".
    /// </summary>
    private static bool IsIcon(string c) =>
        (c.StartsWith("game-concepts-", StringComparison.Ordinal)
         || c.StartsWith("ui-concepts-", StringComparison.Ordinal)
         || c.StartsWith("scaling-icons-", StringComparison.Ordinal)
         || c.StartsWith("special-icons-", StringComparison.Ordinal))
        && (c.EndsWith("_small", StringComparison.Ordinal)
            || c.EndsWith("_medium", StringComparison.Ordinal)
            || c.Contains("injur"));

    /// <summary>Plain text with the game's links kept as underlines.</summary>
    private static string Rich(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        string marked = Regex.Replace(raw, "<link[^>]*>(.*?)</link>",
            m => "\u0001" + m.Groups[1].Value + "\u0002", RegexOptions.IgnoreCase);
        return (Bind.Plain(marked) ?? "").Replace("\u0001", "<u>").Replace("\u0002", "</u>");
    }

    private static HashSet<string> Words(string s)
    {
        var w = new HashSet<string>();
        // Everything other than a–z, digits and apostrophes separates words after folding. For
        // example, "Zoë's run!" gives "zoe's" and "run".
        foreach (var x in Regex.Split(Fold(s ?? ""), "[^a-z0-9']+")) if (x.Length > 0) w.Add(x);
        return w;
    }

    private static string Fold(string s)
    {
        // Lower-cases and decomposes the text, then drops the combining marks, so "é" becomes "e".
        var d = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    private static bool Shown(VisualElement e, VisualElement stop)
    {
        // Any element from e up to stop (inclusive) with display None hides it. With a null stop,
        // the walk goes on to the root.
        for (var s = e; s is not null; s = s.hierarchy.parent)
        {
            if (s.resolvedStyle.display == DisplayStyle.None) return false;
            if (stop is not null && s.Pointer == stop.Pointer) break;
        }
        return true;
    }

    /// <summary>Whether <paramref name="box" /> holds the element itself.</summary>
    private static bool Inside(VisualElement e, VisualElement box)
    {
        // The element counts as inside itself.
        for (var s = e; s is not null; s = s.hierarchy.parent)
            if (s.Pointer == box.Pointer) return true;
        return false;
    }

    // ─── building ──────────────────────────────────────────────────────────

    /// <summary>The last word of a person's name.</summary>
    private static string Last(string full)
    {
        string[] p = (full ?? "").Trim().Split(' ');
        // For example, "Ann de Vries" gives "Vries"; a single word comes back whole.
        return p.Length > 1 ? p[^1] : full ?? "";
    }

    private static void NoMouse(VisualElement e)
    {
        if (e is null) return;
        e.pickingMode = PickingMode.Ignore;
        e.tooltip = "";
        // Recurses through the whole subtree.
        for (int i = 0; i < e.hierarchy.childCount; i++) NoMouse(e.hierarchy[i]);
    }

    // ─── pieces ────────────────────────────────────────────────────────────

    private static VisualElement Box(VisualElement parent, float x, float y, float w, float h)
    {
        // Every piece is absolutely placed and ignores the pointer, so clicks pass through unless
        // a click is attached later.
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.style.position = Position.Absolute;
        e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
        parent.Add(e);
        return e;
    }

    /// <summary>The file's own note, paper and tack, at a size of its own.</summary>
    private static VisualElement Note(float x, float y, float w, float h)
    {
        var n = Box(_layer, x, y, w, h);
        n.name = "jm-tr-note";
        NotePaper.Add(n, w, h);
        // Each note is drawn on NotePaper and pinned.
        FitnessMail.Pin(n);     // the tack the note is pinned with
        return n;
    }

    private static void Tape(VisualElement parent, float x, float y, float deg)
    {
        var t = Box(parent, x, y, 58, 20);
        t.name = "jm-tr-tape";
        t.AddToClassList("jm-tr-tape");
        t.style.rotate = new StyleRotate(new Rotate(new Angle(deg)));
    }

    /// <summary>Left open on a side, so several pieces join without doubled lines.</summary>
    private static VisualElement Chalk(VisualElement parent, float x, float y,
        float w, float h, bool top, bool right, bool bottom, bool left)
    {
        // A negative height is raised to 0.
        var e = Box(parent, x, y, w, Math.Max(h, 0));
        e.style.borderTopWidth = top ? 2f : 0f;
        e.style.borderRightWidth = right ? 2f : 0f;
        e.style.borderBottomWidth = bottom ? 2f : 0f;
        e.style.borderLeftWidth = left ? 2f : 0f;
        e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = e.style.borderTopColor = ChalkInk;
        return e;
    }

    private static void Lbl(VisualElement parent, string text, float x, float y)
    {
        var l = L(parent, text, x, y, 12.5f, Ink3, "bcs");
        l.style.letterSpacing = 1.3f;
    }

    private static Label L(VisualElement parent, string text, float x, float y,
        float size, Color colour, string font, float w = 0f, TextAnchor align = TextAnchor.UpperLeft)
    {
        var l = new Label { text = text ?? "", pickingMode = PickingMode.Ignore, enableRichText = true };
        l.AddToClassList("jm-co__t");
        l.AddToClassList(font == "serif" ? "jm-tr-serif" : "jm-co--" + font);
        l.style.position = Position.Absolute;
        l.style.left = x; l.style.top = y;
        l.style.fontSize = size; l.style.color = colour;
        // Only with a width does the label clip, ending in an ellipsis.
        if (w > 0) { l.style.width = w; l.style.overflow = Overflow.Hidden; l.style.textOverflow = TextOverflow.Ellipsis; }
        l.style.unityTextAlign = align;
        parent.Add(l);
        return l;
    }

    private static int Int(string s)
    {
        // Takes the first integer in the text. For example, "12 apps" gives 12, while "–" or a
        // number too large for an int gives 0.
        var m = Regex.Match(s ?? "", @"-?\d+");
        return m.Success && int.TryParse(m.Value, out int v) ? v : 0;
    }

    /// <summary>
    /// A comma counts as the decimal point, so "7,45" gives 7.45; text that does not parse gives 0.
    /// </summary>
    private static double Dbl(string s) =>
        double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0d;
}
