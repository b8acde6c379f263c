/*
 * Builds the card editor's window and side panel. Draw clears and rebuilds the tab row, a
 * scrolling page for the current tab and, through Side, the side panel. Side hands over to
 * StartSide when the editor is open on the new game card (_start), where badges and cheat mode are
 * greyed out and the panel previews cards from the last save. The builders share static state
 * (_tab, _scrollY, _note, _startScope, _startAt, _side, _page), and click handlers change that
 * state and then rebuild through Draw, Side, Redraw or Changed. Without a licence, Veil lays a
 * cover with sign-in and key buttons over the rules, cheat and advanced pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static partial class CardEditor
{
    /// <summary>
    /// Gathers what the back of the card shows. On the new game card it uses StartPref, the
    /// manager's club name and a club id from the last Showcase entry; otherwise it takes the
    /// stored pref for _keys with the club's design applied and an empty club name.
    /// </summary>
    private static CardBack.Info BackInfo()
    {
        var p = _start ? StartPref() : CardDesigns.Apply(PageMemory.CardPrefOf(_keys), Club);
        // cid stays 0 when not on the start card, when Showcase has no entry, or when ClubId does
        // not parse, because TryParse writes 0 on failure.
        int cid = 0; if (_start) int.TryParse(Showcase.Last()?.ClubId ?? "", out cid);
        var info = CardBack.Of(_card, p, _start ? Career.ManagerClubName : "", cid);
        // On the new game card the tier comes from the preview card, three stars by default.
        if (_start) info.Tier = Math.Clamp(_startData?.Tier ?? 3, 0, 4);
        return info;
    }

    /// <summary>
    /// Only an actual change of side moves _flipAt. For a change u = 0.1 after the last one,
    /// _flipAt becomes now − 0.24. When u is 0.34 or more, _flipAt becomes now. _backCheck is reset
    /// on every call.
    /// </summary>
    private static void Turn(bool back)
    {
        if (back != _showBack)
        {
            float u = Time.realtimeSinceStartup - _flipAt;
            _flipAt = Time.realtimeSinceStartup - (u < 0.34f ? Math.Max(0f, 0.34f - u) : 0f);
        }
        _showBack = back;
        _backCheck = 0f;
    }

    /// <summary>
    /// Each style value is written only when it differs by more than half a unit. With left at 10
    /// and x = 10.3, nothing is written, so repeating the same geometry leaves the style alone.
    /// </summary>
    private static void Set(VisualElement e, float x, float y, float w, float h)
    {
        if (Math.Abs(e.style.left.value.value - x) > .5f) e.style.left = x;
        if (Math.Abs(e.style.top.value.value - y) > .5f) e.style.top = y;
        if (Math.Abs(e.style.width.value.value - w) > .5f) e.style.width = w;
        if (Math.Abs(e.style.height.value.value - h) > .5f) e.style.height = h;
    }

    /// <summary>
    /// Rebuilds the whole window from scratch and does nothing if the window does not exist yet.
    /// </summary>
    private static void Draw(CardData data)
    {
        if (_win == null) return;
        // Runs before Fields and the window are cleared, so values still held by the old fields
        // are committed first.
        CommitAll();
        // Keeps the old page's offset so the rebuilt page can scroll back to it further down.
        if (_scroll != null) _scrollY = _scroll.scrollOffset.y;
        Fields.Clear();
        _win.Clear();
        bool paid = CardLicense.Paid;
        var p = _start ? StartPref() : PageMemory.CardPrefOf(_keys);
        // On the start card only look, rules and adv are reachable, so any other tab falls back to
        // look.
        if (_start && _tab != "look" && _tab != "rules" && _tab != "adv") _tab = "look";

        // ── Tabs ──
        var tabs = Row("jm-ed__tabs");
        // On the new game card the badges and the cheat mode belong to one player, so they go grey there.
        foreach (var (id, de, en) in new[]
        {
            ("badges", "ABZEICHEN", "BADGES"), ("look", "AUSSEHEN", "LOOK"), ("adv", "ERWEITERT", "ADVANCED"),
            ("rules", "REGELN & SYMBOLE", "RULES & SYMBOLS"), ("cheat", "CHEAT-MODUS", "CHEAT MODE"),
        })
        {
            if (_start && (id == "badges" || id == "cheat"))
            {
                // The greyed tab gets no click handler. Its picking mode is Position so it still
                // receives the pointer and shows its tooltip.
                var off = Text(Loc.T(de + " · im Spielerprofil", en + " · in the player profile"), "jm-ed__tab", "jm-ed__tab--off");
                off.tooltip = Loc.T("Gehört zu einem Spieler – im Spielstand über den Stift an seiner Karte.", "Belongs to one player – in a save, through the pencil at his card.");
                off.pickingMode = PickingMode.Position;
                tabs.Add(off);
                continue;
            }
            var t = Text(Loc.T(de, en), "jm-ed__tab");
            if (id == _tab) t.AddToClassList("jm-ed__tab--on");
            var tab = id;
            // Switching tab starts the new page at the top, clears _editKey and rebuilds with
            // fresh data.
            Hover.OnClick(t, () => { _tab = tab; _scrollY = 0f; _editKey = null; Draw(Data()); });
            tabs.Add(t);
        }
        tabs.Add(Grow());
        var x = Text("×", "jm-ed__x"); x.tooltip = Loc.T("Schließen", "Close"); Hover.OnClick(x, Close);
        tabs.Add(x);
        _win.Add(tabs);

        // ── Page and card ──
        var body = El("jm-ed__body");
        // Reset on every rebuild, before the page builder runs.
        _hiddenOnPage = 0;
        _scroll = new ScrollView(ScrollViewMode.Vertical) { pickingMode = PickingMode.Position };
        _scroll.AddToClassList("jm-ed__scroll");
        _page = _scroll.contentContainer;
        body.Add(_scroll);
        _win.Add(body);

        // A part that cannot be drawn (a name the game lost, a missing part) must not blank the whole editor.
        try
        {
            // An unknown tab name falls through to the badges page.
            switch (_tab)
            {
                case "look": Look(data, p, paid); break;
                case "adv": Advanced(data, p, paid); break;
                case "rules": Rules(data); break;
                case "cheat": Cheat(data, p, paid); break;
                default: Badges(data, p); break;
            }
        }
        catch (Exception ex) { Plugin.Logger.LogWarning($"Card editor: page {_tab} – {ex}"); }

        // Without the licence the rules, the cheat mode and the advanced tab are covered.
        if (!paid && _tab is "rules" or "cheat" or "adv") body.Add(Veil());

        // The button for hidden designs goes before the close button; the page keeps its scroll position.
        if (paid && CardDesigns.HiddenCount > 0) tabs.Insert(tabs.IndexOf(x), ShowHiddenButton());
        // Offsets of zero or less are left as the new ScrollView sets them.
        if (_scrollY > 0) _scroll.scrollOffset = new Vector2(0, _scrollY);
        // The side panel is rebuilt last, after the page and the veil.
        Side(data, paid);
    }
    // ── Side panel ────────────────────────────────────────────────────────

    private static void Side(CardData data, bool paid)
    {
        _side.Clear();
        // The start card has its own panel, so nothing below runs there.
        if (_start) { StartSide(paid); return; }

        var who = Row("jm-ed-side__who");
        // The player's name comes from the card itself.
        string name = Tree.Text(Tree.ByName(_card, "jm-name")) ?? _for;
        who.Add(Text(name, "jm-ed-side__name"));
        // Empty parts are dropped before joining. A position "ST" with an empty Club gives just
        // "ST".
        who.Add(Text(string.Join(" · ", new[] { data?.Position ?? "", Club }.Where(s => s.Length > 0)), "jm-ed-side__sub"));
        _side.Add(who);

        _side.Add(Text(Loc.T("POSITION AUF DER KARTE", "POSITION ON THE CARD"), "jm-ed__h"));
        var positions = data?.Positions ?? new List<string>();
        var pos = Row("jm-ed__chips");
        foreach (var po in positions)
        {
            var ps = po;
            // data! cannot be null here, because with null data the list is empty and the loop
            // does not run. A chip only gets a click handler when paid and when there is more than
            // one position to choose from.
            pos.Add(Chip(po, po == data!.Position, paid && positions.Count > 1 ? () => SetPosition(ps, positions) : null));
        }
        if (positions.Count <= 1) pos.Add(Text(Loc.T("nur eine Position", "only one position"), "jm-ed__dim"));
        _side.Add(pos);
        _side.Add(Text(Loc.T("Alle Positionen, die der Spieler hat; die Meilensteine folgen der Position (Tore zählen bei Verteidigern mehr).", "All positions the player has; the milestones follow the position (goals count more for a defender)."), "jm-ed__expl"));

        _side.Add(Grow());
        if (_note.Length > 0) _side.Add(Text(_note, "jm-ed__note"));
        if (_exported != null) _side.Add(Button(Loc.T("Ordner öffnen", "Open folder"), false, () => OpenFolder(CardExport.Folder)));
        _side.Add(FlipButton());
        // A null offer shows no button. "new" picks the wording for a fresh upgrade, and any other
        // value picks the wording for replaying the last one.
        var up0 = CardUpgrade.Offer(_keys);
        if (up0 != null)
            _side.Add(Button(up0 == "new" ? Loc.T("✦ Neue Aufwertung ansehen", "✦ See the new upgrade") : Loc.T("✦ Letzte Aufwertung ansehen", "✦ See the last upgrade"), false, () =>
            {
                // After the upgrade plays, the panel is rebuilt so the button reflects the new
                // offer.
                CardUpgrade.PlayFor(_keys);
                Side(Data(), CardLicense.Paid);
            }, up0 == "new" ? Loc.T("Neue Stufe, neuer Foil oder neues Abzeichen seit dem letzten Mal – groß gezeigt", "A new tier, foil or badge since last time – shown big") : Loc.T("Zeigt die letzte Aufwertung dieser Karte noch einmal", "Shows this card's last upgrade again")));

        // Where an upgrade can be tested: tier, foil, badge or all of them, without waiting for a game.
        if (CardUpgrade.CanTest(_keys))
        {
            _side.Add(Text(Loc.T("AUFWERTUNG TESTEN", "TEST AN UPGRADE"), "jm-ed__h"));
            var chips = Row("jm-ed__chips");
            foreach (var (id, de, en) in new[] { ("tier", "Stufe", "Tier"), ("foil", "Foil", "Foil"), ("badge", "Abzeichen", "Badge"), ("all", "Alle", "All") })
            {
                var ch = Chip(Loc.T(de, en), false, () =>
                {
                    // An empty message leaves the panel as it is. Otherwise the message becomes
                    // the note and the panel is rebuilt to show it.
                    var msg = CardUpgrade.Test(_keys, id);
                    if (msg.Length > 0) { _note = msg; Side(Data(), CardLicense.Paid); }
                });
                ch.AddToClassList("jm-ed__chip--mini"); chips.Add(ch);
            }
            _side.Add(chips);
        }

        // The start panel passes false here instead.
        UndoAndStandard(true);
        _side.Add(Button(Loc.T("Karte exportieren (.lcard)", "Export card (.lcard)"), false, Export, Platform.Show(Loc.T("Speichert die Karte als Datei (Dokumente\\Syralin\\Cards)", "Saves the card as a file (Documents\\Syralin\\Cards)"))));
        _side.Add(Button(Loc.T("Fertig", "Done"), true, Close));
        var lic = Text(CardLicense.Status(), paid ? "jm-ed__lic--on" : "jm-ed__dim");
        // Only a paid status is clickable. Removing the key is followed by Changed so the editor
        // reflects the unlicensed state.
        if (paid) { lic.tooltip = Loc.T("Klick: Schlüssel von diesem PC entfernen", "Click: remove the key from this PC"); Hover.OnClick(lic, () => { CardLicense.Remove(); Changed(); }); }
        _side.Add(lic);
    }

    /// <summary>
    /// The side panel on the new game card: a preview of the last save's cards
    /// and whom the design is for.
    /// </summary>
    private static void StartSide(bool paid)
    {
        var head = Row("jm-ed-side__who");
        head.Add(Text(Loc.T("VORSCHAU", "PREVIEW"), "jm-ed-side__name"));
        head.Add(Text(_startCards.Count > 0 ? Loc.T("Karten aus deinem letzten Spielstand", "Cards from your last save") : Loc.T("Musterkarte – spiel einmal mit dem Skin, dann stehen hier deine Karten", "Sample card – play once with the skin and your cards show here"), "jm-ed-side__sub"));
        _side.Add(head);
        // Any card of the last save can be picked for the preview.
        if (_startCards.Count > 1)
        {
            // _startAt is clamped because the list may have shrunk since it was set.
            int n = _startCards.Count, i = Math.Clamp(_startAt, 0, n - 1);
            var pick = Row("jm-ed__pick");
            // Adding n before the modulo keeps the index non-negative. With n = 3 and i = 0, back
            // gives (0 + 2) % 3 = 2, and forward from 2 gives 0. Each handler uses the i captured
            // when the panel was drawn.
            pick.Add(Chip("‹", false, () => { _startAt = (i + n - 1) % n; StartCard(); Redraw(); }));
            var nm = Text(_startCards[i].Name ?? "", "jm-ed__pick-name"); pick.Add(nm);
            pick.Add(Text($"{i + 1}/{n}", "jm-ed__pick-n"));
            pick.Add(Chip("›", false, () => { _startAt = (i + 1) % n; StartCard(); Redraw(); }));
            _side.Add(pick);
        }
        _side.Add(Text(Loc.T("DAS DESIGN GILT FÜR", "THE DESIGN IS FOR"), "jm-ed__h"));
        var scope = Row("jm-ed__chips");
        scope.style.flexWrap = Wrap.Wrap;
        string c = Career.ManagerClubName;
        scope.Add(Chip(Loc.T("Alle Karten", "Every card"), _startScope == "all", () => { _startScope = "all"; _note = ""; Changed(); }));
        // The team choice appears only when the manager's club name is known.
        if (c.Length > 0) scope.Add(Chip(Loc.T("Dein Team (" + c + ")", "Your team (" + c + ")"), _startScope == "team", () => { _startScope = "team"; _note = ""; Changed(); }));
        _side.Add(scope);
        _side.Add(Text(Loc.T("Ein Spieler, dem du im Profil ein eigenes Design gegeben hast, behält es – zurück geht es in seinem Editor unter Designs. Abzeichen und Cheat-Modus gehören zu einem Spieler: im Spielstand über den Stift an seiner Karte.", "A player you gave his own design in his profile keeps it – back it goes in his editor under Designs. Badges and cheat mode belong to one player: in a save, through the pencil at his card."), "jm-ed__expl"));
        _side.Add(Grow());
        if (_note.Length > 0) _side.Add(Text(_note, "jm-ed__note"));
        _side.Add(FlipButton());
        UndoAndStandard(false);
        _side.Add(Button(Loc.T("Fertig", "Done"), true, Close));
        _side.Add(Text(CardLicense.Status(), paid ? "jm-ed__lic--on" : "jm-ed__dim"));
    }

    /// <summary>
    /// The cover takes pointer events, so the page under it is not reached while it shows.
    /// </summary>
    private static VisualElement Veil()
    {
        var v = El("jm-ed__veil");
        v.pickingMode = PickingMode.Position;
        v.Add(VeilBox());
        return v;
    }

    private static VisualElement VeilBox()
    {
        var box = El("jm-ed__veil-box");
        box.Add(Text(Loc.T("Karten-Editor – Vollversion", "Card editor – full version"), "jm-ed__veil-title"));
        box.Add(Text(Loc.T("Deine Karten entstehen frei aus dem, was der Spieler verdient hat. Verdiente Münzen und Abzeichen wählen, verdiente Foils an- und ausschalten, Papier Schiefer oder Sand und das Guilloché geht ohne Lizenz. Zur Vollversion gehört:",
                           "Your cards are built from what the player earned, free. Choosing earned coins and badges, switching earned foils, the slate or sand paper and the guilloché work without a licence. The full version adds:"), "jm-ed__veil-text"));
        foreach (var (de, en) in new[]
        {
            ("Texte der Münzen und Position auf der Karte", "the coins' texts and the position on the card"),
            ("Rahmen, weitere Papiere und Muster, Metall, Münzränder, Pokal-Designs", "frames, more papers and patterns, metal, coin rims, trophy designs"),
            ("eigene Regeln und Symbole (card-rules.json)", "own rules and symbols (card-rules.json)"),
            ("Cheat-Modus", "cheat mode"),
        })
            box.Add(Text("•  " + Loc.T(de, en), "jm-ed__veil-li"));

        // Either way in: the account, or the key.
        var row = Row("jm-ed__veil-row");
        row.style.flexWrap = Wrap.Wrap;
        // Which button appears depends on whether a sign-in is in progress. Both handlers call
        // Changed so the cover is rebuilt in the new state.
        if (CardLicense.SigningIn)
            row.Add(Button(Loc.T("Anmeldung abbrechen", "Cancel sign-in"), false, () => { CardLicense.CancelSignIn(); Changed(); }));
        else
            row.Add(Button(Loc.T("Mit Konto anmelden", "Sign in"), true, () => { CardLicense.SignIn(); Changed(); },
                Loc.T("Öffnet syralin.com im Browser: anmelden (auch mit Patreon), „Verbinden“ klicken – fertig, ohne Schlüssel.",
                      "Opens syralin.com in your browser: sign in (Patreon works too), click “Connect” – done, no key needed.")));

        var enter = Button(Loc.T("Lizenzschlüssel eingeben", "Enter licence key"), false, () =>
        {
            string code = "";
            // The key is read from the clipboard. If reading fails, an empty string is passed to
            // Enter.
            try { code = GUIUtility.systemCopyBuffer ?? ""; } catch (Exception) { }
            CardLicense.Enter(code); Changed();
        }, Loc.T("Kopiere deinen Lizenzschlüssel (LFE1-…) und klicke hier.", "Copy your licence key (LFE1-…) and click here."));
        row.Add(enter);
        row.Add(Button(Loc.T("Lizenz holen", "Get a licence"), false, () => Application.OpenURL("https://syralin.com/access")));
        box.Add(row);
        // The licence status sits under the buttons, so the result of a sign-in or key entry shows
        // after the rebuild.
        string status = CardLicense.Status();
        box.Add(Text(status, "jm-ed__dim"));
        return box;
    }
}
