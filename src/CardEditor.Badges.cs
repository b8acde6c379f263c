/*
 * Builds the badge part of the card details page from the card's earned coins and its saved
 * preference. Badges fixes which coins fill the limited slots and in what order, which form badges
 * sit beside the photo, and adds panels for both, for the editor of the picked coin and for the
 * full list, to _page. Clicks either change the preference through Edit or SetCoin, or set
 * _editKey and redraw, so the page is rebuilt from that state rather than patched. TrophyPicker,
 * Sample and TrophyLookName serve the coin editor, CoinRow draws one row of the full list, and
 * FreeLook offers the free paper and pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace IxveVia
{
    // Card details page: which coins and form badges the card shows, in
    // which order, and how they look.
    internal static partial class CardEditor
    {
        // The coins on the card first, then the badges beside the photo, the
        // editor for the picked coin and the full list of everything earned.
        private static void Badges(CardData data, PageMemory.CardPref pref)
        {
            // without data the list is empty, so every lookup below runs over no coins instead of
            // failing on null
            var all = data?.AllCoins ?? new List<CardCoin>();
            var limit = CardLimits.Coins.Limit;
            // the saved order wins; without one, manual mode starts empty and automatic mode takes
            // the first coins earned. Keys no longer earned drop out before the cut, e.g. limit 3
            // and saved [a, x, b, c] with x gone gives [a, b, c]. After this filter every key in
            // chosen has a coin in all.
            var chosen = (pref?.Coins ?? (CardLimits.Coins.Manual.Value
                ? new List<string>()
                : all.Take(limit).Select(c => c.Key).ToList()))
                .Where(k => all.Any(c => c.Key == k))
                .Take(limit).ToList();
            // by tier, the order keeps sorted that way by itself; with the
            // arrows you do what you want
            var tiered = CardLimits.Coins.Tiered;
            // OrderByDescending is stable, so coins of the same tier keep their saved order, which
            // is why the arrows only matter inside one tier
            if (tiered) chosen = chosen.OrderByDescending(key => all.First(c => c.Key == key).Tier).ToList();

            var row = Row("jm-ed__cols");
            var list = Panel(Loc.T("Münzen auf der Karte", "Coins on the card"), tiered
                ? Loc.T($"höchstens {limit} · höchste Stufe links, Pfeile bei gleicher Stufe · Text anklicken zum Ändern",
                        $"up to {limit} · highest tier left, arrows within a tier · click the text to change it")
                : Loc.T($"höchstens {limit} · Pfeile für die Reihenfolge · Text anklicken zum Ändern",
                        $"up to {limit} · arrows for the order · click the text to change it"));
            // Panel hands back the outer panel and the body the content goes into
            var panel = list.panel; var body = list.body;
            panel.AddToClassList("jm-ed__grow");
            // trophy coins and the others only swap with their own kind
            bool Together(int from, int to) => from >= chosen.Count || to >= chosen.Count || chosen[from].StartsWith("t:", StringComparison.Ordinal) == chosen[to].StartsWith("t:", StringComparison.Ordinal);
            var slots = Row("jm-ed__slots");
            // one BadgeOrder for all slots, holding the same chosen list, so every slot's moves
            // work on one shared order
            var order = new BadgeOrder { chosen = chosen };
            // the loop runs to the limit, not to the chosen count, so unused places show as free;
            // limit 4 with two coins chosen gives slots 3 and 4 empty. Together keeps trophy keys
            // ("t:") and other keys from trading places.
            for (int i = 0; i < limit; i++)
            {
                if (i >= chosen.Count)
                {
                    slots.Add(Text(Loc.T("frei", "free"), "jm-ed__slot", "jm-ed__slot--empty"));
                    continue;
                }
                string key = chosen[i];
                // cannot miss, chosen was filtered against all above
                var c = all.First(x => x.Key == key);
                var slot = El("jm-ed__slot");
                // the slot number shown counts from 1
                slot.Add(Text((i + 1).ToString(), "jm-ed__ord"));
                slot.Add(CoinView(c.Icon, c.Tier, c.Plaque, true, c));
                var word = Text(c.Label.ToUpperInvariant(), "jm-ed__slot-word");
                // marked while the editor is set on this coin
                if (_editKey == c.Key) word.AddToClassList("jm-ed__slot-word--on");
                // the slot's clicks: the word's editor and the moves to the neighbors
                var act = new SlotActions { key = c.Key, at = i, slot = new SlotMatch { i = i, order = order } };
                // changing the text needs the full version
                if (CardLicense.Paid) { word.tooltip = Loc.T("Text ändern", "Change the text"); Hover.OnClick(word, act.ToggleEdit); }
                slot.Add(word);
                var moves = Row("jm-ed__move");
                // moving only ever exchanges two neighbors
                if (i > 0 && Together(i, i - 1))
                {
                    var l = Text("‹", "jm-ed__arrow");
                    l.tooltip = Loc.T("nach links", "to the left");
                    Hover.OnClick(l, () => { act.MoveUp(); Redraw(); });
                    moves.Add(l);
                }
                moves.Add(Grow());
                // the last chosen coin gets no right arrow, and neither does a coin whose right
                // neighbor is of the other kind
                if (i < chosen.Count - 1 && Together(i, i + 1))
                {
                    var r = Text("›", "jm-ed__arrow");
                    r.tooltip = Loc.T("nach rechts", "to the right");
                    Hover.OnClick(r, () => { act.MoveDown(); Redraw(); });
                    moves.Add(r);
                }
                slot.Add(moves);
                slots.Add(slot);
            }
            body.Add(slots);
            body.Add(LimitRows(CardLimits.Coins));
            row.Add(panel);

            var form = PlayerCard.FormOf(_card);
            // the badges switched off here
            var off = pref?.BadgesOff ?? new List<string>();
            // the form badges run at their own limit and their own picked
            // order
            var badgeLimit = CardLimits.Badges.Limit;
            var badgeHand = CardLimits.Badges.Manual.Value;
            // a badge is wanted when it is not switched off and, in manual mode, also picked; in
            // automatic mode every badge not switched off is wanted
            bool Wanted(string kind) => !off.Contains(kind) && (!badgeHand || pref?.BadgesPicked?.Contains(kind) == true);
            // what really stays on the card comes from CardLimits.Apply over the badges not
            // switched off, so a badge can be wanted and still not be in onCard, the over-limit
            // case named in the tooltip
            var onCard = CardLimits.Apply(CardLimits.Badges, form.Where(b => !off.Contains(b.Kind)),
                b => b.Kind, pref?.BadgesPicked, false, null).Select(b => b.Kind).ToList();
            var picture = Panel(Loc.T("Am Bild", "Beside the photo"),
                Loc.T($"höchstens {badgeLimit} · Klick an/aus", $"up to {badgeLimit} · click on/off"));
            var cpanel = picture.panel; var cbody = picture.body;
            cpanel.AddToClassList("jm-ed__form");
            // every earned badge, in or out; an on-badge beyond the limit has
            // no room on the card
            var strip = Row("jm-ed__slots");
            foreach (var (kind, icon, tier, detail) in form)
            {
                bool on = onCard.Contains(kind);
                bool wanted = Wanted(kind);
                var slot = El("jm-ed__slot", "jm-ed__slot--form");
                if (!on) slot.AddToClassList("jm-ed__slot--off");
                // the tier name becomes its place in CoinTiers; a name not found there gives -1
                slot.Add(CoinView(icon, Array.IndexOf(CardParts.CoinTiers, tier), 0, true));
                slot.Add(Text(FormName(kind).ToUpperInvariant(), "jm-ed__slot-word"));
                slot.tooltip = detail + "\n" + (wanted && !on ? Loc.T("An, aber über der Höchstzahl – ", "On, but over the limit – ") : "") + (wanted ? Loc.T("Klick: vom Bild nehmen", "Click: take it off") : Loc.T("Klick: ans Bild", "Click: show it"));
                string key = kind;
                Hover.OnClick(slot, () => Edit(p =>
                {
                    // the key is removed first so it is in the off list at most once, then added
                    // back only if the badge was wanted; a wanted badge is thus switched off and
                    // an unwanted one on. wanted is the value from when the page was drawn, and
                    // Pick gets the new state.
                    p.BadgesOff ??= new List<string>();
                    p.BadgesOff.Remove(key);
                    if (wanted) p.BadgesOff.Add(key);
                    p.BadgesPicked = CardLimits.Pick(p.BadgesPicked, key, !wanted);
                }));
                strip.Add(slot);
            }
            // placeholders fill up to the badge limit; with as many badges as the limit or more,
            // none are added
            for (int i = form.Count; i < badgeLimit; i++)
                strip.Add(Text(Loc.T("frei", "free"), "jm-ed__slot", "jm-ed__slot--empty", "jm-ed__slot--form"));
            cbody.Add(strip);
            cbody.Add(LimitRows(CardLimits.Badges));
            if (form.Count == 0) cbody.Add(Text(Loc.T("Gerade nichts verdient – kommt mit Amt und Form (Kapitän, Heißer Lauf, Die Mauer …).", "Nothing earned right now – comes with role and form (captain, on fire, brick wall …)."), "jm-ed__expl"));
            row.Add(cpanel);
            _page.Add(row);

            // the editor for one coin – full version only
            var picked = CardLicense.Paid ? all.FirstOrDefault(c => c.Key == _editKey) : null;
            if (picked is not null)
            {
                // trophy coins also get the trophy design
                bool onTrophy = picked.Key.StartsWith("t:", StringComparison.Ordinal);
                var each = Panel((onTrophy ? Loc.T("Münze – ", "Coin – ") : Loc.T("Text unter der Münze – ", "Text under the coin – ")) + picked.Name,
                    Loc.T("nur diese Karte · für alle Karten: Regeln & Symbole", "this card only · for every card: Rules & symbols"));
                var epanel = each.panel;
                var left = each.body;
                if (onTrophy) left.Add(TrophyPicker(picked, pref));

                // the word of this coin only – empty or the default back
                var row2 = Row("jm-ed__field-row");
                // a copy of _editKey, so the callbacks below keep this coin's key even after
                // _editKey moves to another coin
                var wkey = _editKey;
                row2.Add(TextBox(picked.Label, 16, v => Edit(pf =>
                {
                    pf.Labels ??= new Dictionary<string, string>();
                    // blank text removes the entry so the default word comes back; other text is
                    // stored trimmed
                    if (string.IsNullOrWhiteSpace(v)) pf.Labels.Remove(wkey); else pf.Labels[wkey] = v.Trim();
                }, false)));
                // Standard drops this coin's own text, same as emptying the box
                row2.Add(Button(Loc.T("Standard", "Standard"), false, () => Edit(pf => pf.Labels?.Remove(wkey)), null));
                row2.Add(Text(Loc.T("die Zahl steht immer am Symbol, der Text nur das Wort", "the number always sits on the symbol, the text holds only the word"), "jm-ed__expl"));
                if (onTrophy) left.Add(Text(Loc.T("Text unter der Münze", "Text under the coin"), "jm-ed__label"));
                left.Add(row2);
                _page.Add(epanel);
            }

            // the full list as a table: tick, coin, name, value, tier, progress
            // and the text below the symbol
            var rights = Panel(Loc.T("Alles Verdiente", "Everything earned"), Loc.T($"{all.Count} Abzeichen", $"{all.Count} badges"));
            var rpanel = rights.panel; var right = rights.body;
            var head = Row("jm-ed__tr", "jm-ed__tr--head");
            // each header is a German and English caption and the column class it lines up with
            foreach (var (h, eh, col) in new[] { ("", "", "jm-ed__c-tick"), ("", "", "jm-ed__c-coin"), ("ABZEICHEN", "BADGE", "jm-ed__c-name"), ("WERT", "VALUE", "jm-ed__c-val"), ("STUFE", "TIER", "jm-ed__c-tier"), ("NÄCHSTE STUFE", "NEXT TIER", "jm-ed__c-next"), ("TEXT AUF KARTE", "TEXT ON CARD", "jm-ed__c-word") })
                head.Add(Text(Loc.T(h, eh), "jm-ed__th", col));
            right.Add(head);
            if (all.Count == 0) right.Add(Text(Loc.T("Noch keine Abzeichen verdient.", "No badges earned yet."), "jm-ed__expl"));
            // the full list is shown in three groups by key prefix: "t:" for titles, "a:" for
            // awards, no colon at all for milestones; empty groups get no heading
            foreach (var (head2, ehead2, pick) in new (string, string, Func<CardCoin, bool>)[]
            {
                ("Titel & Wettbewerbe", "Titles & competitions", c => c.Key.StartsWith("t:", StringComparison.Ordinal)),
                ("Auszeichnungen", "Awards", c => c.Key.StartsWith("a:", StringComparison.Ordinal)),
                ("Meilensteine", "Milestones", c => !c.Key.Contains(':')),
            })
            {
                var group = all.Where(pick).ToList();
                if (group.Count == 0) continue;
                right.Add(Text(Loc.T(head2, ehead2).ToUpperInvariant(), "jm-ed__grp"));
                // a coin counts as on when its key is in chosen, and the row gets the same list to
                // change
                foreach (var c in group) right.Add(CoinRow(c, chosen.Contains(c.Key), chosen, all));
            }
            _page.Add(rpanel);
        }

        // the trophy looks to choose from: id, German and English name,
        // German and English description
        private static IReadOnlyList<(string id, string de, string en, string deTip, string enTip)> TrophyLookNames => CardStyles.CoinSymbols;

        private static VisualElement TrophyPicker(CardCoin coin, PageMemory.CardPref pref)
        {
            var license = CardLicense.Paid;
            // the design is saved under the key SharedKey gives, not under coin.Key itself
            var k = CardCheat.SharedKey(coin.Key);
            // null when there is no preference, no symbol map or no entry, and then "Like the
            // card" is the selected option
            string cur = pref is not null && pref.Symbols is not null && pref.Symbols.TryGetValue(k, out var p) ? p : null;
            var group = El("jm-ed__col");
            group.Add(Text(Loc.T("Pokal-Design", "Trophy design"), "jm-ed__label"));
            var opts = Row("jm-ed__opts");
            // removing the entry makes the coin follow the card's look again; its subtitle names
            // that look, the card's own symbol or CardParts.TrophyLook when it has none
            var idle = Option(null, Loc.T("Wie die Karte", "Like the card"), cur == null, false, () => Edit(p => p.Symbols?.Remove(k)));
            idle.Insert(0, CoinView("trophy", coin.Tier, 0, true, Sample(coin, null)));
            idle.Add(Text(TrophyLookName(CardStyles.Of(_card).Symbol ?? CardParts.TrophyLook), "jm-ed__opt-sub"));
            idle.AddToClassList("jm-ed__opt--coin");
            opts.Add(idle);
            foreach (var (id, de, en, dtt, ltt) in TrophyLookNames)
            {
                string look = id;
                // without the full version only the flat look is free
                var o = Option(null, Loc.T(de, en), cur == look, look != "flat" && !license,
                    () => Edit(p => { p.Symbols ??= new(); p.Symbols[k] = look; }));
                o.Insert(0, CoinView("trophy", coin.Tier, 0, true, Sample(coin, look)));
                o.Add(Text(Loc.T(dtt, ltt), "jm-ed__opt-sub"));
                o.AddToClassList("jm-ed__opt--coin");
                opts.Add(o);
            }
            group.Add(opts);
            return group;
        }

        // a sample coin for the little coins in the picker
        private static CardCoin Sample(CardCoin title, string look) =>
            new() { Key = title?.Key ?? "t:", CompId = title?.CompId ?? 0, Cup = title?.Cup ?? "", Trophy = look };


        // the readable name of a trophy look
        private static string TrophyLookName(string id)
        {
            var row = TrophyLookNames.FirstOrDefault(x => x.id == id);
            // the default tuple has a null id, so an unknown id is shown as it is
            return row.id is null ? id : Loc.T(row.de, row.en);
        }

        // one row of the full list – from here the coin gets onto the card or
        // off it, and its text is picked for changing
        private static VisualElement CoinRow(CardCoin c, bool on, List<string> chosen, List<CardCoin> all)
        {
            bool de = Plugin.German;
            var row = Row("jm-ed__tr");
            if (on) row.AddToClassList("jm-ed__tr--on");
            var tick = Tick(on);
            tick.AddToClassList("jm-ed__c-tick");
            var tickKey = c.Key;
            // SetCoin gets the same chosen list the slots were drawn from
            Hover.OnClick(tick, () => SetCoin(tickKey, chosen)); // on the card or off, at once
            tick.tooltip = on ? Loc.T("von der Karte nehmen", "take it off the card") : Loc.T("auf die Karte", "put it on the card");
            row.Add(tick);
            var coin = CoinView(c.Icon, c.Tier, c.Plaque, false, c);
            coin.AddToClassList("jm-ed__c-coin");
            row.Add(coin);
            var name = Text(c.Name, "jm-ed__td", "jm-ed__c-name");
            if (c.Detail.Length > 0) name.tooltip = c.Detail;
            row.Add(name);
            bool milestone = !c.Key.Contains(':');
            // milestones show their count; other coins show how often they were won, e.g. N 3
            // gives "3×", or a check mark when N is 0
            row.Add(Text(milestone ? c.Value.ToString() : c.N > 0 ? c.N + "×" : "✓", "jm-ed__td", "jm-ed__c-val"));
            // the tier is clamped to 1..4 for the colour class, so a tier of 0 uses the class of
            // index 1 and anything above 4 that of index 4
            row.Add(Text(TierName(c.Tier, de).ToUpperInvariant(), "jm-ed__tier", "jm-ed__tier--" + CardParts.CoinTiers[Math.Clamp(c.Tier, 1, 4)], "jm-ed__c-tier"));
            var nextEl = El("jm-ed__c-next");
            if (milestone && c.Next > 0)
            {
                // the gap to the next tier, e.g. Value 30 and Next 50 gives "20 more to" the next
                // tier's name
                nextEl.Add(Text(Loc.T($"noch {c.Next - c.Value} bis {TierName(c.Tier + 1, true)}", $"{c.Next - c.Value} more to {TierName(c.Tier + 1, false).ToLowerInvariant()}"), "jm-ed__next"));
                var bar = El("jm-ed__bar");
                var fill = El("jm-ed__bar-fill", "jm-ed__bar-fill--" + CardParts.CoinTiers[Math.Clamp(c.Tier + 1, 1, 4)]);
                // the bar width is the share of the way to Next, 30 of 50 gives 60%, held between
                // 2% so a start still shows and 100% so overshooting stays inside; Math.Max keeps
                // the divisor at least 1
                fill.style.width = Length.Percent(Math.Clamp(100f * c.Value / Math.Max(1, c.Next), 2f, 100f));
                bar.Add(fill); nextEl.Add(bar);
            }
            else nextEl.Add(Text(c.Tier >= 4 ? Loc.T("höchste Stufe", "top tier") : c.Detail, "jm-ed__next"));
            row.Add(nextEl);
            // the text below the symbol – click to change it
            var word = Row("jm-ed__word", "jm-ed__c-word");
            if (_editKey == c.Key) word.AddToClassList("jm-ed__word--on");
            var pen = El("jm-ed__pen", "ui-concepts-edit_small");
            word.Add(pen);
            if (c.Plaque > 0) word.Add(Text(c.Plaque.ToString(), "jm-ed__plaque-in"));
            word.Add(Text(c.Label.ToUpperInvariant(), "jm-ed__word-text"));
            if (CardLicense.Paid)
            {
                word.tooltip = Loc.T("Text ändern", "Change the text");
                // clicking the row of the coin being edited closes the editor, any other row moves
                // it there
                Hover.OnClick(word, () => { _editKey = _editKey == c.Key ? null : c.Key; Redraw(); });
            }
            else // without the full version the texts stay as they are
            {
                pen.style.display = DisplayStyle.None;
                word.tooltip = Loc.T("Texte ändern: Vollversion", "Changing texts: full version");
            }
            row.Add(word);
            return row;
        }

        // the readable name of a form badge
        private static string FormName(string kind) =>
            CardStyles.FormBadges.FirstOrDefault(x => x.Id == kind) is var b && b.Id is not null ? Loc.T(b.De, b.En) : kind;

        // paper and pattern of the card, as far as they are free
        private static void FreeLook(PageMemory.CardPref pref, string tone, VisualElement left)
        {
            // shown is the look the card really gets, after the club's designs are applied to the
            // preference
            var shown = CardStyles.Resolve(CardDesigns.Apply(pref, Club));
            // any setting other than "sand" counts as slate
            var standard = Plugin.CardTone.Value == "sand" ? "sand" : "slate";

            var ppanel = Panel(Loc.T("Papier", "Paper"), Loc.T("das Kartenpapier – die Stufenfarbe am Rand bleibt", "the card's paper – the tier colour of the border stays"));
            var p = ppanel.panel; var rightP = ppanel.body;
            var papers = Row("jm-ed__opts");
            // only the free slate and sand papers; choosing one clears a paid paper and stores no
            // tone when it is the standard one, so the card then follows the setting
            foreach (var w in CardStyles.Papers.Where(x => x.Id is "slate" or "sand" && !x.Paid))
            {
                string id = w.Id;
                // marked only when no paper override is set and the id is the current tone
                papers.Add(Option(CardParts.Tex("stock-" + id + "-gold"), w.Name, shown.Paper is null && id == tone, false, () => EditLook(pf => { pf.Paper = null; pf.Tone = id == standard ? null : id; })));
            }
            rightP.Add(papers);
            left.Add(p);

            var pattern = Panel(Loc.T("Muster", "Pattern"), Loc.T("das Guilloché hinter der Karte an oder aus", "the guilloché behind the card on or off"));
            var q = pattern.panel; var rightQ = pattern.body;
            papers = Row("jm-ed__opts");
            // off or on – the other backgrounds are paid
            foreach (var w in CardStyles.Backgrounds.Where(x => x.Id is "guilloche" or "plain" && !x.Paid))
            {
                string id = w.Id;
                // the guilloché preview uses its own texture in the current tone, the plain one a
                // background texture in that tone
                var img = CardParts.Tex(id == "guilloche" ? "guil-" + tone + "-gold" : "bg-" + id + "-" + tone);
                // guilloché is stored as no background at all, plain as its id
                papers.Add(Option(img, w.Name, id == shown.Bg, false, () => EditLook(pf => pf.Background = id == "guilloche" ? null : id)));
            }
            rightQ.Add(papers);
            left.Add(q);
        }
    }
}
