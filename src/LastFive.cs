/*
 * Reads a player's last five matches from a form panel's live UI tree and caches the parsed result
 * per player name. Read walks each visible chart bar and parses the values bound under it into a
 * Match. It then either returns the cached Data or replaces it, bumping Version, when the content
 * Key differs. Of returns whatever was cached last. The small parsers at the end turn loose
 * display text into numbers, ids and booleans, and return null when they cannot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

// The last five matches as the form panel shows them: every value is read off the live UI tree
// through hidden probes under each chart bar, which are rebound at most once a second while still empty.
internal static class LastFive
{
    /// <summary>
    /// Nullable fields stay null when the panel did not supply that value, so callers can tell zero
    /// from unknown.
    /// </summary>
    public sealed class Match
    {
        public string Date = "";
        public int? Goals;
        public int? Assists;
        public int? Conceded;
        public bool? Clean;                        // no goals against
        public double Rating;
        public bool RatingRough;
        public string Opp = "";                    // the other club
        public VisualElement Link;                 // the panel's own clickable result
        public string Home = "", Away = "", Result = "";
        public int OppId, HomeId, AwayId;
        public int? HomeScore, AwayScore;          // real score when the panel carries it
        public int? Minutes;
        /// <summary>
        /// Direct name matches win; otherwise the side is inferred from which fixture team equals
        /// Opp. Eq never matches an empty name, so an empty club falls through to the Opp checks.
        /// </summary>
        public bool? AtHome(string club)           // did club play home in this match? null = unknown
        {
            bool Eq(string a, string b) => a.Length > 0 && b.Length > 0 && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
            club ??= "";
            if (Eq(Home, club)) return true;
            if (Eq(Away, club)) return false;
            if (Eq(Opp, Home)) return false;       // Opp is the opponent
            if (Eq(Opp, Away)) return true;
            return null;
        }
        /// <summary>
        /// Falls back to Opp and OppId when the side is unknown or that side's name is empty.
        /// </summary>
        public (string Name, int Id) Opponent(string club)
        {
            var home = AtHome(club);
            return home == true && Away.Length > 0 ? (Away, AwayId)
                 : home == false && Home.Length > 0 ? (Home, HomeId)
                 : (Opp, OppId);
        }
        /// <summary>
        /// HomeScore 2 and AwayScore 1 give "2-1"; if either score is missing, the raw Result text
        /// is used.
        /// </summary>
        public string Score => HomeScore is int h && AwayScore is int a ? $"{h}-{a}" : Result;
        /// <summary>
        /// A real score takes precedence over the result code: away club at 2-1 gives own 1, other
        /// 2, Sign(-1) = -1. Otherwise the leading letter of Result decides, and an unmatched code
        /// yields null.
        /// </summary>
        public int? Outcome(string club)           // >0 win, 0 draw, <0 loss; from THIS view's club
        {
            var home = AtHome(club);
            if (home != null && HomeScore is int hs && AwayScore is int aw)
            {
                int own = home.Value ? hs : aw, other = home.Value ? aw : hs;
                return Math.Sign(own - other);
            }
            var code = Result.Trim();
            return code.StartsWith("W") || code.StartsWith("S ") ? 1
                 : code.StartsWith("D") || code.StartsWith("U ") ? 0
                 : code.StartsWith("L") || code.StartsWith("N ") ? -1
                 : null;
        }
    }

    public sealed class Data
    {
        public List<Match> Matches = new();
        public double Average;
        public int Filled;
        public int Goals => Matches.Sum(m => m.Goals ?? 0);
        public int Assists => Matches.Sum(m => m.Assists ?? 0);
        public int CleanSheets => Matches.Count(m => m.Clean == true);
        /// <summary>
        /// An empty match list counts as unknown, not as zero.
        /// </summary>
        public bool GoalsKnown => Matches.Count > 0 && Matches.All(m => m.Goals != null);
        public bool AssistsKnown => Matches.Count > 0 && Matches.All(m => m.Assists != null);
        /// <summary>
        /// A known Conceded is enough, because Clean can be derived from it.
        /// </summary>
        public bool CleanKnown => Matches.Count > 0 && Matches.All(m => m.Clean != null || m.Conceded != null);
        /// <summary>
        /// Conceded, Minutes and Link are not part of the key, so changes in them alone do not
        /// replace the cached Data.
        /// </summary>
        public string Key => string.Join(";", Matches.Select(m => $"{m.Date}:{m.Goals}:{m.Assists}:{m.Clean}:{m.Rating:0.00}:{m.Opp}:{m.OppId}:{m.Home}:{m.Away}:{m.HomeId}:{m.AwayId}:{m.Score}")) + "|" + Average.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Incremented each time a new Data replaces the cached one; comparing it tells a caller that
    /// some player's data changed.
    /// </summary>
    public static int Version { get; private set; }

    public static Data Of(string who) => !string.IsNullOrEmpty(who) && ByPlayer.TryGetValue(who, out var d) ? d : null;

    public static Data Read(VisualElement form, string who)
    {
        // With no panel, only the cached value can be given.
        if (form == null || string.IsNullOrEmpty(who)) return Of(who);
        if (BoundAt.Count > 200) BoundAt.Clear();       // pointers of dead panels are reused, so the map must not grow without bound
        var result = new Data();
        float now = Time.unscaledTime;
        // Hidden bars and bars without layout width are skipped; they may still be building.
        foreach (var chart in form.Query(null, "bar-chart-item").Build().ToList())
        {
            if (chart.resolvedStyle.display == DisplayStyle.None) continue;
            var box = chart.layout;
            if (box.width <= 0) continue;
            // A probe is created once per bar and found again by name on later calls.
            var probe = Tree.ByName(chart, Holder);
            if (probe == null)
            {
                // Zero size, hidden overflow and ignored picking keep it invisible and
                // unclickable. Its children follow the order of Fields, which the index loop below
                // relies on.
                probe = new VisualElement { name = Holder, pickingMode = PickingMode.Ignore };
                probe.style.position = Position.Absolute;
                probe.style.width = 0f; probe.style.height = 0f;
                probe.style.overflow = Overflow.Hidden;
                foreach (var path in Fields) probe.Add(Bind.Probe("playerform." + path));
                chart.hierarchy.Add(probe);
                Bind.Now(probe, 0);                  // pull the values the chart is showing right now
                BoundAt[probe.Pointer] = now;
            }
            var m = new Match();
            var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Missing or unbound paths read as an empty string.
            string Get(string ch) => seen.TryGetValue(ch, out var x) ? Bind.Plain(x)?.Trim() ?? "" : "";
            // Child i carries Fields[i]; the childCount bound guards a probe with fewer children.
            for (int i = 0; i < Fields.Length && i < probe.childCount; i++) seen[Fields[i]] = Bind.Value(probe[i]);
            m.Goals = Int(seen["Goals"]);
            m.Assists = Int(seen["Assists"]);
            m.Conceded = Int(seen["Conceded"]);
            m.Clean = Bool(seen["KeptCleanSheet"]) ?? (m.Conceded is { } c ? c == 0 : null);
            // Dbl rejects zero, so an empty TotalRating falls to MatchRating, then to 0.
            m.Rating = Dbl(seen["TotalRating"]) ?? Dbl(seen["MatchRating"]) ?? 0;
            m.Date = Career.DateText(seen["Date"].Length > 0 ? seen["Date"] : seen["Fixture.FixtureDate"]);
            m.Opp = Get("Team.Name");
            // The club id is preferred over the team id; 0 means none found.
            m.OppId = Id(Get("Team.Club.UniqueId")) ?? Id(Get("Team.UniqueId")) ?? 0;
            m.Home = Get("Fixture.HomeTeam.Name");
            m.Away = Get("Fixture.AwayTeam.Name");
            m.HomeId = Id(Get("Fixture.HomeTeam.Club.UniqueId")) ?? 0;
            m.AwayId = Id(Get("Fixture.AwayTeam.Club.UniqueId")) ?? 0;
            // Plain accepts only a bare whole number, optionally followed by an apostrophe: "90'"
            // gives 90, "2-1" gives null.
            m.HomeScore = Plain(Get("Fixture.HomeScore"));
            m.AwayScore = Plain(Get("Fixture.AwayScore"));
            m.Result = Get("Fixture.Result");
            m.Minutes = Plain(Get("GameTime"));
            int li = Array.IndexOf(Fields, "Fixture.ResultLinkable");
            if (li >= 0 && li < probe.childCount && (probe[li].TryCast<TextElement>()?.text ?? "").Contains("<link"))
                m.Link = probe[li];                  // the rendered result text is the panel's own clickable hyperlink
            if (m.Rating <= 0)                       // the probe may have lost the race: the chart's range classes
            {
                var inner = Tree.Find(chart, x => Tree.Classes(x).Any(c => c.StartsWith("form_bar_range_")), 0);
                var fromClass = inner == null ? null : Tree.Classes(inner).Select(c => Range.Match(c)).FirstOrDefault(x => x.Success);
                // The midpoint of the bar's range class: form_bar_range_60_to_70 gives (60+70)/20
                // = 6.5, flagged rough.
                if (fromClass != null) { m.Rating = (int.Parse(fromClass.Groups[1].Value) + int.Parse(fromClass.Groups[2].Value)) / 20.0; m.RatingRough = true; }
            }
            // Only values from the probe count as filled; a rough rating from the class does not.
            bool solid = m.Goals != null || m.Assists != null || (!m.RatingRough && m.Rating > 0);
            // An unfilled probe is rebound if its pointer is unknown (for example after BoundAt
            // was cleared) or its last bind is over a second old.
            if (solid) result.Filled++;
            else if (!BoundAt.TryGetValue(probe.Pointer, out var since) || now - since > 1f)
            { Bind.Now(probe, 0); BoundAt[probe.Pointer] = now; }
            // Bars with neither a rating nor real values are dropped.
            if (m.Rating > 0 || solid) result.Matches.Add(m);
        }
        // The panel's own ValidRating text is preferred; otherwise the mean of the listed ratings,
        // rough ones included.
        var valid = Dbl(Bind.Plain(Tree.FirstText(form.Q("ValidRating"))) ?? "");
        result.Average = valid ?? (result.Matches.Count > 0 ? result.Matches.Average(x => x.Rating) : 0);
        if (result.Matches.Count == 0 && result.Average <= 0) return Of(who);        // chart not ready / our element mid-rebuild
        // A read that filled nothing never overwrites an older read that filled something.
        if (ByPlayer.TryGetValue(who, out var old) && old.Filled > result.Filled && result.Filled == 0) return old;
        string key = result.Key;
        // An unchanged key returns the old instance, so callers keep the same object and nothing
        // is logged.
        if (old == null || old.Key != key) { ByPlayer[who] = result; Version++; }
        else return old;
        // Logs once per distinct key per player.
        if (!Logged.TryGetValue(who, out var logged) || logged != key)
        {
            Logged[who] = key;
            Plugin.Logger.LogInfo($"Last 5 ({who}): {result.Matches.Count} matches, probes filled {result.Filled}, goals {(result.GoalsKnown ? result.Goals.ToString() : "?")}, " +
                $"assists {(result.AssistsKnown ? result.Assists.ToString() : "?")}, clean sheets {(result.CleanKnown ? result.CleanSheets.ToString() : "?")}, " +
                $"ratings {string.Join(" ", result.Matches.Select(x => x.Rating.ToString("0.0", CultureInfo.InvariantCulture) + (x.RatingRough ? "~" : "")))}, Ø {result.Average:0.00}; " +
                $"matches {string.Join(" | ", result.Matches.Select(x => $"{x.Home}({x.HomeId}) {x.Score} {x.Away}({x.AwayId}) opponent {x.Opp}({x.OppId}) result '{x.Result}' {x.Minutes}'"))}.");
        }
        return result;
    }

    /// <summary>
    /// Order matters: it fixes the probe's child order and the indices used in Read.
    /// </summary>
    static readonly string[] Fields =
    {
        "Goals", "Assists", "KeptCleanSheet", "TotalRating", "MatchRating", "Conceded",
        "Date", "Fixture.FixtureDate", "Team.Name", "Team.Club.UniqueId", "Team.UniqueId",
        "Fixture.Result", "Fixture.HomeScore", "Fixture.AwayScore",
        "Fixture.HomeTeam.Name", "Fixture.AwayTeam.Name", "Fixture.HomeTeam.Club.UniqueId", "Fixture.AwayTeam.Club.UniqueId",
        "GameTime", "Fixture.ResultLinkable",
    };

    const string Holder = "jm-formprobe";
    static readonly Dictionary<string, Data> ByPlayer = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the probe's pointer; value is the unscaled time of the last bind.
    /// </summary>
    static readonly Dictionary<nint, float> BoundAt = new();
    static readonly Dictionary<string, string> Logged = new();
    static readonly Regex Range = new(@"form_bar_range_(\d+)_to_(\d+)");
    /// <summary>
    /// The first signed number, with a dot or comma decimal part.
    /// </summary>
    static readonly Regex Number = new(@"-?\d+(?:[.,]\d+)?");

    /// <summary>
    /// Truncates: "7,5" gives 7.
    /// </summary>
    static int? Int(string s) { var m = Number.Match(s ?? ""); return m.Success && int.TryParse(m.Value.Split('.', ',')[0], out var v) ? v : null; }
    static int? Plain(string s) { var m = System.Text.RegularExpressions.Regex.Match(s ?? "", @"^\s*(\d+)\s*'?\s*$"); return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : null; }
    /// <summary>
    /// Concatenates all digits: "C-00123" gives 123. Eleven or more digits, or a zero value, give
    /// null.
    /// </summary>
    static int? Id(string s)
    {
        var digits = new string((s ?? "").Where(char.IsDigit).ToArray());
        return digits.Length > 0 && digits.Length < 11 && int.TryParse(digits, out var v) && v > 0 ? v : null;
    }
    static double? Dbl(string s)
    {
        var m = Number.Match(s ?? "");
        // The comma becomes a dot: "6,8" gives 6.8. Zero or negative values return null.
        return m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;
    }
    /// <summary>
    /// Accepts a few localized yes/no words besides true/false and 1/0; anything else is null.
    /// </summary>
    static bool? Bool(string s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        if (s is "true" or "yes" or "ja" or "1" or "wahr") return true;
        if (s is "false" or "no" or "nein" or "0" or "falsch") return false;
        return null;
    }
}
