using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime.InteropTypes;

namespace IxveVia;

/// <summary>
/// Tactic cards on FM's tactics page: lays the page out for them, offers the cards menu,
/// and gives FM's own styles back when the cards are switched off.
/// </summary>
internal static partial class TacticsPage
{
    /// <summary>
    /// Cards count as on when the config entry is missing.
    /// </summary>
    internal static bool Enabled => Plugin.TacticsCardsEnabled?.Value ?? true;

    /// <summary>An element's inline styles before we changed them, and the values we wrote since.</summary>
    private sealed class Saved
    {
        public VisualElement El;
        public StyleEnum<Position> Pos;
        public StyleLength Left, Right, Top, Width, MinW, MaxW, MaxH, Mt, Mb, Height, MinH, Bottom, Ml, Mr;
        public StyleTranslate Translate;
        public StyleEnum<DisplayStyle> Display;
        /// <summary>
        /// Property name mapped to its text as KeyOf read it right after our last write, for
        /// example "width" to "210Px".
        /// </summary>
        public readonly Dictionary<string, string> Mine = new();
    }

    /// <summary>
    /// Keyed by the element's native pointer rather than by the wrapper object.
    /// </summary>
    private static readonly Dictionary<IntPtr, Saved> Kept = new();

    private static VisualElement _views;
    private static VisualElement _tools;
    private static VisualElement _fixture;
    private static VisualElement _button;
    private static VisualElement _menu;
    private static VisualElement _table;
    private static VisualElement _tableHost;
    private static VisualElement _pitch;
    private static bool _open;
    private static int _tableSig;
    private static float _playerW;
    private static float _extraW;
    private static IntPtr _paneSet;
    private static IntPtr _rowMapTable;
    private static ScrollView _scroll;
    private static string _menuKey = "";

    /// <summary>The last table we laid out, kept after the page is given back.</summary>
    private static VisualElement _lastTable;
    /// <summary>
    /// Keys of messages already logged; each message is written once.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    /// <summary>Elements whose picking mode we changed, with the mode they had.</summary>
    private static readonly List<(VisualElement El, PickingMode Was)> Passed = new();

    private const float ColW = 704f;

    /// <summary>Columns the editor shows twice, hidden.</summary>
    private static readonly HashSet<int> HiddenCols = new();

    /// <summary>Which grid column is which – read from the editor's own header labels.</summary>
    private static int _playerCol = -1;
    private static int _slotCol = -1;

    /// <summary>FM's view buttons, by name.</summary>
    private static readonly string[] ViewNames = { "overview", "IP", "OOP", "both" };

    /// <summary>Header words of the columns shown twice, English and German.</summary>
    private static readonly string[] DupColumns =
        { "role ability", "tactic ability", "con", "condition", "mor", "morale",
          "rollenfähigkeit", "rollen-fähigkeit", "taktikfähigkeit", "eignung", "kon", "kondition", "zustand", "mor.", "moral", "laune" };

    /// <summary>The header words that mark the player's column, per language.</summary>
    private static readonly string[] PlayerColumns = { "player", "spieler", "name" };

    /// <summary>Each pane's width as FM laid it out.</summary>
    private static readonly Dictionary<IntPtr, float> FmWidths = new();

    private static readonly Dictionary<string, VisualElement> RowMap = new();
    private static readonly Dictionary<IntPtr, VisualElement> RowProbes = new();
    private static float _rowMapAt = -1f;
    private static readonly Dictionary<(IntPtr, string), VisualElement> RowIcons = new();
    private static readonly Dictionary<(IntPtr, string), float> RowIconMiss = new();
    private static readonly string[] SlotColumns = { "pkd", "pos", "position", "picked", "aufg.", "ausgew." };

    /// <summary>Scroll wheel size as we found it, so giving it back restores it.</summary>
    private static float _scrollWas = -1f;
    /// <summary>
    /// A pending click back to FM's view. Times of -1 mean nothing is pending.
    /// </summary>
    private static SIButton _back;
    private static float _backAt = -1f;
    private static float _chainAt = -1f;

    /// <summary>
    /// Yields only the roots still attached to a panel.
    /// </summary>
    internal static IEnumerable<VisualElement> HoverRoots
    {
        get
        {
            if (_views != null && _views.panel != null) yield return _views;
            if (_tools != null && _tools.panel != null) yield return _tools;
        }
    }

    internal static bool Both { get; private set; }
    internal static bool Phases { get; private set; }

    /// <summary>
    /// Gives the keyword's name, or else the value rounded to a whole number.
    /// </summary>
    internal static string ail(StyleLength l) => l.keyword != StyleKeyword.Undefined ? l.keyword.ToString() : l.value.value.ToString("0");

    /// <summary>Like <see cref="ail"/>, but '-' for a keyword.</summary>
    internal static string ain(StyleLength l) => l.keyword != StyleKeyword.Undefined ? "-" : l.value.value.ToString("0");

    /// <summary>When FM's pitch is to be rebuilt after the cards were switched off; -1 when not.</summary>
    private static float _rebuildAt = -1f;

    private static void Keep(VisualElement e)
    {
        // Only the first call per element saves anything, so the saved values are always FM's,
        // from before any of our writes. Later writes never overwrite them.
        if (e == null || Kept.ContainsKey(e.Pointer)) return;
        var p = e.style;
        Kept[e.Pointer] = new Saved
        {
            El = e, Pos = p.position, Left = p.left, Right = p.right, Top = p.top,
            Width = p.width, MinW = p.minWidth, MaxW = p.maxWidth, MaxH = p.maxHeight,
            Mt = p.marginTop, Mb = p.marginBottom, Display = p.display,
            Height = p.height, MinH = p.minHeight, Bottom = p.bottom, Ml = p.marginLeft, Mr = p.marginRight,
            Translate = p.translate,
        };
    }

    /// <summary>Round enough that FM's sub-pixel layout doesn't make us say the same value afresh.</summary>
    private static string KeyOf(StyleLength l) =>
        l.keyword != StyleKeyword.Undefined ? l.keyword.ToString() : l.value.value.ToString("0.##") + l.value.unit;

    /// <summary>Current value of the style property <paramref name="prop"/>, as text.</summary>
    private static string KeyOf(VisualElement e, string prop)
    {
        var s = e.style;
        switch (prop)
        {
            // Position and display compare as "keyword|value", for example "Undefined|Absolute".
            case "position": return s.position.keyword + "|" + s.position.value;
            case "display": return s.display.keyword + "|" + s.display.value;
            case "left": return KeyOf(s.left);
            case "right": return KeyOf(s.right);
            case "top": return KeyOf(s.top);
            case "bottom": return KeyOf(s.bottom);
            case "width": return KeyOf(s.width);
            case "minWidth": return KeyOf(s.minWidth);
            case "maxWidth": return KeyOf(s.maxWidth);
            case "height": return KeyOf(s.height);
            case "minHeight": return KeyOf(s.minHeight);
            case "maxHeight": return KeyOf(s.maxHeight);
            case "marginTop": return KeyOf(s.marginTop);
            case "marginBottom": return KeyOf(s.marginBottom);
            case "marginLeft": return KeyOf(s.marginLeft);
            case "marginRight": return KeyOf(s.marginRight);
            // Only the properties listed here can be marked and given back.
            default: throw new ArgumentException(prop);
        }
    }

    private static void Mark(VisualElement e, string prop)
    {
        // Records the value read back through KeyOf right after our write, not the value we asked
        // for, so Give compares like with like. Nothing is recorded for an element that Keep never
        // saved.
        if (Kept.TryGetValue(e.Pointer, out var o)) o.Mine[prop] = KeyOf(e, prop);
    }

    /// <summary>
    /// Put back, but only what's still ours. A property FM changed on its own keeps FM's value
    /// (or, if FM was blanking it to let ours through, stays blanked).
    /// </summary>
    private static void Give(Saved o)
    {
        var s = o.El.style;
        foreach (var (prop, key) in o.Mine)
        {
            // Give restores a property only while it still reads exactly as Mark recorded it, so
            // Mark and this check must format values the same way through KeyOf. Every name Mark
            // is called with must also appear in this switch, or that property is never given
            // back.
            if (KeyOf(o.El, prop) != key) continue;   // FM wrote to it since – leave it alone
            switch (prop)
            {
                case "position": s.position = o.Pos; break;
                case "display": s.display = o.Display; break;
                case "left": s.left = o.Left; break;
                case "right": s.right = o.Right; break;
                case "top": s.top = o.Top; break;
                case "bottom": s.bottom = o.Bottom; break;
                case "width": s.width = o.Width; break;
                case "minWidth": s.minWidth = o.MinW; break;
                case "maxWidth": s.maxWidth = o.MaxW; break;
                case "height": s.height = o.Height; break;
                case "minHeight": s.minHeight = o.MinH; break;
                case "maxHeight": s.maxHeight = o.MaxH; break;
                case "marginTop": s.marginTop = o.Mt; break;
                case "marginBottom": s.marginBottom = o.Mb; break;
                case "marginLeft": s.marginLeft = o.Ml; break;
                case "marginRight": s.marginRight = o.Mr; break;
            }
        }
    }

    /// <summary>
    /// Whether the element is really on screen: in a panel, not display:none, and laid out
    /// with a real width.
    /// </summary>
    private static bool Shown(VisualElement e) =>
        e != null && e.panel != null && e.resolvedStyle.display != DisplayStyle.None
        && e.layout.width > 1f && !float.IsNaN(e.layout.width);

    private static bool Visible(VisualElement e)
    {
        if (!Shown(e)) return false;
        // A hidden ancestor hides it too.
        for (var p = e.hierarchy.parent; p != null; p = p.hierarchy.parent)
            if (p.resolvedStyle.display == DisplayStyle.None || p.resolvedStyle.visibility == Visibility.Hidden) return false;
        return true;
    }

    // ---------------------------------------------------------------- primitives

    private static void Len(VisualElement e, string prop, Func<IStyle, StyleLength> get, Action<IStyle, StyleLength> set, float v)
    {
        var cur = get(e.style);
        // A value with no keyword that is already within 0.3 px of the target is left alone.
        // Otherwise FM's sub-pixel layout would cause a fresh write and Mark on every call.
        if (cur.keyword == StyleKeyword.Undefined && Math.Abs(cur.value.value - v) <= 0.3f) return;
        // Keep must come before the write, or the value saved as FM's would be our own.
        Keep(e);
        set(e.style, v);
        Mark(e, prop);
    }

    private static void Width(VisualElement e, float w)
    {
        // Min, max and width are pinned to one value.
        if (e == null) return;
        Len(e, "width", s => s.width, (s, v) => s.width = v, w);
        Len(e, "minWidth", s => s.minWidth, (s, v) => s.minWidth = v, w);
        Len(e, "maxWidth", s => s.maxWidth, (s, v) => s.maxWidth = v, w);
    }

    private static void Display(VisualElement e, bool shown)
    {
        if (e == null) return;
        var want = shown ? DisplayStyle.Flex : DisplayStyle.None;
        // The element already has this exact inline display with no keyword, so there is nothing
        // to write.
        if (e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == want) return;
        // Showing only undoes a hide of ours. An element FM hid itself stays hidden.
        if (shown)
        {
            // Only bring back what we hid – FM may have meant it away.
            if (!Kept.TryGetValue(e.Pointer, out var o) || !o.Mine.ContainsKey("display")) return;
        }
        else Keep(e);
        e.style.display = want;
        Mark(e, "display");
    }

    private const float BoxPad = 14f;
    private const float HeadGap = 8f;
    private const float TopGap = 7f;
    private const float BottomGap = 4f;

    public static void Tick()
    {
        // Forget what we kept for elements no longer in a panel, once there are many.
        if (Kept.Count > 3000)
            foreach (var p in Kept.Keys.ToList())
                if (Kept[p].El.panel == null) Kept.Remove(p);
        // While disabled, RemoveAll runs on every tick. Once everything is given back, that is
        // only loops over empty collections.
        if (!Enabled) { RemoveAll(); return; }

        // Both the static and the interactable expanded pitch count.
        var open = new List<VisualElement>();
        foreach (var v in new[] { "static-pitch-expanded", "interactable-pitch-expanded" })
            foreach (var p in Panels.FindAll(v)) if (Shown(p)) open.Add(p);
        // The pitch cards with a visible collapse switch; more than one means FM shows 'Both'.
        var editorCards = Panels.FindAll("pitch-variables")
            .Where(b => Visible(b) && Tree.ByName(b, "collapse-switch") is { } sw && Visible(sw)).ToList();
        // Both is true with two expanded pitches or with two visible pitch cards that each have a
        // visible collapse switch.
        Both = open.Count > 1 || editorCards.Count > 1;

        // FM's own phase view: its layout, and our cards rest.
        Phases = editorCards.Any(b => Tree.Find(b,
            x => Tree.TypeName(x) == "FMTacticsWithPhases" && Visible(x), 0) != null);
        // In FM's phase view with a single pitch, the page is FM's own. It is torn down and logged
        // only while something of ours is still on it, so the log appears once per switch.
        if (Phases && open.Count <= 1)
        {
            if (Kept.Count > 0 || _views != null || _button != null)
            {
                RemoveAll();
                Plugin.Logger.LogInfo($"Tactics page: FM's phase view{(Both ? " in 'Both'" : "")} – FM's layout, cards rest.");
            }
            _pitch = null;
            return;
        }

        // No pitch, or more than one: FM's layout.
        if (open.Count != 1 || Both)
        {
            // The "both" log is written once per session, because Logged keeps its key.
            if (Kept.Count > 0 || _views != null)
            {
                RemoveAll();
                if (open.Count > 1 && Logged.Add("both"))
                    Plugin.Logger.LogInfo("Tactics page: view 'Both' – FM's layout.");
            }
            _pitch = null;
            return;
        }
        // This second phase check looks only inside the collapse-switch column holding this pitch,
        // within 12 levels up.
        var column = Up(open[0], x => x.name == "collapse-switch", 12);
        Phases = column != null && Tree.Find(column, x =>
            x.ClassListContains("tactics-collapsable-pitch-expanded") && Tree.TypeName(x) == "FMTacticsWithPhases" && Shown(x), 0) != null;
        if (Phases)
        {
            if (Kept.Count > 0 || _views != null || _button != null)
            {
                RemoveAll();
                Plugin.Logger.LogInfo("Tactics page: FM's phase view – FM's layout, cards rest.");
            }
            _pitch = null;
            return;
        }

        _pitch = open[0];

        // Cards off: FM's page as it is, with only the cards button. The pitch is rebuilt once
        // after the page is given back.
        if (TacticsCards.SizeMode == "off")
        {
            // Gives the page back only while something of ours is still on it, so the rebuild is
            // scheduled once per switch to off. The button is not in this test, so it stays.
            // Refresh starts the rebuild 0.4 s later.
            if (Kept.Count > 0 || _views != null || _tools != null || _fixture != null || Passed.Count > 0)
            {
                GiveBackPage();
                if (Logged.Add("offpage")) Plugin.Logger.LogInfo("Tactics page: cards off – FM's page as usual, only the cards button stays.");
                _rebuildAt = Time.unscaledTime + 0.4f;
            }
            // Runs on every tick while cards are off. It drives the delayed steps in order: the
            // rebuild, the click back 0.5 s later, then the second pitch log 1.2 s after that.
            Refresh();
            try { OnlyButton(_pitch); }
            catch (Exception e) { if (Logged.Add("err" + e.Message)) Plugin.Logger.LogWarning($"Tactics page: {e.Message}"); }
            return;
        }

        // Cards on: our button loses FM's look again.
        if (_button != null && _button.ClassListContains("jm-tp-kbtn--fm"))
        {
            _button.RemoveFromClassList("jm-tp-kbtn--fm");
            // OnlyButton placed these two properties inline. Setting them to Null lets the
            // stylesheet place the button and menu again.
            _button.style.left = _button.style.bottom = StyleKeyword.Null;
            if (_menu != null)
            {
                _menu.RemoveFromClassList("jm-tp-kmenu--fm");
                _menu.style.left = _menu.style.bottom = StyleKeyword.Null;
            }
        }
        try { Apply(_pitch); }
        catch (Exception e) { if (Logged.Add("err" + e.Message)) Plugin.Logger.LogWarning($"Tactics page: {e.Message}"); }
    }

    /// <summary>Matched by name rather than by class.</summary>
    private static List<VisualElement> Named(VisualElement root, string name)
    {
        var list = new List<VisualElement>();
        // Copies the query result into a managed list.
        var qs = root.Query(name).Build().ToList();
        for (int i = 0; i < qs.Count; i++) list.Add(qs[i]);
        return list;
    }

    /// <summary>Like <see cref="Named"/>, by class.</summary>
    private static List<VisualElement> Classed(VisualElement root, string cls)
    {
        var list = new List<VisualElement>();
        var qs = root.Query(null, cls).Build().ToList();
        for (int i = 0; i < qs.Count; i++) list.Add(qs[i]);
        return list;
    }

    /// <summary>The nearest ancestor (not <paramref name="e"/> itself) that matches, within <paramref name="max"/> levels.</summary>
    private static VisualElement Up(VisualElement e, Func<VisualElement, bool> match, int max)
    {
        // Starts at the parent and gives up after max levels, returning null for a null element
        // too.
        var p = e?.hierarchy.parent;
        for (int i = 0; p != null && i < max; i++, p = p.hierarchy.parent)
            if (match(p)) return p;
        return null;
    }

    private static string[] ViewWords => Loc.German
        ? new[] { "Kombiniert", "Mit Ball", "Gegen Ball", "Beides" }
        : new[] { "Combined", "In Poss.", "Out of Poss.", "Both" };

    // ---------------------------------------------------------------- buttons & menu

    /// <summary>Is <paramref name="e"/> inside <paramref name="root"/> (itself included)?</summary>
    private static bool Inside(VisualElement e, VisualElement root)
    {
        if (root == null) return false;
        // Walks at most 40 levels and compares native pointers.
        for (int i = 0; e != null && i < 40; i++, e = e.hierarchy.parent)
            if (e.Pointer == root.Pointer) return true;
        return false;
    }

    /// <summary>
    /// One small icon button: FM's icon (its colour-classes too), its tooltip, one click.
    /// Hidden while there is no FM button for it.
    /// </summary>
    private static void Icon(VisualElement mine, VisualElement fmButton, string tip)
    {
        if (mine == null) return;
        // Hidden while FM has no button behind it, so it never shows as a dead control.
        mine.style.display = fmButton != null ? DisplayStyle.Flex : DisplayStyle.None;
        if (fmButton == null) return;

        var theirs = Tree.Find(fmButton, x => x.name == "icon", 0);
        var icon = Tree.ByName(mine, mine.name + "-ic") ?? mine;
        if (theirs != null)
            foreach (var c in Tree.Classes(theirs))
                if (c.StartsWith("game-concepts-") || c.StartsWith("ui-concepts-")) { if (!icon.ClassListContains(c)) icon.AddToClassList(c); }
        mine.tooltip = tip;
        var target = fmButton;
        Hover.OnClick(mine, () => Press(target, tip));
    }

    private static void Press(VisualElement fmButton, string what)
    {
        // TryCast gives null when the element is no SIButton. A null panel means the button has
        // left the page.
        var b = fmButton?.TryCast<SIButton>();
        if (b == null || fmButton.panel == null)
        {
            Plugin.Logger.LogInfo($"Tactics page: {what} – FM's button is gone.");
            return;
        }
        b.SimulateButtonClick(false);
        TacticsCards.FastUntil = Time.unscaledTime + 1.2f;   // pick up FM's redraw faster
        // The cap of 120 keys keeps these logs from growing Logged without end.
        if (Logged.Count < 120 && Logged.Add("press" + what))
            Plugin.Logger.LogInfo($"Tactics page: {what} – FM's button pressed.");
    }

    // ---------------------------------------------------------------- the tactics bar

    /// <summary>
    /// Gives the tactic picker its width and logs how far each row of FM's tactics bar
    /// overflows.
    /// </summary>
    private static void FitRows(VisualElement header)
    {
        var row1 = Tree.ByClass(header, "tactics-nav-primary-actions-property-1-base");
        var row2 = Tree.ByClass(header, "tactics-nav-secondary-actions-property-1-team-shape");
        float need1 = Overflow(row1), need2 = Overflow(row2);

        // The tactic picker gets a fixed width.
        var picker = Tree.ByName(row1, "tactics-picker");
        // Width sets width, minWidth and maxWidth alike, so flex layout can neither stretch nor
        // shrink the picker.
        if (picker != null) Width(picker, 210f);

        // Log changes only – this runs every frame.
        string sig = $"{Math.Round(need1)}|{Math.Round(need2)}";
        if (Logged.Count < 100 && Logged.Add("fit" + sig))
        {
            if (need1 > 0.5f || need2 > 0.5f)
                Plugin.Logger.LogInfo($"Tactics page: bar too narrow – row 1 {need1:0} px, row 2 {need2:0} px too much" +
                    (picker != null && need1 > 0.5f ? $" (tactic picker now {picker.style.width.value.value:0} wide)." : "."));
        }
    }

    /// <summary>How much of a row's own children stick out past its own content box.</summary>
    private static float Overflow(VisualElement row)
    {
        if (row == null || !Shown(row)) return 0f;
        float wanted = 0f;
        for (int i = 0; i < row.hierarchy.childCount; i++)
        {
            var c = row.hierarchy[i];
            if (c.resolvedStyle.display != DisplayStyle.None)
                wanted += Content(c) + c.resolvedStyle.marginLeft + c.resolvedStyle.marginRight;
        }
        // This is the row's content box. For example, a row 800 wide with 10 + 10 padding and 1 +
        // 1 borders gives 778. Children wanting 800 then overflow by 22.
        float inner = row.layout.width - row.resolvedStyle.paddingLeft - row.resolvedStyle.paddingRight -
                      row.resolvedStyle.borderLeftWidth - row.resolvedStyle.borderRightWidth;
        return Math.Max(0f, wanted - inner);
    }

    /// <summary>
    /// The width a horizontal row's visible, in-flow children want, with its padding;
    /// anything else its laid-out width.
    /// </summary>
    private static float Content(VisualElement e)
    {
        // A row that is not horizontal, or has no children, counts at its laid-out width.
        // Absolutely placed children take no room in the flow, so they are skipped.
        if (e.resolvedStyle.flexDirection != FlexDirection.Row || e.hierarchy.childCount == 0) return e.layout.width;
        float w = e.resolvedStyle.paddingLeft + e.resolvedStyle.paddingRight;
        for (int i = 0; i < e.hierarchy.childCount; i++)
        {
            var c = e.hierarchy[i];
            if (c.resolvedStyle.display != DisplayStyle.None && c.resolvedStyle.position != Position.Absolute)
                w += c.layout.width + c.resolvedStyle.marginLeft + c.resolvedStyle.marginRight;
        }
        return w;
    }

    // ---------------------------------------------------------------- the cards-on layout

    /// <summary>
    /// Cards on: our view switch and tools (with the cards button) on the pitch card, FM's tactics
    /// bar fitted, FM's player list narrowed to <see cref="ColW"/> with all its columns and the room
    /// it gives up added to the pitch. Runs every slow pass; values are only written where off.
    /// </summary>
    private static void Apply(VisualElement pitch)
    {
        var setter = Up(pitch, x => x.name == "PitchesWidthStyleSetter", 30);
        var card = setter == null ? null : Named(setter, "pitch-variables").FirstOrDefault(Shown);
        if (card == null) return;
        var header = Up(card, x => Tree.ByClass(x, "tactics-nav-primary-actions-property-1-base") != null, 30);
        if (header != null) FitRows(header);

        // The view switch at the card's top left: one button per FM view, pressing FM's own.
        if (_views == null || _views.hierarchy.parent?.Pointer != card.Pointer)
        {
            _views?.RemoveFromHierarchy();
            _views = El("jm-tp-views", "jm-tp-views");
            _views.style.position = Position.Absolute;
            _views.style.flexDirection = FlexDirection.Row;
            foreach (var n in ViewNames)
            {
                var b = El("jm-tp-view-" + n, "jm-tp-view");
                b.Add(El("jm-tp-view-" + n + "-ic", "jm-tp-view__i"));
                b.Add(Text("jm-tp-view__t", ""));
                _views.Add(b);
            }
            card.hierarchy.Add(_views);
        }
        var words = ViewWords;
        for (int i = 0; i < ViewNames.Length; i++)
        {
            var mine = _views.hierarchy[i];
            var fm = Named(pitch.panel.visualTree, ViewNames[i]).FirstOrDefault(x => x.TryCast<SIButton>() != null && Shown(x));
            Icon(mine, fm, words[i]);
            mine.EnableInClassList("jm-tp-view--on", fm != null && fm.ClassListContains("buttongroup__button--active"));
            var label = mine.hierarchy[1].TryCast<Label>();
            if (label.text != words[i]) label.text = words[i];
        }
        // The tools at the card's top right, holding the cards button.
        if (_tools == null || _tools.hierarchy.parent?.Pointer != card.Pointer)
        {
            _tools?.RemoveFromHierarchy();
            _tools = El("jm-tp-tools", "jm-tp-tools");
            _tools.style.position = Position.Absolute;
            _tools.style.flexDirection = FlexDirection.Row;
            card.hierarchy.Add(_tools);
        }
        CardsButton(_tools);
        // Both bars sit BoxPad in from the card's sides, TopGap below its top edge.
        _views.style.left = _tools.style.right = BoxPad;
        _views.style.top = _tools.style.top = TopGap;

        // FM's player list: the nearest ancestor of the pitch's width setter holding it is the
        // pane set, and the list's pane the child of it that holds the list.
        if (_table == null || _table.panel == null || _tableHost == null || _tableHost.hierarchy.parent == null)
        {
            _table = _tableHost = null;
            var set = setter;
            for (int i = 0; i < 12 && _table == null && (set = set.hierarchy.parent) != null; i++)
                _table = Tree.Find(set, x => Tree.TypeName(x) == "StreamedTable" && Shown(x), 0);
            if (_table == null) return;
            _tableHost = Up(_table, x => x.hierarchy.parent?.Pointer == set.Pointer, 30) ?? _table;
            _paneSet = set.Pointer;
            _tableSig = 0;
        }
        var pitchPane = Up(setter, x => x.hierarchy.parent?.Pointer == _paneSet, 30);
        if (pitchPane == null || pitchPane.Pointer == _tableHost.Pointer) return;
        // FM's own widths, as remembered before ours were written.
        float fmPitch = PaneWidth(pitchPane), fmTable = PaneWidth(_tableHost), fmSetter = PaneWidth(setter);
        if (fmPitch < 1f || fmTable < 1f || fmSetter < 1f) return;
        _extraW = fmTable - ColW;
        Width(_tableHost, ColW);
        Width(pitchPane, fmPitch + _extraW);
        Width(setter, fmSetter + _extraW);
        Columns(_table);

        // One wheel notch moves the list by one row.
        if (_scroll == null || _scroll.panel == null)
        {
            GiveScroll();
            _scroll = Tree.Find(_table, x => x.TryCast<ScrollView>() != null, 0)?.TryCast<ScrollView>();
            if (_scroll != null) _scrollWas = _scroll.mouseWheelScrollSize;
        }
        var row = Tree.ByClass(_table, "streamed-table__row");
        var rowH = row == null ? 0f : row.layout.height;
        if (_scroll != null && rowH > 1f && Math.Abs(_scroll.mouseWheelScrollSize - rowH) > 0.5f) _scroll.mouseWheelScrollSize = rowH;
        if (Logged.Add("layout" + (int)_extraW))
            Plugin.Logger.LogInfo($"Tactics page: cards layout – player list {ColW:0} wide (FM {fmTable:0}), pitch {fmPitch + _extraW:0} wide (FM {fmPitch:0}), player column {_playerW:0}, {HiddenCols.Count} columns shown twice hidden.");
    }

    /// <summary>
    /// Which column is which, from the header words; the columns shown twice hidden, and the
    /// player column given what the others leave of <see cref="ColW"/>, in the header and every row.
    /// </summary>
    private static void Columns(VisualElement table)
    {
        var heads = Classed(table, "streamed-table__header");
        var rows = Classed(table, "streamed-table__row");
        // Nothing is read again while the header, the rows and the width stay the same.
        int sig = HashCode.Combine(heads.Count, rows.Count, rows.Aggregate(0L, (a, r) => a * 31 + r.Pointer), (int)table.layout.width);
        if (sig == _tableSig) return;
        _tableSig = sig;
        HiddenCols.Clear();
        _playerCol = _slotCol = -1;
        for (int i = 0; i < heads.Count; i++)
        {
            var word = (Bind.Plain(Tree.FirstText(heads[i])) ?? "").Trim().ToLowerInvariant();
            if (_playerCol < 0 && PlayerColumns.Contains(word)) _playerCol = i;
            else if (_slotCol < 0 && SlotColumns.Contains(word)) _slotCol = i;
            else if (DupColumns.Contains(word)) HiddenCols.Add(i);
        }
        float others = 0f;
        for (int i = 0; i < heads.Count; i++)
            if (i != _playerCol && !HiddenCols.Contains(i)) others += PaneWidth(heads[i]);
        _playerW = Math.Max(120f, ColW - others);
        var lines = new List<List<VisualElement>> { heads };
        foreach (var r in rows)
        {
            var cells = Tree.ByName(r, "DragObject") ?? r;
            var line = new List<VisualElement>();
            for (int i = 0; i < cells.hierarchy.childCount; i++)
                if (cells.hierarchy[i].ClassListContains("streamed-table__cell")) line.Add(cells.hierarchy[i]);
            lines.Add(line);
        }
        foreach (var line in lines)
            for (int i = 0; i < line.Count; i++)
            {
                Display(line[i], !HiddenCols.Contains(i));
                if (i == _playerCol) Width(line[i], _playerW);
            }
    }

    // ---------------------------------------------------------------- the cards menu

    /// <summary>
    /// Our cards button and its menu, made once and moved into <paramref name="parent"/> when they
    /// sit elsewhere. A click opens or closes the menu.
    /// </summary>
    private static void CardsButton(VisualElement parent)
    {
        if (parent == null) return;
        if (_button == null || _menu == null)
        {
            _button = El("jm-tp-kbtn", "jm-tp-kbtn");
            _button.Add(El("jm-tp-kbtn-ic", "jm-tp-kbtn__i"));
            _button.Add(Text("jm-tp-kbtn__t", Loc.T("Karten", "Cards")));
            _button.tooltip = Loc.T("Karten auf dem Feld", "Cards on the pitch");
            _menu = El("jm-tp-kmenu", "jm-tp-kmenu");
            _button.style.position = _menu.style.position = Position.Absolute;
            _menu.style.display = DisplayStyle.None;
            Hover.OnClick(_button, () =>
            {
                _open = !_open;
                Menu();
            });
        }
        if (_button.hierarchy.parent?.Pointer != parent.Pointer)
        {
            parent.Add(_button);
            parent.Add(_menu);
        }
        _button.EnableInClassList("jm-tp-kbtn--open", _open);
    }

    /// <summary>Shows or hides the menu; rebuilds its items only when a setting or the language changed.</summary>
    private static void Menu()
    {
        if (_menu == null) return;
        _menu.style.display = _open ? DisplayStyle.Flex : DisplayStyle.None;
        if (_button != null) _button.EnableInClassList("jm-tp-kbtn--open", _open);
        string key = $"{Loc.German}|{TacticsCards.SizeMode}|{TacticsCards.ShowStatus}|{TacticsCards.ShowStars}|{TacticsCards.ShowRoles}|{TacticsCards.KeeperAside}";
        // The menu is rebuilt only while open, and then only if the language or a setting changed,
        // or if it is empty. The key lists every value the items show.
        if (!_open || key == _menuKey && _menu.hierarchy.childCount > 0) return;
        _menuKey = key;
        // Clearing drops the old rows together with their click handlers.
        _menu.Clear();
        _menu.Add(Text("jm-tp-kmenu__h", Loc.T("Karten auf dem Feld", "Cards on the pitch")));
        Group(Loc.T("Größe", "Size"));
        Radio(TacticsCards.SizeMode == "auto", Loc.T("Normal", "Normal"), () => Plugin.TacticsSize.Value = "auto");
        Radio(TacticsCards.SizeMode == "large", Loc.T("Groß", "Large"), () => Plugin.TacticsSize.Value = "large");
        Radio(TacticsCards.SizeMode == "off", Loc.T("Aus – FMs Kacheln", "Off – FM’s tiles"), () => Plugin.TacticsSize.Value = "off");
        Group(Loc.T("Auf der Karte", "On the card"));
        Check(TacticsCards.ShowStatus, Loc.T("Zustand, Füße, Laune", "Condition, feet, morale"), () => Plugin.TacticsStatus.Value = !Plugin.TacticsStatus.Value);
        Check(TacticsCards.ShowStars, Loc.T("Sterne", "Stars"), () => Plugin.TacticsStars.Value = !Plugin.TacticsStars.Value);
        Check(TacticsCards.ShowRoles, Loc.T("Rollen", "Roles"), () => Plugin.TacticsRoles.Value = !Plugin.TacticsRoles.Value);
        Group(Loc.T("Torwart", "Keeper"));
        Radio(!TacticsCards.KeeperAside, Loc.T("In der Mitte", "In the middle"), () => Plugin.TacticsKeeper.Value = "middle");
        Radio(TacticsCards.KeeperAside, Loc.T("Links neben dem Tor", "Left of the goal"), () => Plugin.TacticsKeeper.Value = "left");
        _menu.Add(Text("jm-tp-kmenu__lnk", Loc.T("Stil und Hintergrund: im Karteneditor (Spielerprofil › Karte)", "Style and background: in the card editor (player profile › card)")));
    }

    private static Label Text(string cls, string text)
    {
        var l = new Label(text) { pickingMode = PickingMode.Ignore };
        l.AddToClassList(cls);
        return l;
    }

    private static void Group(string text) => _menu.Add(Text("jm-tp-kmenu__grp", text.ToUpperInvariant()));

    private static void Radio(bool on, string text, Action set) => Option(on, text, set, false);

    private static void Check(bool on, string text, Action set) => Option(on, text, set, true);

    private static void Option(bool on, string text, Action set, bool check)
    {
        var row = El(null, "jm-tp-opt");
        var mark = El(null, "jm-tp-opt__i");
        mark.EnableInClassList("jm-tp-opt__i--ck", check);
        mark.EnableInClassList("jm-tp-opt__i--on", on);
        row.Add(mark);
        row.Add(Text("jm-tp-opt__t", text));
        _menu.Add(row);
        Hover.OnClick(row, () =>
        {
            set();
            // "on" is the state at build time, so a checkbox logs the state it is switching to.
            Plugin.Logger.LogInfo($"Tactics cards: setting '{text}' {(check ? (on ? "off" : "on") : "chosen")}.");
            // Emptying the key forces Menu to rebuild, so the marks show the new setting at once.
            _menuKey = "";
            TacticsCards.Changed();
            Menu();
        });
    }

    private static VisualElement El(string name, params string[] classes)
    {
        var e = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        foreach (var c in classes) e.AddToClassList(c);
        return e;
    }

    public static void Frame()
    {
        if (!Enabled) return;
        // A click that lands outside the open menu closes it.
        if (_open && _menu != null && MouseInput.LeftPressed() &&
            MouseInput.InPanel(_menu, out var at) && !_menu.worldBound.Contains(at) &&
            !_button.worldBound.Contains(at)) { _open = false; Menu(); CardsButton(_button.hierarchy.parent); }
        // Keep the table's columns laid out while the pitch is up.
        if (_table != null && _table.panel != null && _pitch != null && _pitch.panel != null)
            Columns(_table);
    }

    /// <summary>
    /// The pane's width as FM laid it out, remembered per pane; else the width kept before
    /// we changed it; 0 while the pane has no width.
    /// </summary>
    private static float PaneWidth(VisualElement pane)
    {
        // Once a pane's width is stored, it is returned from then on, so our own width changes
        // never feed back into it. Before that, a numeric inline width Keep saved from FM beats
        // the current layout.
        if (FmWidths.TryGetValue(pane.Pointer, out var old)) return old;
        if (Kept.TryGetValue(pane.Pointer, out var o) && o.Width.keyword == StyleKeyword.Undefined && o.Width.value.value > 1f)
            return o.Width.value.value;
        float now = pane.layout.width;
        if (float.IsNaN(now) || now < 1f) return 0f;
        // The whole map is cleared past 200 panes to bound its size. Widths are measured afresh on
        // the next calls.
        if (FmWidths.Count > 200) FmWidths.Clear();
        FmWidths[pane.Pointer] = now;
        return now;
    }

    // ---------------------------------------------------------------- the player's rows
    // One player's row of the tactics table, its player dropdown, an icon class, and the
    // text of its Picked slot.

    /// <summary>
    /// The player's row in FM's list, by id (digits), read from the id probe of the row's face.
    /// The map is read afresh when the list changed, once a second, or when a row found has left.
    /// </summary>
    private static VisualElement RowOf(string id)
    {
        var table = _table ?? _lastTable;
        if (string.IsNullOrEmpty(id) || table == null || table.panel == null) return null;
        bool stale = _rowMapTable != table.Pointer || Time.unscaledTime - _rowMapAt > 1f;
        if (!stale && RowMap.TryGetValue(id, out var found))
        {
            if (found.panel != null) return found;
            stale = true;
        }
        if (!stale) return null;
        _rowMapTable = table.Pointer;
        _rowMapAt = Time.unscaledTime;
        RowMap.Clear();
        if (RowProbes.Count > 400) RowProbes.Clear();
        foreach (var row in Classed(table, "streamed-table__row"))
        {
            if (!RowProbes.TryGetValue(row.Pointer, out var probe) || probe == null || !Inside(probe, row))
                RowProbes[row.Pointer] = probe = Tree.FindOutside(row, x => x.name == "jm-probe"
                    && (Bind.PathOf(x) ?? "").EndsWith(".UniqueId", StringComparison.Ordinal), "jm-tlists", 0);
            var key = probe == null ? "" : new string((Bind.Value(probe) ?? "").Where(char.IsDigit).ToArray());
            if (key.Length > 0) RowMap[key] = row;
        }
        return RowMap.GetValueOrDefault(id);
    }

    internal static VisualElement Row(string id)
    {
        return RowOf(id);
    }

    /// <summary>The face element in a player's row. Null if there is none.</summary>
    internal static VisualElement RowFace(string id)
    {
        var row = RowOf(id);
        return row == null ? null : Tree.ByName(row, "jm-face");
    }

    internal static SIDropdown PlayerDropdown(string id)
    {
        var row = RowOf(id);
        var cell = row == null ? null : Tree.ByClass(row, "player-cell-button");
        var wrap = cell == null ? null : Up(cell, x => x.ClassListContains("buttons-hybrid-split-button"), 6);
        return wrap == null ? null : Tree.Find(wrap, x => x.TryCast<SIDropdown>() != null, 0)?.TryCast<SIDropdown>();
    }

    /// <summary>
    /// The first class in a player's row that starts with <paramref name="prefix"/>, if there
    /// is one. The element is remembered; a miss is remembered for a second.
    /// </summary>
    internal static string RowIcon(string id, string prefix)
    {
        var row = RowOf(id);
        if (row == null) return null;
        string found = null;
        // The cached element's classes are read again on each call, so a class FM changed is still
        // seen.
        if (RowIcons.TryGetValue((row.Pointer, prefix), out var c) && c != null && c.panel != null)
            foreach (var k in Tree.Classes(c)) if (k.StartsWith(prefix, StringComparison.Ordinal)) return k;
        // A miss is cached for one second, so rows without such an icon don't cause a tree walk on
        // every call.
        if (RowIconMiss.TryGetValue((row.Pointer, prefix), out var t) && Time.unscaledTime - t < 1f) return null;
        var icon = Tree.Find(row, x =>
        {
            foreach (var k in Tree.Classes(x))
                if (k.StartsWith(prefix, StringComparison.Ordinal)) { found = k; return true; }
            return false;
        }, 0);
        if (icon != null)
        {
            // Both caches are emptied outright past 600 entries, to bound their size.
            if (RowIcons.Count > 600) RowIcons.Clear();
            RowIcons[(row.Pointer, prefix)] = icon;
        }
        else
        {
            if (RowIconMiss.Count > 600) RowIconMiss.Clear();
            RowIconMiss[(row.Pointer, prefix)] = Time.unscaledTime;
        }
        return found;
    }

    /// <summary>The text of the Picked slot's own cell, if the row has one.</summary>
    internal static string SlotText(string id)
    {
        var row = RowOf(id);
        var pick = row == null ? null : Tree.ByName(row, "DragObject");
        if (pick == null) return null;
        // With no Picked column read from the header (_slotCol is -1), the first cell is used.
        // Only streamed-table__cell children are counted.
        int want = Math.Max(0, _slotCol);   // in the row's own cell order
        for (int i = 0, n = 0; i < pick.hierarchy.childCount; i++)
        {
            var c = pick.hierarchy[i];
            if (!c.ClassListContains("streamed-table__cell")) continue;
            if (n++ != want) continue;
            return Bind.Plain(Tree.FirstText(c));
        }
        return null;
    }

    /// <summary>Gives the page back and removes our button and menu.</summary>
    public static void RemoveAll()
    {
        GiveBackPage();
        // Each removal is tried on its own, so one failure doesn't stop the rest.
        foreach (var e in new[] { _button, _menu })
            try { e?.RemoveFromHierarchy(); } catch (Exception) { }
        _menu = null; _button = null; _open = false; _menuKey = "";
    }

    /// <summary>Give the scroll view its wheel step back.</summary>
    private static void GiveScroll()
    {
        // -1 means the wheel step was never changed, so nothing is written back.
        try { if (_scroll != null && _scroll.panel != null && _scrollWas >= 0f) _scroll.mouseWheelScrollSize = _scrollWas; }
        catch (Exception) { }
        _scroll = null; _scrollWas = -1f;
    }

    /// <summary>
    /// Put back what the mod changed on the page – styles, picking modes, the scroll step –
    /// and remove the mod's own parts of it.
    /// </summary>
    private static void GiveBackPage()
    {
        GiveScroll();
        // A failure on one element must not stop the others from being restored. Kept is then
        // cleared, so the next Keep saves FM's current values afresh.
        foreach (var o in Kept.Values) try { Give(o); } catch (Exception) { }
        Kept.Clear();
        foreach (var e in new[] { _views, _tools, _fixture })
            try { e?.RemoveFromHierarchy(); } catch (Exception) { }
        _fixture = null; _tools = null; _views = null;
        // Picking modes go back to what each element had before we changed them.
        foreach (var (p, was) in Passed) try { p.pickingMode = was; } catch (Exception) { }
        Passed.Clear();
        // The table is remembered before its reference is dropped.
        if (_table != null) _lastTable = _table;
        // Forgets the table, its signature and the pane set, so they are looked up afresh.
        _tableHost = null; _table = null; _tableSig = 0; _paneSet = IntPtr.Zero;
    }

    /// <summary>
    /// Cards off: switch FM's view to another one and, a moment later, back again, so FM
    /// rebuilds its pitch.
    /// </summary>
    private static void Rebuild(VisualElement pitch)
    {
        var tree = pitch.panel?.visualTree;
        if (tree == null) return;
        // The active button and one inactive one among FM's first three view buttons.
        SIButton back = null, alt = null;
        // Only the first three view names are searched, never "both". Back is the first shown
        // active button and alt the first shown inactive one.
        foreach (var n in ViewNames.Take(3))
            foreach (var e in Named(tree, n))
            {
                var b = e.TryCast<SIButton>();
                if (b == null || !Shown(e)) continue;
                if (e.ClassListContains("buttongroup__button--active")) { if (back == null) back = b; }
                else if (alt == null) alt = b;
            }
        if (back == null || alt == null)
        { Plugin.Logger.LogInfo("Tactics page: cards off – FM's view buttons not found, pitch not rebuilt."); return; }
        // Logs the pitch before the rebuild. Refresh logs it again afterwards, so the two entries
        // can be compared.
        Chain(pitch, "vorher");
        // The click back comes from Refresh, half a second later.
        alt.SimulateButtonClick(false); _back = back; _backAt = Time.unscaledTime + 0.5f;
        Plugin.Logger.LogInfo($"Tactics page: cards off – FM's view briefly set to '{alt.name}' and back to '{back.name}' so FM rebuilds its pitch.");
    }

    private static void Refresh()
    {
        if (_rebuildAt > 0f && Time.unscaledTime > _rebuildAt && _pitch != null)
        {
            // Cleared before the call, so a Rebuild that throws is not retried on every tick.
            _rebuildAt = -1f;
            try { Rebuild(_pitch); }
            catch (Exception e) { Plugin.Logger.LogWarning("Tactics page: rebuild – " + e.Message); }
        }
        // Then the click back, and the pitch logged again once FM has laid it out.
        if (_back != null && Time.unscaledTime > _backAt)
        {
            // Cleared before clicking, so FM's button is pressed back exactly once, even if the
            // click throws.
            var b = _back; _back = null;
            try { if (b.panel != null) b.SimulateButtonClick(false); } catch (Exception) { }
            _chainAt = Time.unscaledTime + 1.2f;
        }
        if (_chainAt > 0f && Time.unscaledTime > _chainAt && _pitch != null)
        { _chainAt = -1f; Chain(_pitch, "nachher"); }
    }

    /// <summary>
    /// Diagnostic: logs the pitch's ancestors with their sizes and inline styles, and the
    /// pitch's own children three levels down.
    /// </summary>
    private static void Chain(VisualElement pitch, string when)
    {
        var parts = new List<string>();
        int d = 0;
        // Goes at most 12 levels up and stops at PitchesWidthStyleSetter, which is included.
        for (var e = pitch; e != null && d < 12; e = e.hierarchy.parent, d++)
        {
            var s = e.style;
            parts.Add($"{Tree.TypeName(e)}#{e.name} {e.layout.width:0}×{e.layout.height:0} (w {ail(s.width)}, h {ail(s.height)}, maxH {ail(s.maxHeight)})");
            if (e.name == "PitchesWidthStyleSetter") break;
        }
        Plugin.Logger.LogInfo($"Tactics page ({when}): pitch chain " + string.Join(" < ", parts));
        var inner = new List<string>();
        void Down(VisualElement e, int depth)
        {
            // Goes three levels down. No new level is entered once more than 24 entries are
            // collected.
            if (depth > 3 || inner.Count > 24) return;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                // Our own jm- elements and the position layouts are left out.
                if ((c.name ?? "").StartsWith("jm-") || c.ClassListContains("tactics-position-layout")) continue;
                var s = c.style;
                inner.Add($"{new string('>', depth)}{Tree.TypeName(c)}#{c.name} {c.layout.x:0},{c.layout.y:0} {c.layout.width:0}×{c.layout.height:0} (w {ain(s.width)} h {ain(s.height)} top {ain(s.top)} mt {ain(s.marginTop)})");
                Down(c, depth + 1);
            }
        }
        Down(pitch, 1);
        Plugin.Logger.LogInfo($"Tactics page ({when}): in pitch " + string.Join(" | ", inner));
    }

    /// <summary>
    /// Cards off: the page is FM's own, with only our cards button in FM's look, placed at the
    /// pitch's lower left.
    /// </summary>
    private static void OnlyButton(VisualElement pitch)
    {
        // Searches up to 30 levels for the width setter, then takes its first shown pitch card.
        // With none, nothing is placed.
        var column = Up(pitch, x => x.name == "PitchesWidthStyleSetter", 30);
        var pitches = column == null ? null : Named(column, "pitch-variables").FirstOrDefault(Shown);
        if (pitches == null) return;
        CardsButton(pitches);
        _button.AddToClassList("jm-tp-kbtn--fm");   // FM's colours
        _menu.AddToClassList("jm-tp-kmenu--fm");    // FM's menu look

        // 8 px in from the pitch's lower left, in the pitch card's own units; the menu
        // sits above the button.
        var btnW = pitches.worldBound; float bs = pitches.layout.width > 1f ? btnW.width / pitches.layout.width : 1f;
        if (float.IsNaN(bs) || bs <= 0f) bs = 1f;
        var colW = pitch.worldBound;
        float wantLeft = (float)Math.Round((colW.x - btnW.x) / bs + 8f);
        float wantBottom = (float)Math.Round((btnW.yMax - colW.yMax) / bs + 8f);
        // Writes only when the position is off by more than 0.5 px, so an unchanged layout is not
        // written again on every tick. These inline values do not go through Keep, so GiveBackPage
        // does not restore them; the cards-on branch of Tick clears them.
        if (Math.Abs(_button.style.left.value.value - wantLeft) > 0.5f) _button.style.left = wantLeft;
        if (Math.Abs(_button.style.bottom.value.value - wantBottom) > 0.5f) _button.style.bottom = wantBottom;
        if (Math.Abs(_menu.style.left.value.value - wantLeft) > 0.5f) _menu.style.left = wantLeft;
        // The menu keeps the button's left and sits 36 units above its bottom.
        if (Math.Abs(_menu.style.bottom.value.value - (wantBottom + 36f)) > 0.5f) _menu.style.bottom = wantBottom + 36f;
    }
}
