/*
 * Finds the game's player tooltips on the open panels, reads their bound texts into a Data record
 * and draws a box of its own for each. Frame is the per-frame driver: it runs the kick, preload
 * and hole steps, ticks the list questions, scans every panel root for new tooltip grids every 0.3
 * s and redraws the visible tracked grids every 0.08 s, dropping grids that have left their panel.
 * Read picks facts by the ending of each text's binding path, preferring the header tooltip's
 * texts. Probes attaches a hidden box of bound probes so that extra values arrive, which Cir reads
 * back through _probed. RemoveAll puts back the opacities and display values it changed, removes
 * the added elements by name and clears the shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using static SI.Bindable.Tooltip;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    /// <summary>
    /// The player popup. The game's player tooltips are found on the open panels, read
    /// (name, club, value, contract, morale, attributes, roles) and drawn into a box of
    /// our own; everything done to the game's elements is handed back in RemoveAll.
    /// </summary>
    internal static partial class HoverCard
    {
        /// <summary>
        /// Name of our drawn boxes. InPopup stops at it, so a grid inside our own box is never
        /// taken for a game tooltip, and RemoveAll removes every element carrying it from every
        /// root.
        /// </summary>
        const string BoxName = "jm-hc";
        /// <summary>
        /// Name of the hidden probe box; Probes looks for it under the header name's parent, so
        /// each such parent gets one box that is reused.
        /// </summary>
        const string ProbesName = "jm-hc-probes";

        /// <summary>
        /// Unscaled times before which Frame skips the redraw (every 0.08 s) and the panel scan
        /// (every 0.3 s).
        /// </summary>
        static float _nextDraw;
        static float _nextScan;
        /// <summary>
        /// Remember sets this before writing the subtree, so a failed write is logged and not tried
        /// again.
        /// </summary>
        static bool _dumped;
        static ListJob? _job;   // questions being asked between frames, see TickLists

        static float _nextListTick;
        static int _listCalls;

        static TraitJob? _traits;

        /// <summary>
        /// Type name of the scalable element in a fantasy draft grid; Scan skips such a grid while
        /// its sibling is visible.
        /// </summary>
        const string FantasyGrid = "FantasyDraftScalableBindableGridLayoutElement";

        /// <summary>
        /// Frame nulls this when KickStep throws; RemoveAll resets the host's inline display before
        /// dropping it.
        /// </summary>
        static (VisualElement host, VisualElement card, float t, bool fresh)? _kick;
        static int KickLogged;

        static (VisualElement ui, float after, float until)? _hold;
        static int HoldLogged;

        static Pre? _pre;
        static (TooltipManipulator m, VisualElement tpl, float at, Pre veil)? _reopen;
        static int PreLogged;
        static int _hurryLogs;
        static bool _hurryOff;

        static VisualElement? _veilRoot;
        static StyleFloat _veilFade;
        static StyleEnum<Visibility> _veilVis;
        static StyleScale _veilScale;
        static bool _veiled;
        static bool _veilFlat;
        static (VisualElement root, float at, string who)? _rootCheck;
        static int RootLogged;

        static Settle? _settle;
        static int SettleLogged;
        static (VisualElement body, Translate ours, StyleTranslate old, float at)? _giveBack;
        static int AvoidLogged;
        static int LoadLogged;

        static Popup? _holeIn;
        static Link? _hole;
        static VisualElement? _holeFm;
        static VisualElement? _holeTile;
        static int _holeStep;
        static int _holeTries;
        static float _holeSince;

        // The popup being drawn, its probe values and its facts and sub-line rows (see Draw).
        static Popup _drawing;
        /// <summary>
        /// Binding path to value for the popup being drawn; Cir reads it, and while it is empty
        /// every Cir call returns "".
        /// </summary>
        static Dictionary<string, string> _probed = new Dictionary<string, string>();
        static VisualElement facts;
        static VisualElement sub;

        public static void Frame()
        {
            // Unscaled time, so the scan and draw timers keep running when game time is paused or
            // scaled.
            var now = Time.unscaledTime;
            // Each step has its own catch, so one throwing does not stop the others or the scan
            // and draw. Warnings are logged once per distinct message through Logged.Add, and the
            // failing step's state is ended.
            try { KickStep(); } catch (Exception) { _kick = null; }
            try { PreloadStep(); } catch (Exception e) { if (Logged.Add("pre" + e.Message)) Plugin.Logger.LogWarning("Popup preload: " + e.Message); EndPreload("error"); }
            try { UpdateHole(); } catch (Exception e) { if (Logged.Add("hole" + e.Message)) Plugin.Logger.LogWarning("Popup, FM elements under the mouse: " + e.Message); CloseHole(); }
            TickLists();
            if (now >= _nextScan)
            {
                _nextScan = now + 0.3f;
                // Roots is copied to an array first, so Scan works from a fixed list.
                foreach (var root in Panels.Roots().ToArray()) Scan(root);
            }
            if (now < _nextDraw) return;
            _nextDraw = now + 0.08f;
            // Walks backwards so that RemoveAt does not skip the grid that follows a removed one.
            for (var i = Grids.Count - 1; i >= 0; i--)
            {
                var g = Grids[i];
                // A null grid, or one no longer on a panel, is dropped together with its Popups
                // and LoadingSince entries (under IntPtr.Zero when the grid is null). The fantasy
                // elements are given back, and any parts it faded are unfaded if they are still on
                // a panel; a failure on one part is swallowed so the rest are still restored.
                if (g == null || g.panel == null) { Grids.RemoveAt(i); Popups.Remove(g != null ? g.Pointer : IntPtr.Zero); LoadingSince.Remove(g != null ? g.Pointer : IntPtr.Zero); GiveFantasyBack();
                    if (g != null && FadedParts.TryGetValue(g.Pointer, out var left)) { FadedParts.Remove(g.Pointer); foreach (var e in left) try { if (e.panel != null) Unfade(e); } catch (Exception) { } } continue; }
                // Hidden grids stay tracked but are not redrawn until they show again or leave
                // their panel.
                if (Shown.Visible(g)) Draw(g);
            }
        }

        /// <summary>The boxes of the open popups that are still on a panel.</summary>
        public static IEnumerable<VisualElement> HoverRoots =>
            Popups.Values.Select(p => p.Box).Where(b => b != null && b.panel != null).ToList();

        /// <summary>Whether the point lies on one of our visible boxes.</summary>
        public static bool OnBox(Vector2 m)
        {
            // A box only counts when it is on a panel, visible and larger than 20 px on both
            // sides; a 15 × 300 box never reports a hit.
            foreach (var p in Popups.Values)
            {
                var box = p.Box;
                if (box == null || box.panel == null || !Shown.Visible(box)) continue;
                var r = box.worldBound;
                if (r.width > 20f && r.height > 20f && r.Contains(m)) return true;
            }
            return false;
        }

        /// <summary>Takes every box and probe away and hands the game's elements back.</summary>
        public static void RemoveAll()
        {
            // Hole and list questions are closed first, then the changes to the game's elements
            // are undone, and the bookkeeping collections are cleared last.
            CloseHole();
            EndLists("off", false);
            // Faded pairs each element with its earlier opacity; only elements still on a panel
            // get it back, and one failing does not stop the rest.
            foreach (var (e, o) in Faded)
                try { if (e.panel != null) e.style.opacity = o; } catch (Exception) { }
            Faded.Clear();
            FadedParts.Clear();
            GiveFantasyBack(true);
            LoadingSince.Clear();
            try
            {
                // StyleKeyword.Null clears the inline display value, so the stylesheet decides
                // again whether the host shows.
                if (_kick is { } k && k.host != null && k.host.panel != null) k.host.style.display = StyleKeyword.Null;
            }
            catch (Exception) { }
            EndPreload("off", false);
            EndSettle("off");
            EndTraits();
            _reopen = null;
            Unveil();
            EverShown.Clear();
            _kick = null;
            foreach (var root in Panels.Roots())
            {
                // Boxes and probe boxes are removed from every root by name, including any that
                // Popups no longer tracks.
                foreach (var box in root.Query(BoxName).Build().ToList())
                    try { box.RemoveFromHierarchy(); } catch (Exception) { }
                foreach (var probes in root.Query(ProbesName).Build().ToList())
                    try { probes.RemoveFromHierarchy(); } catch (Exception) { }
            }
            Keys.Clear();
            Grids.Clear();
            Popups.Clear();
        }

        static void Scan(VisualElement root)
        {
            // Each of the four names is tried; several rows in one grid map to the same grid,
            // which the pointer check adds only once.
            foreach (var name in new[] { "non-clickable-attributes_row", "clickable-attributes_row", "attributes_row", "PlayerAttributesBlock" })
                foreach (var e in root.Query(name).Build().ToList())
                {
                    var grid = Grid(e);
                    // A grid is skipped when it has no grid ancestor, is already tracked, is
                    // hidden, or is not inside a tooltip.
                    if (grid == null || Grids.Any(x => x.Pointer == grid.Pointer)) continue;
                    if (!Shown.Visible(grid)) continue;
                    if (!InPopup(grid)) continue;
                    // A fantasy draft grid whose twin is visible is left to the twin.
                    var stats = Scalable(grid);
                    if (stats != null && stats.name == FantasyGrid)
                    {
                        var twin = Sibling(stats); if (twin != null && Shown.Visible(twin)) continue;
                    }
                    Grids.Add(grid);
                    // At most 12 grids are tracked; adding a 13th drops the oldest from Grids, but
                    // not its Popups entry.
                    if (Grids.Count > 12) Grids.RemoveAt(0);
                    Remember(grid);
                    // Drawn at once, without waiting for the next draw tick.
                    Draw(grid);
                }
        }

        static VisualElement Grid(VisualElement block)
        {
            // Starts at the parent, so the block itself is never returned, and walks at most 40
            // ancestors; the first whose type name contains GridLayoutElement wins, otherwise
            // null.
            var up = block.hierarchy.parent; var n = 0;
            while (up != null && n < 40) { if (Tree.TypeName(up).IndexOf("GridLayoutElement", StringComparison.Ordinal) >= 0) return up; up = up.hierarchy.parent; n++; }
            return null;
        }

        static bool InPopup(VisualElement grid)
        {
            // The nearest decisive ancestor settles it: our own box gives false, a tooltip-like
            // type, name or class gives true, and GridSafeArea or content-container gives false
            // because the grid then sits in a page. Reaching the top gives false.
            for (var p = grid.hierarchy.parent; p != null; p = p.hierarchy.parent)
            {
                if (p.name == BoxName) return false;
                var type = Tree.TypeName(p);
                var label = p.name ?? "";
                if (type.IndexOf("Tooltip", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf("tooltip", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf("floating", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf("PreviewTooltip", StringComparison.Ordinal) >= 0 ||
                    p.ClassListContains("sitooltip")) return true;
                if (p.name == "GridSafeArea" || p.name == "content-container") return false;
            }
            return false;
        }

        /// <summary>
        /// Logs the top element a popup was found in (the first few only) and saves the
        /// subtree of the first popup once.
        /// </summary>
        static void Remember(VisualElement grid)
        {
            // Climbs to the ancestor just below the topmost one. Count is checked after Add, so
            // only the first nine hosts are logged; the tenth makes Count 10 and stays silent.
            var host = grid;
            while (host.hierarchy.parent != null && host.hierarchy.parent.hierarchy.parent != null) host = host.hierarchy.parent;
            if (Hosts.Add(host.Pointer) && Hosts.Count < 10) Plugin.Logger.LogInfo("Player popup found in " + Tree.TypeName(host) + " #" + host.name + ".");
            if (!_dumped)
            {
                _dumped = true;
                // The parent is written so the crop also holds the grid's siblings; a failure is
                // logged and does not reach Scan.
                try { TreeDump.WriteSubtree(grid.hierarchy.parent ?? grid, "popup"); }
                catch (Exception e) { Plugin.Logger.LogInfo("Popup crop not saved: " + e.Message); }
            }
        }

        /// <summary>
        /// Collects the visible elements with class sitext, in query order, with plain trimmed
        /// text; empty texts are left out, and a missing path becomes "".
        /// </summary>
        static List<(VisualElement el, string path, string value)> Texts(VisualElement e)
        {
            var list = new List<(VisualElement, string, string)>();
            if (e == null) return list;
            foreach (var t in e.Query(null, "sitext").Build().ToList())
            {
                if (!Shown.Visible(t)) continue;
                var v = (Bind.Plain(Tree.Text(t)) ?? "").Trim();
                if (v.Length == 0) continue;
                list.Add((t, Bind.PathOf(t) ?? "", v));
            }
            return list;
        }

        static string ByPath(List<(VisualElement, string, string)> texts, params string[] ends)
        {
            // Returns "" when none of the endings match.
            return ElByPath(texts, ends).Item2;
        }

        static (VisualElement, string) ElByPath(List<(VisualElement el, string path, string value)> texts, params string[] ends)
        {
            // The endings are the outer loop, so they rank by order: ("CommonName", ".Name")
            // returns a CommonName text even when a text ending in ".Name" comes first in the
            // list. Matching ignores case.
            foreach (var end in ends)
                foreach (var (e, path, value) in texts)
                    if (path.EndsWith(end, StringComparison.OrdinalIgnoreCase))
                        return (e, value);
            return (null, "");
        }

        /// <summary>
        /// A child of the grid by the first of the names that is found.
        /// </summary>
        static VisualElement Part(VisualElement grid, params string[] names)
        {
            // Returns the first name that is found; with nothing found, null.
            foreach (var name in names) { var e = Tree.ByName(grid, name); if (e != null) return e; }
            return null;
        }

        static Data Read(VisualElement grid)
        {
            var d = new Data();
            var block = Part(grid, "PlayerAttributesBlock");
            // Attributes are counted off the attributes block, or off the grid without one;
            // see ProfileLayout.AttributesOf.
            d.Attributes = ProfileLayout.AttributesOf(block ?? grid).Sum(g => g.Item2.Count);

            var texts = Texts(grid);
            // The header tooltip's texts are used when the popup has one; without one
            // the whole grid's.
            var headers = Texts(Part(grid, "PlayerReportHeaderTooltip"));
            // With no header texts, source and texts are the same list, so the name fallback below
            // searches the same texts again.
            var source = headers.Count > 0 ? headers : texts;
            d.Name = ByPath(source,
                "CommonName", "FullName", "person.Name", "player.Name", "Person.Name", "Player.Name", ".Name");
            // The fallback looks through the whole grid, using only the person and player name
            // paths.
            if (d.Name.Length == 0)
                d.Name = ByPath(texts,
                    "person.Name", "player.Name", "Person.Name", "Player.Name");
            d.Club = ByPath(source, "club.Name", "Club.Name", "Team.Name", "ContractedClub.Name");
            d.Nation = ByPath(source, "Nation.ThreeLetterName", "Nation.Name", "Nationality.Name");
            d.Caps = ByPath(source, "InternationalCapsAndGoalsString");
            // Position, morale, happiness counts, ability, potential and foot are always read from
            // the whole grid, never from the header alone.
            d.Position = ByPath(texts, "PositionCombinedString", "BestPositionShortString", "PositionsShortString", "PositionString");
            d.Value = ByPath(source, "TransferValueRangeString", "ValueString", "EstimatedValue", "AskingPrice");
            d.Wage = ByPath(source, "Wage.DisplayValue");
            d.Contract = ByPath(source, "EndDateDescription");
            d.PlayingTime = ByPath(source, "AgreedPlayingTime.DisplayValue");
            // The age is the first text that leads with a number of years.
            d.Age = source
                .Select(t => t.Item3)
                .FirstOrDefault(t => Regex.IsMatch(t, @"^\d{1,2}\s*(y/o|yrs|years|jahre|j\.)",
                    RegexOptions.IgnoreCase)) ?? "";
            d.Morale = ByPath(texts, "MoraleString", "Morale");
            d.Positives = ByPath(texts, "HappinessPositivesCount");
            d.Negatives = ByPath(texts, "HappinessNegativesCount");
            d.MoraleTone = TacticsCards.MoraleTone(d.Morale);
            d.Ability = ByPath(texts, "ScoutedCurrentAbilityInfo.ShortString");
            d.Potential = ByPath(texts, "ScoutedPotentialAbilityInfo.ShortString");
            d.Foot = ByPath(texts, "footednessString");

            // Facts without a binding path: the caption has margin-bottom-4, the value is
            // the SIText right after it.
            foreach (var (el, _, caption) in texts)
            {
                if (!el.ClassListContains("margin-bottom-4") || !el.ClassListContains("global-text-secondary"))
                    continue;
                var parent = el.hierarchy.parent;
                if (parent == null) continue;
                var at = parent.hierarchy.IndexOf(el);
                if (at + 1 >= parent.hierarchy.childCount) continue;
                var sibling = parent.hierarchy[at + 1];
                if (Tree.TypeName(sibling) != "SIText") continue;
                var value = (Bind.Plain(Tree.Text(sibling)) ?? "").Trim();
                if (value.Length == 0) continue;
                if (d.Facts.Any(f => f.Item1 == caption)) continue;
                d.Facts.Add((caption, value));
            }

            var traits = Part(grid, "TraitsVisibleSwitch");
            // The traits value is the first text under the switch, plain and trimmed.
            if (traits != null) d.Traits = (Bind.Plain(Tree.FirstText(traits)) ?? "").Trim();

            var positional = Part(grid, "PlayerPositionalTooltip", "PlayerPositionalAbilityTooltipBlock");
            if (positional != null)
            {
                var pt = Texts(positional);
                // FirstOrDefault on a tuple gives default with a null Item3 when nothing matches,
                // hence the ?? "". PosLong skips texts of six characters or fewer and texts
                // starting with "(".
                d.PosShort = pt.FirstOrDefault(t => t.el.ClassListContains("heading-md")).Item3 ?? "";
                d.PosLong = pt.FirstOrDefault(t => t.el.ClassListContains("body-md")
                    && t.Item3.Length > 6 && !t.Item3.StartsWith("(")).Item3 ?? "";
                // Each role name is added once, with the stars read from the row holding the
                // role's text.
                foreach (var (el, path, value) in pt)
                {
                    if (!path.EndsWith("TacticsRoleName", StringComparison.OrdinalIgnoreCase)) continue;
                    if (d.Roles.Any(r => r.Item1 == value)) continue;
                    d.Roles.Add((value, Stars(el.hierarchy.parent)));
                }
            }
            return d;
        }

        /// <summary>The stars in a role rating, read off the star classes; a half star counts 0.5.</summary>
        static float Stars(VisualElement row)
        {
            // Each star child is judged by its first class starting with "ability-": ability-max
            // adds 1, ability-half adds 0.5, anything else 0. For max, max, half, empty the total
            // is 2.5; no container gives 0.
            var box = row == null ? null : Tree.ByClass(row, "fm-star-rating-container");
            if (box == null) return 0f;
            var total = 0f;
            var seen = new List<string>();
            for (var i = 0; i < box.hierarchy.childCount; i++)
            {
                var klass = Tree.Classes(box.hierarchy[i]).FirstOrDefault(c => c.StartsWith("ability-", StringComparison.Ordinal)) ?? "";
                seen.Add(klass);
                if (klass.StartsWith("ability-max", StringComparison.Ordinal)) total += 1f;
                else if (klass.StartsWith("ability-half", StringComparison.Ordinal)) total += 0.5f;
            }
            var shape = string.Join(",", seen.Distinct());
            // Count is checked before Add, so at most eight distinct star shapes are ever logged.
            if (StarLogged.Count < 8 && StarLogged.Add(shape)) Plugin.Logger.LogInfo("Popup, role stars: " + total + " from " + shape);
            return total;
        }

        /// <summary>
        /// The portrait in the header tooltip. It is stored in the face cache unless the
        /// graphics index already has a face for the player.
        /// </summary>
        static Texture KeepFace(VisualElement grid, string name, string id)
        {
            // Returns null without a live portrait texture. With a non-empty id that the ready
            // graphics index already has a face for, the texture is returned without storing;
            // otherwise it is stored and the cached face is preferred.
            var header = Part(grid, "PlayerReportHeaderTooltip");
            var box = header == null ? null : Part(header, "PersonImage", "person-portrait", "PersonPicture");
            var pic = box == null ? null : Shown.Pic(box);
            if (pic == null || !pic.Alive || pic.Texture == null) return null;
            if (id.Length > 0 && GraphicsIndex.Ready && GraphicsIndex.Face(id) != null) return pic.Texture;
            FaceCache.Store(id, name, pic, "player popup");
            return FaceCache.Find(id, name) ?? pic.Texture;
        }

        /// <summary>
        /// The picture the header shows in place of a portrait: the placed picture when it
        /// is alive, else the first visible background image below the picture holder.
        /// </summary>
        static Pic Placeholder(VisualElement grid)
        {
            var header = Part(grid, "PlayerReportHeaderTooltip");
            // The names are tried in a different order than in KeepFace, with PersonPicture first.
            var box = header == null ? null : Part(header, "PersonPicture", "PersonImage", "person-portrait");
            if (box == null) return null;
            var placed = Shown.Pic(box);
            if (placed != null && placed.Alive) return placed;
            var bg = Tree.Find(box,
                x => Shown.Visible(x) && (x.resolvedStyle.backgroundImage.texture != null
                    || x.resolvedStyle.backgroundImage.sprite != null
                    || x.resolvedStyle.backgroundImage.vectorImage != null), 0);
            if (bg == null) return null;
            var bgi = bg.resolvedStyle.backgroundImage;
            // Only one of texture, sprite or vector image may be set, depending on what the
            // background holds.
            return new Pic { Texture = bgi.texture, Sprite = bgi.sprite, Vector = bgi.vectorImage };
        }

        /// <summary>
        /// A hidden box of bound probes next to the header's name, so that the game
        /// fetches the bindables in ProbePaths for the player. The box is asked again when
        /// it is handed another player.
        /// </summary>
        static VisualElement Probes(VisualElement grid, string who)
        {
            // The host is the parent of the header text bound to person.Name; without that text no
            // probes are made and null is returned.
            var header = Texts(Part(grid, "PlayerReportHeaderTooltip"));
            var at = ElByPath(header, "person.Name");
            var host = at.Item1?.hierarchy.parent;
            if (host == null) return null;
            var box = Tree.ByName(host, ProbesName);
            if (box == null)
            {
                // Absolute, zero-sized, clipped and ignoring the pointer, the box takes no layout
                // space and no clicks.
                box = new VisualElement { name = ProbesName, pickingMode = PickingMode.Ignore };
                box.style.position = Position.Absolute;
                box.style.width = 0; box.style.height = 0;
                box.style.overflow = Overflow.Hidden;
                foreach (var p in ProbePaths) box.Add(Bind.Probe(p));
                host.Add(box);
                // The probes are asked right after joining the tree, and Keys records which player
                // they were asked for.
                Bind.Now(box);
                Keys[box.Pointer] = who;
            }
            else if (!Keys.TryGetValue(box.Pointer, out var known) || known != who)
            {
                // Another player's popup: set the id, ask again, let it draw.
                Keys[box.Pointer] = who;
                // The same box is asked again only when the player has changed, so a redraw for
                // the same player does not re-ask.
                Bind.Now(box);
            }
            // While the save's name is not known, game.GameName gives it.
            if (string.IsNullOrEmpty(Career.SaveName))
            {
                // The path must equal game.GameName exactly; an empty value leaves SaveName unset,
                // and the check runs again on later calls.
                var nm = Tree.Find(box, x => (Bind.PathOf(x) ?? "") == "game.GameName");
                var which = nm == null ? "" : (Bind.Plain(Bind.Value(nm)) ?? "").Trim();
                if (which.Length > 0) { Career.SaveName = which; Plugin.Logger.LogInfo("Player popup: save '" + which + "' read – page memory loading."); }
            }
            return box;
        }

        static Dictionary<string, string> ProbeValues(VisualElement box)
        {
            var result = new Dictionary<string, string>();
            if (box == null) return result;
            for (var i = 0; i < box.hierarchy.childCount; i++)
            {
                var value = Bind.Value(box.hierarchy[i]);
                // Probes with an empty value are left out; when two probes share a path, the later
                // one overwrites the earlier.
                if (value.Length > 0) result[Bind.PathOf(box.hierarchy[i]) ?? ""] = value;
            }
            return result;
        }

        /// <summary>The first of the paths the drawn popup's probes hold a value for, as FM sent it; "" without one.</summary>
        static string Cir(params string[] paths)
        {
            // The paths are tried in the order given; the first one present wins, even if its
            // value was not the most recent.
            foreach (var p in paths) if (_probed.TryGetValue(p, out var v)) return v;
            return "";
        }
    }
}
