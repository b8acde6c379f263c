/*
 * Lays its own club page over the game's club screen and keeps the two in step. Frame runs at most
 * every 0.2 s and finds a visible ClubSite panel. It checks that the panel has its parts and
 * enough room, then hands the frame to Draw. Draw builds a hidden binding host and a scaled canvas
 * layer, reads the club's data, and rebuilds the page only when the data key changes. Once the
 * canvas has content, Draw hides the game's own block and head. RemoveAll undoes all of this,
 * restoring saved opacities and clearing the shared state, and the small helpers read and parse
 * bound values.
 */
using SI.Bindable;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx;
using FM.UI;
using Il2CppInterop.Runtime;
using SI.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace IxveVia
{
    internal static partial class ClubOverview
    {
        public const string LayerName = "jm-co";
        private const string HostName = "jm-co-host";
        /// <summary>
        /// Design size of the canvas; Draw scales it by the smaller ratio, so a 1413×950 frame
        /// gives min(0.75, 1.0) = 0.75.
        /// </summary>
        private const float DW = 1884f, DH = 950f;
        private const int ClubEliteWins = 10;
        private const int ClubStepWins = 5;

        private static VisualElement _layer;
        private static VisualElement _canvas;
        private static VisualElement _host;
        /// <summary>
        /// Unscaled time before which Frame does nothing again.
        /// </summary>
        private static float _next;
        private static VisualElement _head;
        /// <summary>
        /// Unscaled time of the next picture check, 6 s apart.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Caps the "none destroyed" info lines at 3.
        /// </summary>
        private static int _checkLogs;
        /// <summary>
        /// Caps the destroyed-picture warnings at 10.
        /// </summary>
        private static int _deadLogs;
        /// <summary>
        /// The GridSafeArea of the last Draw, where ReadFacilities looks for tiles.
        /// </summary>
        private static VisualElement _safe;
        private static VisualElement _rowCell;
        private static bool _editing;
        private static VisualElement _edWin;
        private static bool _mine;
        private const string PersonCell = "PersonNameCell14px";
        private const bool FmPopupCells = false;
        private const bool PressResultCell = false;
        private static List<(VisualElement, string)> _fmSpots;
        private static float _fmSpotsAt;
        private static Open _open;
        private static int _faceLogs;
        private static int _popLogs;
        private static float _lastOverAt;
        private static float _nextFaceTry;
        private static bool _popupOff;
        private static VisualElement _restCard;
        private static float _restSince;
        private const float GrowTo = 2400f;
        private static int _pinLogs;
        private const float SpotBackAfter = 0.8f;
        private const int MaxJobs = 3;
        private static string _stoneJob;
        private static int _jobTag;
        private static float _archiveAt;
        private static StaffRow _staffOn;
        private static float _staffNextLoad;
        private static VisualElement _staffPop;
        private static VisualElement _staffHead;
        private static BindingRemapperBox _staffBox;
        private static int _staffDiagLogs;
        private const string StaffBlockTpl = "NonPlayerAttributesBlock_Tooltip";
        /// <summary>
        /// Also the least frame width Frame accepts before it draws the page.
        /// </summary>
        private const float StaffBoxW = 900f;
        private static bool? _staffBlockOff;
        private static bool _logHooked;
        private const string StaffTableTpl = "StaffAllMembersTableBlock";
        private static VisualElement _staffTable;
        private static bool? _staffTableOff;

        /// <summary>
        /// Yields the layer only while it is attached to a panel, otherwise an empty sequence.
        /// </summary>
        public static IEnumerable<VisualElement> HoverRoots
        {
            get
            {
                if (_layer == null || _layer.panel == null) return Array.Empty<VisualElement>();
                return new[] { _layer };
            }
        }

        public static void Frame()
        {
            // Unscaled time keeps the 0.2 s throttle running while game time is paused or slowed.
            float now = Time.unscaledTime;
            if (now < _next) return;
            _next = now + 0.2f;

            VisualElement page = null;
            // Takes the first ClubSite element that is a panel and visible; none means our page
            // must go.
            foreach (var p in Panels.FindAll("ClubSite"))
                if (Panels.IsPanel(p) && Shown.Visible(p)) { page = p; break; }

            if (page == null)
            {
                if (_layer != null) RemoveAll();
                return;
            }

            var area = Tree.ByName(page, "GridSafeArea");
            var block = Tree.ByName(page, "ClubSiteBlock");
            // Any missing part, or a safe area with no parent frame, leaves the game's page as it
            // is.
            if (area == null || block == null || area.hierarchy.parent == null)
            {
                Once("noblock", "Club page: FM's parts not found (GridSafeArea " + (area != null) + ", ClubSiteBlock " + (block != null) + ") – FM's page stays.");
                if (_layer != null) RemoveAll();
                return;
            }
            var root = area.hierarchy.parent;
            var c = root.worldBound;
            // The frame must be at least 900 wide (StaffBoxW) and 460 high; the log key carries
            // the width, so each new width is logged once.
            if (c.width < StaffBoxW || c.height < 460f)
            {
                Once("small" + ((int)c.width), "Club page: not enough room (" + (int)c.width + "×" + (int)c.height + ") – FM's page stays.");
                if (_layer != null) RemoveAll();
                return;
            }

            // An exception is logged once per distinct message through the shared Logged set, so a
            // failure that repeats every tick does not flood the log.
            try { Draw(root, area, block); }
            catch (Exception e) { if (Logged.Add("err" + e.Message)) Plugin.Logger.LogWarning("Club page: " + e); }
        }

        private static void Draw(VisualElement root, VisualElement area, VisualElement block)
        {
            // A new frame (or one FM built anew) gets a fresh layer and host; the old ones go first.
            if (_layer == null || _layer.panel == null || !Same(_layer.hierarchy.parent, root))
            {
                RemoveAll();
                // The host holds the probes and the list box inside FM's frame, so they bind to the
                // club FM shows. It maps "club" to "Club", so the lists' and the probes' paths meet.
                _host = Bind.Remap("club", "Club", Bind.Club);
                _host.name = HostName;
                _host.style.position = Position.Absolute;
                _host.style.width = 0f; _host.style.height = 0f;
                // Each path in Single gets a probe, kept in Probes under that path so V can read
                // it later.
                foreach (var p in Single) _host.Add(Probes[p] = Bind.Probe(p));
                _host.Add(BindList.Build(false));
                root.hierarchy.Add(_host);
                Bind.Now(_host);
                // The layer covers the frame; its first child is the canvas, drawn at DW×DH and
                // scaled below.
                _layer = new VisualElement { name = LayerName, pickingMode = PickingMode.Ignore };
                _layer.style.position = Position.Absolute;
                _layer.style.left = 0; _layer.style.top = 0; _layer.style.right = 0; _layer.style.bottom = 0;
                _canvas = El(_layer, 0, 0, DW, DH);
                // A top-left origin makes the scale shrink toward the frame's corner, so the
                // canvas stays aligned with the frame's top-left.
                _canvas.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(new Length(0f), new Length(0f), 0f));
                root.hierarchy.Add(_layer);
                Once("layer", "Club page: own page laid over FM's club screen.");
            }
            // Refreshed each Draw, because the game may rebuild the safe area.
            _safe = area;
            // FM's head: the part of the frame beside the safe area that carries the club's gradient.
            for (int i = 0; _head == null && i < root.hierarchy.childCount; i++)
            {
                var k = root.hierarchy[i];
                if (!Same(k, area) && !Same(k, _layer) && !Same(k, _host) && ClubColours.GradientUnder(k) != null) _head = k;
            }
            var lay = root.layout;
            float s = Math.Min(lay.width / DW, lay.height / DH);
            // The scale is written only when it moves by more than 0.001, so an unchanged frame
            // does not rewrite the style each tick.
            if (s > 0f && Math.Abs(_canvas.style.scale.value.value.x - s) > 0.001f)
                _canvas.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));

            // A new club binds its lists afresh.
            _club = V("Club.UniqueId");
            foreach (var f in Feeds) BindList.Pump(_host, f, _club);
            // While the save's name is not known, game.GameName gives it (the archive keeps by save).
            if (Career.SaveName.Length == 0 && V("game.GameName") is { Length: > 0 } save)
            { Career.SaveName = save; Once("save" + save, "Club page: save '" + save + "' read – page memory loading."); }
            var d = Read();
            // The page's cards are drawn from the card parts, so it waits for them.
            if (d != null && CardParts.Ready)
            {
                var key = d.Key();
                if (key != _key)
                {
                    // The key is taken before building, so a build that throws waits for new data.
                    _key = key;
                    Build(d);
                    ClubRenderCheck.AfterDraw(_layer);
                    Once("drawn" + d.Id, $"Club page {d.Name}: drawn – {d.Squad.Count} players, {d.Staff.Count} staff, {d.Fixtures.Count} fixtures, {d.Table.Count} table rows, {d.Titles.Count} titles.");
                }
                // The archive keeps your own squad only.
                if (_mine) ArchiveSquad(d);
            }
            // FM's page goes only once ours stands.
            if (_canvas.childCount > 0)
            {
                Hide(block);
                if (_head != null && _head.style.visibility.value != Visibility.Hidden) _head.style.visibility = Visibility.Hidden;
            }
            // These ticks run on every Draw, whether or not the page was rebuilt.
            CheckPictures();
            PreviewTick();
            CareerTick();
            PendingBack(false);
            ClubRenderCheck.Tick(_layer);
        }

        /// <summary>
        /// Tears down everything Draw set up; it returns at once when there is no layer, no host
        /// and nothing hidden.
        /// </summary>
        public static void RemoveAll()
        {
            if (_layer == null && _host == null && Hidden.Count == 0) return;
            // Each step sits in its own try, so one failing removal does not stop the rest of the
            // cleanup.
            try { if (_layer != null) _layer.RemoveFromHierarchy(); }
            catch (Exception) { }
            try { if (_host != null) _host.RemoveFromHierarchy(); }
            catch (Exception) { }
            foreach (var f in Hidden.Values)
                try { if (f.Item1.style.opacity.value == 0f) f.Item1.style.opacity = f.Item2; }
                catch (Exception) { }
            Hidden.Clear();
            try
            {
                // Setting the Null keyword hands visibility back to the style sheet, and this
                // happens only if we hid the head.
                if (_head != null && _head.style.visibility.value == Visibility.Hidden)
                    _head.style.visibility = StyleKeyword.Null;
            }
            catch (Exception) { }
            _head = null;
            _editing = false;
            if (_edWin != null) { Hover.Modal.Remove(_edWin); _edWin = null; }
            _host = null; _canvas = null; _layer = null;
            Probes.Clear();
            Previews.Clear();
            try { ClosePopup(); } catch (Exception) { }
            PendingBack(true);
            Elevens.Clear();
            _fmSpots = null;
            GiveBackGrown();
            _restCard = null;
            StaffRemoveAll();
            ElevenSince.Clear();
            _rowCell = null;
            foreach (var job in CareerJobs.Values)
                foreach (var w in job.Ways) DropWay(w);
            CareerJobs.Clear();
            // An empty key makes the next Draw build the page anew.
            _key = "";
            // Every feed is released and loses its host pointer, so the next host binds it afresh.
            foreach (var f in Feeds) { BindList.Release(f); f.Host = IntPtr.Zero; }
        }

        /// <summary>
        /// Hides an element by opacity rather than by removing it, so the game's layout and
        /// bindings stay in place.
        /// </summary>
        private static void Hide(VisualElement e)
        {
            if (e == null) return;
            // The original inline opacity is saved once per native pointer, so hiding the element
            // again does not overwrite the value RemoveAll restores.
            if (!Hidden.ContainsKey(e.Pointer)) Hidden[e.Pointer] = (e, e.style.opacity);
            // An opacity FM sets by its style sheet is not inline, so the resolved one is asked.
            if (e.resolvedStyle.opacity != 0f) e.style.opacity = 0f;
        }

        /// <summary>
        /// Forces the next Draw to rebuild the page even if the data key is unchanged.
        /// </summary>
        public static void Rebuild() => _key = "";

        /// <summary>
        /// Compares by native pointer rather than by wrapper reference; if either side is null, the
        /// answer is false.
        /// </summary>
        private static bool Same(VisualElement a, VisualElement b)
            => a != null && b != null && a.Pointer == b.Pointer;

        /// <summary>
        /// Logs the text only the first time its key is seen; the Logged set is shared with Frame's
        /// error logging.
        /// </summary>
        private static void Once(string key, string text)
        {
            if (Logged.Add(key)) Plugin.Logger.LogInfo(text);
        }

        /// <summary>
        /// Every 6 s, walks the whole layer depth first and clears any inline background whose
        /// texture or render texture has been destroyed.
        /// </summary>
        private static void CheckPictures()
        {
            float now = Time.unscaledTime;
            if (_layer == null || _layer.panel == null || now < _nextCheck) return;
            _nextCheck = now + 6f;
            var sw = Stopwatch.StartNew();
            var found = new List<string>();
            int count = 0;
            var stack = new Stack<VisualElement>();
            stack.Push(_layer);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                count++;
                try
                {
                    var paper = e.style.backgroundImage;
                    // The Undefined keyword means a real inline background value is set, not a
                    // keyword.
                    if (paper.keyword == StyleKeyword.Undefined)
                    {
                        var p = paper.value;
                        var t2 = p.texture;
                        var rt = p.renderTexture;
                        // A reference that is non-null as an object but equals null under Unity's
                        // overloaded == points to a destroyed engine object.
                        bool dead = ((object)t2 != null && t2 == null) || ((object)rt != null && rt == null);
                        if (dead)
                        {
                            var parent = e.hierarchy.parent;
                            found.Add("#" + e.name + " " + e.layout.width.ToString("0") + "x" + e.layout.height.ToString("0")
                                + " at " + e.worldBound.x.ToString("0") + "," + e.worldBound.y.ToString("0")
                                + " in #" + (parent != null ? parent.name : "")
                                + " (" + ((object)rt != null ? "render texture" : "texture") + ")");
                            e.style.backgroundImage = StyleKeyword.Null;
                        }
                    }
                }
                catch (Exception) { }
                for (int i = 0; i < e.hierarchy.childCount; i++) stack.Push(e.hierarchy[i]);
            }
            string paint = "";
            // Reports for the log only whether the frame's own background texture is still alive;
            // it changes nothing.
            try
            {
                var parent = _layer.hierarchy.parent;             // #Card-frame
                StyleBackground pb = parent != null ? parent.style.backgroundImage : null;
                if (parent != null && pb != null && pb.keyword == StyleKeyword.Undefined)
                {
                    var t = pb.value.texture;
                    if ((object)t != null)
                        paint = t == null ? "FM's paper of the skin on #Card-frame destroyed"
                            : "FM's paper '" + t.name + "' " + t.width + "x" + t.height + " alive";
                }
            }
            catch (Exception) { }
            sw.Stop();
            if (found.Count > 0)
            {
                // A destroyed picture means others may follow, so the key is cleared and the next
                // Draw rebuilds the page.
                _key = "";                                        // more may have been destroyed; redraw
                // The warning lists at most the first 8 findings.
                if (_deadLogs++ < 10)
                    Plugin.Logger.LogWarning("Club page: " + found.Count + " picture(s) with a destroyed texture cleared, page drawn again – "
                        + string.Join("; ", found.Take(8)) + (paint.Length > 0 ? " – " + paint : "") + ".");
            }
            else if (_checkLogs++ < 3)
                Plugin.Logger.LogInfo("Club page: pictures checked – " + count + " elements in " + sw.ElapsedMilliseconds + " ms, none destroyed"
                    + (paint.Length > 0 ? "; " + paint : "") + ".");
        }

        /// <summary>
        /// Returns an empty string when no probe exists for the path or the probe is detached from
        /// its panel.
        /// </summary>
        private static string V(string path)
        {
            if (!Probes.TryGetValue(path, out var e) || e.panel == null) return "";
            return Clean(Bind.Value(e));
        }

        private static string Clean(string v)
        {
            // Null becomes empty; values containing a backtick, values starting with SI. or FM.,
            // and the literal text null also become empty.
            v = (v ?? "").Trim();
            if (v.Contains("`") || v.StartsWith("SI.", StringComparison.Ordinal)
                || v.StartsWith("FM.", StringComparison.Ordinal) || v == "null") return "";
            return v;
        }

        private static int Int(string v)
        {
            // Dots, commas, narrow no-break spaces and spaces are stripped before the first
            // integer is taken, so "1.250.000 €" gives 1250000.
            var m = System.Text.RegularExpressions.Regex.Match((v ?? "")
                .Replace(".", "").Replace(",", "").Replace("\u202F", "").Replace(" ", ""), @"-?\d+");
            // If there is no digit, or a run of digits lies beyond the int range, the result is 0.
            return m.Success && int.TryParse(m.Value, out var n) ? n : 0;
        }

        private static double Dbl(string v)
        {
            // A comma is read as a decimal point and the first number is parsed in the invariant
            // culture, so "7,25" gives 7.25; no number gives 0.
            var m = System.Text.RegularExpressions.Regex.Match((v ?? "").Replace(',', '.'), @"-?\d+(\.\d+)?");
            return m.Success && double.TryParse(m.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
        }

        private static string First(Dictionary<string, string> d, params string[] keys)
        {
            // Returns the cleaned value of the first listed key that has non-empty content, or an
            // empty string when none does.
            foreach (var k in keys) if (d.TryGetValue(k, out var v) && Clean(v).Length > 0) return Clean(v);
            return "";
        }

        // the row's own cells, found by their binding rather than by order
        private static VisualElement RowProbe(BindList.Feed f, int i, params string[] props)
        {
            // Looks under the host's jm-lists for the row named by the feed's prefix plus the
            // index; with no host or no row, the result is null.
            var lists = _host != null ? Tree.ByName(_host, "jm-lists") : null;
            var row = lists != null ? Tree.ByName(lists, f.Prefix + i) : null;
            if (row == null) return null;
            // The wanted properties are tried in order, so an earlier property wins over a later
            // one whenever its cell holds a value.
            foreach (var want in props)
                for (int k = 0; k < row.childCount; k++)
                    if ((Bind.PathOf(row[k]) ?? "").EndsWith("." + want, StringComparison.Ordinal)
                        && Clean(Bind.Value(row[k])).Length > 0)
                        return row[k];
            return null;
        }

        /// <summary>
        /// Reads name and description pairs from the game's Facilities tiles; with no tiles, the
        /// result is an empty list.
        /// </summary>
        private static List<(string, string)> ReadFacilities()
        {
            var rows = new List<(string, string)>();
            var tiles = _safe != null ? Tree.ByName(_safe, "Facilities") : null;
            if (tiles == null)
            { Once("nofac", "Club page: FM's tile #Facilities not there (tiles hidden?) – training/youth from the binding."); return rows; }
            // The four tile ids are read in this fixed order, which sets the order of the rows.
            foreach (var id in new[] { "stadium", "training", "youth", "corporate" })
            {
                var card = Tree.ByName(tiles, id);
                var header = card != null ? Tree.ByName(card, "name-container") : null;
                var desc = card != null ? Tree.ByName(card, "description") : null;
                // The name is the text of the first element under name-container whose trimmed
                // text is not blank.
                var name = Bind.Plain(Tree.Text(header != null ? Tree.Find(header, x => (Tree.Text(x) ?? "").Trim().Length > 0, 0) : null) ?? "") ?? "";
                var line = Bind.Plain(Tree.Text(desc) ?? "") ?? "";
                // A tile is kept only when both its name and its description are non-empty.
                if (name.Length > 0 && line.Length > 0) rows.Add((name, line));
            }
            if (rows.Count == 0)
                Once("facempty", "Club page: FM's tile #Facilities found, but no rows read.");
            return rows;
        }
    }
}
