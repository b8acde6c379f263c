/*
 * Draws a training board inside the game's detail panel, below its header, and keeps it current
 * across repeated calls to Draw. Each call reads the attributes, traits and feet from the popup's
 * frames, caches the fullest reading per player, and completes it with TrainingLive's lists. It
 * then lays values the game shows right now over those noted earlier in PageMemory and builds a
 * string key of everything it would draw. Only when that key changes are the boxes cleared and
 * refilled by the Fill methods, which find their bodies by the element names that Skeleton and Box
 * assign. Static fields carry the last key, the current header, the chosen progress range and the
 * note throttle between calls; Remove clears the key so the next Draw rebuilds everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Core;
using SI.Bindable;

namespace IxveVia;

/// <summary>Training board under FM's training detail panel: attributes,
/// traits and feet, training form, progress, happiness, coach report and
/// tactical familiarity.
///
/// The attributes are read from the popup's own frames and completed with
/// FM's lists when the popup shows fewer.</summary>
internal static class TrainingBoard
{
    /// <summary>
    /// Captures one to three digits followed by optional whitespace and a percent sign, so "87 %"
    /// yields "87" as its first group.
    /// </summary>
    private static readonly Regex Percent = new(@"(\d{1,3})\s*%");

    /// <summary>
    /// Used as both the root element's class and its name; Draw looks an existing board up by this
    /// name and Remove takes it out by it.
    /// </summary>
    public const string BoardName = "jm-tb";

    /// <summary>
    /// Keys of log messages already written ("small", "drawn" plus player, "attrs" plus player), so
    /// each message is logged at most once per key for the life of the process.
    /// </summary>
    private static readonly HashSet<string> Logged = [];

    // The popup's attribute frames and the column each one goes to.
    private static readonly (string Frame, int Group)[] Frames =
    [
        ("TechnicalFrame", 0),
        ("GoalkeepingFrame", 0),
        ("Goalkeeping", 0),
        ("MentalsFrame", 1),
        ("PhysicalFrame", 2),
        ("SetPiecesFrame", 2),
        ("GKTechnicalFrame", 2),
        ("GKTechnical", 2),
    ];

    // Words that mark a line as being about training.
    private static readonly string[] TrainingWords =
        ["train", "coach", "trainer", "workload", "belastung", "facilit", "anlage", "intens", "focus", "schwerpunkt", "einzel", "individual", "resistance"];

    // The progress ranges in days, 0 for all.
    private static readonly (int Days, string De, string En)[] Ranges =
    [
        (28, "4 Wo.", "4 wk"),
        (91, "3 Mon.", "3 mo"),
        (365, "12 Mon.", "12 mo"),
        (0, "Alles", "All"),
    ];

    /// <summary>
    /// Shared traffic-light colours for form bars, group levels, progress bars and familiarity
    /// bars; each caller applies its own thresholds.
    /// </summary>
    private static readonly Color Good = new(0.592f, 0.816f, 0.498f);
    private static readonly Color Mid = new(0.89f, 0.796f, 0.416f);
    private static readonly Color Bad = new(0.91f, 0.51f, 0.424f);

    // A goalkeeper's frames.
    internal static bool GkPiece(string f) => f.StartsWith("Goalkeeping", StringComparison.Ordinal)
        || f.StartsWith("GKTechnical", StringComparison.Ordinal);

    // A frame that has been laid out with a height.
    internal static bool Shown(VisualElement e) => e.layout.height > 0 && !float.IsNaN(e.layout.height);

    // The fullest attribute reading per player, and the last traits and feet.
    private static readonly Dictionary<string, List<Group>> AttrCache = [];
    /// <summary>
    /// The last non-empty traits and feet per player, used whenever the popup's traits frame is
    /// missing or not laid out.
    /// </summary>
    private static readonly Dictionary<string, (List<string>, List<Foot>)> TraitCache = [];

    /// <summary>
    /// Set on every Draw and cleared together with _key when the board is created or removed.
    /// </summary>
    private static string _player = "";
    /// <summary>
    /// The full draw key of the last rebuild; an empty value forces the next Draw to refill every
    /// box.
    /// </summary>
    private static string _key = "";
    /// <summary>
    /// Index into Ranges for the progress chart; the default of 1 selects the 91-day range, and the
    /// range buttons change it.
    /// </summary>
    private static int _range = 1;
    /// <summary>
    /// The player last noted and the unscaled time after which the attributes may be noted again,
    /// which limits PageMemory writes to one every two seconds per player.
    /// </summary>
    private static string _notedFor = "";
    private static float _notedAt;
    /// <summary>
    /// The header of the latest Draw, read by the happiness click handler at click time rather than
    /// captured when the skeleton was built.
    /// </summary>
    private static VisualElement _header;

    /// <summary>Draws the board into FM's detail panel below its header.
    /// Returns false while there is no panel or not enough room.</summary>
    public static bool Draw(VisualElement detail, VisualElement header, VisualElement attrs,
        string player, string rating)
    {
        // A panel with no height has not been laid out yet, so there is nothing to measure
        // against.
        if (detail == null || header == null || detail.worldBound.height <= 0)
        {
            return false;
        }
        // Below the header, down to the bottom of the panel.
        float top = header.worldBound.yMax - detail.worldBound.y + 10;
        // Example: header bottom at world y 200 and panel top at y 50 give top 160; with a panel
        // height of 600 that leaves 440 free, enough to draw.
        float free = detail.worldBound.height - top;
        // Needs at least 360 free height and a 760-wide panel; returning false leaves the game's
        // own content in place, and the message is logged only once.
        if (free < 360 || detail.worldBound.width < 760)
        {
            if (Logged.Add("small"))
                Plugin.Logger.LogInfo($"Training board: not enough room ({(int)detail.worldBound.width}×{(int)free}) - FM's part stays.");
            return false;
        }

        // The board is built once and then reused on later calls; only its content is refilled.
        var board = Tree.ByName(detail, BoardName);
        if (board == null)
        {
            board = Skeleton();
            detail.hierarchy.Add(board);
            Bind.Now(board);
            _key = _player = ""; // a fresh board draws everything anew
        }
        // Re-set on every call because the header's bottom can move between calls.
        board.style.top = top;

        _player = player;
        _header = header;

        // An empty reading, for example while the popup is closing, falls back to the cached one;
        // a reading with at least as many rows replaces the cache.
        var groups = ReadAttributes(attrs);
        // Never overwrite a fuller reading with a shorter one.
        if (groups.Count > 0
            && (!AttrCache.TryGetValue(player, out var old) || Rows(groups) >= Rows(old)))
            AttrCache[player] = groups;
        else if (AttrCache.TryGetValue(player, out old)) groups = old;
        // Unlike the attributes, any non-empty traits or feet reading replaces the cache, whatever
        // its length.
        var (traits, feet) = ReadTraitsAndFeet(attrs);
        if (traits.Count > 0 || feet.Count > 0) TraitCache[player] = (traits, feet);
        else if (TraitCache.TryGetValue(player, out var tf)) (traits, feet) = tf;
        // Strips a leading list number, so "12. Name" becomes "Name", before the name is used for
        // live reads and PageMemory keys.
        string name = Regex.Replace(player ?? "", @"^\s*\d+\.\s*", "").Trim();
        // Reads from the TrainingLive element that Skeleton added to this board.
        var live = TrainingLive.Read(board, name);
        // Runs after caching, so AttrCache holds only what the popup showed; Complete works on a
        // copy and leaves the cached list untouched.
        groups = Complete(groups, live, player);

        // A comma is turned into a dot so "6,85" parses; anything that still fails, such as an
        // empty string, is replaced by the live rating.
        if (!double.TryParse((rating ?? "").Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            rating = live.Rating; // not drawn this round: FM keeps it per player
        // Records this week's rating if it is new or changed, and returns up to ten weeks for the
        // form chart.
        var form = NoteForm(board, name, (rating ?? "").Replace(',', '.'));

        // All stored keys for this player; Of and the other PageMemory lookups try them in order.
        var keys = PageMemory.KeysOf(name);
        // Noting needs attributes to note and either a different player than last time or the
        // two-second wait to have passed.
        bool note = groups != null && groups.Count > 0 && (name != _notedFor || Time.unscaledTime >= _notedAt);
        if (note)
        {
            _notedFor = name;
            _notedAt = Time.unscaledTime + 2;
        }
        // Note the attributes at most every two seconds, else read the history.
        var attr = note
            ? PageMemory.NoteAttributes(PageMemory.RowKey(name),
                groups.SelectMany(g => g.Rows).Select(r => (r.Name, r.Value)))
            : Of(PageMemory.AttrHistory, keys) ?? [];
        // Each lookup returns the first non-empty list found under any of the player's keys, or
        // null when none has one.
        var mood = Of(PageMemory.TrainingMood, keys);
        var happy = Of(PageMemory.Happiness, keys);
        var feedback = Of(PageMemory.TrainingFeedback, keys);
        var pros = PageMemory.ProsConsOf(keys);
        var story = PageMemory.UnderstandingOf(keys);
        // What FM is showing right now beats what was noted earlier.
        if (live.Mood.Length > 0) mood = [live.Mood];
        // Happiness entries use a first-character code: "=" marks the overall mood, and FillHappy
        // reads "+" as positive and any other first character as negative.
        if (live.Overall.Length > 0 || live.Happy.Count > 0)
            happy = (live.Overall.Length > 0 ? new List<string> { $"={live.Overall}" } : []).Concat(live.Happy).ToList();
        // Stored as "text|rating"; FillCoach splits on the bar and formats the rating part.
        if (live.Feedback.Length > 0) feedback = [$"{live.Feedback}|{live.Rating}"];
        if (live.Report.Count > 0) { pros = live.Report; }
        if (live.Tactics != null) story = live.Tactics;

        // The role from the header's profile card.
        var right = Tree.ByName(header, "iprole");
        // Takes the first descendant of the "iprole" element whose binding path ends in
        // DisplayValue; the role stays empty when either is missing.
        string role = Bind.Plain(Tree.Text(right == null ? null : Tree.Find(right,
            x => (Bind.PathOf(x) ?? "").EndsWith("DisplayValue", StringComparison.OrdinalIgnoreCase),
            0))) ?? "";

        // Everything drawn, so an unchanged board is not rebuilt.
        var key = new StringBuilder().Append(Plugin.German).Append(player).Append(role);
        foreach (var g in groups ?? [])
        {
            key.Append(g.Title);
            // Arrow classes are joined so a change in the training arrow alone also triggers a
            // rebuild.
            foreach (var a in g.Rows) key.Append(a.Name).Append(a.Value).Append(a.Mark).Append(a.Arrow == null ? "" : string.Join(".", a.Arrow));
        }
        key.Append(string.Join("|", traits)).Append(string.Join("|", feet.Select(f => f.Side + f.Lit + f.Word)))
            .Append(string.Join("|", form))
            .Append(attr.Count).Append(attr.LastOrDefault()).Append(_range)
            .Append(string.Join("|", mood ?? []))
            .Append(string.Join("|", happy ?? []))
            .Append(string.Join("|", feedback ?? []))
            .Append(pros?.Count ?? 0)
            .Append(string.Join("|", story?.Facets.Select(f => f.Title + f.Level) ?? []));
        // The key covers language, player, role, all rows, traits, feet, form, history size and
        // last entry, range, mood, happiness, feedback, report count and facet levels.
        var all = key.ToString();

        // Hide the lines that no longer fit in their box.
        foreach (string n in new[] { "jm-tb-coach-body", "jm-tb-happy-body" })
            ClipLines(Tree.ByName(board, n));

        // Clipping above runs before this early return, so box heights that settle only after
        // layout are still honoured on calls that rebuild nothing.
        if (all == _key) return true;
        _key = all;

        bool de = Plugin.German;
        // FM's profile accent colours the key attributes.
        var app = ClubColours.ProfileAccent(detail.panel?.visualTree ?? detail);
        // Used only when no profile accent is found, so key attributes are always tinted.
        var colour = app ?? new Color(0.886f, 0.698f, 0.227f);
        // Each Fill method clears its own body first; a missing body makes that method return
        // without drawing.
        FillAttributes(Tree.ByName(board, "jm-tb-attr-body"), groups, colour, de);
        var role_el = Tree.ByName(board, "jm-tb-attr-role");
        if (role_el != null && role_el.TryCast<Label>() is Label rlabel)
            rlabel.SetText(role.Length > 0 ? (de ? "Rolle: " : "Role: ") + role : "");
        FillTraits(Tree.ByName(board, "jm-tb-traits-body"), Tree.ByName(board, "jm-tb-traits-head"), traits, feet, de);
        FillForm(Tree.ByName(board, "jm-tb-form-body"), form, de);
        FillProgress(board, attr, groups, de);
        FillHappy(Tree.ByName(board, "jm-tb-happy-body"), mood, happy, de);
        FillCoach(Tree.ByName(board, "jm-tb-coach-body"), feedback, pros, de);
        FillTactics(Tree.ByName(board, "jm-tb-tact-body"), story, de);

        // Logged once per player name; a later change of counts is not logged again.
        if (Logged.Add("drawn" + player))
            Plugin.Logger.LogInfo($"Training board ({name}): {groups?.Sum(g => g.Rows.Count) ?? 0} attributes, {traits.Count} playing styles, " +
                $"Form {form.Count} weeks, history {attr.Count} weeks, training happiness {mood?[0] ?? "-"}, " +
                $"happiness {happy?.Count ?? 0}, feedback {(feedback == null ? "-" : "yes")}, report {pros?.Count ?? 0}, tactics {story?.Facets.Count ?? 0}.");
        return true;
    }

    /// <summary>Takes the board out of FM's detail panel again.</summary>
    public static void Remove(VisualElement detail)
    {
        // Clearing _key makes the next Draw rebuild everything even if the same element reappears.
        Tree.ByName(detail, BoardName)?.RemoveFromHierarchy();
        _key = _player = "";
    }

    /// <summary>
    /// The class string is split on spaces, so "a b" adds two classes; elements ignore the pointer
    /// unless pick is true, letting clicks pass through to the game.
    /// </summary>
    private static VisualElement El(string cls, string name = null, bool pick = false)
    {
        var e = new VisualElement { pickingMode = pick ? PickingMode.Position : PickingMode.Ignore };
        if (name != null) e.name = name;
        foreach (string c in cls.Split(' '))
            if (c.Length > 0) e.AddToClassList(c);
        return e;
    }

    /// <summary>
    /// Same class handling as El; labels never take the pointer.
    /// </summary>
    private static Label L(string text, string cls, string name = null)
    {
        var l = new Label(text) { pickingMode = PickingMode.Ignore };
        if (name != null) l.name = name;
        foreach (string c in cls.Split(' '))
            if (c.Length > 0) l.AddToClassList(c);
        return l;
    }

    /// <summary>
    /// Gives the box the names "jm-tb-" plus key, with "-head", "-note" and "-body" suffixes; Draw
    /// and the Fill methods look these up by name, so changing a key breaks those lookups. A zero
    /// basis with a grow factor shares space in the ratio of the grow values.
    /// </summary>
    private static VisualElement Box(string key, string de, string en, float grow, out VisualElement body, string note = null)
    {
        var box = El("jm-tb__box", "jm-tb-" + key);
        box.style.flexGrow = grow;
        box.style.flexBasis = 0f;
        var head = El("jm-tb__head", "jm-tb-" + key + "-head");
        head.Add(L(Plugin.German ? de : en, "jm-tb__title"));
        head.Add(L(note ?? "", "jm-tb__note", "jm-tb-" + key + "-note"));
        box.Add(head);
        body = El("jm-tb__body", "jm-tb-" + key + "-body");
        box.Add(body);
        return box;
    }

    /// <summary>
    /// Adds the modifier class for the second box of a row and returns the same box for chaining.
    /// </summary>
    private static VisualElement Second(VisualElement box)
    {
        box.AddToClassList("jm-tb__box--second");
        return box;
    }

    /// <summary>
    /// Builds the fixed structure once: an attributes box and traits box on the left, then
    /// progress, form and happiness, and coach and tactics on the right. The board is pinned to the
    /// panel's left, right and bottom edges, with its top set by Draw.
    /// </summary>
    private static VisualElement Skeleton()
    {
        var board = El(BoardName, BoardName, true);
        board.style.position = Position.Absolute;
        board.style.left = 0f;
        board.style.right = 0f;
        board.style.bottom = 0f;

        var left = El("jm-tb__col jm-tb__col--left");
        var attr = Box("attr", "Attribute", "Attributes", 1f, out _);
        // The attributes box shows the player's role instead of a note, so its note label is
        // replaced by a role label that Draw fills.
        Tree.ByName(attr, "jm-tb-attr-note")?.RemoveFromHierarchy();
        Tree.ByName(attr, "jm-tb-attr-head").Add(L("", "jm-tb__note", "jm-tb-attr-role"));
        left.Add(attr);
        var traits = Box("traits", "Spielweisen", "Traits", 0f, out _);
        // Automatic basis, no shrink and a 120 minimum keep the traits box at its content height
        // under the growing attributes box.
        traits.style.flexBasis = StyleKeyword.Auto;
        traits.style.minHeight = 120f;
        traits.style.flexShrink = 0f;
        traits.AddToClassList("jm-tb__box--below");
        left.Add(traits);
        board.Add(left);

        var right = El("jm-tb__col jm-tb__col--right");
        var prog = Box("prog", "Fortschritt", "Progress", 1.3f, out _);
        // Index 1 places the range buttons between the title and the note that Box created.
        Tree.ByName(prog, "jm-tb-prog-head")?.Insert(1, El("jm-tb__ranges", "jm-tb-ranges"));
        right.Add(prog);

        var upper = El("jm-tb__row");
        upper.style.flexGrow = 1f;
        upper.style.flexBasis = 0f;
        upper.Add(Box("form", "Trainingsform", "Training form", 1f, out _));
        var happy = Second(Box("happy", "Zufriedenheit", "Happiness", 1f, out _, Plugin.German ? "Training" : "training"));
        // The happiness box takes the pointer so its click handler and tooltip work, while its
        // children ignore it.
        happy.pickingMode = PickingMode.Position;
        happy.tooltip = Plugin.German ? "Klick: Profil › Persönlich" : "Click: Profile › Personal";
        Hover.OnClick(happy, () =>
        {
            var header = _header;
            // At click time, searches the latest header for the first SIText whose text contains a
            // link tag; the link may be null, and it is passed to FmNav.OpenLink either way.
            var link = header == null ? null : Tree.Find(header,
                x => x.TryCast<SIText>() != null && (Tree.Text(x) ?? "").Contains("<link"), 0);
            if (link == null)
                Plugin.Logger.LogInfo("Navigation happiness: no player link in the training page header.");
            FmNav.OpenLink(Plugin.German ? "Zufriedenheit" : "Happiness", link, null, FmNav.Personal, null);
        });
        upper.Add(happy);
        right.Add(upper);

        var lower = El("jm-tb__row");
        lower.style.flexGrow = 1f;
        lower.style.flexBasis = 0f;
        lower.Add(Box("coach", "Trainerbericht", "Coach report", 1f, out _));
        lower.Add(Second(Box("tact", "Taktische Vertrautheit", "Tactical familiarity", 1f, out _)));
        right.Add(lower);
        board.Add(right);

        // A zero-sized container with hidden overflow keeps the game-date probe in the tree
        // without showing it; NoteForm reads it through ProbeOf.
        var probes = El("jm-tb__probes", "jm-tb-probes");
        probes.style.position = Position.Absolute;
        probes.style.width = 0f;
        probes.style.height = 0f;
        probes.style.overflow = Overflow.Hidden;
        probes.Add(Bind.Probe("game.CurrentGameDateString"));
        board.Add(probes);
        // TrainingLive.Read later finds its data through this element on the board.
        board.Add(TrainingLive.Build());
        return board;
    }

    /// <summary>
    /// Collects visible texts with their sign and binding path, skipping zero-width, hidden and
    /// tooltip texts, empty strings, and a text equal to the one just before it.
    /// </summary>
    private static List<(string Text, int Sign, string Path)> Texts(VisualElement root)
    {
        var texts = new List<(string Text, int Sign, string Path)>();
        if (root == null) return texts;
        foreach (var t in root.Query(null, "sitext").Build().ToList())
        {
            if (t.layout.width <= 0 || t.resolvedStyle.display == DisplayStyle.None || InTooltip(t)) continue;
            string s = (Bind.Plain(Tree.Text(t)) ?? "").Trim();
            if (s.Length == 0) continue;
            if (texts.Count > 0 && texts[^1].Text == s) continue;
            texts.Add((s, Sign(t), Bind.PathOf(t) ?? ""));
        }
        return texts;
    }

    // Positive or negative by the classes around a text, up to four levels up.
    private static int Sign(VisualElement t)
    {
        // Checks the text's element and up to three ancestors, and at each level every element its
        // query returns; negative words are tested before positive ones for each class, and the
        // first match decides. Returns 0 when no class matches.
        var e = t;
        for (int n = 0; n < 4 && e != null; n++, e = e.hierarchy.parent)
        {
            foreach (var x in e.Query(null, className: null).Build().ToList())
            {
                foreach (string c in Tree.Classes(x))
                {
                    string s = c.ToLowerInvariant();
                    if (s.Contains("negative") || s.Contains("unhapp") || s.Contains("-down") || s.Contains("cons"))
                        return -1;
                    if (s.Contains("positive") || s.Contains("-up") || s.Contains("pros"))
                        return 1;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Finds the probe element named "jm-probe" whose binding path equals the given path; null when
    /// there is none.
    /// </summary>
    private static VisualElement ProbeOf(VisualElement root, string path)
    {
        if (root == null) return null;
        foreach (var p in root.Query("jm-probe", className: null).Build().ToList())
            if (Bind.PathOf(p) == path) return p;
        return null;
    }

    /// <summary>
    /// True when any ancestor's type name is "Tooltip", so tooltip texts are not read as content.
    /// </summary>
    private static bool InTooltip(VisualElement e)
    {
        for (var p = e.hierarchy.parent; p != null; p = p.hierarchy.parent)
            if (Tree.TypeName(p) == "Tooltip") return true;
        return false;
    }

    /// <summary>Adds the attributes from FM's lists that the popup did not show,
    /// set pieces sorted last in their column.</summary>
    private static List<Group> Complete(List<Group> groups, TrainingLive.Data live, string player)
    {
        // Without live attributes the popup reading stands unchanged; otherwise the list is copied
        // so the cached list is never modified.
        if (live == null || live.Attributes.Count == 0) return groups;
        groups = groups?.ToList() ?? [];
        var have = new HashSet<string>(groups.SelectMany(g => g.Rows).Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
        // Names from the live lists flagged as goalkeeper lists with the title "Goalkeeping"; a
        // popup row with one of these names marks the player as a keeper.
        var gkNames = new HashSet<string>(live.Attributes
            .Where(a => TrainingLive.AttrLists[a.Item1].Item5 && TrainingLive.AttrLists[a.Item1].Item1 == "Goalkeeping")
            .Select(a => a.Item2), StringComparer.OrdinalIgnoreCase);
        bool keeper = groups.SelectMany(g => g.Rows).Any(r => gkNames.Contains(r.Name));
        bool de = Plugin.German;
        int added = 0;
        for (int i = 0; i < TrainingLive.AttrLists.Length; i++)
        {
            var list = TrainingLive.AttrLists[i];
            // Only lists whose keeper flag matches the player are used, so outfield players get no
            // goalkeeper groups and the other way round.
            if (list.Item5 != keeper) continue;
            var missing = live.Attributes.Where(a => a.Item1 == i && !have.Contains(a.Item2)).ToList();
            if (missing.Count == 0) continue;
            // Same "column|TITLE" format as ReadAttributes, with the column number taken from the
            // list and the title in the current language.
            var group = new Group { Title = list.Item2.ToString(CultureInfo.InvariantCulture) + "|" + (de ? list.Item3 : list.Item4) };
            foreach (var (_, attrName, value) in missing)
            {
                group.Rows.Add(new Attr { Name = attrName, Value = value });
                have.Add(attrName);
            }
            groups.Add(group);
            added += missing.Count;
        }
        if (added > 0 && Logged.Add("attrs" + player))
            Plugin.Logger.LogInfo($"Training board ({player}): added {added} attributes from FM's lists.");

        // Set-piece group titles in both languages, so either language's group is sorted last.
        var setPieces = new HashSet<string>(TrainingLive.AttrLists
            .Where(a => a.Item1 == "SetPieces")
            .SelectMany(a => new[] { a.Item3, a.Item4 }));
        // Orders by the column prefix, then puts set-piece groups last; OrderBy and ThenBy are
        // stable, so groups keep their order otherwise. Example: "2|SET PIECES", "0|TECHNICAL",
        // "2|PHYSICAL" become technical, physical, set pieces.
        return groups
            .OrderBy(g => g.Title.Substring(0, g.Title.IndexOf('|')))
            .ThenBy(g => setPieces.Contains(g.Title.Substring(g.Title.IndexOf('|') + 1))
                || g.Title.Contains("SET PIECES") || g.Title.Contains("STANDARD") ? 1 : 0)
            .ToList();
    }

    /// <summary>The attributes of the popup's frames, each name once.</summary>
    private static List<Group> ReadAttributes(VisualElement attrs)
    {
        // Returns an empty list when the frames are missing or not in a panel; Draw then falls
        // back to the cache.
        var groups = new List<Group>();
        if (attrs == null || attrs.panel == null) return groups;
        // Attribute names already taken, compared without case; the first frame in Frames order
        // that lists a name wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The frames of a name, the laid out ones first.
        List<VisualElement> Named(string n)
        {
            // Laid-out frames come first, so a shown copy of a frame is read before a hidden one
            // with the same name.
            var found = new List<VisualElement>();
            foreach (var e in attrs.Query(n, className: null).Build().ToList())
                found.Add(e);
            return found.OrderBy(e => Shown(e) ? 0 : 1).ToList();
        }

        // The player counts as a keeper when any goalkeeper frame has a height.
        bool keeper = Frames.Any(f => GkPiece(f.Frame) && Named(f.Frame).Any(Shown));
        foreach (var (frame, column) in Frames)
        {
            foreach (var piece in Named(frame))
            {
                // Hidden goalkeeper frames are skipped, and so is a hidden technical frame for a
                // keeper; other hidden frames are still read.
                if (!Shown(piece) && (GkPiece(frame) || keeper && frame == "TechnicalFrame")) continue;
                var group = new Group { Title = column.ToString(CultureInfo.InvariantCulture) + "|" };
                VisualElement title = null;
                // The group title is the first SIText with the secondary text colour class;
                // without one the title part after the bar stays empty.
                foreach (var t in piece.Query(null, "secondary-text-colour").Build().ToList())
                {
                    if (Tree.TypeName(t) == "SIText")
                    {
                        title = t;
                        break;
                    }
                }
                group.Title += (Bind.Plain(Tree.Text(title)) ?? "").Trim().ToUpperInvariant();
                foreach (var row in piece.Query(null, className: null).Build().ToList())
                {
                    // Only switch elements with an "attributes-row-number" class are attribute
                    // rows; the class suffix also carries the row's mark.
                    string cls = Tree.Classes(row).FirstOrDefault(x => x.StartsWith("attributes-row-number", StringComparison.Ordinal));
                    if (cls == null || Tree.TypeName(row) != "BindableSwitchElement") continue;
                    string attrName = (Bind.Plain(Tree.Text(Tree.Find(row,
                        x => (Bind.PathOf(x) ?? "").EndsWith("AttributeTypeInfo.Name", StringComparison.OrdinalIgnoreCase), 0))) ?? "").Trim();
                    if (attrName.Length == 0) continue;
                    // Mark follows the class suffix: "-key" gives 2, "-preference" 1,
                    // "-training-focus" 3, anything else 0.
                    var attr = new Attr
                    {
                        Name = attrName,
                        Value = (Bind.Plain(Tree.Text(Tree.ByName(row, "badge-text"))) ?? "").Trim(),
                        Mark = cls.EndsWith("-key") ? 2 : cls.EndsWith("-preference") ? 1 : cls.EndsWith("-training-focus") ? 3 : 0,
                    };
                    // The last laid-out icon with a training arrow class wins, and its whole class
                    // list is copied for FillAttributes.
                    foreach (var icon in row.Query(null, className: null).Build().ToList())
                    {
                        if (icon.layout.width > 0
                            && Tree.Classes(icon).Any(x => x.StartsWith("scaling-icons-training-", StringComparison.Ordinal)))
                            attr.Arrow = Tree.Classes(icon).ToList();
                    }
                    // A row without a value is dropped without taking its name, so a later frame
                    // can still supply it.
                    if (attr.Value.Length > 0 && seen.Add(attr.Name))
                        group.Rows.Add(attr);
                }
                // Frames that gave no rows add no group, so there are no empty headings.
                if (group.Rows.Count > 0) groups.Add(group);
            }
        }
        return groups;
    }

    /// <summary>
    /// Returns empty lists when the frame is missing or has no height; Draw then uses the traits
    /// cache.
    /// </summary>
    private static (List<string>, List<Foot>) ReadTraitsAndFeet(VisualElement attrs)
    {
        var feet = new List<Foot>();
        var frame = attrs == null ? null : Tree.ByName(attrs, "FootednessAndTraitsFrame");
        if (frame == null || frame.layout.height <= 0)
            return (new List<string>(), feet);

        var block = Tree.ByName(frame, "PlayerReportFootednessBlock");
        if (block != null)
        {
            foreach (var (remapper, side) in new[] { ("LeftFootRemapper", "left"), ("RightFootRemapper", "right") })
            {
                var foot = Tree.ByName(block, remapper);
                var stepper = foot == null ? null : Tree.ByName(foot, "stepper");
                if (stepper == null) continue;
                // Counts the selected steps of the stepper; for example 4 of 5 selected gives Lit
                // 4 and Of 5.
                int steps = stepper.hierarchy.childCount;
                int lit = 0;
                for (int s = 0; s < steps; s++)
                    if (stepper.hierarchy[s].ClassListContains("stepper-step--selected")) lit++;
                string word = Bind.Plain(Tree.Text(Tree.Find(foot,
                    x => (Bind.PathOf(x) ?? "").EndsWith("footednessString", StringComparison.OrdinalIgnoreCase), 0))) ?? "";
                // Of is at least 1, so an empty stepper cannot cause a division by zero in
                // FillTraits.
                feet.Add(new Foot { Side = side, Word = word, Lit = lit, Of = Math.Max(steps, 1) });
            }
        }

        var traits = new List<string>();
        var list = Tree.ByName(frame, "PlayerTraitsList");
        if (list != null)
        {
            foreach (var t in list.Query(null, "sitext").Build().ToList())
            {
                if (InTooltip(t) || t.layout.width <= 0) continue;
                string s = (Bind.Plain(Tree.Text(t)) ?? "").Trim();
                // Texts of one character are dropped, and each trait is listed once in its first
                // order.
                if (s.Length > 1 && !traits.Contains(s)) traits.Add(s);
            }
        }
        return (traits, feet);
    }

    /// <summary>Notes the training rating once per game week and returns the
    /// last ten weeks.</summary>
    private static List<(string Week, double Rating)> NoteForm(VisualElement board, string player, string rating)
    {
        // Weeks are stored under the normalized player name as "year-week|rating" strings.
        string key = PageMemory.Norm(player);
        PageMemory.TrainingForm.TryGetValue(key, out var weeks);
        weeks ??= [];
        // Prefers the game date from the board's probe, falling back to PageMemory.Today; without
        // a date nothing is noted.
        var date = PageMemory.ParseDate(Bind.Value(ProbeOf(board, "game.CurrentGameDateString")))
            ?? PageMemory.ParseDate(PageMemory.Today);
        if (date.HasValue && key.Length > 0
            && double.TryParse(rating, NumberStyles.Float, CultureInfo.InvariantCulture, out double now) && now > 0)
        {
            var day = date.Value;
            // ISO year and zero-padded week, such as "YYYY-07"; the padding keeps ordinal string
            // sorting in time order.
            string week = ISOWeek.GetYear(day).ToString(CultureInfo.InvariantCulture) + "-"
                + ISOWeek.GetWeekOfYear(day).ToString("00", CultureInfo.InvariantCulture);
            string entry = week + "|" + now.ToString("0.00", CultureInfo.InvariantCulture);
            int at = weeks.FindIndex(x => x.StartsWith(week + "|", StringComparison.Ordinal));
            // Writes only when the week is new or its rating changed, so PageMemory.Changed is not
            // called on every draw.
            if (at < 0 || weeks[at] != entry)
            {
                if (at >= 0) weeks[at] = entry;
                else weeks.Add(entry);
                weeks.Sort(string.CompareOrdinal);
                while (weeks.Count > 30) weeks.RemoveAt(0);
                PageMemory.TrainingForm[key] = weeks;
                PageMemory.Changed();
            }
        }

        var form = new List<(string Week, double Rating)>();
        // With no stored week the current rating is shown alone as "now", so a first visit still
        // draws a bar.
        if (weeks.Count == 0
            && double.TryParse(rating, NumberStyles.Float, CultureInfo.InvariantCulture, out double current) && current > 0)
            form.Add(("now", current));
        foreach (string w in weeks)
        {
            int bar = w.IndexOf('|');
            if (bar > 0 && double.TryParse(w.Substring(bar + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                form.Add((w.Substring(0, bar), value));
        }
        // The last ten entries, oldest first; fewer when fewer exist.
        return form.Skip(Math.Max(0, form.Count - 10)).ToList();
    }

    /// <summary>
    /// Groups go to one of three columns by the number before the bar in their title; every heading
    /// after the first in a column gets the spacing modifier.
    /// </summary>
    private static void FillAttributes(VisualElement body, List<Group> groups, Color accent, bool de)
    {
        if (body == null) return;
        body.Clear();
        if (groups == null || groups.Count == 0)
        {
            body.Add(L(de ? "FMs Attribute erscheinen hier, sobald FM sie zeigt." : "FM's attributes show here once FM lists them.", "jm-tb__empty"));
            return;
        }

        var cols = El("jm-tb__attrcols");
        VisualElement[] col = [El("jm-tb__attrcol"), El("jm-tb__attrcol jm-tb__attrcol--next"), El("jm-tb__attrcol jm-tb__attrcol--next")];
        foreach (var g in groups)
        {
            int bar = g.Title.IndexOf('|');
            var c = col[int.Parse(g.Title.Substring(0, bar), CultureInfo.InvariantCulture)];
            c.Add(L(g.Title.Substring(bar + 1), "jm-tb__group" + (c.childCount > 0 ? " jm-tb__group--next" : "")));
            foreach (var a in g.Rows)
            {
                var row = El("jm-tb__attr");
                // Key attributes are tinted with the accent at 0.24 alpha and preferred ones take
                // a class; the focus class is checked separately and applies to mark 3 only.
                if (a.Mark == 2)
                {
                    var tint = accent;
                    tint.a = 0.24f;
                    row.style.backgroundColor = tint;
                }
                else if (a.Mark == 1)
                {
                    row.AddToClassList("jm-tb__attr--pref");
                }
                if (a.Mark == 3) row.AddToClassList("jm-tb__attr--focus");
                row.Add(L(a.Name, "jm-tb__attr-name"));
                var arrow = El("jm-tb__arrow");
                if (a.Arrow != null)
                    foreach (string cls in a.Arrow) arrow.AddToClassList(cls);
                row.Add(arrow);
                var val = L(a.Value, "jm-tb__attr-val");
                // The value's text is turned into a number and then into a colour class by
                // ProfileLayout.
                val.AddToClassList(ProfileLayout.ValueClass(ProfileLayout.ValueOf(a.Value)));
                row.Add(val);
                c.Add(row);
            }
        }
        foreach (var c in col) cols.Add(c);
        body.Add(cols);

        // The legend's key swatch uses the accent at 0.7 alpha, stronger than the row tint, so it
        // stays visible on a small swatch.
        var legend = El("jm-tb__legend");
        var swatch = El("jm-tb__sw");
        var key = accent;
        key.a = 0.7f;
        swatch.style.backgroundColor = key;
        legend.Add(swatch);
        legend.Add(L(de ? "Schlüssel" : "key", "jm-tb__legend-text"));
        legend.Add(El("jm-tb__sw jm-tb__sw--pref"));
        legend.Add(L(de ? "hilfreich" : "preferable", "jm-tb__legend-text"));
        legend.Add(El("jm-tb__sw jm-tb__sw--focus"));
        legend.Add(L(de ? "im Schwerpunkt" : "in the focus", "jm-tb__legend-text"));
        body.Add(legend);
    }

    /// <summary>
    /// Clears the traits note, then rebuilds the feet icons in the head and the trait rows in the
    /// body.
    /// </summary>
    private static void FillTraits(VisualElement body, VisualElement head, List<string> traits, List<Foot> feet, bool de)
    {
        if (body == null) return;
        body.Clear();
        var note = head == null ? null : Tree.ByName(head, "jm-tb-traits-note")?.TryCast<Label>();
        if (note != null) note.text = "";

        if (head != null)
        {
            // The feet row is created once in the head and then cleared and refilled on each
            // rebuild.
            var feetRow = Tree.ByName(head, "jm-tb-feet");
            if (feetRow == null)
            {
                feetRow = El("jm-feet jm-tb__feet", "jm-tb-feet");
                head.Add(feetRow);
            }
            feetRow.Clear();
            foreach (var f in feet)
            {
                int of = f.Of > 0 ? f.Of : 6;
                // Maps selected steps onto the 1 to 20 value scale for ProfileLayout's colour
                // class; 4 of 5 gives round(16.0) = 16, and Of defaults to 6 when zero.
                int value = (int)Math.Round(20f * Math.Clamp(f.Lit, 0, of) / of);
                var icon = new VisualElement { pickingMode = PickingMode.Position };
                icon.AddToClassList("special-icons-" + f.Side + "-foot-size-xxl--128px--strength-strong");
                icon.AddToClassList("jm-foot");
                icon.AddToClassList(ProfileLayout.ValueClass(value));
                icon.style.width = 24f;
                icon.style.height = 24f;
                icon.tooltip = (f.Side == "left" ? de ? "Linker Fuß: " : "Left foot: " : de ? "Rechter Fuß: " : "Right foot: ")
                    + (f.Word.Length > 0 ? f.Word : "–");
                feetRow.Add(icon);
            }
        }

        if (traits.Count == 0)
        {
            body.Add(L(de ? "Keine besonderen Spielweisen" : "No traits", "jm-tb__empty"));
            return;
        }
        var list = El("jm-tb__traits");
        foreach (string t in traits)
        {
            var row = El("jm-tb__trait");
            var coin = El("jm-tf__coin");
            // Uses the trait's own icon texture, falling back to a sparkles icon when that texture
            // is missing.
            var icon = new Image
            {
                pickingMode = PickingMode.Ignore,
                image = CardParts.Tex("icon-" + Traits.IconOf(t)) ?? CardParts.Tex("icon-sparkles"),
                scaleMode = ScaleMode.ScaleToFit,
            };
            icon.tintColor = CardParts.Coin("g");
            icon.AddToClassList("jm-tf__icon");
            coin.Add(icon);
            row.Add(coin);
            row.Add(L(t, ""));
            list.Add(row);
        }
        body.Add(list);
    }

    /// <summary>
    /// Example: 7.6 is good, 7.0 is mid, 6.5 is bad.
    /// </summary>
    private static Color RatingColour(double v) => v >= 7.5 ? Good : v >= 6.8 ? Mid : Bad;

    private static void FillForm(VisualElement body, List<(string Week, double Rating)> form, bool de)
    {
        if (body == null) return;
        body.Clear();
        if (form.Count == 0)
        {
            body.Add(L(de ? "Der Skin notiert die Trainingsnote jede Spielwoche – hier wächst der Verlauf."
                : "The skin notes the training rating every game week – the history grows here.", "jm-tb__empty"));
            return;
        }

        // The box's note shows the number of weeks and their average; the note lives in the head,
        // a sibling of this body.
        double avg = form.Average(f => f.Rating);
        var note = Tree.ByName(body.hierarchy.parent, "jm-tb-form-note")?.TryCast<Label>();
        if (note != null)
            note.text = (de ? $"letzte {form.Count} Wo. · Ø " : $"last {form.Count} wk. · avg ") + avg.ToString("0.00", CultureInfo.InvariantCulture);

        var bars = El("jm-tb__bars");
        // Empty bars pad the chart to ten columns on the left, so real weeks stay aligned on the
        // right.
        for (int n = form.Count; n < 10; n++)
        {
            var col = El("jm-tb__barcol");
            var wrap = El("jm-tb__barwrap");
            wrap.Add(El("jm-tb__bar jm-tb__bar--empty"));
            col.Add(wrap);
            col.Add(L(" ", "jm-tb__barlab"));
            bars.Add(col);
        }
        for (int n = 0; n < form.Count; n++)
        {
            var (week, rating) = form[n];
            var col = El("jm-tb__barcol");
            var wrap = El("jm-tb__barwrap");
            var bar = El("jm-tb__bar");
            // Maps ratings 5 to 10 onto 0 to 88 percent height with a 4 percent floor; 7.5 gives
            // 0.5 × 88 = 44 percent, and 4.0 is floored to 3.52 percent.
            bar.style.height = Length.Percent((float)Math.Clamp((rating - 5) / 5, 0.04, 1) * 88f);
            bar.style.backgroundColor = RatingColour(rating);
            // Older weeks are dimmed so the newest bar stands out.
            if (n < form.Count - 1) bar.style.opacity = 0.75f;
            wrap.Add(L(rating.ToString("0.0", CultureInfo.InvariantCulture), "jm-tb__barval"));
            wrap.Add(bar);
            col.Add(wrap);
            // The newest bar reads "now"; the others show "W" and the week's last two characters,
            // so "YYYY-07" becomes "W07".
            col.Add(L(n == form.Count - 1 ? de ? "jetzt" : "now" : "W" + week.Substring(week.Length - 2), "jm-tb__barlab"));
            bars.Add(col);
        }
        body.Add(bars);
    }

    /// <summary>Whether a line is about training.</summary>
    private static bool AboutTraining(string text) =>
        TrainingWords.Any(w => text.ToLowerInvariant().Contains(w));

    // The first non-empty entry under any of the player's keys.
    private static List<string> Of(Dictionary<string, List<string>> map, List<string> keys)
    {
        // For each key, tries its normalized form and its row key in that order and returns the
        // first non-empty list; null when none is found.
        foreach (string k in keys)
        {
            foreach (string key in new[] { PageMemory.Norm(k), PageMemory.RowKey(k) })
            {
                if (key.Length > 0 && map.TryGetValue(key, out var found) && found != null && found.Count > 0)
                    return found;
            }
        }
        return null;
    }

    // Hides the lines from the first one that runs past the body's bottom.
    private static void ClipLines(VisualElement body)
    {
        // Example: with a body height of 100, the first line ending at 103 exceeds 101 and is
        // hidden along with every line after it; the one-pixel margin tolerates rounding.
        if (body == null) return;
        float height = body.layout.height;
        if (float.IsNaN(height) || height <= 0) return;
        bool cut = false;
        for (int n = 0; n < body.childCount; n++)
        {
            var line = body[n];
            if (!cut && line.layout.yMax > height + 1) cut = true;
            var visibility = cut ? Visibility.Hidden : Visibility.Visible;
            // The style is written only when the resolved visibility differs, so unchanged lines
            // are left alone.
            if (line.resolvedStyle.visibility != visibility)
                line.style.visibility = visibility;
        }
    }

    /// <summary>
    /// Texts over 160 characters are cut to 157 and end with an ellipsis; the sign glyph is "+",
    /// "–" or a bullet.
    /// </summary>
    private static void Line(VisualElement body, string text, int sign)
    {
        text = (text ?? "").Trim();
        if (text.Length > 160) text = text.Substring(0, 157).TrimEnd() + "…";
        var line = El("jm-tb__line");
        line.Add(L(sign > 0 ? "+" : sign < 0 ? "–" : "•",
            "jm-tb__sign" + (sign > 0 ? " jm-tb__sign--pos" : sign < 0 ? " jm-tb__sign--neg" : "")));
        line.Add(L(text, ""));
        body.Add(line);
    }

    // One noted week: "yyyy-MM-dd|Name=value;Name=value".
    private static Dictionary<string, int> Snapshot(string item, out DateTime date)
    {
        // The date stays at DateTime.MinValue when there is no bar or the date does not parse, and
        // FillProgress drops such entries.
        var values = new Dictionary<string, int>();
        date = DateTime.MinValue;
        int bar = item.IndexOf('|');
        if (bar < 0) return values;
        DateTime.TryParseExact(item.Substring(0, bar), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        foreach (string pair in item.Substring(bar + 1).Split(';'))
        {
            // The last "=" splits name from value, and only leading digits count, so "Pace=14"
            // gives 14 while a value starting with a sign or letter is skipped.
            int eq = pair.LastIndexOf('=');
            if (eq > 0 && int.TryParse(new string(pair.Substring(eq + 1).Trim().TakeWhile(char.IsDigit).ToArray()), out int value))
                values[pair.Substring(0, eq)] = value;
        }
        return values;
    }

    private static void FillProgress(VisualElement board, List<string> history, List<Group> groups, bool de)
    {
        // The range buttons are built once per board; a click sets _range and clears _key so the
        // next Draw rebuilds with the new range.
        var ranges = Tree.ByName(board, "jm-tb-ranges");
        if (ranges != null && ranges.childCount == 0)
        {
            for (int n = 0; n < Ranges.Length; n++)
            {
                // Copies the loop index so each click handler keeps its own range.
                int at = n;
                var button = L(de ? Ranges[n].De : Ranges[n].En, "jm-tb__range");
                button.pickingMode = PickingMode.Position;
                Hover.OnClick(button, () =>
                {
                    _range = at;
                    _key = "";
                });
                ranges.Add(button);
            }
        }
        // Highlights the button of the current range on every refill.
        if (ranges != null)
            for (int n = 0; n < ranges.childCount; n++)
                ranges[n].EnableInClassList("jm-tb__range--on", n == _range);

        var body = Tree.ByName(board, "jm-tb-prog-body");
        if (body == null) return;
        body.Clear();

        var weeks = new List<(Dictionary<string, int> Values, DateTime Date)>();
        // Only snapshots with at least one value and a valid date take part.
        foreach (string item in history ?? [])
        {
            var values = Snapshot(item, out var date);
            if (values.Count > 0 && date > DateTime.MinValue) weeks.Add((values, date));
        }
        // Keeps the snapshots within the range's days of the latest one; with 28 days, only those
        // from 28 days before the last date onward remain, and 0 keeps all.
        if (weeks.Count > 0 && Ranges[_range].Days > 0)
        {
            var from = weeks[^1].Date.AddDays(-Ranges[_range].Days);
            weeks = weeks.Where(x => x.Date >= from).ToList();
        }

        var note = Tree.ByName(board, "jm-tb-prog-note")?.TryCast<Label>();
        // With fewer than two snapshots there is nothing to compare, so each group's average level
        // is shown instead.
        if (weeks.Count < 2)
        {
            // No history yet: the level of each group this week.
            note?.SetText(de ? "diese Woche" : "this week");
            foreach (var g in groups ?? [])
            {
                // Values that do not read as a positive number are left out of the average, and a
                // group with none is skipped.
                var values = g.Rows.Select(a => ProfileLayout.ValueOf(a.Value)).Where(v => v > 0).ToList();
                if (values.Count == 0) continue;
                double avg = values.Average();
                var level = El("jm-tb__lvl");
                level.style.flexDirection = FlexDirection.Row;
                level.style.alignItems = Align.Center;
                level.style.marginBottom = 6f;
                var title = L(g.Title.Substring(g.Title.IndexOf('|') + 1), "jm-tb__group");
                title.style.width = 110f;
                title.style.marginTop = 0f;
                level.Add(title);
                var track = El("jm-tb__lvl-track");
                track.style.flexGrow = 1f;
                track.style.height = 8f;
                track.style.backgroundColor = new Color(0.92f, 0.9f, 0.85f, 0.08f);
                track.style.borderTopLeftRadius = track.style.borderTopRightRadius
                    = track.style.borderBottomLeftRadius = track.style.borderBottomRightRadius = 4f;
                var fill = El("jm-tb__lvl-fill");
                // The fill is the average out of 20, clamped to 2 to 100 percent; an average of
                // 12.5 fills 62.5 percent in the mid colour.
                fill.style.width = Length.Percent((float)Math.Clamp(avg / 20, 0.02, 1) * 100f);
                fill.style.height = Length.Percent(100f);
                fill.style.backgroundColor = avg >= 15 ? Good : avg >= 10 ? Mid : Bad;
                fill.style.borderTopLeftRadius = fill.style.borderTopRightRadius
                    = fill.style.borderBottomLeftRadius = fill.style.borderBottomRightRadius = 4f;
                track.Add(fill);
                level.Add(track);
                // German shows a decimal comma, so 12.5 reads "Ø 12,5".
                var label = L((de ? "Ø " : "avg ") + avg.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', de ? ',' : '.'), "jm-tb__barlab");
                label.style.width = 64f;
                level.Add(label);
                body.Add(level);
            }
            body.Add(L(de ? "Der Skin merkt sich die Attribute jede Spielwoche – ab der zweiten Woche steht hier der Fortschritt."
                : "The skin keeps the attributes every game week – from the second week on the progress shows here.", "jm-tb__empty"));
            return;
        }

        // Points gained since the first week of the range, per week.
        var first = weeks[0].Values;
        // For each snapshot, sums the change from the first snapshot over the attributes the first
        // one has. Example: first Pace 12 and Passing 10, later 13 and 9 give 0; the first
        // snapshot always sums to 0.
        var sums = weeks.Select(x => x.Values.Where(kv => first.ContainsKey(kv.Key)).Sum(kv => kv.Value - first[kv.Key])).ToList();
        int total = sums[^1];
        note?.SetText((de ? $"seit {weeks[0].Date:dd.MM.yy} · " : $"since {weeks[0].Date:dd/MM/yy} · ")
            + (total > 0 ? "+" : "") + total + (de ? " Punkte" : " points"));
        // At least 1, so bar heights never divide by zero when nothing changed.
        int max = Math.Max(1, sums.Max(t => Math.Abs(t)));
        // When any sum is negative the lower half gets room, so losses hang below the baseline.
        bool below = sums.Any(t => t < 0);

        var chart = El("jm-tb__chart");
        // At most the last 26 snapshots are drawn.
        for (int n = Math.Max(0, sums.Count - 26); n < sums.Count; n++)
        {
            int sum = sums[n];
            var col = El("jm-tb__chartcol");
            var up = El("jm-tb__chartup");
            var down = El("jm-tb__chartdown");
            down.style.flexGrow = below ? 0.5f : 0f;
            var bar = El("jm-tb__chartbar");
            // Height relative to the largest absolute sum, at least 4 percent so zero weeks still
            // show a sliver.
            bar.style.height = Length.Percent(Math.Max(4f, 100f * Math.Abs(sum) / max));
            bar.style.backgroundColor = sum > 0 ? Good : sum < 0 ? Bad : new Color(0.6f, 0.58f, 0.55f);
            (sum >= 0 ? up : down).Add(bar);
            col.Add(up);
            col.Add(down);
            col.pickingMode = PickingMode.Position;
            col.tooltip = weeks[n].Date.ToString(de ? "dd.MM.yyyy" : "dd/MM/yyyy", CultureInfo.InvariantCulture)
                + ": " + (sum > 0 ? "+" : "") + sum;
            chart.Add(col);
        }
        body.Add(chart);

        // The attributes that moved most.
        var moves = weeks[^1].Values
            .Where(kv => first.ContainsKey(kv.Key) && kv.Value != first[kv.Key])
            .Select(kv => (Name: kv.Key, Change: kv.Value - first[kv.Key]))
            .OrderByDescending(x => Math.Abs(x.Change))
            .ThenByDescending(x => x.Change)
            .Take(6)
            .ToList();
        var list = El("jm-tb__moves");
        if (moves.Count == 0)
            list.Add(L(de ? "In diesem Zeitraum hat sich noch kein Attribut verändert." : "No attribute changed in this range yet.", "jm-tb__empty"));
        foreach (var (attrName, change) in moves)
        {
            var row = El("jm-tb__move");
            row.Add(L(attrName, "jm-tb__move-name"));
            row.Add(L((change > 0 ? "+" : "–") + Math.Abs(change),
                "jm-tb__move-val " + (change > 0 ? "jm-tb__sign--pos" : "jm-tb__sign--neg")));
            list.Add(row);
        }
        body.Add(list);
    }

    /// <summary>
    /// Negative words are tested first because "unhappy" contains "happy" and "unzufrieden"
    /// contains "zufrieden"; an empty word gets no class, and an unknown one is mid.
    /// </summary>
    private static string MoodClass(string word)
    {
        string w = (word ?? "").ToLowerInvariant();
        if (w.Length == 0) return "";
        if (w.Contains("unhapp") || w.Contains("unzufrieden") || w.Contains("frustr") || w.Contains("disappoint")
            || w.Contains("enttäusch") || w.Contains("angry") || w.Contains("wütend"))
            return "jm-tb__mood-word--bad";
        if (w.Contains("delight") || w.Contains("happy") || w.Contains("satisf") || w.Contains("content")
            || w.Contains("begeistert") || w.Contains("zufrieden") || w.Contains("glücklich"))
            return "jm-tb__mood-word--good";
        return "jm-tb__mood-word--mid";
    }

    /// <summary>
    /// An empty word is shown as a dash, styled by MoodClass.
    /// </summary>
    private static void Mood(VisualElement body, string label, string word)
    {
        var row = El("jm-tb__mood");
        row.Add(L(label, ""));
        row.Add(L(word.Length > 0 ? word : "–", "jm-tb__mood-word " + MoodClass(word)));
        body.Add(row);
    }

    /// <summary>
    /// The training mood is the part before the first bar of the first mood entry, and the overall
    /// mood is the first "=" entry; other entries become lines, with training lines first and at
    /// most three shown.
    /// </summary>
    private static void FillHappy(VisualElement body, List<string> mood, List<string> happy, bool de)
    {
        if (body == null) return;
        body.Clear();
        string training = mood == null ? "" : mood[0].Split('|')[0].Trim();
        string overall = happy?.FirstOrDefault(h => h.StartsWith("=", StringComparison.Ordinal))?.Substring(1) ?? "";
        var lines = (happy ?? [])
            .Where(h => h.Length > 1 && h[0] != '=')
            .Select(h => (Text: h.Substring(1), Sign: h[0] == '+' ? 1 : -1))
            .OrderByDescending(x => AboutTraining(x.Text))
            .ToList();
        if (training.Length == 0 && overall.Length == 0 && lines.Count == 0)
        {
            body.Add(L(de ? "FM nennt gerade keine Zufriedenheit." : "FM gives no happiness right now.", "jm-tb__empty"));
            return;
        }
        Mood(body, de ? "Mit dem Training" : "With training", training);
        if (overall.Length > 0) Mood(body, de ? "Insgesamt" : "Overall", overall);
        foreach (var (text, sign) in lines.Take(3))
            Line(body, text, sign);
    }

    /// <summary>
    /// Feedback shows as one line with its grade, and report lines fill up to five lines in all,
    /// training lines first; a message appears only when both are empty.
    /// </summary>
    private static void FillCoach(VisualElement body, List<string> feedback, List<PageMemory.ProCon> pros, bool de)
    {
        if (body == null) return;
        body.Clear();
        int shown = 0;
        if (feedback != null)
        {
            string[] parts = feedback[0].Split('|');
            string grade = parts.Length > 1 ? parts[1].Trim() : "";
            // The raw grade after the bar is formatted by Career.Rating, and an empty result adds
            // no suffix.
            grade = Career.Rating(grade);
            Line(body, parts[0].Trim() + (grade.Length > 0 ? de ? " (Note " + grade + ")" : " (rating " + grade + ")" : ""), 0);
            shown++;
        }
        // Report texts of three characters or fewer are dropped.
        var lines = (pros ?? [])
            .Where(p => p.Text.Length > 3)
            .Select(p => (Text: p.Text, Sign: p.Pro ? 1 : -1))
            .OrderByDescending(x => AboutTraining(x.Text))
            .ToList();
        foreach (var (text, sign) in lines.Take(5 - shown))
            Line(body, text, sign);
        if (shown == 0 && lines.Count == 0)
            body.Add(L(de ? "Die Trainer haben noch nichts berichtet." : "The coaches have not reported yet.", "jm-tb__empty"));
    }

    /// <summary>
    /// German labels for known facet titles; any other title, and every title in English, is shown
    /// as given.
    /// </summary>
    private static string FacetName(string title, bool de)
    {
        if (!de) return title;
        return title switch
        {
            "Overall Effectiveness" => "Gesamt",
            "Tactical Understanding" => "Taktisches Verständnis",
            "Tactical Areas" => "Taktische Bereiche",
            "Tactical Comprehension" => "Taktisches Begreifen",
            "Player Ability" => "Spielerfähigkeit",
            "Player Buy-In" => "Überzeugung",
            "Next Match Info" => "Nächstes Spiel",
            _ => title,
        };
    }

    /// <summary>
    /// Shows up to six facets, each level clamped to 0 to 10 and drawn as a bar of level × 10
    /// percent.
    /// </summary>
    private static void FillTactics(VisualElement body, PageMemory.Understanding u, bool de)
    {
        if (body == null) return;
        body.Clear();
        if (u == null || u.Facets.Count == 0)
        {
            body.Add(L(de ? "FM nennt gerade keine taktische Vertrautheit." : "FM gives no tactical familiarity right now.", "jm-tb__empty"));
            return;
        }
        foreach (var facet in u.Facets.Take(6))
        {
            int level = Math.Clamp(facet.Level, 0, 10);
            var row = El("jm-tb__fam");
            var top = El("jm-tb__fam-top");
            top.Add(L(FacetName(facet.Title, de), "jm-tb__fam-label"));
            top.Add(L(level + "/10", "jm-tb__fam-val"));
            row.Add(top);
            var track = El("jm-tb__track");
            var fill = El("jm-tb__fill");
            fill.style.width = Length.Percent(level * 10f);
            // 8 and above is a stronger green, 6 to 7 good, 4 to 5 mid, lower bad.
            fill.style.backgroundColor = level >= 8 ? new Color(0.322f, 0.745f, 0.431f) : level >= 6 ? Good : level >= 4 ? Mid : Bad;
            track.Add(fill);
            row.Add(track);
            body.Add(row);
        }
    }

    /// <summary>
    /// One attribute row; Value is kept as shown, and ProfileLayout turns it into a number where
    /// needed.
    /// </summary>
    private sealed class Attr
    {
        public string Name = "", Value = "";
        public int Mark; // 2 key, 1 preferred, 3 training focus
        public List<string> Arrow; // FM's training arrow classes
    }

    /// <summary>
    /// Title is "column|TITLE", where the column, 0 to 2, chooses the attribute column and sorts
    /// groups in Complete.
    /// </summary>
    private sealed class Group
    {
        public string Title = "";
        public List<Attr> Rows = [];
    }

    /// <summary>
    /// One foot: Side is "left" or "right", Lit the selected steps and Of the total steps.
    /// </summary>
    private sealed class Foot
    {
        public string Side = "", Word = "";
        public int Lit, Of;
    }

    /// <summary>
    /// Total rows over all groups, 0 for null; Draw uses it to keep the fuller of two readings.
    /// </summary>
    private static int Rows(List<Group> g) => g == null ? 0 : g.Sum(x => x.Rows.Count);
}
