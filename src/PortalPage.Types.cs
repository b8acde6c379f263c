/*
 * Holds the home page's shared state and data model. The model classes (messages, filter tabs,
 * stories, fixtures, table rows, training days and their sessions) are gathered in one Data
 * object, which the scan fills. Lookup tables turn FM's English inbox tags and training kinds into
 * German labels and icon names, and a colour palette sits beside them. Caches keep FM elements the
 * page has hidden, built boxes and gradients. Report reads a filled Data and writes a one-line
 * summary to the plugin log, keeping the log short by skipping repeats and stopping after eight
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FM.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    /// <summary>
    /// The home page, rearranged: next match, inbox, news, fixtures, table, budgets, training week and
    /// Data Hub, each in a box of its own.
    /// </summary>
    internal static partial class PortalPage
    {
        /// <summary>
        /// Writes a compact summary of a filled Data to the plugin log. next and mine may be null,
        /// so through ?. their fields print as empty text rather than throwing.
        /// </summary>
        static void Report(Data d)
        {
            var next = NextFx(d);
            var mine = MyRow(d);
            var report = $"Inbox {d.Msgs.Count} letters ({d.Msgs.Count(m => m.Unread)} unread, filters {d.Tabs.Count}), news {(d.Lead != null ? 1 : 0)}+{d.Stories.Count}, " +
                         $"fixtures {d.Fixtures.Count} (next {next?.Date} {next?.Club} {next?.Venue}), table {d.Table.Count} rows (you {mine?.Pos}.), " +
                         $"budgets '{d.TransferFree}'/'{d.WageFree}', training {d.Week.Count} days ({d.Week.Sum(w => w.Events.Count)} sessions), Data Hub '{d.HubHead}', " +
                         $"report {(d.HasReport ? d.Opp : "none")}, date {d.Today:d.M.yyyy}, kick-off '{V("game.GameCurrentManager.Club.MainTeam.NextFixture.KickoffTime")}', stadium '{V("game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.Name")}'";
            // Blanks every single-quoted part, so changes only in free text such as budgets, Data
            // Hub heading, kick-off or stadium don't count as new. For example, "budgets '1,2
            // Mio'/'50k'" becomes "budgets ''/''".
            var shape = Regex.Replace(report, @"'[^']*'", "''");
            // A report is logged only when its shape differs from the last logged one, and at most
            // eight times. _report starts empty, so the first report always passes this check.
            if (shape == _report || _reports >= 8) return;
            _report = shape;
            _reports++;
            Plugin.Logger.LogInfo("Portal: " + report + ".");
            // Only the first logged report adds a sample of matches, and only when there are
            // fixtures to show.
            if (_reports == 1 && d.Fixtures.Count > 0)
            {
                // Take(4) simply returns fewer items when the list is shorter. The discarded out
                // values of Outcome are not needed for the log line.
                Plugin.Logger.LogInfo("Portal: first matches " + string.Join("; ", d.Fixtures.Take(4).Select(f => $"{f.Date} {f.Venue} {f.Club} '{f.Result}' {f.Comp} → {Outcome(f, out _, out _)}")) + ".");
            }
            // Logged.Add is checked last, so the "nonext" key is only spent when there is
            // something to log. Because Add returns false once the key is present, this line
            // appears at most once while the static set lives.
            if (next == null && d.Fixtures.Count > 0 && Logged.Add("nonext"))
            {
                // Shows each fixture's raw date text next to its parsed date, which helps tell
                // whether parsing is what left no upcoming match.
                Plugin.Logger.LogInfo($"Portal: no upcoming match in FM's list (today {d.Today:d.M.yyyy}, kick-off '{V("game.GameCurrentManager.Club.MainTeam.NextFixture.KickoffTime")}', opponent line '{d.OppWhen}') – " +
                    string.Join("; ", d.Fixtures.Take(8).Select(f => $"'{f.Date}'→{f.When:d.M.yyyy} '{f.Result}' played {f.Played}")) + ".");
            }
        }

        // FM's own elements the page hides, remembered with the height and visibility each one had.
        static readonly Dictionary<nint, (VisualElement Element, StyleFloat Height, StyleEnum<Visibility> Showing)> Hidden = new();
        static readonly Dictionary<string, VisualElement> Boxes = new();
        static readonly Dictionary<string, string> Keys = new();
        static readonly Dictionary<string, VisualElement> Probes = new();
        /// <summary>
        /// Keys of one-time log messages. Adding a key both marks it and tells whether it was new.
        /// </summary>
        static readonly HashSet<string> Logged = new();
        static string _report = "";

        static readonly List<VisualElement> IconChecks = new();
        /// <summary>
        /// Dotted paths into the game state, all starting at game.GameCurrentManager. Report reads
        /// the kick-off and stadium paths through V.
        /// </summary>
        static readonly string[] Single =
        {
            "game.GameCurrentManager.Club.UniqueId",
            "game.GameCurrentManager.Club.Name",
            "game.GameCurrentManager.TotalGamesPlayed",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.KickoffTime",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.FixtureDate",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.TeamOpponent.Name",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.TeamOpponent.Club.UniqueId",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.Competition.Name",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.Competition.ShortName",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.Name",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.UniqueId",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.City.Name",
            "game.GameCurrentManager.Club.MainTeam.NextFixture.HomeTeam.Club.UniqueId",
        };

        // ------------------------------------------------------------- model

        sealed class Msg
        {
            /// <summary>
            /// Text fields start empty rather than null, so they can be logged or compared without
            /// null checks.
            /// </summary>
            public string Day = "", Sender = "", Tag = "", Subject = "", Time = "";
            public bool Unread, Selected;
            public VisualElement Button;
            /// <summary>
            /// Null when no colour has been read for the tag.
            /// </summary>
            public Color? TagColour;
        }

        sealed class Tab
        {
            public string Label = "";
            /// <summary>
            /// Stays -1 until a count is set, which keeps it apart from a real count of zero.
            /// </summary>
            public int Count = -1;
            public bool On;
            public VisualElement Button;
        }

        sealed class Story
        {
            public string Head = "", Body = "", Category = "", Age = "", Sub = "";
            public Pic Photo, Face;
            /// <summary>
            /// The list reference is readonly, but its contents can still be added to or cleared.
            /// </summary>
            public readonly List<Pic> Marks = new();
            public VisualElement Button;
        }

        sealed class Fx
        {
            /// <summary>
            /// Null when Date could not be turned into a date. The raw text in Date is kept either
            /// way.
            /// </summary>
            public DateTime? When;
            public string Date = "", Comp = "", Venue = "", Club = "", Result = "";
            public Pic Crest;
            public VisualElement ClubLink, ResultLink, ResultButton, CompLink;
            /// <summary>
            /// Worked out on every read: a fixture counts as played when Score accepts its Result
            /// text as a score.
            /// </summary>
            public bool Played => Score(Result, out _, out _);
        }

        sealed class Row
        {
            public int Pos, Pld, W, L, GD, Pts;
            public string Club = "", Zone = "";
            public bool Me;
            public Pic Crest;
            public VisualElement Link;
        }

        sealed class Ev
        {
            public string Icon = "", Kind = "";
            public bool Match;
            public Pic Pic;
            public VisualElement Fm;
        }

        sealed class Day
        {
            public string Name = "";
            public bool Today, Passed;
            public List<Ev> Events = new();
        }

        sealed class Data
        {
            public string Clock = "";
            public DateTime? Today;
            public List<Tab> Tabs = new();
            public List<Msg> Msgs = new();
            public string Opp = "", OppVenue = "", OppWhen = "", OppDesc = "", Formation = "", NoReport = "";
            public bool HasReport;
            public List<char> OppForm = new();
            public Pic OppCrest;
            public VisualElement ReportButton, OppDescText;
            public string HubHead = "", HubText = "";
            public VisualElement HubButton;
            public string TransferFree = "", TransferSpent = "";
            public string WageFree = "", WageSpent = "";
            public VisualElement TransferButton, WageButton;
            public Story Lead;
            public List<Story> Stories = new();
            public VisualElement NewsLink;
            public List<Fx> Fixtures = new();
            public List<Row> Table = new();
            public string League = "";
            public VisualElement FixturesLink, TableLink;
            public List<Day> Week = new();
            public VisualElement TrainingButton;
        }

        /// <summary>
        /// Colour components run from 0 to 1. Alpha is 1 unless given, so only BoxBg (0.75) and
        /// Line (0.07) are see-through.
        /// </summary>
        static readonly Color Gold = new(0.914f, 0.753f, 0.165f), Tx = new(0.929f, 0.910f, 0.875f), Mu = new(0.663f, 0.635f, 0.588f), Dim = new(0.435f, 0.412f, 0.373f), BoxBg = new(0.071f, 0.063f, 0.055f, 0.75f), HeadBg = new(0.122f, 0.118f, 0.110f);
        static readonly Color Cream = new(0.949f, 0.922f, 0.867f), Cell = new(0.204f, 0.188f, 0.169f), Ink = new(0.129f, 0.114f, 0.094f), Ink2 = new(0.169f, 0.149f, 0.125f), Ink3 = new(0.369f, 0.337f, 0.290f);
        static readonly Color Red = new(0.604f, 0.165f, 0.118f), Line = new(0.92f, 0.90f, 0.85f, 0.07f);
        static readonly Color WinC = new(0.561f, 0.851f, 0.627f), DrawC = new(0.890f, 0.796f, 0.416f), LossC = new(0.933f, 0.541f, 0.463f), CL = new(0.322f, 0.745f, 0.431f), RL = new(0.878f, 0.439f, 0.376f);

        // ------------------------------------------------------------ reading the game

        // (step of the scan, milliseconds it took)
        static readonly List<(string Step, long Ms)> Steps = new();

        /// <summary>
        /// Internal, so code outside this class can read the next opponent and competition.
        /// </summary>
        internal static string NextOpp = "";
        internal static string NextComp = "";
        /// <summary>
        /// -1 until a day count is set, which keeps it apart from a match today (0).
        /// </summary>
        internal static int NextDays = -1;

        static readonly Dictionary<string, List<Pic>> SeenMarks = new();
        /// <summary>
        /// Kept beside SeenMarks to hold its keys in an order, which Dictionary itself does not
        /// promise.
        /// </summary>
        static readonly List<string> SeenOrder = new();

        /// <summary>
        /// Gradient textures kept by string key, so each is made once and reused.
        /// </summary>
        static readonly Dictionary<string, Texture2D> VGrads = new();

        /// <summary>
        /// Keys are FM's English tag texts, matched case-insensitively. Each maps to a German label
        /// and an icon name, and several tags share an icon, e.g. Competition and Awards both use
        /// the trophy.
        /// </summary>
        static readonly Dictionary<string, (string Label, string Icon)> Tags = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Transfers"] = ("Transfers", "game-concepts-transfer_small"),
            ["Media"] = ("Medien", "game-concepts-press-conference_small"),
            ["Staff Advice"] = ("Ratschlag", "game-concepts-advice-dugout_small"),
            ["Scouting"] = ("Scouting", "game-concepts-scouting-binoculars_small"),
            ["Match"] = ("Spiel", "game-concepts-match_small"),
            ["Competition"] = ("Wettbewerb", "game-concepts-trophy_small"),
            ["Injuries"] = ("Verletzungen", "game-concepts-injury-risk_small"),
            ["Tactics"] = ("Taktik", "game-concepts-team-tactics_small"),
            ["Training"] = ("Training", "game-concepts-training-general_small"),
            ["Awards"] = ("Auszeichnungen", "game-concepts-trophy_small"),
            ["Board"] = ("Vorstand", "game-concepts-board_small"),
            ["Jobs"] = ("Jobs", "game-concepts-manager_small"),
            ["Introduction"] = ("Einführung", "game-concepts-relationship_small"),
            ["Interactions"] = ("Gespräche", "game-concepts-relationship_small"),
            ["Finances"] = ("Finanzen", "game-concepts-coins_small"),
            ["Contracts"] = ("Verträge", "game-concepts-contract-full-time_small"),
            ["Contract"] = ("Vertrag", "game-concepts-contract-full-time_small"),
            ["Medical"] = ("Medizin", "game-concepts-injury-risk_small"),
        };

        static readonly HashSet<string> TagColourLogged = new();
        /// <summary>
        /// Monday-first; index i in EnDays and DeDays names the same weekday.
        /// </summary>
        static readonly string[] EnDays = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        static readonly string[] DeDays = { "MO", "DI", "MI", "DO", "FR", "SA", "SO" };
        /// <summary>
        /// Index 0 is January, so a month number needs minus one to index here.
        /// </summary>
        static readonly string[] EnMonths = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        /// <summary>
        /// GetCultureInfo returns a read-only, cached culture, so holding it in a static field
        /// costs nothing extra.
        /// </summary>
        static readonly CultureInfo DeC = CultureInfo.GetCultureInfo("de-DE"), EnC = CultureInfo.GetCultureInfo("en-GB");

        /// <summary>
        /// Keys are training kind names. Each maps to its German and English label and a one-letter
        /// group, and every kind in this table has a different letter.
        /// </summary>
        static readonly Dictionary<string, (string De, string En, char Group)> Kinds = new()
        {
            ["rest"] = ("Ruhetag", "Rest", 'R'),
            ["travel"] = ("Reise", "Travel", 'A'),
            ["match"] = ("Spiel", "Match", 'S'),
            ["match-preparation"] = ("Spielvorbereitung", "Match preparation", 'V'),
            ["tactical-understanding"] = ("Taktik", "Tactics", 'T'),
            ["physical-and-recovery"] = ("Fitness und Erholung", "Fitness and recovery", 'F'),
            ["footballing-development"] = ("Fußballerische Entwicklung", "Football development", 'E'),
        };
    }
}
