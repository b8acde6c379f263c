/*
 * Reads FM's injury tile in the open message and draws a medical sheet over it in an absolutely
 * placed layer. Attach runs on each pass from the message hub. It finds the tile and, on a new
 * tile, builds a hidden host of data probes and a fixture feed. It fades FM's summary to zero
 * opacity while leaving it laid out, reads a Sheet from the summary's texts, figure and reading
 * tiles, and rebuilds the sheet only when a key of what it shows changes. Frame pumps the fixture
 * feed on its own until FM's list arrives or 10 s pass, then clears that key so the next Attach
 * rebuilds with the matches. Grow keeps FM's block tall enough for the sheet, and RemoveAll undoes
 * the layer, host, feed, opacity and minimum height; all state is static, so one sheet stands at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// FM's injury tile, redrawn as a medical sheet: whose case it is, what is wrong, a timeline of
/// the expected return with the matches it costs, a figure, and the tile's readings.
/// Everything is read from what the tile shows.
/// </summary>
internal static class InjuryMail
{
    /// <summary>
    /// Name of the overlay layer; like every element name the plugin gives, it starts with "jm",
    /// which is what PlayerLink uses to skip the plugin's own texts.
    /// </summary>
    private const string LayerName = "jm-ij";
    /// <summary>
    /// Side is the form's left inset and the rail's top for long cases; it is also the smallest
    /// figure width Figure accepts for FM's layout.
    /// </summary>
    private const float Side = 20f;
    /// <summary>
    /// Top is the form's top offset, the rail's top for short cases, and part of the needed height
    /// (Top + form height + 20).
    /// </summary>
    private const float Top = 34f;
    /// <summary>
    /// The key of the last built sheet; Attach rebuilds whenever the new key differs, so setting it
    /// to "" (as Frame and RemoveAll do) forces a rebuild on the next pass.
    /// </summary>
    private static string _key = "";

    /// <summary>
    /// Keys of messages already logged; HashSet.Add returns false for a repeat, so each message is
    /// written once per key for the life of the process.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    // The tiles that describe the case, in FM's order: the tile's name, its title, word and note
    // elements, whether a higher reading is worse, and the German and English captions.
    private static readonly (string tile, string a, string b, string sub, bool higher, string de, string en)[] Tiles =
    {
        ("tile-states-fitness-injury-susceptibility-small", "InjurySusceptibilityText", "InjuryText", "InjuryPronenessText", true, "Verletzungsanfälligkeit", "Injury susceptibility"),
        ("tile-states-fitness-injury-risk-medium", "EnergyText", "InjuryStatusText", "InjuryDescriptionText", true, "Verletzungsrisiko", "Injury risk"),
        ("tile-states-fitness-training-load-medium", "TrainingText", "TrainingSatusText", "TrainingDescription", true, "Trainingsbelastung", "Training load"),
        ("tile-states-fitness-energy-medium", "EnergyText", "EnergySatusText", "EnergyDescriptionText", false, "Energie", "Energy"),
        ("tile-states-fitness-match-sharpness-medium", "MatchSharpnessText", "StatusText", "", false, "Spielpraxis", "Match sharpness"),
        ("tile-states-match-load", "MatchLoadText", "MatchLoadValueText", "DesciptionText", true, "Spielbelastung", "Match load"),
    };

    /// <summary>
    /// Good, Ok, Mid and Bad form the severity scale from Severity and the match tags; Purple marks
    /// recurring injuries, Now the current one, Missed the dots of missed matches, and Ink is the
    /// reading colour when nothing is recognised.
    /// </summary>
    private static readonly Color Good = new(0.18f, 0.478f, 0.271f);
    private static readonly Color Ok = new(0.494f, 0.561f, 0.165f);
    private static readonly Color Mid = new(0.722f, 0.412f, 0.118f);
    private static readonly Color Bad = new(0.659f, 0.196f, 0.122f);
    private static readonly Color Purple = new(0.482f, 0.294f, 0.651f);
    private static readonly Color Now = new(0.847f, 0.341f, 0.165f);
    private static readonly Color Ink = new(0.129f, 0.114f, 0.094f);
    private static readonly Color Ink2 = new(0.337f, 0.306f, 0.259f);
    private static readonly Color Missed = new(0.478f, 0.141f, 0.094f);

    /// <summary>
    /// One reading from FM's fitness tiles, with its caption, word, note, icon classes and stepper
    /// count.
    /// </summary>
    private sealed class Reading
    {
        public string Title = "", Word = "", Sub = "", Icon = "";
        /// <summary>
        /// N starts at -1 for "no count" and Of at 0 for "no total"; the bars are drawn and
        /// coloured only when Of &gt; 0 and N &gt;= 0, otherwise the icon and wording decide.
        /// </summary>
        public int N = -1, Of;
        public bool HigherIsWorse = true;
    }

    // A part of the figure as the tile lays it out: kind 0 a silhouette part, 1 the current
    // injury, 2 a recurring one.
    internal sealed class FigPart
    {
        /// <summary>
        /// Position and size as fractions (0 to 1) of the figure box's world bounds, so the part
        /// can be redrawn at any scale.
        /// </summary>
        public float X, Y, W, H;
        /// <summary>
        /// The part's resolved background image, put back on the redrawn part as is.
        /// </summary>
        public UnityEngine.UIElements.Background Bg;
        /// <summary>
        /// Kind decides the tint and drawing order in Figure: silhouette first, recurring next,
        /// current injury last.
        /// </summary>
        public int Kind;
        public string Cls = "";
    }

    /// <summary>
    /// Hover targets added to MailPopups.Targets: the element, FM's text holding the link, and the
    /// link id. They are kept here so a rebuild or RemoveAll can take exactly these out again.
    /// </summary>
    private static readonly List<(VisualElement el, SIText text, int id)> Targets = new();
    /// <summary>
    /// _need is the height FM's block must hold; _needAt the _need at which _minSet was last
    /// applied; _minSet the min-height last set, -1 when none; _formH the form's last measured
    /// height.
    /// </summary>
    private static float _needAt, _need, _minSet = -1, _formH;
    /// <summary>
    /// _block is the summary's parent (or the tile) that receives the host and the min-height;
    /// _hidden is the faded summary; _minHost the element whose min-height was set, for RemoveAll
    /// to restore.
    /// </summary>
    private static VisualElement _tile, _block, _layer, _form, _hidden, _host, _minHost;
    /// <summary>
    /// The reader of FM's fixture list; null before Attach makes it and after RemoveAll, and Frame
    /// does nothing while it is null.
    /// </summary>
    private static BindList.Feed _feed;
    /// <summary>
    /// The player's name read in the last Attach, passed to BindList.Pump on every frame.
    /// </summary>
    private static string _fxFor = "";
    /// <summary>
    /// The per-row properties asked for each fixture; Fixtures reads its values under exactly these
    /// keys.
    /// </summary>
    private static readonly string[] FxProps =
    {
        "FixtureDate", "Competition.Name", "Competition.ShortName",
        "HomeTeam.Name", "AwayTeam.Name", "HomeTeam.Club.UniqueId", "AwayTeam.Club.UniqueId",
    };

    /// <summary>
    /// One match. St is set only on Classify's copies: "inj", "miss", "maybe" or "ok"; in the
    /// master list it stays empty.
    /// </summary>
    private sealed class Fx
    {
        public DateTime Date;
        public int OppId;
        public string Opp = "", Comp = "", CompShort = "", Venue = "", St = "";
    }

    /// <summary>
    /// Everything one pass reads about the case; Attach joins most of it into the key that decides
    /// a rebuild.
    /// </summary>
    private sealed class Sheet
    {
        public SIText NameLink;
        public int Link;
        /// <summary>
        /// Today is the game's date; Hurt is the date from the "received" line and is valid only
        /// when HurtKnown.
        /// </summary>
        public DateTime Today, Hurt;
        public bool HurtKnown, InMatch;
        /// <summary>
        /// WinFrom and WinTo are the earliest and latest return, valid only when WinKnown; Long is
        /// set when the upper bound exceeds 28 days.
        /// </summary>
        public DateTime WinFrom, WinTo;
        public bool WinKnown, Long;
        /// <summary>
        /// Low and High are the numbers of the time out, Per the days per unit (1, 7 or 30); all
        /// stay 0 when Window finds no duration.
        /// </summary>
        public int Low, High, Per;
        public float FigW, FigH;
        public string Injury = "", Duration = "", Treatment = "", Received = "", Cause = "", Recurring = "", Pos = "", Id = "", Name = "";
        public List<string> SpotsNow = new();
        public List<string> SpotsRec = new();
        public List<FigPart> Fig = new();
        public List<(Reading r, string de, string en)> Readings = new();

        // The unit of the time out; German asks for the dative after "in".
        public string Unit(bool dative)
        {
            // The form follows High: with Per 1, High 1 gives "Tag"/"day", High 3 gives "Tage", or
            // "Tagen" in the dative. Any Per other than 1 or 7 falls through to months.
            if (Per == 1) return Loc.T(High == 1 ? "Tag" : dative ? "Tagen" : "Tage", High == 1 ? "day" : "days");
            if (Per == 7) return Loc.T(High == 1 ? "Woche" : "Wochen", High == 1 ? "week" : "weeks");
            return Loc.T(High == 1 ? "Monat" : dative ? "Monaten" : "Monate", High == 1 ? "month" : "months");
        }
    }

    /// <summary>
    /// Null while FM's list is still being read, an empty list after the 10 s limit or an error;
    /// once set, Frame stops pumping.
    /// </summary>
    private static List<Fx> _fixtures;
    /// <summary>
    /// Unscaled time at which Attach started the feed, measured against the 10 s limit.
    /// </summary>
    private static float _fxStarted;

    /// <summary>
    /// Yields the layer only while it sits in a panel, so hover handling never walks a detached
    /// sheet.
    /// </summary>
    public static IEnumerable<VisualElement> HoverRoots =>
        _layer != null && _layer.panel != null ? new[] { _layer } : System.Array.Empty<VisualElement>();

    /// <summary>
    /// A tile counts as the injury tile when its fitness summary holds a displayed VisibleInjury
    /// element and a SeverityText with text.
    /// </summary>
    public static bool Is(VisualElement tile)
    {
        if (tile == null) return false;
        var summary = Tree.ByName(tile, "frames-fitness-summary");
        if (summary == null) return false;
        var visible = Tree.ByName(summary, "VisibleInjury");
        var severity = Tree.ByName(summary, "SeverityText");
        return visible != null && severity != null
               && visible.resolvedStyle.display != DisplayStyle.None && Txt(severity).Length > 0;
    }

    /// <summary>
    /// Plain text of a text element; empty for null, for an element that is not a TextElement, or
    /// when reading it throws.
    /// </summary>
    private static string Txt(VisualElement e)
    {
        try
        {
            // TryCast gives null when the native object is not a TextElement, which then yields
            // "".
            var te = e?.TryCast<TextElement>();
            return te != null ? Bind.Plain(te.text ?? "") ?? "" : "";
        }
        catch (System.Exception) { return ""; }
    }

    /// <summary>
    /// Returns the text of the first element with this name that is shown under root and has text;
    /// "" when none does.
    /// </summary>
    private static string Named(VisualElement root, string name)
    {
        // A name may stand more than once; only a shown one counts.
        foreach (var e in root.Query(name).Build().ToList())
            if (Shown(e, root))
            {
                var t = Txt(e);
                if (t.Length > 0) return t;
            }
        return "";
    }

    /// <summary>
    /// Walks up from e to stop, stop included; a display of None anywhere on the way hides e.
    /// Ancestors above stop are not checked, and a null stop walks to the root.
    /// </summary>
    private static bool Shown(VisualElement e, VisualElement stop)
    {
        for (VisualElement c = e; c != null; c = c.hierarchy.parent)
        {
            if (c.resolvedStyle.display == DisplayStyle.None) return false;
            // Compared by Pointer, the address of the native object, since two managed wrappers of
            // the same element need not be the same object.
            if (stop != null && c.Pointer == stop.Pointer) break;
        }
        return true;
    }

    /// <summary>
    /// Goes through Tiles in FM's order, skipping tiles that are absent or hidden; a reading is
    /// kept only if it has a word or a title.
    /// </summary>
    private static List<(Reading r, string de, string en)> ReadReadings(VisualElement root)
    {
        var list = new List<(Reading, string, string)>();
        foreach (var t in Tiles)
        {
            var tile = Tree.ByName(root, t.tile);
            if (tile == null || !Shown(tile, root)) continue;

            var r = new Reading { HigherIsWorse = t.higher };
            r.Title = Named(tile, t.a);
            r.Word = Named(tile, t.b);
            // An empty note name in Tiles means that tile has no note element.
            if (t.sub.Length > 0) r.Sub = Named(tile, t.sub);

            // Match load may keep its note outside the tile, in the parent row.
            if (t.tile.Contains("match-load"))
            {
                var parent = tile.hierarchy.parent;
                if (r.Sub.Length == 0 && parent != null) r.Sub = Named(parent, t.sub);
            }

            // The stepper: a row whose class names the number of squares; the lit ones are counted.
            var step = Tree.Find(tile, x => Tree.Classes(x).Any(c => c.Contains("counter-total-")), 0);
            // No stepper leaves N at -1 and Of at 0, so the row falls back to the icon.
            if (step != null)
            {
                // The classes are joined so one match covers all; e.g. "counter-total-5" gives Of
                // = 5.
                var m = System.Text.RegularExpressions.Regex.Match(
                    string.Join(" ", Tree.Classes(step)), @"counter-total-(\d+)");
                if (m.Success) r.Of = int.Parse(m.Groups[1].Value);
                // Filled gives -1 when the stepper has no parts, which leaves the icon check below
                // free to set the count.
                r.N = Filled(step, t.tile);
            }

            var icon = Tree.Find(tile, x =>
                Tree.Classes(x).Any(c => c.StartsWith("scaling-icons-", System.StringComparison.Ordinal)
                                         || c.StartsWith("game-concepts-", System.StringComparison.Ordinal)), 0);
            if (icon != null)
            {
                r.Icon = string.Join(" ", Tree.Classes(icon).Where(c =>
                    c.StartsWith("scaling-icons-", System.StringComparison.Ordinal)
                    || c.StartsWith("game-concepts-", System.StringComparison.Ordinal)));
                // Without bars, the sharpness icon still names the step.
                var s = System.Text.RegularExpressions.Regex.Match(r.Icon, @"sharpness-sharpness-(\d)");
                // Only when the stepper gave no count: an icon class ending
                // "sharpness-sharpness-4" gives N = 4 of 7. One digit is read.
                if (s.Success && r.N < 0) { r.N = int.Parse(s.Groups[1].Value); r.Of = 7; }
            }

            // The German and English captions travel with the reading for ReadingRow.
            if (r.Word.Length > 0 || r.Title.Length > 0) list.Add((r, t.de, t.en));
        }
        return list;
    }

    // A stepper's parts carry state classes on the filled ones; those are counted. A stepper
    // without parts gives -1.
    private static int Filled(VisualElement stepper, string tile)
    {
        // The query includes the stepper itself, which is skipped below, so the parts number
        // all.Count - 1.
        var all = stepper.Query().Build().ToList();
        int n = 0;
        var seen = new SortedSet<string>();
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i].Pointer == stepper.Pointer) continue;
            var cs = Tree.Classes(all[i]);
            foreach (var c in cs) seen.Add(c);
            // A part counts once if any of its classes holds any of these state markers.
            if (cs.Any(c => c.Contains("selected") || c.Contains("--active") || c.Contains("filled")
                            || c.EndsWith("--on", System.StringComparison.Ordinal)
                            || c.Contains("step--full") || c.Contains("highlight"))) n++;
        }
        // Logged once per tile, with up to the first 30 classes seen in sorted order.
        if (Logged.Add("step" + tile))
            Plugin.Logger.LogInfo($"Injury mail: stepper {tile} – {all.Count - 1} parts, " +
                                  $"{n} counted as filled; classes: {string.Join(" ", seen.Take(30))}.");
        // A count of 1 means only the stepper itself, hence -1 for "no parts".
        return all.Count > 1 ? n : -1;
    }

    /// <summary>
    /// Shortens to n characters plus an ellipsis; e.g. Cut("abcdef", 3) gives "abc…".
    /// </summary>
    private static string Cut(string s, int n) => s.Length <= n ? s : s.Substring(0, n) + "…";

    // The player FM is reporting on, as the link on his name on the sheet. Looked for in the top
    // area first, then the whole body; texts inside the tile and the plugin's own are skipped.
    private static (SIText text, int id, string name) PlayerLink(VisualElement tile)
    {
        // MessagePaper.Root is the message body; without one there is no name to link.
        var body = MessagePaper.Root;
        if (body == null) return (null, 0, "");
        var top = Tree.ByName(body, "TopArea");
        // The top area comes first so a name in the header wins over one in the body; a missing
        // top area is skipped.
        foreach (var scope in new[] { top, body })
        {
            if (scope == null) continue;
            foreach (var e in scope.Query().Build().ToList())
            {
                var t = e.TryCast<SIText>();
                if (t == null) continue;
                // Skips the plugin's own texts, whose names start with "jm".
                if ((t.name ?? "").StartsWith("jm", System.StringComparison.Ordinal)) continue;
                bool inside = false;
                // Skips texts inside the injury tile, which are FM's readings rather than the
                // player.
                for (var c = e.hierarchy.parent; c != null; c = c.hierarchy.parent)
                    if (c.Pointer == tile.Pointer) { inside = true; break; }
                if (inside) continue;
                string raw;
                // Reading the text may throw; that element is passed over.
                try { raw = t.text ?? ""; } catch (System.Exception) { continue; }
                // Matches FM's link markup with a quoted or bare numeric id; e.g.
                // <link="123">Name</link> gives id 123 and the name. The lazy match takes the
                // first link in the text.
                var m = System.Text.RegularExpressions.Regex.Match(raw, "<link=\"?(\\d+)\"?>(.*?)</link>");
                if (!m.Success) continue;
                var name = Bind.Plain(m.Groups[2].Value) ?? "";
                // A name shorter than 2 characters after stripping markup does not count, and the
                // search goes on.
                if (name.Length < 2) continue;
                return (t, int.Parse(m.Groups[1].Value), name);
            }
        }
        return (null, 0, "");
    }

    // --- Data ----------------------------------------------------------------------------------

    private static void Host(VisualElement block)
    {
        // The host is kept while it still sits in a panel directly under this block; otherwise the
        // old one is removed and a new one made.
        if (_host != null && _host.panel != null
            && _host.hierarchy.parent != null
            && _host.hierarchy.parent.Pointer == block.Pointer) return;
        try { _host?.RemoveFromHierarchy(); } catch (System.Exception) { }

        // Zero-sized, hidden, clipped and ignoring the pointer: it stays in the tree so its
        // bindings fill, but is never seen or hit.
        _host = new VisualElement { name = "jm-ij-host", pickingMode = PickingMode.Ignore };
        _host.style.position = Position.Absolute;
        _host.style.width = 0f;
        _host.style.height = 0f;
        _host.style.overflow = Overflow.Hidden;
        _host.style.visibility = Visibility.Hidden;

        // FM's own fixture list, read through the player's team under row data id 1145176088,
        // with probes for the list and the team's name.
        var lists = Bind.Remap("jmteam", "player.Team", 1145176088u, System.Array.Empty<(string, string)>());
        lists.name = "jm-lists";
        lists.style.position = Position.Absolute;
        lists.style.width = 0f;
        lists.style.height = 0f;
        lists.style.overflow = Overflow.Hidden;
        lists.Add(Bind.Probe("jmteam.FixtureList"));
        lists.Add(Bind.Probe("jmteam.Name"));
        _host.Add(lists);

        // The player's id, best position and the game's date, each read back by ProbeValue through
        // the probe's bound path.
        var probes = new VisualElement { name = "jm-ij-probes", pickingMode = PickingMode.Ignore };
        probes.Add(Bind.Probe("player.UniqueId"));
        probes.Add(Bind.Probe("player.BestPositionShortString"));
        probes.Add(Bind.Probe("game.CurrentGameDateString"));
        _host.Add(probes);

        block.Add(_host);
        Bind.Now(_host, 0);
    }

    /// <summary>
    /// Finds the probe whose bound path equals path, ignoring case, and returns its value as plain
    /// text; "" when there is no host, no probes or no match.
    /// </summary>
    private static string ProbeValue(string path)
    {
        var probes = _host == null ? null : Tree.ByName(_host, "jm-ij-probes");
        if (probes == null) return "";
        for (int i = 0; i < probes.childCount; i++)
            if (string.Equals(Bind.PathOf(probes[i]), path, System.StringComparison.OrdinalIgnoreCase))
                return Bind.Plain(Bind.Value(probes[i]) ?? "") ?? "";
        return "";
    }

    /// <summary>
    /// Called once a frame; does nothing until Attach has made the host and feed, and nothing more
    /// once _fixtures is set.
    /// </summary>
    public static void Frame()
    {
        if (_host == null || _host.panel == null || _feed == null || _fixtures != null) return;
        try
        {
            // Pump the feed until FM's list arrives.
            BindList.Pump(_host, _feed, _fxFor);
            // Null while FM's list has not yet arrived.
            var rows = BindList.Values(_host, _feed);
            if (rows != null)
            {
                // Fixtures drops rows without a date, which is why the log gives both counts.
                _fixtures = Fixtures(rows);
                Plugin.Logger.LogInfo(
                    $"Injury mail: FM's list of the team's matches – {rows.Count} entries, {_fixtures.Count} with a date, " +
                    $"after {UnityEngine.Time.unscaledTime - _fxStarted:0.0} s.");
                // Once the rows are read, the feed is released and the list binding removed so
                // they stop refreshing.
                BindList.Release(_feed);
                try { Tree.ByName(_host, "jm-lists")?.RemoveFromHierarchy(); } catch (System.Exception) { }
                _key = ""; // the sheet is built anew with them
            }
            else if (UnityEngine.Time.unscaledTime - _fxStarted > 10f)
            {
                // No list in 10 s: the sheet stands without matches; the team's name goes to the log.
                var t = "";
                try
                {
                    var lists = Tree.ByName(_host, "jm-lists");
                    if (lists != null)
                        for (int i = 0; i < lists.childCount; i++)
                            if (string.Equals(Bind.PathOf(lists[i]), "jmteam.Name", System.StringComparison.OrdinalIgnoreCase))
                                t = Bind.Plain(Bind.Value(lists[i]) ?? "") ?? "";
                }
                catch (System.Exception) { }
                Plugin.Logger.LogInfo(
                    $"Injury mail: FM sent no list of the team's matches in 10 s (calls {_feed.Calls}, entries {_feed.Count}, team '{t}') – the sheet stands without them.");
                BindList.Release(_feed);
                // An empty list, not null, so Frame stops and Build writes the time out in place
                // of a match count.
                _fixtures = new List<Fx>();
                _key = "";
            }
        }
        catch (System.Exception e)
        {
            // Each distinct error is logged once; the empty list stops further tries.
            if (Logged.Add("fx" + e.Message)) Plugin.Logger.LogWarning("Injury mail: matches not read – " + e.Message);
            _fixtures = new List<Fx>();
        }
    }

    // The pass from the message hub: finds the injury tile of the open message and keeps the sheet
    // over it: the host with the probes and FM's match list is made once per tile, FM's summary is
    // faded out, the sheet is rebuilt when what it shows changes, and FM's block is held tall enough.
    public static void Attach()
    {
        // The first of TrainingMail's tiles that passes Is.
        var tile = TrainingMail.Tiles().Find(Is);
        if (tile == null)
        {
            // No injury tile in the open message: the sheet and all it changed are undone.
            if (_layer != null) RemoveAll();
            return;
        }
        var summary = Tree.ByName(tile, "frames-fitness-summary");
        // Set up afresh when the tile changed or the layer was taken out of its panel.
        if (_tile == null || _tile.Pointer != tile.Pointer || _layer == null || _layer.panel == null)
        {
            RemoveAll();
            _tile = tile;
            // The block is the summary's parent, or the tile when the summary has none; the host
            // and the min-height go there.
            _block = summary.hierarchy.parent ?? tile;
            Host(_block);
            // The feed reads the rows of jmteam.FixtureList with the properties in FxProps.
            _feed = new BindList.Feed { ListPath = "jmteam.FixtureList", Prefix = "jmfx", Props = FxProps };
            _fxStarted = UnityEngine.Time.unscaledTime;
            _layer = new VisualElement { name = LayerName, pickingMode = PickingMode.Ignore };
            _layer.style.position = Position.Absolute;
            // No bottom is set, so the layer's height comes from its content.
            _layer.style.left = 0f;
            _layer.style.top = 0f;
            _layer.style.right = 0f;
            tile.Add(_layer);
            // FM's summary stays laid out, for its figure and readings, but is not seen.
            _hidden = summary;
            summary.style.opacity = 0f;
        }
        // The sheet is read on every pass, as the key depends on it even when nothing changes.
        var s = ReadSheet(tile, summary);
        _fxFor = s.Name;
        float w = tile.layout.width;
        // Nothing is built until the tile is laid out at least 200 px wide; its width is NaN
        // before the first layout.
        if (float.IsNaN(w) || w < 200f) return;
        // The key holds the width, what the sheet shows, the fixture count (-1 while reading) and
        // the language, so a resize, the arrival of matches or a language switch each cause a
        // rebuild.
        string key = string.Join("|", (int)w, s.Name, s.Id, s.Pos, s.Today, s.Injury, s.Duration, s.Treatment, s.Received, s.Cause, s.Recurring,
            string.Join(",", s.SpotsNow), string.Join(",", s.SpotsRec), s.Fig.Count, (int)s.FigW,
            string.Join(",", s.Readings.Select(r => r.r.Word + r.r.N + "/" + r.r.Of)), _fixtures?.Count ?? -1, Loc.German);
        if (key != _key)
        {
            _key = key;
            Build(w, s);
        }
        // The sheet's measured height, once laid out, is what FM's block must hold.
        var fh = _form?.layout.height ?? float.NaN;
        // e.g. a form measured at 400 px gives a need of 34 + 400 + 20 = 454 px.
        if (!float.IsNaN(fh) && fh > 0f) { _formH = fh; _need = Top + _formH + 20f; }
        Grow(tile, _block);
        // Targets are put back if MailPopups lost them; the Contains check keeps them from being
        // added twice.
        foreach (var t in Targets) if (!MailPopups.Targets.Contains(t)) MailPopups.Targets.Add(t);
    }

    // What the tile says about the case. FM's wording is told apart by what it says: the time
    // out holds a number and a unit, the treatment, the cause and a recurring injury their own
    // words, and how it happened the date and the match ("on 12/3/2024 vs. X in Y"); the first
    // remaining line is the injury.
    private static Sheet ReadSheet(VisualElement tile, VisualElement summary)
    {
        // The link, name, id and position come first; Window at the end needs Today.
        var s = new Sheet();
        (s.NameLink, s.Link, s.Name) = PlayerLink(tile);
        s.Id = ProbeValue("player.UniqueId");
        s.Pos = ProbeValue("player.BestPositionShortString");
        var today = ProbeValue("game.CurrentGameDateString");
        // The date goes through PageMemory.ParseDate, then Career.FmDate, and falls back to the
        // system's date.
        s.Today = (PageMemory.ParseDate(today) ?? Career.FmDate(today) ?? DateTime.Today).Date;
        var lines = new List<string>();
        // The texts of FM's injury block in tree order: text elements only, non-empty, shown, each
        // distinct text once.
        foreach (var e in Tree.ByName(summary, "VisibleInjury").Query().Build().ToList())
        {
            var t = Txt(e);
            if (e.TryCast<TextElement>() != null && t.Length > 0 && Shown(e, summary) && !lines.Contains(t)) lines.Add(t);
        }
        foreach (var t in lines)
        {
            var lower = t.ToLowerInvariant();
            // Each line fills the first still-empty slot it fits, in this order; once a slot is
            // filled, a later line that fits it is tried against the next checks and may end up as
            // the injury.
            if (s.Duration.Length == 0 && System.Text.RegularExpressions.Regex.IsMatch(lower, @"\d+\s*(day|tag|week|woche|month|monat)")) s.Duration = t;
            else if (s.Received.Length == 0 && System.Text.RegularExpressions.Regex.IsMatch(lower, @"\d{1,2}/\d{1,2}/\d{4}")) s.Received = t;
            else if (s.Treatment.Length == 0 && (lower.Contains("treat") || lower.Contains("behandl"))) s.Treatment = t;
            else if (s.Recurring.Length == 0 && (lower.Contains("recurr") || lower.Contains("wiederkehr"))) s.Recurring = t;
            else if (s.Cause.Length == 0 && (lower.Contains("cause") || lower.Contains("ursache"))) s.Cause = t;
            else if (s.Injury.Length == 0) s.Injury = t;
        }
        // The hurt date is taken from the "received" line alone.
        var hurt = System.Text.RegularExpressions.Regex.Match(s.Received, @"\d{1,2}/\d{1,2}/\d{4}");
        var day = hurt.Success ? PageMemory.ParseDate(hurt.Value) ?? Career.FmDate(hurt.Value) : null;
        if (day != null) { s.Hurt = day.Value.Date; s.HurtKnown = true; }
        // A match is assumed when that line holds "vs" or "vs." between spaces.
        s.InMatch = System.Text.RegularExpressions.Regex.IsMatch(s.Received, @"\svs\.?\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // FM's figure: the box holding the silhouette, with every picture in it as a part; a part
        // under something named or classed "recurr" is a recurring injury.
        var fig = Tree.Find(summary, x => Tree.Classes(x).Any(c => c.Contains("silhouett")))?.hierarchy.parent;
        // The box is the parent of the first element with a "silhouett" class.
        if (fig != null)
        {
            var fb = fig.worldBound;
            s.FigW = fb.width;
            s.FigH = fb.height;
            foreach (var e in fig.Query().Build().ToList())
            {
                // Only pictures with a "special-icons-injury-" class count; "default" ones and
                // hidden ones are skipped.
                var cls = Tree.Classes(e).FirstOrDefault(c => c.StartsWith("special-icons-injury-", System.StringComparison.Ordinal)) ?? "";
                var bg = e.resolvedStyle.backgroundImage;
                if (cls.Length == 0 || cls.Contains("default") || !Shown(e, summary)) continue;
                bool rec = false;
                // Walks from the part up to the box, the box excluded, looking for "recurr" in a
                // name or class.
                for (var a = e; a != null && a.Pointer != fig.Pointer; a = a.hierarchy.parent)
                    rec |= (a.name ?? "").ToLowerInvariant().Contains("recurr") || Tree.Classes(a).Any(c => c.Contains("recurr"));
                // Kind 0 when the class itself names the silhouette, else 2 under a recurring
                // ancestor, else 1.
                int kind = cls.Contains("silhouett") ? 0 : rec ? 2 : 1;
                // The spots are recorded before the checks below, so Figure's fallback can tint
                // them even when the part has no picture or size.
                if (kind == 1) s.SpotsNow.Add(cls);
                if (kind == 2) s.SpotsRec.Add(cls);
                var b = e.worldBound;
                // A part is not kept for the layout when it has no size, the box is under 1 px, or
                // it has no texture, sprite or vector image.
                if (float.IsNaN(b.width) || fb.width < 1f || fb.height < 1f || bg.texture == null && bg.sprite == null && bg.vectorImage == null) continue;
                // e.g. a box at x 100, 200 wide, and a part at x 150, 50 wide give X = 0.25 and W
                // = 0.25.
                s.Fig.Add(new FigPart { X = (b.x - fb.x) / fb.width, Y = (b.y - fb.y) / fb.height, W = b.width / fb.width, H = b.height / fb.height, Bg = bg, Kind = kind, Cls = cls });
            }
        }
        s.Readings = ReadReadings(tile);
        // Window reads s.Duration and s.Today, both set above.
        Window(s);
        return s;
    }

    // The team is the name most often on either side; the opponent and the venue follow from
    // which side it stands on.
    private static List<Fx> Fixtures(List<Dictionary<string, string>> values)
    {
        // A row's value by key as plain text; "" when the key is missing.
        string V(Dictionary<string, string> z, string k) => z.TryGetValue(k, out var v) ? Bind.Plain(v ?? "") ?? "" : "";
        // Joins the digits of s and parses them; e.g. "club 12a3" gives 123. No digits, zero or a
        // number too large for int gives 0.
        static int Id(string s)
        {
            int n;
            return int.TryParse(new string((s ?? "").Where(char.IsDigit).ToArray()), out n) && n > 0 && n < int.MaxValue ? n : 0;
        }
        // Counts each team name on either side over all rows; the player's team is the name seen
        // most often.
        var votes = new Dictionary<string, int>();
        foreach (var z in values)
            foreach (var k in new[] { "HomeTeam.Name", "AwayTeam.Name" })
            {
                var nm = V(z, k);
                if (nm.Length > 0) votes[nm] = votes.TryGetValue(nm, out int have) ? have + 1 : 1;
            }
        string team = votes.Count == 0 ? "" : votes.OrderByDescending(kv => kv.Value).First().Key;

        var list = new List<Fx>();
        foreach (var z in values)
        {
            var raw = V(z, "FixtureDate");
            var d = PageMemory.ParseDate(raw) ?? Career.FmDate(raw);
            // Rows whose date neither parser reads are dropped.
            if (d == null) continue;
            var f = new Fx { Date = d.Value.Date, Comp = V(z, "Competition.Name"), CompShort = V(z, "Competition.ShortName") };
            var home = V(z, "HomeTeam.Name");
            var away = V(z, "AwayTeam.Name");
            // Without a team name the opponent, its id and the venue stay empty.
            if (team.Length > 0)
            {
                // Any row where the home side is not the team is read as an away match, with the
                // home side as opponent.
                var h = home == team;
                f.Opp = h ? away : home;
                f.OppId = Id(V(z, h ? "AwayTeam.Club.UniqueId" : "HomeTeam.Club.UniqueId"));
                f.Venue = h ? "H" : "A";
            }
            list.Add(f);
        }
        // Sorted by date, so TimeBar, Strip and Classify see matches in order.
        list.Sort((a, b) => a.Date.CompareTo(b.Date));
        // A sample of the first three is logged once per list size.
        if (list.Count > 0 && Logged.Add("fxs" + list.Count))
            Plugin.Logger.LogInfo("Injury mail: matches e.g. " + string.Join(" // ",
                list.Take(3).Select(f => $"{f.Date:d/M} {f.Venue} {f.Opp} ({f.OppId}) {f.CompShort}/{f.Comp}")) + ".");
        return list;
    }

    // How long until back, from FM's wording: a range such as "2-6 weeks" or a single "3 weeks";
    // a week counts 7 days, a month 30.
    private static void Window(Sheet s)
    {
        // Works on the lower-cased wording, so the units below are matched in lower case.
        var d = s.Duration.ToLowerInvariant();
        // A range with a dash, an en dash, "to" or "bis": "2-6 weeks", "2 – 6 weeks" or "2 bis 6
        // wochen".
        var m = System.Text.RegularExpressions.Regex.Match(d,
            @"(\d+)\s*(?:-|–|to|bis)\s*(\d+)\s*(day|days|tag|tage|tagen|week|weeks|woche|wochen|month|months|monat|monate|monaten)");
        int low, high;
        string unit;
        // e.g. "2-6 weeks" gives low 2, high 6, unit "weeks".
        if (m.Success) { low = int.Parse(m.Groups[1].Value); high = int.Parse(m.Groups[2].Value); unit = m.Groups[3].Value; }
        else
        {
            m = System.Text.RegularExpressions.Regex.Match(d, @"(\d+)\s*(day|days|tag|tage|tagen|week|weeks|woche|wochen|month|months|monat|monate|monaten)");
            // Neither form found: WinKnown stays false and the sheet shows no return window.
            if (!m.Success)
            {
                if (Logged.Add("dur" + s.Duration))
                    Plugin.Logger.LogInfo($"Injury mail: time out \"{s.Duration}\" not understood – no return window.");
                return;
            }
            low = high = int.Parse(m.Groups[1].Value);
            unit = m.Groups[2].Value;
        }
        // The unit's first letters decide: "w" (week, woche) is 7 days, "mo" (month, monat) 30,
        // anything else 1.
        int per = unit.StartsWith("w") ? 7 : unit.StartsWith("mo") ? 30 : 1;
        s.Low = low;
        s.High = high;
        s.Per = per;
        // Both ends lie at least one day after today. e.g. today 1 March and "2-6 weeks" give 15
        // March to 12 April, and the case is long since 42 > 28.
        s.WinFrom = s.Today.AddDays(Math.Max(1, low * per));
        s.WinTo = s.Today.AddDays(Math.Max(1, high * per));
        s.WinKnown = true;
        // e.g. "4 weeks" (28 days) stays short; "5 weeks" is long.
        s.Long = high * per > 28;
    }

    // --- Size ----------------------------------------------------------------------------------

    // The sheet may need more height than FM's tile gives; the block gets a minimum height for
    // the difference, lowered again when the need shrinks.
    private static void Grow(VisualElement tile, VisualElement block)
    {
        // Both heights are needed; h is the tile's and block_h the block's.
        float h = tile.layout.height, block_h = block.layout.height;
        // Nothing happens until both are measured and a need of at least 50 px is known.
        if (float.IsNaN(h) || float.IsNaN(block_h) || _need < 50) return;
        float min;
        // Shrink: when the need fell more than 4 px below the need last applied, the hold drops by
        // as much, never below 60; e.g. set 500 at need 480, need now 440, gives 460. Otherwise,
        // with the tile within 1 px of the need, nothing is done; else the hold grows by the
        // shortfall over the larger of the block's height and the last hold, e.g. block 300, tile
        // 320, need 454 give 434.
        if (_minSet > 0 && _need < _needAt - 4)
            min = Math.Max(60, _minSet - (_needAt - _need)); // the sheet shrank: lower the hold by as much
        else if (h >= _need - 1) return;
        else min = Mathf.Ceil(Math.Max(block_h, _minSet > 0 ? _minSet : 0) + (_need - h));
        // Capped at the need itself, rounded up.
        min = Math.Min(min, Mathf.Ceil(_need)); // never more than the laid-out height needs
        // Changes under 1 px are ignored, so the style is not reset on every pass.
        if (Math.Abs(min - _minSet) < 1) return;

        // An inline min-height on FM's block; RemoveAll checks it against _minSet before clearing
        // it.
        block.style.minHeight = min;
        _minHost = block;
        _minSet = min;
        _needAt = _need;
        if (Logged.Add("grow" + (int)min))
            Plugin.Logger.LogInfo($"Injury mail: sheet needs {(int)_need} px – FM's block min-height {(int)min} (tile {(int)h}).");
    }

    // --- Rendering -----------------------------------------------------------------------------

    private static readonly string[] WdDe = { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };
    /// <summary>
    /// Indexed Monday-first by Wd.
    /// </summary>
    private static readonly string[] WdEn = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
    private static readonly string[] MoDe = { "Jan", "Feb", "Mär", "Apr", "Mai", "Jun", "Jul", "Aug", "Sep", "Okt", "Nov", "Dez" };
    private static readonly string[] MoEn = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
    /// <summary>
    /// DayOfWeek counts from Sunday = 0; (d + 6) % 7 moves it to Monday = 0, so Sunday gives 6,
    /// "Sun".
    /// </summary>
    private static string Wd(DateTime d) => (Loc.German ? WdDe : WdEn)[((int)d.DayOfWeek + 6) % 7];
    /// <summary>
    /// m runs 1 to 12.
    /// </summary>
    private static string Mo(int m) => (Loc.German ? MoDe : MoEn)[m - 1];
    /// <summary>
    /// Day and month without leading zeros, e.g. "5/3" for 5 March.
    /// </summary>
    private static string Day(DateTime d) => d.Day + "/" + d.Month;

    /// <summary>
    /// Draws the whole sheet for width w into the cleared layer, then the clamp over its top edge.
    /// </summary>
    private static void Build(float w, Sheet s)
    {
        // A rebuild starts from an empty layer; the old hover targets leave with it.
        _layer.Clear();
        // The old targets are taken out of MailPopups before the list is cleared, so none remain
        // there.
        foreach (var t in Targets) MailPopups.Targets.Remove(t);
        Targets.Clear();

        // body leaves 20 px on each side of the tile; the rail gets 44 px less. e.g. w 600 gives
        // body 560 and rail 516.
        float body = w - 40, sur = body - 44;
        // The form takes the pointer, while E and L make every child ignore it except the name
        // link set below.
        var form = new VisualElement { name = "jm-ij-form", pickingMode = PickingMode.Position };
        form.AddToClassList("jm-ij-form");
        form.style.position = Position.Absolute;
        form.style.left = Side;
        form.style.top = Top;
        form.style.width = body;
        NotePaper.Add(form);
        _layer.Add(form);
        _form = form;

        // The head: the player's face, name, position and injury; the name keeps FM's link.
        var head = E(form, "jm-ij-head");
        var photo = E(head, "jm-ij-photo");
        // The face by the player's id first; the cast to object tests for a plain null reference
        // rather than UnityEngine.Object's overloaded equality.
        Texture tex = s.Id.Length > 0 ? GraphicsIndex.Face(s.Id) : null;
        if ((object)tex == null)
            // Otherwise the face from the cache.
            tex = FaceCache.Find(s.Id, s.Name);
        // With no face at all, the photo shows the first letters of the first two words of the
        // name, e.g. "Ab Cd" gives "AC".
        if (tex != null)
        {
            var img = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleAndCrop, image = tex };
            img.AddToClassList("jm-ij-photo__img");
            photo.Add(img);
        }
        else
            L(photo, string.Concat(s.Name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Take(2)
                .Select(x => x.Substring(0, 1))), "jm-ij-photo__ini");

        var who = E(head, "jm-ij-who");
        var line = E(who, "jm-ij-who__line");
        L(line, Loc.T("KRANKENBLATT", "MEDICAL SHEET"), "jm-ij-lbl");
        if (s.Name.Length > 0)
        {
            L(line, "·", "jm-ij-lbl jm-ij-dot");
            // The name is underlined and upper-cased in the current culture.
            var nm = L(line, "<u>" + s.Name.ToUpper(System.Globalization.CultureInfo.CurrentCulture) + "</u>", "jm-ij-lbl jm-ij-name");
            if (s.NameLink != null)
            {
                nm.pickingMode = PickingMode.Position;
                // The link and name are copied to locals for the click handler.
                var link = s.NameLink;
                var nmName = s.Name;
                Hover.OnClick(nm, () => FmNav.OpenLink("injury report " + nmName, link));
                // The name becomes a hover target carrying FM's text and link id.
                Targets.Add(((VisualElement)nm, link, s.Link));
            }
        }
        if (s.Pos.Length > 0)
        {
            L(line, "·", "jm-ij-lbl jm-ij-dot");
            L(line, s.Pos, "jm-ij-lbl");
        }
        var dxrow = E(who, "jm-ij-dxrow");
        L(dxrow, s.Injury, "jm-ij-dx");
        if (s.Recurring.Length > 0)
        {
            var tag = E(dxrow, "jm-ij-tag");
            E(tag, "jm-ij-tag__dot");
            L(tag, s.Recurring, "jm-ij-tag__t");
        }
        var stampBox = E(head, "jm-ij-stampbox");
        // A long case gets the modifier class on the stamp.
        var stamp = E(stampBox, "jm-ij-stamp" + (s.Long ? " jm-ij-stamp--long" : ""));
        // "3" for a single number, "2–6" for a range; with no window both are 0, but then the
        // verdict reads INJURED.
        string num = s.Low == s.High ? s.Low.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                      : s.Low + "–" + s.High;
        // e.g. "2-6 weeks" is long and reads "OUT FOR 2–6 WEEKS"; "3 days" reads "BACK IN 3 DAYS",
        // in German with the dative "TAGEN".
        string verdict = !s.WinKnown
            ? Loc.T("VERLETZT", "INJURED")
            : (s.Long
                ? Loc.T($"FÄLLT {num} {s.Unit(false)} AUS", $"OUT FOR {num} {s.Unit(false)}")
                : Loc.T($"ZURÜCK IN {num} {s.Unit(true)}", $"BACK IN {num} {s.Unit(true)}"))
            .ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        L(stamp, verdict, "jm-ij-stamp__t");
        if (s.Duration.Length > 0) L(stamp, s.Duration, "jm-ij-stamp__s");

        // The team's fixtures from FM's list: which fall in the time out, which are doubtful.
        var matches = Classify(s);
        // Missed counts only matches from today on; doubtful ones count on any date.
        var missed = matches.Where(f => f.Date >= s.Today && f.St == "miss").ToList();
        var doubt = matches.Where(f => f.St == "maybe").ToList();
        var mhead = E(form, "jm-ij-h4");
        L(mhead, Loc.T("SPIELE", "MATCHES"), "jm-ij-h4__t");
        E(mhead, "jm-ij-h4__rule");
        // While the list is read, a note says so; with no match in range, the time out is shown;
        // otherwise e.g. "3 matches missed · 1 doubtful".
        string mdetail = _fixtures == null
            ? Loc.T("FMs Spielplan wird gelesen …", "reading FM's fixtures …")
            : matches.Count == 0
                ? s.Duration
                : $"{missed.Count} {(missed.Count == 1 ? Loc.T("Spiel verpasst", "match missed") : Loc.T("Spiele verpasst", "matches missed"))}"
                  + (doubt.Count > 0 ? $" · {doubt.Count} {Loc.T("fraglich", "doubtful")}" : "");
        L(mhead, mdetail, "jm-ij-h4__em");
        // The rail needs a window; the strip needs at least one match.
        if (s.WinKnown) TimeBar(form, s, matches, sur);
        if (matches.Count > 0) Strip(form, s, matches, missed);

        var foot = E(form, "jm-ij-foot");
        var col = E(foot, "jm-ij-figcol");
        Figure(col, s);
        Facts(E(foot, "jm-ij-facts"), s);

        // FM's own readings of the player's state.
        var readings = E(foot, "jm-ij-readings");
        foreach (var (r, de, en) in s.Readings) ReadingRow(readings, r, de, en);

        // The clamp is added last so it lies over the form's top edge.
        Clamp(_layer, w);
        // Logged once per injury and player.
        if (Logged.Add("built" + s.Injury + s.Name))
            Plugin.Logger.LogInfo($"Injury mail: sheet for {(s.Name.Length > 0 ? s.Name : "?")} (id {s.Id}) – " +
                                  $"\"{s.Injury}\", \"{s.Duration}\" → {(s.WinKnown ? (Day(s.WinFrom) + "–" + Day(s.WinTo) + (s.Long ? " (long)" : "")) : "no window")}, " +
                                  $"hurt {(s.HurtKnown ? Day(s.Hurt) : "?")}{(s.InMatch ? " in a match" : "")}, " +
                                  $"{matches.Count} matches shown, spots {s.SpotsNow.Count}/{s.SpotsRec.Count}, readings {s.Readings.Count}, " +
                                  $"face {(tex != null ? "yes" : "no")}.");
    }

    // Matches from the day before the injury to two weeks (a month, for a long case) past the
    // window: missed before the earliest return, doubtful inside the window, available after.
    private static List<Fx> Classify(Sheet s)
    {
        // Nothing while FM's list has not arrived.
        var list = new List<Fx>();
        if (_fixtures == null) return list;
        // From the day before the injury, or before today when the date is unknown, so yesterday's
        // match can appear.
        var first = (s.HurtKnown ? s.Hurt : s.Today).AddDays(-1);
        // e.g. a short window ending 29 March runs to 12 April; a long one to 29 April; with no
        // window, two weeks past today.
        var last = s.WinKnown ? (s.Long ? s.WinTo.AddDays(31) : s.WinTo.AddDays(14)) : s.Today.AddDays(14);
        foreach (var m in _fixtures)
        {
            if (m.Date < first || m.Date > last) continue;
            var f = new Fx { Date = m.Date, Opp = m.Opp, OppId = m.OppId, Comp = m.Comp, CompShort = m.CompShort, Venue = m.Venue };
            // A match on the injury day, when the line names a match, is the one he was hurt in;
            // other matches before the injury are dropped. Without a window, past matches are
            // missed and the rest doubtful; with one, e.g. 15–29 March: a 12 March match is
            // missed, 20 March doubtful, 2 April available.
            if (s.HurtKnown && m.Date == s.Hurt && s.InMatch) f.St = "inj";
            else if (s.HurtKnown && m.Date < s.Hurt) continue;
            else if (!s.WinKnown) f.St = m.Date < s.Today ? "miss" : "maybe";
            else f.St = m.Date < s.WinFrom ? "miss" : (m.Date <= s.WinTo ? "maybe" : "ok");
            list.Add(f);
        }
        return list;
    }

    // The time out as a rail: hurt to today, today to the earliest return, the window itself.
    // Short cases get a crest and a date per match, long ones a column per month with its count
    // of matches and a dot per match to come.
    private static void TimeBar(VisualElement form, Sheet s, List<Fx> fx, float w)
    {
        // Long cases run from the first of the injury's month to the first of the month after
        // WinTo's; short ones from two days before the injury to ten days after WinTo.
        var from = s.Long ? new DateTime(s.HurtKnown ? s.Hurt.Year : s.Today.Year, s.HurtKnown ? s.Hurt.Month : s.Today.Month, 1)
                          : (s.HurtKnown ? s.Hurt : s.Today).AddDays(-2);
        var upto = s.Long ? new DateTime(s.WinTo.Year, s.WinTo.Month, 1).AddMonths(1) : s.WinTo.AddDays(10);
        // A short rail is stretched so every match fits, with two days to spare after the last.
        if (!s.Long) foreach (var f in fx) if (f.Date > upto.AddDays(-1)) upto = f.Date.AddDays(2);
        // The span is at least one day, so clk never divides by zero.
        double span = Math.Max(1, (upto - from).TotalDays);
        // Maps a date onto 0 to w, clamped at both ends.
        float clk(DateTime d) => (float)(Math.Max(0, Math.Min(1, (d - from).TotalDays / span)) * w);

        // The rail sits lower in short cases, leaving room above it for the crests.
        float left = s.Long ? Side : Top;
        float tall = s.Long ? 86 : 80;
        var tb = E(form, "jm-ij-tb");
        tb.style.width = w;
        tb.style.height = tall;
        Box(tb, "jm-ij-tb__rail", 0, left, w, 8);
        var hurtDay = s.HurtKnown ? s.Hurt : s.Today;
        // The time already out, from the injury to today, at least 6 px wide.
        Box(tb, "jm-ij-tb__out", clk(hurtDay), left, Math.Max(6, clk(s.Today) - clk(hurtDay)), 8);
        if (s.WinFrom > s.Today) Box(tb, "jm-ij-tb__plan", clk(s.Today), left, Math.Max(2, clk(s.WinFrom) - clk(s.Today)), 8);
        // The window runs through the end of WinTo (hence one day more), at least 10 px wide.
        Box(tb, "jm-ij-tb__win", clk(s.WinFrom), left, Math.Max(10, clk(s.WinTo.AddDays(1)) - clk(s.WinFrom)), 8);
        // A 2 px line at today, shifted 1 px left to sit centred and reaching 10 px above the
        // rail.
        Box(tb, "jm-ij-tb__today", clk(s.Today) - 1, left - 10, 2, 28);
        // The middle of the window bar; the return label is centred on it.
        float anchor = (clk(s.WinFrom) + clk(s.WinTo.AddDays(1))) / 2;

        if (!s.Long)
        {
            foreach (var f in fx)
            {
                // The middle of the match's day: half a day's width past its start; e.g. a 516 px
                // rail over 43 days adds about 6 px.
                float x = clk(f.Date) + (float)(0.5 * w / span);
                MessagePaper.Place(Crest(tb, f, "jm-ij-crest"), x - 11, 2, 22, 22);
                bool today = f.Date == s.Today;
                MessagePaper.Place(L(tb, (today ? Loc.T("heute", "today") : Wd(f.Date)) + "\n" + Day(f.Date),
                    "jm-ij-tb__mk" + (today ? " jm-ij-tb__mk--today" : "")), x - 24, left + 13, 48, 30);
            }
            // A cross marks the injury day, centred like the matches.
            if (s.HurtKnown) Cross(Box(tb, "jm-ij-tb__x", clk(s.Hurt) + (float)(0.5 * w / span) - 7, left - 3, 14, 14), Bad);
            MessagePaper.Place(L(tb, Loc.T("zurück", "back") + "\n" + Day(s.WinFrom) + (s.WinTo != s.WinFrom ? "–" + Day(s.WinTo) : ""),
                "jm-ij-tb__mk jm-ij-tb__back"), anchor - 40, left + 13, 80, 30);
            return;
        }

        // The competition with the most matches in view; its dots sit on the upper line.
        string moostComp = fx.GroupBy(f => f.Comp).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
        // One column per month, from the first shown month until upto; the count leaves out past
        // and available matches. The competition with the most matches, moostComp, gets its dots
        // on the upper line (14 px below the rail's top) and the rest on the lower one (23 px).
        for (var mo = from; mo < upto; mo = mo.AddMonths(1))
        {
            var next = mo.AddMonths(1);
            float x0 = clk(mo), x1 = clk(next);
            Box(tb, "jm-ij-tb__tick", x0, left - 4, 1, 16);
            int n = fx.Count(f => f.Date >= mo && f.Date < next && f.Date >= s.Today && f.St != "ok");
            MessagePaper.Place(L(tb, Mo(mo.Month).ToUpper(System.Globalization.CultureInfo.CurrentCulture)
                + (n > 0 ? "\n" + n + " " + Loc.T("Sp.", "m.") : ""), "jm-ij-tb__mon"),
                (x0 + x1) / 2 - 30, left + 28, 60, 30);
        }
        foreach (var f in fx)
        {
            // Past matches get no dot.
            if (f.Date < s.Today) continue;
            // One dot per match to come, coloured by its status.
            var dot = Box(tb, "jm-ij-tb__dot", clk(f.Date) - 4, left + (f.Comp == moostComp ? 14 : 23), 8, 8);
            // Available matches are a translucent ink dot.
            dot.style.backgroundColor = f.St == "miss" ? Missed : f.St == "maybe" ? Mid : new Color(0.12f, 0.11f, 0.09f, 0.35f);
            dot.tooltip = $"{Wd(f.Date)} {Day(f.Date)} · {f.Opp} · {f.Comp}";
        }
        // The return, by month, above the rail; e.g. "back ~ Mar–Apr".
        MessagePaper.Place(L(tb, Loc.T("zurück ~ ", "back ~ ") + Mo(s.WinFrom.Month) + (s.WinTo.Month != s.WinFrom.Month ? "–" + Mo(s.WinTo.Month) : ""),
            "jm-ij-tb__mk jm-ij-tb__back"), anchor - 70, -4, 140, 16);
    }

    // The concrete list: for a short case the last two matches before the return, the window and
    // the next ones; for a long one the first four missed, a summary of the rest and the window.
    private static void Strip(VisualElement form, Sheet s, List<Fx> fx, List<Fx> missed)
    {
        // Cells are added straight to the row; the list is only filled as they are made.
        var mx = E(form, "jm-ij-mx");
        var cells = new List<VisualElement>();
        if (!s.Long)
        {
            // Without a window, every match counts as before the return.
            var before = fx.Where(f => !s.WinKnown || f.Date < s.WinFrom).ToList();
            var during = fx.Where(f => s.WinKnown && f.Date >= s.WinFrom).ToList();
            // The last two matches before the return.
            foreach (var f in before.Skip(Math.Max(0, before.Count - 2))) cells.Add(Cell(mx, s, f));
            if (s.WinKnown) WinCell(mx, s);
            // Three after the return when fewer than two came before, else two; e.g. one before
            // gives one cell, the window, then three.
            foreach (var f in during.Take(during.Count > 0 && before.Count < 2 ? 3 : 2)) cells.Add(Cell(mx, s, f));
        }
        else
        {
            // The missed list holds only today's and later missed matches, from Build.
            foreach (var f in missed.Take(4)) cells.Add(Cell(mx, s, f));
            var rest = missed.Skip(4).ToList();
            if (rest.Count > 0)
            {
                // The rest as one cell: the count and a count per competition, by short name where
                // there is one, e.g. "3 LG · 2 CUP".
                var sum = E(mx, "jm-ij-m jm-ij-m--sum");
                L(sum, Loc.T("danach bis ", "then until ") + Mo(s.WinFrom.Month), "jm-ij-m__d");
                L(sum, "+" + rest.Count + " " + Loc.T("Spiele", "matches"), "jm-ij-m__big");
                L(sum, string.Join(" · ", rest.GroupBy(f => f.CompShort.Length > 0 ? f.CompShort : f.Comp)
                    .Select(g => g.Count() + " " + g.Key)), "jm-ij-m__c");
            }
            if (s.WinKnown) WinCell(mx, s);
        }
    }

    /// <summary>
    /// A match cell; its status joins the class, e.g. "jm-ij-m--miss".
    /// </summary>
    private static VisualElement Cell(VisualElement mx, Sheet s, Fx f)
    {
        bool today = f.Date == s.Today;
        var c = E(mx, "jm-ij-m jm-ij-m--" + f.St + (today ? " jm-ij-m--today" : ""));
        L(c, (today ? Loc.T("HEUTE · ", "TODAY · ") : "") + Wd(f.Date).ToUpper(System.Globalization.CultureInfo.CurrentCulture) + " " + Day(f.Date),
            "jm-ij-m__d");
        var who = E(c, "jm-ij-m__o");
        Crest(who, f, "jm-ij-crest jm-ij-crest--cell");
        L(who, f.Opp.Length > 0 ? f.Opp : "?", "jm-ij-m__opp");
        // Fixtures sets "H" or "A"; any other value is shown as it is, and an empty one is left
        // out of the line.
        string venue = f.Venue.StartsWith("H", System.StringComparison.OrdinalIgnoreCase) ? Loc.T("Heim", "Home")
                     : f.Venue.StartsWith("A", System.StringComparison.OrdinalIgnoreCase) ? Loc.T("Auswärts", "Away") : f.Venue;
        L(c, string.Join(" · ", new[] { venue, f.CompShort.Length > 0 ? f.CompShort : f.Comp }.Where(x => x.Length > 0)), "jm-ij-m__c");
        var tag = L(c, f.St switch { "inj" => Loc.T("VERLETZT", "INJURED"), "miss" => Loc.T("FEHLT", "MISSES"),
                                     "maybe" => Loc.T("FRAGLICH", "DOUBTFUL"), _ => Loc.T("WIEDER DABEI", "AVAILABLE") }, "jm-ij-m__s");
        // Injured and missed matches share the Bad colour.
        tag.style.backgroundColor = f.St == "inj" || f.St == "miss" ? Bad : f.St == "maybe" ? Mid : Good;
        return c;
    }

    /// <summary>
    /// The return cell: months for a long case, days for a short one, one date when both ends
    /// agree.
    /// </summary>
    private static void WinCell(VisualElement mx, Sheet s)
    {
        var c = E(mx, "jm-ij-m jm-ij-m--win");
        L(c, Loc.T("ZURÜCK", "BACK"), "jm-ij-m__winb");
        L(c, s.Long ? "~ " + Mo(s.WinFrom.Month) + (s.WinTo.Month != s.WinFrom.Month ? " – " + Mo(s.WinTo.Month) : "")
                    : Day(s.WinFrom) + (s.WinTo != s.WinFrom ? "–" + Day(s.WinTo) : ""), "jm-ij-m__wins");
    }

    // The opponent's badge from FM's images when its id is known, otherwise the first letters of
    // its name.
    private static VisualElement Crest(VisualElement parent, Fx f, string cls)
    {
        // FM's club image only for a positive id.
        var img = f.OppId > 0 ? FmImages.Club(f.OppId, "jm-ij-crest__img") : null;
        var crest = E(parent, cls);
        if (img != null) crest.Add(img);
        else
        {
            crest.AddToClassList("jm-ij-crest--none");
            // Up to three letters of the opponent's name, upper-cased; no name leaves the crest
            // without letters.
            string ab = new string((f.Opp ?? "").Where(char.IsLetter).Take(3).ToArray()).ToUpper(System.Globalization.CultureInfo.CurrentCulture);
            L(crest, ab, "jm-ij-crest__ab");
        }
        return crest;
    }

    private static void Figure(VisualElement col, Sheet s)
    {
        // The tint of silhouette parts in both branches.
        var grey = new Color(0.36f, 0.33f, 0.29f, 0.75f);
        // FM's layout is used only when parts were kept and the box is wider than Side.
        if (s.Fig.Count > 0 && s.FigW > Side)
        {
            // FM's own layout, scaled to 176 px wide: silhouette parts grey, recurring injuries
            // purple, the current one drawn last in its colour.
            float sc = 176f / s.FigW;
            // The figure is scaled to 176 px wide; e.g. a box 88 wide and 120 high gives scale 2
            // and height 240.
            float hh = Mathf.Round(s.FigH * sc);
            var fig = E(col, "jm-ij-fig");
            fig.style.width = 176;
            fig.style.height = hh;
            // Drawn in the order 0, 2, 1, so the current injury lies on top.
            foreach (var kind in new[] { 0, 2, 1 })
                foreach (var p in s.Fig)
                {
                    if (p.Kind != kind) continue;
                    var e = E(fig, "jm-ij-fig__part");
                    // Fractions times the scaled size give each part's place and size.
                    e.style.left = Mathf.Round(p.X * 176);
                    e.style.top = Mathf.Round(p.Y * s.FigH * sc);
                    e.style.width = Mathf.Round(p.W * 176);
                    e.style.height = Mathf.Round(p.H * s.FigH * sc);
                    e.style.backgroundImage = new StyleBackground(p.Bg);
                    e.style.unityBackgroundImageTintColor = kind == 1 ? Now : kind == 2 ? Purple : grey;
                }
        }
        else
        {
            // No layout: FM's silhouettes front and back, with the recurring and current spots
            // tinted on the half they belong to.
            var fig = E(col, "jm-ij-fig jm-ij-fig--two");
            // Half is a local function, defined below its use.
            foreach (var half in new[] { "front", "back" }) Half(fig, half);
            void Half(VisualElement p, string half)
            {
                var h = E(p, "jm-ij-fig__half");
                E(h, "jm-ij-fig__img special-icons-injury-special-injury-silhouett-base-" + half).style.unityBackgroundImageTintColor = grey;
                // Recurring spots are drawn before current ones, so the current injury lies on
                // top.
                foreach (var c in s.SpotsRec) if (HalfOf(c) == half) E(h, "jm-ij-fig__img " + c).style.unityBackgroundImageTintColor = Purple;
                foreach (var c in s.SpotsNow) if (HalfOf(c) == half) E(h, "jm-ij-fig__img " + c).style.unityBackgroundImageTintColor = Now;
            }
            if (Logged.Add("fignone")) Plugin.Logger.LogInfo("Injury mail: FM's figure not laid out – FM's silhouettes front and back drawn instead.");
        }

        // The legend of the colours.
        var key = E(col, "jm-ij-legend");
        var ln = E(key, "jm-ij-legend__i");
        E(ln, "jm-ij-legend__dot").style.backgroundColor = Now;
        L(ln, Loc.T("jetzt", "now"), "jm-ij-legend__t");
        // The recurring entry appears only when there is a recurring spot or a recurring line.
        if (s.SpotsRec.Count > 0 || s.Recurring.Length > 0)
        {
            var lr = E(key, "jm-ij-legend__i");
            E(lr, "jm-ij-legend__dot").style.backgroundColor = Purple;
            L(lr, Loc.T("wiederkehrend", "recurring"), "jm-ij-legend__t");
        }
    }

    /// <summary>
    /// A class holding a back-of-body word goes on the back half; everything else on the front.
    /// </summary>
    private static string HalfOf(string c) =>
        System.Text.RegularExpressions.Regex.IsMatch(c, "-back|spine|hamstring|calf|achilles|heel|upper-body-back|groin-back") ? "back" : "front";

    private static void Facts(VisualElement col, Sheet s)
    {
        if (s.Treatment.Length > 0) Fact(col, Loc.T("BEHANDLUNG", "TREATMENT"), s.Treatment);
        // FM's sentence may name the date, the opponent and the competition; each gets its own line.
        var m = System.Text.RegularExpressions.Regex.Match(s.Received,
            @"on\s+(\d{1,2}/\d{1,2}/\d{4})\s+vs\.?\s+(.+?)\s+in\s+(.+)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // e.g. "on 12/3/2024 vs. Rivals in League" gives 12/3/2024, "vs. Rivals" and "League"; the
        // opponent stops at the first " in ". Otherwise the whole line is shown as is.
        if (m.Success)
        {
            Fact(col, Loc.T("PASSIERT", "HAPPENED"), m.Groups[1].Value);
            Fact(col, Loc.T("SPIEL", "MATCH"), "vs. " + m.Groups[2].Value);
            Fact(col, Loc.T("WETTBEWERB", "COMPETITION"), m.Groups[3].Value);
        }
        else if (s.Received.Length > 0) Fact(col, Loc.T("PASSIERT", "HAPPENED"), s.Received);
        if (s.Cause.Length > 0) Fact(col, Loc.T("URSACHE", "CAUSE"), s.Cause);
    }

    private static void Fact(VisualElement col, string k, string v)
    {
        var row = E(col, "jm-ij-ln");
        L(row, k, "jm-ij-ln__k");
        L(row, v, "jm-ij-ln__v");
    }

    /// <summary>
    /// One row: the caption, the word coloured by severity with its note, and the bars or FM's
    /// icon.
    /// </summary>
    private static void ReadingRow(VisualElement table, Reading r, string de, string en)
    {
        var row = E(table, "jm-ij-tr");
        L(row, Loc.T(de, en).ToUpper(System.Globalization.CultureInfo.CurrentCulture), "jm-ij-tr__k");
        var word = E(row, "jm-ij-tr__w");
        // One colour serves the word, the warning mark and the filled pips.
        var c = Severity(r);
        // a warning mark before a bad reading
        var wl = E(word, "jm-ij-tr__wl");
        // Color compares by components, so a reading coloured Bad gets the mark.
        if (c == Bad) L(E(wl, "jm-ij-warn"), "!", "jm-ij-warn__t");
        L(wl, r.Word.Length > 0 ? r.Word : "–", "jm-ij-tr__word").style.color = c;
        if (r.Sub.Length > 0) L(word, r.Sub, "jm-ij-tr__sub");

        var bank = E(row, "jm-ij-tr__r");
        // Of squares, of which the first N are filled in the reading's colour.
        if (r.Of > 0 && r.N >= 0)
        {
            for (int i = 0; i < r.Of; i++)
            {
                var pip = E(bank, "jm-ij-pip");
                if (i < r.N) pip.style.backgroundColor = c;
            }
        }
        else if (r.Icon.Length > 0)
        {
            // no bars: FM's icon instead
            E(bank, "jm-ij-tr__ico " + r.Icon);
        }
        // e.g. "Injury risk: High (4/5)", with FM's own title in place of the caption where there
        // is one.
        row.tooltip = (r.Title.Length > 0 ? r.Title : Loc.T(de, en)) + ": " + r.Word + (r.Of > 0 && r.N >= 0 ? $" ({r.N}/{r.Of})" : "");
    }

    // The colour of a reading: from how full its bars stand, turned round where higher is better;
    // otherwise from FM's icon and wording.
    private static Color Severity(Reading r)
    {
        // From the bars: e.g. 4 of 5 where higher is worse is 0.8, Bad; energy at 4 of 5 turns to
        // 0.2, Good.
        if (r.Of > 0 && r.N >= 0)
        {
            float f = (float)r.N / r.Of;
            if (!r.HigherIsWorse) f = 1 - f;
            // Thresholds: 0.8 and up Bad, 0.5 Mid, 0.3 Ok, below that Good.
            return f >= 0.8f ? Bad : f >= 0.5f ? Mid : f >= 0.3f ? Ok : Good;
        }
        var w = (r.Word ?? "").ToLowerInvariant();
        // The checks run from worst to best, so "very high" is found before "high" and gives Bad
        // rather than Mid.
        if (r.Icon.Contains("exhuasted") || r.Icon.Contains("exhausted") || w.Contains("very high") || w.Contains("sehr hoch")) return Bad;
        if (r.Icon.Contains("fatigued") || w.Contains("high") || w.Contains("hoch") || w.Contains("increased")
            || w.Contains("heavy") || w.Contains("losing")) return Mid;
        if (w.Contains("medium") || w.Contains("mittel") || w.Contains("normal")) return Ok;
        if (w.Contains("low") || w.Contains("niedrig") || w.Contains("fresh") || w.Contains("frisch")
            || w.Contains("light") || w.Contains("match fit") || w.Contains("sharp")) return Good;
        // Nothing recognised: plain ink.
        return Ink;
    }

    // --- Primitives ----------------------------------------------------------------------------

    // A clip drawn over the sheet's top edge: its shadow, its ring, the clamp with its slot and
    // shine.
    private static void Clamp(VisualElement layer, float w)
    {
        // The clamp is 210 px wide and centred on the layer; its shadow is 2 px right and 3 px
        // down of it.
        var shadow = Box(layer, "jm-ij-clamp__shadow", (w - 210) / 2 + 2, 15, 210, 36);
        shadow.pickingMode = PickingMode.Ignore;
        var ring = Box(layer, "jm-ij-clamp__ring", w / 2 - 26, 1, 52, 26);
        ring.pickingMode = PickingMode.Ignore;
        var clamp = Box(layer, "jm-ij-clamp", (w - 210) / 2, 12, 210, 36);
        clamp.pickingMode = PickingMode.Ignore;
        MessagePaper.Place(E(clamp, "jm-ij-clamp__slot"), 18, 20, 174, 3);
        MessagePaper.Place(E(clamp, "jm-ij-clamp__shine"), 10, 3, 190, 5);
    }

    // A cross of two bars, 14 px wide, centred in its box.
    private static void Cross(VisualElement box, Color col)
    {
        // Two bars 14 by 2.4 px at y 5.8, centred in a 14 px box (5.8 + 1.2 = 7), turned by 45°
        // each way.
        var a = E(box, "jm-ft-mark");
        var b = E(box, "jm-ft-mark");
        a.style.backgroundColor = col;
        b.style.backgroundColor = col;
        MessagePaper.Place(a, 0, 5.8f, 14, 2.4f);
        a.style.rotate = new Rotate(new Angle(45, AngleUnit.Degree));
        MessagePaper.Place(b, 0, 5.8f, 14, 2.4f);
        b.style.rotate = new Rotate(new Angle(-45, AngleUnit.Degree));
    }

    /// <summary>
    /// An element with classes, placed by MessagePaper.Place at x, y with size w, h.
    /// </summary>
    private static VisualElement Box(VisualElement parent, string cls, float x, float y, float w, float h)
    {
        var v = E(parent, cls);
        MessagePaper.Place(v, x, y, w, h);
        return v;
    }

    /// <summary>
    /// Adds an element with each space-separated class in cls, ignoring the pointer.
    /// </summary>
    private static VisualElement E(VisualElement parent, string cls)
    {
        var v = new VisualElement { pickingMode = PickingMode.Ignore };
        foreach (var c in cls.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) v.AddToClassList(c);
        parent.Add(v);
        return v;
    }

    /// <summary>
    /// As E, for a label with text.
    /// </summary>
    private static Label L(VisualElement parent, string text, string cls)
    {
        var l = new Label(text) { pickingMode = PickingMode.Ignore };
        foreach (var c in cls.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) l.AddToClassList(c);
        parent.Add(l);
        return l;
    }

    /// <summary>
    /// Each field is checked before use and reset after, so a second call has nothing left to undo.
    /// </summary>
    public static void RemoveAll()
    {
        try { _layer?.RemoveFromHierarchy(); } catch (System.Exception) { }
        _layer = null;
        _form = null;
        // Only the targets this sheet added leave MailPopups.
        foreach (var t in Targets) MailPopups.Targets.Remove(t);
        Targets.Clear();
        if (_feed != null) { try { BindList.Release(_feed); } catch (System.Exception) { } }
        _feed = null;
        _fxFor = "";
        _fixtures = null;
        try { _host?.RemoveFromHierarchy(); } catch (System.Exception) { }
        _host = null;
        try
        {
            // The opacity is given back only while the inline value is still the 0 set by Attach.
            if (_hidden != null && _hidden.style.opacity.keyword == StyleKeyword.Undefined
                && _hidden.style.opacity.value < 0.001f) _hidden.style.opacity = StyleKeyword.Null;
        }
        catch (System.Exception) { }
        // The hold is cleared only while the block still carries the value last set here, to
        // within half a pixel.
        try
        {
            // Only where our own hold still stands; an inline value reads keyword Undefined.
            if (_minHost != null && _minHost.style.minHeight.keyword == StyleKeyword.Undefined
                && System.Math.Abs(_minHost.style.minHeight.value.value - _minSet) < 0.5f)
                _minHost.style.minHeight = StyleKeyword.Null;
        }
        catch (System.Exception) { }
        _minHost = null;
        _hidden = null;
        // Size state is reset so the next tile's Grow starts without an old hold.
        _minSet = -1;
        _block = null;
        _tile = null;
        _key = "";
        _need = 0;
        _needAt = 0;
    }
}
