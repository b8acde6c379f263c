/*
 * Builds a career card from either FM's career totals (Quick) or the career's season rows (Full).
 * Both fill a Tally and then call Earn, which does the rest. Earn turns the tally into milestone
 * coins using role-dependent step thresholds. It reads the milestone lines into awards and won
 * titles, adds awards that the totals and seasons show on their own, and gives titles a tier by
 * competition size. Last, it sets the foils and the card tier. CardRules can replace any step
 * list; Explain and RuleKey read the same tables, so a change to Stones, StepsOf or Awards shows
 * up in both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxveVia;

/// <summary>
/// The card of a career: milestone coins by steps (card-rules.json may set its own), award and title
/// coins from FM's milestones, foils, and the tier: at least three coins at a tier or better.
/// </summary>
internal static partial class Career
{
    public enum Role { Keeper, Defender, Midfielder, Forward }

    /// <summary>The role a position plays for the steps: GK/TW keeper, ST/MS forward, D/V/WB/FV
    /// defender (DM is midfield), the rest midfield.</summary>
    public static Role RoleOf(string position, bool keeper)
    {
        var p = (Bind.Plain(position) ?? "").Trim().ToUpperInvariant();
        if (keeper || p.StartsWith("GK") || p.StartsWith("TW")) return Role.Keeper;
        // DM has to be tested before the defender prefixes, because "DM" also starts with D. For
        // example, "DMC" gives Midfielder, "DC" and "WBL" give Defender, and "AMR" or an empty
        // position fall through to Midfielder.
        if (p.StartsWith("DM")) return Role.Midfielder;
        if (p.StartsWith("ST") || p.StartsWith("MS")) return Role.Forward;
        return p.StartsWith("D") || p.StartsWith("V") || p.StartsWith("WB") || p.StartsWith("FV") || p.StartsWith("IV") || p.StartsWith("AV")
            ? Role.Defender : Role.Midfielder;
    }

    // The milestones: key, icon, name, word under the coin and what counts, each German and English.
    static readonly (string Key, string Icon, string De, string En, string WordDe, string WordEn, string GoalDe, string GoalEn)[] Stones =
    [
        ("apps", "shirt", "Spiele in der Karriere", "Career appearances", "Spiele", "Apps", "Pflichtspiele der ganzen Karriere", "Competitive games of the whole career"),
        ("goals", "ball", "Tore in der Karriere", "Career goals", "Tore", "Goals", "Tore der ganzen Karriere", "Goals of the whole career"),
        ("assists", "pass", "Vorlagen in der Karriere", "Career assists", "Vorlagen", "Assists", "Torvorlagen der ganzen Karriere", "Assists of the whole career"),
        ("cs", "wall", "Spiele zu null", "Clean sheets", "Zu null", "Clean", "Spiele ohne Gegentor (Torhüter)", "Games without conceding (keepers)"),
        ("potm", "rosette", "Spieler des Spiels", "Player of the match", "PotM", "PotM", "Auszeichnungen als Spieler des Spiels", "Player of the match awards"),
        ("seasons", "calendar", "Saisons", "Seasons", "Saisons", "Seasons", "Saisons mit Einsätzen", "Seasons with games"),
        ("clubs", "route", "Vereine", "Clubs", "Vereine", "Clubs", "Verschiedene Vereine der Karriere", "Different clubs of the career"),
        ("loyal", "home", "Vereinstreue", "Loyalty", "Treue", "Loyal", "Die meisten Saisons bei einem Verein", "Most seasons at one club"),
    ];

    /// <summary>
    /// Each list holds four ascending thresholds, one per tier from Bronze to Elite, as Explain
    /// names them. Keepers and defenders share the lowest goal and assist steps. Any key not listed
    /// here, in practice "loyal", gets [5, 8, 12, 16].
    /// </summary>
    static int[] StepsOf(string key, Role role) => key switch
    {
        "apps" => [100, 250, 400, 600],
        "goals" => role == Role.Forward ? [50, 100, 200, 300] : role == Role.Midfielder ? [25, 50, 100, 150] : [10, 25, 50, 80],
        "assists" => role == Role.Forward ? [20, 40, 80, 120] : role == Role.Midfielder ? [25, 50, 100, 150] : [10, 25, 50, 80],
        "cs" => [25, 75, 150, 250],
        "potm" => [5, 15, 30, 50],
        "seasons" => [5, 10, 15, 20],
        "clubs" => [3, 5, 8, 12],
        _ => [5, 8, 12, 16],
    };

    /// <summary>The role's milestones with their standard steps: keepers count clean sheets instead
    /// of goals and assists.</summary>
    public static IReadOnlyList<(string key, int[] steps, string icon)> StandardMilestones(Role role)
        => Stones.Where(s => role == Role.Keeper ? s.Key is not ("goals" or "assists") : s.Key != "cs")
            .Select(s => (s.Key, StepsOf(s.Key, role), s.Icon)).ToList();

    /// <summary>
    /// FirstOrDefault on a tuple array gives a default tuple with a null Key when nothing matches,
    /// so the Key pattern spots a miss and the key itself is returned. For example, "xyz" gives
    /// "xyz".
    /// </summary>
    public static string MilestoneName(string key, bool de)
        => Stones.FirstOrDefault(x => x.Key == key) is { Key: not null } s ? (de ? s.De : s.En) : key;

    /// <summary>
    /// This is the same lookup as MilestoneName, but it gives the short word under the coin.
    /// </summary>
    public static string MilestoneWord(string key, bool de)
        => Stones.FirstOrDefault(x => x.Key == key) is { Key: not null } s ? (de ? s.WordDe : s.WordEn) : key;

    // The awards: key, icon, name, what counts (German and English) and the tier of the first one.
    static readonly (string Key, string Icon, string De, string En, string GoalDe, string GoalEn, int Tier)[] Awards =
    [
        ("a:ballon", "world", "Weltfußballer", "Ballon d'Or", "Weltfußballer (Ballon d'Or)", "Ballon d'Or", 4),
        ("a:player", "medal", "Spieler des Jahres", "Player of the year", "Spieler des Jahres oder der Saison", "Player of the year or season", 3),
        ("a:talent", "sparkles", "Talent des Jahres", "Young player", "Nachwuchsspieler des Jahres", "Young player of the year", 2),
        ("a:team", "users", "Elf der Saison", "Team of the season", "In der Elf der Saison oder des Jahres", "In the team of the season or year", 2),
        ("a:scorer", "boot", "Torschützenkönig", "Top scorer", "Torschützenkönig eines Wettbewerbs", "Top scorer of a competition", 3),
        ("a:assists", "bootpass", "Vorlagenkönig", "Top assister", "Die meisten Vorlagen eines Wettbewerbs", "Most assists of a competition", 2),
        ("a:leagues", "flag", "Meister in mehreren Ligen", "Champion in several leagues", "Meistertitel in zwei oder mehr Ligen", "League titles in two or more leagues", 3),
        ("a:triple", "crown", "Triple", "Treble", "Meister, Pokal und internationaler Titel in einer Saison", "League, cup and an international title in one season", 4),
        ("a:double", "cups", "Double", "Double", "Meister und ein weiterer großer Titel in einer Saison", "The league and one more big title in one season", 3),
        ("a:torjaeger", "target", "Torjäger", "Goal machine", "Eine Saison mit 20 Toren (Mittelfeld 12, Abwehr 6)", "A season of 20 goals (midfield 12, defence 6)", 2),
        ("a:vorlagengeber", "key", "Vorlagengeber", "Playmaker", "Eine Saison mit 10 Vorlagen (Abwehr 6)", "A season of 10 assists (defence 6)", 2),
        ("a:notengarant", "chart", "Notengarant", "Mr Reliable", "Eine Saison mit Ø-Note ab 7,5 in 15 Spielen", "A season averaging 7.5 or better over 15 games", 2),
        ("a:goal500", "ballstar", "500. Tor", "500th goal", "500 Tore in der Karriere", "500 career goals", 3),
        ("a:goal1000", "ballstar", "1000. Tor", "1000th goal", "1000 Tore in der Karriere", "1000 career goals", 4),
        ("a:game500", "shirtstar", "500. Spiel", "500th game", "500 Spiele in der Karriere", "500 career games", 3),
        ("a:game1000", "shirtstar", "1000. Spiel", "1000th game", "1000 Spiele in der Karriere", "1000 career games", 4),
    ];

    // FM's milestone texts by award, first match wins (counted games and goals before titles).
    static readonly (string Key, Regex Match)[] AwardTexts =
    [
        ("a:goal1000", Rx(@"\b1\.?000(th|\.)?\s+(career\s+|karriere-?)?(goal|tor)")),
        ("a:goal500", Rx(@"\b500(th|\.)?\s+(career\s+|karriere-?)?(goal|tor)")),
        ("a:game1000", Rx(@"\b1\.?000(th|\.)?\s+(career\s+|karriere-?)?(game|match|appearance|spiel|einsatz|pflichtspiel)")),
        ("a:game500", Rx(@"\b500(th|\.)?\s+(career\s+|karriere-?)?(game|match|appearance|spiel|einsatz|pflichtspiel)")),
        ("a:ballon", Rx(@"ballon d.or|weltfußballer|world player of the year|the best fifa")),
        ("a:talent", Rx(@"young player|golden boy|talent des jahres|nachwuchs|newcomer|youngster")),
        ("a:player", Rx(@"player of the (year|season)|(spieler|fußballer) (des jahres|der saison)")),
        ("a:team", Rx(@"team of the (year|season)|(elf|team|mannschaft) (der saison|des jahres)")),
        ("a:scorer", Rx(@"top ?(goal)?scorer|golden boot|torschützenkönig|torschützenkrone|torjägerkanone")),
        ("a:assists", Rx(@"most assists|top assist|assist king|vorlagenkönig|meiste vorlagen")),
    ];

    /// <summary>
    /// Group 1 of each pattern captures the competition, and Title takes the first pattern that
    /// succeeds. Patterns 1 and 4 are the loose suffix forms, and Title accepts them only when the
    /// capture looks like a competition.
    /// </summary>
    static readonly Regex[] TitleTexts =
    [
        Rx(@"^(?:won|winners? of|champions? of|lifted)\s+(?:the\s+)?(.+?)(?:\s+(?:title|trophy))?$"),
        Rx(@"^(.+?)\s+(?:winners?|champions?|title)$"),
        Rx(@"^(?:gewinn|sieg|gewinner|sieger|meister|titel)\s+(?:des|der|im|in der|von)\s+(.+)$"),
        Rx(@"^(.+?)\s+(?:gewonnen|geholt)$"),
        Rx(@"^(.+?)-?(?:sieger|meister|titel)$"),
    ];
    /// <summary>
    /// Leagues, SuperCups, Abroad and Cups together classify a competition name. League() below
    /// accepts a league word only without a cup or international word, so "Champions League" and
    /// "League Cup" are not leagues.
    /// </summary>
    static readonly Regex Leagues = Rx(@"league|liga|division|serie a|ligue|eredivisie|premiership|championship|meisterschaft|süper lig|primeira|allsvenskan|eliteserien|superliga");
    static readonly Regex SuperCups = Rx(@"super ?cup|supercopa|supercoppa|supercoupe|community shield|trophée des champions|charity shield");
    static readonly Regex Abroad = Rx(@"champions league|europa|conference league|libertadores|sudamericana|club world cup|klub-wm|world cup|weltmeisterschaft|european championship|europameisterschaft|euro \d|copa américa|africa cup|asian cup|nations league|afc |caf |concacaf|uefa|fifa|olympi");
    /// <summary>
    /// This is tested against each milestone line's text, without its date, for the "flash" foil.
    /// </summary>
    static readonly Regex FinalGoal = Rx(@"(scor|goal|netted|tor|traf).*(final|finale)|(final|finale).*(scor|goal|tor|traf)");
    static readonly Regex Cups = Rx(@"cup|pokal|copa|coppa|coupe|taça|trophy|shield");

    static Regex Rx(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The competition a milestone text says was won, or null.</summary>
    static string Title(string text)
    {
        // Award lines never count as titles. For example, "Top scorer of the Premier League" stays
        // an award and is not read as a won league.
        if (AwardTexts.Any(a => a.Match.IsMatch(text))) return null;
        // "Won the Premier League" gives "Premier League" through pattern 0. "Lottery winner"
        // captures "Lottery" through the suffix pattern; that matches no competition word, so it
        // is rejected. Patterns 0, 2 and 3 accept any capture.
        foreach (var rx in TitleTexts)
            if (rx.Match(text.Trim()) is { Success: true } m && (Leagues.IsMatch(m.Groups[1].Value) || Cups.IsMatch(m.Groups[1].Value)
                || SuperCups.IsMatch(m.Groups[1].Value) || Abroad.IsMatch(m.Groups[1].Value) || rx != TitleTexts[1] && rx != TitleTexts[4]))
                return m.Groups[1].Value.Trim();
        return null;
    }

    /// <summary>The season (first year) of a milestone's date, 0 when it has none.</summary>
    static int SeasonOfDate(string date)
    {
        // A date in July or later belongs to the season that starts that year, and an earlier date
        // to the one before. For example, 15 March 2021 gives 2020 and 1 August 2021 gives 2021.
        // When neither parser reads the date, Season(date) decides.
        var d = PageMemory.ParseDate(date) ?? FmDate(date);
        return d is { } x ? (x.Month >= 7 ? x.Year : x.Year - 1) : Season(date);
    }

    /// <summary>What a card stands on, before the coins.</summary>
    sealed class Tally
    {
        /// <summary>
        /// Goals and Clean are both kept so that keepers can have clean-sheet coins. GoalSeasons,
        /// AssistSeasons and RatedSeasons are counts of qualifying seasons, and Earn turns each
        /// into one award.
        /// </summary>
        public int Apps, Goals, Clean, Assists, Potm, Seasons, Clubs, Loyal, GoalSeasons, AssistSeasons, RatedSeasons;
        public bool Keeper;
    }

    /// <summary>A card from FM's career totals alone (no seasons, no clubs).</summary>
    public static CardData Quick(int apps, int goals, int clean, bool keeper, int assists, int potm, int clubs, string position,
        bool german, List<string> milestones, List<string> keys = null)
    {
        // For a keeper, the card's Goals shows clean sheets while the tally keeps both. Quick
        // leaves Seasons, Loyal and the season counts at zero, so those milestones and awards
        // never come from it. It also passes null years, so every milestone line counts.
        var d = new CardData { Apps = apps, Goals = keeper ? clean : goals, Assists = assists, Keeper = keeper };
        Earn(d, new Tally { Apps = apps, Goals = goals, Clean = clean, Assists = assists, Potm = potm, Clubs = clubs, Keeper = keeper },
            position, german, milestones, keys, null);
        return d;
    }

    /// <summary>A card from the career's season rows (only those under you with the setting "mine").</summary>
    public static CardData Full(List<Row> rows, bool keeper, string position, bool german, List<string> milestones, List<string> keys)
    {
        // Cell gives "" for a missing or null cell, and Has checks for any digit. The column
        // indices used are: 0 season, 1 club, 2 loan text, 5 apps, 6 goals (clean sheets for a
        // keeper), 7 assists, 8 PotM and 9 rating.
        rows ??= new List<Row>();
        string Cell(Row r, int i) => i < r.Cells.Count ? r.Cells[i] ?? "" : "";
        bool Has(Row r, int i) => Cell(r, i).Any(char.IsDigit);
        // mine is always computed because the Mine* figures and mineYears need it. MineOnly only
        // decides whether the totals use it or all rows.
        var mine = rows.Where(UnderYou).ToList();
        var use = MineOnly ? mine : rows;
        var role = RoleOf(position, keeper);
        var d = new CardData { Keeper = keeper };
        var t = new Tally { Keeper = keeper };
        foreach (var r in use)
        {
            var apps = Num(Cell(r, 5));
            t.Apps += apps;
            t.Assists += Num(Cell(r, 7));
            t.Potm += Num(Cell(r, 8));
            if (keeper) t.Clean += Num(Cell(r, 6)); else t.Goals += Num(Cell(r, 6));
            // FM keeps these only for the seasons played in the game, the older ones show a dash.
            if (apps > 0 && !Has(r, 6)) d.GoalsKnown = false;
            if (apps > 0 && !Has(r, 7)) d.AssistsKnown = false;
        }
        d.Apps = t.Apps;
        d.Goals = keeper ? t.Clean : t.Goals;
        d.Assists = t.Assists;
        // Per season: apps, goals, assists, the rating weighted by apps.
        var seasons = use.GroupBy(r => Season(Cell(r, 0))).Select(g => (Year: g.Key, Apps: g.Sum(r => Num(Cell(r, 5))),
            Goals: keeper ? 0 : g.Sum(r => Num(Cell(r, 6))), Assists: g.Sum(r => Num(Cell(r, 7))),
            Rating: g.Sum(r => Num(Cell(r, 5))) is > 0 and var a ? g.Sum(r => RatingOf(Cell(r, 9)) * Num(Cell(r, 5))) / a : 0)).ToList();
        // Unlike the Years loop below, this count keeps a season key of 0 or below as a season of
        // its own.
        t.Seasons = d.Seasons = seasons.Count;
        // DefaultIfEmpty gives 0 for a career without rows, so Max does not throw.
        d.BestGoals = seasons.Select(s => s.Goals).DefaultIfEmpty().Max();
        d.BestAssists = seasons.Select(s => s.Assists).DefaultIfEmpty().Max();
        // Rows of the same season are summed across clubs first. So for a midfielder, 8 goals at
        // one club and 5 at another make 13, which reaches the threshold of 12 and counts as one
        // goal season.
        t.GoalSeasons = d.GoalSeasons = keeper ? 0 : seasons.Count(s => s.Goals >= (role == Role.Forward ? 20 : role == Role.Midfielder ? 12 : 6));
        // The threshold is 6 assists for defenders and keepers and 10 for everyone else.
        t.AssistSeasons = d.AssistSeasons = seasons.Count(s => s.Assists >= (role == Role.Defender || keeper ? 6 : 10));
        // The season rating is weighted by apps. For example, 10 apps at 7.8 and 6 apps at 7.0
        // give (78 + 42) / 16 = 7.5 over 16 apps, so the season counts.
        t.RatedSeasons = seasons.Count(s => s.Apps >= 15 && s.Rating >= 7.5);
        // Only rows with both a rating and apps are used. For example, 20 apps at 7.10 and 10 at
        // 7.40 give 216 / 30 = 7.20, shown as "7,20" in German; without such rows the average is
        // "–".
        var rated = use.Where(r => RatingOf(Cell(r, 9)) > 0 && Num(Cell(r, 5)) > 0).ToList();
        var weight = rated.Sum(r => Num(Cell(r, 5)));
        d.Avg = weight == 0 ? "–" : (rated.Sum(r => RatingOf(Cell(r, 9)) * Num(Cell(r, 5))) / weight)
            .ToString("0.00", CultureInfo.InvariantCulture).Replace('.', german ? ',' : '.');
        // Clubs in the order he first played for them, the newest last.
        var byClub = use.Where(r => Cell(r, 1).Trim().Length > 0).Reverse().GroupBy(r => Cell(r, 1).Trim(), StringComparer.OrdinalIgnoreCase).ToList();
        // Rows with a blank club are dropped, and names are grouped without regard to case.
        // Reversing before GroupBy orders the groups by their last row. With the newest row first,
        // as now below assumes, the newest club comes last. A club's id is the first positive
        // ClubId among its rows, otherwise PageMemory.ClubIdOf(name). The flag tells whether any
        // of its rows are under you.
        d.Clubs = byClub.Select(g => (g.Key, g.Select(r => r.ClubId).FirstOrDefault(i => i > 0) is > 0 and var id ? id : PageMemory.ClubIdOf(g.Key),
            g.Any(UnderYou))).ToList();
        t.Clubs = d.Clubs.Count;
        // The club with the most distinct seasons wins. Ties go to the earlier group because
        // OrderByDescending is stable. With no clubs, the default tuple gives a null Club and 0,
        // hence the ?? "" below.
        var loyal = byClub.Select(g => (Club: g.Key, N: g.Select(r => Season(Cell(r, 0))).Distinct().Count())).OrderByDescending(x => x.N).FirstOrDefault();
        t.Loyal = d.ClubSeasons = loyal.N;
        d.LoyalClub = loyal.Club ?? "";
        // With no rows, now is null, and so is the crest.
        var now = use.FirstOrDefault();
        d.Crest = now?.CrestPic?.Texture ?? now?.Crest;
        foreach (var g in use.GroupBy(r => Season(Cell(r, 0))).Where(g => g.Key > 0))
        {
            // A season's main club is its row with the most apps; on a tie, the first row wins.
            // The Years entry flags whether that club differs from now's club and whether any row
            // of the season mentions a loan in English or German.
            var main = g.OrderByDescending(r => Num(Cell(r, 5))).First();
            d.Years[g.Key] = (g.Sum(r => Num(Cell(r, 5))), keeper ? 0 : g.Sum(r => Num(Cell(r, 6))), now != null && !Same(Cell(main, 1), Cell(now, 1)),
                g.Any(r => Regex.IsMatch(Cell(r, 2), "loan|leihe|geliehen", RegexOptions.IgnoreCase)), Cell(main, 1));
        }
        // These always count the rows under you, whatever MineOnly says. Column 6 holds clean
        // sheets for a keeper.
        d.MineSeasons = mine.Select(r => Season(Cell(r, 0))).Distinct().Count();
        d.MineApps = mine.Sum(r => Num(Cell(r, 5)));
        d.MineGoals = mine.Sum(r => Num(Cell(r, 6)));
        // Under "mine" only the milestones of the seasons under you count.
        var mineYears = MineOnly ? mine.Select(r => Season(Cell(r, 0))).ToHashSet() : null;
        Earn(d, t, position, german, milestones, keys, mineYears);
        return d;
    }

    /// <summary>The coins, foils and tier of a tally and the career's milestones.</summary>
    static void Earn(CardData d, Tally t, string position, bool german, List<string> milestones, List<string> keys, HashSet<int> years)
    {
        var role = RoleOf(position, t.Keeper);
        var coins = new List<CardCoin>();
        foreach (var (key, standard, icon) in StandardMilestones(role))
        {
            var value = key switch
            {
                "apps" => t.Apps, "goals" => t.Goals, "assists" => t.Assists, "cs" => t.Clean, "potm" => t.Potm,
                "seasons" => t.Seasons, "clubs" => t.Clubs, _ => t.Loyal,
            };
            // The tier is the number of steps reached. For a forward with 120 goals on [50, 100,
            // 200, 300], that gives tier 2, Next 200 and Plaque 100.
            var steps = CardRules.Steps("m:" + key, role, standard);
            var tier = steps.Count(s => value >= s);
            if (tier == 0) continue;
            coins.Add(new CardCoin
            {
                Key = key, Tier = tier, N = 1, Value = value, Next = tier < 4 ? steps[tier] : 0, Plaque = steps[tier - 1],
                Icon = CardRules.Icon("m:" + key, tier, icon), Name = MilestoneName(key, german),
                Label = CardRules.Label("m:" + key, german, MilestoneWord(key, german)),
            });
        }
        // FM's milestones: awards by kind, titles by competition, each with its season.
        var awards = new Dictionary<string, List<(string Text, int Season)>>();
        var titles = new List<(string Comp, int Season, string Date)>();
        // Empty normalised lines are dropped and exact duplicates removed. Every remaining line
        // holds a '|' because NormMilestone always joins with one.
        var lines = (milestones ?? new List<string>()).Select(NormMilestone).Where(s => s.Length > 0).Distinct().ToList();
        foreach (var line in lines)
        {
            var cut = line.LastIndexOf('|');
            var (text, date) = (line[..cut], line[(cut + 1)..]);
            var season = SeasonOfDate(date);
            // With a year set, a line is skipped when its season is not in the set. That includes
            // undated lines, whose season comes from Season(date).
            if (years != null && !years.Contains(season)) continue;
            // A default tuple has a null Key, so a line matching no award falls through to title
            // parsing.
            if (AwardTexts.FirstOrDefault(a => a.Match.IsMatch(text)).Key is { } kind) Add(kind, text, season);
            else if (Title(text) is { } comp) titles.Add((comp, season, date));
        }
        // Creates each kind's list on its first entry.
        void Add(string kind, string text, int season)
        {
            if (!awards.TryGetValue(kind, out var l)) awards[kind] = l = new();
            l.Add((text, season));
        }
        // What the totals and seasons show by themselves.
        var goals = t.Keeper ? 0 : t.Goals;
        // A total only adds a kind that no milestone line already gave, so a "500th goal" line and
        // 500 counted goals make one award. Keepers' goals count as 0 here.
        foreach (var (kind, on) in new[] { ("a:goal500", goals >= 500), ("a:goal1000", goals >= 1000), ("a:game500", t.Apps >= 500), ("a:game1000", t.Apps >= 1000) })
            if (on && !awards.ContainsKey(kind)) Add(kind, "", 0);
        // Each qualifying season adds one award with no text and season 0, so these coins get no
        // detail lines.
        for (int i = 0; i < t.GoalSeasons; i++) Add("a:torjaeger", "", 0);
        for (int i = 0; i < t.AssistSeasons; i++) Add("a:vorlagengeber", "", 0);
        for (int i = 0; i < t.RatedSeasons; i++) Add("a:notengarant", "", 0);
        bool League(string c) => Leagues.IsMatch(c) && !Cups.IsMatch(c) && !Abroad.IsMatch(c);
        var leagues = titles.Where(x => League(x.Comp)).Select(x => x.Comp).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Leagues are compared without regard to case, and each distinct one adds an entry only
        // when there are at least two. For example, "Eredivisie" and "Premier League" give
        // a:leagues with n = 2.
        if (leagues.Count >= 2) foreach (var c in leagues) Add("a:leagues", c, 0);
        // Only titles with a known season above 0 can make a double or treble.
        var leagueYears = titles.Where(x => x.Season > 0 && League(x.Comp)).Select(x => x.Season).ToHashSet();
        foreach (var y in leagueYears)
        {
            var big = titles.Where(x => x.Season == y && !League(x.Comp) && !SuperCups.IsMatch(x.Comp)).ToList();
            // For example, league, national cup and Champions League in one season give a treble,
            // league and cup a double. League plus super cup alone gives nothing, because super
            // cups are filtered out.
            if (big.Any(x => Abroad.IsMatch(x.Comp)) && big.Any(x => !Abroad.IsMatch(x.Comp))) Add("a:triple", "", y);
            else if (big.Count > 0) Add("a:double", "", y);
        }
        foreach (var (key, icon, de, en, _, _, first) in Awards)
        {
            if (!awards.TryGetValue(key, out var got)) continue;
            var n = got.Count;
            // A rule's own steps count the awards, else the first one's tier and one up from the third.
            var tier = CardRules.Steps(key, role, null) is { } steps ? steps.Count(s => n >= s) : Math.Min(4, first + (n >= 3 ? 1 : 0));
            if (tier == 0) continue;
            var name = german ? de : en;
            coins.Add(new CardCoin
            {
                Key = key, Tier = tier, N = n, Value = n, Plaque = n > 1 ? n : 0, Icon = CardRules.Icon(key, tier, icon), Name = name,
                Label = CardRules.Label(key, german, CardStyles.Word(key, german) ?? name),
                Detail = string.Join("\n", got.Where(x => x.Text.Length > 0).Select(x => x.Text).Distinct().Take(6)),
            });
        }
        // Titles: big competitions gold, middle ones silver, small ones bronze, one up from the third
        // win; with steps of its own ("t:*") the number of wins decides.
        var titleSteps = CardRules.Steps("t:*", role, null);
        foreach (var g in titles.GroupBy(x => x.Comp, StringComparer.OrdinalIgnoreCase))
        {
            var comp = g.Key;
            // Size comes from the competition rank when PageMemory has a rank above 0: 4 or more
            // is gold, 2.5 or more silver, lower bronze. Without a rank, international titles are
            // gold, super cups bronze and others silver. For example, an unranked national cup won
            // three times gets 2 + 1 = tier 3.
            var id = PageMemory.CompIdOf(comp);
            var wins = g.Count();
            bool league = League(comp), super = SuperCups.IsMatch(comp), abroad = Abroad.IsMatch(comp);
            var rank = PageMemory.CompRank(id)?.Rank ?? 0;
            var size = rank > 0 ? (rank >= 4 ? 3 : rank >= 2.5 ? 2 : 1) : abroad ? 3 : super ? 1 : 2;
            var tier = titleSteps != null ? titleSteps.Count(s => wins >= s) : Math.Min(4, size + (wins >= 3 ? 1 : 0));
            if (tier == 0) continue;
            // The key uses the competition id when known, otherwise the lowercased name. The Cup
            // kind checks super cup before league before international. Detail shows season 2009
            // as "2009/10" and 1999 as "1999/00"; undated wins show their raw date, and empty ones
            // are dropped.
            coins.Add(new CardCoin
            {
                Key = "t:" + (id > 0 ? id.ToString(CultureInfo.InvariantCulture) : comp.ToLowerInvariant()), Tier = tier, N = wins, Value = wins,
                Plaque = wins > 1 ? wins : 0, CompId = id, Icon = "trophy", Name = comp,
                Cup = super ? "supercup" : league ? "league" : abroad ? "international" : "cup",
                Label = CardRules.Label("t:*", german, CardStyles.TitleWord(id > 0 ? id.ToString(CultureInfo.InvariantCulture) : comp, league, super, german)
                    ?? (league ? Loc.T("Meister", "Champion") : Loc.T("Sieger", "Winner"))),
                Detail = string.Join(" · ", g.Select(x => x.Season > 0 ? $"{x.Season}/{(x.Season + 1) % 100:00}" : x.Date).Where(x => x.Length > 0)),
            });
        }
        // OrderByDescending is stable, so coins of equal tier keep the order milestones, awards,
        // titles. Coins starts as a separate list with the same coins.
        d.AllCoins = coins.OrderByDescending(c => c.Tier).ToList();
        d.Coins = d.AllCoins.ToList();
        d.Tier = EarnedTier(d.AllCoins);
        // The foils, each for what the card editor says it is for.
        bool Won(string kind) => awards.ContainsKey(kind);
        var foils = new List<(string Id, bool On)>
        {
            ("ballon", Won("a:ballon")), ("blackgold", Won("a:ballon")),
            ("rainbow", titles.Any(x => Abroad.IsMatch(x.Comp)) || Won("a:triple")),
            ("stars", Won("a:player")),
            ("ember", awards.Where(a => a.Key is "a:scorer" or "a:assists").SelectMany(a => a.Value).Any(x => leagueYears.Contains(x.Season))),
            ("flash", lines.Any(l => FinalGoal.IsMatch(l[..l.LastIndexOf('|')]))),
            ("violet", coins.Count(c => c.Tier >= 4) >= 2),
            ("aurora", Won("a:talent")), ("frost", Won("a:team")),
            ("confetti", Won("a:double") || Won("a:triple")),
            ("lightning", t.Potm >= 50), ("laurel", t.Apps >= 500), ("cosmos", t.Seasons >= 15),
            ("critical", keys != null && PageMemory.LongInjuriesOf(keys) is { Count: > 0 }),
        };
        // Only foil ids that CardStyles knows reach the card.
        var known = CardStyles.FoilIds;
        d.Foils = foils.Where(f => f.On && known.Contains(f.Id)).Select(f => f.Id).ToList();
    }

    /// <summary>The tier the coins earn: the highest at which at least three coins stand (0-4).</summary>
    public static int EarnedTier(List<CardCoin> coins)
    {
        // Counting from the top, tiers [4, 3, 3, 1] give one coin at 4 and three at 3 or better,
        // so the result is 3. Null or fewer than three coins give 0.
        for (int t = 4; t > 0; t--)
            if ((coins?.Count(c => c.Tier >= t) ?? 0) >= 3) return t;
        return 0;
    }

    /// <summary>The rule key (card-rules.json) of a shared coin key: the clean model's is "m:cs", an
    /// award's detail ("a:scorer:league") goes under its kind.</summary>
    public static string RuleKey(string coinKey)
    {
        // Null becomes "". For "a:" keys the text is cut at the second colon, so "a:scorer:league"
        // gives "a:scorer". "a:scorer" itself and keys like "t:12" stay unchanged.
        var k = coinKey ?? "";
        if (k == "m:clean") return "m:cs";
        var second = k.StartsWith("a:", StringComparison.Ordinal) ? k.IndexOf(':', 2) : -1;
        return second > 0 ? k[..second] : k;
    }

    /// <summary>What a kind is earned for and its tiers, for the card editor; null for a key it does
    /// not know.</summary>
    public static (string goal, string tiers)? Explain(string key, bool de)
    {
        // The index is clamped to 0–4, and tier 0 gives "".
        string Tier(int t) => new[] { "", "Bronze", de ? "Silber" : "Silver", "Gold", "Elite" }[Math.Clamp(t, 0, 4)];
        // For example, the standard apps steps in English give "Bronze 100 · Silver 250 · Gold 400
        // · Elite 600".
        string Line(int[] s) => string.Join(" · ", s.Select((v, i) => Tier(i + 1) + " " + v));
        if (key == "t:*")
            return (de ? "Jeder gewonnene Titel, ein Abzeichen je Wettbewerb" : "Every title won, one badge per competition",
                CardRules.Steps(key, Role.Forward, null) is { } own ? Line(own) + (de ? " Siege" : " wins")
                : de ? "Große Wettbewerbe Gold, mittlere Silber, kleine Bronze; ab dem dritten Sieg eine Stufe höher"
                    : "Big competitions gold, middle ones silver, small ones bronze; one tier up from the third win");
        // Goals and assists get one line per outfield role, each with its role prefix; in English
        // the prefix is the enum name, such as "Forward: ". Other milestones get one line without
        // a prefix. Keeper steps are never listed.
        if (key != null && key.StartsWith("m:", StringComparison.Ordinal) && Stones.FirstOrDefault(s => s.Key == key[2..]) is { Key: not null } m)
        {
            var roles = m.Key is "goals" or "assists" ? new[] { Role.Forward, Role.Midfielder, Role.Defender } : new[] { Role.Forward };
            return (de ? m.GoalDe : m.GoalEn, string.Join("\n", roles.Select(r => (roles.Length > 1 ? (de
                ? r == Role.Forward ? "Sturm: " : r == Role.Midfielder ? "Mittelfeld: " : "Abwehr: "
                : r + ": ") : "") + Line(CardRules.Steps(key, r, StepsOf(m.Key, r))))));
        }
        // With steps of its own the line reads, for example, "Bronze 1 · Silver 3 times".
        // Otherwise it shows the first tier's name.
        if (Awards.FirstOrDefault(a => a.Key == key) is { Key: not null } w)
            return (de ? w.GoalDe : w.GoalEn, CardRules.Steps(key, Role.Forward, null) is { } own ? Line(own) + (de ? "-mal" : " times")
                : de ? $"{Tier(w.Tier)}; ab dem dritten Mal eine Stufe höher" : $"{Tier(w.Tier)}; one tier up from the third time");
        // Keys the tables don't hold, such as "t:12" or "m:xyz", give null.
        return null;
    }

    /// <summary>A milestone line as "title|date": tags and extra spaces gone, the date without its
    /// brackets; "" for a line without title or an unresolved FM key.</summary>
    public static string NormMilestone(string raw)
    {
        var s = Bind.Plain(raw) ?? "";
        var cut = s.LastIndexOf('|');
        var title = Regex.Replace(cut >= 0 ? s[..cut] : s, @"\s+", " ").Trim();
        var date = (cut >= 0 ? s[(cut + 1)..] : "").Trim().Trim('(', ')').Trim();
        // Text before the last '|' is the title, with whitespace runs collapsed. The date follows,
        // with brackets trimmed; without a '|', the whole text is the title and the date is empty.
        // For example, plain text "Won  the Cup | (12.5.2021)" gives "Won the Cup|12.5.2021".
        return title.Length == 0 || title.StartsWith("SI.", StringComparison.Ordinal) ? "" : title + "|" + date;
    }
}
