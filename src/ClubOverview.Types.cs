/*
 * Declares the shared state and plain data types for the club overview screen, all held in static
 * fields, so every use of the class sees the same dictionaries, lists and caches. Single lists
 * scalar binding paths, while each BindList.Feed pairs a list path with a short prefix and the
 * property paths read from every item, and Feeds gathers all seven feeds. Data holds a snapshot of
 * club values in named fields and in lists of Title, Person, Match, TableRow and Move, and its Key
 * method flattens that snapshot into one comparable string. The remaining fields hold colours,
 * English and German label sets, name-matching regexes, pitch coordinates and bookkeeping for
 * previews, reveals, career quicklooks and staff rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SI.Bindable;
using SI.Core;
using SI.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace IxveVia;

// hero 'Club Overview': a trimmed reimagining of the club screen.
internal static partial class ClubOverview
{
    // own state. hidden primaries stash their old display
    static readonly Dictionary<nint, (VisualElement e, StyleFloat old)> Hidden = new();

    static string _key = "";
    static string _club = "";
    /// <summary>
    /// A HashSet keeps each string once, so adding one that is already present changes nothing and
    /// Add returns false.
    /// </summary>
    static readonly HashSet<string> Logged = new();
    static readonly Dictionary<string, VisualElement> Probes = new();
    static readonly Dictionary<string, VisualElement> ListProbes = new();
    /// <summary>
    /// The value is a value tuple, so reading an entry gives a copy: changing slot or next means
    /// writing a whole new tuple back under the key.
    /// </summary>
    static readonly Dictionary<string, (int slot, float next)> Retries = new();

    // the hero's titles, as one batched declaration
    static readonly string[] Single =
    {
        "Club.Name", "Club.LongName", "Club.UniqueId", "Club.MainTeam.Nickname", "Club.YearFounded",
        "Club.Nation.Name", "Club.ReputationScope.DisplayString", "Club.Division.Name", "Club.Division.UniqueId",
        "Club.MainTeam.LeaguePositionString", "Club.MainTeam.Manager.Name", "Club.MainTeam.Manager.UniqueId",
        "Club.MainTeam.Manager.TotalGamesPlayed", "game.GameCurrentManager.Club.UniqueId", "game.GameName",
        "game.GameCurrentManager.Club.Name",
        "Club.MainTeam.NextFixture.FixtureNameWithOpponentPosition",
        "Club.MainTeam.LastFixture.FixtureNameWithOpponentPosition",
        "game.GameCurrentManager.TotalGamesWon", "game.GameCurrentManager.TotalGamesDrawn",
        "game.GameCurrentManager.TotalGamesLost", "game.GameCurrentManager.TotalGamesPlayed",
        "game.GameCurrentManager.CurrentClubTotalGamesPlayed", "game.GameCurrentManager.GamesInCharge",
        "game.GameCurrentManager.ClubTotalGamesPlayed",
        "Club.MainTeam.Manager.CurrentClubTotalGamesPlayed", "Club.MainTeam.Manager.GamesInCharge",
        "Club.MainTeam.Manager.ClubTotalGamesPlayed",
        // club page: identity, captain, season tickets, stadium and facilities
        "Club.MainTeam.Captain.Name", "Club.MainTeam.Captain.UniqueId", "Club.SeasonTicketHolders",
        "Club.MainTeam.Stadium.Name", "Club.MainTeam.Stadium.UniqueId", "Club.MainTeam.Stadium.TotalCapacity",
        "Club.MainTeam.Stadium.YearBuilt", "Club.MainTeam.Stadium.PitchDimensions",
        "Club.MainTeam.Stadium.City.Name", "Club.TrainingFacilityRating.Description",
        "Club.YouthFacilityRating.Description", "Club.CorporateFacilityRating.Description",
        "Club.MainTeam.Stadium.PitchCondition",
        "Club.MainTeam.Stadium.PitchCondition.Description", "Club.MainTeam.Stadium.PitchConditionString",
        "Club.DomesticDivision.CurrentYear.PropertyValue", "Club.DomesticDivision.CurrentYear.DisplayValue",
        // next match + last match + the three squad leaders:
        "Club.MainTeam.NextFixture.TeamOpponent.Name", "Club.MainTeam.NextFixture.TeamOpponent.Club.UniqueId",
        "Club.MainTeam.NextFixture.Competition.Name", "Club.MainTeam.NextFixture.Competition.ShortName",
        "Club.MainTeam.NextFixture.FixtureDate", "Club.MainTeam.NextFixture.KickoffTime",
        "Club.MainTeam.NextFixture.Stadium.Name", "Club.MainTeam.NextFixture.Stadium.UniqueId",
        "Club.MainTeam.NextFixture.Stadium.City.Name",
        "Club.MainTeam.NextFixture.HomeTeam.Club.UniqueId", "Club.MainTeam.NextFixture.ResultLinkable",
        "Club.MainTeam.NextFixture.ResultLinkableNoSpaces",
        "Club.MainTeam.LastFixture.ResultLinkableNoSpaces",
        "Club.MainTeam.LastFixture.Result", "Club.MainTeam.LastFixture.ResultLinkable",
        "Club.MainTeam.LastFixture.HomeTeam.Club.UniqueId", "Club.MainTeam.LastFixture.AwayTeam.Club.UniqueId",
        "Club.MainTeam.LastFixture.HomeTeam.Name", "Club.MainTeam.LastFixture.AwayTeam.Name",
        "Club.MainTeam.LastFixture.Competition.ShortName", "Club.MainTeam.LastFixture.FixtureDate",
        "Club.MainTeam.LastFixture.Stadium.Name", "Club.MainTeam.LastFixture.Stadium.UniqueId",
        "Club.MainTeam.LastFixture.HomeExpectedGoals",
        "Club.MainTeam.LastFixture.AwayExpectedGoals", "Club.MainTeam.LastFixture.Attendance",
        "Club.MainTeam.TopGoalscorerPlayer.Player.Name",
        "Club.MainTeam.TopGoalscorerPlayer.StatValue", "Club.MainTeam.MostAssistsPlayer.Player.Name",
        "Club.MainTeam.MostAssistsPlayer.StatValue", "Club.MainTeam.HighestAverageRatingPlayer.Player.Name",
        "Club.MainTeam.HighestAverageRatingPlayer.StatValue",
        // the club news lead
        "Human.HumanTeamNewsHeadline.Headline",
        "Human.HumanTeamNewsHeadline.Title", "Human.HumanTeamNewsHeadline.Subject",
    };

    /// <summary>
    /// The list path here starts with lowercase "club." while the scalar paths in Single start with
    /// "Club.", so the two sets are not interchangeable as written.
    /// </summary>
    static readonly BindList.Feed Honours = new()
    {
        ListPath = "club.HistoryHonours.HistoryHonoursList", Prefix = "jmcoh",
        Props = new[] { "Competition.Name", "Competition.ShortName", "Competition.UniqueId",
            "Competition.Reputation", "Competition.IsInternational", "Competition.TrophyType",
            "Competition.Trophy", "Competition.CompetitionType", "Winners.Count", "Winners.Years", "StageName" }
    };
    /// <summary>
    /// Both season figures such as Goals and career totals such as TotalCareerClubGoals are
    /// requested per player, and they fill the matching fields on Person.
    /// </summary>
    static readonly BindList.Feed Squad = new()
    {
        ListPath = "club.MainTeam.Players", Prefix = "jmcop",
        Props = new[] { "Name", "UniqueId", "BestPositionShortString", "SquadNumber", "Nation.UniqueId",
          // the season + career block
          "Appearances", "Goals", "Assists", "AverageRating", "CleanSheets",
          "TotalCareerClubAppearances", "TotalCareerLeagueAppearances", "TotalCareerClubGoals",
          "TotalCareerLeagueGoals", "TotalCareerLeagueCleanSheets", "TotalCareerLeagueAssists",
          "TotalCareerLeaguePlayerOfTheMatchAwards", "PlayerCareerClubCount",
          "CareerMilestonesSummary.MostSignificantMilestoneString" }
    };
    static readonly BindList.Feed Staff = new()
    {
        ListPath = "club.MainTeam.StaffAllList", Prefix = "jmcos",
        Props = new[] { "Name", "UniqueId", "PrimaryClubJob", "PrimaryClubJob.Name", "JobString", "Nation.UniqueId" }
    };
    /// <summary>
    /// Fixtures and Table are the only feeds that set Vars (name and int pairs) and Flags (name and
    /// bool pairs), and the others leave both unset.
    /// </summary>
    static readonly BindList.Feed Fixtures = new()
    {
        ListPath = "club.MainTeam.FixtureList", Prefix = "jmcof",
        Vars = new (string, int)[] { ("previousamount", -1), ("futureamount", -1), ("yearindex", 0) },
        Flags = new[] { ("fixturepadding", false) },
        Props = new[] { "Result", "ResultLinkable", "ResultLinkableNoSpaces", "FixtureNameWithOpponentPosition",
            "HomeTeam.Club.UniqueId", "AwayTeam.Club.UniqueId", "HomeTeam.Name", "AwayTeam.Name", "FixtureDate",
            "KickoffTime", "Competition.ShortName", "HomeExpectedGoals", "AwayExpectedGoals" }
    };
    /// <summary>
    /// The table asks for position, points and goal difference twice under different names,
    /// TablePosition and LeaguePosition, LeaguePoints and Points, LeagueGoalDifference and
    /// GoalDifference.
    /// </summary>
    static readonly BindList.Feed Table = new()
    {
        ListPath = "club.MainTeam.Division.CurrentStage.LeagueTable", Prefix = "jmcot",
        Vars = new (string, int)[] { ("leaguetabletype", 0) },
        // extended-columns: the points + goal-difference columns
        Flags = new[] { ("extended-columns", true) },
        Props = new[] { "TablePosition", "LeaguePosition", "Team.Name", "Team.Club.UniqueId",
            "LeaguePoints", "LeagueGoalDifference", "LeagueGamesPlayed",
            "Points", "GoalDifference" }
    };
    /// <summary>
    /// Name, Person.Name and Player.Name are all requested side by side, as are two id paths and
    /// three fee paths, so several spellings of the same value are read for each transfer.
    /// </summary>
    static readonly BindList.Feed TransIn = new()
    {
        ListPath = "club.DomesticDivision.SeasonTransferInfo.SeasonTransfersInPlayers", Prefix = "jmcoi",
        Props = new[] { "Name", "Person.Name", "Player.Name", "Person.UniqueId", "Player.UniqueId",
            "Fee", "FeeString", "TransferFee", "Date", "SellingClub.Name" }
    };
    /// <summary>
    /// Same property list as TransIn except the last entry, which names the buying club instead of
    /// the selling club.
    /// </summary>
    static readonly BindList.Feed TransOut = new()       // sales
    {
        ListPath = "club.DomesticDivision.SeasonTransferInfo.SeasonTransfersOutPlayers", Prefix = "jmcoo",
        Props = new[] { "Name", "Person.Name", "Player.Name", "Person.UniqueId", "Player.UniqueId",
            "Fee", "FeeString", "TransferFee", "Date", "BuyingClub.Name" }
    };
    /// <summary>
    /// Gathers the seven feeds in a fixed order; a new Feed field that is not added here is left
    /// out of anything that walks this array.
    /// </summary>
    static readonly BindList.Feed[] Feeds = { Honours, Squad, Staff, Fixtures, Table, TransIn, TransOut };

    /// <summary>
    /// Unity Color channels run from 0 to 1, and with three arguments alpha is 1, so in this block
    /// only BoxBg is translucent.
    /// </summary>
    static readonly Color Gold   = new(0.914f, 0.753f, 0.165f);   // #E9C02A
    static readonly Color Tx     = new(0.929f, 0.910f, 0.875f);
    static readonly Color Mu     = new(0.663f, 0.635f, 0.588f);
    static readonly Color Dim    = new(0.435f, 0.412f, 0.373f);
    static readonly Color BoxBg   = new(0.071f,0.063f,0.055f, 0.75f);  // the inset body box
    static readonly Color Solid   = new(0.149f,0.141f,0.133f);   // the opaque panel both boxes stack on
    static readonly Color HeadBg  = new(0.122f,0.118f,0.110f);   // table + squad headers
    static readonly Color Cream   = new(0.949f, 0.922f, 0.867f); // chips & values
    static readonly Color Box2    = new(0.18f, 0.169f, 0.157f);  // box 2
    static readonly Color Win     = new(0.561f, 0.851f, 0.627f); // W badge
    static readonly Color Even    = new(0.890f, 0.796f, 0.416f); // D badge
    static readonly Color Loss    = new(0.933f, 0.541f, 0.463f); // L badge

    /// <summary>
    /// English and German spellings of the same label sit together, so a match against any entry
    /// works in either language.
    /// </summary>
    static readonly string[] FirstTeam = { "First Team", "Profimannschaft", "1. Mannschaft", "Erste Mannschaft" };
    /// <summary>
    /// Same idea as FirstTeam: several English and German names for the fixture schedule, any of
    /// which counts as a match.
    /// </summary>
    static readonly string[] Schedule = { "Fixture Schedule", "Fixtures", "Schedule", "Spielplan", "Termine" };

    // national-team and cup competitions, told apart by name
    static readonly Regex NationsComp = new(
        "world cup|weltmeisterschaft|european championship|europameisterschaft|\\beuro\\b|nations|copa am[eé]rica|african|asian|gold cup|olympi",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Case-insensitive; only cup is wrapped in \b word boundaries, so pokal, copa or super also
    /// match inside longer words such as DFB-Pokal or Supercoppa. A name like World Cup matches
    /// both this and NationsComp, so the result depends on which regex a caller tests first.
    /// </summary>
    static readonly Regex CupComp = new(
        "\\bcup\\b|pokal|copa|coppa|coupe|ta[cç]a|beker|trophy|trofeo|shield|super",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Texture2D objects hold native memory that garbage collection alone does not free, so
    /// textures stay alive while they are kept here.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Grads = new();
    /// <summary>
    /// Four game counters, each given first for game.GameCurrentManager and then for
    /// Club.MainTeam.Manager; every one of these eight paths also appears in Single.
    /// </summary>
    static readonly string[] GamePaths = {
        "game.GameCurrentManager.TotalGamesPlayed", "Club.MainTeam.Manager.TotalGamesPlayed",
        "game.GameCurrentManager.GamesInCharge", "Club.MainTeam.Manager.GamesInCharge",
        "game.GameCurrentManager.ClubTotalGamesPlayed", "Club.MainTeam.Manager.ClubTotalGamesPlayed",
        "game.GameCurrentManager.CurrentClubTotalGamesPlayed", "Club.MainTeam.Manager.CurrentClubTotalGamesPlayed" };
    /// <summary>
    /// Eleven slots of a 4-2-3-1, x and y as fractions of the pitch, with y 0.10 for the striker
    /// and 0.90 for the keeper, so the attack is at the top. DM and DC each appear twice, so
    /// looking up a slot by position label alone finds more than one entry.
    /// </summary>
    static readonly (string pos, float x, float y)[] F4231 =
    {
        ("ST", .50f, .10f), ("AML", .15f, .30f), ("AMC", .50f, .30f), ("AMR", .85f, .30f),
        ("DM", .31f, .50f), ("DM", .69f, .50f), ("DL", .12f, .70f), ("DC", .37f, .71f),
        ("DC", .63f, .71f), ("DR", .88f, .70f), ("GK", .50f, .90f),
    };
    static readonly Dictionary<int, float> ElevenSince = new();

    /// <summary>
    /// One honours entry; the integer fields default to 0 and the names to empty strings.
    /// </summary>
    sealed class Title
    {
        public int Id; public int Count; public int Rep; public int Last; public int Index; public int Trophy;
        public bool Intl;
        public string Name = ""; public string Short = "";
    }
    /// <summary>
    /// Used for both players and staff, since Data.Squad and Data.Staff are both
    /// List&lt;Person&gt;; player stats and Job sit side by side and a given row may fill only some
    /// of them.
    /// </summary>
    sealed class Person
    {
        public int Id; public int Nation; public int Apps; public int Goals; public int Assists; public int Clean; public int Index;
        public int CApps; public int CGoals; public int CClean; public int CAst; public int CPotm; public int CClubs;
        public double Rating;
        public string Name = ""; public string Pos = ""; public string Number = ""; public string Job = "";
        public string Top = ""; public string Band = "";
    }
    /// <summary>
    /// For, Against and the two expected-goals values default to -1, while every other number here
    /// defaults to 0.
    /// </summary>
    sealed class Match
    {
        public int OppId; public int Index;
        public bool Home; public bool Played;
        public string Opp = ""; public string Date = ""; public string Time = ""; public string Comp = ""; public string Result = "";
        public int For = -1; public int Against = -1;
        public double XgFor = -1d; public double XgAgainst = -1d;
    }
    /// <summary>
    /// One league table line, holding position, club id, points and goal difference.
    /// </summary>
    sealed class TableRow
    {
        public int Pos; public int ClubId; public int Points; public int Gd; public int Index;
        public string Name = "";
    }
    /// <summary>
    /// One transfer; In marks the direction, although Data also keeps buys and sales in separate In
    /// and Out lists.
    /// </summary>
    sealed class Move
    {
        public int Index; public int Id;
        public bool In;
        public string Name = ""; public string Fee = ""; public string Club = "";
    }
    /// <summary>
    /// The whole snapshot of club values; every string and list field starts non-null, so Key can
    /// run on a fresh instance without null checks.
    /// </summary>
    sealed class Data
    {
        public int Id; public int DivId; public int ManagerId; public int CaptainId; public int StadiumId;
        public int Capacity; public int Tickets; public int NextOppId; public int NextStadiumId;
        public bool NextHome; public bool HasNext;
        public int LastHomeId; public int LastAwayId; public int LastStadiumId;
        public int FacesReady; public int PitchCond; public int Games;

        // everything the painted card depends on, as one comparable string
        public string Key()
        {
            // Values are appended one after another, with '|' only before each list entry, so the
            // result is meant for equality comparison and not for parsing back.
            var sb = new StringBuilder();
            // FacesReady comes first, so a change in that count alone gives a new key.
            sb.Append(FacesReady).Append('|');
            // GraphicsIndex.Ready and StadiumTable.Ready are outside this object, so the key can
            // change while the club data stays the same.
            sb.Append(GraphicsIndex.Ready).Append(StadiumTable.Ready).Append(StadiumId).Append(NextStadiumId).Append(LastStadiumId);
            // Each facility adds its kind and value, so adding, dropping or reordering facilities
            // changes the key.
            foreach (var (kind, value) in Facilities) sb.Append('|').Append(kind).Append(value);
            // Plugin.German is included, so switching language gives a new key even with identical
            // data. Top entries are joined as Item1+Item2 with commas; Top is initialised to an
            // empty array, which Select and Join accept.
            sb.Append(Plugin.German).Append(Name).Append(Id).Append(Founded).Append(Nation).Append(Rep).Append(Division)
              .Append(LeaguePos).Append(Manager).Append(Captain).Append(StadiumName).Append(Capacity).Append(Tickets)
              .Append(Training).Append(Youth).Append(Corporate).Append(Pitch2).Append(PitchCond)
              .Append(NextOpp).Append(NextDate).Append(NextTime).Append(NextStadium)
              .Append(LastResult).Append(LastHome).Append(LastAway).Append(LastXgFor).Append(News)
              .Append(string.Join(",", Top.Select(t => t.Item1 + t.Item2)));
            // Only Id, Count, Rep and Last go in per title, so a field the painted card reads but
            // that is left out here will not produce a new key.
            foreach (var t in Titles) sb.Append('|').Append(t.Id).Append(t.Count).Append(t.Rep).Append(t.Last);
            // Rating is a double, appended with the current culture's number format.
            foreach (var p in Squad) sb.Append('|').Append(p.Id).Append(p.Apps).Append(p.Pos).Append(p.Rating).Append(p.CApps).Append(p.Top);
            sb.Append('|').Append(Games).Append(Pref);
            // Staff entries add only Id and Job.
            foreach (var s in Staff) sb.Append('|').Append(s.Id).Append(s.Job);
            // Each fixture adds opponent, result and date, so a result filled in after a match
            // changes the key.
            foreach (var m in Fixtures) sb.Append('|').Append(m.Opp).Append(m.Result).Append(m.Date);
            foreach (var r in Table) sb.Append('|').Append(r.Pos).Append(r.Name).Append(r.Points);
            // Buys come before sales, each adding only Name and Fee.
            foreach (var mv in In.Concat(Out)) sb.Append('|').Append(mv.Name).Append(mv.Fee);
            return sb.ToString();
        }

        public string Name = ""; public string Long = ""; public string Nick = ""; public string Founded = "";
        public string Nation = ""; public string Rep = ""; public string Division = ""; public string LeaguePos = "";
        public string Manager = ""; public string Captain = ""; public string StadiumName = ""; public string StadiumYear = "";
        public string Pitch = ""; public string City = ""; public string Training = ""; public string Youth = "";
        public string Corporate = ""; public string Pitch2 = "";
        public string NextOpp = ""; public string NextComp = ""; public string NextDate = ""; public string NextTime = "";
        public string NextStadium = ""; public string NextCity = "";
        public string LastResult = ""; public string LastHome = ""; public string LastAway = ""; public string LastComp = "";
        public string LastDate = ""; public string LastStadium = ""; public string LastAttendance = "";
        public double LastXgFor = -1d; public double LastXgAgainst = -1d;
        public string News = "";
        /// <summary>
        /// Starts as an empty array, not null, because Key calls Select on it.
        /// </summary>
        public (string, string)[] Top = Array.Empty<(string, string)>();
        public List<Title> Titles = new();
        public List<Person> Squad = new();
        public List<Person> Staff = new();
        public List<Match> Fixtures = new();
        public List<TableRow> Table = new();
        public List<Move> In = new();
        public List<Move> Out = new();
        public List<(string, string)> Facilities = new();
        public string Pref = "";
    }
    /// <summary>
    /// The only internal nested type here, so unlike the private ones it can be used elsewhere in
    /// the assembly.
    /// </summary>
    internal sealed class TicketInfo
    {
        public int HomeId; public int AwayId;
        public Texture2D? Picture;
        public string Comp = ""; public string Time = ""; public string Date = ""; public string Ground = "";
        public string HomeName = ""; public string AwayName = ""; public string Chip = "";
        /// <summary>
        /// C1 and C2 are opaque defaults that apply until something overwrites them.
        /// </summary>
        public Color C1 = new(0.65f, 0f, 0.27f);
        public Color C2 = new(0.36f, 0f, 0.15f);
        /// <summary>
        /// Reads the static HeadBg when each instance is created, so Notch starts with that colour.
        /// </summary>
        public Color Notch = HeadBg;
        /// <summary>
        /// The readonly modifier fixes only the list reference; entries can still be added and
        /// removed.
        /// </summary>
        public readonly List<(string, string, float)> Stub = new();
    }

    /// <summary>
    /// The default! initialisers only silence nullable warnings; Card, Tpl, Spot, Name and Person
    /// are null until assigned.
    /// </summary>
    sealed class PreviewSpot
    {
        public VisualElement Card = default!;
        public VisualElement Tpl = default!;
        public BindingRemapper Spot = default!;
        public int Index; public int Id; public string Name = default!;
        public bool Bound; public bool Laid; public float Since;
        /// <summary>
        /// A delegate rather than a stored value, so the TypedValue is produced each time it is
        /// invoked.
        /// </summary>
        public System.Func<TypedValue> Person = default!;
    }
    static readonly List<PreviewSpot> Previews = new();
    /// <summary>
    /// Each tuple pairs a card with a position label and an id.
    /// </summary>
    static readonly List<(VisualElement card, string pos, int id)> Elevens = new();
    static readonly HashSet<int> FaceTried = new();

    // --- the open reveal (pop) --------------------------------------------
    const float RestBeforeOpen = 0.18f;
    /// <summary>
    /// Keeps the earlier translate, scale, transform origin, opacity and visibility of the card and
    /// body next to the elements themselves, along with timing, the Vector2 values Pin and Last,
    /// and a Still counter.
    /// </summary>
    sealed class Open
    {
        public VisualElement Card = default!; public VisualElement Target = default!; public SI.Bindable.Tooltip Tip = default!;
        public StyleTranslate Old;
        public string Name = default!;
        public StyleScale OldScale;
        public StyleTransformOrigin OldOrigin;
        public StyleScale RootScale;
        public bool Silent;
        public int Id;
        public float Until;
        public StyleFloat Fade;
        public StyleEnum<Visibility> Vis;
        public VisualElement Body = default!; public StyleTranslate BodyOld;
        public Vector2 Pin; public Vector2 Last; public int Still;
        public bool Pinned; public Translate Ours;

    }
    /// <summary>
    /// Pairs each list element with a StyleLength captured for it.
    /// </summary>
    static readonly List<(VisualElement List, StyleLength Old)> Grown = new();   // desired inline sizes
    /// <summary>
    /// One tuple per target, holding earlier translate, scale and origin plus a float At.
    /// </summary>
    static readonly List<(VisualElement Target, StyleTranslate Old, StyleScale OldScale, StyleTransformOrigin OldOrigin, float At)> Pending = new();

    sealed class Way { public string? Name; public VisualElement? Host; public Career.ListSet Lists = default!; public bool Outer; }
    // --- the career-list quicklook -----------------------------------------
    sealed class CareerJob { public readonly List<Way> Ways = new(); public int Stones = -1; public float Started; public float RowsAt; public float StonesAt;
        /// <summary>
        /// Stones starts at -1, unlike the other numeric fields, and By, Rows, Pos and Name are
        /// null until assigned.
        /// </summary>
        public string Pos = default!; public string Name = default!; public List<Career.Row> Rows = default!; public Way By = default!;
        public bool Quiet; }

    /// <summary>
    /// String keys map to an int and a list of strings.
    /// </summary>
    static readonly Dictionary<string, (int, List<string>)> QuickLooks = new();
    static readonly Dictionary<string, CareerJob> CareerJobs = new();
    /// <summary>
    /// Each entry keeps a signature string, a tier, a list of strings and an app count under one
    /// key.
    /// </summary>
    static readonly Dictionary<string, (string Sig, int Tier, List<string> Foils, int Apps)> FullLooks = new();
    /// <summary>
    /// A set, so each key is recorded once however often it is added.
    /// </summary>
    static readonly HashSet<string> CareerFailed = new();
    static readonly Dictionary<string, string> ArchiveSigs = new();
    // staff jobs in display order, English and German names
    static readonly string[][] JobOrder =
    {
        new[] { "director of football", "sportdirektor" },
        new[] { "technical director", "technischer direktor" },
        new[] { "assistant manager", "co-trainer" },
        new[] { "head of performance", "leiter leistungsanalyse" },
        new[] { "head of medicine", "chefarzt" },
        new[] { "head of youth", "nachwuchsleiter", "jugendleiter" },
        new[] { "chief scout", "chefscout" },
        new[] { "goalkeeping coach", "torwarttrainer" },
        new[] { "first-team coach", "trainer" },
        new[] { "chairman", "präsident" },
    };

    /// <summary>
    /// One staff line, linking its element to the index, id, nation, name and job it shows.
    /// </summary>
    sealed class StaffRow { public VisualElement Row = default!; public int Index; public int Id; public int Nation; public string Name = ""; public string Job = ""; }
    static readonly List<StaffRow> StaffRows = new();
    /// <summary>
    /// Keyed by int, with one StaffInfo per key and its elements created lazily as nullables.
    /// </summary>
    static readonly Dictionary<int, StaffInfo> StaffInfos = new();
    sealed class StaffInfo
    {
        public VisualElement? Probes;
        public VisualElement? Attrs;  public float AttrsAt; public bool Checked;
    }
    static string _staffKey = "";
    /// <summary>
    /// Each entry has a set number, German and English labels, and alternative attribute keys. The
    /// set numbers run from 0 to 3 in ascending blocks (10, 5, 6 and 2 entries) and line up with
    /// the four names in StaffGroupDe and StaffGroupEn, e.g. set 2 is Wissen and Knowledge.
    /// </summary>
    static readonly (int set, string de, string en, string[] keys)[] StaffAttrs =
    {
        (0, "Angriff", "Attacking", new[] { "Attacking", "CoachingAttacking" }),
        (0, "Verteidigung", "Defending", new[] { "Defending", "CoachingDefending" }),
        (0, "Fitness", "Fitness", new[] { "Fitness", "CoachingFitness" }),
        (0, "TW-Spieleröffnung", "GK Distribution", new[] { "GoalkeeperDistribution", "GoalkeepingDistribution" }),
        (0, "TW-Fangen", "GK Handling", new[] { "GoalkeeperHandling", "GoalkeepingHandling" }),
        (0, "TW-Paraden", "GK Shot Stopping", new[] { "GoalkeeperShotStopping", "GoalkeepingShotStopping" }),
        (0, "Mentales", "Mental", new[] { "CoachingMental", "Mental" }),
        (0, "Taktik", "Tactical", new[] { "CoachingTactical", "Tactical" }),
        (0, "Technik", "Technical", new[] { "CoachingTechnical", "Technical" }),
        (0, "Jugendarbeit", "Working with Youngsters", new[] { "WorkingWithYoungsters" }),
        (1, "Anpassungsfähigkeit", "Adaptability", new[] { "Adaptability" }),
        (1, "Entschlossenheit", "Determination", new[] { "Determination" }),
        (1, "Disziplin", "Level of Discipline", new[] { "LevelOfDiscipline", "Discipline" }),
        (1, "Menschenführung", "Man Management", new[] { "ManManagement" }),
        (1, "Motivation", "Motivating", new[] { "Motivating" }),
        (2, "Spielerfähigkeit", "Judging Player Ability", new[] { "JudgingPlayerAbility" }),
        (2, "Spielerpotenzial", "Judging Player Potential", new[] { "JudgingPlayerPotential" }),
        (2, "Staff beurteilen", "Judging Staff Ability", new[] { "JudgingStaffAbility" }),
        (2, "Verhandeln", "Negotiating", new[] { "Negotiating" }),
        (2, "Taktikwissen", "Tactical Knowledge", new[] { "TacticalKnowledge" }),
        (2, "Datenanalyse", "Analysing Data", new[] { "AnalysingData", "DataAnalysis" }),
        (3, "Physiotherapie", "Physiotherapy", new[] { "Physiotherapy" }),
        (3, "Sportwissenschaft", "Sports Science", new[] { "SportsScience" }),
    };
    /// <summary>
    /// Same order as StaffGroupEn, one name per set number used in StaffAttrs.
    /// </summary>
    static readonly string[] StaffGroupDe = { "Training", "Mental", "Wissen", "Medizin" };
    static readonly string[] StaffGroupEn = { "Coaching", "Mental", "Knowledge", "Medical" };
    /// <summary>
    /// A list of attribute and role path names.
    /// </summary>
    static readonly string[] StaffDiag = { "AttributesBlockInitialTabSelection", "AttributesBlockInitialStaffSelection", "AttributesCoachingMental", "AttributesCoaching", "StaffRoles", "StaffRoles.CoachingStaffRoles", "JobType", "PrimaryClubJob" };
    static float _staffBlockAt = -100f;
    /// <summary>
    /// Each entry pairs a property path, which may be nested such as
    /// FullContract.Wage.DisplayValue, with its German and English label.
    /// </summary>
    static readonly (string a, string de, string en)[] StaffFacts =
    {
        ("Age", "Alter", "Age"),
        ("FullContract.Wage.DisplayValue", "Gehalt", "Wage"),
        ("FullContract.EndDateShortText", "Vertrag bis", "Contract until"),
        ("Personality", "Persönlichkeit", "Personality"),
        ("Reputation", "Ruf", "Reputation"),
        ("CoachingBadges.CoachingQualificationBadgeString", "Lizenz", "Badge"),
        ("PreferredFormationString", "Formation", "Formation"),
        ("MostLikelyTacticalStyle", "Spielstil", "Tactical style"),
    };
    static float _staffTableAt = -100f;

    /// <summary>
    /// Groups a BindingRemapper with two elements, an index, two float times and a string key.
    /// </summary>
    sealed class BindingRemapperBox
    {
        public BindingRemapper Holder = default!;
        public VisualElement Block = default!;
        public VisualElement Own = default!;
        public int Index; public float Since; public float NextPaint;
        public bool Set; public bool Rows;
        public string OwnKey = "";
    }
}
