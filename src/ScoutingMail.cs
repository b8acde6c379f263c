/*
 * Draws a replacement for FM's scouting-mail view on top of FM's own mail block. Draw inserts two
 * full-size layers once: one before FM's children and one after them. It makes FM's table, tab
 * strip and report transparent, then on each pass reads FM's live elements and redraws the list
 * rows, the card grid or a player report at FM's coordinates. Each drawn part keeps a string key
 * of what it was drawn from, so it is rebuilt only when that key changes. Frame keeps the rows
 * aligned and mirrors FM's checked and hover state. Clicks go to FM's own checkbox, links and
 * buttons, and RemoveAll hands back every style and picking change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// FM's scouting mail, redrawn in layers of our own and placed by the coordinates of FM's own
/// elements. Checkbox marks, links and buttons go to FM's real elements at the click.
/// </summary>
internal static partial class ScoutingMail
{
    /// <summary>
    /// Names of our two layers. Draw rebuilds everything when the back layer is missing or has left
    /// its panel.
    /// </summary>
    private const string BackName = "jm-sm-back";
    private const string FrontName = "jm-sm-front";

    /// <summary>
    /// The tile the layers were last built on. It is compared by Pointer, so a different tile
    /// element makes Draw call RemoveAll and build anew.
    /// </summary>
    private static VisualElement _tile;
    /// <summary>
    /// Found by name inside the tile. Both layers, the min-height host (its parent) and every
    /// lookup of FM's tabs, table and report start from it.
    /// </summary>
    private static VisualElement _block;                       // FM's mail block
    private static VisualElement _table;                       // FM's own StreamedTable
    private static VisualElement _back;                        // ours, before FM
    private static VisualElement _front;                       // ours, after FM
    private static VisualElement _rows;                        // the rows of the list, under FM's table
    private static VisualElement _head;                        // the column headers
    private static VisualElement _cardsBox;                    // the cards replacing FM's table in cards mode
    private static VisualElement _seg;                         // our List/Cards segmented control, inside FM's button row
    private static VisualElement _counts;                      // the recommendation counts, below the segmented control
    private static VisualElement _whoBox;                      // where the bindings that find FM's face ids live
    /// <summary>
    /// Set by Seg to FM's TabButtons strip in the front layer's coordinates. Counts places its
    /// chips below it, and DrawReport pads its top bar by its width.
    /// </summary>
    private static Rect _segRect;                              // where FM's button row sits
    /// <summary>
    /// Changed only by Choose. Draw, Frame and Seg read it to pick between the list rows and the
    /// cards.
    /// </summary>
    private static bool _cardsMode;

    /// <summary>
    /// FM's table and tab strip as we set them to opacity 0. They are remembered so that
    /// ShowFmTable and RemoveAll reset only the elements we changed.
    /// </summary>
    private static VisualElement _hiddenTable;
    private static VisualElement _hiddenTabs;

    /// <summary>
    /// Set by MinHeight while the cards need more room than FM's block gives. A negative need
    /// clears the min-height only on this remembered host.
    /// </summary>
    private static VisualElement _minHost;                     // the host FM's min-height is widened on for the cards
    private static VisualElement _sheetBox;                    // the dark surface behind our top row
    // The name under the mouse, and since when it is there.
    private static Row _onName;
    /// <summary>
    /// Time the mouse arrived on _onName. NameCheck waits 0.5 s after it before picking and 1.6 s
    /// before logging a missing popup.
    /// </summary>
    private static float _onNameSince;

    /// <summary>
    /// Fixed card height. Cards uses it for each line of cards and for the total height it asks
    /// MinHeight for.
    /// </summary>
    private const float CardH = 156f;
    /// <summary>
    /// Space between cards and between card lines. Counts also uses it as the distance below FM's
    /// button row.
    /// </summary>
    private const float Gap = 12f;

    // A press on FM's checkbox from a card: the row, its value before, when, and a count.
    // ToggleCheck sets the value itself when FM's checkbox did not take the click within 0.25 s.
    private static (Row Row, bool Before, float When, int Wait)? _press;
    /// <summary>
    /// Counts the face log lines written in Who, which stops logging after 40.
    /// </summary>
    private static int _logs;

    /// <summary>
    /// _report is our report layer in the front layer. _hiddenReport is FM's report root, set to
    /// opacity 0 once per shown report and restored by ShowFmReport.
    /// </summary>
    private static VisualElement _report, _hiddenReport;
    private static Rep _rep;
    /// <summary>
    /// Set once per process, so the report subtree is dumped only the first time a report is read;
    /// RemoveAll does not reset it.
    /// </summary>
    private static bool _reportDumped;
    /// <summary>
    /// FM's report root and the min-height we gave it so that content after it moves down with our
    /// taller report. Ungrow clears it only while it still holds that value.
    /// </summary>
    private static VisualElement _grown;
    private static float _grownTo;

    /// <summary>
    /// Every key these methods compute contains at least one separator or language letter, so it is
    /// never empty. Setting a key to "" therefore forces the next pass to redraw that part.
    /// </summary>
    private static string _rowsKey = "";
    private static string _headKey = "";
    private static string _cardsKey = "";
    private static string _segKey = "";
    private static string _countKey = "";
    private static string _sheetKey = "";

    /// <summary>
    /// The rows from the last list pass. Counts reads them, and so does ReadReport for "player x of
    /// y", because ReadRows is not called while a report is shown.
    /// </summary>
    private static List<Row> _list = new();
    /// <summary>
    /// Our list rows paired with the FM rows they copy. Frame walks this list to follow FM's
    /// positions and checked state.
    /// </summary>
    private static readonly List<(Row Row, VisualElement Vis)> Drawn = new();
    /// <summary>
    /// The card-line blocks, the cards and the card names, all with PickingMode.Position. Press
    /// sets them to Ignore for the moment of its forwarded click and back to Position afterwards.
    /// </summary>
    private static readonly List<VisualElement> Pickables = new();
    /// <summary>
    /// Keyed by the Pointer of FM's name link. It holds the translate we applied, so MoveName can
    /// work out where FM itself placed the link and RemoveAll can clear only a translate that is
    /// still ours.
    /// </summary>
    private static readonly Dictionary<nint, (VisualElement El, Vector2 By)> Moved = new();
    /// <summary>
    /// Row structure cached per FM row element. FM's virtualised list reuses its row elements, so
    /// cells are classified once and their texts reread on each pass.
    /// </summary>
    private static readonly Dictionary<nint, Row> Structure = new();
    /// <summary>
    /// Our invisible name hit areas with FM's name text, as entries for MailPopups.Targets. Draw
    /// re-adds them each pass, and Rows and cards mode remove them again.
    /// </summary>
    private static readonly List<(VisualElement, SI.Bindable.SIText, int)> RowTargets = new();
    /// <summary>
    /// Player names NameCheck has already diagnosed, so each name is looked at once, except after
    /// an unpicked blocker.
    /// </summary>
    private static readonly HashSet<string> NameChecked = new();
    /// <summary>
    /// FM elements NameCheck took out of picking, with the mode they had. RemoveAll restores them
    /// only if they are still Ignore.
    /// </summary>
    private static readonly List<(VisualElement El, PickingMode Mode)> Unpicked = new();
    private static readonly List<(Row Row, VisualElement Vis)> CardVis = new();
    /// <summary>
    /// Face lookups keyed by the raw name text, link markup included. RemoveAll keeps the entries
    /// that found a texture, so a face is not looked up again when the mail is reopened.
    /// </summary>
    private static readonly Dictionary<string, FaceJob> Faces = new();

    /// <summary>
    /// A number with an optional decimal part after a dot or comma, then an optional unit. "Mrd",
    /// "Mio" and "Tsd" come before the single letters so that they match whole. "€84K - €150K"
    /// yields 84 with K and 150 with K.
    /// </summary>
    private static readonly Regex Num = new(@"(\d+(?:[.,]\d+)?)\s*(Mrd|Mio|Tsd|bn|[KkMmBb])?", RegexOptions.Compiled);
    /// <summary>
    /// Captures the trailing number of a "tactical-effectiveness-N" or
    /// "tactical-effectiveness-radial-N" class; Effect divides it by 10.
    /// </summary>
    private static readonly Regex EffClass = new(@"tactical-effectiveness(?:-radial)?-(\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// A number before a percent sign, with a dot or comma decimal; the last resort in Effect.
    /// </summary>
    private static readonly Regex Percent = new(@"(\d+(?:[.,]\d+)?)\s*%", RegexOptions.Compiled);

    private static string _reportKey = "";
    /// <summary>
    /// Starts at -10 so that the first Draw reads the report at once. Our report buttons set it
    /// back to -10 so that the next Draw rereads FM's report straight after the click.
    /// </summary>
    private static float _reportReadAt = -10f;
    /// <summary>
    /// The pickable pieces of our report (buttons, links, tabs). Actions sets them to Ignore while
    /// it clicks FM's menu button underneath.
    /// </summary>
    private static readonly List<VisualElement> RepPick = new();

    // ---------------------------------------------------------------- tile

    /// <summary>Our front layer, while it is shown.</summary>
    public static IEnumerable<VisualElement> HoverRoots
        => _front == null || _front.panel == null ? Array.Empty<VisualElement>() : new[] { _front };

    /// <summary>
    /// A tile counts as a scouting mail when it holds FM's recommendations block and also either
    /// the messages table (list) or HasPlayer (a report).
    /// </summary>
    public static bool Is(VisualElement tile)
    {
        // FM's own mail block, given no class of its own by the game (it is found by the
        // recommendation binding inside it).
        return Tree.ByName(tile, "BindingExpect_PlayerRecommendationsMainBlock") != null
            && (Tree.ByName(tile, "MessagesTable") != null || Tree.ByName(tile, "HasPlayer") != null);
    }

    // ---------------------------------------------------------------- reading FM's mail view

    private sealed class Row
    {
        public VisualElement Fm;                              // FM's row element
        /// <summary>
        /// Read inside try blocks everywhere, and any failure counts as unchecked.
        /// </summary>
        public Toggle Check;                                  // checked state only (best effort)
        /// <summary>
        /// The toggle's input child when it has one, else the toggle. Press clicks its centre, and
        /// RowVis centres our box on it.
        /// </summary>
        public VisualElement CheckEl;                         // where a press goes — FM's real checkbox
        public VisualElement Hot;                             // FM's face spot in the name cell
        public VisualElement NameLink;                        // FM's link over the name cell
        public VisualElement FlagsCell;                       // FM's flags cell
        /// <summary>
        /// Name is the plain text from Txt, and RowsKey and the popups use it. NameRaw is the
        /// unprocessed text with markup and is the key of Faces.
        /// </summary>
        public string Name = "", NameRaw = "";
        public SI.Bindable.SIText NameText;                   // FM's name text — the link the face popup is attached to
        public string Age = "";
        public string Nation = "";
        public SI.Bindable.SIText ClubText;
        public SI.Bindable.SIText NatText;
        public SI.Bindable.SIText AgeText;
        public string Club = "";
        public string Pos = "";
        public string Role = "";
        public string Value = "";
        public string Grade = "";
        public string GradeWord = "";
        public SI.Bindable.SIText PosText, RoleText, ValueText;
        public SI.Bindable.SIText GradeText, GradeWordText;
        /// <summary>
        /// Each visible status element of FM's flags cell with its first text and severity class.
        /// It is rebuilt on each read in step with Status.
        /// </summary>
        public readonly List<(VisualElement El, SI.Bindable.SIText Fm, string Sev)> Flags = new(); // flag cells FM has — El is FM's own
        public VisualElement NatFlag;                          // FM's national flag
        public VisualElement ClubImg;                          // FM's club crest
        public Pic Flag;                                      // FM's national flag, as shown
        public Pic Crest;                                     // FM's club crest, same
        /// <summary>
        /// The same statuses as Flags in the same order, as text and severity. RowVis shows the
        /// first under the name with "+N" for the rest, and cards show two.
        /// </summary>
        public readonly List<(string Code, string Sev)> Status = new();
        public VisualElement GradeEl;                          // FM's own seal element
        public bool Sel;
        /// <summary>
        /// Each of FM's cells with the column kind Find gave it, "other" included. Header pairs
        /// FM's header panes with these by index.
        /// </summary>
        public readonly List<(string Name, VisualElement El)> Cells = new(); // FM's cells, column by column, left to right
        /// <summary>
        /// Lowest and highest amount parsed from Value by Range, or 0/0 when nothing parses. Scale
        /// builds the list's value scale from them.
        /// </summary>
        public float Lo, Hi;
        /// <summary>
        /// Our name's box inside our row, set by RowVis. Its width is an estimate of 8 px plus 7 px
        /// per character, capped at the cell. NameCheck and the invisible hit area use it.
        /// </summary>
        public Rect NameAt;
    }

    private sealed class FaceJob
    {
        /// <summary>
        /// Made by Bind.Remap under the off-screen _whoBox, with FM's name link value bound to it.
        /// It is removed from the tree when the job ends.
        /// </summary>
        public BindingRemapper Box;                           // the binding that finds the player's id
        /// <summary>
        /// Reads "binding.UniqueId" under Box; Who keeps its digits as the id.
        /// </summary>
        public VisualElement Probe;
        public VisualElement Picture;                         // FM's own face template, when nothing else has one
        /// <summary>
        /// Start time. A job with no texture after 6 s is marked done.
        /// </summary>
        public float Since;
        public string Id;
        public Texture Tex;
        public bool Done;
        /// <summary>
        /// Set from GraphicsIndex.IsDrawnFace; Face adds a class for such faces.
        /// </summary>
        public bool Drawn;
    }

    // All texts inside FM's block that are not ours (our names all start with "jm-").
    private static List<SI.Bindable.SIText> Texts(VisualElement e)
    {
        // Queries every descendant and keeps the SIText elements whose name does not begin with
        // "jm-". Our Labels and elements use "jm-" names.
        var list = new List<SI.Bindable.SIText>();
        var col = e.Query((string)null, (string)null).Build().ToList();
        for (int i = 0; i < col.Count; i++)
        {
            var t = col[i].TryCast<SI.Bindable.SIText>();
            if (t != null && !((t.name ?? "").StartsWith("jm-", StringComparison.Ordinal))) list.Add(t);
        }
        return list;
    }

    private static string Txt(TextElement t)
    {
        // Plain text of a text element through Bind.Plain. Null elements, null results and
        // exceptions all give "".
        try { return t != null ? Bind.Plain(t.text ?? "") ?? "" : ""; }
        catch (Exception) { return ""; }
    }

    // The rows FM's list has now, in their on-screen order.
    private static List<Row> ReadRows(VisualElement table)
    {
        var list = new List<Row>();
        // FM's row elements sit directly in the virtualised list's view; without one, no rows are
        // returned.
        var view = Tree.ByClass(table, "virtualised-list__view");
        if (view == null) return list;

        for (int i = 0; i < view.hierarchy.childCount; i++)
        {
            var row = view.hierarchy[i];
            if (!row.ClassListContains("streamed-table__row")) continue;
            // Hidden rows, rows not laid out yet (NaN height) and rows under 8 px are pooled or
            // collapsed elements of the virtualised list, and they are skipped.
            if (row.resolvedStyle.display == DisplayStyle.None) continue;
            var wb = row.worldBound;
            if (float.IsNaN(wb.height) || wb.height < 8) continue;

            // Structure comes from the cache; the texts below are read anew each time because FM
            // refills reused rows.
            var r = Find(row);
            r.NameRaw = r.NameText?.text ?? "";            // the raw text makes any change show up in the key cheaply
            r.Name = Txt(r.NameText);
            if (r.Name.Length == 0) continue;              // a row FM is still filling in
            r.Age = Txt(r.AgeText);
            r.Nation = Txt(r.NatText);
            r.Club = Txt(r.ClubText);
            r.Pos = Txt(r.PosText);
            // The role is read only while FM displays its text, so a hidden role does not show in
            // our rows.
            r.Role = r.RoleText != null && r.RoleText.resolvedStyle.display != DisplayStyle.None ? Txt(r.RoleText) : "";
            r.Value = Txt(r.ValueText);
            r.Grade = Txt(r.GradeText);
            r.GradeWord = Txt(r.GradeWordText);
            r.Flag = r.NatFlag != null ? Shown.Pic(r.NatFlag, depth: 0) : null;
            r.Crest = r.ClubImg != null ? Shown.Pic(r.ClubImg, depth: 0) : null;
            // A failing value read counts as unchecked, the same as in Frame.
            try { r.Sel = r.Check != null && r.Check.value; } catch (Exception) { r.Sel = false; }
            (r.Lo, r.Hi) = Range(r.Value);
            r.Flags.Clear();                               // rebuild — cheap, these are few
            r.Status.Clear();
            if (r.FlagsCell != null)
                foreach (var st in r.FlagsCell.Query(className: "player-status").Build().ToList())
                {
                    // Hidden status elements and those under 2 px wide are left out.
                    if (st.resolvedStyle.display == DisplayStyle.None || st.worldBound.width < 2) continue;

                    var t = Texts(st).FirstOrDefault();
                    // The first of the listed severity classes FM put on the element; without one
                    // it counts as "advisory".
                    var sev = Tree.Classes(st).FirstOrDefault(c => c is "advisory" or "advisory-high" or "shouldnt-play" or "shouldnt-play-low" or "cannot-play-low" or "cannot-play-high" or "restricted") ?? "advisory";
                    var txt = Txt(t);
                    // A status without text is dropped from both lists, so Flags and Status stay
                    // the same length and in step.
                    if (txt.Length == 0) continue;

                    r.Flags.Add((st, t, sev));
                    r.Status.Add((txt, sev));
                }
            list.Add(r);
        }
        // They are already in that order; say so explicitly rather than trust it.
        list.Sort((a, b) => a.Fm.worldBound.y.CompareTo(b.Fm.worldBound.y));
        return list;
    }

    // FM's row, read once per row element: which of its cells is which column, and FM's own
    // pieces in them. FM's list reuses its row elements, so the texts are read anew each time.
    private static Row Find(VisualElement fmRow)
    {
        // Cached by element Pointer, so each FM row element is classified once until RemoveAll
        // clears the cache.
        if (Structure.TryGetValue(fmRow.Pointer, out var known)) return known;
        var r = new Row { Fm = fmRow };
        foreach (var cell in Cells(fmRow))
        {
            // Cells returns the row itself when it has no visible cells. Stopping here keeps the
            // whole row from being classified as one cell.
            if (cell.Pointer == fmRow.Pointer) break;          // no cells: nothing to tell apart
            var texts = Texts(cell);
            string kind = "other";
            // A Toggle anywhere in the cell makes it the check cell, ahead of every other test.
            var check = Tree.Find(cell, x => x.TryCast<Toggle>() != null, 0);
            if (check != null)
            {
                kind = "check";
                r.Check = check.TryCast<Toggle>();
                r.CheckEl = Tree.ByClass(check, "unity-toggle__input") ?? check;
            }
            else if (Tree.ByClass(cell, "player-status") != null) { kind = "flags"; r.FlagsCell = cell; }
            else if (texts.Count > 0)
            {
                // The kind is the Column of the first text whose binding path names a column. With
                // none, Column("") gives "other".
                kind = Column(texts.Select(t => Bind.PathOf(t) ?? "").FirstOrDefault(p => Column(p) != "other") ?? "");
                // A cell whose texts carry "<link" markup but whose binding paths name no column
                // counts as the name cell.
                if (kind == "other" && texts.Exists(t => (t.text ?? "").Contains("<link"))) kind = "name";
                switch (kind)
                {
                    case "name":
                        // The name text is the first text with link markup, else the cell's first
                        // text. The same element serves as the link MoveName shifts.
                        r.NameText = texts.FirstOrDefault(t => (t.text ?? "").Contains("<link")) ?? texts[0];
                        r.NameLink = r.NameText;
                        r.Hot = Tree.ByClass(cell, "object-preview-hover-hotspot");
                        break;
                    case "age": r.AgeText = texts[0]; break;
                    case "nation": r.NatText = texts[0]; r.NatFlag = PicIn(cell); break;
                    case "club": r.ClubText = texts[0]; r.ClubImg = PicIn(cell); break;
                    case "pos": r.PosText = texts[0]; r.RoleText = texts.Skip(1).FirstOrDefault(); break;
                    case "value": r.ValueText = texts[0]; break;
                    case "grade": r.GradeText = texts[0]; r.GradeWordText = texts.Skip(1).FirstOrDefault(); r.GradeEl = cell; break;
                }
            }
            // Every cell is recorded, "other" included, in FM's left-to-right order, which Header
            // relies on to line up its panes.
            r.Cells.Add((kind, cell));
        }
        Structure[fmRow.Pointer] = r;
        return r;
    }

    // Which column a binding path of FM's belongs to; the club's and the nation's names count as theirs.
    private static string Column(string path)
    {
        // The tests run in order and the first hit wins. "player.clubname" is "club" rather than
        // "name", and "nationality" is "nation".
        var p = path.ToLowerInvariant();
        if (p.Length == 0) return "other";
        if (p.Contains("recommend") || p.Contains("grade") || p.Contains("rating")) return "grade";
        if (p.Contains("value") || p.Contains("price") || p.Contains("fee")) return "value";
        if (p.Contains("position") || p.Contains("role")) return "pos";
        if (p.Contains("club") || p.Contains("team")) return "club";
        if (p.Contains("nation")) return "nation";
        // Age needs the path to end in "age", or to contain ".age." or "agestring".
        if (p.EndsWith("age") || p.Contains(".age.") || p.Contains("agestring")) return "age";
        if (p.Contains("name")) return "name";
        return "other";
    }

    // FM's picture in a cell: the first element (not a text) that shows an image.
    private static VisualElement PicIn(VisualElement cell)
        => Tree.Find(cell, x => x.TryCast<TextElement>() == null && (x.TryCast<Image>()?.image != null
            || x.resolvedStyle.backgroundImage.texture != null || x.resolvedStyle.backgroundImage.sprite != null
            || x.resolvedStyle.backgroundImage.vectorImage != null), 0);

    // The pass from the message hub: our layers made once on FM's mail block, then each part drawn
    // again from what FM shows now – the report when FM shows one, else the list or the cards.
    // Every part keeps its own key, so an unchanged part costs little.
    public static void Draw(VisualElement tile)
    {
        // Layers are rebuilt when the tile changes or our back layer has left its panel, for
        // example after FM rebuilt the view.
        if (_tile == null || _tile.Pointer != tile.Pointer || _back == null || _back.panel == null)
        {
            // Clears any earlier layers and hands back everything changed on the earlier tile
            // before building anew.
            RemoveAll();
            _tile = tile;
            _block = Tree.ByName(tile, "BindingExpect_PlayerRecommendationsMainBlock");
            if (_block == null) return;
            _back = Box(_block, BackName);
            // Index 0 puts the back layer under all of FM's children; the front layer is added
            // last, so it lies over them.
            _block.Insert(0, _back);                            // ours, under FM's own
            _sheetBox = Box(_back, "jm-sm-sheet");
            // Hidden until Sheet places it on a list pass; a report pass hides it again.
            _sheetBox.style.display = DisplayStyle.None;
            _rows = Box(_back, "jm-sm-rows");
            _head = Box(_back, "jm-sm-head");
            _front = Box(_block, FrontName);
            _cardsBox = Box(_front, "jm-sm-cards");
            _seg = Box(_front, "jm-sm-seg");
            _counts = Box(_front, "jm-sm-counts");
            _counts.style.display = DisplayStyle.None;
            _report = Box(_front, "jm-sr");
            _report.style.display = DisplayStyle.None;
            // Bindings have to be in the tree to resolve, so this box is moved 5000 px to the left
            // and made transparent.
            _whoBox = Box(_front, "jm-sm-who");                  // bindings only, out of sight
            _whoBox.style.left = -5000;
            _whoBox.style.opacity = 0f;
            Plugin.Logger.LogInfo("Scouting mail: drawn over FM's mail block.");
        }
        if (_block == null) return;
        // FM's table is the first StreamedTable in the block, else the element named
        // MessagesTable. It is looked up on each pass because FM can replace it.
        _table = Tree.Find(_block, x => Tree.TypeName(x) == "StreamedTable", 0) ?? Tree.ByName(_block, "MessagesTable");
        var now = Time.unscaledTime;
        // FM's report of one player is read twice a second (at once after one of our buttons).
        if (now - _reportReadAt > 0.5f)
        {
            _reportReadAt = now;
            _rep = ReadReport(_block);
        }
        // Seg runs before both branches because Counts and DrawReport read the _segRect it sets.
        Seg();
        if (_rep != null)
        {
            // FM shows a player's report: our list steps aside, our report lies over FM's.
            ShowFmTable(true);
            // A negative need hands back the min-height the cards asked for.
            MinHeight(-1);
            _rows.Clear(); _head.Clear(); _cardsBox.Clear();
            Drawn.Clear(); CardVis.Clear();
            // Resetting the list keys makes the rows or cards redraw in full once the report is
            // gone.
            _rowsKey = _headKey = _cardsKey = _sheetKey = "";
            _counts.style.display = DisplayStyle.None;
            _sheetBox.style.display = DisplayStyle.None;
            // Our report takes the left, top and width of FM's report root in front-layer
            // coordinates; its height follows its own content.
            var at = In(_front, _rep.Root);
            _report.style.display = DisplayStyle.Flex;
            _report.style.right = StyleKeyword.Auto;
            _report.style.bottom = StyleKeyword.Auto;
            _report.style.left = Mathf.Round(at.x);
            _report.style.top = Mathf.Round(at.y);
            _report.style.width = Mathf.Round(at.width);
            var key = ReportKey(_rep);
            // The report is rebuilt only when ReportKey changes, but it is placed on each pass.
            if (key != _reportKey)
            {
                _reportKey = key;
                DrawReport(_rep, _segRect.width);
                // FM's report root is made transparent once, when our report is first drawn over
                // it.
                if (_hiddenReport == null)
                {
                    _hiddenReport = _rep.Root;
                    _rep.Root.style.opacity = 0f;
                }
                // One log line per player name.
                if (Logged.Add("report" + _rep.Name))
                    Plugin.Logger.LogInfo($"Scouting report: {_rep.Name} drawn over FM's report ({_rep.Index + 1} of {_rep.Count}).");
            }
            // FM's report is grown to ours, so what follows it moves down with it.
            float need = _report.layout.height;
            // Grows FM's report only when ours is more than 1 px taller and differs by more than 1
            // px from the last growth. FM 600 px with ours 820 px sets min-height 820; the next
            // pass finds the root 820 px tall and leaves it.
            if (!float.IsNaN(need) && need > _rep.Root.layout.height + 1f && Math.Abs(need - _grownTo) > 1f)
            {
                _grown = _rep.Root;
                _grownTo = need;
                _grown.style.minHeight = need;
            }
            return;
        }
        // The report was shown and is gone: FM's report is restored and our report layer hidden.
        if (_report.style.display.value != DisplayStyle.None) HideReport();
        if (_table == null) return;
        _list = ReadRows(_table);
        // FM's table is made transparent before our sheet, counts and rows are drawn.
        ShowFmTable(false);
        Sheet(_table);
        Counts(tile);
        // Face lookups start for the rows read now, before the rows or cards are drawn with
        // whatever faces exist.
        Who(_list);
        if (_cardsMode)
        {
            _rows.Clear(); _head.Clear();
            Drawn.Clear();
            // Our list's popup targets are withdrawn, since the cards register their own names.
            foreach (var kv in RowTargets) MailPopups.Targets.Remove(kv);
            RowTargets.Clear();
            _rowsKey = _headKey = "";
            _cardsBox.style.display = DisplayStyle.Flex;
            Cards(_list);
        }
        else
        {
            _cardsBox.style.display = DisplayStyle.None;
            _cardsKey = "";
            CardVis.Clear();
            MinHeight(-1);
            // The header is drawn before the rows; both use the same Scale of the rows in their
            // keys.
            Header(_table, _list);
            Rows(_list);
        }
        // Targets are added back on each pass; the Contains check keeps an entry from being added
        // twice.
        foreach (var t in RowTargets)
            if (!MailPopups.Targets.Contains(t)) MailPopups.Targets.Add(t);
    }

    // Our List / Cards / FM switch, where FM's tab buttons sit (FM's own are made transparent).
    private static void Seg()
    {
        // Our control takes the place of FM's TabButtons strip. Without it, nothing is drawn and
        // the last _segRect stays.
        var tabs = Tree.ByName(_block, "TabButtons");
        if (tabs == null || _seg == null) return;
        var r = In(_front, tabs);
        // A strip not laid out or under 20 px wide is ignored, and the last position is kept.
        if (float.IsNaN(r.x) || r.width < 20f) return;
        _segRect = r;
        // FM's strip is made transparent once, and RemoveAll restores it only while it is still 0.
        if (_hiddenTabs == null)
        {
            _hiddenTabs = tabs;
            tabs.style.opacity = 0f;
        }
        // Redrawn only when the strip's position, the mode, the report state or the language
        // changes.
        var key = $"{(int)r.x},{(int)r.y},{(int)r.height}|{_cardsMode}|{_rep != null}|{Loc.German}";
        if (key == _segKey) return;
        _segKey = key;
        _seg.Clear();
        _seg.style.right = StyleKeyword.Auto;
        _seg.style.bottom = StyleKeyword.Auto;
        _seg.style.left = Mathf.Round(r.x);
        _seg.style.top = Mathf.Round(r.y);
        _seg.style.height = Mathf.Round(r.height);
        _seg.style.flexDirection = FlexDirection.Row;
        _seg.style.alignItems = Align.Center;
        string[] words = { Loc.T("Liste", "List"), Loc.T("Karten", "Cards"), "FM" };
        for (int i = 0; i < 3; i++)
        {
            int choice = i;
            // "FM" is marked while a report is shown. "List" and "Cards" are marked only when no
            // report is shown and the mode matches, so in cards mode with no report only index 1
            // is on.
            bool on = i == 2 ? _rep != null : _rep == null && (i == 1) == _cardsMode;
            var b = L(_seg, words[i], "jm-sm-seg__b" + (on ? " jm-sm-seg__b--on" : ""));
            b.tooltip = i == 2 ? Loc.T("FMs eigene Berichtsansicht", "FM's own report view") : words[i];
            // The loop index is copied first, so that each click handler passes its own button's
            // index.
            Hover.OnClick(b, () => Choose(choice));
        }
    }

    private static VisualElement Up(VisualElement e, int n)
    {
        // Walks n parents up through the hierarchy and stops at null if the chain ends first.
        for (int i = 0; i < n && e != null; i++) e = e.hierarchy.parent;
        return e;
    }

    private static void Fill(VisualElement e)
    {
        e.style.position = Position.Absolute;
        e.style.left = 0; e.style.top = 0; e.style.right = 0; e.style.bottom = 0;
    }

    // The dark surface behind our top row, slightly larger than FM's table.
    private static void Sheet(VisualElement table)
    {
        if (_sheetBox == null || table == null) return;
        // Shown on each list pass, even when the table is too narrow to move it.
        _sheetBox.style.display = DisplayStyle.Flex;
        var tk = In(_back, table);
        if (float.IsNaN(tk.x) || tk.width < 100f) return;

        // 14 px larger to the left and right, 8 px above and 10 px below. A table at 20,40 sized
        // 800×500 gives 6,32 sized 828×518.
        var r = new Rect(tk.x - 14, tk.y - 8, tk.width + 28, tk.height + 18);
        var key = $"{(int)r.x},{(int)r.y},{(int)r.width},{(int)r.height}";
        if (key == _sheetKey) return;
        _sheetKey = key;
        // Width and height size it, so right and bottom are set to auto to keep them from
        // stretching it.
        _sheetBox.style.right = StyleKeyword.Auto;                  // we are sized by width/height
        _sheetBox.style.bottom = StyleKeyword.Auto;
        Place(_sheetBox, r);
    }

    private static VisualElement Box(VisualElement parent, string name)
    {
        // Ignores picking, so FM's elements below still get the mouse except where a piece inside
        // asks for it.
        var e = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        // Filling the layer; the pieces inside sit by FM's coordinates.
        e.style.position = Position.Absolute;
        e.style.left = 0; e.style.top = 0; e.style.right = 0; e.style.bottom = 0;
        parent.Add(e);
        return e;
    }

    // An element's place inside a layer: its position minus the layer's own.
    private static Rect In(VisualElement layer, VisualElement e)
    {
        // Both bounds are in panel space, so their difference is the element's offset inside the
        // layer. An element at 300,200 in a layer at 100,50 gives 200,150.
        var lc = layer.worldBound;
        var eb = e.worldBound;
        return new Rect(eb.x - lc.x, eb.y - lc.y, eb.width, eb.height);
    }

    private static void Place(VisualElement e, Rect r)
    {
        // Rounded to whole pixels. Frame compares these values with a 0.5 px tolerance.
        e.style.position = Position.Absolute;
        e.style.left = Mathf.Round(r.x);
        e.style.top = Mathf.Round(r.y);
        e.style.width = Mathf.Round(r.width);
        e.style.height = Mathf.Round(r.height);
    }

    private static Label L(VisualElement parent, string text, string cls)
    {
        // Our labels ignore picking unless a caller sets them pickable. The class string is split
        // on spaces, and with a null parent the label stays unattached.
        var l = new Label(text ?? "") { name = "jm-sm-t", pickingMode = PickingMode.Ignore };
        foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) l.AddToClassList(c);
        parent?.Add(l);
        return l;
    }

    private static VisualElement E(VisualElement parent, string cls)
    {
        // Same as L for a plain element; an empty class string adds no class.
        var e = new VisualElement { name = "jm-sm-e", pickingMode = PickingMode.Ignore };
        foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
        parent?.Add(e);
        return e;
    }

    // FM's tab button i, from its TabButtons strip.
    private static SIButton FmTab(int i)
    {
        // The i-th element with class "sibutton" in FM's tab strip, in query order; null when
        // there is no strip or fewer buttons.
        var tabs = Tree.ByName(_block, "TabButtons");
        if (tabs == null) return null;
        var col = tabs.Query(className: "sibutton").Build().ToList();
        if (i >= col.Count) return null;
        return col[i].TryCast<SIButton>();
    }

    /// <summary>
    /// 0 is List, 1 is Cards and 2 is FM's own report view.
    /// </summary>
    private static void Choose(int i)
    {
        // FM's own buttons for its two views, pressed for themselves.
        var list = FmTab(0);
        var cards = FmTab(1);
        // FM's messages table counts as shown when it is more than 40 px tall.
        var fmMessagesShown = _table != null && _table.worldBound.height > 40;

        // "FM" presses FM's second tab and leaves _cardsMode as it was.
        if (i == 2)
        {
            // "FM": FM's own report view, nothing of ours over it.
            if (cards != null)
            {
                cards.SimulateButtonClick(false);
                Plugin.Logger.LogInfo("Scouting mail: FM's own report view.");
            }
        }
        else
        {
            _cardsMode = i == 1;
            // When FM is not showing its messages table, FM's first tab is pressed to bring it
            // back before our list or cards are drawn.
            if (!fmMessagesShown && list != null) list.SimulateButtonClick(false);
            Plugin.Logger.LogInfo($"Scouting mail: {(_cardsMode ? "cards" : "list")}.");
        }
        // All keys are reset, and Draw runs at once so the switch shows without waiting for the
        // next pass.
        _cardsKey = _headKey = _rowsKey = _segKey = "";        // redraw from what FM has now
        if (_tile != null) Draw(_tile);
    }

    // How many players carry each recommendation, below FM's button row.
    private static void Counts(VisualElement tile)
    {
        // Needs Seg to have found FM's button row, because the chips sit below it.
        if (_counts == null || _segRect.width < 20) return;
        _counts.style.display = DisplayStyle.Flex;

        // How many players carry each recommendation tier, A+ down to E −.
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in _list)
            if (row.Grade.Length > 0) counts[row.Grade] = counts.TryGetValue(row.Grade, out var c) ? c + 1 : 1;

        var rb = _segRect;
        // The key joins each grade with its count plus the row position and language, for example
        // "A2,B+5|…".
        var countKey = $"{string.Join(",", counts.Select(kv => kv.Key + kv.Value))}|{(int)rb.x}|{(int)rb.yMax}{Loc.German}";
        if (countKey == _countKey) return;
        _countKey = countKey;
        _counts.Clear();
        _counts.style.left = Mathf.Round(rb.x);
        _counts.style.top = Mathf.Round(rb.yMax + Gap);
        _counts.style.right = StyleKeyword.Auto;
        _counts.style.bottom = StyleKeyword.Auto;
        _counts.style.height = 24f;
        _counts.style.flexDirection = FlexDirection.Row;
        _counts.style.alignItems = Align.Center;
        L(_counts, Loc.T("EMPFEHLUNG", "RECOMMENDATION"), "jm-sm-lbl jm-sm-count__lbl");
        // Best first: A+ before A before A−, then B+ and so on, following GradeRank.
        foreach (var kv in counts.OrderBy(kv => GradeRank(kv.Key)))
        {
            var chip = E(_counts, "");
            chip.tooltip = Loc.T($"{kv.Value} Spieler mit Empfehlung {kv.Key}", $"{kv.Value} players recommended {kv.Key}");
            // The hyphen is shown as a typographic minus.
            L(E(chip, $"jm-sm-count__g jm-sm-g--{GradeTone(kv.Key)}"), kv.Key.Replace('-', '−'), "jm-sm-count__gt");
            L(chip, "× " + kv.Value.ToString(CultureInfo.InvariantCulture), "jm-sm-count__n");
        }

        // One log line per distinct set of counts and position.
        if (Logged.Add("counts" + countKey))
            Plugin.Logger.LogInfo($"Scouting mail: {_list.Count} rows read – grades {string.Join(", ", counts.Select(kv => kv.Key + "×" + kv.Value))}.");
    }

    // FM's table is made transparent while ours is drawn, and shown back when we let go.
    private static void ShowFmTable(bool show)
    {
        if (_table == null) return;
        if (show)
        {
            // FM's table gets its opacity back only if it is still the plain 0 we set, so an
            // opacity FM set afterwards is left alone.
            if (_hiddenTable != null && Math.Abs(_hiddenTable.style.opacity.value) < 0.001f
                && _hiddenTable.style.opacity.keyword == StyleKeyword.Undefined)
                _hiddenTable.style.opacity = StyleKeyword.Null;
            _hiddenTable = null;
        }
        else
        {
            _hiddenTable = _table;
            // Set to 0 only when it is not already an explicit 0, which avoids a style write on
            // each pass.
            if (_table.style.opacity.keyword != StyleKeyword.Undefined || _table.style.opacity.value > 0.001f)
                _table.style.opacity = 0f;
        }
    }

    private static void Header(VisualElement table, List<Row> rows)
    {
        var fmHead = Tree.ByName(table, "column-headers");
        // Without FM's header or any rows, our header is cleared and its key reset so it redraws
        // later.
        if (fmHead == null || rows.Count == 0) { _head.Clear(); _headKey = ""; return; }

        // Column kinds come from the first row's cells; header panes are matched to them by index
        // below.
        var names = rows[0].Cells.Select(c => c.Name).ToList();       // the cells carry their names — never guess by sibling count
        var key = string.Join(",", names);

        // FM's panes in our layer: their place, and the column each one is.
        var panes = new List<(string Name, Rect R)>();
        int i = 0;
        // Only children with class "pane" count, in hierarchy order; panes beyond the first row's
        // cells are named "other".
        for (int k = 0; k < fmHead.hierarchy.childCount; k++)
        {
            var pane = fmHead.hierarchy[k];
            if (!pane.ClassListContains("pane")) continue;
            var r = In(_back, pane);                          // same coordinate space as the rows below
            string name = i < names.Count ? names[i] : "other";
            i++;
            panes.Add((name, r));
            // Each pane's position and width goes into the key, so a column resize redraws the
            // header.
            key += $"|{(int)r.x},{(int)r.y},{(int)r.width}";
        }
        var (lo, hi) = Scale(rows);
        key += $"|{lo}-{hi}{Loc.German}";
        if (key == _headKey) return;
        _headKey = key;
        _head.Clear();
        if (panes.Count == 0) return;
        // Top and height come from the first pane, and every label shares them.
        float top = panes[0].R.y, height = panes[0].R.height;
        var rule = E(_head, "");
        // A 1 px rule along the bottom of the header, from the first pane's left edge to the last
        // pane's right edge.
        Place(rule, new Rect(panes[0].R.x, top + height - 1f,
                             panes[^1].R.xMax - panes[0].R.x, 1f));
        foreach (var p in panes)
        {
            var word = p.Name switch
            {
                "flags"  => Loc.T("Status", "Status"),
                "name"   => Loc.T("Spieler", "Player"),
                "age"    => Loc.T("Alter", "Age"),
                "nation" => Loc.T("Nat.", "Nat."),
                "club"   => Loc.T("Verein", "Club"),
                "pos"    => Loc.T("Position · Rolle", "Position · role"),
                "value"  => Loc.T("Marktwert", "Transfer value"),
                "grade"  => Loc.T("Empf.", "Rec."),
                _        => "",
            };
            // Panes of kind "other" or "check" get no label.
            if (word.Length == 0) continue;
            // Grade and age labels get the centred class. The name label is indented 6 px, the
            // others 4 px, and each is 8 px narrower than its pane.
            Place(L(_head, word.ToUpperInvariant(), "jm-sm-lbl" + (p.Name is "grade" or "age" ? " jm-sm-lbl--c" : "")),
                  new Rect(p.R.x + (p.Name == "name" ? 6 : 4), top, p.R.width - 8, height));
        }
    }

    private static string RowsKey(List<Row> rows)
    {
        // Everything a row of ours is drawn from: FM's row, its texts, its pictures, its face,
        // the widths of its cells, and the value scale.
        var sb = new System.Text.StringBuilder(Loc.German ? "d" : "e");
        foreach (var r in rows)
        {
            sb.Append('|').Append(r.Fm.Pointer.ToInt64()).Append(r.Name).Append(r.Age).Append(r.Club).Append(r.Pos).Append(r.Role).Append(r.Value).Append(r.Grade)
              .Append(string.Join("+", r.Status.Select(s => s.Code)))
              .Append(r.Flag?.SourceOf.ToInt64() ?? 0).Append(r.Crest?.SourceOf.ToInt64() ?? 0)
              .Append(Faces.TryGetValue(r.NameRaw, out var fj) && fj.Tex != null ? "f" : "-");
            foreach (var c in r.Cells)
                sb.Append((int)c.El.layout.width).Append(',');
        }
        // The list's value scale goes into the key as well.
        var (lo, hi) = Scale(rows);
        sb.Append(lo).Append('-').Append(hi);
        return sb.ToString();
    }

    private static void Rows(List<Row> rows)
    {
        var key = RowsKey(rows);
        // On a changed key the rows are rebuilt from scratch and their popup targets withdrawn;
        // Draw registers the new ones.
        if (key != _rowsKey)
        {
            _rowsKey = key;
            _rows.Clear();                                     // ours
            Drawn.Clear();
            foreach (var kv in RowTargets) MailPopups.Targets.Remove(kv);
            RowTargets.Clear();
            var (lo, hi) = Scale(rows);
            foreach (var r in rows)
            {
                var vis = RowVis(r, lo, hi);
                // Rows of FM's not laid out yet get no row of ours; the next pass with a changed
                // key draws them.
                if (vis == null) continue;
                _rows.Add(vis);
                Drawn.Add((r, vis));
            }
            // One log line per row count. Money turns the scale ends into short amounts in the
            // list's currency.
            if (Logged.Add("rows" + rows.Count))
                Plugin.Logger.LogInfo($"Scouting mail: list drawn under FM's table – {rows.Count} rows, columns {(rows.FirstOrDefault() is { } f ? string.Join(" ", f.Cells.Select(c => $"{c.Name}:{(int)c.El.layout.width}")) : "")}, values {Money(lo, rows)}–{Money(hi, rows)}.");
        }
        // Frame runs at the end of each pass as well, so new rows are placed and marked at once.
        Frame();
    }

    // A row of ours, in the coordinates of FM's own row; each of FM's cells gets our piece at its place.
    private static VisualElement RowVis(Row r, float lo, float hi)
    {
        var rb = r.Fm.worldBound;
        // A NaN x means FM has not laid out the row yet.
        if (float.IsNaN(rb.x)) return null;                    // not laid out yet

        // An element's place inside FM's row.
        Rect At(VisualElement e)
        {
            // Converts an element's world bounds into our row's coordinates, so each piece lands
            // over FM's own piece.
            var b = e.worldBound;
            return new Rect(b.x - rb.x, b.y - rb.y, b.width, b.height);
        }

        var row = new VisualElement { name = "jm-sm-row", pickingMode = PickingMode.Ignore };
        row.AddToClassList("jm-sm-row");
        var grade = GradeTone(r.Grade);
        // A 3 px grade-coloured bar at the row's left edge, inset 3 px top and bottom.
        Place(E(row, $"jm-sm-row__bar jm-sm-g--{grade}"), new Rect(0, 3, 3, rb.height - 6));

        foreach (var (name, el) in r.Cells)
        {
            var c = At(el);
            switch (name)
            {
                case "check":
                    // A check cell without an input gets nothing drawn.
                    if (r.CheckEl == null) continue;
                    var cb = E(row, ""); cb.name = "jm-sm-cb";
                    var ca = At(r.CheckEl);
                    // A 16×16 box centred on FM's real checkbox input.
                    Place(cb, new Rect(ca.center.x - 8, ca.center.y - 8, 16, 16));
                    E(cb, "");
                    break;
                case "flags":              // FM's own status cells, in place
                    foreach (var (st, t, sev) in r.Flags)
                    {
                        var s = At(st);
                        var text = Txt(r.Flags.First(f => f.El.Pointer == st.Pointer).Fm);
                        // Each status chip sits at FM's status element's x, at least 30 px wide
                        // and 18 px tall, centred on the cell.
                        Place(L(row, text, $"jm-sm-flag jm-sm-st--{StatusTone(text, sev)}"), new Rect(s.x, c.center.y - 9, Math.Max(s.width, 30), 18));
                    }
                    break;
                case "value":
                    Place(L(row, r.Value.Length > 0 ? r.Value : "–", "jm-sm-val"),
                          new Rect(c.x + 4, 0, c.width - 8, rb.height));
                    break;
                case "grade":              // centered over FM's column
                    // A 28×28 seal centred on FM's grade column and the row.
                    Place(Seal(row, r.Grade, "jm-sm-seal--row"), new Rect(c.center.x - 14, (rb.height - 28) / 2, 28, 28));
                    break;
                case "name":
                    // The face goes to FM's face hotspot when there is one, else 4 px into the
                    // cell.
                    var fx = r.Hot != null ? At(r.Hot).x : c.x + 4;
                    Place(Face(row, r, "jm-sm-face"), new Rect(fx, (rb.height - 28) / 2, 28, 28));
                    // The name starts 34 px after the face's left edge, 28 px of face plus 6 px
                    // gap.
                    var qx = fx + 34;
                    var nameLabel = L(row, r.Name, "jm-sm-name");
                    // Name above, and the first status below it, when FM gave the row any.
                    bool twoLines = r.Status.Count > 0;
                    Place(nameLabel, new Rect(qx, twoLines ? 2 : (rb.height - 18) / 2, c.xMax - qx - 4, 18));
                    // The pick box is narrower than the label. A 10-character name gives 8 + 70 =
                    // 78 px unless the cell is narrower.
                    r.NameAt = new Rect(qx, twoLines ? 2 : (rb.height - 18) / 2, Math.Min(c.xMax - qx - 4, 8 + r.Name.Length * 7f), 18);
                    if (twoLines)
                    {
                        // The second line starts 19 px down, under the 18 px name line that starts
                        // at 2 px.
                        var sub = E(row, ""); Place(sub, new Rect(qx, 19f, c.xMax - qx - 4, 15));
                        var (step, stepTone) = r.Status[0];
                        E(sub, $"jm-sm-dot jm-sm-st--{StatusTone(step, stepTone)}");
                        // The first status in words, with "+N" for the rest; three statuses show
                        // the first and "+2".
                        L(sub, StatusWords(step) + (r.Status.Count > 1 ? $" +{r.Status.Count - 1}" : ""), $"jm-sm-sub__t jm-sm-stt--{StatusTone(step, stepTone)}");
                    }
                    // The target centre height for FM's link is 11 px down on a two-line row,
                    // where the name line centres, else the row's middle.
                    MoveName(r, qx, rb.y + (twoLines ? 11 : rb.height / 2));
                    if (r.NameText != null)
                    {
                        // FM's popup for the player, on our name.
                        var element = new VisualElement { name = "jm-sm-namehit", pickingMode = PickingMode.Ignore };
                        Place(element, new Rect(qx, r.NameAt.y, r.NameAt.width, r.NameAt.height));
                        row.Add(element);
                        RowTargets.Add((element, r.NameText, 0));
                    }
                    break;
                case "nation":             // FM's flag, as-is
                    var flag = new Image { name = "jm-sm-img", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
                    flag.AddToClassList("jm-sm-flagimg");
                    r.Flag?.ShowIn(flag);
                    row.Add(flag);
                    // The flag is at most 24 px wide and at least 6 px narrower than its cell.
                    var fw = Math.Min(24, c.width - 6);
                    Place(flag, new Rect(c.x + 4, (rb.height - 16) / 2, fw, 16));
                    // The nation's name shows only in cells wider than 60 px.
                    if (r.Nation.Length > 0 && c.width > 60)
                        Place(L(row, r.Nation, "jm-sm-small"), new Rect(c.x + fw + 8, 0, c.width - fw - 10, rb.height));
                    break;
                case "club":               // FM's crest, then FM's name for the club
                    var crest = new Image { name = "jm-sm-img", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
                    crest.AddToClassList("jm-sm-crest");
                    r.Crest?.ShowIn(crest);
                    row.Add(crest);
                    // Centred on FM's crest when there is one, else on an 18 px spot at the cell's
                    // left.
                    var cr = r.ClubImg != null ? At(r.ClubImg) : new Rect(c.x + 4, 0, 18, rb.height);
                    Place(crest, new Rect(cr.center.x - 10, (rb.height - 20) / 2, 20, 20));
                    // The club name starts where FM's club text starts, else 6 px after the crest.
                    var tx = r.ClubText != null ? At(r.ClubText).x : cr.xMax + 6;
                    Place(L(row, r.Club, "jm-sm-club"), new Rect(tx, 0, c.xMax - tx - 4, rb.height));
                    break;
                case "pos":                // position over role
                    var posBlock = E(row, "");
                    Place(posBlock, new Rect(c.x + 4, 3, c.width - 8, 16));
                    L(posBlock, r.Pos, "jm-sm-pos");
                    if (r.Role.Length > 0) Place(L(row, r.Role, "jm-sm-role"), new Rect(c.x + 4, 19, c.width - 8, 15));
                    break;
                case "age":
                    Place(L(row, r.Age, "jm-sm-age"), new Rect(c.x, 0, c.width, rb.height));
                    break;
            }
        }
        return row;
    }

    // FM's name link, moved onto our name, so FM's popup opens where our name is.
    private static void MoveName(Row r, float x, float centerY)
    {
        var link = r.NameLink;
        if (link == null) return;

        var rb = r.Fm.worldBound;
        var lb = link.worldBound;
        // With no earlier move, By is the default (0,0).
        Moved.TryGetValue(link.Pointer, out var was);
        // Where FM has the link without our move.
        float ownX = lb.x - was.By.x;
        float ownY = lb.center.y - was.By.y;
        // The shift puts the link's left edge at our name's x and its centre at our centre height.
        // A link whose own x is 40 px into the row, with our name at 70 px, moves 30 px right.
        var by = new Vector2(Mathf.Round(rb.x + x - ownX), Mathf.Round(centerY - ownY));
        // Moves beyond 80 px across or 20 px up or down are not made, and the first such case is
        // logged.
        if (Math.Abs(by.x) > 80f || Math.Abs(by.y) > 20f)
        {
            if (Logged.Add("move-far"))
                Plugin.Logger.LogInfo($"Scouting mail: FM's name link of {r.Name} would move {by.x:0}/{by.y:0} px – left where FM has it.");
            return;
        }
        if (Logged.Add("move"))
            Plugin.Logger.LogInfo($"Scouting mail: FM's name link moved onto our name ({by.x:0}/{by.y:0} px, {Tree.TypeName(link)}).");
        // An unchanged move already recorded is not written again.
        if (Math.Abs(by.x - was.By.x) < 0.5f && Math.Abs(by.y - was.By.y) < 0.5f && Moved.ContainsKey(link.Pointer)) return;

        link.style.translate = new Translate(new Length(by.x, LengthUnit.Pixel), new Length(by.y, LengthUnit.Pixel));
        Moved[link.Pointer] = (link, by);
    }

    // The mouse on our name: FM's link should be what it picks. An element of FM's row lying
    // over the link is taken out of picking; everything else is logged once.
    private static void NameCheck(Row r, Rect rowRect, Vector2 mouse)
    {
        // Our name's box in panel coordinates: the row's world position plus NameAt.
        var ours = new Rect(rowRect.x + r.NameAt.x, rowRect.y + r.NameAt.y, r.NameAt.width, r.NameAt.height);
        // With no FM link or no placed name, the row is logged once per name and nothing more can
        // be checked.
        if (r.NameAt.width < 1f || r.NameLink == null)
        {
            if (Logged.Add("nolink" + r.Name))
                Plugin.Logger.LogInfo($"Scouting mail: mouse on the row of {r.Name} – {(r.NameLink == null ? "no name link of FM's found" : "our name not placed")} (cells {string.Join(",", r.Cells.Select(c => c.Name))}, name text {(r.NameText != null ? "#" + r.NameText.name : "MISSING")}, hotspot {(r.Hot != null ? "found" : "MISSING")}).");
        }
        // The mouse left our name, so a dwell on this row starts over.
        if (r.NameAt.width < 1f || !ours.Contains(mouse) || r.NameLink == null)
        {
            if (_onName == r) _onName = null;
            return;
        }

        var now = Time.unscaledTime;
        // A new name under the mouse starts the dwell clock, and nothing is picked this frame.
        if (_onName != r)
        {
            _onName = r;
            _onNameSince = now;
            return;
        }
        // Picking and diagnosing start only after 0.5 s on the same name.
        if (now - _onNameSince < 0.5f) return;

        var picked = _back.panel?.Pick(mouse);
        bool onLink = false;
        // The mouse is on FM's link when the picked element is the link or lies inside it.
        for (var e = picked; e != null; e = e.hierarchy.parent)
            if (e.Pointer == r.NameLink.Pointer) { onLink = true; break; }

        // After 1.6 s on the link without FM's hover card open, the element chain under the mouse
        // is logged once per name, up to about 220 characters.
        if (onLink && now - _onNameSince > 1.6f && Logged.Add("nopop" + r.Name))
        {
            var cell = r.Cells.FirstOrDefault(c => c.Name == "name").El;
            if (!(cell != null && HoverCard.IsOpen(cell)))
            {
                var under = "";
                for (var e = picked; e != null && under.Length < 220; e = e.hierarchy.parent)
                    under = under + (under.Length > 0 ? " < " : "") + Tree.TypeName(e) + " #" + e.name;
                Faces.TryGetValue(r.NameRaw, out var face);
                Plugin.Logger.LogInfo($"Scouting mail: 1.6 s on the name of {r.Name} – FM's link under the mouse, FM's popup not open (id {face?.Id ?? "?"}, face {(face?.Picture != null ? "FM's template" : face?.Tex != null ? "pack" : "none")}); under the mouse: {under}.");
            }
        }

        // The remaining diagnosis runs once per name.
        if (NameChecked.Contains(r.Name)) return;
        NameChecked.Add(r.Name);
        if (onLink) return;

        // inRow means the picked element lies in FM's row. aboveLink means it is one of the link's
        // ancestors, whose picking must stay because the link is inside it.
        bool inRow = false, aboveLink = false;
        for (var e = picked; e != null; e = e.hierarchy.parent)
            if (e.Pointer == r.Fm.Pointer) { inRow = true; break; }
        if (picked != null)
            for (var e = r.NameLink; e != null; e = e.hierarchy.parent)
                if (e.Pointer == picked.Pointer) { aboveLink = true; break; }

        var lb = r.NameLink.worldBound;
        var path = "";
        for (var e = picked; e != null && path.Length < 220; e = e.hierarchy.parent)
            path = path + (path.Length > 0 ? " < " : "") + Tree.TypeName(e) + " #" + e.name;

        // An FM element inside the row, outside the link's ancestor chain, over the link's bounds
        // is taken out of picking. It is recorded for RemoveAll, and the name is cleared from
        // NameChecked so a further blocker can be found.
        if (inRow && !aboveLink && lb.Contains(mouse))
        {
            Unpicked.Add((picked, picked.pickingMode));
            picked.pickingMode = PickingMode.Ignore;
            NameChecked.Remove(r.Name);
            Plugin.Logger.LogInfo($"Scouting mail: over the name of {r.Name} FM's {path} lay on FM's name link – takes no mouse now.");
            return;
        }
        // Any other case is logged only, with the link's box, the mouse and our name's box.
        Plugin.Logger.LogInfo($"Scouting mail: mouse on the name of {r.Name} – FM's name link not under it (link {lb.x:0},{lb.y:0} {lb.width:0}×{lb.height:0}, mouse {mouse.x:0},{mouse.y:0}, our name {ours.x:0},{ours.y:0}); under the mouse: {path}.");
    }

    // ---------------------------------------------------------------- every frame

    // Our rows follow FM's rows, and show FM's checked and hover states.
    public static void Frame()
    {
        if (_back == null || _back.panel == null) return;

        // The mouse position in the panel's coordinates, when it is over our panel.
        bool inPanel = MouseInput.InPanel(_back, out var mouse);
        var lb = _back.worldBound;
        foreach (var (row, vis) in Drawn)
        {
            if (row.Fm.panel == null) continue;
            var fb = row.Fm.worldBound;
            float x = Mathf.Round(fb.x - lb.x);
            float y = Mathf.Round(fb.y - lb.y);
            // A row is placed again only when it is off FM's row by more than 0.5 px.
            if (Math.Abs(vis.style.left.value.value - x) > 0.5f || Math.Abs(vis.style.top.value.value - y) > 0.5f
                || Math.Abs(vis.style.width.value.value - fb.width) > 0.5f || Math.Abs(vis.style.height.value.value - fb.height) > 0.5f)
                Place(vis, new Rect(x, y, fb.width, fb.height));

            bool sel;
            // A failing value read counts as unchecked.
            try { sel = row.Check != null && row.Check.value; } catch (Exception) { sel = false; }
            if (sel != vis.ClassListContains("jm-sm-row--sel")) vis.EnableInClassList("jm-sm-row--sel", sel);

            bool hov = inPanel && fb.Contains(mouse);
            if (hov != vis.ClassListContains("jm-sm-row--hov")) vis.EnableInClassList("jm-sm-row--hov", hov);
            // Name checks run only for list rows under the mouse.
            if (hov && !_cardsMode) NameCheck(row, fb, mouse);
        }
        // Cards mirror FM's checked state with a class of their own, since Drawn is empty in cards
        // mode.
        if (_cardsMode)
        {
            foreach (var (row, card) in CardVis)
            {
                bool sel;
                try { sel = row.Check != null && row.Check.value; } catch (Exception) { sel = false; }
                if (sel != card.ClassListContains("jm-sm-card--sel")) card.EnableInClassList("jm-sm-card--sel", sel);
            }
        }
        // Finishes a card press once 0.25 s have passed.
        ToggleCheck();
    }

    // ---------------------------------------------------------------- cards

    private static void Cards(List<Row> rows)
    {
        var area = In(_front, _table);
        // A table area not laid out or under 200 px wide draws no cards and leaves the last ones.
        if (float.IsNaN(area.x) || area.width < 200f) return;

        // Four columns from 900 px up, three from 640 px, otherwise two.
        int cols = area.width >= 900f ? 4 : area.width >= 640f ? 3 : 2;
        // A 1000 px area with four columns gives (1000 − 3×12) / 4 = 241 px cards.
        float cw = (area.width - Gap * (cols - 1)) / cols;
        // Rounded-up division: 10 rows in 4 columns need 3 lines.
        int lines = (rows.Count + cols - 1) / cols;
        // 3 lines need 3×156 + 2×12 + 4 = 496 px.
        float need = lines * CardH + Math.Max(0, lines - 1) * Gap + 4f;
        // The min-height is asked for on each pass, even when the cards are not redrawn.
        MinHeight(need);

        // The cards key joins RowsKey with the area and column count.
        var key = RowsKey(rows) + "|" + (int)area.x + "|" + (int)area.y + "|" + (int)area.width + "|" + cols;
        if (key == _cardsKey) return;
        _cardsKey = key;
        _cardsBox.Clear();
        CardVis.Clear();
        Pickables.Clear();
        _cardsBox.style.left = Mathf.Round(area.x);
        _cardsBox.style.top = Mathf.Round(area.y);
        _cardsBox.style.width = Mathf.Round(area.width);
        _cardsBox.style.height = Mathf.Round(need);
        _cardsBox.style.right = StyleKeyword.Auto;
        _cardsBox.style.bottom = StyleKeyword.Auto;
        _cardsBox.pickingMode = PickingMode.Ignore;
        // All popup targets are cleared, and the card names are added back as the cards are built.
        MailPopups.Targets.Clear();

        // One block per line of cards, so clicks between cards do not reach FM's table.
        for (int j = 0; j < lines; j++)
        {
            int n = Math.Min(cols, rows.Count - j * cols);
            var block = new VisualElement { name = "jm-sm-cards-block", pickingMode = PickingMode.Position };
            // Each block spans its line's cards. All lines but the last include the gap below, so
            // clicks between cards and lines are caught too.
            Place(block, new Rect(0, j * (CardH + Gap), n * cw + (n - 1) * Gap, j < lines - 1 ? CardH + Gap : CardH));
            _cardsBox.Add(block);
            Pickables.Add(block);
        }

        var (lo, hi) = Scale(rows);
        for (int m = 0; m < rows.Count; m++)
        {
            var row = rows[m];
            var card = CardOf(row, lo, hi);
            // Cycles the turn class 0, 3, 2, 1 across the cards.
            card.AddToClassList("jm-sm-card--turn" + (m * 7 % 4));
            E(card, "");
            // Left to right, then top to bottom, in row order.
            Place(card, new Rect(m % cols * (cw + Gap), m / cols * (CardH + Gap), cw, CardH));
            _cardsBox.Add(card);
            CardVis.Add((row, card));
        }

        if (Logged.Add("cards" + rows.Count + "/" + cols))
            Plugin.Logger.LogInfo($"Scouting mail: {rows.Count} cards in {cols} columns ({(int)cw}×{(int)CardH}), FM's table area {(int)area.width}×{(int)area.height}, needs {(int)need}.");
    }

    private static VisualElement CardOf(Row r, float lo, float hi)
    {
        var card = new VisualElement { name = "jm-sm-card", pickingMode = PickingMode.Position };
        card.AddToClassList("jm-sm-card");
        NotePaper.Add(card);
        card.tooltip = Loc.T("Klick: auswählen · Name: Spieler öffnen", "Click: select · name: open the player");
        // A click on the card goes to FM's checkbox through Press.
        Hover.OnClick(card, () => Press(r));
        Pickables.Add(card);

        var top = E(card, "");
        Face(top, r, "jm-sm-face jm-sm-face--card");
        var who = E(top, "");
        var name = L(who, r.Name, "jm-sm-name jm-sm-name--card");
        name.pickingMode = PickingMode.Position;
        name.tooltip = Loc.T("Spieler öffnen", "Open the player");
        // A click on the name opens FM's link of the player's name text.
        Hover.OnClick(name, () => FmNav.OpenLink("scouting " + r.Name, r.NameText, null, null, null));
        Pickables.Add(name);
        // FM's player popup also attaches to the card's name.
        if (r.NameText != null) MailPopups.Targets.Add((name, r.NameText, 0));

        var line = E(who, "");
        // An age with a unit suffix, or an empty label when FM gave no age.
        L(line, r.Age.Length > 0 ? r.Age + Loc.T(" J.", " yrs") : "", "jm-sm-small");
        if (r.Flag != null)
        {
            var flag = new Image { name = "jm-sm-img", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
            flag.AddToClassList("jm-sm-flagimg");
            r.Flag.ShowIn(flag);
            line.Add(flag);
        }
        if (r.Nation.Length > 0) L(line, r.Nation, "jm-sm-small");

        var seal = Seal(card, r.Grade, "jm-sm-seal--card");
        if (r.GradeWord.Length > 0) seal.tooltip = r.GradeWord;

        var pos = E(card, "");
        L(pos, r.Pos, "jm-sm-pos");
        if (r.Role.Length > 0) L(pos, r.Role, "jm-sm-role");

        var club = E(card, "");
        if (r.Crest != null)
        {
            var crest = new Image { name = "jm-sm-img", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
            crest.AddToClassList("jm-sm-crest");
            r.Crest.ShowIn(crest);
            club.Add(crest);
        }
        L(club, r.Club, "jm-sm-club");
        L(E(card, ""), r.Value.Length > 0 ? r.Value : "–", "jm-sm-val");

        var foot = E(card, "");
        E(E(foot, ""), "jm-sm-cb__tick");
        if (r.Status.Count > 0)
            foreach (var (code, sev) in r.Status.Take(2))
                L(E(foot, $"jm-sm-stchip jm-sm-st--{StatusTone(code, sev)}"), StatusWords(code), "jm-sm-stchip__t");
        return card;
    }

    // FM's block is given the height the cards need; a negative need gives it back.
    private static void MinHeight(float need)
    {
        // The host is the parent of FM's recommendations block.
        var host = Up(Tree.ByName(_tile, "BindingExpect_PlayerRecommendationsMainBlock"), 1);
        if (need < 0f)
        {
            // Clears only a plain positive min-height on the remembered host, so one FM set with a
            // keyword stays.
            if (_minHost != null && _minHost.style.minHeight.keyword == StyleKeyword.Undefined
                && _minHost.style.minHeight.value.value > 0f)
                _minHost.style.minHeight = StyleKeyword.Null;
            _minHost = null;
            return;
        }
        if (host == null) return;
        _minHost = host;
        // Written when the need changed by more than 1 px or a keyword is set.
        if (Math.Abs(host.style.minHeight.value.value - need) > 1f || host.style.minHeight.keyword != StyleKeyword.Undefined)
            host.style.minHeight = need;
    }

    // A card's click goes to FM's real checkbox, with our pieces out of the way.
    private static void Press(Row r)
    {
        if (r.CheckEl == null || r.CheckEl.panel == null) return;
        bool before;
        // A failing value read cancels the press.
        try { before = r.Check.value; }
        catch (Exception) { return; }

        // Our cards lie over FM's checkbox. With them set to Ignore, the simulated click at its
        // centre lands on FM's element; finally restores them even when the click throws.
        foreach (var e in Pickables) e.pickingMode = PickingMode.Ignore;
        try { FmNav.ClickAt(r.CheckEl, r.CheckEl.worldBound.center); }
        finally
        {
            foreach (var e in Pickables) e.pickingMode = PickingMode.Position;
        }
        // The row, its value before the click and the time, for ToggleCheck.
        _press = (r, before, Time.unscaledTime, 0);
    }

    private static void ToggleCheck()
    {
        // Waits 0.25 s after the press before judging it; a press is handled once.
        if (_press is not { } p || Time.unscaledTime - p.When < 0.25f) return;
        _press = null;

        bool now;
        try { now = p.Row.Check.value; }
        catch (Exception) { return; }
        // A changed value means FM's checkbox took the click.
        if (now != p.Before)
        {
            if (Logged.Add("click-ok"))
                Plugin.Logger.LogInfo("Scouting mail: FM's checkbox took the click from the card.");
            return;
        }

        // Otherwise the value is set directly and read back. A failing read counts as not taken.
        try { p.Row.Check.value = !p.Before; } catch (Exception) { }
        bool after;
        try { after = p.Row.Check.value; } catch (Exception) { after = p.Before; }
        // One log line for each outcome, taken or not.
        if (Logged.Add("click-set" + (after != p.Before)))
            Plugin.Logger.LogInfo($"Scouting mail: FM's checkbox did not take the click – value set directly ({(after != p.Before ? "taken" : "NOT taken")}).");
    }

    // ---------------------------------------------------------------- faces

    private static VisualElement Face(VisualElement parent, Row r, string cls)
    {
        var face = E(parent, cls);
        var img = new Image { name = "jm-sm-img", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleAndCrop };
        img.AddToClassList("jm-sm-face__img");
        // Uses the face Who found for the raw name. Until then the player's initials are shown.
        if (Faces.TryGetValue(r.NameRaw, out var job) && job.Tex != null)
        {
            img.image = job.Tex;
            face.Add(img);
            if (job.Drawn) img.AddToClassList("jm-sm-face__img--drawn");
        }
        else
        {
            // The initials, until there is a face.
            L(face, string.Concat(r.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(s => s.Substring(0, 1))), "jm-sm-face__ini");
        }
        return face;
    }

    // Finds each player's id through a binding of FM's own, then his face: the face pack,
    // the face cache, or FM's own picture template.
    private static void Who(List<Row> rows)
    {
        var now = Time.unscaledTime;
        // Jobs still running; no new job starts while eight or more are running.
        int busy = Faces.Values.Count(f => !f.Done);
        foreach (var r in rows)
        {
            if (r.NameText == null || r.NameRaw.Length == 0 || Faces.ContainsKey(r.NameRaw) || busy >= 8) continue;

            var job = new FaceJob { Since = now };
            // The job is recorded before any step can fail, so each name is tried once until
            // RemoveAll drops it.
            Faces[r.NameRaw] = job;
            // The first non-null value behind FM's name link. Without one the job ends at once.
            var value = MailPopups.LinkValues(r.NameText).FirstOrDefault(x => x != null && !x.IsNull);
            if (value == null) { job.Done = true; continue; }

            var box = Bind.Remap("jmnone", "game", 0u, Array.Empty<(string, string)>());
            box.name = "jm-sm-whobox";
            box.pickingMode = PickingMode.Ignore;
            box.style.width = 64f;
            box.style.height = 64f;
            _whoBox.Add(box);
            Bind.Now(box, 0);
            // FM's link value is bound to the box's "binding". When that fails, the box is removed
            // and the job ends.
            if (!BindList.SetValue(r.NameText, box, "binding", value))
            {
                try { box.RemoveFromHierarchy(); } catch (Exception) { }
                job.Done = true;
                continue;
            }
            job.Box = box;
            // The probe resolves the bound value's UniqueId inside the box.
            job.Probe = Bind.Probe("binding.UniqueId");
            box.Add(job.Probe);
            Bind.Now(job.Probe, 0);
            busy++;
        }

        foreach (var (name, job) in Faces)
        {
            if (job.Done) continue;
            if (job.Id == null)
            {
                // Keeps the digits of the probe's value and accepts 1 to 10 of them as the id.
                var id = new string((Bind.Value(job.Probe) ?? "").Where(char.IsDigit).ToArray());
                if (id.Length > 0 && id.Length < 11) job.Id = id;
            }
            // With an id, the face is looked up in order: the face pack, then the face cache by id
            // and plain name, then FM's picture template.
            if (job.Id != null && job.Tex == null && GraphicsIndex.Ready)
            {
                var tex = GraphicsIndex.Face(job.Id);
                if (tex != null)
                {
                    job.Tex = tex;
                    job.Drawn = GraphicsIndex.IsDrawnFace(job.Id);
                }
                else
                {
                    var cached = FaceCache.Find(job.Id, Bind.Plain(name));
                    if (cached != null)
                    {
                        job.Tex = cached;
                    }
                    else if (job.Picture == null)
                    {
                        // FM's PersonPicture template is instantiated inside a binding element
                        // added to the job's box. A later pass reads what it shows and copies it
                        // at 128.
                        var person = Bind.Remap("person", "binding", 1145176065u, Array.Empty<(string, string)>());
                        var picture = Templates.Instantiate("PersonPicture");
                        if (picture != null)
                        {
                            person.Add(picture);
                            job.Box.Add(person);
                            Bind.Now(person, 0);
                            job.Picture = person;
                        }
                    }
                    else
                    {
                        var shown = Shown.Pic(job.Picture, 0);
                        if (shown?.Texture != null) job.Tex = shown.Copy(128).Texture;
                    }
                }
            }
            // A job ends with a texture or after 6 s. Its binding box is removed, and the list
            // keys are reset so the face shows.
            if (job.Tex != null || now - job.Since > 6f)
            {
                job.Done = true;
                try { job.Box?.RemoveFromHierarchy(); } catch (Exception) { }
                if (_logs++ < 40)
                    Plugin.Logger.LogInfo($"Scouting mail: face for {Bind.Plain(name)} – id {job.Id ?? "?"}, {(job.Tex == null ? "none" : job.Picture != null ? "FM's face" : "face pack")}.");
                _rowsKey = _cardsKey = "";
            }
        }
    }

    /// <summary>
    /// One-time log keys; RemoveAll does not clear them, so each such line appears once per
    /// process.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    // FM's status codes, in our words.
    private static readonly Dictionary<string, (string De, string En)> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Bid"] = ("Gebot liegt vor", "Bid made"),
        ["Wnt"] = ("Andere Vereine dran", "Wanted elsewhere"),
        ["Loa"] = ("Auf der Leihliste", "Loan listed"),
        ["Lst"] = ("Auf der Transferliste", "Transfer listed"),
        ["Inj"] = ("Verletzt", "Injured"),
        ["Unr"] = ("Nicht registriert", "Unregistered"),
    };

    /// <summary>
    /// A code with no entry in Codes is shown as it stands.
    /// </summary>
    private static string StatusWords(string code)
        => Codes.TryGetValue(code, out var c) ? Loc.T(c.De, c.En) : code;

    // The tone of a status: by FM's code first, else by FM's severity class.
    private static string StatusTone(string code, string sev) => code.ToLowerInvariant() switch
    {
        "bid" or "inj" => "red",
        "wnt"          => "amber",
        "loa" or "lst" => "blue",
        _ => sev switch
        {
            "cannot-play-high" or "cannot-play-low" => "red",
            "shouldnt-play" or "shouldnt-play-low" or "advisory-high" => "amber",
            "restricted" => "grey",
            _ => "grey",                                      // advisory
        },
    };

    private static string GradeTone(string g)
    {
        // The typographic minus is turned back into a hyphen so that "B−" and "B-" read alike.
        g = (g ?? "").Trim().Replace('−', '-');
        if (g.Length == 0) return "none";
        char c = char.ToUpperInvariant(g[0]);
        // The second character sets the modifier: "+" gives "p" and "-" gives "m".
        string m = g.Length > 1 ? g[1] == '+' ? "p" : g[1] == '-' ? "m" : "" : "";
        // A and B keep their modifier and C to E drop it: "A+" gives "ap", "B-" gives "bm", "C+"
        // gives "c", and anything else "none".
        return c is 'A' or 'B' ? $"{char.ToLowerInvariant(c)}{m}" : c is 'C' or 'D' or 'E' ? char.ToLowerInvariant(c).ToString() : "none";
    }

    // Best first within a tier: A+ then A then A−, B+ …, E−, ungraded last.
    private static int GradeRank(string g)
    {
        g = (g ?? "").Trim().Replace('−', '-');
        if (g.Length == 0) return 99;
        // Three steps per letter with the plain grade in the middle: "A+" is 0, "A" is 1, "A-" is
        // 2, "B+" is 3, and "E-" is 14. An empty grade ranks 99, last.
        var r = (char.ToUpperInvariant(g[0]) - 'A') * 3 + 1;
        if (g.Length > 1) r += g[1] == '+' ? -1 : g[1] == '-' ? 1 : 0;
        return r;
    }

    // The recommendation mark as a seal, in the size given.
    private static VisualElement Seal(VisualElement parent, string grade, string size)
    {
        var seal = E(parent, $"jm-sm-seal {size} jm-sm-g--{GradeTone(grade)}");
        // The grade's hyphen is shown as a typographic minus, and a null grade gives an empty
        // seal.
        L(seal, (grade ?? "").Replace('-', '−'), "jm-sm-seal__t");
        return seal;
    }

    // The lowest and highest amount in a value text such as "€84K - €150K" or "1,2 Mio."
    private static (float Lo, float Hi) Range(string s)
    {
        // Empty or null text gives (0, 0).
        if (string.IsNullOrEmpty(s)) return (0, 0);
        var vs = new List<float>();
        foreach (Match m in Num.Matches(s))
            if (float.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                var u = m.Groups[2].Value.ToLowerInvariant();
                // K and Tsd mean thousands, M and Mio millions, B, bn and Mrd billions; no unit
                // leaves the number as it is.
                v *= u is "k" or "tsd" ? 1e3f : u is "m" or "mio" ? 1e6f : u is "b" or "bn" or "mrd" ? 1e9f : 1f;
                // Zero amounts are dropped, and a text with nothing parsed gives (0, 0).
                if (v > 0) vs.Add(v);
            }
        return vs.Count == 0 ? (0, 0) : (vs.Min(), vs.Max());
    }

    // The value scale of the list, widened to whole powers of ten.
    private static (float Lo, float Hi) Scale(List<Row> rows)
    {
        float lo = float.MaxValue, hi = 0;
        foreach (var r in rows)
        {
            // Rows without a parsed amount are left out of both ends.
            if (r.Lo > 0) lo = Math.Min(lo, r.Lo);
            if (r.Hi > 0) hi = Math.Max(hi, r.Hi);
        }
        // No amount in any row gives (0, 0).
        if (hi <= 0) return (0, 0);

        // Lo goes down to a power of ten: 84000 gives 10000.
        lo = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(lo)));
        // Hi goes up to the next power of ten. The 1.0001 factor moves an exact power one step up:
        // 150000 gives 10^6, and so does 100000.
        hi = Mathf.Pow(10f, Mathf.Ceil(Mathf.Log10(hi * 1.0001f)));
        return (lo, hi);
    }

    private static string Money(float v, List<Row> rows)
    {
        // The currency is taken from the first row that has a value: its first character when that
        // is not a digit, else its last non-digit character as a suffix.
        var any = rows.FirstOrDefault(r => r.Value.Length > 0)?.Value ?? "";
        var cur = any.Length > 0 && !char.IsDigit(any[0]) ? any[..1] : "";
        var suf = cur.Length == 0 && any.Length > 0 && !char.IsDigit(any[^1]) ? any[^1..] : "";
        // One decimal at most with B, M or K: 1500000 with "€84K - €150K" in the list gives
        // "€1.5M".
        var num = v >= 1e9 ? (v / 1e9f).ToString("0.#", CultureInfo.InvariantCulture) + "B"
                : v >= 1e6 ? (v / 1e6f).ToString("0.#", CultureInfo.InvariantCulture) + "M"
                : v >= 1000 ? (v / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "K"
                : v.ToString("0", CultureInfo.InvariantCulture);
        return cur + num + suf;
    }

    // Position normalised to 0..1 on the logarithmic scale of the shown range.
    private static float Pos01(float v, float lo, float hi)
        => v > 0 && hi > lo ? Mathf.Clamp01((Mathf.Log10(v) - Mathf.Log10(lo)) / (Mathf.Log10(hi) - Mathf.Log10(lo))) : 0;

    // ---------------------------------------------------------------- lifetime

    public static void RemoveAll()
    {
        // Both layers leave FM's block, and removal errors are ignored.
        try { _back?.RemoveFromHierarchy(); } catch (Exception) { }
        try { _front?.RemoveFromHierarchy(); } catch (Exception) { }
        _sheetBox = null;
        _whoBox = null;
        _counts = null;
        _seg = null; _cardsBox = null; _head = null; _rows = null;
        _front = null; _back = null;
        // Picking is restored only on elements that are still Ignore.
        foreach (var (e, pm) in Unpicked) { try { if (e.pickingMode == PickingMode.Ignore) e.pickingMode = pm; } catch (Exception) { } }
        Unpicked.Clear();
        NameChecked.Clear();
        _onName = null;
        // FM's table is restored before _table is cleared, because ShowFmTable needs it.
        ShowFmTable(true);
        ShowFmReport();
        _report = null;
        _rep = null;
        _reportKey = "";
        RepPick.Clear();
        if (_hiddenTabs != null)
        {
            try { if (_hiddenTabs.style.opacity.keyword == StyleKeyword.Undefined && _hiddenTabs.style.opacity.value < 0.001f) _hiddenTabs.style.opacity = StyleKeyword.Null; }
            catch (Exception) { }
            _hiddenTabs = null;
        }
        // MinHeight looks FM's block up through _tile, so it is called only while there is a tile.
        if (_tile != null) try { MinHeight(-1); } catch (Exception) { }
        // A translate is cleared only while it is still the one MoveName set, so a later FM
        // translate stays.
        foreach (var (e, g) in Moved.Values)
        {
            try
            {
                var tr = e.style.translate.value;
                if (e.style.translate.keyword == StyleKeyword.Undefined
                    && Math.Abs(tr.x.value - g.x) < 0.5f && Math.Abs(tr.y.value - g.y) < 0.5f)
                    e.style.translate = StyleKeyword.Null;      // put back only what we moved
            }
            catch (Exception) { }
        }
        Moved.Clear();
        MailPopups.Targets.Clear();
        RowTargets.Clear();
        // Cached row structure is dropped, since a rebuilt view has new row elements.
        Structure.Clear();
        Drawn.Clear();
        CardVis.Clear();
        Pickables.Clear();
        _list.Clear();
        _table = null;
        _block = null;
        _tile = null;
        _countKey = _segKey = _cardsKey = _headKey = _rowsKey = "";
        _press = null;
        // Pending face loads stop; only the ones that already have a texture are kept.
        foreach (var f in Faces.Values) if (!f.Done) f.Done = true;
        // Faces with no texture are removed, so a later Draw starts their lookup again.
        foreach (var k in Faces.Where(kv => kv.Value.Tex == null).Select(kv => kv.Key).ToList())
            Faces.Remove(k);
    }

    // ================================================================ the report (FM's own player report)

    private sealed class Rep
    {
        public VisualElement Root;
        public SIButton Keep, Discard;               // FM's two report buttons
        public SIButton IpTab, OopTab;               // the squad section's In/Out-of-possession tabs
        /// <summary>
        /// Set from whether FM's out-of-possession frame is visible; it picks which squad frame is
        /// read.
        /// </summary>
        public bool Oop;                             // whether the out-of-possession frame is shown
        public VisualElement Actions;                // FM's own actions menu button
        /// <summary>
        /// Index is the report player's place in _list and stays -1 when no row has the same name.
        /// </summary>
        public int Index = -1, Count;
        public SI.Bindable.SIText NameText, ClubText, LeagueText, NationText, ScoutText, MatchClubText;
        public Pic Flag, Crest;                      // FM's own images for our plates
        public string Name = "", NameRaw = "", Sub = "", Club = "", League = "", Nation = "", Caps = "", Pos = "", Role = "";
        public string Value = "", Contract = "", Source = "", Scout = "", ScoutJob = "", Date = "", Knowledge = "", Grade = "", Verdict = "";
        /// <summary>
        /// Stars out of 5 from StarsIn, or -1 when FM shows no star classes.
        /// </summary>
        public float Ca = -1, Pa = -1;
        public string CaText = "", PaText = "";      // the star texts FM wrote
        public string Interest = "", Loan = "";      // free text from FM
        public string TransferValue = "", Wage = "";
        public readonly List<string> Pros = new(), Cons = new();
        public string Quote = "", Match = "";
        public string SquadTitle = "", KeepText = "", DiscardText = "", ActionsText = "";
        /// <summary>
        /// Each squad player with CA and PA stars (-1 when missing). Me marks the row with the
        /// report player's name.
        /// </summary>
        public readonly List<(string Name, float Ca, float Pa, bool Me)> Squad = new(); // the squad section
        public string TacTitle = "";
        /// <summary>
        /// Each tactical row's non-empty cell texts and its effectiveness from 0 to 1, or -1.
        /// </summary>
        public readonly List<(List<string> Step, float Eff)> Tac = new(); // the tactical situations, as FM shows them
    }

    /// <summary>
    /// In a panel and reported visible by Shown.Visible.
    /// </summary>
    private static bool Vis(VisualElement e)
        => e != null && e.panel != null && Shown.Visible(e);

    private static List<SI.Bindable.SIText> VisTexts(VisualElement e)
    {
        if (e == null) return new List<SI.Bindable.SIText>();
        // Keeps texts that have width, are visible and carry plain text.
        return Texts(e).Where(t => t.layout.width > 0f && Vis(t) && Txt(t).Length > 0).ToList();
    }

    private static string TextOf(VisualElement root, string name)
    {
        // The named element itself when it is a text, else its first visible text below it. A
        // hidden or missing element gives "".
        var e = Tree.ByName(root, name);
        if (e == null) return "";
        var t = e.TryCast<SI.Bindable.SIText>();
        if (t != null) return Vis(t) ? Txt(t) : "";
        return VisTexts(e).Select(Txt).FirstOrDefault() ?? "";
    }

    // FM's star rating, read from its classes: whole, half and empty stars.
    private static float StarsIn(VisualElement e)
    {
        if (e == null) return -1f;
        // Each element counts once, by its first star class: full adds 1, half adds 0.5, minimum
        // adds nothing. Three full, one half and one minimum give 3.5.
        var all = e.Query((string)null, (string)null).Build().ToList();
        float stars = 0f;
        bool any = false;
        for (int i = 0; i < all.Count; i++)
        {
            foreach (var c in Tree.Classes(all[i]))
            {
                if (c.StartsWith("ability-max", StringComparison.Ordinal)) { stars++; any = true; break; }
                if (c.StartsWith("ability-half", StringComparison.Ordinal)) { stars += 0.5f; any = true; break; }
                if (c.StartsWith("ability-minimum", StringComparison.Ordinal)) { any = true; break; }
            }
        }
        // Capped at 5; without any star class the result is -1.
        return any ? Math.Min(5f, stars) : -1f;
    }

    private static SIButton ButtonIn(VisualElement e)
    {
        if (e == null) return null;
        // The element itself when it is an SIButton, else the first "sibutton" under it.
        var b = e.TryCast<SIButton>();
        if (b != null) return b;
        var col = e.Query(className: "sibutton").Build().ToList();
        return col.Count > 0 ? col[0].TryCast<SIButton>() : null;
    }

    private static Rep ReadReport(VisualElement block)
    {
        var root = Tree.ByName(block, "HasPlayer");
        // A missing, hidden or shorter than 120 px HasPlayer means no report. Draw then takes the
        // list path.
        if (root == null || !Vis(root) || root.worldBound.height < 120f) return null;

        if (!_reportDumped)
        {
            _reportDumped = true;
            try { TreeDump.WriteSubtree(root, "scouting-report"); }
            catch (Exception ex) { Plugin.Logger.LogInfo("Scouting report: dump failed – " + ex.Message); }
        }

        var rep = new Rep { Root = root };
        // Falls back to the report root when the info sections are missing.
        var info = Tree.ByName(root, "PlayerInfo") ?? root;
        var player = Tree.ByName(info, "player-info") ?? info;
        var frameTexts = VisTexts(Tree.ByName(player, "frame") ?? player);
        // The name is the first frame text with link markup, else the first frame text; the others
        // become Sub, joined by " · ".
        rep.NameText = frameTexts.FirstOrDefault(t => (t.text ?? "").Contains("<link")) ?? frameTexts.FirstOrDefault();
        if (rep.NameText != null)
        {
            rep.NameRaw = rep.NameText.text ?? "";
            rep.Name = Txt(rep.NameText);
            rep.Sub = string.Join(" · ", frameTexts.Where(t => t.Pointer != rep.NameText.Pointer).Select(Txt));
        }

        // FM's flag is the first element whose name starts with "NationFlag".
        var flag = Tree.Find(info, e => (e.name ?? "").StartsWith("NationFlag", StringComparison.Ordinal), 0);
        rep.Flag = flag != null ? Shown.Pic(flag, 0) : null;

        var clubInfo = Tree.ByName(info, "Club-info");
        // The club element is a ComponentElement named "Club", else "ClubSmall", else the
        // Club-info section.
        var club = clubInfo != null
            ? Tree.Find(clubInfo, e => e.name == "Club" && Tree.TypeName(e) == "ComponentElement", 0) ?? Tree.ByName(clubInfo, "ClubSmall") ?? clubInfo
            : null;
        // Texts inside FM's status chips are left out, so a status is not read as the club.
        var clubTexts = VisTexts(club).Where(t => Tree.Find(t, x => x.ClassListContains("player-status"), 0) == null).ToList();
        if (clubTexts.Count > 0)
        {
            // The last text is the club, and when there are two or more the first is the league.
            rep.ClubText = clubTexts[^1];
            rep.Club = Txt(rep.ClubText);
            if (clubTexts.Count > 1)
            {
                rep.LeagueText = clubTexts[0];
                rep.League = Txt(clubTexts[0]);
            }
        }
        var crest = club == null ? null : Tree.ByName(club, "ClubIcon");
        rep.Crest = crest != null ? Shown.Pic(crest, 0) : null;

        var nation = VisTexts(Tree.ByName(info, "Nation"));
        if (nation.Count > 0) { rep.NationText = nation[0]; rep.Nation = Txt(nation[0]); }
        // A second nation text is shown as the caps line.
        if (nation.Count > 1) rep.Caps = Txt(nation[1]);

        var role = VisTexts(Tree.ByName(info, "player-role"));
        if (role.Count > 0) rep.Pos = Txt(role[0]);
        // The first role text is the position and the last the role; with one text, Role stays
        // empty.
        if (role.Count > 1) rep.Role = Txt(role[^1]);

        var contract = VisTexts(Tree.ByName(info, "Contract"));
        if (contract.Count > 0) rep.Value = Txt(contract[0]);
        // The first contract text is the value, the last the contract; Fact later falls back to
        // this value when the transfer value is missing.
        if (contract.Count > 1) rep.Contract = Txt(contract[^1]);

        rep.Source = TextOf(root, "SourceValue");
        var scouted = Tree.ByName(root, "who-scouted");
        if (Vis(scouted))
        {
            rep.Date = TextOf(scouted, "scouted-date");
            var scout = Tree.ByName(scouted, "name-text")?.TryCast<SI.Bindable.SIText>();
            if (scout != null && Vis(scout))
            {
                rep.ScoutText = scout;
                rep.Scout = Txt(scout);
            }
            rep.ScoutJob = TextOf(scouted, "job-title-text");
        }
        var knowledge = VisTexts(Tree.ByName(root, "ScoutKnowledge"));
        // The last visible knowledge text, as FM lists them.
        if (knowledge.Count > 0) rep.Knowledge = Txt(knowledge[^1]);

        // The grade is the first grade text of 3 characters or fewer, such as "A+".
        rep.Grade = VisTexts(Tree.ByName(root, "GradeIcon")).Select(Txt).FirstOrDefault(s => s.Length <= 3) ?? "";
        rep.Verdict = TextOf(root, "RecommendationString");

        var ca = Tree.ByName(root, "CAStarRating");
        var pa = Tree.ByName(root, "PAStarRating");
        rep.Ca = StarsIn(ca);
        rep.Pa = StarsIn(pa);
        // The last star text that is not a bare "-"; AbilityRow shows it when there are no stars.
        rep.CaText = VisTexts(ca).Select(Txt).LastOrDefault(s => s != "-") ?? "";
        rep.PaText = VisTexts(pa).Select(Txt).LastOrDefault(s => s != "-") ?? "";

        var transfer = Tree.ByName(root, "transfer-info");
        // A transfer row's value: its texts after the label.
        string TransferRow(string n)
        {
            var texts = VisTexts(Tree.ByName(transfer, n));
            return texts.Count <= 1 ? "" : string.Join(" ", texts.Skip(1).Select(Txt));
        }
        if (Vis(transfer))
        {
            // FM's rows 1 to 4 are read as interest, loan, transfer value and wage.
            rep.Interest = TransferRow("Row1");
            rep.Loan = TransferRow("Row2");
            rep.TransferValue = TransferRow("Row3");
            rep.Wage = TransferRow("Row4");
        }

        ProsCons(Tree.ByName(root, "pros-list"), rep.Pros);
        // The cons list is looked up as "const-list" first, then "cons-list".
        ProsCons(Tree.ByName(root, "const-list") ?? Tree.ByName(root, "cons-list"), rep.Cons);

        var watched = Tree.ByName(root, "MatchesWatched");
        if (Vis(watched))
        {
            rep.Quote = TextOf(watched, "BodyText");
            var footer = VisTexts(Tree.ByName(watched, "Footer"));
            rep.Match = string.Join("  ", footer.Select(Txt));
            rep.MatchClubText = footer.FirstOrDefault(t => (t.text ?? "").Contains("<link"));
            // Without footer texts, the texts of the "Strings" element stand in as the match line.
            if (rep.Match.Length == 0)
                rep.Match = string.Join(" ", VisTexts(Tree.ByName(watched, "Strings")).Select(Txt));
        }

        var squad = Tree.ByName(root, "SquadComparison");
        if (Vis(squad))
        {
            rep.IpTab = ButtonIn(Tree.ByName(squad, "ip-tab-button"));
            rep.OopTab = ButtonIn(Tree.ByName(squad, "oop-tab-button"));
            var oop = Tree.ByName(squad, "oop-frame");
            rep.Oop = Vis(oop);
            // The squad is read from whichever frame is visible, with that frame's prefix for the
            // dropdown name.
            var frame = rep.Oop ? oop : Tree.ByName(squad, "ip-frame");
            var prefix = rep.Oop ? "oop" : "ip";
            rep.SquadTitle = VisTexts(Tree.ByName(frame, prefix + "-PlayerPositionDropdown")).Select(Txt).FirstOrDefault() ?? "";
            // The first visible of the tables named "FM" and "FMC".
            var table = new[] { "FM", "FMC" }.Select(n => Tree.ByName(frame, n)).FirstOrDefault(Vis);
            foreach (var row in RowsOf(table))
            {
                var texts = VisTexts(row);
                // The player's name is the link text, else the first text with a letter. A row
                // with neither is skipped.
                var name = texts.FirstOrDefault(t => (t.text ?? "").Contains("<link"))
                           ?? texts.FirstOrDefault(t => Txt(t).Any(char.IsLetter));
                if (name == null) continue;
                // Star ratings cell by cell: the first found is CA, the second PA.
                var stars = Cells(row).Select(StarsIn).Where(v => v >= 0f).ToList();
                var who = Txt(name);
                rep.Squad.Add((who, stars.Count > 0 ? stars[0] : -1f, stars.Count > 1 ? stars[1] : -1f, Same(who, rep.Name)));
            }
        }

        // The first visible of the two tactical sections, the second-numbered one first.
        var tactics = new[] { "ScoutedTacticalEffectiveness2", "ScoutedTacticalEffectiveness1" }.Select(n => Tree.ByName(root, n)).FirstOrDefault(Vis);
        if (tactics != null)
        {
            var header = Tree.ByName(tactics, "header");
            // The header's second visible text becomes the section's title.
            rep.TacTitle = VisTexts(header).Select(Txt).Skip(1).FirstOrDefault() ?? "";
            foreach (var row in RowsOf(Tree.Find(tactics, e => Tree.TypeName(e) == "StreamedTable", 0)))
            {
                // Each cell's visible texts joined into one step; empty cells are dropped, and
                // rows with no steps are skipped.
                var steps = Cells(row).Select(c => string.Join(" ", VisTexts(c).Select(Txt))).Where(s => s.Length > 0).ToList();
                if (steps.Count != 0) rep.Tac.Add((steps, Effect(row)));
            }
        }

        var actions = Tree.ByName(root, "ScoutingCentreActionsButtons");
        if (actions != null)
        {
            rep.Discard = ButtonIn(Tree.ByName(actions, "DiscardButton"));
            rep.Keep = ButtonIn(Tree.ByName(actions, "AcknowledgeButton"));
            rep.DiscardText = rep.Discard != null && Vis(rep.Discard) ? string.Join(" ", VisTexts(rep.Discard).Select(Txt)) : "";
            rep.KeepText = rep.Keep != null && Vis(rep.Keep) ? string.Join(" ", VisTexts(rep.Keep).Select(Txt)) : "";
            rep.Actions = Tree.Find(actions, e => Tree.TypeName(e) == "PluginContextMenuBindings", 0);
            // A hidden actions menu button counts as none, so our report draws no actions button.
            if (!Vis(rep.Actions)) rep.Actions = null;
            rep.ActionsText = rep.Actions == null ? "" : VisTexts(rep.Actions).Select(Txt).FirstOrDefault() ?? "";
        }

        // _list is not reread while a report is shown, so Count and Index come from the last list
        // pass.
        rep.Count = _list.Count;
        for (int i = 0; i < _list.Count; i++)
            if (Same(_list[i].Name, rep.Name)) { rep.Index = i; break; }
        return rep;
    }

    private static bool Same(string a, string b)
        => a.Length > 0 && b.Length > 0 && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static void ProsCons(VisualElement list, List<string> into)
    {
        if (!Vis(list)) return;
        // Each pro or con item's text is the DescriptionLabel under the item's parent; duplicates
        // are skipped.
        foreach (var item in All(list, null).Where(e => e.ClassListContains("pro-item") || e.ClassListContains("con-item")).ToList())
        {
            var text = Bind.Plain(Tree.Text(Tree.ByName(item.hierarchy.parent, "DescriptionLabel"))) ?? "";
            if (text.Length > 0 && !into.Contains(text)) into.Add(text);
        }
        // Only when no item gave a text are the list's visible texts longer than 2 characters
        // taken instead.
        if (into.Count > 0) return;
        foreach (var t in VisTexts(list))
        {
            var text = Txt(t);
            if (text.Length > 2 && !into.Contains(text)) into.Add(text);
        }
    }

    private static List<VisualElement> All(VisualElement e, string cls)
    {
        var list = new List<VisualElement>();
        var col = e.Query((string)null, cls).Build().ToList();
        for (int i = 0; i < col.Count; i++) list.Add(col[i]);
        return list;
    }

    // The visible rows of one of FM's tables, top to bottom.
    private static List<VisualElement> RowsOf(VisualElement table)
    {
        var list = new List<VisualElement>();
        if (table == null) return list;
        // Only visible rows, sorted by top edge.
        foreach (var row in table.Query(className: "streamed-table__row").Build().ToList())
            if (Vis(row)) list.Add(row);
        list.Sort((a, b) => a.worldBound.y.CompareTo(b.worldBound.y));
        return list;
    }

    // The visible cells of a row, left to right; the row itself when it has none.
    private static List<VisualElement> Cells(VisualElement row)
    {
        var list = All(row, "streamed-table__cell").Where(x => Vis(x)).ToList();
        list.Sort((a, b) => a.worldBound.x.CompareTo(b.worldBound.x));
        // With no visible cells the row itself is the single cell; Find stops at it.
        return list.Count > 0 ? list : new List<VisualElement> { row };
    }

    // A tactical row's effectiveness, 0..1: from FM's gauge steps, its effectiveness classes,
    // its stars or a percentage; -1 when none of them is there.
    private static float Effect(VisualElement row)
    {
        var all = row.Query((string)null, (string)null).Build().ToList();
        int steps = 0, on = 0;
        foreach (var e in all)
        {
            if (!e.ClassListContains("gauge-step")) continue;
            steps++;
            if (e.ClassListContains("stepper-step--selected") || e.ClassListContains("gauge-step--selected") || e.ClassListContains("gauge-step--projected"))
                on++;
        }
        // First choice: the share of selected or projected gauge steps, 3 of 5 giving 0.6.
        if (steps > 0) return Mathf.Clamp01((float)on / steps);

        int best = -1;
        foreach (var e in all)
            foreach (var c in Tree.Classes(e))
            {
                var m = EffClass.Match(c);
                // Next, the highest effectiveness class number among selected steps or radial
                // classes, divided by 10: 7 gives 0.7.
                if (m.Success && int.TryParse(m.Groups[1].Value, out var n)
                    && (e.ClassListContains("gauge-step--selected") || c.Contains("radial")))
                    best = Math.Max(best, n);
            }
        if (best >= 0) return Mathf.Clamp01(best / 10f);

        var stars = StarsIn(row);
        // Then stars out of 5, then the first percentage in the row's texts: "65 %" gives 0.65.
        if (stars >= 0f) return stars / 5f;

        foreach (var t in VisTexts(row))
        {
            var m = Percent.Match(Txt(t));
            if (m.Success && float.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
                return Mathf.Clamp01(p / 100f);
        }
        return -1f;
    }

    private static string ReportKey(Rep r)
    {
        var sb = new System.Text.StringBuilder();
        // Every text DrawReport shows is in the key, so any change in FM's report redraws ours.
        foreach (var s in new[] { r.Name, r.Sub, r.Club, r.League, r.Nation, r.Caps, r.Pos, r.Role, r.Value, r.Contract, r.Source, r.Scout, r.ScoutJob, r.Date, r.Knowledge, r.Grade, r.Verdict, r.CaText, r.PaText, r.Interest, r.Loan, r.TransferValue, r.Wage, r.Quote, r.Match, r.SquadTitle, r.TacTitle, r.KeepText, r.DiscardText, r.ActionsText })
            sb.Append(s).Append('|');
        // Index and Count are in the key, so "player x of y" changes along with the list.
        sb.Append(r.Ca).Append(r.Pa).Append(r.Oop).Append(r.Index).Append(r.Count);
        foreach (var p in r.Pros) sb.Append('+').Append(p);
        foreach (var c in r.Cons) sb.Append('-').Append(c);
        foreach (var s in r.Squad) sb.Append('#').Append(s.Name).Append(s.Ca).Append(s.Pa);
        foreach (var t in r.Tac) sb.Append('~').Append(string.Join("/", t.Step)).Append(t.Eff);
        return sb.ToString();
    }

    private static void Ungrow()
    {
        var grown = _grown;
        _grown = null;
        if (grown == null) return;
        try
        {
            // The min-height is cleared only while it still holds the value we set, within 0.5 px.
            if (grown.style.minHeight.keyword == StyleKeyword.Undefined
                && Math.Abs(grown.style.minHeight.value.value - _grownTo) < 0.5f)
                grown.style.minHeight = StyleKeyword.Null;
        }
        catch (Exception) { }
    }

    private static void ShowFmReport()
    {
        // The growth is undone first; the opacity comes back only if it is still our plain 0.
        Ungrow();
        if (_hiddenReport == null) return;
        try
        {
            if (_hiddenReport.style.opacity.keyword == StyleKeyword.Undefined && _hiddenReport.style.opacity.value < 0.001f)
                _hiddenReport.style.opacity = StyleKeyword.Null;
        }
        catch (Exception) { }
        _hiddenReport = null;
    }

    private static void HideReport()
    {
        ShowFmReport();
        if (_report != null) _report.style.display = DisplayStyle.None;
        // The key is reset, so the next report is drawn in full.
        _reportKey = "";
        RepPick.Clear();
    }

    // ================================================================ our report

    private static void DrawReport(Rep r, float segRoom)
    {
        _report.Clear();
        RepPick.Clear();
        var root = _report;

        // The top bar: which player of the list, FM's actions, discard and keep.
        var bar = E(root, "");
        // The bar's content starts 14 px past the width of our List/Cards/FM control, which lies
        // over the same row.
        if (segRoom > 0f) bar.style.paddingLeft = Mathf.Round(segRoom + 14f);
        // "Player x of y" shows only when the report player was found in the list.
        if (r.Index >= 0 && r.Count > 0)
            L(bar, Loc.T($"Spieler {r.Index + 1} von {r.Count}", $"Player {r.Index + 1} of {r.Count}"), "jm-sr-count");
        E(bar, "");
        if (r.Actions != null)
        {
            var act = Btn(bar, r.ActionsText.Length > 0 ? r.ActionsText : Loc.T("Aktionen", "Actions"), "jm-sr-btn", "ui-concepts-chevron-down_small");
            act.tooltip = Loc.T("FMs Aktionen für diesen Spieler", "FM's actions for this player");
            // Clicks FM's own actions button below us through Actions.
            Hover.OnClick(act, () => Actions(r));
        }
        if (r.Discard != null && r.DiscardText.Length > 0)
            Hover.OnClick(Btn(bar, r.DiscardText, "jm-sr-btn", null), () =>
            {
                Plugin.Logger.LogInfo("Scouting report: FM's discard button pressed.");
                r.Discard.SimulateButtonClick(false);
                // The next Draw rereads FM's report at once instead of within half a second.
                _reportReadAt = -10f;
            });
        if (r.Keep != null && r.KeepText.Length > 0)
            Hover.OnClick(Btn(bar, r.KeepText, "jm-sr-btn jm-sr-btn--gold", null), () =>
            {
                Plugin.Logger.LogInfo("Scouting report: FM's keep button pressed.");
                r.Keep.SimulateButtonClick(false);
                _reportReadAt = -10f;
            });

        // The player card.
        var card = E(root, "");
        Note(card, "card", 2, 2);
        // A temporary row with the report's name texts lets Face find the face Who found for that
        // raw name.
        Face(card, new Row { NameText = r.NameText, NameRaw = r.NameRaw, Name = r.Name }, "jm-sm-face jm-sr-face");
        var id = E(card, "");
        // The tooltip is set again here, so the name has it even when FM's text is not a link.
        Link(id, r.Name, "jm-sr-name", r.NameText, Loc.T("Spieler öffnen", "Open the player")).tooltip = Loc.T("Spieler öffnen", "Open the player");
        if (r.Pos.Length > 0 || r.Role.Length > 0)
        {
            var line = E(id, "");
            if (r.Pos.Length > 0) L(line, r.Pos, "jm-sm-pos jm-sr-pos jm-sr-pos--first");
            if (r.Role.Length > 0) L(line, r.Role, "jm-sr-role");
        }
        if (r.Club.Length > 0 || r.League.Length > 0)
        {
            var line = E(id, "");
            if (r.Crest != null) Img(line, r.Crest, "jm-sr-crest");
            if (r.Club.Length > 0) Link(line, r.Club, "jm-sr-t jm-sr-t--b", r.ClubText, Loc.T("Verein öffnen", "Open the club"));
            if (r.League.Length > 0)
            {
                if (r.Club.Length > 0) Dot(line);
                Link(line, r.League, "jm-sr-t", r.LeagueText, Loc.T("Wettbewerb öffnen", "Open the competition"));
            }
        }
        if (r.Nation.Length > 0)
        {
            var line = E(id, "");
            if (r.Flag != null) Img(line, r.Flag, "jm-sr-flag");
            Link(line, r.Nation, "jm-sr-t", r.NationText, Loc.T("Nation öffnen", "Open the nation"));
            if (r.Caps.Length > 0)
            {
                Dot(line);
                L(line, r.Caps, "jm-sr-t");
            }
        }
        if (r.Sub.Length > 0) L(id, r.Sub, "jm-sr-t jm-sr-wrap jm-sr-sub");

        var abilities = E(card, "");
        Note(abilities, "yellow", 1, 0);
        AbilityRow(abilities, Loc.T("FÄHIGKEIT", "ABILITY"), r.Ca, r.CaText);
        AbilityRow(abilities, Loc.T("POTENZIAL", "POTENTIAL"), r.Pa, r.PaText);

        var verdict = E(card, "jm-sr-verdict jm-sr-verdict--" + GradeTone(r.Grade));
        Note(verdict, "card", 1, 1);
        // A seal with a dash when FM gave no grade.
        E(Seal(verdict, r.Grade.Length > 0 ? r.Grade : "–", "jm-sr-seal"), "jm-sr-seal__ring");
        var words = E(verdict, "");
        L(words, Loc.T("EMPFEHLUNG DES SCOUTS", "SCOUT'S RECOMMENDATION"), "jm-sm-lbl jm-sr-lbl jm-sr-lbl--red");
        if (r.Verdict.Length > 0) L(words, r.Verdict, "jm-sr-verdict__t");

        // The source line.
        var source = new List<string>();
        if (r.Source.Length > 0) source.Add(r.Source);
        if (r.Date.Length > 0) source.Add(r.Date);
        // The source line shows when any of source, date, scout or knowledge is present.
        if (source.Count > 0 || r.Scout.Length > 0 || r.Knowledge.Length > 0)
        {
            var line = E(root, "");
            L(line, Loc.T("QUELLE", "SOURCE"), "jm-sm-lbl jm-sr-lbl");
            foreach (var s in source)
            {
                L(line, s, "jm-sr-t jm-sr-t--src");
                Dot(line);
            }
            if (r.Scout.Length > 0)
            {
                Link(line, r.Scout, "jm-sr-t jm-sr-t--src jm-sr-t--b", r.ScoutText, Loc.T("Scout öffnen", "Open the scout"));
                if (r.ScoutJob.Length > 0) L(line, "(" + r.ScoutJob + ")", "jm-sr-t jm-sr-t--src jm-sr-t--job");
                if (r.Knowledge.Length > 0) Dot(line);
            }
            if (r.Knowledge.Length > 0) L(line, r.Knowledge, "jm-sr-t jm-sr-t--src");
        }

        // The facts, each on a note of its own.
        var facts = E(root, "");
        // The transfer value falls back to the value from FM's contract section; Fact skips empty
        // values.
        Fact(facts, Loc.T("MARKTWERT", "TRANSFER VALUE"), r.TransferValue.Length > 0 ? r.TransferValue : r.Value);
        if (r.Wage.Length > 0) Fact(facts, Loc.T("GEHALT (GESCHÄTZT)", "WAGE (ESTIMATED)"), r.Wage);
        if (r.Contract.Length > 0) Fact(facts, Loc.T("VERTRAG", "CONTRACT"), r.Contract);
        // Interest and loan words become chips toned by Chip.
        if (r.Interest.Length > 0 || r.Loan.Length > 0)
        {
            var fact = E(facts, "");
            L(fact, Loc.T("WECHSELBEREITSCHAFT", "INTEREST IN A MOVE"), "jm-sm-lbl jm-sr-lbl");
            var chips = E(fact, "");
            chips.AddToClassList("jm-sr-chips--stack");
            if (r.Interest.Length > 0) Chip(chips, Loc.T("Transfer", "Transfer"), r.Interest);
            if (r.Loan.Length > 0) Chip(chips, Loc.T("Leihe", "Loan"), r.Loan);
        }
        if (r.Match.Length > 0)
        {
            var fact = E(facts, "");
            L(fact, Loc.T("GESEHENES SPIEL", "MATCH WATCHED"), "jm-sm-lbl jm-sr-lbl");
            var match = L(fact, r.Match, "jm-sr-fact__v jm-sr-wrap");
            if (r.MatchClubText != null)
            {
                match.AddToClassList("jm-click");
                match.tooltip = Loc.T("Spiel öffnen", "Open the match");
                Hover.OnClick(match, () => FmNav.OpenLink("scouting report match", r.MatchClubText, null, null, null));
                RepPick.Add(match);
            }
        }
        // Facts cycle through five tints, turning 1, 2, 3 and so on, each with one tape.
        var tints = new[] { "yellow", "sage", "blue", "rose", "yellow" };
        for (int i = 0; i < facts.hierarchy.childCount; i++)
            Note(facts.hierarchy[i], tints[i % tints.Length], i + 1, 1);

        var columns = E(root, "");

        // Pros and cons.
        var pc = E(columns, "");
        Note(pc, "lined", 2, 1);
        E(pc, "");
        Head(pc, Loc.T("STÄRKEN", "PROS"), null);
        foreach (var p in r.Pros) Item(pc, "+", p, "jm-sr-m--pro");
        if (r.Pros.Count == 0) L(pc, "–", "jm-sr-t");
        Head(pc, Loc.T("SCHWÄCHEN", "CONS"), null).AddToClassList("jm-sr-h--gap");
        foreach (var c in r.Cons) Item(pc, "−", c, "jm-sr-m--con");
        if (r.Cons.Count == 0) L(pc, "–", "jm-sr-t");

        // The squad comparison.
        var sq = E(columns, "");
        Note(sq, "index", 0, 1);
        // The report player's place in FM's squad list, or -1.
        int me = r.Squad.FindIndex(s => s.Me);
        // The squad title and "rank x of y", joined by " · " when both are present.
        var sub = (r.SquadTitle.Length > 0 ? r.SquadTitle : "")
                  + (me >= 0 ? (r.SquadTitle.Length > 0 ? " · " : "") + Loc.T($"Platz {me + 1} von {r.Squad.Count}", $"rank {me + 1} of {r.Squad.Count}") : "");
        var head = Head(sq, Loc.T("IM KADER", "IN YOUR SQUAD"), sub);
        // The In/Out-of-possession switch shows only when FM has both tab buttons.
        if (r.IpTab != null && r.OopTab != null)
        {
            var seg = E(head, "");
            var ip = L(seg, Loc.T("Mit Ball", "In poss."), "jm-sm-seg__b jm-sr-seg__b" + (!r.Oop ? " jm-sm-seg__b--on" : ""));
            var oop = L(seg, Loc.T("Gegen Ball", "Out of poss."), "jm-sm-seg__b jm-sr-seg__b" + (r.Oop ? " jm-sm-seg__b--on" : ""));
            // Each side clicks FM's own tab and forces a reread, so the squad table and the switch
            // follow FM.
            Hover.OnClick(ip, () => { r.IpTab.SimulateButtonClick(false); _reportReadAt = -10f; });
            Hover.OnClick(oop, () => { r.OopTab.SimulateButtonClick(false); _reportReadAt = -10f; });
            RepPick.Add(ip);
            RepPick.Add(oop);
        }
        if (r.Squad.Count > 0)
        {
            var top = E(sq, "");
            L(top, "", "jm-sr-sq__r");
            L(top, Loc.T("SPIELER", "PLAYER"), "jm-sm-lbl jm-sr-lbl jm-sr-sq__n");
            L(top, Loc.T("FÄHIGKEIT", "ABILITY"), "jm-sm-lbl jm-sr-lbl jm-sr-sq__s");
            L(top, Loc.T("POTENZIAL", "POTENTIAL"), "jm-sm-lbl jm-sr-lbl jm-sr-sq__s");
            for (int i = 0; i < r.Squad.Count; i++)
            {
                var s = r.Squad[i];
                // The report player's row gets its own class; other rows alternate from the second
                // on.
                var line = E(sq, "jm-sr-sq" + (s.Me ? " jm-sr-sq--me" : i % 2 == 1 ? " jm-sr-sq--alt" : ""));
                L(line, (i + 1).ToString(CultureInfo.InvariantCulture), "jm-sr-sq__r");
                L(line, s.Name, "jm-sr-sq__n");
                var caBox = E(line, "");
                if (s.Ca >= 0f) Stars(caBox, s.Ca, "jm-sr-star--s");
                var paBox = E(line, "");
                if (s.Pa >= 0f) Stars(paBox, s.Pa, "jm-sr-star--s");
            }
        }
        else
        {
            L(sq, "–", "jm-sr-t");
        }

        // Tactics, best role and the scout's words.
        var tac = E(columns, "");
        Note(tac, "index", 1, 1);
        Head(tac, Loc.T("TAKTIK", "TACTICS"), r.TacTitle);
        if (r.Tac.Count > 0)
        {
            // Two step columns when any tactical row has two steps, else one position column.
            bool both = r.Tac.Any(t => t.Step.Count >= 2);
            var top = E(tac, "");
            L(top, both ? Loc.T("MIT BALL", "IN POSS.") : Loc.T("POSITION", "POSITION"), "jm-sm-lbl jm-sr-lbl jm-sr-te__c");
            if (both) L(top, Loc.T("GEGEN BALL", "OUT OF POSS."), "jm-sm-lbl jm-sr-lbl jm-sr-te__c");
            L(top, Loc.T("WIRKUNG", "EFFECT"), "jm-sm-lbl jm-sr-lbl jm-sr-te__e");
            int n = 0;
            // At most 8 tactical rows.
            foreach (var (step, eff) in r.Tac.Take(8))
            {
                var line = E(tac, "jm-sr-te" + (n++ % 2 == 1 ? " jm-sr-te--alt" : ""));
                L(line, step[0], "jm-sr-t jm-sr-t--b jm-sr-te__c jm-sr-wrap");
                if (both) L(line, step.Count > 1 ? step[1] : "", "jm-sr-t jm-sr-te__c jm-sr-wrap");
                var bar2 = E(line, "");
                if (eff >= 0f)
                {
                    // A fill as wide as the effectiveness in percent: 0.65 and up is high, 0.4 up
                    // to that is middle, below is low. 0.6 fills 60 % in the middle tone.
                    E(E(bar2, ""), "jm-sr-eff__fill " + (eff >= 0.65f ? "jm-sr-eff--hi" : eff >= 0.4f ? "jm-sr-eff--mid" : "jm-sr-eff--lo")).style.width = Length.Percent(Mathf.Round(eff * 100f));
                    line.tooltip = Loc.T("Wirkung ", "Effectiveness ") + Mathf.Round(eff * 100f) + " %";
                }
                else
                {
                    L(bar2, "–", "jm-sr-t");
                }
            }
        }
        else
        {
            L(tac, Loc.T("FM zeigt hier keine Taktik-Werte.", "FM shows no tactics values here."), "jm-sr-t");
        }
        if (r.Role.Length > 0)
        {
            Head(tac, Loc.T("BESTE ROLLE", "BEST ROLE"), null).AddToClassList("jm-sr-h--gap");
            var line = E(tac, "");
            if (r.Pos.Length > 0) L(line, r.Pos, "jm-sm-pos jm-sr-pos");
            L(line, r.Role, "jm-sr-role");
        }
        if (r.Quote.Length > 0)
        {
            Head(tac, Loc.T("WAS DER SCOUT SAH", "WHAT THE SCOUT SAW"), null).AddToClassList("jm-sr-h--gap");
            L(tac, "“" + r.Quote + "”", "jm-sr-quote");
        }
    }

    // A note: tinted paper, turned a little, with one tape in the middle or two at the corners.
    private static void Note(VisualElement e, string tint, int turn, int tapes)
    {
        // The turn class is taken mod 4, like the cards' turns.
        e.AddToClassList("jm-sr-note");
        e.AddToClassList("jm-sr-note--" + tint);
        e.AddToClassList("jm-sr-turn" + (turn % 4));
        NotePaper.Add(e);
        for (int i = 0; i < tapes; i++)
            E(e, "jm-sr-tape jm-sr-tape--" + (tapes == 1 ? "mid" : i == 0 ? "left" : "right"));
    }

    private static VisualElement Head(VisualElement parent, string text, string sub)
    {
        var head = E(parent, "");
        L(head, text, "jm-sr-h__t");
        E(head, "");
        // The subtitle shows only when it is not empty.
        if (!string.IsNullOrEmpty(sub)) L(head, sub, "jm-sr-h__sub");
        return head;
    }

    private static void Item(VisualElement parent, string mark, string text, string cls)
    {
        var item = E(parent, "");
        L(E(item, "jm-sr-m " + cls), mark, "jm-sr-m__t");
        L(item, text, "jm-sr-item__t");
    }

    private static void Fact(VisualElement parent, string label, string value)
    {
        // An empty value draws no fact.
        if (string.IsNullOrEmpty(value)) return;
        var fact = E(parent, "");
        L(fact, label, "jm-sm-lbl jm-sr-lbl");
        L(fact, value, "jm-sr-fact__v");
    }

    // FM's words on a move, toned cold, warm or hot by what they say.
    private static void Chip(VisualElement parent, string what, string value)
    {
        var v = value.ToLowerInvariant();
        // Refusal words are tested first, so "not interested" is cold though it contains
        // "interested". "very keen" is hot, and anything else warm.
        var tone = Regex.IsMatch(v, @"\b(not|nicht|no|kein|prefers|bleib|stay|unwilling|unlikely)") ? "cold"
                 : Regex.IsMatch(v, "(extrem|very|sehr|interested|interessiert|keen)") ? "hot" : "warm";
        var chip = E(parent, "jm-sr-chip jm-sr-chip--" + tone);
        E(chip, "");
        L(chip, what + ": " + value, "jm-sr-chip__t");
    }

    private static void AbilityRow(VisualElement parent, string label, float stars, string text)
    {
        var row = E(parent, "");
        L(row, label, "jm-sm-lbl jm-sr-lbl jm-sr-abil__l");
        // Stars when FM gave star classes, else FM's own text or a dash.
        if (stars >= 0f) Stars(row, stars, "");
        else L(row, text.Length > 0 ? text : "–", "jm-sr-t jm-sr-t--b");
        // A star text with letters in it becomes the row's tooltip.
        if (stars >= 0f && text.Length > 0 && text.Any(char.IsLetter)) row.tooltip = text;
    }

    // Five stars in FM's own star classes.
    private static void Stars(VisualElement parent, float stars, string cls)
    {
        var box = E(parent, "");
        for (int i = 0; i < 5; i++)
        {
            // Each of the five stars is full, half or empty by what remains: 3.5 gives three full,
            // one half and one empty.
            float left = stars - i;
            E(box, "jm-sr-star " + cls).AddToClassList(left >= 1f ? "ability-max-potential-level-fullfilled-youth-false"
                : left >= 0.5f ? "ability-half-potential-level-none-youth-false" : "ability-minimum-potential-level-none-youth-false");
        }
        box.tooltip = stars.ToString("0.#", CultureInfo.InvariantCulture) + " / 5";
    }

    private static void Dot(VisualElement parent)
    {
        E(parent, "");
    }

    private static void Img(VisualElement parent, Pic p, string cls)
    {
        var img = new Image { name = "jm-sm-img", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
        img.AddToClassList(cls);
        p.ShowIn(img);
        parent.Add(img);
    }

    // A text of ours that opens what FM's text links to, when FM's text is a link.
    private static Label Link(VisualElement parent, string text, string cls, SI.Bindable.SIText fm, string tip)
    {
        var label = L(parent, text, cls);
        // Stays a plain label unless FM's text carries link markup; only then is it clickable and
        // added to RepPick.
        if (fm == null || !(fm.text ?? "").Contains("<link")) return label;
        label.AddToClassList("jm-sr-link");
        label.tooltip = tip;
        Hover.OnClick(label, () => FmNav.OpenLink("scouting report " + text, fm, null, null, null));
        RepPick.Add(label);
        return label;
    }

    private static VisualElement Btn(VisualElement parent, string text, string cls, string icon)
    {
        var btn = E(parent, cls);
        L(btn, text, "jm-sr-btn__t");
        if (icon != null) E(btn, "jm-sr-btn__i " + icon);
        // Every button joins RepPick, so Actions can take it out of picking.
        RepPick.Add(btn);
        return btn;
    }

    // FM's own actions menu, clicked at FM's own button with our pieces out of the way.
    private static void Actions(Rep r)
    {
        if (r.Actions == null || r.Actions.panel == null) return;
        // Our report layer and its pickable pieces are set to Ignore so the simulated click at the
        // centre of FM's button reaches FM. Finally restores the layer's mode and sets the pieces
        // back to Position.
        var mode = _report.pickingMode;
        _report.pickingMode = PickingMode.Ignore;
        foreach (var e in RepPick) e.pickingMode = PickingMode.Ignore;
        try { FmNav.ClickAt(r.Actions, r.Actions.worldBound.center); }
        finally
        {
            _report.pickingMode = mode;
            foreach (var e in RepPick) e.pickingMode = PickingMode.Position;
        }
        if (Logged.Add("rep-actions"))
            Plugin.Logger.LogInfo("Scouting report: FM's actions menu clicked (at FM's own button).");
    }
}
