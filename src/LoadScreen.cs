using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using FM.UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Picture, good sides and your card in the ProcessingPanel while a save is loaded.
///
/// The panel is built when the game wants to load - Save button, save list, overnight
/// save, Continue on the menu - so its background element is the hook; that also covers
/// saves not started from the start screen. Everything goes in once, the rest only places
/// and fits: FM's load box goes to the bottom right with the middle as the empty strip
/// between box and picture, and the fact card, the license and the link reach up there.
/// </summary>
internal static class LoadScreen
{
    /// <summary>Every element the load screen added, for the hover check.</summary>
    internal static IEnumerable<VisualElement> HoverRoots
    {
        // Yields only while the layer is attached. Otherwise the sequence is empty.
        get { if (_layer?.panel != null) { yield return _layer; } }
    }

    public static void Tick()
    {
        VisualElement panel = null;
        foreach (VisualElement p in Panels.FindAll("ProcessingPanel"))
        {
            // Only the load-game ProcessingPanel counts. It must be attached, wider than 100 px
            // and carry the load-game class, so other processing panels leave the layer alone.
            if (p.panel != null && p.worldBound.width > 100f && p.ClassListContains("panel-load-game-style-bar")) { panel = p; break; }
        }
        // With no such panel left, everything added is torn down so FM's box, its hidden parts and
        // the tile background return.
        if (panel == null) { if (_layer != null) { Drop(); } return; }

        VisualElement background = Up(panel, "panel_root");
        VisualElement bg = background?.Q("Background");
        if (bg == null) { return; }
        string club = (Bind.Plain(Tree.Text(Tree.ByName(background, "TeamName"))) ?? "").Trim();
        var fileTexts = Tree.Texts(Tree.ByName(background, "SavedGameFile"));
        // The rebuild key joins the native pointer of the Background element, the save-file texts
        // and the club name. A freshly built panel with identical texts still gets a new layer,
        // and so does a change of save or club on the same panel.
        string key = bg.Pointer + "|" + string.Join("/", fileTexts) + "|" + club;
        // Also rebuilds when the layer was detached, for example when FM threw its panel away.
        if (_layer == null || _layer.panel == null || _for != key) { Build(bg, panel, fileTexts, club, key); }
        if (_layer == null) { return; }

        PlaceFmBox();
        Stadium();
        Mk.UpdateLicense(_lic);

        float now = Time.unscaledTime;
        // Timers are zeroed on every build, so the first tick shows card 0 and tip 0 at once.
        // After that a card changes every 6 s and a tip every 7 s. With 5 cards, the sixth call
        // shows card 0 again, because ShowCard takes the index modulo the count.
        if (_best.Count > 0 && now >= _nextCard) { _nextCard = now + 6f; ShowCard(_shown++); }
        if (now >= _nextTip) { _nextTip = now + 7f; ShowTip(_tipAt++); }

        if (_cardBox != null && _card != null)
        {
            // A new card is built at opacity 0 and is only made opaque once this call returns
            // true. This keeps it from appearing at its oversized first-pass size.
            if (StartScreen.Fit(_cardBox, _card, ref _cardsN, () => { }, 1.9f, false))
            { if (_card.style.opacity.value < 1f) { _card.style.opacity = 1f; } }
        }
        Stack();
        Overlaps();
    }

    /// <summary>The middle and the right stack sit just above the load box's top edge, shown only where there is room.</summary>
    private static void Stack()
    {
        if (_panel == null || _panel.panel == null || _layer == null) { return; }
        Rect b = _panel.worldBound;
        Rect o = _layer.worldBound;
        if (b.width < 10f || o.height < 10f) { return; }
        // This is the offset from the layer's bottom to the top of FM's box, plus a 24 px gap.
        // Example: layer bottom 1080 and box top 900 give 180 + 24 = 204, so each stack's bottom
        // edge sits at 876.
        float bottom = Mathf.Round(o.yMax - b.yMin + 24f);
        foreach (VisualElement stack in new[] { _mid, _right })
        {
            if (stack == null) { continue; }
            // Top goes to Auto so that bottom alone decides the position. Both values are written
            // only on change because this runs every tick.
            if (stack.style.top.keyword != StyleKeyword.Auto) { stack.style.top = StyleKeyword.Auto; }
            if (Math.Abs(stack.style.bottom.value.value - bottom) > 0.5f) { stack.style.bottom = bottom; }
            // A stack is shown only if its top edge stays at least 200 px below the layer's top.
            // Example: box top 900, stack height 500 and layer top 0 give 376 ≥ 200, so it is
            // visible.
            Visibility v = b.yMin - 24f - stack.layout.height >= o.yMin + 200f ? Visibility.Visible : Visibility.Hidden;
            if (stack.style.visibility.value != v) { stack.style.visibility = v; }
        }
    }

    private static readonly List<VisualElement> Hidden = new List<VisualElement>();
    private static string _for = "";
    private static List<Showcase.Entry> _best = new List<Showcase.Entry>();
    private static int _cardsN = 1;

    private static VisualElement Up(VisualElement e, string name)
    {
        for (VisualElement p = e; p != null; p = p.hierarchy.parent) { if (p.name == name) { return p; } }
        return null;
    }

    private static VisualElement _layer, _bg, _card, _cardBox, _mid, _tip, _right, _lic, _panel, _wrap, _background;
    private static int _shown, _tipAt;
    private static float _nextCard, _nextTip;
    private static bool _told, _toldOverlap, _toldPlace;
    private static Showcase.ShowFile _file;

    // The layer goes in right behind FM's tile background, which is faded out: picture,
    // brand and club name, the card deck, the middle with fact and tip, license and link.
    private static void Build(VisualElement background, VisualElement panel, List<string> fileTexts, string team, string key)
    {
        Drop();
        _for = key;
        _panel = panel;
        _background = background;
        _file = Showcase.Find(fileTexts, team);
        _best = Showcase.Own(_file, 5);
        // The team name read from the screen wins, and the save file's club is only the fallback.
        string club = team.Length > 0 ? team : _file?.Club ?? "";
        // The second and third file texts become save and season. Missing ones stay empty and are
        // dropped from the subtitle.
        string save = fileTexts.Count > 1 ? Bind.Plain(fileTexts[1]) ?? "" : "";
        string season = fileTexts.Count > 2 ? Bind.Plain(fileTexts[2]) ?? "" : "";

        _layer = Mk.El("jm-load");
        _layer.name = "jm-load";
        _bg = Mk.El("jm-load__bg", "jm-start-bg");
        _layer.Add(_bg);
        _layer.Add(Mk.El("jm-load__veil"));

        var head = Mk.El("jm-load__head");
        var logo = Mk.El("jm-start-brand");
        logo.Add(Mk.Logo("jm-start-brand__logo"));
        logo.Add(Mk.Lbl("KICK", "jm-start-brand__a"));
        logo.Add(Mk.Lbl("STAR", "jm-start-brand__b"));
        logo.Add(Mk.Lbl(" JOURNEYMAN", "jm-start-brand__a"));
        head.Add(logo);
        var who = Mk.El("jm-load__who");
        // The crest is added only for a positive numeric club id. An empty or non-numeric id skips
        // it.
        if (int.TryParse(_file?.ClubId, out int clubId) && clubId > 0)
        {
            VisualElement crest = Mk.El("jm-load__crest");
            try
            {
                VisualElement c = FmImages.Club(clubId, "jm-load__crest-img");
                if (c != null) { crest.Add(c); }
            }
            catch (Exception) { }
            who.Add(crest);
        }
        var names = Mk.El("jm-load__names");
        if (club.Length > 0) { names.Add(Mk.Lbl(club, "jm-load__club")); }
        _subParts = new[] { save, season };
        _sub = Mk.Lbl(string.Join(" · ", _subParts.Where(x => x.Trim().Length > 0)), "jm-load__save");
        names.Add(_sub);
        who.Add(names);
        head.Add(who);
        _layer.Add(head);

        // The deck under the name, above the picture: the cards that keep changing.
        if (_best.Count > 0)
        {
            _cardBox = Mk.El("jm-load__cards");
            _layer.Add(_cardBox);
            var captionBox = Mk.El("jm-load__caption");
            captionBox.Add(Mk.Lbl(Loc.T("Karte deiner Karriere", "Card of your career"), "jm-load__caption-t"));
            captionBox.Add(Mk.Lbl(Loc.T("die besten Karten dieses Spielstands im Wechsel (höchste Stufe, dann meiste Saisons unter dir)",
                                        "the best cards of this save in turn (highest tier, then most seasons under you)"), "jm-load__caption-s"));
            _layer.Add(captionBox);
        }

        _mid = Mk.El("jm-load__mid");
        if (Fact() is { } fact) { _mid.Add(fact); }
        _tip = Mk.El("jm-load__tip");
        _mid.Add(_tip);
        _layer.Add(_mid);

        // License and link on the right.
        _right = Mk.El("jm-load__right");
        _lic = Mk.LicenseBox("jm-load-lic");
        _right.Add(_lic);
        // The link block appears only for a feed link whose URL contains "journeybook". Otherwise
        // the right stack holds only the license.
        var link = Feed.Links.FirstOrDefault(l => l.Url.Contains("journeybook"));
        if (link != null)
        {
            var jb = Mk.El("jm-start-link", "jm-load__link");
            jb.Add(Mk.Icon(link.Icon, link.Colour, new Color(.30f, .20f, .45f), "jm-start-link__icon"));
            var text = Mk.El("jm-start-link__text");
            text.Add(Mk.Lbl(link.Title, "jm-start-link__title"));
            text.Add(Mk.Lbl(link.Text + " – skinmaker.example", "jm-start-link__sub"));
            jb.Add(text);
            // The URL is copied into a local for the click handler to capture.
            string u = link.Url;
            Hover.OnClick(jb, () => Mk.Open(u));
            _right.Add(jb);
        }
        _layer.Add(_right);

        // The layer goes right after the first tile-background child, which is faded to 0. With no
        // such child it goes in at index 0.
        int at = 0;
        for (int i = 0; i < background.hierarchy.childCount; i++)
        {
            if (background.hierarchy[i].ClassListContains("menu-tile-background"))
            { background.hierarchy[i].style.opacity = 0f; at = i + 1; break; }
        }
        background.hierarchy.Insert(at, _layer);
        _nextCard = _nextTip = 0f;
        _stadiumFor = null;
        // _told and _toldOverlap are never reset in Drop, so these lines log once per session.
        // _toldPlace is reset on each Drop.
        if (!_told)
        {
            _told = true;
            Plugin.Logger.LogInfo($"Load screen: save '{save}', club '{team}' - card copies {(_file != null ? $"from '{_file.Save}' ({_file.Cards.Count}, club ID {(_file.ClubId.Length > 0 ? _file.ClubId : "unknown")})" : "none")}.");
        }
    }

    /// <summary>A random card of this save with games: the player's line and four numbers.</summary>
    private static VisualElement Fact()
    {
        // Only cards with at least one game are used. If none qualify there is no fact card, and
        // the middle holds only the tip.
        List<Showcase.Entry> played = _file?.Cards.Where(c => c.Data.Apps > 0).ToList();
        if (played == null || played.Count == 0) { return null; }
        // The upper bound is exclusive for ints, so every index from 0 to Count-1 can be picked.
        Showcase.Entry pick = played[UnityEngine.Random.Range(0, played.Count)];
        Showcase.CardDto data = pick.Data;
        bool german = Plugin.German;
        var box = Mk.El("jm-load__fact");
        box.Add(Mk.Lbl(Loc.T("WUSSTEST DU?", "DID YOU KNOW?"), "jm-load__fact-k"));
        var line = Mk.El("jm-load__fact-line");
        // For keepers, Goals is shown as clean sheets.
        string scored = data.Keeper
            ? (german ? $"{data.Goals} Spiele zu null" : $"{data.Goals} clean sheets")
            : (german ? $"{data.Goals} Tore" : $"{data.Goals} goals");
        string under = data.MineSeasons <= 0 ? "."
            : german ? $" – {data.MineSeasons} {(data.MineSeasons == 1 ? "Saison" : "Saisons")} davon unter dir."
            : $" – {data.MineSeasons} {(data.MineSeasons == 1 ? "season" : "seasons")} of it under you.";
        line.Add(Mk.Lbl(pick.Name, "jm-load__fact-name"));
        line.Add(Mk.Lbl(german ? $" hat in seiner Karriere {data.Apps} Spiele und {scored}{under}" : $" has {data.Apps} games and {scored} in his career{under}", "jm-load__fact-text"));
        box.Add(line);
        var nums = Mk.El("jm-load__fact-nums");
        void Num(string v, string label)
        {
            var num = Mk.El("jm-load__fact-num");
            num.Add(Mk.Lbl(v, "jm-load__fact-v"));
            num.Add(Mk.Lbl(label, "jm-load__fact-l"));
            nums.Add(num);
        }
        Num(data.Apps.ToString(), Loc.T("Spiele", "Games"));
        // A dash appears only when goals are both unknown and zero. A known zero shows "0".
        Num(data.GoalsKnown || data.Goals > 0 ? data.Goals.ToString() : "–", data.Keeper ? Loc.T("Zu null", "Clean sheets") : Loc.T("Tore", "Goals"));
        Num(data.Avg ?? "–", Loc.T("Ø Note", "Avg. rating"));
        Num(data.MineSeasons.ToString(), Loc.T("Saisons unter dir", "Seasons under you"));
        box.Add(nums);
        box.Add(Mk.Lbl(Loc.T("Aus den Karten, die sich der Skin zu diesem Spielstand gemerkt hat – bei jedem Laden ein anderer.",
                             "From the cards the skin kept for this save – another one each time you load."), "jm-load__fact-note"));
        return box;
    }

    private static string[] _subParts = System.Array.Empty<string>();
    /// <summary>The save the stadium picture was last chosen for.</summary>
    private static string _stadiumFor;
    private static Label _sub;

    /// <summary>
    /// The club's stadium behind the load boxes, over the skin's artwork.
    ///
    /// The save file keeps the club id, so the shipped club/stadium table and the player's
    /// graphics folder give the photo.
    /// </summary>
    private static void Stadium()
    {
        // This runs every tick but does its work once per key. While either index is not ready it
        // returns early and retries on the next tick.
        if (_bg == null || _stadiumFor == _for) { return; }
        string id = _file?.ClubId ?? "";
        // With no club id the skin's start photo is kept, and the key is marked done so this is
        // logged once.
        if (id.Length == 0)
        {
            _stadiumFor = _for;
            Plugin.Logger.LogInfo("Load screen: club ID unknown - skin's start photo as background.");
            return;
        }
        if (!GraphicsIndex.Ready) { GraphicsIndex.StartBuilding(); return; }
        if (!StadiumTable.Ready) { return; }
        _stadiumFor = _for;
        string stadium = StadiumTable.OfClub(id);
        var paths = new List<string>();
        // Candidate paths are listed stadium-first, then by club id under club/ and team/.
        if (stadium.Length > 0) { foreach (string kind in new[] { "background", "stadium", "picture" }) { paths.Add("stadium/" + stadium + "/" + kind); } }
        foreach (string p in new[] { "club/{0}/background", "club/{0}/stadium", "team/{0}/background", "team/{0}/stadium" })
            { paths.Add(string.Format(p, id)); }
        Texture2D photo = GraphicsIndex.Picture(paths);
        // No stadium picture in the graphics folder: the skin's drawn stadium instead.
        bool drawn = false;
        if (photo == null) { photo = GraphicsIndex.Fallback(); drawn = photo != null; }
        if (photo != null)
        {
            // The class is dropped only when some picture was found. Otherwise the skin's start
            // photo stays.
            _bg.RemoveFromClassList("jm-start-bg");
            _bg.style.backgroundImage = new StyleBackground(photo);
        }
        string name = StadiumTable.NameOfStadium(stadium);
        if (_sub != null && name.Length > 0)
        { _sub.text = string.Join(" · ", new[] { name }.Concat(_subParts).Where(x => x.Trim().Length > 0)); }
        Plugin.Logger.LogInfo($"Load screen: stadium {(stadium.Length > 0 ? stadium + " (" + name + ")" : "unknown")} of club {id} - {(photo == null ? "no picture, skin's start photo" : drawn ? "no picture in the graphics folder, skin's drawn stadium" : $"picture {photo.width}×{photo.height}")}.");
    }

    private static void ShowCard(int i)
    {
        if (_cardBox == null || _best.Count == 0) { return; }
        // The old card's scale and full opacity carry over, so a swap does not shrink or hide a
        // card that already fits.
        var scale = _card?.style.scale ?? new StyleScale(StyleKeyword.Null);
        bool wasFull = _card != null && _card.style.opacity.value >= 1f;
        _cardBox.Clear();
        _card = Mk.El("jm-load__card-in");
        _card.style.scale = scale;
        _card.style.opacity = wasFull ? 1f : 0f;
        _card.Add(CardArchive.Build(_best[i % _best.Count], "jm-load-card", _file?.Club ?? ""));
        Mk.NoPicking(_card);
        _cardBox.Add(_card);
        // It fades in once it fits (see Fit) - drawn at its oversized first-pass height it
        // would stay bigger-looking for a moment.
    }

    // The tips shown in turn under the fact card.
    private static readonly (string De, string En)[] Tips =
    {
        ("Der Stift neben der Profilkarte öffnet den Karteneditor: Abzeichen, Foils und Position der Karte.", "The pen beside the profile card opens the card editor: badges, foils and the card's position."),
        ("Drei Abzeichen einer Stufe sichern die Karte in dieser Stufe – ein Gold und zwei Silber geben Silber.", "Three badges of a tier secure that card tier – one gold and two silver make silver."),
        ("Fährst du in FMs Listen über ein Spielerbild, zeigt das Popup die ganze Karte.", "Hover over a player's picture in FM's lists and the popup shows the whole card."),
        ("Stadionbilder kommen aus deinem Grafikordner – mit einem Stadionpaket hat jedes Spiel sein Stadion.", "Stadium pictures come from your graphics folder – with a stadium pack every match shows its ground."),
        ("{key} schaltet alles vom Skin aus und wieder an.", "{key} switches everything of the skin off and on again."),
        ("Karten lassen sich als .lcard-Datei speichern und ins Sammelkartenheft legen.", "Cards can be saved as .lcard files and put into the Trading Card Album."),
    };

    private static void ShowTip(int i)
    {
        if (_tip == null) { return; }
        _tip.Clear();
        // "{key}" becomes the name of the toggle key.
        var (de, en) = Tips[i % Tips.Length];
        _tip.Add(Mk.Lbl("?", "jm-load__tip-icon"));
        var t = Mk.El("jm-load__tip-text");
        t.Add(Mk.Lbl(Loc.T("Tipp", "Tip"), "jm-load__tip-k"));
        t.Add(Mk.Lbl(Loc.T(de, en).Replace("{key}", KeyCheck.Name(Plugin.ToggleKey.Value)), "jm-load__tip-v"));
        _tip.Add(t);
    }

    /// <summary>
    /// The card deck is hidden, with its caption, where it lands on FM's own box.
    /// Display:none only, so every number there keeps ticking in the game.
    /// </summary>
    private static void Overlaps()
    {
        if (_panel == null || _panel.panel == null) { return; }
        Rect fm = _panel.worldBound;
        if (fm.width < 10f) { return; }
        foreach (VisualElement side in new[] { _cardBox })
        {
            // A box that is already hidden is skipped, so once hidden the deck stays hidden until
            // the next build.
            if (side == null || side.resolvedStyle.display == DisplayStyle.None) { continue; }
            Rect b = side.worldBound;
            if (b.width < 2 || b.height < 2 || !b.Overlaps(fm)) { continue; }
            side.style.display = DisplayStyle.None;
            if (side == _cardBox)
            {
                VisualElement caption = Tree.ByClass(_layer, "jm-load__caption");
                if (caption != null) { VisualElementDisplay.SetDisplay(caption, false); }
            }
            if (!_toldOverlap)
            {
                _toldOverlap = true;
                Plugin.Logger.LogInfo($"Load screen: part over FM's box hidden ({(side == _tip ? "tip" : side == _lic ? "full version" : side == _cardBox ? "card" : side == _mid ? "middle" : "right")}, FM's box {fm.x:0},{fm.y:0} {fm.width:0}×{fm.height:0}).");
            }
        }
    }

    /// <summary>FM's load box into the bottom right - its own size, a band along the bottom.</summary>
    private static void PlaceFmBox()
    {
        if (_panel == null || _panel.panel == null) { return; }
        // FM sizes its box by Length.Percent of its wrapper, not of the panel, so the wrapper
        // is the one placed: box at the right end, the panel across its full width.
        if (_wrap == null)
        {
            _wrap = _panel.hierarchy.parent;
            // The panel itself is placed when its parent is the background or missing.
            if (_wrap == null || _wrap == _background) { _wrap = _panel; }
        }
        _wrap.style.position = Position.Absolute;
        // Offsets are relative to the containing element. On 1920 px that gives left 600 px and
        // right 60 px, a 1260 px band 56 px above the bottom.
        _wrap.style.left = Length.Percent(31.25f);
        _wrap.style.right = Length.Percent(3.125f);
        _wrap.style.bottom = 56f;
        // The panel fills the wrapper only when the wrapper is a separate element.
        if (_wrap != _panel) { _panel.style.width = Length.Percent(100f); }
        else { _panel.style.width = StyleKeyword.Auto; }
        foreach (VisualElement heading in _panel.Query("HeaderText").Build().ToList()) { Hide(heading); }
        // The chart line above the box: a custom element without classes or text.
        var all = _panel.Query().Build().ToList();
        for (int i = 0; i < all.Count; i++)
        { if (Tree.TypeName(all[i]).Contains("StreamedObjectList")) { Hide(all[i]); } }
        if (!_toldPlace && _panel.worldBound.width > 100f)
        {
            _toldPlace = true;
            Rect fm = _panel.worldBound;
            Plugin.Logger.LogInfo($"Load screen: FM's box at the bottom right at {fm.x:0},{fm.y:0} {fm.width:0}×{fm.height:0} (hidden: {Hidden.Count} - heading, penalty-taker list).");
        }
    }

    /// <summary>Display:none only - no absolute position over FM's widget, no clicks stolen from it.</summary>
    private static void Hide(VisualElement e)
    {
        // Elements that are already hidden are neither touched nor recorded, so Drop never
        // un-hides what FM hid itself and Hidden holds no duplicates.
        if (e == null || e.style.display.value == DisplayStyle.None) { return; }
        e.style.display = DisplayStyle.None;
        Hidden.Add(e);
    }

    private static void Drop()
    {
        // Each part of teardown swallows errors, so the fields below are cleared even if FM's
        // elements are already gone.
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        try
        {
            // The box back to FM's own place, the hidden elements and the tile background back.
            if (_wrap != null) { _wrap.style.position = StyleKeyword.Null; _wrap.style.left = _wrap.style.right = _wrap.style.bottom = StyleKeyword.Null; }
            if (_panel != null) { _panel.style.width = StyleKeyword.Null; }
            // StyleKeyword.Null hands display back to the stylesheet instead of forcing a value.
            foreach (VisualElement e in Hidden) { e.style.display = StyleKeyword.Null; }
            if (_background != null)
            { for (int i = 0; i < _background.hierarchy.childCount; i++) { if (_background.hierarchy[i].ClassListContains("menu-tile-background")) { _background.hierarchy[i].style.opacity = StyleKeyword.Null; } } }
        }
        catch (Exception) { }
        Hidden.Clear();
        _background = null;
        _wrap = null;
        _panel = null;
        _lic = null;
        _right = null;
        _tip = null;
        _mid = null;
        _cardBox = null;
        _card = null;
        _bg = null;
        _layer = null;
        _sub = null;
        _for = "";
        _toldPlace = false;
        _best = new List<Showcase.Entry>();
    }

    public static void RemoveAll() => Drop();
}
