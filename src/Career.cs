using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// A player's career as FM shows and binds it (the season list, the milestones, the career totals),
/// read into rows and milestone lines; and the state of your own career: the save, your club and the
/// seasons under you. Career.Cards.cs turns what is read into a card.
/// </summary>
internal static partial class Career
{
    // --- Your career -------------------------------------------------------

    static string _save = "", _club = "", _under = "";
    // The stint under you started on this day (yyyyMMdd); 0 counts every season at the club.
    static int _since;

    /// <summary>The save's name as FM gives it (it may carry FM's "(n)"); another save starts the
    /// career state afresh.</summary>
    public static string SaveName
    {
        get => _save;
        set
        {
            var v = value ?? "";
            if (_save.Length > 0 && v != _save)
            {
                _club = _under = ManagerClubId = "";
                _since = 0;
                MilestonesComplete.Clear();
            }
            _save = v;
        }
    }

    /// <summary>The club you manage. A change to another club than the one known (or than the stint
    /// the archive restored) starts a new stint under you on today's date; the first club known goes
    /// to the save's archive (every season counts) unless the archive gives back the stint it kept.</summary>
    public static string ManagerClubName
    {
        get => _club;
        set
        {
            var v = (Bind.Plain(value) ?? "").Trim();
            var known = _club.Length > 0 ? _club : _under;
            _club = v;
            if (v.Length > 0 && known.Length > 0 && !Same(v, known)) Stint(v);
            else if (v.Length > 0 && known.Length == 0 && CardArchive.Current is { Club.Length: 0 }) CardArchive.NoteUnder(v, 0, null);
        }
    }

    // A new stint under you, from today; the card archive keeps it.
    static void Stint(string club)
    {
        _under = club;
        _since = int.TryParse(PageMemory.TodayIso().Replace("-", ""), out var d) ? d : 0;
        Plugin.Logger.LogInfo($"Career: your club is now {club} (since {(_since > 0 ? PageMemory.TodayIso() : "unknown")}).");
        CardArchive.NoteUnder(club, _since, null);
    }

    public static string ManagerClubId { get; set; } = "";

    /// <summary>The club of the stint under you, "" until one is known.</summary>
    public static string YourClub => _under;

    /// <summary>The card counts only the seasons under you (setting "mine").</summary>
    public static bool MineOnly => (Plugin.CardScope?.Value ?? "").Trim().ToLowerInvariant() == "mine";

    /// <summary>Everything "under you" depends on, so a change of it rebuilds the cards.</summary>
    public static string UnderKey => $"{_under}|{_since}|{_club}|{(MineOnly ? "mine" : "career")}";

    /// <summary>The stint the card archive kept (FM does not keep it): club, first day (yyyyMMdd) and
    /// the players of your squad, who count as yours.</summary>
    public static void RestoreUnder(string club, int since, List<string> mine)
    {
        _under = (club ?? "").Trim();
        _since = since;
        foreach (var name in mine ?? new List<string>())
            if (!string.IsNullOrWhiteSpace(name)) MyPlayers.Add(new List<string> { PageMemory.Short(name), name });
        Plugin.Logger.LogInfo($"Career: stint at {_under} restored (since {since}, {mine?.Count ?? 0} players).");
        // You have moved on since: a new stint at the club you manage now.
        if (_club.Length > 0 && _under.Length > 0 && !Same(_club, _under)) Stint(_club);
    }

    /// <summary>A season played at your club during the stint under you.</summary>
    public static bool UnderYou(Row r)
    {
        var club = _under.Length > 0 ? _under : _club;
        if (r == null || r.Cells.Count < 2 || club.Length == 0) return false;
        // The id counts only for the club the id belongs to.
        var id = Same(club, _club) && int.TryParse(ManagerClubId, out var i) ? i : 0;
        if (!Same(r.Cells[1], club) && !(id > 0 && r.ClubId == id)) return false;
        // Seasons run July to June: a stint from 15 October 2024 starts with season 2024/25.
        return _since <= 0 || Season(r.Cells[0]) >= (_since / 100 % 100 >= 7 ? _since / 10000 : _since / 10000 - 1);
    }

    /// <summary>Whether the club is yours; null while your club is not known.</summary>
    public static bool? IsYours(string club)
    {
        var mine = _club.Length > 0 ? _club : _under;
        return mine.Length == 0 ? null : Same(club, mine);
    }

    public static bool AtMyClub(string club) => IsYours(club) == true;

    /// <summary>He played under you and is now at another club (a known one).</summary>
    public static bool ExPlayer(int seasons, string club)
        => seasons > 0 && (club ?? "").Trim().Length > 0 && IsYours(club) == false;

    static bool Same(string a, string b)
        => string.Equals((Bind.Plain(a) ?? "").Trim(), (Bind.Plain(b) ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    // --- Reading FM --------------------------------------------------------

    /// <summary>Players whose milestones came complete from FM's list this session (name or key).</summary>
    public static readonly HashSet<string> MilestonesComplete = new(StringComparer.OrdinalIgnoreCase);

    public static bool MilestonesKnown(string who, List<string> keys)
        => MilestonesComplete.Contains(who ?? "") || (keys?.Any(k => k != null && MilestonesComplete.Contains(k)) ?? false);

    /// <summary>Where the last Read took its data from: "list" (FM's bound lists), "memory" (the
    /// career page read before), "totals" (FM's career totals), or "".</summary>
    public static string LastSource { get; private set; } = "";

    /// <summary>The last Read came from what FM binds now, not from memory.</summary>
    public static bool LastFresh { get; private set; }

    /// <summary>FM's fields for a release clause, the first one with a value wins.</summary>
    public static readonly string[] ClausePaths =
        ["person.Contract.MinimumFeeReleaseClauseString", "person.Contract.ReleaseClauseString", "person.Contract.ReleaseClause"];

    static readonly string[] Totals =
    [
        "person.TotalCareerClubAppearances", "person.TotalCareerLeagueAppearances", "person.TotalCareerClubGoals",
        "person.TotalCareerLeagueGoals", "person.TotalCareerLeagueCleanSheets", "person.TotalCareerLeagueAssists",
        "person.TotalCareerLeaguePlayerOfTheMatchAwards", "person.PlayerCareerClubCount",
        "person.CareerMilestonesSummary.MostSignificantMilestoneString", "person.BestPositionShortString",
    ];

    /// <summary>One season of FM's list, in FM's names; SeasonRows lays them out as the career
    /// table's columns.</summary>
    static readonly string[] SeasonProps =
    [
        "YearString", "Team.Name", "Team.NameLinkable", "Team.Club.UniqueId", "FeeString", "OnLoan",
        "Competition.Name", "Competition.UniqueId", "Appearances", "Goals", "CleanSheets", "Assists",
        "PlayerOfTheMatch", "AverageRating",
    ];

    static readonly string[] StoneProps = ["MilestoneString", "DateString"];

    /// <summary>A player's career lists (seasons and milestones) bound under one alias; the tag keeps
    /// the carriers of several sets in one list box apart.</summary>
    internal sealed class ListSet
    {
        public readonly BindList.Feed SeasonFeed, YearFeed;
        /// <summary>Only the titles count from the milestone list.</summary>
        public bool Honours;

        public ListSet(string alias, string tag)
        {
            SeasonFeed = new BindList.Feed { ListPath = alias + ".CareerStatsPerSeason", Prefix = "jmse" + tag, Props = SeasonProps };
            YearFeed = new BindList.Feed { ListPath = alias + ".CareerMilestones.MilestoneYearList", Prefix = "jmyr" + tag, Props = StoneProps };
        }

        public IEnumerable<BindList.Feed> All()
        {
            yield return SeasonFeed;
            yield return YearFeed;
        }
    }

    /// <summary>A row of the career table. Cells: 0 season, 1 club, 2 fee or loan, 3 (unused),
    /// 4 competition, 5 apps, 6 goals (clean sheets for keepers), 7 assists, 8 player of the match,
    /// 9 average rating.</summary>
    internal sealed class Row
    {
        public List<string> Cells { get; set; } = new();
        public int ClubId;
        public Pic CrestPic;
        public Texture Crest, Comp;
    }

    /// <summary>The hidden box the profile card binds: FM's career lists, the career totals, the
    /// release clause and the person's id.</summary>
    public static VisualElement Build()
    {
        var box = new VisualElement { name = "jm-career", pickingMode = PickingMode.Ignore };
        box.style.position = Position.Absolute;
        box.style.width = 0f;
        box.style.height = 0f;
        box.style.overflow = Overflow.Hidden;
        box.style.visibility = Visibility.Hidden;
        box.Add(BindList.Build(true, "person", "player"));
        foreach (var p in Totals.Concat(ClausePaths).Append("person.UniqueId")) box.Add(Bind.Probe(p));
        return box;
    }

    // The profile boxes' list sets, by box.
    static readonly Dictionary<nint, ListSet> Sets = new();

    static ListSet SetOf(VisualElement box)
    {
        if (Sets.TryGetValue(box.Pointer, out var s)) return s;
        if (Sets.Count > 50) Sets.Clear();
        return Sets[box.Pointer] = new ListSet("player", "");
    }

    /// <summary>Binds the card's box again; with reset (another player) its lists are released and
    /// its probes emptied first, so nothing of the player before is read.</summary>
    public static void Probes(VisualElement card, bool reset)
    {
        var box = Tree.ByName(card, "jm-career");
        if (box == null) return;
        if (reset)
        {
            if (Sets.Remove(box.Pointer, out var old))
                foreach (var f in old.All()) BindList.Release(f);
            for (int i = 0; i < box.hierarchy.childCount; i++)
                if (box.hierarchy[i].TryCast<TextElement>() is { } t) t.text = "";
        }
        Bind.Now(box);
    }

    /// <summary>Nothing in the element takes a click (the bound links stay for ClubLink).</summary>
    public static void IgnoreClicks(VisualElement e)
    {
        if (e != null) Mk.NoPicking(e);
    }

    /// <summary>FM's linked club name in the box's season list, for FM's own club page.</summary>
    public static VisualElement ClubLink(VisualElement career, string club)
        => Tree.Find(career, e => (Bind.PathOf(e) ?? "").EndsWith("Linkable", StringComparison.Ordinal) && Same(Bind.Value(e), club));

    /// <summary>The seasons of FM's bound list as career rows, newest first, remembered for the player;
    /// null while the list is not in. keeper: the rows count clean sheets.</summary>
    public static List<Row> SeasonRows(VisualElement host, string who, string position, out bool keeper, ListSet lists)
    {
        keeper = RoleOf(position, false) == Role.Keeper;
        BindList.Pump(host, lists.SeasonFeed, who);
        var items = BindList.Values(host, lists.SeasonFeed);
        if (items == null) return null;
        var rows = new List<Row>();
        foreach (var d in items)
        {
            string V(string p) => d.TryGetValue(p, out var v) ? v ?? "" : "";
            if (!IsSeason(V("YearString"))) continue;
            var club = V("Team.Name");
            var comp = V("Competition.Name");
            var fee = V("FeeString");
            var r = new Row { ClubId = Int(V("Team.Club.UniqueId")), CrestPic = PageMemory.CrestOf(club) };
            r.Cells.AddRange([V("YearString"), club, V("OnLoan") is "1" or "true" or "True" ? Loc.T("Leihe", "Loan") : fee, "", comp,
                V("Appearances"), V(keeper ? "CleanSheets" : "Goals"), V("Assists"), V("PlayerOfTheMatch"), V("AverageRating")]);
            Note(PageMemory.ClubIds, club, r.ClubId);
            Note(PageMemory.CompIds, comp, Int(V("Competition.UniqueId")));
            rows.Add(r);
        }
        rows = PageMemory.Clean(rows.OrderByDescending(r => Season(r.Cells[0])).ToList());
        PageMemory.RememberCareer(who, rows, keeper);
        return rows;
    }

    // A new or changed id for a name is kept, and the save marked changed.
    static void Note(Dictionary<string, int> ids, string name, int id)
    {
        if (id <= 0 || string.IsNullOrWhiteSpace(name) || ids.TryGetValue(name.Trim(), out var had) && had == id) return;
        ids[name.Trim()] = id;
        PageMemory.Changed();
    }

    /// <summary>The milestones of FM's bound list as "title|date" lines, remembered for the player;
    /// null while the list is not in (full is then false).</summary>
    public static List<string> BoundMilestones(VisualElement host, string who, ListSet lists, out bool full)
    {
        BindList.Pump(host, lists.YearFeed, who);
        var items = BindList.Values(host, lists.YearFeed);
        full = items != null;
        if (items == null) return null;
        var list = PageMemory.CleanMilestones(items.Select(d =>
            (d.TryGetValue("MilestoneString", out var t) ? t : "") + "|" + (d.TryGetValue("DateString", out var w) ? w : "")));
        if (lists.Honours) list = list.Where(s => Title(s[..s.LastIndexOf('|')]) != null).ToList();
        if (list.Count > 0)
        {
            PageMemory.RememberMilestones(who, list);
            MilestonesComplete.Add(who ?? "");
            MilestonesComplete.Add(PageMemory.Short(who));
        }
        return list;
    }

    static readonly HashSet<string> Told = new();

    /// <summary>The profile card's data: FM's season list when it is in, else the career page read
    /// before, else (season table empty or unreadable) FM's career totals; the log says why.</summary>
    public static CardData Read(VisualElement career, bool german, List<string> keys, string position,
        Dictionary<string, List<VisualElement>> texts)
    {
        keys ??= new List<string>();
        var who = keys.LastOrDefault() ?? "";
        position ??= "";
        LastSource = "";
        LastFresh = false;
        List<Row> rows = null;
        List<string> stones = null;
        var keeper = false;
        var why = "season list not bound yet";
        if (career != null && who.Length > 0)
        {
            try
            {
                var lists = SetOf(career);
                // Without the card's position, FM's best one tells a keeper's table.
                rows = SeasonRows(career, who, position.Length > 0 ? position : V("person.BestPositionShortString"), out keeper, lists);
                stones = BoundMilestones(career, who, lists, out _);
            }
            catch (Exception e) { why = "season list unreadable (" + e.Message + ")"; }
        }
        // The box's own probe first, then what the page shows.
        string V(string path)
        {
            var probe = Tree.Find(career, x => x.name == "jm-probe" && Bind.PathOf(x) == path);
            var v = probe != null ? Bind.Value(probe) : "";
            return v.Length > 0 ? v : texts == null ? "" : Shown.Value(texts, path) ?? "";
        }
        var summary = V("person.CareerMilestonesSummary.MostSignificantMilestoneString").Trim();
        var milestones = stones is { Count: > 0 } ? stones
            : PageMemory.MilestonesOf(keys) is { Count: > 0 } kept ? kept
            : summary.Length > 0 ? new List<string> { summary + "|" } : null;
        if (rows is { Count: > 0 })
        {
            LastSource = "list";
            LastFresh = true;
            return Full(rows, keeper, position, german, milestones, keys);
        }
        if (PageMemory.CareerOf(keys) is { Rows.Count: > 0 } mem)
        {
            LastSource = "memory";
            return Full(mem.Rows, mem.Keeper, position, german, milestones, keys);
        }
        if (rows != null) why = "season table empty";
        var fmPos = V("person.BestPositionShortString").Trim();
        var apps = Math.Max(Num(V("person.TotalCareerClubAppearances")), Num(V("person.TotalCareerLeagueAppearances")));
        var clubs = Num(V("person.PlayerCareerClubCount"));
        LastSource = "totals";
        // Fresh only once FM has answered the list (empty) and bound the totals; until then the card waits.
        LastFresh = rows != null && V("person.TotalCareerClubAppearances").Length + V("person.TotalCareerLeagueAppearances").Length > 0;
        if (Told.Count < 500 && Told.Add(who + "|" + why))
            Plugin.Logger.LogInfo($"Career {who}: {why} – card from FM's totals ({apps} apps, {clubs} clubs).");
        return Quick(apps,
            Math.Max(Num(V("person.TotalCareerClubGoals")), Num(V("person.TotalCareerLeagueGoals"))),
            Num(V("person.TotalCareerLeagueCleanSheets")),
            RoleOf(position.Length > 0 ? position : fmPos, false) == Role.Keeper,
            Num(V("person.TotalCareerLeagueAssists")), Num(V("person.TotalCareerLeaguePlayerOfTheMatchAwards")),
            clubs, position.Length > 0 ? position : fmPos, german, milestones, keys);
    }

    // --- Texts -------------------------------------------------------------

    static readonly Regex SeasonText = new(@"^\s*((?:19|20)\d{2})(?:\s*[/–-]\s*(?:\d{4}|\d{2}))?(?!\d)");

    /// <summary>A season's text: "2024/25", "2024/2025" or "2024".</summary>
    public static bool IsSeason(string s) => SeasonText.IsMatch(Bind.Plain(s) ?? "");

    /// <summary>The season's first year, 0 for no season.</summary>
    public static int Season(string s)
    {
        var m = SeasonText.Match(Bind.Plain(s) ?? "");
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    /// <summary>A date of FM as the card writes it (d.M.yyyy, d/M/yyyy in English); text that is no
    /// date stays as it is.</summary>
    public static string DateText(string raw)
    {
        var d = PageMemory.ParseDate(raw) ?? FmDate(raw);
        return d == null ? (Bind.Plain(raw) ?? "").Trim()
            : d.Value.ToString(Plugin.German ? "d.M.yyyy" : "d/M/yyyy", CultureInfo.InvariantCulture);
    }

    static readonly string[][] Months =
    [
        ["jan"], ["feb"], ["mar", "mär", "mae", "mrz"], ["apr"], ["may", "mai"], ["jun"],
        ["jul"], ["aug"], ["sep"], ["oct", "okt"], ["nov"], ["dec", "dez"],
    ];

    static int Month(string word)
    {
        var w = word.ToLowerInvariant();
        for (int i = 0; i < 12; i++) if (Months[i].Any(w.StartsWith)) return i + 1;
        return 0;
    }

    /// <summary>The dates FM writes that PageMemory.ParseDate does not read: "2025-08-17",
    /// "Sun 17 Aug 2025", "So., 17. August 2025", "Aug 17, 2025".</summary>
    public static DateTime? FmDate(string raw)
    {
        var s = Bind.Plain(raw) ?? "";
        int y, mo, d;
        Match m;
        if ((m = Regex.Match(s, @"(\d{4})-(\d{1,2})-(\d{1,2})")).Success)
            (y, mo, d) = (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        else if ((m = Regex.Match(s, @"(\d{1,2})\.?\s+(\p{L}+)\.?,?\s+(\d{4})")).Success)
            (y, mo, d) = (int.Parse(m.Groups[3].Value), Month(m.Groups[2].Value), int.Parse(m.Groups[1].Value));
        else if ((m = Regex.Match(s, @"(\p{L}+)\.?\s+(\d{1,2}),?\s+(\d{4})")).Success)
            (y, mo, d) = (int.Parse(m.Groups[3].Value), Month(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        else return null;
        if (mo < 1 || d < 1 || d > 31 || y < 1 || y > 9999) return null;
        return new DateTime(y, mo, Math.Min(d, DateTime.DaysInMonth(y, mo)));
    }

    /// <summary>A rating as a number with the language's decimal mark ("7.12", "7,12"); "" where
    /// there is none.</summary>
    public static string Rating(string raw)
    {
        var m = Regex.Match(Bind.Plain(raw) ?? "", @"\d+(?:[.,]\d+)?");
        if (!m.Success || !double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
            || r <= 0 || r > 10) return "";
        return Plugin.German ? m.Value.Replace('.', ',') : m.Value.Replace(',', '.');
    }

    static double RatingOf(string cell)
        => double.TryParse(Rating(cell).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0;

    /// <summary>A count as FM writes it, all its numbers added: "30 (2)" gives 32, "1,234" 1234.</summary>
    static int Num(string s)
    {
        var t = Regex.Replace(Bind.Plain(s) ?? "", @"(?<=\d)[.,'](?=\d{3}(?!\d))", "");
        return Regex.Matches(t, @"\d+").Sum(m => int.TryParse(m.Value, out var n) ? n : 0);
    }

    static int Int(string s) => int.TryParse(new string((s ?? "").Where(char.IsDigit).ToArray()), out var n) ? n : 0;
}
