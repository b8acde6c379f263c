using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>The card editor: a panel beside a season card (on the profile, in the start menu or in the card
/// archive), with a flip that shows the card's back.</summary>
internal static partial class CardEditor
{
    private const int MaxCoins = 5;
    private const int MaxBadges = 4;

    private static VisualElement _win, _side, _card, _page;
    private static ScrollView _scroll;
    private static List<string> _keys;
    private static string _exported;
    private static string _editKey, _ruleRole;
    /// <summary>The card back preview, a sibling of _win at the card's rect.</summary>
    private static VisualElement _back;
    private static bool _showBack;
    private static float _flipAt, _backCheck;
    private static float _scrollY;
    private static bool _focusLogged;
    // The start-menu card editor, over a sample card (key "start-sample").
    private static bool _start;
    private static VisualElement _startLayer;
    // The card archive's editor: a stored season card opened from the archive.
    private static bool _archive;
    private static VisualElement _archiveLayer;
    private static Showcase.Entry _archiveEntry;
    private static CardData _archiveData;
    private static int _startAt;
    private static CardData _startData;
    private static Rect _cardRect;                        // the card's rect, held while it flips
    private const float Half = 0.17f;                     // seconds, each leg of the rotation
    private static TextField _favBox;
    private static bool _showHidden;
    private static int _hiddenOnPage;
    private static string _inkTarget;
    private static HashSet<string> _folded;
    private const string TitleRule = "t:*";

    /// <summary>The club whose card list the editor is shown for: the archive's club while opened from the
    /// archive, else the band's club.</summary>
    private static string Club => _archive ? _archiveClub : ProfileLayout.BandClub;

    public static bool IsOpen => _win != null && _win.panel != null;
    /// <summary>The layer the editor is in, or null.</summary>
    internal static VisualElement Layer => IsOpen ? _win.hierarchy.parent : null;
    /// <summary>True while it is open as the start-menu card editor.</summary>
    public static bool IsStart => _start;
    /// <summary>True while it is open as the archive card editor.</summary>
    public static bool IsArchive => _archive && _win != null;
    /// <summary>The layers of the start-menu card editor.</summary>
    public static IEnumerable<VisualElement> StartRoots
    {
        get { if (_start && _startLayer?.panel != null) yield return _startLayer; }
    }

    /// <summary>Open / close for this card; 'layer' is the modal layer to put the editor in.</summary>
    public static void Toggle(VisualElement card, VisualElement layer)
    {
        // Any open editor is closed, even one for a different card. Opening for this card takes a
        // second call.
        if (IsOpen) Close();
        else        Open(card, layer);
    }

    /// <summary>Closes the editor and takes its layers down.</summary>
    public static void Close()
    {
        // CommitAll runs first, while the fields and panels it may read still exist. Fields are
        // cleared only at the end.
        CommitAll();
        try { 
            _win?.RemoveFromHierarchy(); 
            _side?.RemoveFromHierarchy(); 
            _startLayer?.RemoveFromHierarchy(); }
        catch (System.Exception) { }
        Hover.Modal.Remove(_win); Hover.Modal.Remove(_side); Hover.Modal.Remove(_startLayer);
        try { 
            _archiveLayer?.RemoveFromHierarchy(); } 
        catch (System.Exception) { }
        _start = false; _startLayer = null;
        _archive = false; _archiveLayer = null; _archiveEntry = null; _archiveData = null;
        try { 
            _back?.RemoveFromHierarchy(); } 
        catch (System.Exception) { }
        _back = null; _showBack = false;
        try { 
            // The flip's scale is cleared from the card, which may stay on screen after the editor
            // closes. _frontK is reset to match.
            if (_card != null) _card.style.scale = StyleKeyword.Null; } 
        catch (System.Exception) { }
        _frontK = 1;
        _cardRect = default; _backKey = "";
        _page = null; _card = null; _side = null; _win = null; _scroll = null;
        _note = ""; _exported = null; _editKey = null; Fields.Clear();
    }

    private static void Open(VisualElement card, VisualElement layer)
    {
        if (card == null || layer == null) return;
        var (data, keys) = PlayerCard.DataOf(card);   // only open for a styleable season card
        if (keys == null) return;
        // Close nulls _card and _keys, so the new card is assigned only after it.
        Close();
        Undo.Clear();
        // Frame closes the editor once the card's last key no longer equals _for.
        _card = card; _keys = keys; _for = keys.LastOrDefault() ?? "";
        _ruleRole = null;
        Window(layer);
        Draw(data);
        Place();
        Plugin.Logger.LogInfo($"Card editor opened ({_for}, licence {(CardLicense.Paid ? "yes" : "no")}).");
    }

    /// <summary>The editor panel and the side panel, added to 'layer' and made modal.</summary>
    private static void Window(VisualElement layer)
    {
        _win = El("jm-ed");
        _win.name = "jm-card-editor";
        _win.pickingMode = PickingMode.Position;
        _win.style.position = Position.Absolute;
        _side = El("jm-ed-side");
        _side.pickingMode = PickingMode.Position;
        _side.style.position = Position.Absolute;
        layer.Add(_side);
        layer.Add(_win);
        Hover.Modal.Add(_win);
        Hover.Modal.Add(_side);
    }

    /// <summary>The editor above a card on the start menu: the last save's best showcase cards, else a sample
    /// card. 'root' is the start menu's main container.</summary>
    public static void OpenStart(VisualElement root)
    {
        if (root == null) return;
        Close();
        Undo.Clear();
        var last = Showcase.Last();
        // A last save with an empty name gives no showcase, and the start menu falls back to the
        // sample card.
        var show = last != null && last.Save.Length > 0 ? Showcase.Read(last.Save) : null;
        _startCards = show == null ? new List<Showcase.Entry>() : Showcase.Best(show.Cards, 8);
        // The club name is only filled in when it is unset, never overwritten.
        if (string.IsNullOrEmpty(Career.ManagerClubName) && !string.IsNullOrEmpty(last?.Club))
            Career.ManagerClubName = last.Club;
        _start = true;
        _startAt = 0;
        _tab = "look";
        _scrollY = 0;
        _ruleRole = null;
        _startLayer = El("jm-ed-start");
        _startLayer.name = "jm-ed-start";
        Hover.OnClick(_startLayer, () => { });
        root.Add(_startLayer);
        StartCard();
        Window(_startLayer);                    // editor panel + side panel, after the card: they draw above it
        // The start layer is modal as well; Close removes it from Hover.Modal together with the
        // panels.
        Hover.Modal.Add(_startLayer);
        Draw(_startData);
        Place();
        Plugin.Logger.LogInfo($"Card editor opened in the start menu ({_startCards.Count} cards from '{last?.Save}', licence {(CardLicense.Paid ? "yes" : "no")}).");
    }

    /// <summary>The archive's card editor: the archive preview's card in the same editor the start menu's cards
    /// open in.</summary>
    public static void OpenArchive(VisualElement host, Showcase.Entry e, string club)
    {
        if (host == null || e == null || e.Keys == null || e.Keys.Count == 0) return;
        Close();
        Undo.Clear();
        _archive = true;
        _archiveEntry = e;
        _archiveClub = club ?? "";
        // This is a copy, so changes to _keys leave the entry's own list untouched.
        _keys = new List<string>(e.Keys);
        _for = _keys.LastOrDefault() ?? "";
        _ruleRole = null;
        _scrollY = 0;
        _archiveLayer = El("jm-ed-start");
        _archiveLayer.name = "jm-ed-archive";
        _archiveLayer.pickingMode = PickingMode.Position;
        Hover.OnClick(_archiveLayer, () => { });
        host.Add(_archiveLayer);
        ArchiveCard();
        Window(_archiveLayer);
        Draw(Data());
        Place();
        Plugin.Logger.LogInfo($"Card editor opened in the card archive ({_for}, licence {(CardLicense.Paid ? "yes" : "no")}).");
    }

    /// <summary>The card under edit built as the archive shows it; it replaces the previous card in the layer and
    /// supplies its data to the tabs.</summary>
    private static void ArchiveCard()
    {
        if (_archiveLayer == null || _archiveEntry == null) return;
        var card = CardArchive.Build(_archiveEntry, "jm-ed-archive-card", _archiveClub, out _archiveData);
        card.style.position = Position.Absolute;
        card.style.left = 40; card.style.top = 40;
        Hover.OnClick(card, () => { });
        _card?.RemoveFromHierarchy();
        // The card is inserted at 0, and Window adds the panels after it, so the panels draw above
        // it.
        _archiveLayer.Insert(0, card);
        _card = card;
        // The held rect is cleared so that Place takes the new card's rect instead of the previous
        // card's.
        _cardRect = default;
    }

    private static void StartCard()
    {
        if (_startLayer == null) return;
        // _startAt is clamped into the list. With no saved cards, the sample card is shown
        // instead.
        var entry = _startCards.Count > 0 ? _startCards[Math.Clamp(_startAt, 0, _startCards.Count - 1)] : SampleEntry();
        var card = CardArchive.Build(entry, "jm-ed-start-card", _startScope == "team" ? Career.ManagerClubName : "");
        card.style.position = Position.Absolute;
        card.style.left = 56; card.style.top = 96;
        Hover.OnClick(card, () => { });
        if (_card != null) { PlayerCard.Forget(_card); _card.RemoveFromHierarchy(); }
        _startLayer.Insert(0, card);              // behind the editor panel
        _card = card;
        // for the name check (CheckName)
        _startName = entry.Name ?? "";
        // The name check waits 0.35 s so that it reads bounds and resolved styles after layout has
        // run.
        _nameCheckAt = Time.unscaledTime + 0.35f;
        // A card with no keys falls back to "start-sample", so _for is never empty in the start
        // menu.
        _keys = entry.Keys.Count > 0 ? entry.Keys : new List<string> { "start-sample" };
        _for = _keys.LastOrDefault() ?? "";
        _startData = Showcase.DataOf(entry);
    }

    /// <summary>Runs once, shortly after the start card is built: if its name is not visible, logs why and resets
    /// the name's style.</summary>
    private static void CheckName()
    {
        if (_nameCheckAt < 0f || Time.unscaledTime < _nameCheckAt || _card == null) return;
        // The check is disarmed before any early return, so it runs once per built card.
        _nameCheckAt = -1f;
        var name = Tree.ByName(_card, "jm-name")?.TryCast<Label>();
        var band = Tree.ByName(_card, "jm-band");
        if (name == null || _startName.Length == 0) return;
        var r = name.worldBound;
        // The name counts as visible when it is at least 20×6 px, has text, and has colour alpha
        // and opacity above 0.05.
        if (name.resolvedStyle.display != DisplayStyle.None && name.resolvedStyle.visibility == Visibility.Visible
            && r.height >= 6f && r.width >= 20f && !string.IsNullOrEmpty(name.text)
            && name.resolvedStyle.color.a > 0.05f && name.resolvedStyle.opacity > 0.05f) return;
        var c = name.resolvedStyle.color;
        Plugin.Logger.LogWarning(
            $"Card editor: name of the preview card not visible – text '{name.text}', display {name.resolvedStyle.display}, " +
            $"visibility {name.resolvedStyle.visibility}, {r.width:0}×{r.height:0} at {r.x:0},{r.y:0}, font size {name.resolvedStyle.fontSize:0.#}, " +
            $"colour {c.r:0.##}/{c.g:0.##}/{c.b:0.##}/{c.a:0.##}, " +
            $"opacity {name.resolvedStyle.opacity:0.##}; band {(band == null ? "missing" : $"{band.worldBound.width:0}×{band.worldBound.height:0}, display {band.resolvedStyle.display}")}; " +
            $"parts {CardDesigns.PartsKey(CardStyles.Of(_card!).Parts)}, text colour {CardStyles.Of(_card!).Ink ?? "auto"}" +
            $" – being reset.");
        if (string.IsNullOrEmpty(name.text)) name.text = _startName.ToUpperInvariant();
        name.style.display = DisplayStyle.Flex;
        name.style.visibility = Visibility.Visible;
        // Null drops the inline values, so the stylesheet's size, height and opacity apply again.
        name.style.fontSize = StyleKeyword.Null; name.style.height = StyleKeyword.Null; name.style.opacity = StyleKeyword.Null;
        // Only a near-transparent colour is replaced; any other text colour is kept.
        if (c.a <= 0.05f) name.style.color = Color.white;
        if (band != null) band.style.display = DisplayStyle.Flex;
    }

    /// <summary>A sample card in the season card's shape, shown when there is no saved card to preview.</summary>
    private static Showcase.Entry SampleEntry()
    {
        return new Showcase.Entry
        {
            Name = Loc.T("Musterspieler", "Sample player"), Keys = new() { "start-sample" }, Tier = 3,
            Positions = new() { "ST (C)" },
            Data = new Showcase.CardDto { Tier = 3, Apps = 312, Goals = 141, Assists = 58,
                Seasons = 9, Avg = "7.21", Position = "ST (C)" },
        };
    }

    private static PageMemory.CardPref StartPref()
    {
        var all = CardDesigns.Data;
        string team = Career.ManagerClubName;
        // In team scope with no club name, or with no design for the club, dress is null and no
        // look is applied. Otherwise the design for all clubs is used.
        CardDesigns.Given teamOut, dress = _startScope == "team" && team.Length > 0 && all.Teams.TryGetValue(team, out teamOut)
            ? teamOut : _startScope == "team" ? null : all.All;
        var pref = new PageMemory.CardPref { FoilsOff = new(), FoilsOn = new() };
        if (dress?.Look != null) CardDesigns.Put(pref, dress.Look);
        pref.LookAt = long.MaxValue;
        return pref;
    }

    /// <summary>The data the tabs edit: the start menu's or the archive's card data, else the open card's own.</summary>
    private static CardData Data()
    {
        if (_start) return _startData;
        if (_archive) return _archiveData;
        return PlayerCard.DataOf(_card).Item1;
    }

    /// <summary>Run from the owner's Refresh loop: re-place while open, close when the open card is gone.</summary>
    public static void Frame()
    {
        if (_win == null) return;
        if (_start)
        {
            if (_win.panel == null || _startLayer?.panel == null) { Close(); return; }   // one of the two removed itself: take the rest back with it
            Place();
            Poll();
            CheckName();
            if (CardLicense.Version != _licenseVersion)
            {
                _licenseVersion = CardLicense.Version;
                Changed();
            }
            return;
        }
        if (_archive)
        {
            if (_win.panel == null || _archiveLayer?.panel == null || _card == null) { Close(); return; }
            Place();
            Poll();
            if (CardLicense.Version != _licenseVersion)
            {
                _licenseVersion = CardLicense.Version;
                Changed();
            }
            return;
        }
        // In the profile, the editor closes as soon as its card leaves the panel.
        if (_win.panel == null || _card == null || _card.panel == null) { Close(); return; }
        var keys = PlayerCard.DataOf(_card).Item2;
        if (keys == null || (keys.LastOrDefault() ?? "") != _for) { Close(); return; }
        Place();
        Poll();
        // A new or deleted licence redraws the editor.
        if (CardLicense.Version != _licenseVersion)
        {
            _licenseVersion = CardLicense.Version;
            Changed();
        }
    }

    // The editor panel stands off the card to the card's right; the side panel sits below the card.
    private static void Place()
    {
        var layer = _win.hierarchy.parent;
        // A card that has not been laid out yet has zero width and would place the panels at its
        // origin, so placing waits for the next frame.
        if (layer == null || _card.worldBound.width <= 0) return;
        var lb = layer.worldBound;
        // While flipping, the card's own rect changes size, which would drag the panel along: place against the
        // rect it had before the flip.
        if (_frontK >= 0.999f || _cardRect.width <= 0) _cardRect = _card.worldBound;
        var cb = _cardRect;                                        // the card in panel coordinates
        var ps = _win.panel?.visualTree;                           // the whole screen
        var screen = ps != null ? ps.worldBound : lb;
        // The editor panel starts 14 px right of the card and never above 8 px below the screen
        // top; its width and height have floors of 640 and 300, so on a narrow screen it runs past
        // the edge. With the card's right edge at 500 on a 1920-wide screen, x = 514 and w =
        // max(640, 1920 − 14 − 514) = 1392.
        float x = cb.xMax + 14f, y = Math.Max(screen.yMin + 8f, cb.yMin - 10f);
        float w = Math.Max(640f, screen.xMax - 14f - x);
        float h = Math.Max(300f, screen.yMax - 12f - y);

        // Set takes coordinates relative to the layer, so the layer's world origin is subtracted.
        Set(_win, x - lb.xMin, y - lb.yMin, w, h);
        // The side panel, just below the card.
        float sx = cb.xMin - 6f, sy = cb.yMax + 10f;
        // The side panel starts 6 px left of the card and is 12 px wider than it, so it overhangs
        // by 6 px on each side. It is at least 200 px wide.
        float sw = Math.Max(200f, cb.width + 12f), sh = Math.Max(120f, screen.yMax - 12f - sy);
        Set(_side, sx - lb.xMin, sy - lb.yMin, sw, sh);
        PlaceBack(layer, lb, cb);
    }

    /// <summary>The in ease the card does its flips with (EaseIn(t) = t²).</summary>
    private static float EaseIn(float x) { x = Math.Clamp(x, 0f, 1f); return x * x; }
    /// <summary>The out ease the card does its flips with (EaseOut(t) = 1 − (1 − t)²).</summary>
    private static float EaseOut(float x) { x = Math.Clamp(x, 0f, 1f); return 1f - (1f - x) * (1f - x); }
    /// <summary>Sets the front card's horizontal scale for the flip, only when it changed.</summary>
    private static void Front(float k)
    {
        _frontK = k;
        if (_card == null) return;
        // The scale is also written when a keyword is set, such as Null after Close, so a value
        // that matches but was cleared is put back. The scale never goes below 0.01, so at k = 0
        // the card is squeezed to a sliver rather than given a zero scale.
        if (Math.Abs(_card.style.scale.value.value.x - k) > 0.001f || _card.style.scale.keyword != StyleKeyword.Undefined)
            _card.style.scale = new StyleScale(new Scale(new Vector3(Math.Max(0.01f, k), 1f, 1f)));
    }

    private static void PlaceBack(VisualElement layer, Rect lb, Rect cb)
    {
        // A flip to the back takes two legs of Half seconds. In the first leg the front narrows as
        // 1 − (t/Half)² and the back is hidden. In the second leg the back widens as EaseOut. At t
        // = 0.085 the front is at 0.75; at t = 0.255 the back is at 0.75.
        float now = Time.realtimeSinceStartup, t = now - _flipAt;
        if (!_showBack)
        {
            // The flip to the front reverses the flip to the back: the back narrows and stays
            // visible for the first leg, then the front widens. It runs 0.34 s in all, after which
            // the back is removed.
            if (_back != null && t < Half + Half)
            {
                float backS = 1f - EaseIn(t / Half);
                _back.style.scale = new StyleScale(new Scale(new Vector3(Math.Max(0.01f, backS), 1f, 1f)));
                _back.style.visibility = t < Half ? Visibility.Visible : Visibility.Hidden;
                Front(t < Half ? 0f : EaseOut((t - Half) / Half));
                Set(_back, cb.xMin - lb.xMin, cb.yMin - lb.yMin, cb.width, cb.height);
                return;
            }
            if (_back != null) { _back.RemoveFromHierarchy(); _back = null; _backKey = ""; }
            // Full scale is only written once, when the front is not already at 1, so the settled
            // state does not rewrite the style every frame.
            if (_frontK != 1 || (_card != null && _card.style.scale.keyword == StyleKeyword.Undefined
                                 && Math.Abs(_card.style.scale.value.value.x - 1f) > 0.001f)) Front(1);
            return;
        }
        // out: the front scales down while the other side grows in
        Front(t < Half ? 1f - EaseIn(t / Half) : 0f);
        {
            if (_back == null || now >= _backCheck)       // rebuilt at most twice a second, keyed for changes
            {
                _backCheck = now + 0.5f;
                var bi = BackInfo();
                // The width and height are rounded to whole pixels, so only a real change in size,
                // back, club, colours or licence rebuilds the back.
                string key = $"{bi.Back}|{bi.Tier}|{bi.Club}|{bi.ClubId}|{ColorUtility.ToHtmlStringRGB(bi.C1)}{ColorUtility.ToHtmlStringRGB(bi.C2)}" +
                             $"|{cb.width:0}x{cb.height:0}|{CardLicense.Paid}";
                if (_back == null || key != _backKey)
                {
                    _back?.RemoveFromHierarchy();
                    _back = CardBack.Build(bi, cb.width, cb.height);
                    _back.style.position = Position.Absolute;
                    int i = layer.IndexOf(_win);
                    // If the panel is not found, IndexOf gives −1 and the back goes in at index 0.
                    layer.Insert(Math.Max(0, i), _back);      // under the editor panel, over the front card
                    // _backKey is empty only before the first build since Close, so the back is
                    // logged once per opening.
                    if (_backKey.Length == 0)
                        Plugin.Logger.LogInfo($"Card back shown: {bi.Back}, tier {bi.Tier}, club '{bi.Club}' ({bi.ClubId}).");
                    _backKey = key;
                }
            }
            Set(_back, cb.xMin - lb.xMin, cb.yMin - lb.yMin, cb.width, cb.height);
            var slam = t < Half ? 0f : EaseOut((t - Half) / Half);
            _back.style.visibility = t < Half ? Visibility.Hidden : Visibility.Visible;
            if (Math.Abs(_back.style.scale.value.value.x - slam) > 0.001f)
                _back.style.scale = new StyleScale(new Scale(new Vector3(Math.Max(0.01f, slam), 1f, 1f)));
        }
    }
}
