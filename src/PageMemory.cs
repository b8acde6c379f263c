/*
 * Reads the game's Unity UI Toolkit pages and remembers per-player reports in static dictionaries
 * keyed by normalised names. Tick runs at most once per unscaled second. It reads CurrentKey and
 * Today first, because the later readers key by the visible player and stamp entries by date. Each
 * reader builds a stamp string of what it found and only writes, and bumps Version, when that
 * stamp differs from its last one. Version is the one shared change counter: SettledVersion
 * debounces it, and All hands out the dictionaries listed there. Callers find entries with the key
 * lists from KeysOf, and they also write card looks, snapshots and preferences here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// All state is static, so every caller shares one set of dictionaries, one set of last-read stamps
/// and one Version counter.
/// </summary>
static class PageMemory
{
    // Side-page reports, remembered per player by name. They travel with the save.
    public static int Version { get; private set; }

    // Whether a page of that kind has been read at all.
    public static bool PromisesRead { get; internal set; }
    /// <summary>
    /// These flags are set as soon as any rows are found, before the stamp comparison, so they turn
    /// true even when nothing new is stored; nothing in this class sets them back to false.
    /// </summary>
    public static bool TacticsRead { get; internal set; }
    public static bool SquadRead { get; internal set; }
    /// <summary>
    /// UnderstandingRead is set only by the per-player table read, not by the gauge read of a
    /// single player's own page.
    /// </summary>
    public static bool UnderstandingRead { get; internal set; }

    /// <summary>
    /// The InitialSurname text of the visible player page, as shown and not normalised; empty when
    /// no such page is on screen, and every single-player reader returns early then.
    /// </summary>
    public static string CurrentKey { get; private set; } = "";
    /// <summary>
    /// The top bar's date text in d/m/yyyy form (dot or slash); it keeps the last value read while
    /// the bar is not found.
    /// </summary>
    public static string Today { get; private set; } = "";

    /// <summary>
    /// CurrentKey and Today come first because later readers key by the player and stamp by the
    /// date; Store.Tick runs last, after every reader has had its chance to bump Version.
    /// </summary>
    public static void Tick()
    {
        if (Time.unscaledTime < _next) return;
        // Unscaled time keeps the one-second pace independent of the game's time scale.
        _next = Time.unscaledTime + 1f;
        CurrentKey = ReadCurrentKey();
        Today = ReadToday();
        ReadPromises();
        ReadProsCons();
        ReadTactic();
        ReadCareer();
        ReadSquad();
        ReadContract();
        ReadUnderstanding();
        ReadTraining();
        ReadMilestones();
        ReadTrainingTables();
        ReadHappiness();
        Store.Tick();
    }

    /// <summary>
    /// Next unscaled time at which Tick may run; it starts at 0, so the first call runs.
    /// </summary>
    static float _next;
    /// <summary>
    /// A separate two-second throttle for ReadContract, on top of Tick's one second.
    /// </summary>
    static float _contractAt;

    // --- Lookups by any of a player's keys ------------------------------------

    public static List<Promise> PromisesOf(IEnumerable<string> keys) => Lookup(Promises, keys);
    public static List<ProCon> ProsConsOf(IEnumerable<string> keys) => Lookup(ProsCons, keys);
    /// <summary>
    /// Each lookup returns the entry of the first key that matches after Norm, so the order of keys
    /// decides which alias wins; keys must not be null here, unlike in LookOf and SnapOf, which
    /// check for it.
    /// </summary>
    public static TacticRole TacticOf(IEnumerable<string> keys) => Lookup(Tactics, keys);
    public static CareerData CareerOf(IEnumerable<string> keys) => Lookup(Careers, keys);
    public static Sharpness SharpnessOf(IEnumerable<string> keys) => Lookup(Sharp, keys);
    public static Clause ClauseOf(IEnumerable<string> keys) => Lookup(Clauses, keys);
    public static Understanding UnderstandingOf(IEnumerable<string> keys) => Lookup(Understood, keys);
    public static TrainingPlan TrainingOf(IEnumerable<string> keys) => Lookup(Plans, keys);
    public static CardPref CardPrefOf(IEnumerable<string> keys) => Lookup(CardPrefs, keys);
    public static List<string> MilestonesOf(IEnumerable<string> keys) => Lookup(Milestones, keys);
    public static List<string> LongInjuriesOf(IEnumerable<string> keys) => Lookup(LongInjuries, keys);

    // The remembered look, only if it was made under the current rule.
    public static (int Tier, string Tone, List<string> Foils)? LookOf(IEnumerable<string> keys)
    {
        var look = keys == null ? null : Lookup(CardLooks, keys);
        // A stored look is [tier, tone, comma-joined foils, rule]. One with fewer than four items,
        // another LookRule or a non-numeric tier counts as missing. For example, ["3", "gold",
        // "a,,b", LookRule] gives (3, "gold", ["a", "b"]).
        if (look == null || look.Count < 4 || look[3] != LookRule || !int.TryParse(look[0], out var tier)) return null;
        return (tier, look[1], look[2].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList());
    }

    // --- Card snapshots ------------------------------------------------------

    static string SnapScope => Career.MineOnly ? "mine" : "career";
    /// <summary>
    /// A snapshot stays valid only under the same LookRule and the same CardRules signature; a
    /// change to either makes every stored snap miss in SnapOf.
    /// </summary>
    static string SnapRule => LookRule + "|" + CardRules.Signature();

    public static CardData SnapOf(IEnumerable<string> keys, string position)
    {
        var snap = keys == null ? null : Lookup(CardSnaps, keys);
        // A snap is used only when its position, its scope (mine or career, from Career.MineOnly)
        // and its rule all equal the current ones; a null position is compared as empty.
        if (snap == null || snap.Json.Length == 0 || snap.Position != (position ?? "")
            || snap.Scope != SnapScope || snap.Rule != SnapRule) return null;
        // Any deserialisation error gives null, so the caller builds the card again instead of
        // failing.
        try { return Showcase.FromDto(JsonSerializer.Deserialize<Showcase.CardDto>(snap.Json, SnapOptions)); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The position of the first matching snap, whatever its scope or rule, or empty when there is
    /// none.
    /// </summary>
    public static string SnapPositionOf(IEnumerable<string> keys)
        => (keys == null ? null : Lookup(CardSnaps, keys))?.Position ?? "";

    public static void RememberSnap(IEnumerable<string> keys, CardData data, string position)
    {
        if (data == null) return;
        string json;
        // A card that can't be serialised is not remembered, and Version stays.
        try { json = JsonSerializer.Serialize(Showcase.ToDto(data), SnapOptions); }
        catch (Exception) { return; }
        // One CardSnap instance is stored under every changed key, so the aliases share the same
        // object.
        var snap = new CardSnap { Json = json, Position = position ?? "", Scope = SnapScope, Rule = SnapRule, At = Today };
        var changed = false;
        foreach (var k in keys ?? Enumerable.Empty<string>())
        {
            var n = Norm(k);
            if (n.Length == 0) continue;
            // At is left out of the comparison, so showing the same card again on a later date is
            // no change and keeps the earlier date.
            if (!CardSnaps.TryGetValue(n, out var have) || have.Json != json || have.Position != snap.Position
                || have.Scope != snap.Scope || have.Rule != snap.Rule)
            {
                CardSnaps[n] = snap;
                changed = true;
            }
        }
        // Version moves once per call, however many keys changed.
        if (changed) Version++;
    }

    /// <summary>
    /// IncludeFields makes System.Text.Json write and read public fields as well as properties.
    /// </summary>
    static readonly JsonSerializerOptions SnapOptions = new() { IncludeFields = true };

    // --- Milestones: the dates of a career, from the Player Modal.

    internal static readonly Dictionary<string, List<string>> Milestones = new();

    // Held apart from Milestones.
    internal static readonly Dictionary<string, List<string>> LongInjuries = new();

    // What a player's card looks like - tier, tone and foils.
    internal static readonly Dictionary<string, List<string>> CardLooks = new();

    // The card made of a player, as last shown.
    internal static readonly Dictionary<string, CardSnap> CardSnaps = new();

    internal sealed class CardSnap
    {
        /// <summary>
        /// The serialised Showcase.CardDto; empty means the snap is unusable.
        /// </summary>
        public string Json { get; set; } = "";
        public string Position { get; set; } = "";  // the position the card was made for
        public string Scope { get; set; } = "";     // 'mine' or 'career'
        public string Rule { get; set; } = "";      // the rule signature it was made under
        public string At { get; set; } = "";        // in-game date
    }

    internal static readonly Dictionary<string, List<string>> TrainingForm = new();
    /// <summary>
    /// Row key -&gt; a single entry "mood|yyyy-MM-dd", replaced whenever the team table's values
    /// change.
    /// </summary>
    internal static readonly Dictionary<string, List<string>> TrainingMood = new();
    /// <summary>
    /// Row key -&gt; a single entry "feedback|rating|yyyy-MM-dd"; the rating is empty when that
    /// column wasn't found for the player.
    /// </summary>
    internal static readonly Dictionary<string, List<string>> TrainingFeedback = new();
    /// <summary>
    /// Normalised page key -&gt; lines starting with '=' for the summary and '+' or '-' for
    /// reasons.
    /// </summary>
    internal static readonly Dictionary<string, List<string>> Happiness = new();
    /// <summary>
    /// Key -&gt; weekly lines "yyyy-MM-dd|name=value;..." sorted oldest first; see NoteAttributes.
    /// </summary>
    internal static readonly Dictionary<string, List<string>> AttrHistory = new();

    /// <summary>
    /// Holds player key plus count, so each count a player reaches is logged once while the process
    /// runs.
    /// </summary>
    static readonly HashSet<string> MilestonesLogged = new();
    internal static List<string> CleanMilestones(IEnumerable<string> items)
    {
        // One entry per title and date.
        var result = new List<string>();
        var seen = new HashSet<string>();
        foreach (var raw in items ?? Enumerable.Empty<string>())
        {
            var n = Career.NormMilestone(raw);
            if (string.IsNullOrEmpty(n)) continue;
            // Entries are "title|date"; only the last '|' splits them, so a title containing '|'
            // stays whole.
            var cut = n.LastIndexOf('|');
            var date = cut >= 0 ? n.Substring(cut + 1) : "";
            // The dedupe key ignores case in the title and writes a parseable date in ISO form.
            // For example, the same title in two cases with dates 1/8/2020 and 01.08.2020 gives
            // one key ending "|2020-08-01".
            var key = ((cut >= 0 ? n.Substring(0, cut).Trim() : n.Trim()).ToLowerInvariant()) + "|"
                + (ParseDate(date) is { } d ? d.ToString("yyyy-MM-dd") : date.Trim());
            // The first spelling seen is kept, in order of first appearance; later duplicates are
            // dropped.
            if (seen.Add(key)) result.Add(n);
        }
        return result;
    }

    public static void RememberCareer(string fullName, List<Career.Row> rows, bool keeper)
    {
        // Keyed by the normalised short form ("F. Last") of the full name given.
        var key = Norm(Short(fullName));
        if (key.Length == 0 || rows == null || rows.Count == 0) return;
        // The stamp joins cells with ',' and rows with '/'; an identical table leaves the store
        // and Version alone. Otherwise the rows are replaced outright, with no merge of older
        // seasons as in ReadCareer.
        var stamp = string.Join("/", rows.Select(r => string.Join(",", r.Cells)));
        if (Careers.TryGetValue(key, out var old)
            && string.Join("/", old.Rows.Select(r => string.Join(",", r.Cells))) == stamp) return;
        Careers[key] = new CareerData { Rows = rows, Keeper = keeper };
        Version++;
    }

    public static void RememberMilestones(string fullName, List<string> items)
    {
        var key = Norm(Short(fullName));
        if (key.Length == 0 || items == null || items.Count == 0) return;
        Milestones.TryGetValue(key, out var kept);
        // Kept entries come first, so their spelling wins the dedupe, and new ones are added after
        // them.
        items = CleanMilestones((kept ?? new List<string>()).Concat(items));
        if (kept != null && kept.SequenceEqual(items)) return;
        // The log line is written only on first sight or growth; a change that keeps the count is
        // stored quietly.
        if (kept == null || items.Count > kept.Count)
            Plugin.Logger.LogInfo($"Milestones remembered ({fullName}): {kept?.Count ?? 0} → {items.Count}.");
        Milestones[key] = items.ToList();
        Changed();
    }

    public static void RememberInjuries(string fullName, List<string> longInjuries, int all)
    {
        var key = Norm(Short(fullName));
        if (key.Length == 0 || longInjuries == null || longInjuries.Count == 0) return;
        LongInjuries.TryGetValue(key, out var kept);
        // The merge uses exact-string Distinct and only ever grows, so an equal count means
        // nothing new was added.
        var merged = (kept ?? new List<string>()).Concat(longInjuries).Distinct().ToList();
        if (kept != null && kept.Count == merged.Count) return;
        // all is only logged, never stored.
        Plugin.Logger.LogInfo($"Long injuries remembered ({fullName}): {string.Join(", ", merged)} – {all} injuries in FM's history.");
        LongInjuries[key] = merged;
        Changed();
    }

    // The milestone lines of the Player Modal, each with its date.
    static void ReadMilestones()
    {
        // The lines read belong to the visible player, so nothing is read without one.
        if (CurrentKey.Length == 0) return;
        var now = new List<string>();
        foreach (var root in Panels.Roots())
            foreach (var line in root.Query("milestone-text", className: null).Build().ToList())
            {
                // Milestone lines that are laid out but not visible are skipped.
                if (!Shown.Visible(line)) continue;
                var title = Bind.Plain(Tree.Text(line))?.Trim() ?? "";
                if (title.Length == 0) continue;
                // The date is the sibling named milestone-date-text under the same parent, with
                // its surrounding parentheses trimmed; without one the entry is "title|".
                var modal = line.hierarchy.parent == null ? null : Tree.ByName(line.hierarchy.parent, "milestone-date-text");
                now.Add(title + "|" + (modal == null ? "" : (Bind.Plain(Tree.Text(modal))?.Trim() ?? "").Trim('(', ')')));
            }
        // With nothing visible there is nothing to merge, and stored milestones stay as they were.
        if (now.Count == 0) return;

        var key = Norm(CurrentKey);
        if (!Milestones.TryGetValue(key, out var kept)) kept = new();
        var before = kept.Count;
        kept = CleanMilestones(kept.Concat(now));
        // Only a growing count counts as a change; a read that merely respells an entry is not
        // stored.
        if (kept.Count == before) return;
        Milestones[key] = kept;
        Changed();
        // The logged key is player key plus count, so each new size is logged once.
        if (MilestonesLogged.Add(key + kept.Count))
            Plugin.Logger.LogInfo($"Milestones read ({CurrentKey}): {kept.Count} – {string.Join(" // ", kept.Take(40))}");
    }

    public static void SetCardPref(IEnumerable<string> keys, CardPref pref)
    {
        // The first non-empty normalised key becomes the pref's only home. The pref is removed
        // under every other key, so no alias finds an older copy, and a null pref only clears.
        // keys is enumerated twice. If no key is usable, nothing changes and Version stays.
        var primary = keys.Select(Norm).FirstOrDefault(k => k.Length > 0);
        if (primary == null) return;
        foreach (var k in keys) CardPrefs.Remove(Norm(k));
        if (pref != null) CardPrefs[primary] = pref;
        Version++;
    }

    // Only a hand's own choices count here.
    public static bool HasHandPicks(CardPref p) => p != null && (p.Coins != null || p.CoinsPicked?.Count > 0
        || p.BadgesPicked?.Count > 0 || p.BadgesOff?.Count > 0 || p.FoilsOff?.Count > 0 || p.FoilsOn?.Count > 0
        || p.FoilsPicked?.Count > 0 || p.FoilsForced?.Count > 0);

    public static void DropHandPicks(CardPref p)
    {
        if (p == null) return;
        p.Coins = null; p.CoinsPicked = null; p.BadgesPicked = null; p.BadgesOff = null;
        // FoilsOff and FoilsOn go back to empty lists, as in their initialisers, while the other
        // picks go to null; HasHandPicks treats both forms as no pick.
        p.FoilsOff = new(); p.FoilsOn = new(); p.FoilsPicked = null; p.FoilsForced = null;
    }

    // Drops every hand pick so the rules decide again; cards that kept the rules are counted.
    public static int ApplyRulesToAll(out int kept)
    {
        int n = 0; kept = 0;
        // A pref with RulesKept is counted in kept and left untouched even if it has hand picks; n
        // counts only the prefs actually cleared.
        foreach (var p in CardPrefs.Values)
            if (p.RulesKept) kept++;
            else if (HasHandPicks(p)) { DropHandPicks(p); n++; }
        // Version moves even when nothing was dropped.
        Version++; return n;
    }

    public static int DropFoilsAll()
    {
        int n = 0;
        foreach (var p in CardPrefs.Values)
        {
            // n counts only the prefs that had a foil choice, but the clearing runs on every pref.
            // FoilsOff is left alone, and CheatFoils is emptied only where it already exists.
            if (p.FoilsPicked?.Count > 0 || p.FoilsOn?.Count > 0 || p.CheatFoils?.Count > 0
                || p.FoilsForced?.Count > 0) n++;
            p.FoilsPicked = null; p.FoilsForced = null;
            p.FoilsOn = new();
            if (p.CheatFoils != null) p.CheatFoils = new();
        }
        Version++; return n;
    }

    /// <summary>
    /// This is the live dictionary, not a copy, so changes made through it alter the stored prefs
    /// without moving Version.
    /// </summary>
    public static Dictionary<string, CardPref> CardPrefsNow => CardPrefs;
    public static void PutCardPrefs(Dictionary<string, CardPref> all)
    {
        // The store is cleared first, so a null argument leaves no prefs; the entries are copied
        // into this class's own dictionary, while the CardPref objects stay shared with the
        // caller.
        CardPrefs.Clear();
        if (all != null) foreach (var (k, v) in all) CardPrefs[k] = v;
        Version++;
    }
    // -- Everything that is saved --------------
    internal static (Dictionary<string, List<Promise>> Promises, Dictionary<string, List<ProCon>> ProsCons,
                   Dictionary<string, TacticRole> Tactics, Dictionary<string, CareerData> Careers,
                   Dictionary<string, Sharpness> Sharp, Dictionary<string, Clause> Clauses,
                   Dictionary<string, Understanding> Understood,
                   Dictionary<string, TrainingPlan> Plans, Dictionary<string, CardPref> Prefs) All
        => (Promises, ProsCons, Tactics, Careers, Sharp, Clauses, Understood, Plans, CardPrefs);
    /// <summary>
    /// Same effect as Version++, for code outside this class.
    /// </summary>
    internal static void Changed() => Version++;

    // The version once it has held still for 0.8 s.
    static int _seenVersion = -1;
    /// <summary>
    /// The 0.8 s count starts at the first read that sees a new Version. For example, if Version
    /// becomes 6 and is first read at t=10.3, reads before t=11.1 return the earlier settled value,
    /// and the first read after it returns 6. The property only advances while something keeps
    /// reading it, and it starts at 0.
    /// </summary>
    internal static int SettledVersion { get {
        var t = Time.unscaledTime;
        if (Version != _seenVersion) { _seenVersion = Version; _seenAt = t; }
        else if (t - _seenAt > 0.8f) _settled = Version;
        return _settled; } }
    static int _settled;
    static float _seenAt;

    /// <summary>
    /// The singleton ticked at the end of Tick.
    /// </summary>
    static PageStore Store => PageStore.Instance;

    // --- Keys --------------------------------------------------------------

    static T Lookup<T>(Dictionary<string, T> map, IEnumerable<string> keys) where T : class
    {
        // Keys are tried in order, keys that normalise to empty are skipped, and the first hit
        // wins; null when none matches.
        foreach (var k in keys)
        {
            var n = Norm(k);
            if (n.Length > 0 && map.TryGetValue(n, out var v)) return v;
        }
        return null;
    }

    // The player on screen (if he is the one named), his short name and his full name.
    public static List<string> KeysOf(string fullName)
    {
        var keys = new List<string>();
        // CurrentKey is added only when no name is given or when both end in the same word after
        // Norm. For example, page "F. Last" with name "First Last" gives ["F. Last", "F. Last",
        // "First Last"].
        if (CurrentKey.Length > 0 && (string.IsNullOrWhiteSpace(fullName) || LastWord(CurrentKey) == LastWord(fullName)))
            keys.Add(CurrentKey);
        if (!string.IsNullOrWhiteSpace(fullName))
        {
            keys.Add(Short(fullName));
            keys.Add(fullName);
        }
        return keys;
    }

    // "First Last" -> "F. Last".
    public static string Short(string full)
    {
        var parts = (full ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // A single word is returned as it is, and empty or blank input gives "". For example,
        // "First Middle Last" -> "F. Middle Last", and "F. Last" stays "F. Last".
        if (parts.Length < 2) return parts.Length == 1 ? parts[0] : "";
        return parts[0].Substring(0, 1) + ". " + string.Join(" ", parts.Skip(1));
    }

    static string LastWord(string s)
    {
        // Both sides are compared in their normalised form, so case and surrounding spaces don't
        // matter.
        var parts = Norm(s).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length != 0 ? parts[parts.Length - 1] : "";
    }

    /// <summary>
    /// Every dictionary key in this class goes through here: the binding's plain text, trimmed,
    /// invariantly lower-cased and never null.
    /// </summary>
    internal static string Norm(string s) => (Bind.Plain(s) ?? "").Trim().ToLowerInvariant();

    // The player page's name, bound to the player's InitialSurname.
    static string ReadCurrentKey()
    {
        // Only a visible SIText named PlayerName whose binding path ends in InitialSurname counts,
        // and the first one wins, so the key always has the page's own initial-surname form.
        foreach (var e in Panels.FindAll("PlayerName"))
        {
            if (Tree.TypeName(e) != "SIText") continue;
            var path = Bind.PathOf(e) ?? "";
            if (!path.EndsWith("InitialSurname")) continue;
            var s = Bind.Value(e);
            if (s.Length > 0 && Shown.Visible(e)) return s;
        }
        return "";
    }

    // --- Squad tables --------------------------------------------------------

    // One row of a squad grid: a full name is shortened, an initialised one kept.
    internal static string RowKey(string name)
    {
        // A name with a space and no dot is taken as full and shortened; anything else (already
        // initialised, or one word) is kept. For example, "First Last" and "F. Last" both give "f.
        // last".
        name = (Bind.Plain(name) ?? "").Trim();
        return Norm(name.Contains(' ') && !name.Contains('.') ? Short(name) : name);
    }

    // A table column by its header, per player row.
    static Dictionary<string, string> Column(params string[] headers)
    {
        var map = new Dictionary<string, string>();
        foreach (var root in Panels.Roots())
        foreach (var head in root.Query(null, "table-header-xs").Build().ToList())
        {
            // Only SIText headers that are laid out (width above zero) are used, matched against
            // any of the given titles ignoring case.
            if (Tree.TypeName(head) != "SIText" || head.worldBound.width <= 0) continue;
            var title = Bind.Plain(Tree.Text(head))?.Trim() ?? "";
            if (!headers.Any(w => string.Equals(title, w, StringComparison.OrdinalIgnoreCase))) continue;
            var cell = head;
            // The search climbs at most 8 parents to the streamed-table header cell, so the cell's
            // horizontal span, not just the label's, marks the column.
            for (int u = 0; u < 8 && cell != null && !cell.ClassListContains("streamed-table__header"); u++)
                cell = cell.hierarchy.parent;
            cell ??= head;
            var left = cell.worldBound.xMin; var right = cell.worldBound.xMax;
            // The table holding the rows.
            VisualElement table = head;
            // The search climbs at most 14 levels to the first ancestor that holds a row; a header
            // with no such ancestor is skipped.
            for (int lv = 0; lv < 14 && table != null; lv++)
            {
                table = table.hierarchy.parent;
                if (table != null && Tree.Find(table, x => x.ClassListContains("streamed-table__row")) != null) break;
            }
            if (table == null) continue;
            foreach (var row in table.Query(null, "streamed-table__row").Build().ToList())
            {
                if (row.worldBound.height <= 0) continue;
                var nameCell = Tree.Find(row, x => x.name == "primary-text" && Tree.TypeName(x) == "SIText");
                var name = Bind.Plain(Tree.Text(nameCell)) ?? "";
                // Rows with a name shorter than two characters or containing a digit are skipped.
                if (name.Length < 2 || name.Any(char.IsDigit)) continue;
                foreach (var t in row.Query(null, "sitext").Build().ToList())
                {
                    if (t == nameCell || t.worldBound.width <= 0) continue;
                    var mid = t.worldBound.center.x;
                    // A text belongs to the column when its centre lies within the header cell's
                    // left-right span. The first non-empty one wins, and a later matching header
                    // overwrites the same row key.
                    if (mid < left || mid > right) continue;
                    var text = (Bind.Plain(Tree.Text(t)) ?? "").Trim();
                    if (text.Length == 0) continue;
                    map[RowKey(name)] = text; break;
                }
            }
        }
        return map;
    }

    /// <summary>
    /// Today as yyyy-MM-dd, or empty when Today can't be parsed.
    /// </summary>
    internal static string TodayIso()
        => ParseDate(Today) is { } d ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";

    static void ReadTrainingTables()
    {
        var today = TodayIso();

        // Training happiness: one column for the whole team.
        var happy = Column("Training Happiness", "Trainingszufriedenheit", "Zufriedenheit mit dem Training");
        // English and German header titles are accepted. Each listed player's entry is replaced by
        // a one-item list, so only the latest value is kept, not a history.
        if (happy.Count > 0)
        {
            // The stamp is the sorted name=value pairs without the date, so an unchanged table on
            // a new day is not written again.
            var key = string.Join(";", happy.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));
            if (key != _moodKey)
            {
                _moodKey = key;
                foreach (var (name, mood) in happy) TrainingMood[name] = new() { mood + "|" + today };
                Changed();
                Plugin.Logger.LogInfo($"Training happiness read: {happy.Count} players, e.g. {happy.First().Key}: {happy.First().Value}.");
            }
        }
        // Feedback and training rating.
        var fb = Column("Feedback", "Rückmeldung");
        if (fb.Count > 0)
        {
            // The rating column is read only when a feedback column exists; a player missing from
            // it gets an empty middle field.
            var rate = Column("Training Rating", "Trainingsnote", "Trainingsbewertung");
            var key = string.Join(";", fb.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));
            if (key != _feedbackKey)
            {
                _feedbackKey = key;
                foreach (var (name, note) in fb)
                    TrainingFeedback[name] = new() { note + "|" + (rate.TryGetValue(name, out var r) ? r : "") + "|" + today };
                Changed();
                Plugin.Logger.LogInfo($"Training feedback read: {fb.Count} players, e.g. {fb.First().Key}: {fb.First().Value}.");
            }
        }
    }

    /// <summary>
    /// The last stamps of the team training tables and the happiness view, compared to skip
    /// unchanged reads.
    /// </summary>
    static string _moodKey = "", _feedbackKey = "", _happyKey = "";

    // The happiness summary and its positive and negative reasons.
    static void ReadHappiness()
    {
        // The reasons are stored for the visible player, so nothing is read without one.
        if (CurrentKey.Length == 0) return;
        VisualElement upBlock = null, downBlock = null, info = null;
        foreach (var root in Panels.Roots())
        {
            // Each block is taken from the first root that has it.
            upBlock ??= Tree.ByName(root, "HappinessPositivesBlock");
            downBlock ??= Tree.ByName(root, "HappinessNegativesBlock");
            info ??= Tree.ByName(root, "HappinessInfoText");
        }
        if (upBlock == null && downBlock == null) return;
        var lines = new List<string>();
        var summary = (Bind.Plain(Tree.Text(info)) ?? "").Trim();
        // The summary goes first, with the '=' prefix.
        if (summary.Length > 0) lines.Add("=" + summary);
        foreach (var (block, sign) in new[] { (upBlock, "+"), (downBlock, "-") })
        {
            // A block that is missing or not laid out adds no reasons.
            if (block == null || block.worldBound.height <= 0) continue;
            foreach (var t in block.Query(null, "sitext").Build().ToList())
            {
                // Only texts bound to a path ending in Reason.Name count as reasons; a repeat with
                // the same sign is dropped.
                if (!(Bind.PathOf(t) ?? "").EndsWith("Reason.Name", StringComparison.OrdinalIgnoreCase)) continue;
                var s = (Bind.Plain(Tree.Text(t)) ?? "").Trim();
                if (s.Length > 0 && !lines.Contains(sign + s)) lines.Add(sign + s);
            }
        }
        if (lines.Count == 0) return;
        var key = Norm(CurrentKey);
        // The stamp includes the player key, so identical lines for another player are still
        // stored.
        var stamp = key + "|" + string.Join(";", lines);
        if (stamp == _happyKey) return;
        _happyKey = stamp;
        Happiness[key] = lines;
        Changed();
        Plugin.Logger.LogInfo($"Happiness read ({CurrentKey}): {string.Join(" // ", lines)}.");
    }

    // Remembers a player's attributes over time: one entry per week (starting Monday),
    // capped at 160 entries.
    internal static List<string> NoteAttributes(string key, IEnumerable<(string, string)> attrs)
    {
        AttrHistory.TryGetValue(key, out var hist);
        hist ??= new();
        var now = ParseDate(Today);
        // Only values with a digit count.
        var cells = attrs.Where(a => a.Item2.Any(char.IsDigit)).Select(a => a.Item1 + "=" + a.Item2).ToList();
        // Without a parseable date, a key, or at least eight numeric attributes, the history is
        // returned unchanged, and for a new key it is not stored.
        if (now == null || key.Length == 0 || cells.Count < 8) return hist;
        var dt = now.Value;
        // DayOfWeek counts Sunday as 0, so (d + 6) % 7 is the number of days since Monday: a
        // Wednesday (3) steps back 2 days and a Sunday (0) steps back 6.
        var week = dt.AddDays(-(((int)dt.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var line = week + "|" + string.Join(";", cells);
        var i = hist.FindIndex(x => x.StartsWith(week + "|", StringComparison.Ordinal));
        if (i >= 0 && hist[i] == line) return hist;
        // Keep the more complete read of the week.
        if (i >= 0 && hist[i].Split(';').Length > cells.Count) return hist;
        // The stored line's ';' count equals its number of cells, so a new read with at least as
        // many cells replaces that week's line; otherwise the line is appended.
        if (i >= 0) hist[i] = line; else hist.Add(line);
        // An ordinal sort on the ISO week prefix keeps the lines oldest first, so trimming from
        // index 0 drops the oldest weeks.
        hist.Sort(string.CompareOrdinal);
        while (hist.Count > 160) hist.RemoveAt(0);
        AttrHistory[key] = hist;
        Changed();
        return hist;
    }

    static void ReadPromises()
    {
        // Each visible ProgressDescription text marks one promise row; texts inside this plugin's
        // own card or layer are excluded.
        var texts = Panels.FindAll("ProgressDescription").Where(e => Shown.Visible(e) && !Own(e)).ToList();
        if (texts.Count == 0) return;
        var fresh = new Dictionary<string, List<Promise>>();
        VisualElement table = null;
        foreach (var t in texts)
        {
            // The row is the nearest streamed-table__row within 14 levels and needs at least four
            // children: who is in child 0, the text in child 1 and the status in child 3.
            var row = Up(t, x => x.ClassListContains("streamed-table__row"), 14);
            if (row == null || row.hierarchy.childCount < 4) continue;
            // The list view is taken once, from the first row found, for the item count below.
            table ??= Up(row, x => x.TryCast<StreamedListView>() != null, 10);
            var who = Bind.Plain(Tree.FirstText(row.hierarchy[0])) ?? "";
            if (who.Length == 0) continue;
            var status = row.hierarchy[3];
            var p = new Promise
            {
                Text = Bind.Plain(string.Join(" ", Tree.Texts(row.hierarchy[1]))) ?? "",
                Time = Bind.Value(t),
                Status = Bind.Plain(Tree.FirstText(status)) ?? "",
                Tone = FirstClass(status, "promise-progress-"),
                Icon = FirstClass(status, "ui-concepts-thumbs-"),
            };
            // Keyed by the short form of the shown name, so "First Last" and "F. Last" both give
            // "f. last".
            var key = Norm(Short(who));
            if (!fresh.TryGetValue(key, out var list)) fresh[key] = list = new();
            list.Add(p);
        }
        if (fresh.Count == 0) return;
        var stamp = string.Join(";", fresh.OrderBy(k => k.Key)
            .Select(k => k.Key + ":" + string.Join(",", k.Value.Select(p => p.Text + p.Time + p.Status))));
        // The flag is set before the stamp check, so it turns true even when nothing new is
        // stored.
        PromisesRead = true;
        if (stamp == _promiseKey) return;
        _promiseKey = stamp;
        // Only when every row of the list is on screen does the read replace all promises.
        var itemCount = -1;
        // Any exception while reading the count leaves -1, which keeps the old promises.
        try { itemCount = table?.TryCast<StreamedListView>()?.ItemCount ?? -1; } catch (System.Exception) { }
        if (itemCount >= 0 && itemCount <= texts.Count) Promises.Clear();
        // When not every row was on screen, only the players read now are replaced, and the others
        // keep their earlier promises.
        foreach (var (k, v) in fresh) Promises[k] = v;
        Version++;
        Plugin.Logger.LogInfo($"Promises read: {texts.Count} for {fresh.Count} players.");
    }

    static void ReadProsCons()
    {
        if (CurrentKey.Length == 0) return;
        var bodies = new List<VisualElement>();
        // Both const-list and cons-list class names are searched for the cons.
        foreach (var cls in new[] { "pros-list", "const-list", "cons-list" })
            bodies.AddRange(Panels.FindAll(cls).Where(e => Shown.Visible(e) && !Own(e)));
        if (bodies.Count == 0) return;
        var items = new List<ProCon>();
        foreach (var b in bodies) Items(b, items);
        if (items.Count == 0) return;
        // The stamp includes CurrentKey, so the same items shown for another player are still
        // stored.
        var key = CurrentKey + "|" + string.Join(";", items.Select(i => (i.Pro ? "+" : "-") + i.Icon + i.Text));
        if (key == _prosKey) return;
        _prosKey = key;
        // The list read now replaces the player's earlier pros and cons entirely.
        ProsCons[Norm(CurrentKey)] = items;
        Version++;
        Plugin.Logger.LogInfo($"FM report read ({CurrentKey}): {items.Count(i => i.Pro)} pros, {items.Count(i => !i.Pro)} cons.");
    }

    static void Items(VisualElement e, List<ProCon> into, int depth = 0)
    {
        // Hidden subtrees are skipped, and recursion stops past depth 30.
        if (e == null || depth > 30 || e.resolvedStyle.display == DisplayStyle.None) return;
        var pro = e.ClassListContains("pro-item");
        var con = e.ClassListContains("con-item");
        if (pro || con)
        {
            // The icon class is kept so the card can draw it.
            var cls = Tree.Classes(e).FirstOrDefault(c => c.StartsWith("game-concepts-procons-")) ?? "";
            // The text is the DescriptionLabel under the item's parent, not inside the item
            // itself.
            var text = Bind.Plain(Tree.Text(Tree.ByName(e.hierarchy.parent, "DescriptionLabel"))) ?? "";
            if (text.Length > 0) into.Add(new ProCon { Pro = pro, Icon = cls, Text = text });
            // An item's own children are not searched further, and an item without text adds
            // nothing.
            return;
        }
        for (int i = 0; i < e.hierarchy.childCount; i++) Items(e.hierarchy[i], into, depth + 1);
    }

    // --- Tactic panel ------------------------------------------------------

    static void ReadTactic()
    {
        // Starting eleven and substitutes.
        var rows = Panels.FindAll("StartingXI").Concat(Panels.FindAll("Sub"))
            .Where(e => Tree.TypeName(e) == "SIText" && Shown.Visible(e) && !Own(e)).ToList();
        // Only visible SIText elements named StartingXI or Sub, outside this plugin's own
        // elements, mark rows.
        if (rows.Count == 0) return;
        var fresh = new Dictionary<string, TacticRole>();
        VisualElement region = null;
        foreach (var pos in rows)
        {
            var row = Up(pos, x => x.ClassListContains("streamed-table__row"), 14);
            if (row == null) continue;
            // The first row's parent is kept, to find the tactic tile around the table.
            region ??= row.hierarchy.parent;
            // The key is the row's Player.InitialSurname binding, so it has the same form as
            // CurrentKey.
            var key = Bind.Value(Tree.Find(row, x => (Bind.PathOf(x) ?? "").EndsWith("Player.InitialSurname")));
            if (key.Length == 0) continue;
            var roles = new List<string>();
            RoleTexts(row, roles);
            // The stars: a full star counts one, a half star a half.
            var rate = Tree.ByClass(row, "fm-star-rating-container");
            float stars = 0;
            // For example, a container with two ability-max children and one ability-half child
            // gives 2.5 stars.
            if (rate != null) for (int k = 0; k < rate.hierarchy.childCount; k++)
            {
                var cl = Tree.Classes(rate.hierarchy[k]);
                if (cl.Any(x => x.StartsWith("ability-max"))) stars += 1;
                else if (cl.Any(x => x.StartsWith("ability-half"))) stars += .5f;
            }
            // Starter is true for StartingXI elements and false for Sub.
            fresh[Norm(key)] = new TacticRole
            {
                Position = Bind.Value(pos),
                Roles = string.Join(" / ", roles),
                Stars = stars,
                Starter = pos.name == "StartingXI",
            };
        }
        if (fresh.Count == 0) return;
        var stamp = string.Join(";", fresh.OrderBy(k => k.Key)
            .Select(k => $"{k.Key}:{k.Value.Position}:{k.Value.Roles}:{k.Value.Stars}"));
        // The flag is set before the stamp check, so it turns true even when nothing new is
        // stored.
        TacticsRead = true;
        if (stamp == _tacticKey) return;
        _tacticKey = stamp;
        // The tactic's name, from the tile around the table.
        var ed = Up(region, x => x.ClassListContains("si-tile"), 24);
        var named = Bind.Value(Tree.Find(Above(ed ?? region, ed != null ? 1 : 10), x => (Bind.PathOf(x) ?? "").EndsWith("Tactic.Name")));
        if (named.Length > 0) _tacticName = named;
        foreach (var r in fresh.Values) r.Tactic = _tacticName;
        // The read replaces the whole tactic store, so players no longer listed lose their roles.
        Tactics.Clear();
        foreach (var (k, v) in fresh) Tactics[k] = v;
        Version++;
        Plugin.Logger.LogInfo($"Tactic read: {fresh.Count} players ({_tacticName}).");
    }

    // The role dropdowns of one row, first text of each.
    static void RoleTexts(VisualElement e, List<string> into, int depth = 0)
    {
        // Recursion stops past depth 25, and a matched dropdown's children are not searched
        // further.
        if (e == null || depth > 25) return;
        if (e.ClassListContains("player-role-dropdown-left"))
        {
            var t = Bind.Plain(Tree.FirstText(e));
            if (!string.IsNullOrEmpty(t)) into.Add(t);
            return;
        }
        for (int i = 0; i < e.hierarchy.childCount; i++) RoleTexts(e.hierarchy[i], into, depth + 1);
    }

    // --- Competition strength ------------------------------------------------

    // competition id -> "rank|points|old".
    public static readonly Dictionary<int, string> CompRanks = new();

    // Club and competition ids by name.
    public static readonly Dictionary<string, int> ClubIds = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, int> CompIds = new(StringComparer.OrdinalIgnoreCase);

    // A competition's rank and whether it is last year's.
    public static (double Rank, bool Old)? CompRank(int id)
    {
        // An unknown or non-positive id gives null.
        if (id <= 0 || !CompRanks.TryGetValue(id, out var v)) return null;
        var parts = v.Split('|');
        double rank = 0;
        // Part 0 is read with ',' taken as a decimal point, and values above 5 are halved, e.g.
        // "8,4" -> 8.4 -> 4.2. Only when part 0 fails is part 1 used: 150 or more gives 4.5, 105
        // or more gives 3.5, any other positive value gives 2, and otherwise the rank stays 0.
        if (parts.Length > 0 && double.TryParse(parts[0].Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r0))
            rank = r0 > 5 ? r0 / 2 : r0;
        else if (parts.Length > 1 && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var b) && b > 0)
            rank = b >= 150 ? 4.5 : b >= 105 ? 3.5 : 2;
        // Part 2 equal to "true" (any case) or "1" sets Old.
        var old = parts.Length > 2 && (parts[2].Equals("true", StringComparison.OrdinalIgnoreCase) || parts[2] == "1");
        return (rank, old);
    }

    // 0 where the name is not known.
    public static int CompIdOf(string comp)
        => string.IsNullOrWhiteSpace(comp) || !CompIds.TryGetValue(comp.Trim(), out var id) ? 0 : id;
    /// <summary>
    /// Club names are matched after trimming and ignoring case; 0 where the name is not known.
    /// </summary>
    public static int ClubIdOf(string club)
        => string.IsNullOrWhiteSpace(club) || !ClubIds.TryGetValue(club.Trim(), out var id) ? 0 : id;

    // The club id of a career row, read through a hidden probe bound to the row's team.
    static int RowClubId(VisualElement row, string club)
    {
        // The probe is found by name among the row's descendants, so it survives between Ticks as
        // long as the row element does.
        var probe = Tree.ByName(row, "jm-careerprobe");
        var now = Time.unscaledTime;
        if (probe == null)
        {
            // First sight: add the probe and bind it.
            probe = new VisualElement { name = "jm-careerprobe", pickingMode = PickingMode.Ignore };
            probe.style.position = Position.Absolute; probe.style.width = 0; probe.style.height = 0;
            probe.style.overflow = Overflow.Hidden;
            foreach (var p in RowProbes) probe.Add(Bind.Probe(p));
            row.hierarchy.Add(probe);
            Bind.Now(probe);
            RowBoundAt[probe.Pointer] = now;
            return 0;
        }
        // The children follow RowProbes order: club id, team name, club name.
        var ids = Bind.Value(probe[0]);
        // Settled only when the probe names the row's own club.
        var rowClub = Bind.Value(probe[1]);
        var other = Bind.Value(probe[2]);
        // The id is taken only once the probe's team or club name equals the club shown in the
        // row, so a value bound for another team is not used.
        bool settled = club.Length > 0
            && (string.Equals(rowClub, club, StringComparison.OrdinalIgnoreCase)
                || string.Equals(other, club, StringComparison.OrdinalIgnoreCase));
        // Only the digits of the id text are parsed, e.g. "#1234" -> 1234.
        if (int.TryParse(new string(ids.Where(char.IsDigit).ToArray()), out var id) && id > 0 && settled)
            return id;
        // Unanswered: bind again, at most once per probe per second.
        if (!RowBoundAt.TryGetValue(probe.Pointer, out var bound) || now - bound > 1f)
        {
            // The map is keyed by native pointers and is cleared whole once it passes 300 entries,
            // after which any probe may bind again at once.
            if (RowBoundAt.Count > 300) RowBoundAt.Clear();
            Bind.Now(probe);
            RowBoundAt[probe.Pointer] = now;
        }
        return 0;
    }
    static readonly string[] RowProbes =
        ["binding.Team.Club.UniqueId", "binding.Team.Name", "binding.Team.Club.Name"];
    /// <summary>
    /// Probe pointer -&gt; unscaled time of its last bind, which limits rebinding to once per
    /// second.
    /// </summary>
    static readonly Dictionary<IntPtr, float> RowBoundAt = new();

    static void ReadCareer()
    {
        if (CurrentKey.Length == 0) return;
        // The career table, for outfield players or keepers.
        VisualElement card = null;
        var keeper = false;
        // The outfield table is tried first, then the keeper table; the first visible one found
        // decides Keeper.
        foreach (var cls in new[] { "StreamedTable-NotGoalkeeper", "StreamedTable-Goalkeeper" })
        {
            card = Panels.FindAll(cls).FirstOrDefault(e => Shown.Visible(e) && !Own(e));
            if (card != null) { keeper = cls.EndsWith("-Goalkeeper"); break; }
        }
        if (card == null) return;
        var rows = new List<Career.Row>();
        foreach (var row in card.Query(null, "streamed-table__row").Build().ToList())
        {
            var cells = new List<VisualElement>();
            // Selection cells and the probe are left out, so cell indexes are stable: 0 is the
            // season, 1 the club and 4 the competition.
            for (int i = 0; i < row.hierarchy.childCount; i++)
                if (Tree.TypeName(row.hierarchy[i]) != "SelectionCell" && row.hierarchy[i].name != "jm-careerprobe") cells.Add(row.hierarchy[i]);
            // Rows with fewer than ten cells, or whose first cell is not a season, are skipped.
            if (cells.Count < 10) continue;
            var r = new Career.Row();
            foreach (var c in cells) r.Cells.Add(Bind.Plain(string.Join(" ", Tree.Texts(c))) ?? "");
            if (!Career.IsSeason(r.Cells[0])) continue;
            r.Crest = Shown.Picture(cells[1]);
            r.Comp = Shown.Picture(cells[4]);
            // Keep every club's crest, so any player on a season card can show his own.
            r.CrestPic = RememberCrest(r.Cells[1], Shown.Pic(cells[1]));
            if (r.Cells[1].Length == 0) LogEmptyClub(cells[1]);
            // This is 0 until the probe settles; once it does, ClubIds learns the name -> id pair.
            r.ClubId = RowClubId(row, r.Cells[1]);
            if (r.ClubId > 0 && ClubIdOf(r.Cells[1]) != r.ClubId)
            {
                ClubIds[r.Cells[1].Trim()] = r.ClubId;
                Changed();
            }
            rows.Add(r);
        }
        if (rows.Count == 0) return;
        // The rows are cleaned before stamping, so duplicate seasons don't change the stamp.
        rows = Clean(rows);
        var key = CurrentKey + "|" + string.Join(";", rows.Select(r => string.Join(",", r.Cells)));
        if (key == _careerKey) return;
        _careerKey = key;
        // The store key is the normalised CurrentKey.
        var fullName = Norm(CurrentKey);
        // Rows read before and not shown now are kept.
        if (Careers.TryGetValue(fullName, out var old) && old.Keeper == keeper)
            foreach (var o in old.Rows)
                if (!rows.Any(n => Same(n, o) || SameSeason(n, o))) rows.Add(o);
        // Newest first, duplicates dropped.
        rows = Clean(rows.OrderByDescending(r => Career.Season(r.Cells[0])).ToList());
        // Old rows are merged only when the stored table is of the same kind, keeper or not. The
        // stable sort puts rows read now ahead of old ones of the same season, so the cleaning
        // keeps the new row unless only the old one has a club name.
        Careers[fullName] = new CareerData { Rows = rows, Keeper = keeper };
        Version++;
        Plugin.Logger.LogInfo($"Career page read ({CurrentKey}): {rows.Count} rows.");
    }

    // Logs the tree of a club cell without a name, once per player.
    static readonly HashSet<string> EmptyClubLogged = new();
    static void LogEmptyClub(VisualElement cell)
    {
        // The cell tree is logged once per CurrentKey while the process runs.
        if (!EmptyClubLogged.Add(CurrentKey)) return;
        var sb = new System.Text.StringBuilder();
        void Walk(VisualElement e, int depth)
        {
            // The walk stops past depth 12, or once the text passes 2500 characters, which bounds
            // the log size.
            if (e == null || depth > 12 || sb.Length > 2500) return;
            sb.Append(' ', depth * 2).Append(Tree.TypeName(e));
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            foreach (var c in Tree.Classes(e)) sb.Append(" .").Append(c);
            var t = Tree.Text(e);
            if (!string.IsNullOrEmpty(t)) sb.Append(" \"").Append(t).Append('"');
            if (!string.IsNullOrEmpty(e.tooltip)) sb.Append(" tip=\"").Append(e.tooltip).Append('"');
            var bp = Bind.PathOf(e);
            if (!string.IsNullOrEmpty(bp)) sb.Append(" {").Append(bp).Append('}');
            sb.Append(e.resolvedStyle.display == DisplayStyle.None ? " (hidden)" : "").Append('\n');
            for (int i = 0; i < e.hierarchy.childCount; i++) Walk(e.hierarchy[i], depth + 1);
        }
        Walk(cell, 0);
        Plugin.Logger.LogInfo($"Career without club names ({CurrentKey}), FM's cell:\n{sb}");
    }

    /// <summary>
    /// Same season text, same competition text, and the same club ignoring case.
    /// </summary>
    static bool Same(Career.Row a, Career.Row b)
        => a.Cells[0] == b.Cells[0] && string.Equals(a.Cells[1], b.Cells[1], StringComparison.OrdinalIgnoreCase) && a.Cells[4] == b.Cells[4];

    // The in-game date from the top bar; the last one read stays where none is shown.
    static string ReadToday()
    {
        foreach (var e in Panels.FindAll("Month"))
        {
            if (Tree.TypeName(e) != "SIText") continue;
            var s = Bind.Plain(Tree.Text(e)) ?? "";
            // Only a text that is wholly a d/m/yyyy date (dot or slash) is taken.
            if (DateText.IsMatch(s)) return s;
        }
        return Today;
    }

    static readonly System.Text.RegularExpressions.Regex DateText = new(@"^\d{1,2}[./]\d{1,2}[./]\d{4}$");

    // Dates as day, month, year; the day is clamped to the month's length.
    public static DateTime? ParseDate(string s)
    {
        // The pattern may sit anywhere in the text, unlike DateText, which must match the whole
        // string.
        var m = System.Text.RegularExpressions.Regex.Match(s ?? "", @"(\d{1,2})[./](\d{1,2})[./](\d{4})");
        if (!m.Success) return null;
        int x = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value), yr = int.Parse(m.Groups[3].Value);
        // The day and month are range-checked first; a valid day beyond the month's end is
        // clamped, e.g. day 31 in month 2 of a non-leap year becomes day 28.
        if (y < 1 || y > 12 || x < 1 || x > 31) return null;
        // A year outside DateTime's range throws inside the try and gives null.
        try { return new DateTime(yr, y, Math.Min(x, DateTime.DaysInMonth(yr, y))); }
        catch (Exception) { return null; }
    }

    // Match sharpness per player, from the icon class of the squad table.
    static void ReadSquad()
    {
        var tables = Panels.FindAll("playertable").Where(e => Shown.Visible(e) && !Own(e)).ToList();
        if (tables.Count == 0) return;
        const string icon = "scaling-icons-sharpness-sharpness-";
        var fresh = new Dictionary<string, Sharpness>();
        foreach (var table in tables)
            foreach (var row in table.Query(null, "streamed-table__row").Build().ToList())
            {
                var cell = Tree.Find(row, x => Tree.Classes(x).Any(c => c.StartsWith(icon)));
                if (cell == null) continue;
                var cls = Tree.Classes(cell).First(c => c.StartsWith(icon));
                // The level is the number after "sharpness-sharpness-" in the icon class.
                var m = System.Text.RegularExpressions.Regex.Match(cls, @"sharpness-sharpness-(\d+)");
                if (!m.Success) continue;
                var name = Bind.Plain(Tree.Text(Tree.Find(row, x => x.name == "primary-text" && Tree.TypeName(x) == "SIText"))) ?? "";
                if (name.Length == 0 || name.Any(char.IsDigit)) continue;
                // Keyed by short form; the rows are merged into Sharp, so players not shown now
                // keep their last level.
                fresh[Norm(Short(name))] = new Sharpness { Level = int.Parse(m.Groups[1].Value), Icon = cls };
            }
        if (fresh.Count == 0) return;
        // The flag is set before the stamp check, so it turns true even when nothing new is
        // stored.
        SquadRead = true;
        // The stamp uses only name and level, so a changed icon class with the same level is not
        // stored.
        var stamp = string.Join(";", fresh.OrderBy(k => k.Key).Select(k => k.Key + k.Value.Level));
        if (stamp == _sharpKey) return;
        _sharpKey = stamp;
        foreach (var (k, v) in fresh) Sharp[k] = v;
        Version++;
        Plugin.Logger.LogInfo($"Match sharpness read: {fresh.Count} players.");
    }

    // Words that mark a release clause line.
    static readonly string[] ClauseWords = { "release", "ausstieg", "mindestablöse", "minimum fee" };

    // The release clause of the player's contract, at most every two seconds.
    static void ReadContract()
    {
        if (CurrentKey.Length == 0 || Time.unscaledTime < _contractAt) return;
        _contractAt = Time.unscaledTime + 2f;
        var cells = new List<VisualElement>();
        foreach (var e in Panels.FindAll("content-container").Concat(Panels.FindAll("GridLayout")))
        {
            if (Own(e) || !Shown.Visible(e)) continue;
            // Only containers within 12 levels of a GridSafeArea and without a
            // PlayerAttributesBlock are searched.
            if (Up(e, x => x.name == "GridSafeArea", 12) == null || e.Q("PlayerAttributesBlock") != null) continue;
            foreach (var t in e.Query(null, "sitext").Build().ToList())
                if ((Bind.PathOf(t) ?? "").StartsWith("contract.", StringComparison.OrdinalIgnoreCase) && Shown.Visible(t))
                    cells.Add(t);
        }
        // Fewer than three visible contract.* texts is treated as the contract not being on
        // screen.
        if (cells.Count < 3) return;
        // The clause is looked for in the block up to six levels above the first contract text.
        var block = Above(cells[0], 6);
        var clause = "";
        foreach (var t in block.Query(null, "sitext").Build().ToList())
        {
            var s = Bind.Plain(Tree.Text(t)) ?? "";
            if (s.Length == 0 || !ClauseWords.Any(w => s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) || !Shown.Visible(t)) continue;
            // The clause line is the matching text's grandparent, falling back to the text itself;
            // at most four distinct non-blank texts of it are joined with " · ".
            var line = t.hierarchy.parent?.hierarchy.parent ?? t;
            clause = string.Join(" · ", Tree.Texts(line).Select(x => Bind.Plain(x))
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(4));
            break;
        }
        // An empty clause is stored too, so a player without one is remembered as such.
        var key = CurrentKey + "|" + clause;
        if (key == _clauseKey) return;
        _clauseKey = key;
        Clauses[Norm(CurrentKey)] = new Clause { Text = clause };
        Version++;
        Plugin.Logger.LogInfo($"Contract read ({CurrentKey}): release clause {(clause.Length > 0 ? clause : "none")}.");
    }

    // The first part of a clause line with a figure that is not the clause's own label.
    public static string ClauseAmount(string line)
    {
        if (string.IsNullOrEmpty(line)) return "";
        // For example, "Release Clause · 10M · Foreign clubs" -> "10M". With no such part, the
        // whole line is returned.
        foreach (var part in line.Split('·').Select(p => p.Trim()))
            if (part.Any(char.IsDigit) && !ClauseWords.Any(w => part.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                return part;
        return line;
    }

    // Tactical understanding: per-player rows with a radial level, or, on a player's own
    // page, the selected gauge step per section.
    static void ReadUnderstanding()
    {
        var boxes = Panels.FindAll("TacticalEffectiveness").Where(e => Shown.Visible(e) && !Own(e)).ToList();
        if (boxes.Count == 0) return;
        const string radial = "tactical-effectiveness-radial-";
        var read = new Dictionary<string, Understanding>();
        // section and sub are set by the headings met during the walk, so each row takes the
        // nearest heading before it in tree order.
        string section = "", sub = "";
        void Walk(VisualElement e, int depth)
        {
            if (e == null || depth > 90 || e.resolvedStyle.display == DisplayStyle.None) return;
            if (Tree.TypeName(e) == "SIText")
            {
                var s = Bind.Plain(Tree.Text(e)) ?? "";
                // A heading-md text starts a new section and clears sub; a short content-wrap text
                // (under 32 characters) becomes the sub-title.
                if (e.ClassListContains("heading-md") && s.Length > 0) { section = s.Trim(); sub = ""; return; }
                if (e.ClassListContains("content-wrap") && s.Length > 0 && s.Length < 32) sub = s.Trim();
                return;
            }
            if (e.ClassListContains("streamed-table__row"))
            {
                var ring = Tree.Find(e, x => Tree.Classes(x).Any(y => y.StartsWith(radial)));
                var name = Bind.Plain(Tree.Text(Tree.Find(e, x => x.name == "primary-text" && Tree.TypeName(x) == "SIText"))) ?? "";
                // The row must have a radial ring and a name of at least three characters with no
                // digit.
                if (ring == null || name.Length < 3 || name.Any(char.IsDigit)) return;
                // The level is the number after the radial prefix of the ring's class; a class
                // that doesn't parse drops the row.
                if (!int.TryParse(Tree.Classes(ring).First(y => y.StartsWith(radial)).Substring(radial.Length), out var level)) return;
                var title = sub.Length > 0 ? sub : section;
                // Names containing a dot are kept as they are; other names are shortened.
                var key = Norm(name.Contains('.') ? name : Short(name));
                if (!read.TryGetValue(key, out var u)) read[key] = u = new();
                // Only the first level per title is kept for each player.
                if (!u.Facets.Any(f => f.Title == title)) u.Facets.Add(new Facet { Title = title, Level = level });
                return;
            }
            for (int i = 0; i < e.hierarchy.childCount; i++) Walk(e.hierarchy[i], depth + 1);
        }
        foreach (var b in boxes) Walk(b, 0);
        var perPlayer = read.Count > 0;
        // The gauge read runs only when no per-player rows were found, and it stores under the
        // visible player's normalised key.
        if (read.Count == 0)
        {
            var ownKey = Norm(ReadCurrentKey());
            if (ownKey.Length == 0) return;
            var own = new Understanding();
            var heading = "Overall Effectiveness";
            void Gauge(VisualElement e, int depth)
            {
                if (e == null || depth > 90 || e.resolvedStyle.display == DisplayStyle.None) return;
                if (Tree.TypeName(e) == "SIText")
                {
                    var s = Bind.Plain(Tree.Text(e)) ?? "";
                    // Headings other than the two panel titles rename the current section; each
                    // selected gauge step adds one facet under that heading, at most once per
                    // title.
                    if (e.ClassListContains("heading-md") && s.Length > 0 && s != "Tactical Effectiveness" && s != "Breakdown")
                        heading = s.Trim();
                    return;
                }
                if (e.ClassListContains("gauge-step--selected"))
                {
                    var cls = Tree.Classes(e).FirstOrDefault(c => c.StartsWith("tactical-effectiveness-") && char.IsDigit(c[c.Length - 1]));
                    if (cls != null && int.TryParse(cls.Substring("tactical-effectiveness-".Length), out var level)
                        && !own.Facets.Any(f => f.Title == heading))
                        own.Facets.Add(new Facet { Title = heading, Level = level });
                    return;
                }
                for (int i = 0; i < e.hierarchy.childCount; i++) Gauge(e.hierarchy[i], depth + 1);
            }
            foreach (var b in boxes) Gauge(b, 0);
            if (own.Facets.Count == 0) return;
            read[ownKey] = own;
        }
        // Facets from the gauge are stored, but only per-player rows set the flag.
        if (perPlayer) UnderstandingRead = true;
        var stamp = string.Join(";", read.OrderBy(k => k.Key)
            .Select(k => k.Key + string.Join(",", k.Value.Facets.Select(f => f.Title + f.Level))));
        if (stamp == _understoodKey) return;
        _understoodKey = stamp;
        // The entries are merged, so players not in this read keep their earlier understanding.
        foreach (var (k, v) in read) Understood[k] = v;
        Version++;
        var first = read.First();
        Plugin.Logger.LogInfo($"Tactical understanding read: {read.Count} players, e.g. {first.Key}: {string.Join(", ", first.Value.Facets.Select(f => $"{f.Title} {f.Level}"))}.");
    }

    // The individual training tool: focus, intensity, roles and workload of the player shown.
    static void ReadTraining()
    {
        foreach (var tool in Panels.FindAll("TeamIndividualTrainingTool"))
        {
            if (!Shown.Visible(tool)) continue;
            // The last visible text of a part; a lone text is only its label.
            string Pick(string part)
            {
                var box = Tree.ByName(tool, part);
                if (box == null) return "";
                var texts = new List<string>();
                foreach (var t in box.Query(null, "sitext").Build().ToList())
                {
                    if (!Shown.Visible(t)) continue;
                    var s = Bind.Plain(Tree.Text(t)) ?? "";
                    if (s.Length > 0) texts.Add(s.Trim());
                }
                // For example, visible texts ["Focus", "Agility"] give "Agility", and a lone label
                // gives "".
                return texts.Count <= 1 ? "" : texts[texts.Count - 1];
            }
            var name = Bind.Plain(Tree.Text(Tree.Find(tool, x => x.name == "player-name" && Tree.TypeName(x) == "SIText"))) ?? "";
            if (name.Length < 3) continue;
            var plan = new TrainingPlan
            {
                Focus = Pick("focus"),
                Intensity = Pick("intensity"),
                IpRole = Pick("iprole"),
                OopRole = Pick("ooprole"),
                Workload = Bind.Plain(Tree.Text(Tree.ByName(Tree.ByName(tool, "Workload"), "value"))) ?? "",
            };
            // A tool with neither focus nor intensity is skipped in favour of the next one.
            if (plan.Focus.Length == 0 && plan.Intensity.Length == 0) continue;
            var stamp = name + "|" + plan.Focus + "|" + plan.Intensity + "|" + plan.IpRole + "|" + plan.OopRole + "|" + plan.Workload;
            // Only the first visible tool with a plan is read per Tick; an unchanged stamp returns
            // without looking at the rest.
            if (stamp == _planKey) return;
            _planKey = stamp;
            // Keyed by the short form of the tool's player-name text.
            Plans[Norm(Short(name))] = plan;
            Version++;
            Plugin.Logger.LogInfo($"Individual training read ({name}): {plan.Focus} · {plan.Intensity} · {plan.IpRole} / {plan.OopRole} · {plan.Workload}.");
            return;
        }
    }

    /// <summary>
    /// Two elements count as the same when both are non-null and wrap the same native pointer.
    /// </summary>
    static bool Same(VisualElement a, VisualElement b)
        => a != null && b != null && a.Pointer == b.Pointer;

    // The club crest remembered per club, so a career can show the crest of any club.
    static readonly Dictionary<string, Pic> Crests = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The number of club names that currently have a crest entry, alive or not.
    /// </summary>
    public static int CrestCount => Crests.Count;
    /// <summary>
    /// Trims the name and ignores case; a crest whose Pic is no longer Alive counts as missing.
    /// </summary>
    public static Pic CrestOf(string club)
        => !string.IsNullOrWhiteSpace(club) && Crests.TryGetValue(club.Trim(), out var p) && p.Alive ? p : null;
    public static Pic RememberCrest(string club, Pic pic)
    {
        // With no live picture or no club name, the stored crest is returned if there is one, and
        // otherwise the given picture.
        if (pic == null || !pic.Alive || string.IsNullOrWhiteSpace(club)) return CrestOf(club) ?? pic;
        var k = club.Trim();
        // A stored crest that is alive and Own is kept. Otherwise the given picture is copied with
        // Copy(128), and the copy is stored and returned.
        if (Crests.TryGetValue(k, out var have) && have.Alive && have.Own) return have;
        var own = pic.Copy(128);
        Crests[k] = own;
        return own;
    }

    // The same season: season, cells 5 and 6 alike, and the club alike where both have one.
    static bool SameSeason(Career.Row a, Career.Row b)
        => a.Cells.Count > 6 && b.Cells.Count > 6
            && a.Cells[0] == b.Cells[0] && a.Cells[5] == b.Cells[5] && a.Cells[6] == b.Cells[6]
            && (a.Cells[1].Length == 0 || b.Cells[1].Length == 0 || a.Cells[1] == b.Cells[1]);

    // One row per season; a row with a club name wins over one without.
    public static List<Career.Row> Clean(List<Career.Row> rows)
    {
        var result = new List<Career.Row>();
        foreach (var r in rows)
        {
            // Cell 9 is rewritten through Career.Rating in place on every row, including rows that
            // are then dropped.
            if (r.Cells.Count > 9) r.Cells[9] = Career.Rating(r.Cells[9]);
            var i = result.FindIndex(k => SameSeason(k, r));
            if (i < 0) result.Add(r);
            else if (result[i].Cells[1].Length == 0 && r.Cells[1].Length > 0) result[i] = r;
        }
        return result;
    }

    // Our own card and layer are not FM's pages and are never read.
    static bool Own(VisualElement e)
    {
        // Walks every ancestor up to the root; a match on the element itself counts too.
        for (var a = e; a != null; a = a.hierarchy.parent) if (a.name == "jm-career" || a.name == "jm-layer") return true;
        return false;
    }

    static VisualElement Up(VisualElement e, Func<VisualElement, bool> match, int levels)
    {
        // Tests e first and then its ancestors, so at most levels elements are checked, self
        // included.
        for (int i = 0; e != null && i < levels; i++, e = e.hierarchy.parent)
            if (match(e)) return e;
        return null;
    }

    // Climbs up to the given number of levels, stopping at the root.
    static VisualElement Above(VisualElement e, int levels)
    {
        // For example, levels 6 from a node three below the root returns the root; null stays
        // null.
        for (int i = 0; e?.hierarchy.parent != null && i < levels; i++) e = e.hierarchy.parent;
        return e;
    }

    /// <summary>
    /// Searches e's subtree through Tree.Find and returns the first class with the prefix, or "".
    /// </summary>
    static string FirstClass(VisualElement e, string prefix)
    {
        var c = Tree.Find(e, x => Tree.Classes(x).Any(k => k.StartsWith(prefix)));
        return c == null ? "" : Tree.Classes(c).First(k => k.StartsWith(prefix));
    }

    // -- Promises and pros and cons, per player ------------------------
    static readonly Dictionary<string, List<Promise>> Promises = new();
    static readonly Dictionary<string, List<ProCon>> ProsCons = new();

    public sealed class Promise
    {
        /// <summary>
        /// Time is the bound value of the ProgressDescription element, and Status is the first text
        /// of the row's fourth cell.
        /// </summary>
        public string Text = "", Time = "", Status = "";
        public string Tone = "", Icon = "";     // the progress and thumbs icon classes
    }

    // An entry of 'Pros & Cons' with its icon class.
    public sealed class ProCon { public bool Pro; public string Icon = "", Text = ""; }

    // --- Tactic panel: who plays as what ----------------------------------

    static readonly Dictionary<string, TacticRole> Tactics = new();

    /// <summary>
    /// Tactic is the tactic name shared by every role of one read; Stars counts 1 per full star and
    /// 0.5 per half star.
    /// </summary>
    public sealed class TacticRole { public string Position = "", Roles = "", Tactic = ""; public float Stars; public bool Starter; }

    // Career seasons as read.
    static readonly Dictionary<string, CareerData> Careers = new();

    /// <summary>
    /// Stored as the fourth item of every look and inside SnapRule; a different value makes LookOf
    /// ignore every stored look and SnapOf every stored snap.
    /// </summary>
    const string LookRule = "drei-je-stufe-17";
    public static void RememberLook(IEnumerable<string> keys, int tier, string tone, List<string> foils)
    {
        // Built in the same four-item form that LookOf checks, with null tone and foils stored as
        // empty.
        var val = new List<string> { tier.ToString(), tone ?? "", string.Join(",", foils ?? new()), LookRule };
        var changed = false;
        foreach (var k in keys ?? Enumerable.Empty<string>())
        {
            var n = Norm(k);
            if (n.Length == 0) continue;
            // A key is written only when its stored list differs item by item, so an identical
            // look leaves Version alone.
            if (!CardLooks.TryGetValue(n, out var have) || !have.SequenceEqual(val)) { CardLooks[n] = val; changed = true; }
        }
        if (changed) Version++;
    }

    /// <summary>
    /// Keeper records which of the two career tables the rows came from; ReadCareer merges old rows
    /// only when it matches.
    /// </summary>
    public sealed class CareerData { public List<Career.Row> Rows = new(); public bool Keeper; }

    // Match sharpness: the icon class and its level.
    public sealed class Sharpness { public string Icon = ""; public int Level; }

    /// <summary>
    /// Short-form key -&gt; the last sharpness read; entries are never removed here.
    /// </summary>
    static readonly Dictionary<string, Sharpness> Sharp = new();

    // The release clause line of the contract.
    public sealed class Clause { public string Text = ""; }

    /// <summary>
    /// Normalised page key -&gt; the last clause line read, empty when none was found.
    /// </summary>
    static readonly Dictionary<string, Clause> Clauses = new();

    // Tactical understanding: a level per facet.
    public sealed class Understanding { public List<Facet> Facets = new(); }
    /// <summary>
    /// Title is the sub-title or section heading the level was read under.
    /// </summary>
    public sealed class Facet { public string Title = ""; public int Level; }

    /// <summary>
    /// Short or dotted name key -&gt; facets; gauge reads store under the page key.
    /// </summary>
    static readonly Dictionary<string, Understanding> Understood = new();

    // The individual training plan.
    public sealed class TrainingPlan
    {
        public string Focus = "", Intensity = "", IpRole = "", OopRole = "", Workload = "";
    }

    /// <summary>
    /// Short-form key -&gt; the last individual training plan read.
    /// </summary>
    static readonly Dictionary<string, TrainingPlan> Plans = new();

    /// <summary>
    /// The last stamp of each reader, plus the last tactic name found; a reader whose new stamp
    /// equals its stored one writes nothing.
    /// </summary>
    static string _promiseKey = "", _prosKey = "", _tacticKey = "", _careerKey = "", _tacticName = "", _sharpKey = "", _clauseKey = "", _understoodKey = "", _planKey = "";

    // How to dress a player's card, keyed by player; saved with the rest.
    static readonly Dictionary<string, CardPref> CardPrefs = new();

    public sealed class CardPref
    {
        /// <summary>
        /// Null lists mean no pick of that kind; HasHandPicks also treats empty lists as none.
        /// </summary>
        public List<string> Coins, FoilsPicked, FoilsForced; public string FoilColour;
        public bool RulesKept;
        public List<string> CoinsPicked, BadgesPicked; public string Position, Tone;
        public string Paper, Metal, Ink, Rim, Zones, Band, BandMetal, Font, FontScope, Case;
        public string NameText;             // the name as printed
        public List<string> ClubColours;
        public string Style, Background;
        public bool Cheat;
        public int? CheatTier;
        public List<string> CheatCoins, CheatFoils, CheatBadges;
        public Dictionary<string, string> Labels;
        public List<string> BadgesOff;
        public string Symbol;
        public Dictionary<string, string> Symbols;
        public long? LookAt;
        public string Shape, Photo, Deco, Badges;
        public Dictionary<string, bool> Parts; public int? Tier; public string Back;
        public string DesignSeal, CheatSeal;
        /// <summary>
        /// MemberwiseClone copies the fields only, so the lists and dictionaries stay shared with
        /// the original.
        /// </summary>
        public CardPref Shallow() => (CardPref)MemberwiseClone();
        /// <summary>
        /// Unlike the other lists, these start empty rather than null, and DropHandPicks resets
        /// them the same way.
        /// </summary>
        public List<string> FoilsOff = new(), FoilsOn = new();
    }
}
