/*
 * Builds the card editor's presets panel. It works out which design the card shows and from which
 * scope, then adds rows for dropping the card's own design, saving the shown design as a named
 * favourite, and giving it to the team or every card. It then adds the built-in presets, the saved
 * favourites and chips for single starred options. OptionName turns a kind and id into a catalogue
 * name. Describe joins those names into a summary, and the starred chips use OptionName to leave
 * out ids the catalogue does not list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FM.Lattice;
using FM.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static partial class CardEditor
{
    /// <summary>
    /// The name of one of a design's options, or null when the catalogue does not know it.
    /// A text colour the catalogue does not list shows as own text colours.
    /// </summary>
    private static string OptionName(string kind, string id)
    {
        // Each kind looks up its own catalogue list by id, and null comes back when no entry
        // matches. Any kind not listed, "symbol" included, falls through to the trophy looks.
        switch (kind)
        {
            case "style":      return CardStyles.Styles.FirstOrDefault(x => x.Id == id)?.Name;
            case "background": return CardStyles.Backgrounds.FirstOrDefault(x => x.Id == id)?.Name;
            case "paper":      return CardStyles.Papers.FirstOrDefault(x => x.Id == id)?.Name;
            case "metal":      return CardStyles.Metals.FirstOrDefault(x => x.Id == id)?.Name;
            // Inks are matched on InkBase(id), so a variant of an ink gets its base ink's name. A
            // non-null id with no matching base still gets the generic own-colours label, so this
            // case returns null only for a null id.
            case "ink":        return CardStyles.Inks.FirstOrDefault(x => x.Id == CardStyles.InkBase(id))?.Name
                                      ?? (id != null ? Loc.T("eigene Textfarben", "own text colours") : null);
            case "rim":        return CardStyles.Rims.FirstOrDefault(x => x.Id == id)?.Name;
            case "shape":      return CardStyles.Shapes.FirstOrDefault(x => x.Id == id)?.Name;
            case "photo":      return CardStyles.PhotoShapes.FirstOrDefault(x => x.Id == id)?.Name;
            case "deco":       return CardStyles.PhotoDecos.FirstOrDefault(x => x.Id == id)?.Name;
            case "badges":     return CardStyles.BadgeSides.FirstOrDefault(x => x.Id == id)?.Name;
            case "back":       return CardStyles.Backs.FirstOrDefault(x => x.Id == id)?.Name;
            default: // symbol: the trophy looks
                     // Each trophy look holds the id, a German name and an English name. The first
                     // match is localised, and null comes back if none matches.
                     return TrophyLookNames.Where(x => x.Item1 == id)
                         .Select(x => Loc.T(x.Item2, x.Item3)).FirstOrDefault();
        }
    }

    /// <summary>The design written out, option by option</summary>
    private static string Describe(CardDesigns.Design d)
    {
        var parts = new List<string>();
        // The order of these pairs sets the order of the names in the summary.
        var pairs = new (string k, string f)[]
        {
            ("style", d.Style), ("paper", d.Paper), ("background", d.Background),
            ("metal", d.Metal), ("ink", d.Ink), ("rim", d.Rim), ("symbol", d.Symbol),
            ("shape", d.Shape), ("photo", d.Photo), ("deco", d.Deco), ("badges", d.Badges),
            ("back", d.Back)
        };
        foreach (var (k, f) in pairs)
        {
            // A null field is an option left unset and adds nothing.
            if (f == null) continue;
            var name = OptionName(k, f);
            // Ids the catalogue no longer knows are dropped without a placeholder.
            if (name != null) parts.Add(name);
        }
        // A null result from CleanParts is treated as no parts. Each known part adds its name with
        // on or off, and unknown part ids are skipped.
        foreach (var kv in CardStyles.CleanParts(d.Parts) ?? new Dictionary<string, bool>())
        {
            var def = CardStyles.Parts.FirstOrDefault(p => p.Id == kv.Key);
            if (def != null) parts.Add(def.Name + (kv.Value ? Loc.T(" an", " on") : Loc.T(" aus", " off")));
        }
        // Example: a design with only a known style and metal set gives "StyleName · MetalName". A
        // design with nothing recognised gives the all-standard text.
        return parts.Count > 0 ? string.Join(" · ", parts) : Loc.T("alles Standard", "all standard");
    }

    /// <summary>One strip of designs that can be put on the card, saved as a favourite or given to the team or every card</summary>
    private static void Designs(PageMemory.CardPref pref, bool paid)
    {
        var club = Club;
        var team = Career.ManagerClubName;
        // The most specific design wins: a card's own, then its team's, then every card's,
        // then the standard design.
        CardDesigns.Shown(pref, club, out var scope);
        // current is the design this card ends up with once pref is applied for the club. The
        // save, give and preset actions below all use this same value.
        var current = CardDesigns.Of(CardDesigns.Apply(pref, club));
        var data = CardDesigns.Data;
        // In start mode a card never counts as having its own design, so the drop-own-design row
        // is not offered there.
        var own = !_start && ((pref?.LookAt != null) || CardDesigns.HasOwn(pref));

        // In start mode the header reports what _startScope is being edited instead of the card's
        // scope.
        var (row, body) = Panel(Loc.T("Vorlagen", "Presets"),
            _start
                ? (_startScope == "team" ? Loc.T("du änderst das Design von " + team, "you change the design of " + team)
                  : Loc.T("du änderst das Design aller Karten", "you change the design of every card"))
                : (scope == "team" ? Loc.T("diese Karte zeigt das Design von " + team, "this card shows the design of " + team)
                  : scope == "all" ? Loc.T("diese Karte zeigt das Design aller Karten", "this card shows the design of every card")
                  : own ? Loc.T("diese Karte hat ihr eigenes Design", "this card has its own design")
                  : Loc.T("diese Karte zeigt das Standard-Design", "this card shows the standard design")));
        if (own)
        {
            // SharedFrom picks the label, which names the shared design the card falls back to:
            // the team's, every card's, or neither.
            var from = CardDesigns.SharedFrom(club);
            var back = Row("jm-ed__chips");
            back.Add(Button(from == "team" ? Loc.T("↺ Zurück auf das Design von " + team, "↺ Back to the design of " + team)
                          : from == "all" ? Loc.T("↺ Zurück auf das Design aller Karten", "↺ Back to the design of every card")
                          : Loc.T("↺ Eigenes Design entfernen", "↺ Drop the own design"), false, () =>
            {
                // This null edit is what the note then reports as the card showing the shared
                // design again.
                EditLook(null);
                _note = Loc.T("Die Karte zeigt wieder das gemeinsame Design.",
                    "The card shows the shared design again.");
                Redraw();
            }, Loc.T("Diese Karte hat ein eigenes Design und bleibt so, wenn dein Team oder alle Karten ein Design bekommen.",
                "This card has its own design and keeps it when your team or every card gets a design.")));
            body.Add(back);
        }
        // Save the design being shown as a favourite under a name of its own, or put it on
        // your whole team or every card – one row each.
        var save = Row("jm-ed__chips");
        save.Add(Text(Loc.T("Dieses Design als Favorit:", "This design as a favourite:"), "jm-ed__label"));
        // The change callback does nothing. The save button reads _favBox.value at click time, so
        // it uses whatever name was typed.
        _favBox = TextBox("", 24, _ => { });
        _favBox.style.width = 180;
        _favBox.tooltip = Loc.T("Name des Favoriten", "Name of the favourite");
        save.Add(_favBox);
        save.Add(Button(Loc.T("Als Favorit speichern", "Save as favourite"), true, () =>
        {
            // This saves the design captured when the panel was drawn. Redraw then rebuilds the
            // panel so the new favourite is listed.
            CardDesigns.AddFavorite(_favBox?.value, current);
            _note = Loc.T("Favorit gespeichert.", "Favourite saved.");
            Redraw();
        }, Describe(current)));
        body.Add(save);
        var give = Row("jm-ed__chips");
        give.Add(Text(Loc.T("Dieses Design für:", "This design for:"), "jm-ed__label"));
        // An empty club name leaves the name out of the label.
        give.Add(Button(team.Length > 0 ? Loc.T("Eigenes Team (" + team + ")", "Own team (" + team + ")") : Loc.T("Eigenes Team", "Own team"), false,
            () => Give("team", current), Loc.T("Alle Spieler, die jetzt bei deinem Verein sind",
                "Every player at your club now")));
        give.Add(Button(Loc.T("Alle Karten", "Every card"), false,
            () => Give("all", current), Loc.T("Jede Karte ohne eigenes Design",
                "Every card without its own design")));
        body.Add(give);
        // The standard design and the built-in presets, then the saved favourites.
        var built = new List<(string Id, string Name, CardDesigns.Design Look)> { (null, Loc.T("Standard", "Standard"), new CardDesigns.Design()) };
        built.AddRange(CardDesigns.Presets.Select(x => ((string)null, x.Item2, x.Item3)));
        // Favourites that are null or have no look are skipped rather than shown empty.
        var mine = data.Favorites.Where(f => f?.Look != null)
            .Select(f => (Id: f.Id, Name: f.Name, Look: f.Look)).ToList();
        var sec = Section(body, Loc.T("Mitgelieferte Vorlagen", "Built-in presets"), built.Count);
        sec.Add(FavGrid(built, current));
        var secFav = Section(body, Loc.T("Eigene Favoriten", "Own favourites"), mine.Count);
        if (mine.Count == 0)
            secFav.Add(Text(Loc.T("Noch keine – oben „Als Favorit speichern“.", "None yet – “Save as favourite” above."), "jm-ed__dim"));
        else
            secFav.Add(FavGrid(mine, current));

        // The single starred options, each put onto this card alone
        var singles = CardDesigns.Kinds
            .SelectMany(k => (data.Starred.TryGetValue(k, out var ids) && ids != null ? ids : new List<string>()).Select(id =>
                (Kind: k, Id: id, Name: OptionName(k, id))))
            .Where(x => x.Name != null)
            .ToList();
        var liked = Row("jm-ed__chips");
        liked.Add(Text(Loc.T("Einzelne Favoriten:", "Single favourites:"), "jm-ed__label"));
        // The hint shows when no starred id resolves to a catalogue name, including when none are
        // starred at all.
        if (singles.Count == 0)
            liked.Add(Text(Loc.T("Stern an einer Auswahl unten setzen",
                "Put a star on an option below"), "jm-ed__dim"));
        // singles walks every kind in Kinds and reads that kind's starred ids, treating a missing
        // or null list as empty. It keeps only the ids OptionName can name.
        foreach (var (kind, id, name) in singles)
        {
            // A click reads the card's design with Of, changes only the one field for this chip's
            // kind, and writes it back with Put. The default branch sets Symbol for "symbol" and
            // any other kind.
            var chip = Chip(KindName(kind) + ": " + name, false, () => EditLook(p =>
            {
                var d = CardDesigns.Of(p);
                switch (kind)
                {
                    case "style":      d.Style = id; break;
                    case "background": d.Background = id; break;
                    case "paper":      d.Paper = id; break;
                    case "rim":        d.Rim = id; break;
                    case "metal":      d.Metal = id; break;
                    case "ink":        d.Ink = id; break;
                    case "shape":      d.Shape = id; break;
                    case "photo":      d.Photo = id; break;
                    case "deco":       d.Deco = id; break;
                    case "badges":     d.Badges = id; break;
                    case "back":       d.Back = id; break;
                    default:           d.Symbol = id; break;
                }
                CardDesigns.Put(p, d);
            }));
            chip.tooltip = Loc.T("Auf diese Karte", "Onto this card");
            liked.Add(chip);
        }
        body.Add(liked);

        body.Add(Text(Platform.Show(Loc.T("Änderst du eine Karte einzeln, behält sie ihr eigenes Design, auch wenn dein Team oder alle Karten später ein Design bekommen. Sonst zeigt sie das Design ihres Teams oder das aller Karten. Die Vereinsfarben bleiben je Karte die ihres Vereins. Gespeichert in Dokumente\\Syralin\\card-designs.json (auch für Journeybook und Sammelkartenheft).",
            "A card you change on its own keeps its own design, even when your team or every card gets a design later. Otherwise it shows its team's design or every card's. Club colours stay each card's own club's. Kept in Documents\\Syralin\\card-designs.json (also for the Journeybook and the Trading Card Album).")),
            "jm-ed__expl"));
        // The row is added to the page last, after its body has been filled.
        _page.Add(row);
    }
}
