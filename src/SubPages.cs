/*
 * Builds a replacement view for three player profile sub-pages (personal, contract and transfer)
 * on top of the game's UI Toolkit tree. Each frame, Draw names the page from marker elements in
 * the grid and waits until the game's page shows visible content. It re-reads the game's texts
 * into a Data snapshot at most every half second and lays out absolutely positioned tiles in its
 * own layer inside the safe area, then hides the game's grid root. Selected game controls are made
 * visible, unclipped and shifted with translate through Set, which records one undo action per
 * element and property. RemoveAll replays those actions newest first and drops the layer and all
 * cached state; Draw calls it whenever the page or the grid object changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// The sub-pages of a player's profile: personal, contract and transfer. FM gives one long scroll with the values off
/// to the right, so this is a layer of our own with tiles, and the values sit beside their labels. FM's own elements
/// are only made visible, unclipped and moved with translate, and all of that is undone when the page goes.
/// </summary>
internal static class SubPages
{
    /// <summary>Which sub-page is showing: "personal", "contract" or "transfer".</summary>
    private static string _page = "";
    /// <summary>
    /// Fingerprint of the page, the language and the last read values. When a new read gives a
    /// different key, every tile is discarded so that it is rebuilt with the new values.
    /// </summary>
    private static string _key = "";
    /// <summary>
    /// Name and USS class of the overlay layer; Tile also uses it as the name prefix of each tile.
    /// </summary>
    private const string LayerName = "jm-sp";

    /// <summary>
    /// One entry per element and property name, since Set saves only on the first change. RemoveAll
    /// replays the entries newest first, so each element gets back the value it had before this
    /// code first touched it.
    /// </summary>
    private static readonly List<(VisualElement Parent, string What, Action Undo)> Undo = [];
    /// <summary>
    /// Tiles by key, such as "profile" or "wage". Drawn is true while any exists, and clearing this
    /// map is how a full rebuild is forced.
    /// </summary>
    private static readonly Dictionary<string, VisualElement> Tiles = [];
    /// <summary>
    /// Matches a whole percentage text such as "12%", "3,5 %" or "40.25%": digits, an optional dot
    /// or comma decimal part, at most one whitespace character, then the percent sign.
    /// </summary>
    private static readonly Regex Percent = new(@"^\d+([.,]\d+)?\s?%$");
    /// <summary>
    /// Last logged texts, compared so that a log line is written only when its text changes, not
    /// every frame.
    /// </summary>
    private static string _topLog = "", _orderLog = "", _shownBy = "";
    /// <summary>
    /// Unscaled time when the game's content was first seen for this page; -9 while it has not been
    /// seen.
    /// </summary>
    private static float _shownAt = -9f;
    /// <summary>
    /// Last log text per placed element, keyed by the label passed to Place ("Formular", "Reiter").
    /// </summary>
    private static readonly Dictionary<string, string> PlaceLog = [];
    private static string _btnLog = "";
    /// <summary>
    /// Set by Buttons from the measured union of the visible buttons and read by DrawContract on a
    /// later frame to size the wage column. RemoveAll does not reset it, so it carries over from
    /// one contract page to the next.
    /// </summary>
    private static float _btnWidth = 433f; // used until the block is on screen and measurable
    /// <summary>
    /// Snapshot of one read of a page: single values, text lists and table rows, each under a key
    /// chosen by the reader and used by the matching draw method.
    /// </summary>
    private sealed class Data
    {
        public readonly Dictionary<string, string> V = [];
        public readonly Dictionary<string, List<string>> L = [];
        public readonly Dictionary<string, List<string[]>> Rows = [];

        /// <summary>
        /// A missing key reads as "", so the draw code can test Length or leave Kv to skip the row.
        /// </summary>
        public string Get(string k) => V.TryGetValue(k, out var v) ? v : "";
        /// <summary>
        /// A missing key returns a new empty list that is not stored, so callers can enumerate
        /// without a null check.
        /// </summary>
        public List<string> List(string k) => L.TryGetValue(k, out var v) ? v : [];
        public List<string[]> Table(string k) => Rows.TryGetValue(k, out var v) ? v : [];

        /// <summary>
        /// Flattens the snapshot into one string for change detection. Single values are sorted by
        /// key, so {name=A, age=23} always gives "age=23|name=A". Lists and tables are joined in
        /// dictionary order, and the three parts are concatenated with no separator between them.
        /// </summary>
        public string Key() =>
            string.Join("|", V.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value)) +
            string.Join("|", L.Select(k => k.Key + "=" + string.Join("/", k.Value))) +
            string.Join("|", Rows.Select(k => k.Key + "=" + string.Join("/", k.Value.Select(r => string.Join(",", r)))));
    }

    /// <summary>
    /// The overlay element, kept as a direct child of the safe area by Layer.
    /// </summary>
    private static VisualElement _layer;
    /// <summary>
    /// Outermost GridLayout or MultiGridLayout above the grid, or the grid itself. It supplies the
    /// tile bounds, is the element hidden while tiles show, and limits how far Place unclips
    /// parents.
    /// </summary>
    private static VisualElement _gridRoot;
    /// <summary>
    /// Native pointer of the grid last drawn, so a new grid object for the same page also triggers
    /// RemoveAll.
    /// </summary>
    private static IntPtr _grid;
    private static float _readAt;
    private static Data _data;
    /// <summary>
    /// Lowest y of the game's own content once it has been seen. Zero means not yet seen, and Draw
    /// stops early while it stays zero.
    /// </summary>
    private static float _shown;
    /// <summary>
    /// True while a page is set; RemoveAll clears it.
    /// </summary>
    public static bool Active => _page.Length > 0;
    public static string Page => _page;
    public static bool Drawn => Tiles.Count > 0;

    /// <summary>
    /// Restores every style change made to the game's elements, removes the layer and resets all
    /// per-page state, so the next Draw starts from the game's own page.
    /// </summary>
    public static void RemoveAll()
    {
        // Newest first, the reverse of the order in which the changes were made.
        for (var i = Undo.Count - 1; i >= 0; i--)
        {
            try
            {
                // Entries whose element has left its panel are skipped and dropped with the list.
                // An exception in one restore is swallowed, so it cannot stop the others.
                if (Undo[i].Parent.panel != null)
                    Undo[i].Undo();
            }
            catch (Exception)
            {
            }
        }

        Undo.Clear();
        // The layer is detached even if the tree has already changed under it; a failure here is
        // ignored, and the reference is dropped in any case.
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        _layer = null;
        _gridRoot = null;
        _grid = IntPtr.Zero;
        _shownBy = _orderLog = _topLog = _key = _page = "";
        _shown = 0f;
        _shownAt = -9f;
        _data = null;
        Tiles.Clear();
        PlaceLog.Clear();
    }

    /// <summary>The drawing entry, every frame while a player's sub-page is shown: which page it is, FM's values read at
    /// most twice a second, our tiles over FM's page (right of the card when it is there, with the column under the card
    /// as a tile of its own) and FM's own controls moved onto them. FM's page stays laid out but unseen.</summary>
    public static void Draw(VisualElement safeArea, VisualElement grid, VisualElement header, VisualElement card)
    {
        // "" when the grid holds none of the three pages.
        var page = PageOf(grid);
        // Another page, or another grid, starts from FM's own state again.
        if (_page.Length > 0 && (page != _page || grid.Pointer != _grid)) RemoveAll();
        // With no page the method stops here. Any earlier page was already removed just above,
        // because its name differs from "".
        if (page.Length == 0) return;
        _page = page;
        _grid = grid.Pointer;
        // Falls back to the grid itself when no GridLayout ancestor exists below GridSafeArea.
        _gridRoot = GridRoot(grid) ?? grid;
        // Called every frame, so the layer is re-inserted if the game has reordered or replaced
        // the safe area's children.
        var layer = Layer(safeArea, header);
        // Unscaled time, so timing is not affected by the game's time scale.
        var now = Time.unscaledTime;
        // Nothing is drawn before FM's page shows content of its own.
        if (_shown <= 0f)
        {
            var by = "";
            // Our layer is passed as the element to skip, so our own tiles never count as the
            // game's content.
            _shown = ContentBottom(_gridRoot, layer, ref by, 0);
            // Retried on each later frame until the game lays out something visible. Until then
            // nothing is hidden and no tile is drawn.
            if (_shown <= 0f) return;
            _shownBy = by;
            _shownAt = now;
            Plugin.Logger.LogInfo($"Sub-page {_page}: FM's content reaches down to {Math.Round(_shown)} ({_shownBy}).");
        }
        // The first read happens at once. After that it happens only once more than half a second
        // has passed: a read at 10.0 is followed by the next one after 10.5.
        if (_data == null || now - _readAt > 0.5f)
        {
            _readAt = now;
            // PageOf returns only three names, so any page other than personal and contract is
            // transfer.
            _data = _page == "personal" ? ReadPersonal(grid) : _page == "contract" ? ReadContract(grid) : ReadTransfer(grid);
            // Changed values build every tile anew.
            var key = _page + "|" + Loc.German + "|" + _data.Key();
            // The key includes the language flag, so a language switch rebuilds the tiles too. The
            // removed tiles come back empty from Tile, and their Fresh checks fill them again.
            if (key != _key)
            {
                _key = key;
                foreach (var t in Tiles.Values) t.RemoveFromHierarchy();
                Tiles.Clear();
            }
        }
        // All placement is computed in world coordinates; Tile converts to the layer's local
        // space.
        var area = _gridRoot.worldBound;
        var safe = safeArea.worldBound;
        // The card counts only while it is attached to a panel. Otherwise its rect is zero, and
        // both checks on its width treat it as absent.
        var cb = card != null && card.panel != null ? card.worldBound : Rect.zero;
        // Tiles start 10 right of the card, but never left of the grid area. With area.x 100 and
        // the card's xMax 400, x0 is 410.
        var x0 = cb.width > 0 ? Math.Max(area.x, cb.xMax + 10f) : area.x;
        var W = area.xMax - x0;
        // From the grid's top down to 10 above the safe area's bottom.
        var H = safe.yMax - 10f - area.y;
        // The column under the card keeps 10 of space above and below. With the card's yMax at 500
        // and the safe area's at 1000, it starts at 510 and is 480 high, so it ends at 990, level
        // with the tiles on the right.
        var left = cb.width > 0 ? new Rect(cb.x, cb.yMax + 10f, cb.width, safe.yMax - cb.yMax - 20f) : Rect.zero;
        // This runs before the grid root is hidden, so when the area is unmeasured or too small
        // the game's own page stays visible.
        if (float.IsNaN(area.x) || W < 200f || H < 200f) return;
        var top = $"tiles at {Math.Round(x0)},{Math.Round(area.y)} {Math.Round(W)}×{Math.Round(H)}, column under the card {Math.Round(left.height)} high";
        if (top != _topLog) { _topLog = top; Plugin.Logger.LogInfo($"Sub-page {_page}: {top}."); }
        // The draw methods run every frame. Each tile's content is built only while it is Fresh,
        // but positions and moved game controls are updated on every pass.
        if (_page == "personal") DrawPersonal(layer, _data, x0, area.y, W, H, left);
        else if (_page == "contract") DrawContract(layer, _data, grid, x0, area.y, W, H, left);
        else DrawTransfer(layer, _data, grid, x0, area.y, W, H, left);
        // Visibility Hidden keeps the game's page laid out, so its controls can still be measured
        // and moved. Visibility is inherited, so the elements that Place and Buttons set to
        // Visible still show. The saved value is the inline style from before the first hide.
        Set(_gridRoot, "visibility", e => e.style.visibility = Visibility.Hidden, e =>
        {
            var prev = e.style.visibility;
            return () => e.style.visibility = prev;
        });
    }

    /// <summary>
    /// Checked in order: the personal page wins if its marker is present. The transfer page needs
    /// both of its markers.
    /// </summary>
    internal static string PageOf(VisualElement grid)
    {
        if (Tree.ByName(grid, "PersonPersonal") != null) return "personal";
        if (Tree.ByName(grid, "PlayerContractBlockNew") != null) return "contract";
        if (Tree.ByName(grid, "set-transfer-status") != null && Tree.ByName(grid, "InterestedClubs") != null) return "transfer";
        return "";
    }

    /// <summary>
    /// Walks up from the grid itself and keeps the last match, so the outermost GridLayout or
    /// MultiGridLayout below GridSafeArea is returned. Returns null when none is found.
    /// </summary>
    private static VisualElement GridRoot(VisualElement grid)
    {
        VisualElement best = null;
        for (var e = grid; e != null; e = e.hierarchy.parent)
        {
            if (e.name is "GridLayout" or "MultiGridLayout") best = e;
            if (e.name == "GridSafeArea") break;
        }
        return best;
    }
    /// <summary>
    /// The setter runs on every call, but the undo action is created only the first time for this
    /// element and property name. Place can therefore rewrite translate each frame while RemoveAll
    /// still restores the value from before the first change.
    /// </summary>
    private static void Set(VisualElement e, string what, Action<VisualElement> set, Func<VisualElement, Action> save)
    {
        if (!Undo.Any(u => Same(u.Parent, e) && u.What == what))
            Undo.Add((e, what, save(e)));
        set(e);
    }

    /// <summary>
    /// Keeps the layer among the safe area's direct children, just after the child holding the
    /// header and no later than the first child holding the grid root. The tree is touched only
    /// when the layer is missing or out of place.
    /// </summary>
    private static VisualElement Layer(VisualElement safeArea, VisualElement header)
    {
        int ourHeader = -1, firstOfGrid = -1, firstAfterSafeArea = -1;
        var n = safeArea.hierarchy.childCount;
        for (var i = 0; i < n; i++)
        {
            var c = safeArea.hierarchy[i];
            // Our own layer's current index; the layer is excluded from the header and grid
            // searches.
            if (_layer != null && Same(c, _layer)) firstAfterSafeArea = i;
            else
            {
                // Within(header, c) finds the child that contains the header, or is the header
                // itself.
                if (ourHeader < 0 && Within(header, c)) ourHeader = i;
                if (firstOfGrid < 0 && _gridRoot != null && Within(_gridRoot, c)) firstOfGrid = i;
            }
        }
        // With no header found, the layer goes first.
        var insertAt = ourHeader >= 0 ? ourHeader + 1 : 0;
        if (firstOfGrid >= 0 && firstOfGrid < insertAt) insertAt = firstOfGrid;       // on top of the header, but under the grid
        if (firstAfterSafeArea >= 0 && firstAfterSafeArea < insertAt) insertAt--;    // our own index goes when we are removed
        // Already in place, so nothing changes. For example, with the header at 0, the layer at 1
        // and the grid at 2, insertAt is 1 and equals the layer's index. With the layer at 3
        // instead, insertAt is still 1, so the layer is moved there.
        if (_layer != null && _layer.panel != null && firstAfterSafeArea >= 0 && firstAfterSafeArea == insertAt) return _layer;

        // A new layer is made when none exists or the old one is no longer a child of the safe
        // area. Tiles inside the old one are gone with it, so the tile map and key are reset to
        // force a full rebuild.
        if (_layer == null || firstAfterSafeArea < 0)
        {
            _layer?.RemoveFromHierarchy();
            _layer = new VisualElement { name = LayerName, pickingMode = PickingMode.Ignore };
            _layer.AddToClassList(LayerName);
            Tiles.Clear(); _key = "";
        }
        else _layer.RemoveFromHierarchy();
        // Clamped because the child count may have dropped by one after the layer was detached.
        var place = Math.Max(0, Math.Min(insertAt, safeArea.hierarchy.childCount));
        safeArea.hierarchy.Insert(place, _layer);

        var log = $"Layer at position {place} (header {ourHeader}, page {firstOfGrid}, {safeArea.hierarchy.childCount} children)";
        if (log != _orderLog) { _orderLog = log; Plugin.Logger.LogInfo("Sub-page: " + log + "."); }
        return _layer;
    }

    /// <summary>Lowest point of the game's own visible content below an element, and the element that reaches it.</summary>
    private static float ContentBottom(VisualElement e, VisualElement skip, ref string by, int depth)
    {
        // Stops at depth 40 and at the skipped element.
        if (e == null || depth > 40 || Same(e, skip)) return 0;
        var rs = e.resolvedStyle;
        // Subtrees that are not displayed, hidden or nearly transparent contribute nothing, and
        // their children are not visited.
        if (rs.display == DisplayStyle.None || rs.visibility == Visibility.Hidden || rs.opacity < 0.02f) return 0;
        var wb = e.worldBound;
        if (wb.width <= 0 || wb.height <= 0) return 0;
        var bottom = 0f;
        var n = e.hierarchy.childCount;
        // An element counts itself when it has text, or when it is a leaf under 120 high, such as
        // an icon. Large empty leaves, such as backgrounds, do not count.
        if (!string.IsNullOrWhiteSpace(Bind.Plain(Tree.Text(e))) || (n == 0 && wb.height < 120))
        {
            bottom = wb.yMax;
            by = "#" + e.name;
        }
        for (var i = 0; i < n; i++)
        {
            // Each child search works on a copy of the name, so the name changes only when that
            // child reaches lower than the best found so far.
            var b = by;
            var c = ContentBottom(e.hierarchy[i], skip, ref b, depth + 1);
            if (c > bottom) { bottom = c; by = b; }
        }
        return bottom;
    }
    /// <summary>
    /// Depth-first, parent before children, collecting every non-blank plain text. Subtrees with
    /// display None are skipped, but merely hidden ones are not.
    /// </summary>
    private static List<string> Texts(VisualElement e, List<string> into = null, int depth = 0)
    {
        into ??= [];
        if (e == null || depth > 60) return into;
        if (e.resolvedStyle.display == DisplayStyle.None) return into;
        var t = Bind.Plain(Tree.Text(e));
        if (!string.IsNullOrWhiteSpace(t)) into.Add(t);
        for (var i = 0; i < e.hierarchy.childCount; i++) Texts(e.hierarchy[i], into, depth + 1);
        return into;
    }

    /// <summary>Text of an element of that name. Takes one that is laid out, else the first that has text.</summary>
    private static string Txt(VisualElement root, string name)
    {
        if (root == null) return "";
        string firstText = null;
        try
        {
            // Every element of that name is looked at, because the game can hold several copies of
            // a text and only some are laid out.
            var hits = root.Query(name).Build().ToList();
            for (var i = 0; i < hits.Count; i++)
            {
                var t = Bind.Plain(Tree.Text(hits[i]));
                if (string.IsNullOrWhiteSpace(t)) continue;
                firstText ??= t;
                // A copy with height that is displayed wins. Otherwise the first non-blank text
                // found is returned.
                if (hits[i].layout.height > 0 && hits[i].resolvedStyle.display != DisplayStyle.None) return t;
            }
        }
        catch (Exception)
        {
            // If the query fails, the first element of that name found by Tree.ByName is used
            // instead.
            return Bind.Plain(Tree.Text(Tree.ByName(root, name))) ?? "";
        }
        return firstText ?? "";
    }

    /// <summary>The value of a labelled frame: every text after the first.</summary>
    private static string FrameValue(VisualElement root, string frame)
    {
        var f = Tree.ByName(root, frame);
        if (f == null) return "";
        var t = Texts(f);
        // The first text is taken as the label. ["Nationality", "Spain"] gives "Spain"; a frame
        // holding only its label gives "".
        return t.Count > 1 ? string.Join(" ", t.Skip(1)) : "";
    }

    /// <summary>Every shown row of a virtualised list, in order, as its (non-empty) texts.</summary>
    private static List<string[]> ListRows(VisualElement root, string list)
    {
        var rows = new List<string[]>();
        var e = Tree.ByName(root, list);
        if (e == null) return rows;
        Collect(e, rows, 0);
        return rows;
    }
    /// <summary>
    /// Descent stops at a list item, so all texts inside one item, including nested ones, form a
    /// single row.
    /// </summary>
    private static void Collect(VisualElement e, List<string[]> rows, int depth)
    {
        if (e == null || depth > 40 || e.resolvedStyle.display == DisplayStyle.None) return;
        if (e.ClassListContains("virtualised-list__item"))
        {
            var t = Texts(e);
            if (t.Count > 0) rows.Add([.. t]);
            return;
        }
        for (var i = 0; i < e.hierarchy.childCount; i++) Collect(e.hierarchy[i], rows, depth + 1);
    }
    /// <summary>
    /// Fills the keys that DrawPersonal reads; a key stays absent when its source element is
    /// missing.
    /// </summary>
    private static Data ReadPersonal(VisualElement grid)
    {
        var d = new Data();
        var p = Tree.ByName(grid, "PersonPersonal");
        if (p != null)
        {
            d.V["name"] = Txt(p, "FullNameText");
            // Joined with a space and trimmed, so one missing part leaves no stray space.
            d.V["age"] = (Txt(p, "PersonAgeText") + " " + Txt(p, "PersonDateOfBirthText")).Trim();
            // Removes the space left before a comma when the frame's texts are joined.
            d.V["birth"] = FrameValue(p, "PlaceOfBirthFrame").Replace(" ,", ",");
            d.V["nation"] = FrameValue(p, "NationalityFrame");
            d.V["second"] = FrameValue(p, "SecondNationalityFrame");
            // Only the first cell of each language row is kept.
            d.L["languages"] = ListRows(p, "LanguagesSpokenList").Select(r => r[0]).ToList();
            d.V["reputation"] = FrameValue(p, "ReputationFrame");
            d.V["personality"] = Txt(p, "PersonPersonalityText");
            d.V["based"] = FrameValue(p, "NationBasedInFrame");
            d.V["agent"] = Txt(p, "PersonAgentText");
            d.V["media"] = Txt(p, "PersonMediaDescriptionText");
            d.V["opinion"] = Txt(p, "PersonInternationalMediaOpinionText");
            d.V["handling"] = Txt(p, "PersonMediaHandlingText");
            d.Rows["clubs"] = ListRows(p, "FavouredClubsReasonList");
            d.Rows["people"] = ListRows(p, "FavouredPeopleReasonList");

            var happyCell = Tree.ByName(p, "HappinessInfoText");
            // The happiness text comes from the cell, but its mood comes from the cell's classes
            // through Tone.
            d.V["happiness"] = Bind.Plain(Tree.Text(happyCell)) ?? "";
            d.V["happyTone"] = Tone(happyCell);
            // Each reason row is joined into one line for Item.
            d.L["pos"] = ListRows(p, "HappinessFramePositivesList").Select(r => string.Join(" ", r)).ToList();
            d.L["neg"] = ListRows(p, "HappinessFrameNegativesList").Select(r => string.Join(" ", r)).ToList();

            d.V["relation"] = Txt(p, "RelationshipWithHumanText");
            d.V["opinionOfYou"] = Txt(p, "OpinionOfHumanText");
            d.V["hierarchy"] = Txt(p, "HierarchyInfluenceCategoryStringText");
            d.V["hierarchyNote"] = Txt(p, "HierarchyInfluenceChangeStringText");
            d.V["group"] = Txt(p, "SocialGroupDetailsLongStringText");
            d.V["groupNote"] = Txt(p, "SocialGroupDetailsDescText");

            d.L["short"] = ListRows(p, "PersonShortTermPlanList").Select(r => string.Join(" ", r)).ToList();
            d.L["long"] = ListRows(p, "PersonLongTermPlanList").Select(r => string.Join(" ", r)).ToList();
        }

        var ts = Tree.ByName(grid, "PlayerTransferStatus");
        // The first text is dropped, and DrawPersonal reads the rest as alternating label and
        // value.
        if (ts != null) d.L["transfer"] = Texts(ts).Skip(1).ToList();
        var cn = Tree.ByName(grid, "PlayerContractNegotiationTile");
        if (cn != null)
        {
            // Contract dates and wage come from a separate tile of the grid, not from the personal
            // block.
            d.V["from"] = Txt(cn, "ContractFromDateText");
            d.V["to"] = Txt(cn, "ContractToDateText");
            d.V["wage"] = Txt(cn, "WagesValueText");
        }
        var hg = Tree.ByName(grid, "PlayerHomegrownStatus");
        if (hg != null) d.L["eligibility"] = Texts(hg).Skip(1).ToList();
        return d;
    }

    /// <summary>
    /// Fills the keys that DrawContract reads.
    /// </summary>
    private static Data ReadContract(VisualElement grid)
    {
        var d = new Data();
        var c = Tree.ByName(grid, "PlayerContractBlockNew");
        if (c != null)
        {
            d.V["wage"] = Txt(c, "wage");
            d.V["afterTax"] = Txt(c, "ValueAfterTax");

            var details = new List<string[]>();
            // Label and value pairs from the block's "value" elements, outside the bonus and
            // clause lists.
            Pairs(c, details, 0);
            d.Rows["details"] = details;

            d.Rows["bonuses"] = ListRows(c, "BonusesList");
            d.Rows["clauses"] = ListRows(c, "ClausesList");

            var bon = Tree.ByName(c, "Bonuses");
            // The first SIText found whose whole trimmed text is a percentage and that lies
            // outside Bonuses and Clauses. Within returns false for a null root, so a missing
            // section excludes nothing.
            var budget = Tree.Find(c, e => Tree.TypeName(e) == "SIText"
                                           && Percent.IsMatch((Tree.Text(e) ?? "").Trim())
                                           && (bon == null || !Within(e, bon))
                                           && !Within(e, Tree.ByName(c, "Clauses")));
            d.V["budget"] = (Tree.Text(budget) ?? "").Trim();
            // The first text ending in a colon under the percentage's grandparent, with the colon
            // removed: "Wage budget:" gives "Wage budget".
            d.V["budgetLabel"] = budget == null ? "" : Texts(budget.hierarchy.parent?.hierarchy.parent).FirstOrDefault(t => t.EndsWith(":"))?.TrimEnd(':') ?? "";
        }
        var pt = Tree.ByName(grid, "Playing Time");
        if (pt != null) d.L["playing"] = Texts(pt).Skip(1).ToList();
        var ct = Tree.ByName(grid, "PlayerCoachReport");
        if (ct != null)
        {
            var items = Texts(ct).Skip(1).ToList();
            // The first text of at most three characters is taken as the grade.
            d.V["grade"] = items.FirstOrDefault(t => t.Length <= 3) ?? "";
            d.V["report"] = Txt(ct, "GradeStringShort");
        }
        var sq = Tree.ByName(grid, "Contracts");
        if (sq != null) d.L["squad"] = Texts(sq).Skip(1).ToList();
        return d;
    }

    /// <summary>
    /// Fills the keys that DrawTransfer reads.
    /// </summary>
    private static Data ReadTransfer(VisualElement grid)
    {
        var d = new Data();
        var v = Tree.ByName(grid, "TransferValue");
        // The second text of the value element; the first is treated as its label.
        if (v != null) d.V["value"] = Texts(v).Skip(1).FirstOrDefault() ?? "";
        var tt = Tree.ByName(grid, "Transfer");
        // The status texts are looked up under the Transfer element, or in the whole grid when it
        // is absent.
        var root = tt ?? grid;
        d.V["status"] = TextByPath(root, "Player.TransferStatusDetails.TransferStatusDescription.Text");
        d.V["loan"] = TextByPath(root, "Player.LoanStatusDetails.TransferStatusDescription.Text");

        var ic = Tree.ByName(grid, "InterestedClubs");
        if (ic != null)
        {
            var tabs = Tree.ByName(ic, "TabButtons");
            d.L["tabs"] = tabs == null ? [] : Texts(tabs); // read from the tabs themselves

            var tc = Tree.ByName(ic, "TabsContent");
            var rows = new List<string[]>();
            TableRows(tc, rows, 0);
            d.Rows["interest"] = rows;
            // A note is read only when no rows were found: the first text of the tab content, or
            // "" when there is none.
            d.V["interestNote"] = rows.Count == 0 ? Texts(tc).FirstOrDefault() ?? "" : "";
        }
        var sr = Tree.ByName(grid, "SquadSelectionRules");
        if (sr != null) d.L["rules"] = Texts(sr).Skip(1).ToList();
        return d;
    }

    /// <summary>The text of the shown SIText bound to that path, e.g.
    /// "Player.TransferStatusDetails.TransferStatusDescription.Text".</summary>
    private static string TextByPath(VisualElement root, string path) =>
        Bind.Plain(Tree.Text(Tree.Find(root, x => x.resolvedStyle.display != DisplayStyle.None
                                                  && Tree.TypeName(x) == "SIText"
                                                  && string.Equals(Bind.PathOf(x), path, StringComparison.OrdinalIgnoreCase)))) ?? "";

    /// <summary>
    /// Like Collect, but rows of streamed tables count as rows too.
    /// </summary>
    private static void TableRows(VisualElement e, List<string[]> rows, int depth)
    {
        if (e == null || depth > 40 || e.resolvedStyle.display == DisplayStyle.None) return;
        if (e.ClassListContains("streamed-table__row") || e.ClassListContains("virtualised-list__item"))
        {
            var t = Texts(e);
            if (t.Count > 0) rows.Add([.. t]);
            return;
        }
        for (var i = 0; i < e.hierarchy.childCount; i++) TableRows(e.hierarchy[i], rows, depth + 1);
    }
    private static void Pairs(VisualElement e, List<string[]> into, int depth)
    {
        if (e == null || depth > 40 || e.resolvedStyle.display == DisplayStyle.None) return;
        // These sections are read separately as tables, so their values never become detail pairs.
        if (e.name is "BonusesList" or "ClausesList" or "Bonuses" or "Clauses") return;
        // A "value" element is paired with the text that comes just before its own text in its
        // parent. With parent texts ["Squad Status", "Regular"], the pair is ("Squad Status",
        // "Regular"). A value with no text before it is skipped.
        if (e.name == "value" && e.hierarchy.parent != null)
        {
            var ts = Texts(e.hierarchy.parent);
            var val = Bind.Plain(Tree.Text(e)) ?? "";
            var i = ts.IndexOf(val);
            if (i > 0 && val.Length > 0) into.Add([ts[i - 1], val]);
            return;
        }
        for (var i = 0; i < e.hierarchy.childCount; i++) Pairs(e.hierarchy[i], into, depth + 1);
    }

    /// <summary>
    /// True when e is root or has root among its first 40 ancestors. The inner element comes first
    /// in the argument order.
    /// </summary>
    private static bool Within(VisualElement e, VisualElement root)
    {
        if (root == null) return false;
        for (var n = 0; e != null && n < 40; n++, e = e.hierarchy.parent)
            if (Same(e, root)) return true;
        return false;
    }

    /// <summary>The mood comes from a class on the label ("happiness-happy-6"), not from the words.</summary>
    private static string Tone(VisualElement e)
    {
        // Only the first class that starts with "happiness-" decides. "unhappy" is tested first
        // because "happiness-unhappy-2" also contains "happy-". "happiness-happy-6" gives "good",
        // and any other happiness class gives "ok".
        if (e == null) return "";
        foreach (var c in Tree.Classes(e))
            if (c.StartsWith("happiness-"))
            {
                if (c.Contains("unhappy") || c.Contains("very-unhappy") || c.Contains("abysmal")) return "bad";
                if (c.Contains("delighted") || c.Contains("very-happy") || c.Contains("happy-")) return "good";
                return "ok";
            }
        return "";
    }

    /// <summary>A tile we draw ourselves. It is kept between passes and only moved or resized when its place changes.</summary>
    private static VisualElement Tile(VisualElement layer, string key, string title, Rect r)
    {
        // A tile is recreated when it is unknown or has left its panel; a new one gets its title
        // at once.
        if (!Tiles.TryGetValue(key, out var t) || t.panel == null)
        {
            t = new VisualElement { name = "jm-sp-" + key, pickingMode = PickingMode.Ignore };
            t.AddToClassList("jm-sp__tile");
            if (title.Length > 0) t.Add(Lbl(title.ToUpperInvariant(), "jm-sp__title"));
            layer.Add(t);
            Tiles[key] = t;
            t.userData = null;
        }
        // Tile rects are in world coordinates; the style offsets are relative to the layer.
        var at = layer.WorldToLocal(new Vector2(r.x, r.y));
        if (t.style.position.value != Position.Absolute) t.style.position = Position.Absolute;
        // A style is written only when it differs by more than half a unit, so a tile that stays
        // in place is not restyled every frame.
        if (Math.Abs(t.style.left.value.value - at.x) > 0.5f) t.style.left = at.x;
        if (Math.Abs(t.style.top.value.value - at.y) > 0.5f) t.style.top = at.y;
        if (Math.Abs(t.style.width.value.value - r.width) > 0.5f) t.style.width = r.width;
        // Height is clamped so a negative rect never gives a negative height.
        if (Math.Abs(t.style.height.value.value - r.height) > 0.5f) t.style.height = Math.Max(0, r.height);
        return t;
    }

    /// <summary>A tile whose contents are still to be built. The title is not content: it is filled in once, with the
    /// tile.</summary>
    private static bool Fresh(VisualElement tile) =>
        tile.childCount <= 1 && (tile.childCount == 0 || tile[0].ClassListContains("jm-sp__title"));
    /// <summary>
    /// The class string may hold several space-separated classes; empty parts are ignored.
    /// </summary>
    private static Label Lbl(string text, string cls)
    {
        var l = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
        foreach (var c in cls.Split(' ')) if (c.Length > 0) l.AddToClassList(c);
        return l;
    }
    /// <summary>
    /// Blank values add no row, so missing data leaves no empty label. With stack set, the row gets
    /// a modifier class for stacked layout.
    /// </summary>
    private static void Kv(VisualElement tile, string k, string v, string extra = "", bool stack = false)
    {
        if (string.IsNullOrWhiteSpace(v)) return;
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.AddToClassList("jm-sp__kv");
        if (stack) row.AddToClassList("jm-sp__kv--stack");
        row.Add(Lbl(k, "jm-sp__k"));
        row.Add(Lbl(v, "jm-sp__v " + extra));
        tile.Add(row);
    }

    /// <summary>A row with a bullet on a coloured backing, so that the row's colour shows as a ring.</summary>
    private static void Item(VisualElement tile, string text, string tone)
    {
        // "pro" shows an up arrow, "con" a down arrow, and any other tone a bullet. The tone also
        // names the ring's modifier class, such as jm-sp__ring--plan.
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.AddToClassList("jm-sp__item");
        var dot = Lbl(tone == "pro" ? "↑" : tone == "con" ? "↓" : "•", "jm-sp__ring jm-sp__ring--" + tone);
        row.Add(dot);
        row.Add(Lbl(text, "jm-sp__itemtext"));
        tile.Add(row);
    }

    /// <summary>
    /// A subheading line inside a tile.
    /// </summary>
    private static void Sub(VisualElement tile, string text) => tile.Add(Lbl(text, "jm-sp__sub"));

    private static void Note(VisualElement tile, string text)
    {
        // Blank notes are skipped, so an empty hint or none text adds nothing.
        if (!string.IsNullOrWhiteSpace(text)) tile.Add(Lbl(text, "jm-sp__note"));
    }

    /// <summary>
    /// Two rows of three tiles, with the media tile in the column under the card when there is
    /// room. With W 1200 and H 1000, the top row is 560 high and the bottom row 430, and the
    /// columns are 378, 378 and 424 wide with 10 between them.
    /// </summary>
    private static void DrawPersonal(VisualElement layer, Data d, float x0, float y0, float W, float H, Rect left)
    {
        var row1 = (float)Math.Round(H * 0.56f);      // profile | happiness | dressing room
        var row2 = H - row1 - 10f;                    // plans | nation | transfer
        var a = (float)Math.Round((W - 20f) / 3f * 0.96f);
        var b = a;
        var c = W - a - b - 20f;
        // Each tile is placed every frame but filled only while Fresh, meaning it holds nothing
        // beyond its title.
        var v = Tile(layer, "profile", Loc.T("Steckbrief", "Profile"), new Rect(x0, y0, a, row1));
        if (Fresh(v))
        {
            Kv(v, Loc.T("Voller Name", "Full name"), d.Get("name"));
            Kv(v, Loc.T("Alter", "Age"), d.Get("age"));
            Kv(v, Loc.T("Geburtsort", "Place of birth"), d.Get("birth"));
            Kv(v, Loc.T("Nationalität", "Nationality"), d.Get("nation"));
            Kv(v, Loc.T("Weitere Nationalität", "Other nationality"), d.Get("second"));
            Kv(v, Loc.T("Sprachen", "Languages"), string.Join(" · ", d.List("languages")));
            Kv(v, Loc.T("Wohnt in", "Based in"), d.Get("based"));
            Kv(v, Loc.T("Berater", "Agent"), d.Get("agent"));
        }

        v = Tile(layer, "happy", Loc.T("Zufriedenheit", "Happiness"), new Rect(x0 + a + 10f, y0, b, row1));
        if (Fresh(v))
        {
            var mood = new VisualElement { pickingMode = PickingMode.Ignore };
            mood.AddToClassList("jm-sp__mood");
            mood.Add(Lbl(Loc.T("Gesamt", "Overall"), "jm-sp__k"));
            // The tone becomes a class such as jm-sp__tone--good; an empty tone leaves a bare
            // jm-sp__tone-- class.
            mood.Add(Lbl(d.Get("happiness").Length > 0 ? d.Get("happiness") : "–", "jm-sp__big jm-sp__tone--" + d.Get("happyTone")));
            v.Add(mood);
            foreach (var p in d.List("pos")) Item(v, p, "pro");
            foreach (var n in d.List("neg")) Item(v, n, "con");
            // The note appears only when there is neither a positive nor a negative reason.
            if (d.List("pos").Count + d.List("neg").Count == 0) Note(v, Loc.T("Keine besonderen Gründe.", "No particular reasons."));
        }

        v = Tile(layer, "dressing", Loc.T("Kabine", "Dressing room"), new Rect(x0 + a + b + 20f, y0, c, row1));
        if (Fresh(v))
        {
            Kv(v, Loc.T("Verhältnis zu dir", "Relationship with you"), d.Get("relation"));
            Kv(v, Loc.T("Meinung über dich", "Opinion of you"), d.Get("opinionOfYou"));
            Kv(v, Loc.T("Hierarchie", "Hierarchy"), d.Get("hierarchy"));
            Note(v, d.Get("hierarchyNote"));
            Kv(v, Loc.T("Soziale Gruppe", "Social group"), d.Get("group"));
            Note(v, d.Get("groupNote"));
            // Favoured people come before clubs, and at most eight are shown. A two-cell row reads
            // "name · reason".
            var like = d.Table("people").Concat(d.Table("clubs")).ToList();
            if (like.Count > 0)
            {
                Sub(v, Loc.T("Mag besonders", "Favoured"));
                var chips = new VisualElement { pickingMode = PickingMode.Ignore };
                chips.AddToClassList("jm-sp__chips");
                foreach (var r in like.Take(8)) chips.Add(Lbl(r.Length > 1 ? r[0] + " · " + r[1] : r[0], "jm-sp__chip"));
                v.Add(chips);
            }
        }

        // The second row starts 10 below the first.
        var y2 = y0 + row1 + 10f;
        v = Tile(layer, "plans", Loc.T("Pläne", "Plans"), new Rect(x0, y2, a, row2));
        if (Fresh(v))
        {
            Sub(v, Loc.T("Kurzfristig", "Short-term"));
            foreach (var s in d.List("short")) Item(v, s, "plan");
            Sub(v, Loc.T("Langfristig", "Long-term"));
            foreach (var s in d.List("long")) Item(v, s, "plan");
        }
        v = Tile(layer, "nation", Loc.T("Nationalmannschaft", "National team"), new Rect(x0 + a + 10f, y2, b, row2));
        if (Fresh(v))
        {
            var fl = d.List("eligibility");
            if (fl.Count > 0) v.Add(Lbl(fl[0], "jm-sp__big"));
            foreach (var s in fl.Skip(1)) v.Add(Lbl(s, "jm-sp__line"));
        }
        v = Tile(layer, "transfer", Loc.T("Transfer & Vertrag", "Transfer & contract"), new Rect(x0 + a + b + 20f, y2, c, row2));
        if (Fresh(v))
        {
            var tr = d.List("transfer");
            // The transfer texts are read as label and value pairs, with parentheses trimmed from
            // the value: "Label", "(Value)" gives the row Label: Value. A last unpaired text is
            // dropped.
            for (var i = 0; i + 1 < tr.Count; i += 2) Kv(v, tr[i], tr[i + 1].Trim('(', ')'));
            Kv(v, Loc.T("Gehalt", "Wage"), d.Get("wage"));
            // The duration row appears only when a start date was read.
            if (d.Get("from").Length > 0) Kv(v, Loc.T("Laufzeit", "Duration"), d.Get("from") + " – " + d.Get("to"));
        }

        // A card absent gives the column a height of zero, so the tile is skipped then, as well as
        // when the column is shorter than 140.
        if (left.height >= 140)
        {
            v = Tile(layer, "media", Loc.T("Medien", "Media"), left);
            if (Fresh(v))
            {
                // Columns under 360 wide stack each label above its value.
                var stacked = left.width < 360;
                Kv(v, Loc.T("Ruf", "Reputation"), d.Get("reputation"), stack: stacked);
                Kv(v, Loc.T("Persönlichkeit", "Personality"), d.Get("personality"), stack: stacked);
                Kv(v, Loc.T("Umgang", "Handling"), d.Get("handling"), stack: stacked);
                if (d.Get("media").Length > 0) { Sub(v, Loc.T("Beschreibung", "Description")); v.Add(Lbl(d.Get("media"), "jm-sp__line")); }
                if (d.Get("opinion").Length > 0) { Sub(v, Loc.T("Meinung (international)", "Opinion (international)")); v.Add(Lbl(d.Get("opinion"), "jm-sp__line")); }
            }
        }
    }

    /// <summary>
    /// Wage, bonuses and clauses on top, playing time and coach report below, squad contracts under
    /// the card. The game's contract buttons are moved into the wage tile.
    /// </summary>
    private static void DrawContract(VisualElement layer, Data d, VisualElement grid, float x0, float y0, float W, float H, Rect left)
    {
        var row1 = (float)Math.Round(H * 0.62f);
        var row2 = H - row1 - 10f;
        // The wage column is wide enough for FM's buttons, which are moved into it, within 40-50% of the width.
        var a = (float)Math.Round(Math.Max((W - 20f) * 0.4f, Math.Min(_btnWidth + 28f, (W - 20f) * 0.5f)));
        var b = (float)Math.Round((W - 20f - a) / 2f);   // Boni and Klauseln share what is left
        // With W 1200 and the default button width of 433: 40% of 1180 is 472, half is 590, and
        // 433 + 28 is 461. The wage column is therefore 472 wide, and bonuses and clauses get 354
        // each.
        var c = W - a - b - 20f;
        var wageRect = new Rect(x0, y0, a, row1);

        var v = Tile(layer, "wage", Loc.T("Gehalt", "Wage"), wageRect);
        if (Fresh(v))
        {
            v.Add(Lbl(d.Get("wage").Length > 0 ? d.Get("wage") : "–", "jm-sp__wage"));
            Note(v, d.Get("afterTax"));
            if (d.Get("budget").Length > 0)
            {
                Sub(v, Loc.T("Anteil am Gehaltsbudget", "Share of the wage budget"));
                var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("jm-sp__barrow");
                var track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.AddToClassList("jm-sp__track");
                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("jm-sp__fill");
                // A text such as "3,5 %" becomes 3.5. If parsing fails, pct stays 0 and the bar is
                // empty; values are clamped to 0–100%.
                float.TryParse(d.Get("budget").Replace("%", "").Replace(",", ".").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct);
                fill.style.width = new StyleLength(new Length(Math.Clamp(pct, 0, 100), LengthUnit.Percent));
                track.Add(fill);
                bar.Add(track);
                bar.Add(Lbl(d.Get("budget"), "jm-sp__barval"));
                v.Add(bar);
            }
            // Rows from Pairs always hold two cells. German labels come from DetailName.
            foreach (var r in d.Table("details"))
                Kv(v, DetailName(r[0]), r[1]);
        }
        v = Tile(layer, "bonuses", Loc.T("Boni", "Bonuses"), new Rect(x0 + a + 10f, y0, b, row1));
        if (Fresh(v)) Table(v, d.Table("bonuses"), Loc.T("Keine Boni.", "No bonuses."));
        v = Tile(layer, "clauses", Loc.T("Klauseln", "Clauses"), new Rect(x0 + a + b + 20f, y0, c, row1));
        if (Fresh(v)) Table(v, d.Table("clauses"), Loc.T("Keine Klauseln.", "No clauses."));

        var y2 = y0 + row1 + 10f;
        // The bottom row splits 60 to 40 with a gap of 10.
        var r2 = (float)Math.Round((W - 10f) * 0.6f);
        v = Tile(layer, "playing", Loc.T("Spielzeit", "Playing time"), new Rect(x0, y2, r2, row2));
        if (Fresh(v))
        {
            var items = d.List("playing");
            if (items.Count > 0) v.Add(Lbl(items[0], "jm-sp__big"));
            // Texts longer than 60 characters are shown as lines, shorter ones as notes.
            foreach (var s in items.Skip(1)) v.Add(Lbl(s, s.Length > 60 ? "jm-sp__line" : "jm-sp__note"));
        }
        v = Tile(layer, "coach", Loc.T("Trainerbericht", "Coach report"), new Rect(x0 + r2 + 10f, y2, W - r2 - 10f, row2));
        if (Fresh(v))
        {
            var g = new VisualElement { pickingMode = PickingMode.Ignore };
            g.AddToClassList("jm-sp__grade");
            if (d.Get("grade").Length > 0) g.Add(Lbl(d.Get("grade"), "jm-sp__ring jm-sp__ring--pro"));
            g.Add(Lbl(d.Get("report").Length > 0 ? d.Get("report") : "–", "jm-sp__itemtext"));
            v.Add(g);
        }
        if (left.height >= 140)
        {
            v = Tile(layer, "squad", Loc.T("Kaderverträge", "Squad contracts"), left);
            if (Fresh(v))
            {
                var items = d.List("squad");
                if (items.Count > 0) v.Add(Lbl(items[0], "jm-sp__line"));
                var pairs = new List<(string K, string V)>();
                // The first text is an intro line and the second a subheading; from the third on,
                // texts come in pairs. The later text of each pair is shown as the label: [intro,
                // heading, "12", "Players"] gives the row Players: 12.
                for (var i = 2; i + 1 < items.Count; i += 2) pairs.Add((items[i], items[i + 1]));
                if (items.Count > 1) Sub(v, items[1]);
                foreach (var (valueText, label) in pairs) Kv(v, label, valueText);
            }
        }
        // Runs every frame, outside any Fresh check, so the buttons follow the wage tile when it
        // moves or resizes.
        Buttons(grid, wageRect);
    }

    private static void DrawTransfer(VisualElement layer, Data d, VisualElement grid, float x0, float y0, float W, float H, Rect left)
    {
        // The agent column is as wide as FM's own form in it.
        var frame = Tree.ByName(grid, "RightFrame");
        // The agent column is the game's form width plus 14 of padding on each side, matching the
        // offset Place uses. It falls back to 345 + 28 = 373 when the form is missing or under 100
        // wide.
        var agentW = (float)Math.Round((frame != null && frame.worldBound.width > 100f ? frame.worldBound.width : 345f) + 28f);
        var leftW = W - agentW - 10f;

        var listing = new Rect(x0 + leftW + 10f, y0, agentW, H);
        var v = Tile(layer, "listing", Loc.T("Berater & Transferliste", "Agent & transfer listing"), listing);
        // The listing tile gets no content of its own. The game's form is placed over it, 14 in
        // from the left and 40 down.
        Fresh(v);
        if (frame != null)
            Place(frame, new Vector2(listing.x + 14f, listing.y + 40f), "Formular");

        // 32% of the height, capped at 200: with H 1000 this gives 200, with H 500 it gives 160.
        var hp = Math.Min(200f, (float)Math.Round(H * 0.32f));
        v = Tile(layer, "market", Loc.T("Markt", "Market"), new Rect(x0, y0, leftW, hp));
        if (Fresh(v))
        {
            v.Add(Lbl(Loc.T("Transferwert", "Transfer value"), "jm-sp__k"));
            v.Add(Lbl(d.Get("value").Length > 0 ? d.Get("value") : "–", "jm-sp__wage"));
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("jm-sp__boxes");
            row.Add(Box(Loc.T("Transferstatus", "Transfer status"), d.Get("status")));
            row.Add(Box(Loc.T("Leihstatus", "Loan status"), d.Get("loan")));
            v.Add(row);
        }

        var ir = new Rect(x0, y0 + hp + 10f, leftW, H - hp - 10f);
        v = Tile(layer, "interest", Loc.T("Interesse", "Interest"), ir);
        var ic = Tree.ByName(grid, "InterestedClubs");
        var tabsBar = ic == null ? null : Tree.ByName(ic, "TabButtons");
        // Measured tab bar height, or 33 until it is laid out.
        var barH = tabsBar != null && tabsBar.worldBound.height > 0 ? tabsBar.worldBound.height : 33f;
        if (Fresh(v))
        {
            // room for FM's tab bar, which is moved over it
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            // A spacer as tall as the tab bar plus 12, with shrinking off, so the table starts
            // below the moved bar.
            bar.style.height = barH + 12f;
            bar.style.flexShrink = 0;
            v.Add(bar);

            var rows = d.Table("interest");
            if (rows.Count > 0) Table(v, rows, "");
            else Note(v, d.Get("interestNote").Length > 0
                ? d.Get("interestNote")
                : Loc.T("Keine Einträge. Sobald ein Verein Interesse zeigt oder bietet, steht er hier.",
                        "No entries. Once a club shows interest or bids, it shows here."));
        }
        if (tabsBar != null)
        {
            // The tab bar gets the tile's inner width, but at least 200. Its original width is
            // saved for RemoveAll.
            Set(tabsBar, "width", e => e.style.width = Math.Max(200f, ir.width - 28f), e =>
            {
                var prev = e.style.width;
                return () => e.style.width = prev;
            });
            Place(tabsBar, new Vector2(ir.x + 14, ir.y + 40f), "Reiter");
        }
        if (left.height >= 140)
        {
            // The squad rules tile shows only when the column under the card is at least 140 high.
            v = Tile(layer, "rules", Loc.T("Kaderregeln", "Squad rules"), left);
            if (Fresh(v))
            {
                var rows = d.List("rules");
                if (rows.Count == 0) Note(v, Loc.T("Keine Regeln für diesen Spieler.", "No rules for this player."));
                foreach (var r in rows) v.Add(Lbl(r, "jm-sp__line"));
            }
        }
    }

    /// <summary>
    /// A labelled value box; an empty value shows a dash.
    /// </summary>
    private static VisualElement Box(string label, string value)
    {
        var box = new VisualElement { pickingMode = PickingMode.Ignore };
        box.AddToClassList("jm-sp__box");
        box.Add(Lbl(label, "jm-sp__k"));
        box.Add(Lbl(value.Length > 0 ? value : "–", "jm-sp__boxval"));
        return box;
    }

    /// <summary>Moves a game element with translate so that its top left corner is at a point on the screen.</summary>
    private static void Place(VisualElement e, Vector2 at, string what)
    {
        // Visible overrides the hidden visibility the element inherits from the grid root.
        Set(e, "visibility", x => x.style.visibility = Visibility.Visible, x =>
        {
            var prev = x.style.visibility;
            return () => x.style.visibility = prev;
        });

        // While the element is inside the page, its parents up to the grid's root stop clipping it; undone with the page.
        var inPage = _gridRoot != null && Within(e, _gridRoot);
        // Every ancestor up to and including the grid root stops clipping, so the moved element
        // shows outside its old boxes. Nothing is unclipped for elements outside the grid root.
        for (var p = e.hierarchy.parent; p != null && inPage; p = p.hierarchy.parent)
        {
            Set(p, "overflow", x => x.style.overflow = Overflow.Visible, x =>
            {
                var prev = x.style.overflow;
                return () => x.style.overflow = prev;
            });
            if (Same(p, _gridRoot)) break;
        }
        var now = e.worldBound;
        // Visibility and overflow are already set by this point, so the move is retried on the
        // next frame.
        if (now.width <= 0 || float.IsNaN(now.x)) return;   // not laid out yet

        // translate is measured from the element's own layout box, so back the current offset out first.
        var translate = e.style.translate.value;
        var sx = translate.x.value;
        var sy = translate.y.value;
        // With a target x of 500, a world x of 320 and a current translate of 20, the untranslated
        // x is 300, so the new translate is 200.
        var nx = (float)Math.Round(at.x - (now.x - sx));
        var ny = (float)Math.Round(at.y - (now.y - sy));
        // Within half a unit, the current translate is left as it is, so nothing is written each
        // frame.
        if (Math.Abs(nx - sx) > 0.5f || Math.Abs(ny - sy) > 0.5f)
            Set(e, "translate", x => x.style.translate = new Translate(nx, ny), x =>
            {
                var prev = x.style.translate;
                return () => x.style.translate = prev;
            });

        var log = $"{Math.Round(now.width)}×{Math.Round(now.height)} → {Math.Round(at.x)},{Math.Round(at.y)}, visibility {e.resolvedStyle.visibility}";
        // Logged per label only when the size, target or visibility text changes.
        if (!PlaceLog.TryGetValue(what, out var prevLog) || prevLog != log)
        {
            PlaceLog[what] = log;
            Plugin.Logger.LogInfo($"Sub-page {_page}: FM's {what} {log}.");
        }
    }

    /// <summary>German names for FM's contract detail labels; in English they stay as FM has them.</summary>
    private static string DetailName(string fm) => Loc.German ? fm switch
    {
        "Start Date" => "Beginn",
        "Expiry Date" => "Ende",
        "Time left on contract" => "Restlaufzeit",
        "Contract Type" => "Art",
        "Squad Status" => "Kaderrolle",
        _ => fm,
    } : fm;

    /// <summary>
    /// Fills a tile with table rows, or with the given note when there are none.
    /// </summary>
    private static void Table(VisualElement tile, List<string[]> rows, string none)
    {
        if (rows.Count == 0) { Note(tile, none); return; }
        // The name and any further cells on the left, the value on the right.
        foreach (var r in rows)
        {
            var tr = new VisualElement { pickingMode = PickingMode.Ignore };
            tr.AddToClassList("jm-sp__trow");
            var left = new VisualElement { pickingMode = PickingMode.Ignore };
            left.AddToClassList("jm-sp__tleft");
            left.Add(Lbl(r[0], "jm-sp__tname"));
            // Cells after the second are joined into a note under the name. The second cell is the
            // value, and a one-cell row gets an empty value.
            if (r.Length > 2) left.Add(Lbl(string.Join(" ", r.Skip(2)), "jm-sp__note"));
            tr.Add(left);
            tr.Add(Lbl(r.Length > 1 ? r[1] : "", "jm-sp__tval"));
            tile.Add(tr);
        }
    }

    /// <summary>Moves the contract block's buttons into the foot of the target tile, kept within the block's own
    /// bounds, and makes them visible.</summary>
    private static void Buttons(VisualElement grid, Rect target)
    {
        // Does nothing when the contract block is missing.
        var block = Tree.ByName(grid, "PlayerContractBlockNew");
        if (block == null) return;
        var btn = Tree.ByName(block, "ActionButtons");
        if (btn == null)
        {
            // Without a named button panel, the nearest ancestor of an "item.Text" label that holds two or more
            // buttons is taken.
            for (var e = Tree.Find(block, x => Tree.TypeName(x) == "SIText" && (Bind.PathOf(x) ?? "") == "item.Text")?.hierarchy.parent;
                 e != null && !Same(e, block); e = e.hierarchy.parent)
                if (Count(e, "sibutton") >= 2) { btn = e; break; }
        }
        // No button panel was found, so nothing is moved.
        if (btn == null) return;

        Set(btn, "visibility", e => e.style.visibility = Visibility.Visible, e =>
        {
            var prev = e.style.visibility;
            return () => e.style.visibility = prev;
        });

        var box = Rect.zero;
        var any = false;
        // The bounding box of all displayed buttons wider than 30 inside the panel, in world
        // coordinates.
        Union(btn, ref box, ref any, 0);
        if (!any || box.width <= 0) return;
        // Remembered so that the next DrawContract can make the wage column wide enough.
        _btnWidth = box.width;

        // translate is measured from the element's own layout box, so back the element's own offset out before
        // deciding where it goes, or the move depends on wherever the last one put it.
        var tr = btn.style.translate.value;
        var sx = tr.x.value;
        var sy = tr.y.value;
        // The untranslated position of the button group, found by removing the current translate
        // from its measured box.
        var ux = box.x - sx;
        var uy = box.y - sy;

        var x = target.x + 14f;
        // The group's bottom-left corner goes 14 in from the tile's left edge and 14 up from its
        // bottom.
        var y = target.yMax - 14f - box.height;
        var designer = block.worldBound;
        // The group is clamped inside the contract block's bounds. If the tile's foot lies below
        // the block, the buttons stop at the block's bottom edge.
        x = Math.Max(designer.x, Math.Min(x, designer.xMax - box.width));
        y = Math.Max(designer.y, Math.Min(y, designer.yMax - box.height));

        // Rounded once: the value written must be the value the equality checks next time, or the move is redone
        // every frame.
        var nx = (float)Math.Round(x - ux);
        var ny = (float)Math.Round(y - uy);
        if (Math.Abs(nx - sx) > 0.5f || Math.Abs(ny - sy) > 0.5f)
            Set(btn, "translate", e => e.style.translate = new Translate(nx, ny), e =>
            {
                var prev = e.style.translate;
                return () => e.style.translate = prev;
            });

        var log = $"{Math.Round(box.width)}×{Math.Round(box.height)} → {Math.Round(x)},{Math.Round(y)}, visibility {btn.resolvedStyle.visibility}";
        // Logged only when size, position or visibility changes.
        if (log != _btnLog) { _btnLog = log; Plugin.Logger.LogInfo("Sub-page contract: FM's buttons " + log + "."); }
    }

    /// <summary>
    /// Counts elements of the class wider than 30. Descent stops at a match, so buttons nested
    /// inside a button are not counted twice.
    /// </summary>
    private static int Count(VisualElement e, string cls, int depth = 0)
    {
        if (e == null || depth > 30) return 0;
        // A match returns 1 at once without visiting its children.
        var n = e.ClassListContains(cls) && e.worldBound.width > 30 ? 1 : 0;
        if (n == 1) return 1;
        for (var i = 0; i < e.hierarchy.childCount; i++) n += Count(e.hierarchy[i], cls, depth + 1);
        return n;
    }

    /// <summary>
    /// Grows the box to take in each displayed button wider than 30; the any flag marks whether the
    /// box holds a real rect yet.
    /// </summary>
    private static void Union(VisualElement e, ref Rect box, ref bool any, int depth)
    {
        if (e == null || depth > 30 || e.resolvedStyle.display == DisplayStyle.None) return;
        if (e.ClassListContains("sibutton") && e.worldBound.width > 30)
        {
            var w = e.worldBound;
            box = any
                ? Rect.MinMaxRect(Math.Min(box.xMin, w.xMin), Math.Min(box.yMin, w.yMin), Math.Max(box.xMax, w.xMax), Math.Max(box.yMax, w.yMax))
                : w;
            any = true;
            return;
        }
        for (var i = 0; i < e.hierarchy.childCount; i++) Union(e.hierarchy[i], ref box, ref any, depth + 1);
    }
    /// <summary>
    /// Compares the native pointers, so the same underlying element matches whichever wrapper
    /// object refers to it. Either argument being null gives false.
    /// </summary>
    private static bool Same(VisualElement a, VisualElement b) =>
        a != null && b != null && a.Pointer == b.Pointer;
}
