/*
 * Builds the card editor's foil section, the limit rows shared by every card, the routing of a
 * chosen design to one card, the club or every card, and the star and eye overlays on shelf
 * options. Foils works out which earned foils count, which one loses its group, which are wanted
 * and which survive the limit, then draws one row per foil kind whose click changes the card's
 * preference through Edit. LimitRows writes straight into the kind's shared settings and then
 * calls Edit with an empty change. Star and Eye pin small round buttons onto an option; their
 * clicks toggle state in CardDesigns and then call Redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// The card editor's sections: the foils, the limits shared by every card,
/// and the stars and eyes on the shelf's options.
/// </summary>
internal static partial class CardEditor
{
    // Foils ride over the whole card, so they get their own section with a
    // thumbnail per foil; earned ones are switched by a click. Ballon and
    // black&gold take turns: switching one on switches the other off.
    private static void Foils(CardData data, PageMemory.CardPref pref, VisualElement right, string tone)
    {
        // Rows go into body, but the section is only added to the right column after all rows are
        // built.
        var (section, body) = Panel("Foils", Loc.T("Glanz über der ganzen Karte", "shine over the whole card"));
        // With no data or no earned foils the list is empty, so every foil row below shows as not
        // earned and none of them gets a click handler.
        var earned = data?.EarnedFoils ?? [];
        body.Add(LimitRows(CardLimits.Foils));
        var row = Row("jm-ed__chips");
        row.Add(Text(Loc.T("Alle Foils entfernen:", "Remove every foil:"), "jm-ed__label"));
        // Both chips start unselected. The argument to NoFoils picks the scope: false for this
        // card, true for every card.
        var thisCard = Chip(Loc.T("Diese Karte", "This card"), false, () => NoFoils(false));
        thisCard.tooltip = Loc.T("Diese Karte zeigt kein Foil mehr, auch keins, das sie später verdient. Anschalten geht weiter einzeln unten.",
                                 "This card shows no foil any more, not even one it earns later. You can still switch them on one by one below.");
        row.Add(thisCard);
        var everyCard = Chip(Loc.T("Alle Karten", "Every card"), false, () => NoFoils(true));
        everyCard.tooltip = Loc.T("Alle Karten ohne Foils; verdiente kommen danach nur noch von Hand. Rückgängig holt alles zurück.",
                                  "Every card without foils; earned ones then come only by hand. Undo brings everything back.");
        row.Add(everyCard);
        body.Add(row);
        // Read once per draw. In manual mode partial foils also take part in the group contest
        // below.
        var manual = CardLimits.Foils.Manual.Value;
        // By hand every earned foil counts, else only the ones that are not partial.
        bool Counts(string f) => manual || !CardParts.IsPartial(f);
        // Only the counted foils go into the contest, so a partial foil in automatic mode can
        // never be the loser.
        var loser = CardParts.GroupLoser(earned.Where(Counts).ToList(), pref);
        // Wanted on this card: not the pair's loser and not switched off here.
        bool Wanted(string f) => f != loser && pref?.FoilsOff?.Contains(f) != true;
        // What the card really shows, after the limit.
        var view = CardParts.ShownFoils(earned.Where(Wanted), pref);
        // The count can only exceed the limit when ShownFoils lets foils past it, and forced foils
        // are the case handled below.
        if (view.Count > CardLimits.Foils.Limit)
            body.Add(Text(Loc.T($"Limit überschritten: {view.Count} Foils auf dieser Karte, erlaubt sind {CardLimits.Foils.Limit}.", $"Limit exceeded: {view.Count} foils on this card, the limit is {CardLimits.Foils.Limit}."), "jm-ed__over"));
        // Every known kind gets a row, earned or not, so unearned foils show as greyed previews.
        foreach (var foil in CardParts.FoilKinds)
        {
            var got = earned.Contains(foil);
            var wanted = Wanted(foil);
            // Over means earned and wanted but cut by ShownFoils. Forced means shown and listed in
            // FoilsForced.
            var over = got && wanted && !view.Contains(foil);
            // A foil listed in FoilsForced that ShownFoils still drops is not treated as forced
            // here; it falls back to the over or earned state.
            var forced = view.Contains(foil) && pref?.FoilsForced?.Contains(foil) == true;
            var opt = Row("jm-ed__foil");
            if (!got) opt.AddToClassList("jm-ed__foil--open");
            var preview = El("jm-ed__foil-pv");
            // The preview texture name joins the tone and the foil, so each tone needs its own set
            // of foil textures.
            PlayerCard.Background(preview, CardParts.Tex("fx-" + tone + "-" + foil), 0);
            opt.Add(preview);
            opt.Add(Text(CardStyles.FoilName(foil), "jm-ed__foil-name"));
            // The order sets precedence: forced beats over, over beats plain earned. The class
            // follows the same order, so only a plainly earned, not-over foil gets the state
            // style.
            opt.Add(Text(
                forced ? Loc.T("von Hand · Limit gesprengt", "by hand · limit broken")
                : over ? Loc.T("verdient · über der Höchstzahl", "earned · over the limit")
                : got ? Loc.T("verdient", "earned")
                : Loc.T("noch nicht erreicht", "not earned yet"),
                forced ? "jm-ed__foil-forced" : got && !over ? "jm-ed__foil-state" : "jm-ed__dim"));
            // Hidden rather than removed, so unearned rows keep the same layout as earned ones.
            var tick = Tick(wanted && !over);
            if (!got) tick.style.visibility = Visibility.Hidden;
            opt.Add(tick);
            // Every row's tooltip starts with the foil's explanation. Only over and forced rows
            // add a line saying what a click will do.
            opt.tooltip = FoilWhy(foil) + (over
                ? "\n" + Loc.T("Klick: trotzdem auf die Karte – das Limit wird für diese Karte überschritten.", "Click: on the card anyway – this card goes over the limit.")
                : forced ? "\n" + Loc.T("Von Hand über das Limit angeschaltet. Klick: wieder herunter.", "Switched on by hand over the limit. Click: take it off again.")
                : "");
            if (got)
            {
                // Over the limit, a click forces the foil onto this card;
                // forced, a click takes it off again. Otherwise a click
                // switches it on or off.
                var which = foil;
                // Snapshot taken at draw time. A click acts on the state as drawn, which stays
                // correct because every Edit here passes true, and the section is presumably
                // rebuilt from the new preference.
                var carried = wanted && !over;
                Hover.OnClick(opt, () =>
                {
                    // Over and forced foils take the forcing path. Each of them leaves FoilsOff
                    // first, so a foil never stays both forced and switched off.
                    if (over || forced)
                    {
                        Edit(p =>
                        {
                            // Created on demand, because a preference may not have a forced list
                            // yet.
                            p.FoilsForced ??= [];
                            p.FoilsOff.Remove(which);
                            // Taking a forced foil off unpicks it and adds it to FoilsOff, so it
                            // stays off instead of coming back as an over foil.
                            if (forced)
                            {
                                p.FoilsForced.Remove(which);
                                p.FoilsPicked = CardLimits.Pick(p.FoilsPicked, which, false);
                                p.FoilsOff.Add(which);
                                return;
                            }
                            // Removing before adding keeps a single entry and moves it to the end
                            // of the forced list.
                            p.FoilsForced.Remove(which);
                            p.FoilsForced.Add(which);
                            p.FoilsPicked = CardLimits.Pick(p.FoilsPicked, which, true);
                        }, true);
                        return;
                    }
                    // Plain toggle. If the foil was carried, it goes into FoilsOff and is
                    // unpicked. If not, it leaves FoilsOff and is picked. Switching on ballon or
                    // blackgold also unpicks and unforces its partner, though the partner is not
                    // put into FoilsOff. Switching blackgold off removes ballon from FoilsOff.
                    Edit(p =>
                    {
                        p.FoilsOff.Remove(which);
                        // The remove-then-add pair leaves at most one entry, whatever the list
                        // held before.
                        if (carried) p.FoilsOff.Add(which);
                        p.FoilsPicked = CardLimits.Pick(p.FoilsPicked, which, !carried);
                        // black&gold and ballon take turns
                        var other = which == "ballon" ? "blackgold" : which == "blackgold" ? "ballon" : null;
                        // Runs only when the clicked foil is being switched on. Switching one of
                        // the pair off leaves the other's pick and forced state untouched.
                        if (other != null && !carried)
                        {
                            p.FoilsPicked = CardLimits.Pick(p.FoilsPicked, other, false);
                            p.FoilsForced?.Remove(other);
                        }
                        // switching black&gold off lets ballon back on
                        if (other == "ballon" && carried) p.FoilsOff.Remove("ballon");
                    }, true);
                });
            }
            else opt.pickingMode = PickingMode.Position;
            body.Add(opt);
        }
        // && binds tighter than ||. The colour row shows when lightning is on the card, or when a
        // colour is already stored and lightning is earned, so a stored colour can still be reset
        // while the foil is cut or off.
        if (view.Contains("lightning") || pref?.FoilColour != null && earned.Contains("lightning"))
        {
            body.Add(Text(Loc.T("Farbe des Blitzeinschlags", "Colour of the lightning strike"), "jm-ed__label"));
            var l = Row("jm-ed__chips");
            // Each entry is an id with its German and English label. The id is what gets stored in
            // FoilColour.
            foreach (var (cid, de, en) in new[]
            {
                ("tier", "Stufe der Karte", "Card tier"),
                ("bronze", "Bronze", "Bronze"), ("silver", "Silber", "Silver"),
                ("gold", "Gold", "Gold"), ("elite", "Elite", "Elite"),
                ("blue", "Blau", "Blue"), ("red", "Rot", "Red"),
            })
            {
                var colour = cid;
                // A null FoilColour reads as tier, and choosing tier stores null again, so tier is
                // never saved as text.
                var chip = Chip(Loc.T(de, en), (pref?.FoilColour ?? "tier") == cid,
                    () => Edit(p => p.FoilColour = colour == "tier" ? null : colour, true));
                if (cid == "tier") chip.tooltip = Loc.T("Bronze, Silber, Gold oder Elite – wie die Karte", "Bronze, silver, gold or elite – like the card");
                l.Add(chip);
            }
            body.Add(l);
        }
        right.Add(section);
    }

    /// <summary>The tier order of a limit's parts: highest tier left on
    /// coins, on top everywhere else.</summary>
    internal static string TierFirst(CardLimits.Kind kind) =>
        ReferenceEquals(kind, CardLimits.Coins) ? Loc.T("höchste Stufe links", "highest tier left") : Loc.T("höchste Stufe oben", "highest tier on top");

    /// <summary>How many of these may be on a card at once, which ones win,
    /// whether earned ones show by themselves and in what order – the same
    /// settings the game has under Einstellungen › Karten, shared with
    /// them.</summary>
    private static VisualElement LimitRows(CardLimits.Kind kind)
    {
        var box = El("jm-ed__limits");
        var head = Row("jm-ed__limits-h");
        head.Add(Text(Loc.T("FÜR ALLE KARTEN", "FOR EVERY CARD"), "jm-ed__limits-t"));
        head.Add(Text(Loc.T("auch unter Einstellungen › Karten", "also under Settings › Cards"), "jm-ed__dim"));
        box.Add(head);
        // The chip that is lit comes from the effective Limit, while the all chip and the click
        // read and write the stored Max.
        var most = kind.Limit;
        var count = Row("jm-ed__chips");
        count.Add(Text(Loc.T("Höchstens gleichzeitig:", "At most at once:"), "jm-ed__label"));
        // Ascending, 0 (= all) last.
        foreach (var n in kind.Most > 5 ? new[] { 1, 2, 3, 4, 5, 0 } : Enumerable.Range(1, kind.Most).ToArray())
        {
            var k = n;
            // A Max of 0 or below means no limit, which lights all. A number lights only while Max
            // is positive and Limit equals it.
            var on = n == 0 ? kind.Max.Value <= 0 : most == n && kind.Max.Value > 0;
            // k is written straight into the shared setting, with 0 for all. The empty Edit only
            // triggers Edit's own follow-up work with the true flag.
            count.Add(Chip(n == 0 ? Loc.T("alle", "all") : n.ToString(), on, () => { kind.Max.Value = k; Edit(_ => { }, true); }));
        }
        box.Add(count);
        var pick = Row("jm-ed__chips");
        pick.Add(Text(Loc.T("Bei mehr gelten:", "With more, these apply:"), "jm-ed__label"));
        {
            // One setting, two chips: exactly one of them is lit.
            var latest = kind.Latest.Value;
            pick.Add(Chip(Loc.T("die zuletzt angeschalteten", "the ones switched on last"), latest,
                () => { kind.Latest.Value = true; Edit(_ => { }, true); }));
            pick.Add(Chip(Loc.T("die ersten", "the first ones"), !latest,
                () => { kind.Latest.Value = false; Edit(_ => { }, true); }));
        }
        box.Add(pick);
        // By itself or by hand: do the earned parts in this group show on
        // every card, or does a card show what you switch on on that card?
        var how = Row("jm-ed__chips");
        how.Add(Text(Loc.T("Verdiente kommen:", "Earned ones come:"), "jm-ed__label"));
        {
            // The same Manual flag that Foils reads to decide whether partial foils count.
            var manual = kind.Manual.Value;
            how.Add(Chip(Loc.T("von selbst", "by themselves"), !manual,
                () => { kind.Manual.Value = false; Edit(_ => { }, true); }));
            how.Add(Chip(Loc.T("nur von Hand", "only by hand"), manual,
                () => { kind.Manual.Value = true; Edit(_ => { }, true); }));
        }
        how.tooltip = Loc.T("Nur von Hand: die Karte zeigt nur, was du hier selbst anschaltest.",
                            "Only by hand: the card shows only what you switch on here yourself.");
        box.Add(how);
        // Only kinds that carry a ByTier setting get the order row.
        if (kind.ByTier != null)
        {
            // Highest first, or the way you picked them; with more than
            // allowed, the highest tiers stay.
            var ord = Row("jm-ed__chips");
            ord.Add(Text(Loc.T("Reihenfolge:", "Order:"), "jm-ed__label"));
            var byTier = kind.ByTier.Value;
            // The label comes from TierFirst, so coins read as left and every other kind reads as
            // top.
            ord.Add(Chip(TierFirst(kind), byTier,
                () => { kind.ByTier.Value = true; Edit(_ => { }, true); }));
            ord.Add(Chip(Loc.T("wie gewählt", "as chosen"), !byTier,
                () => { kind.ByTier.Value = false; Edit(_ => { }, true); }));
            ord.tooltip = Loc.T("Höchste Stufe zuerst – gleiche Stufe in deiner Reihenfolge. Bei mehr als erlaubt bleiben die höchsten Stufen.",
                "Highest tier first – the same tier in your order. With more than allowed the highest tiers stay.");
            box.Add(ord);
        }
        return box;
    }

    /// <summary>
    /// In start mode the change goes to the start preference, and the resulting design is handed to
    /// the start scope through Give. Otherwise it becomes an Edit on the current card.
    /// </summary>
    private static void EditLook(Action<PageMemory.CardPref> change)
    {
        if (_start)
        {
            var s = StartPref();
            change(s);
            Give(_startScope, CardDesigns.Of(s));
            return;
        }
        // Take the design the card shows into its own settings first, then
        // apply the change on top.
        Edit(p =>
        {
            // A null change means drop the card's own design. It returns before anything is copied
            // in or stamped.
            if (change == null) { CardDesigns.DropOwn(p); return; }
            // Copying the shown design in first means a change to one part keeps every other part
            // the card already shows, instead of falling back to defaults.
            var read = CardDesigns.Shown(p, Club, out _);
            if (read != null) CardDesigns.Put(p, read);
            change(p);
            // Stamped after the change, so the card's own design carries the time of its latest
            // edit.
            p.LookAt = CardDesigns.Now;
        }, true);
    }

    /// <summary>Hands a design to this card, the club's cards or every
    /// card; the wider two are remembered for undo.</summary>
    private static void Give(string scope, CardDesigns.Design look)
    {
        // Only the wide scopes are remembered here. A player edit goes through EditLook and Edit
        // instead.
        if (scope != "player") Remember("give");
        switch (scope)
        {
            case "player":
                EditLook(p => CardDesigns.Put(p, look));
                break;
            // GiveTeam reports false when the manager's club is not known yet. The note then asks
            // the user to open a profile of the team, and nothing is applied.
            case "team":
                _note = CardDesigns.GiveTeam(look)
                    ? Loc.T("Alle Karten von " + Career.ManagerClubName + " zeigen jetzt dieses Design.",
                            "Every card of " + Career.ManagerClubName + " shows this design now.")
                    : Loc.T("Dein Verein ist noch nicht bekannt – öffne einmal ein Spielerprofil deines Teams.",
                            "Your club is not known yet – open a player profile of your team once.");
                Changed();
                break;
            // Any scope other than player or team lands here and applies to every card.
            default:
                CardDesigns.GiveAll(look);
                _note = Loc.T("Alle Karten zeigen jetzt dieses Design.",
                              "Every card shows this design now.");
                Changed();
                break;
        }
    }

    /// <summary>A shelf option's star and eye. Locked options get
    /// neither.</summary>
    private static VisualElement Star(VisualElement option, string kind, string id, bool paid)
    {
        // Returns the option untouched, so unpaid or locked options get neither the eye nor the
        // star.
        if (!paid || option.ClassListContains("jm-ed__opt--locked")) return option;
        // The eye is added before the star. It can hide the whole option, and it counts hidden
        // options on the page.
        Eye(option, kind, id);
        var on = CardDesigns.IsStarred(kind, id);
        var star = new VisualElement { name = "jm-ed-star" };
        star.style.position = Position.Absolute;
        star.style.top = 3;
        star.style.right = 3;
        // An 18 by 18 box with radius 9 on every corner draws a full circle.
        star.style.width = star.style.height = 18;
        var r = star.style.borderBottomLeftRadius = star.style.borderBottomRightRadius
              = star.style.borderTopLeftRadius = star.style.borderTopRightRadius = 9;
        // A starred option's circle is darker, 0.55 against 0.35 alpha, on top of the gold tint of
        // the icon.
        star.style.backgroundColor = new Color(0, 0, 0, on ? 0.55f : 0.35f);
        star.style.alignItems = Align.Center;
        star.style.justifyContent = Justify.Center;
        var icon = El("ui-concepts-star_medium");
        icon.pickingMode = PickingMode.Ignore; // the circle behind it takes the click
        icon.style.width = icon.style.height = 12;
        icon.style.unityBackgroundImageTintColor = on ? new Color(0.88f, 0.72f, 0.33f) : new Color(1, 1, 1, 0.35f);
        star.Add(icon);
        star.tooltip = on ? Loc.T("Favorit – Klick nimmt den Stern weg", "Favourite – click to take the star off")
                          : Loc.T("Als Favorit markieren", "Mark as a favourite");
        // Redraw after the toggle, so the star's look and any sorting of favourites come from the
        // stored state.
        Hover.OnClick(star, () => { CardDesigns.ToggleStar(kind, id); Redraw(); });
        // Relative positioning makes the option the anchor for the absolute star and eye.
        option.style.position = Position.Relative;
        option.Add(star);
        return option;
    }

    /// <summary>The switch that shows or hides the hidden options. Hiding is
    /// not deleting: a card wearing a hidden part keeps it.</summary>
    private static VisualElement ShowHiddenButton()
    {
        var w = Row("jm-ed__showhid");
        if (_showHidden) w.AddToClassList("jm-ed__showhid--on");
        // The eye is struck while hidden options stay hidden, and the colours swap between the two
        // states, matching the --on class.
        w.Add(EyeGlyph(!_showHidden,
            _showHidden ? new Color(0.10f, 0.09f, 0.07f) : new Color(0.886f, 0.698f, 0.227f)));
        w.Add(Text(_showHidden ? Loc.T("AUSGEBLENDETE WERDEN GEZEIGT", "HIDDEN ONES SHOWN")
                               : Loc.T("AUSGEBLENDETE ZEIGEN", "SHOW HIDDEN"),
            "jm-ed__showhid-t"));
        // The number is CardDesigns' total of hidden options, not the per-page count that Eye
        // keeps.
        w.Add(Text(CardDesigns.HiddenCount.ToString(), "jm-ed__showhid-n"));
        w.tooltip = Loc.T("Mit dem Auge an einer Option nimmst du sie aus der Auswahl. Nichts wird gelöscht: eine Karte, die sie trägt, behält sie.",
                          "The eye on an option takes it out of the picker. Nothing is deleted: a card that wears it keeps it.");
        // The parts inside ignore the pointer, so the whole row takes the click.
        w.pickingMode = PickingMode.Position;
        Hover.OnClick(w, () => { _showHidden = !_showHidden; Redraw(); });
        return w;
    }

    /// <summary>The eye on the switch, struck through while hidden options
    /// stay hidden. Built from plain elements.</summary>
    private static VisualElement EyeGlyph(bool struck, Color c)
    {
        // Every part ignores the pointer, so clicks reach the switch that holds the glyph.
        var wrap = new VisualElement { pickingMode = PickingMode.Ignore };
        wrap.style.width = 18;
        wrap.style.height = 14;
        wrap.style.alignItems = Align.Center;
        wrap.style.justifyContent = Justify.Center;
        wrap.style.marginRight = 7;
        var eye = new VisualElement { pickingMode = PickingMode.Ignore };
        eye.style.width = 16;
        eye.style.height = 9;
        // A 16 by 9 box with radius 8 gives an oval, and the 5 by 5 pupil with radius 2.5 is a
        // circle.
        var r = eye.style.borderBottomLeftRadius = eye.style.borderBottomRightRadius
              = eye.style.borderTopLeftRadius = eye.style.borderTopRightRadius = 8;
        eye.style.backgroundColor = c;
        eye.style.alignItems = Align.Center;
        eye.style.justifyContent = Justify.Center;
        var pupil = new VisualElement { pickingMode = PickingMode.Ignore };
        pupil.style.width = pupil.style.height = 5;
        r = pupil.style.borderBottomLeftRadius = pupil.style.borderBottomRightRadius
          = pupil.style.borderTopLeftRadius = pupil.style.borderTopRightRadius = 2.5f;
        pupil.style.backgroundColor = new Color(0.12f, 0.11f, 0.10f);
        eye.Add(pupil);
        wrap.Add(eye);
        if (struck)
        {
            // Absolute, so the bar sits over the eye inside the centred wrap instead of taking a
            // place beside it.
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.style.position = Position.Absolute;
            bar.style.width = 19;
            bar.style.height = 2;
            bar.style.backgroundColor = c;
            bar.style.rotate = new StyleRotate(new Rotate(new Angle(-35f, AngleUnit.Degree)));
            wrap.Add(bar);
        }
        return wrap;
    }

    /// <summary>An option's eye: hides it from the shelf or shows it again.
    /// Hidden options are dimmed, and an option this card wears stays
    /// visible.</summary>
    private static void Eye(VisualElement option, string kind, string id)
    {
        // The option's --on class marks the part this card wears.
        var shut = CardDesigns.IsHidden(kind, id);
        // A part this card wears stays up no matter the shelf's switch.
        var worn = option.ClassListContains("jm-ed__opt--on");
        if (shut)
        {
            // Every hidden option drawn is counted, including worn ones and ones shown through the
            // switch.
            _hiddenOnPage++;
            option.style.opacity = 0.45f;
            // A hidden option is dimmed in every case, and removed from layout only when the card
            // does not wear it and the switch is off.
            if (!worn && !_showHidden) option.style.display = DisplayStyle.None;
        }
        var eye = new VisualElement { name = "jm-ed-eye" };
        eye.style.position = Position.Absolute;
        eye.style.top = 3;
        // Top-left, opposite the star at top-right, on the same 18-pixel circle.
        eye.style.left = 3;
        eye.style.width = eye.style.height = 18;
        var r = eye.style.borderBottomLeftRadius = eye.style.borderBottomRightRadius
              = eye.style.borderTopLeftRadius = eye.style.borderTopRightRadius = 9;
        eye.style.backgroundColor = new Color(0, 0, 0, 0.35f);
        eye.style.alignItems = Align.Center;
        eye.style.justifyContent = Justify.Center;
        // The eye itself: an oval with a pupil, dimmed while hidden.
        var a = new VisualElement { pickingMode = PickingMode.Ignore };
        a.style.width = 12;
        a.style.height = 7;
        r = a.style.borderBottomLeftRadius = a.style.borderBottomRightRadius
          = a.style.borderTopLeftRadius = a.style.borderTopRightRadius = 6;
        // The oval fades from 0.8 to 0.35 alpha while hidden, and a bar strikes it through below.
        a.style.backgroundColor = new Color(1, 1, 1, shut ? 0.35f : 0.8f);
        a.style.alignItems = Align.Center;
        a.style.justifyContent = Justify.Center;
        var pupil = new VisualElement { pickingMode = PickingMode.Ignore };
        pupil.style.width = pupil.style.height = 4;
        r = pupil.style.borderBottomLeftRadius = pupil.style.borderBottomRightRadius
          = pupil.style.borderTopLeftRadius = pupil.style.borderTopRightRadius = 2;
        pupil.style.backgroundColor = new Color(0.10f, 0.10f, 0.10f);
        a.Add(pupil);
        eye.Add(a);
        if (shut)
        {
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.style.position = Position.Absolute;
            bar.style.width = 15;
            bar.style.height = 1.5f;
            bar.style.backgroundColor = new Color(1, 1, 1, 0.9f);
            bar.style.rotate = new StyleRotate(new Rotate(new Angle(-35f, AngleUnit.Degree)));
            eye.Add(bar);
        }
        eye.tooltip = shut ? Loc.T("Ausgeblendet – Klick zeigt es wieder", "Hidden – click to show it again")
                           : Loc.T("Ausblenden – verschwindet aus der Auswahl, Karten behalten es", "Hide – leaves the picker, cards keep it");
        // Hiding only changes the shelf. The card's preference is not edited, so a card keeps a
        // part after it is hidden.
        Hover.OnClick(eye, () => { CardDesigns.ToggleHidden(kind, id); Redraw(); });
        option.style.position = Position.Relative;
        option.Add(eye);
    }

    /// <summary>
    /// Two tint names map to live colours: the metal one to the first value of the gold metal, the
    /// c2 one to the look's second colour. Anything else is parsed as an HTML colour. A null tint
    /// is parsed as an empty string, and a failed parse gives gray.
    /// </summary>
    private static Color MetalSwatch(CardStyles.MetalDef m, CardStyles.Look look) =>
        m.Tint switch
        {
            "var(--m)" => CardParts.Metal("gold").Item1,
            "var(--c2)" => look.C2,
            _ => ColorUtility.TryParseHtmlString(m.Tint ?? "", out var c) ? c : Color.gray,
        };

    /// <summary>The colour a metal's ink tint stands for on its
    /// swatch.</summary>
    private static Color InkSwatch(CardStyles.MetalDef m, CardStyles.Look look) =>
        m.Tint switch
        {
            "var(--mh)" => CardParts.Metal("gold").Item3,
            "var(--c1)" => look.C1,
            _ => ColorUtility.TryParseHtmlString(m.Tint ?? "", out var c) ? c : Color.gray,
        };

    /// <summary>
    /// Any kind not listed, including a misspelled one, gets the trophy label.
    /// </summary>
    private static string KindName(string kind) => kind switch
    {
        "metal" => Loc.T("Metall", "Metal"),
        "ink" => Loc.T("Textfarbe", "Text colour"),
        "style" => Loc.T("Rahmen", "Frame"),
        "background" => Loc.T("Muster", "Pattern"),
        "paper" => Loc.T("Papier", "Paper"),
        "rim" => Loc.T("Münzrand", "Coin rim"),
        "shape" => Loc.T("Kartenform", "Card shape"),
        "photo" => Loc.T("Fotoform", "Photo shape"),
        "deco" => Loc.T("Fotoschmuck", "Photo decoration"),
        "badges" => Loc.T("Abzeichen", "Badges"),
        "back" => Loc.T("Rücken", "Back"),
        _ => Loc.T("Pokal", "Trophy"),
    };
}
