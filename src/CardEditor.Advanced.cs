/*
 * Builds the card editor's element trees: a grid of saved favourite designs with drawn thumbnails,
 * small factories for boxes, rows, labels, chips, buttons and ticks, and an advanced column of
 * four panels for zones, name band, typeface and name case. Each panel reads a look resolved from
 * the current pref and club, and each click goes through EditLook, EditZones or Edit to change the
 * pref. The zone set is kept as a string, so every zone edit parses it, changes it and writes it
 * back. Shared state read here includes _start, _page, _card and Club.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static IxveVia.CardParts;

namespace IxveVia;

internal static partial class CardEditor
{
    // ============================================================= card designs ==========

    /// <summary>Favourites, with a row of targets each, because one card and the whole team are
    /// different choices and neither is mistakable for the other.</summary>
    private static VisualElement FavGrid(List<(string Id, string Name, CardDesigns.Design Look)> favs, CardDesigns.Design current)
    {
        // Each favourite becomes one row card holding its thumbnail and a side column with its
        // name, an optional delete mark and the target chips.
        var grid = Row("jm-ed__favs");
        foreach (var (id, name, look) in favs)
        {
            var card = Row("jm-ed__fav");
            // Only favourites whose look matches the current design by Same get the highlighted
            // class, so more than one can be marked if several are equal.
            if (look.Same(current)) card.AddToClassList("jm-ed__fav--on");
            card.tooltip = Describe(look);
            card.Add(DesignThumb(look));

            var side = El("jm-ed__fav-side");
            var top = Row("jm-ed__fav-top");
            top.Add(Text(name, "jm-ed__fav-name"));
            // Entries with a null id get no delete mark and cannot be removed from here.
            if (id != null)
            {
                var fid = id;
                var del = Text("×", "jm-ed__fav-del");
                del.tooltip = Loc.T("Favorit löschen", "Delete the favourite");
                // After removal the editor redraws so the grid is rebuilt without the deleted
                // favourite.
                Hover.OnClick(del, () => { CardDesigns.RemoveFavorite(fid); Redraw(); });
                top.Add(del);
            }
            side.Add(top);

            // The chip row is passed by ref so each AddChip call can work on the same row that is
            // added to the side column afterwards.
            var to = new ChipRow { to = Row("jm-ed__fav-to") };
            var chips = new LookChips { look = look };
            // While _start is set the single-card target is left out and only the team and
            // all-card targets are offered.
            if (!_start) chips.AddChip(Loc.T("Spieler", "Player"), "player", Loc.T("Nur diese Karte", "Only this card"), ref to);
            chips.AddChip(Loc.T("Team", "Team"), "team", Loc.T("Alle Spieler, die jetzt bei deinem Verein sind", "Every player at your club now"), ref to);
            chips.AddChip(Loc.T("Alle", "All"), "all", Loc.T("Jede Karte", "Every card"), ref to);
            side.Add(to.to);
            card.Add(side);
            grid.Add(card);
        }
        return grid;
    }

    /// <summary>How a favourite looks with no player there to read from: the whole card in its own
    /// colours, the universal part with the paper and the effects the favourite brings.</summary>
    private static VisualElement DesignThumb(CardDesigns.Design look)
    {
        var box = El("jm-ed__fav-pv");
        var host = new LayerHost { box = box };
        // Local helper that lays one texture layer into the thumbnail box through AddLayer,
        // sharing the one host; a null texture gives a layer with only a fill.
        VisualElement Img(Texture2D tex, float l, float t, float r, float b, Color? tint = null, Color? back = null)
            => AddLayer(tex, l, t, r, b, tint, back, ref host);
        // Tone comes from the paper when one is set, otherwise from the plugin setting, where
        // anything but "sand" counts as slate; for example Paper null with setting "sand" gives
        // "sand".
        var tone = look.Paper != null ? CardStyles.ToneOf(look.Paper) : Plugin.CardTone.Value == "sand" ? "sand" : "slate";
        // A missing or "classic" style uses the plain gold textures; other styles look for
        // style-specific ones.
        var alt = look.Style == null || look.Style == "classic";
        // The ?? binds inside the false branch, so a style whose frame texture Tex does not yield
        // falls back to the plain gold frame; the negative numbers place the frame outside the
        // box's edges.
        Img(alt ? Tex("frame-gold") : Tex("frame-st-" + look.Style + "-gold") ?? Tex("frame-gold"), -3f, -1.7f, -3f, -1.7f);
        // Slate, sand or no paper use the stock texture in the tone; club paper uses its own
        // texture tinted dark red; any other paper id uses its own gold paper texture.
        Img(look.Paper == null || look.Paper is "slate" or "sand" ? Tex("stock-" + tone + "-gold")
            : look.Paper == "club" ? Tex("paper-club-a-gold") : Tex("paper-" + look.Paper + "-gold"),
            4.5f, 2.7f, 4.5f, 2.7f, look.Paper == "club" ? new Color(0.55f, 0.18f, 0.2f) : null);
        // Club paper gets an extra shade layer over the tinted paper at the same position.
        if (look.Paper == "club") Img(Tex("paper-club-shade-gold"), 4.5f, 2.7f, 4.5f, 2.7f);
        // No background or guilloche gives the guilloche texture in the tone; other backgrounds
        // try the tone's variant, then the slate variant.
        Img(look.Background is null or "guilloche" ? Tex("guil-" + tone + "-gold")
            : Tex("bg-" + look.Background + "-" + tone) ?? Tex("bg-" + look.Background + "-slate"), 4.5f, 2.7f, 4.5f, 2.7f);
        // The picture area has no texture, only a 38% black fill with rounded corners.
        var picture = Img(null, 18f, 12f, 18f, 43f, back: new Color(0, 0, 0, 0.38f));
        picture.style.borderTopLeftRadius = picture.style.borderTopRightRadius =
        picture.style.borderBottomLeftRadius = picture.style.borderBottomRightRadius = 2f;
        // The band is drawn unless Parts holds "band" set to false; with Parts null or no "band"
        // key it is drawn, with {band: false} it is skipped.
        if ((look.Parts == null || !look.Parts.TryGetValue("band", out var band)) || band)
            Img(alt ? Tex("band-gold") : Tex("band-st-" + look.Style + "-gold") ?? Tex("band-gold"), 4.5f, 57f, 4.5f, 35f);

        return box;
    }

    private static Label Chip(string text, bool on, System.Action click = null)
    {
        var chip = Text(text, "jm-ed__chip");
        if (on) chip.AddToClassList("jm-ed__chip--on");
        // A chip with a click handler is clickable; one without a handler that is also not on gets
        // the off class, while an on chip without handler keeps only the on class.
        if (click != null) Hover.OnClick(chip, click); else if (!on) chip.AddToClassList("jm-ed__chip--off");
        return chip;
    }

    private static Label Button(string text, bool main, System.Action click, string tip = null)
    {
        var b = Text(text, "jm-ed__btn");
        if (main) b.AddToClassList("jm-ed__btn--main");
        if (tip != null) b.tooltip = tip;
        Hover.OnClick(b, click);
        return b;
    }

    private static VisualElement Tick(bool on)
    {
        var tick = El("jm-ed__tick");
        // An unticked box stays empty; only a ticked one gets the on class and the small tick
        // inside.
        if (!on) return tick;
        tick.AddToClassList("jm-ed__tick--on");
        var dot = El("ui-concepts-tick_small");   // FM's own small tick
        dot.style.width = dot.style.height = 14f;
        tick.Add(dot);
        return tick;
    }

    private static VisualElement Grow() => El("jm-ed__grow");

    private static VisualElement El(params string[] classes)
    {
        // Elements start with picking ignored so pointer events pass through them.
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        foreach (var c in classes) e.AddToClassList(c);
        return e;
    }

    private static VisualElement Row(params string[] classes)
    {
        var e = El(classes);
        e.style.flexDirection = FlexDirection.Row;
        return e;
    }

    private static Label Text(string text, params string[] classes)
    {
        // A null text becomes an empty label.
        var l = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
        foreach (var c in classes) l.AddToClassList(c);
        return l;
    }

    // ============================================================= advanced ==============

    /// <summary>The advanced settings in one column: the zones, the name band, the typeface and
    /// the case of the name.</summary>
    private static void Advanced(CardData data, PageMemory.CardPref pref, bool paid)
    {
        // The pref is first combined with the club by CardDesigns.Apply, then resolved into the
        // look every panel reads.
        var chosen = CardStyles.Resolve(CardDesigns.Apply(pref, Club));
        // The card's tone is used only when it is sand or slate; otherwise, including null data,
        // the plugin setting decides.
        var tone = data?.Tone is "sand" or "slate" ? data.Tone : Plugin.CardTone.Value == "sand" ? "sand" : "slate";

        var cols = Row("jm-ed__cols");
        var left = El("jm-ed__col", "jm-ed__grow");
        cols.Add(left);
        // The columns are added to the page before the panels, and the call order below sets the
        // panels' order from top to bottom.
        _page.Add(cols);

        Zones(left, chosen, tone, paid);
        NameBand(left, chosen, paid);
        Typeface(left, chosen, paid);
        NameCase(left, chosen, paid);
    }

    /// <summary>The faces of the card's lower part, each with a background and a card colour of
    /// its own, and the split between them.</summary>
    private static void Zones(VisualElement left, CardStyles.Look chosen, string tone, bool paid)
    {
        var (panel, box) = Panel(Loc.T("Zonen", "Zones"), Loc.T("Vereine, Zahlen und Münzen mit eigenem Hintergrund und eigener Kartenfarbe",
                                                                "clubs, numbers and coins with their own background and card colour"));
        // Parse can give null, and the pattern treats null the same as an unused set.
        var set = CardAdvanced.Parse(chosen.Zones);
        var use = set is { Used: true };

        var chips = Row("jm-ed__chips");
        // Both mode chips are clickable only when paid; "One face" clears the zone string.
        chips.Add(Chip(Loc.T("Eine Fläche", "One face"), !use, paid ? () => EditLook(p => p.Zones = null) : null));
        // Switching zones on seeds a starting zone string; the chip has no click once zones are
        // already on.
        chips.Add(Chip(Loc.T("Zonen", "Zones"), use, paid && !use ? () => EditLook(p => p.Zones = "line;stats=plain:night") : null));
        box.Add(chips);
        // With zones off the panel shows only the explanation and stops, so set is not read
        // further.
        if (!use)
        {
            box.Add(Text(Loc.T("Mit Zonen bekommt der untere Teil der Karte eigene Flächen: oben bleibt die Karte, wie sie ist.",
                                "With zones the card's lower part gets faces of its own: the top stays as it is."), "jm-ed__expl"));
            left.Add(panel);
            return;
        }

        box.Add(Text(Loc.T("Trennung", "Split"), "jm-ed__label"));
        var splits = Row("jm-ed__chips");
        foreach (var s in CardStyles.ZoneSplits)
        {
            var id = s.Id;
            // A paid split has no click handler for an unpaid user, so its chip is shown but
            // cannot be chosen.
            splits.Add(Chip(s.Name, set.Split == id, s.Paid && !paid ? null : () => EditZones(z => z.Split = id)));
        }
        box.Add(splits);

        foreach (var id in CardAdvanced.Parts)
        {
            var pid = id;
            var def = CardStyles.ZoneParts.FirstOrDefault(x => x.Id == pid);
            set.Of.TryGetValue(pid, out var zone);
            // The section's name falls back to the raw part id when ZoneParts has no entry for it.
            var ox = Section(box, def?.Name ?? pid, zone != null ? 1 : 0);

            var choices = Row("jm-ed__opts");
            // "Like above" removes the part's zone so it shares the card's top face.
            choices.Add(Option(null, Loc.T("wie darüber", "like above"), zone == null, false, () => EditZones(z => z.Of.Remove(pid))));

            var plainBg = Option(null, Loc.T("Einfarbig", "Plain"), zone?.Bg == "plain", false,
                                 () => EditZones(z => z.Of[pid] = new CardAdvanced.Zone { Bg = "plain", Paper = zone?.Paper is "original" or null ? "night" : zone.Paper }));
            var sw = El("jm-ed__opt-pv");
            sw.style.backgroundColor = Col("#3b3834");
            plainBg.Insert(0, sw);
            choices.Add(plainBg);

            foreach (var d in CardStyles.Backgrounds.Where(b => b.Image))
            {
                var bid = d.Id; var tex = Tex("bg-" + bid + "-" + tone);
                choices.Add(Star(Option(tex, d.Name, zone?.Bg == bid, d.Paid && !paid,
                    () => EditZones(z => z.Of[pid] = new CardAdvanced.Zone { Bg = bid, Paper = zone?.Paper ?? "slate" })), "background", bid, paid));
            }
            ox.Add(choices);

            // Paper chips appear only for parts that already have a zone.
            if (zone != null)
            {
                ox.Add(Text(Loc.T("Kartenfarbe der Zone", "The zone's card colour"), "jm-ed__label"));
                var papers = Row("jm-ed__chips");
                foreach (var pp in CardStyles.Papers)
                {
                    if (pp.Id == "original" && zone.Bg == "plain") continue;
                    var ppid = pp.Id;
                    papers.Add(Chip(pp.Name, zone.Paper == ppid, pp.Paid && !paid ? null : () => EditZones(z =>
                    {
                        // The change runs on a freshly parsed set; if that part has no zone there,
                        // nothing is changed.
                        if (z.Of.TryGetValue(pid, out var cur)) cur.Paper = ppid;
                    })));
                }
                ox.Add(papers);
            }
        }
        box.Add(Text(Loc.T("FMs Oberfläche kennt keine Schnittformen: der Skin zeichnet jede Zone einmal als Bild, sobald die Karte steht.",
                            "FM's UI has no clip shapes: the skin draws each zone once as a picture when the card is laid out."), "jm-ed__expl"));
        left.Add(panel);
    }

    /// <summary>Changes the card's zone set and writes it back.</summary>
    private static void EditZones(System.Action<CardAdvanced.ZoneSet> change) => EditLook(p =>
    {
        // A missing or unparsable string starts from an empty set, so the change always has a set
        // to work on.
        var set = CardAdvanced.Parse(p.Zones) ?? new CardAdvanced.ZoneSet();
        change(set);
        p.Zones = CardAdvanced.Str(set);
    });

    private static void NameBand(VisualElement left, CardStyles.Look chosen, bool paid)
    {
        var (panel, box) = Panel(Loc.T("Namensband", "Name band"), Loc.T("eigener Stil und eigene Farbe – der Rahmen bleibt",
                                                                         "a style and colour of its own – the frame stays"));
        var styles = Row("jm-ed__opts");
        // the style previews wear the chosen band colour
        var pick = new BandPick { metalShown = chosen.BandMetal, chosen = chosen };
        // The frame's style is used for the fallback preview only if it is also a band style,
        // otherwise "classic".
        var fallback = CardStyles.BandStyles.Any(o => o.Id == chosen.Style) ? chosen.Style : "classic";
        // "Like the frame" is selected when no band style is stored, and choosing it clears the
        // stored band.
        styles.Add(BandTile(Tex(pick.BandIcon(fallback)), Loc.T("wie der Rahmen", "like the frame"), chosen.Band == null, false, () => EditLook(p => p.Band = null), chosen));
        foreach (var o in CardStyles.BandStyles)
        {
            var id = o.Id;
            styles.Add(Star(BandTile(Tex(pick.BandIcon(id)), o.Name, chosen.Band == id, o.Paid && !paid, () => EditLook(p => p.Band = id), chosen), "band", id, paid));
        }
        box.Add(styles);

        box.Add(Text(Loc.T("Farbe des Bands", "Band colour"), "jm-ed__label"));
        var colours = Row("jm-ed__opts");
        // Colour previews are drawn on the chosen band strip, or on the fallback strip when the
        // band follows the frame.
        var strip = chosen.Band ?? fallback;
        // The tier tile is selected when no band metal is stored.
        colours.Add(BandTile(Tex("band-bs-" + strip + "-gold"), Loc.T("Stufe", "Tier"), chosen.BandMetal == null, false, () => EditLook(p => p.BandMetal = null), chosen));
        // "original" and "tier" are left out because the tier tile above covers the default.
        foreach (var m in CardStyles.Metals.Where(m => m.Id is not "original" and not "tier"))
        {
            var id = m.Id;
            // Club tinting applies when the metal is club or the strip itself is club; for example
            // strip "club" with metal "silver" is still tinted.
            var club = id == "club" || strip == "club";
            colours.Add(Star(BandTile(Tex("band-bs-" + strip + "-c-" + id),
                                      m.Name, chosen.BandMetal == id, m.Paid && !paid, () => EditLook(p => p.BandMetal = id), chosen, club), "bandMetal", id, paid));
        }
        box.Add(colours);
        left.Add(panel);
    }

    private static VisualElement BandTile(Texture2D tex, string name, bool on, bool locked, System.Action click, CardStyles.Look look, bool club = false)
    {
        // The option is built without a texture and gets its own flatter swatch placed first.
        var option = Option(null, name, on, locked, click);
        var sw = El("jm-ed__opt-pv");
        sw.style.height = 24f;
        sw.style.marginTop = sw.style.marginBottom = 10f;
        // With no texture the swatch stays an empty strip.
        if (tex != null)
        {
            sw.style.backgroundImage = new StyleBackground(tex);
            sw.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            // A club strip is tinted in the card's own colour.
            if (club) sw.style.unityBackgroundImageTintColor = look.C1;
        }
        option.Insert(0, sw);
        return option;
    }

    private static void Typeface(VisualElement left, CardStyles.Look chosen, bool paid)
    {
        var (panel, box) = Panel(Loc.T("Schrift", "Typeface"), Loc.T("für den Namen, den Kopf oder alle Texte der Karte", "for the name, the head or every text on the card"));

        box.Add(Text(Loc.T("Gilt für", "Applies to"), "jm-ed__label"));
        var scopes = Row("jm-ed__chips");
        foreach (var o in CardStyles.FontScopes)
        {
            var id = o.Id;
            // A missing scope counts as "name", and choosing "name" stores null, so the default is
            // kept as absent.
            scopes.Add(Chip(o.Name, (chosen.FontScope ?? "name") == id, o.Paid && !paid ? null : () => EditLook(p => p.FontScope = id == "name" ? null : id)));
        }
        box.Add(scopes);

        // The preview uses the card's raw name, or a sample name when there is none, in the chosen
        // case.
        var sample = CardAdvanced.NameText(CardAdvanced.RawName(_card) ?? "Yoichi Isagi", chosen.Case);
        var rows = Row("jm-ed__opts");
        foreach (var f in CardStyles.Fonts)
        {
            // Font follows the same rule as scope: null means barlow, and choosing barlow stores
            // null.
            var id = f.Id; var on = (chosen.Font ?? "barlow") == id;
            var o = Option(null, f.Name, on, f.Paid && !paid, () => EditLook(p => p.Font = id == "barlow" ? null : id));
            var swatch = El("jm-ed__opt-pv");
            swatch.style.alignItems = Align.Center;
            swatch.style.justifyContent = Justify.Center;
            swatch.style.backgroundColor = new Color(0.12f, 0.11f, 0.1f);
            if (id != "barlow") swatch.AddToClassList("jm-ft-" + id);
            var cap = new Label(sample) { pickingMode = PickingMode.Ignore };
            cap.AddToClassList("jm-card__name");
            // The preview is 4 smaller than the font's size but never under 10; size 12 gives 10,
            // size 20 gives 16.
            cap.style.fontSize = Mathf.Max(10, f.Size - 4);
            cap.style.color = Color.white;
            cap.style.overflow = Overflow.Hidden;
            cap.style.whiteSpace = WhiteSpace.NoWrap;
            swatch.Add(cap);
            o.Insert(0, swatch);
            rows.Add(Star(o, "font", id, paid));
        }
        box.Add(rows);
        left.Add(panel);
    }

    private static void NameCase(VisualElement left, CardStyles.Look chosen, bool paid)
    {
        var (panel, box) = Panel(Loc.T("Schreibweise des Namens", "Name case"), Loc.T("wie der Name auf dem Band steht", "how the name stands on the band"));
        var fm = CardAdvanced.RawName(_card) ?? "Yoichi Isagi";
        // The case chips preview the custom name when one is set, otherwise the card's name.
        var name = chosen.NameText ?? fm;
        // The custom name field is offered only when _start is not set.
        if (!_start)
        {
            box.Add(Text(Loc.T("Eigener Name – nur diese Karte, leer = FMs Name", "Own name – this card only, empty = FM's name"), "jm-ed__label"));
            var nameRow = Row("jm-ed__field-row");
            nameRow.Add(TextBox(chosen.NameText ?? fm, 32, v =>
            {
                Edit(p =>
                {
                    // Runs of spaces collapse to one and leading and trailing spaces go, so "  Ab
                    // Cd " becomes "Ab Cd".
                    var t = string.Join(" ", (v ?? "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
                    // An empty result or one equal to the card's name is stored as null, so the
                    // card keeps following its own name.
                    p.NameText = t.Length == 0 || t == fm ? null : t;
                });
            }));
            if (chosen.NameText != null)
                nameRow.Add(Button(Loc.T("FMs Name", "FM's name"), false, () => Edit(p => p.NameText = null, redraw: true)));
            box.Add(nameRow);
        }

        var cases = Row("jm-ed__chips");
        foreach (var o in CardStyles.NameCases)
        {
            var id = o.Id;
            // Each chip shows the name as it would read in that case; the default "upper" is
            // stored as null.
            var chip = Chip(o.Name + " · " + CardAdvanced.NameText(name, id), (chosen.Case ?? "upper") == id,
                            o.Paid && !paid ? null : () => EditLook(p => p.Case = id == "upper" ? null : id));
            cases.Add(chip);
        }
        box.Add(cases);
        left.Add(panel);
    }
}
