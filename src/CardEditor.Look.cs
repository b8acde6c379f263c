using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using FM.Lattice;
using FM.UI;
using Microsoft.Win32;
using SI.Bindable;
using SI.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace IxveVia
{
    internal static partial class CardEditor
    {
        /// <summary>
        /// Builds the look page of the card editor into _page. Every option tile or chip gets a
        /// callback that edits the card's pref through EditLook, and a choice equal to the default
        /// is written as null so the pref stays unset. The current selection of each row is read
        /// from the resolved values in res, not from pref directly.
        /// </summary>
        private static void Look(CardData data, PageMemory.CardPref pref, bool paid)
        {
            // Without paid, only the free look, a veil box and (outside _start) the foils are
            // built, and the method returns before any of the full panels.
            if (!paid)
            {
                var body = Row("jm-ed__cols");
                var left = El("jm-ed__col", "jm-ed__grow");
                var side = El("jm-ed__col", "jm-ed__col--side");
                // The card's own tone counts only when it is "sand" or "slate"; otherwise the
                // plugin setting decides, and any setting other than "sand" gives "slate". For
                // example, a card with no tone and the setting "dark" gets "slate".
                string freeTone = data?.Tone == "sand" || data?.Tone == "slate" ? data.Tone : Plugin.CardTone.Value == "sand" ? "sand" : "slate";
                FreeLook(pref, freeTone, left);
                var veil = VeilBox();
                // The veil sizes itself to its content but is capped at 560 wide so it stays in
                // the left column.
                veil.style.width = StyleKeyword.Auto;
                veil.style.maxWidth = 560f;
                left.Add(veil);
                // The free layout still offers foils in the side column, skipped while _start is
                // set, just as in the paid layout.
                if (!_start) Foils(data, pref, side, freeTone);
                body.Add(left);
                body.Add(side);
                _page.Add(body);
                return;
            }
            var cols = Row("jm-ed__cols");
            var col1 = El("jm-ed__col", "jm-ed__grow");
            var col2 = El("jm-ed__col", "jm-ed__col--side");

            // The pref is first combined with the club by CardDesigns.Apply and then resolved, so
            // res holds the effective style, background, paper, metal, shapes, back, parts, ink,
            // rim and symbol that every panel below marks as current.
            var res = CardStyles.Resolve(CardDesigns.Apply(pref, Club));
            string style = res.Style;
            string bg = res.Bg;
            Designs(pref, paid);

            var (frame, box) = Panel(Loc.T("Rahmen", "Frame"), Loc.T("der Aufbau der Karte: Rand, Namensband, Ecken", "the card's build: border, name band, corners"));
            var opts = Row("jm-ed__opts");
            foreach (var s in CardStyles.Styles)
            {
                string id = s.Id;
                // The preview texture key is "frame-elite" for classic and "frame-st-<id>-elite"
                // otherwise; for id "art" that is "frame-st-art-elite". If no texture exists under
                // that key, the ?? falls back to the classic frame.
                string swap = id == "classic" ? "frame-elite" : "frame-st-" + id + "-elite";
                // Picking classic clears Style to null instead of storing "classic".
                var tile = Option(CardParts.Tex(swap) ?? CardParts.Tex("frame-elite"), s.Name, id == style, s.Paid && !paid, () => EditLook(p => p.Style = id == "classic" ? null : id), true);
                opts.Add(Star(tile, "style", id, paid));
            }
            box.Add(opts);
            col1.Add(frame);

            string tone = data?.Tone == "sand" || data?.Tone == "slate" ? data.Tone : Plugin.CardTone.Value == "sand" ? "sand" : "slate";
            // When the resolved look has no paper of its own, the card's tone ("sand" or "slate")
            // is the paper shown as selected.
            string basePaper = res.Paper ?? tone;
            var (paper, pbox) = Panel(Loc.T("Papier", "Paper"), Loc.T("das Kartenpapier – die Stufenfarbe am Rand bleibt", "the card's paper – the tier colour of the border stays"));
            opts = Row("jm-ed__opts");
            // FirstOrDefault yields null for an unknown background id, and curbg?.Image == true
            // then gives false, so pic is true only for a known background with an image.
            var curbg = CardStyles.Backgrounds.FirstOrDefault(b => b.Id == bg);
            bool pic = curbg?.Image == true;
            foreach (var p in CardStyles.Papers)
            {
                // Papers marked PictureOnly appear only while the current background is a picture.
                if (p.PictureOnly && !pic) continue;
                string id = p.Id;
                string sTone = p.Tone;
                // Slate and sand show their "stock-<id>-gold" texture, the club paper shows
                // "paper-club-shade-gold", and every other paper shows "paper-<id>-gold".
                var swap = id == "slate" || id == "sand" ? CardParts.Tex("stock-" + id + "-gold")
                    : CardParts.Tex(id == "club" ? "paper-club-shade-gold" : "paper-" + id + "-gold");
                var tile = Option(swap, p.Name, id == basePaper, p.Paid && !paid,
                    () => EditLook(prf =>
                    {
                        // Slate and sand are stored as no paper, because the tone field carries
                        // them. The tone is stored only when it differs from the plugin default:
                        // with default "slate", picking sand gives Paper null and Tone "sand".
                        prf.Paper = id == "slate" || id == "sand" ? null : id;
                        prf.Tone = sTone == (Plugin.CardTone.Value == "sand" ? "sand" : "slate") ? null : sTone;
                    }));
                if (id == "club")
                {
                    // A temporary pref holding only the club paper and this card's club colours is
                    // resolved against the colour pair read from the card's visual tree, which
                    // gives the C1 and C2 used to paint the preview.
                    var custom = CardStyles.Resolve(new PageMemory.CardPref
                    { Paper = "club", ClubColours = pref?.ClubColours }, ClubColours.ProfilePair(_card?.panel?.visualTree));
                    if (!p.Paid || paid) tile.tooltip = Loc.T("die Farben seines Vereins aus FM", "his club's colours from FM");
                    // The tile's first hierarchy child is the preview body; when the tile has no
                    // children, the layered preview is skipped and the texture from Option stays.
                    var tileBody = tile.hierarchy.childCount > 0 ? tile.hierarchy[0] : null;
                    if (tileBody != null)
                    {
                        // The preview is built in three layers: the "a" layer tinted with C1 as
                        // the body's own background, then "b" tinted with C2, then the untinted
                        // "shade" layer on top.
                        tileBody.style.backgroundImage = new StyleBackground(CardParts.Tex("paper-club-a-gold"));
                        tileBody.style.unityBackgroundImageTintColor = custom.C1;
                        foreach (var (shade, c1) in new[] { ("b", custom.C2), ("shade", Color.white) })
                        {
                            // Each overlay fills the body absolutely and ignores picking, so
                            // clicks still reach the tile.
                            var lay = new VisualElement { pickingMode = PickingMode.Ignore };
                            lay.style.position = Position.Absolute;
                            lay.style.left = lay.style.top = lay.style.right = lay.style.bottom = 0f;
                            lay.style.backgroundImage = new StyleBackground(CardParts.Tex("paper-club-" + shade + "-gold"));
                            lay.style.unityBackgroundImageTintColor = c1;
                            tileBody.Add(lay);
                        }
                    }
                }
                opts.Add(Star(tile, "paper", id, paid));
            }
            pbox.Add(opts);
            col1.Add(paper);

            var (bgbox, bgin) = Panel(Loc.T("Hintergrund und Muster", "Background and pattern"), Loc.T("Rasen, Flutlicht … ersetzen das Papier, Wellen, Rauten … liegen darüber", "pitch, floodlights … replace the paper, waves, diamonds … lie over it"));
            opts = Row("jm-ed__opts");
            foreach (var b in CardStyles.Backgrounds)
            {
                string id = b.Id;
                // Background previews use the card tone rather than the resolved paper: guilloche
                // shows "guil-<tone>-gold", and the others show "bg-<id>-<tone>". Guilloche is
                // stored as null.
                var swap = id == "guilloche" ? CardParts.Tex("guil-" + tone + "-gold") : CardParts.Tex("bg-" + id + "-" + tone);
                var tile = Option(swap, b.Name, id == bg, b.Paid && !paid, () => EditLook(p => p.Background = id == "guilloche" ? null : id));
                opts.Add(Star(tile, "background", id, paid));
            }
            bgin.Add(opts);
            col1.Add(bgbox);

            // The metal of the pattern's gold parts – shading and casting shadows stay.
            if (pic && curbg.Channels == "two")
            {
                // This panel appears only for a picture background whose Channels is "two"; since
                // pic is true here, curbg is not null.
                var (mbox, min) = Panel(Loc.T("Metall", "Metal"), Loc.T("die Goldteile des Musters – Licht und Schatten bleiben", "the pattern's gold parts – light and shade stay"));
                opts = Row("jm-ed__opts");
                // When no metal is resolved, the "original" tile is the current one, and picking
                // it clears Metal.
                string curm = res.Metal ?? "original";
                foreach (var m in CardStyles.Metals)
                {
                    string id = m.Id;
                    // Only the original tile gets the background texture as its picture; the other
                    // metals get no texture and a colour swatch instead.
                    var tile = Option(id == "original" ? CardParts.Tex("bg-" + bg + "-" + tone) : null, m.Name, id == curm, m.Paid && !paid,
                        () => EditLook(p => p.Metal = id == "original" ? null : id));
                    if (id != "original")
                    {
                        // the swatch shows the colour the pattern's shade will get
                        var sw = El("jm-ed__opt-pv");
                        // A tint of "var(--m)" has no single colour, so the swatch is split into
                        // four equal segments (flexGrow 1 each), one per tier, coloured with the
                        // first colour CardParts.Metal gives for that tier.
                        if (m.Tint == "var(--m)")
                        {
                            // follows the card's own tier – show all four so the tile doesn't lie
                            sw.style.flexDirection = FlexDirection.Row;
                            foreach (var tier in new[] { "bronze", "silber", "gold", "elite" })
                            {
                                var seg = new VisualElement { pickingMode = PickingMode.Ignore };
                                seg.style.flexGrow = 1;
                                seg.style.backgroundColor = CardParts.Metal(tier).Item1;
                                sw.Add(seg);
                            }
                            tile.tooltip = Loc.T("Folgt der Stufe der Karte: Bronze, Silber, Gold oder Elite.", "Follows the card's tier: bronze, silver, gold or elite.");
                        }
                        else sw.style.backgroundColor = MetalSwatch(m, res);
                        // Inserting at index 0 places the swatch ahead of the tile's other
                        // children.
                        tile.Insert(0, sw);
                    }
                    opts.Add(Star(tile, "metal", id, paid));
                }
                min.Add(opts);
                col1.Add(mbox);
            }

            var (shp, sbox) = Panel(Loc.T("Form und Foto", "Shape and photo"), Loc.T("jede Kombination behält die Größe der Karte", "every combination keeps the card's size"));
            sbox.Add(Text(Loc.T("Fotoform", "Photo shape"), "jm-ed__label"));
            opts = Row("jm-ed__opts");
            foreach (var o in CardStyles.PhotoShapes)
            {
                string id = o.Id;
                // Each photo shape is previewed without decoration, and "rect" is stored as null.
                var tile = Option(null, o.Name, id == res.Photo, o.Paid && !paid, () => EditLook(p => p.Photo = id == "rect" ? null : id));
                tile.Insert(0, ShapePreview(id, "none"));
                opts.Add(Star(tile, "photo", id, paid));
            }
            sbox.Add(opts);
            sbox.Add(Text(Loc.T("Fotoschmuck", "Photo decoration"), "jm-ed__label"));
            opts = Row("jm-ed__opts");
            foreach (var o in CardStyles.PhotoDecos)
            {
                string id = o.Id;
                var tile = Option(null, o.Name, id == res.Deco, o.Paid && !paid, () => EditLook(p => p.Deco = id == "none" ? null : id));
                // Decoration previews are drawn on the resolved photo shape, so after the shape
                // changes they show that shape.
                tile.Insert(0, ShapePreview(res.Photo, id));
                opts.Add(Star(tile, "deco", id, paid));
            }
            sbox.Add(opts);
            sbox.Add(Text(Loc.T("Die Wappenform mit Spitze gibt es im Journeybook und im Sammelkartenheft; FMs Oberfläche kann keine Karte so zuschneiden, im Skin bleibt die Karte gerade.", "The shield shape with a point is in the Journeybook and the Trading Card Album; FM's UI cannot cut a card like that, in the skin the card stays straight."), "jm-ed__expl"));
            col1.Add(shp);

            var (rear, rbox) = Panel(Loc.T("Rücken", "Back"), Loc.T("Wappen und Farben vom Verein, der Rand in der Metallfarbe der Stufe", "crest and colours from the club, the border in the tier's metal"));
            opts = Row("jm-ed__opts");
            // Every back preview reuses the card's tier and club data from BackInfo and changes
            // only Back, so the tiles differ only in the kind of back.
            var binfo = BackInfo();
            foreach (var o in CardBack.Kinds)
            {
                string id = o.Id;
                // Turn(true) runs before the pref is edited; classic is stored as null.
                var tile = Option(null, o.Name, id == res.Back, o.Paid && !paid, () => { Turn(true); EditLook(p => p.Back = id == "classic" ? null : id); });
                var spec = El("jm-ed__opt-pv");
                spec.style.alignItems = Align.Center;
                spec.style.justifyContent = Justify.Center;
                spec.style.backgroundColor = new Color(0.10f, 0.095f, 0.09f);
                var sbinfo = new CardBack.Info { Back = id, Tier = binfo.Tier, Club = binfo.Club, ClubId = binfo.ClubId, C1 = binfo.C1, C2 = binfo.C2 };
                // The back is built at 43 by 74 on a fixed dark swatch.
                spec.Add(CardBack.Build(sbinfo, 43f, 74f));
                tile.Insert(0, spec);
                opts.Add(Star(tile, "back", id, paid));
            }
            rbox.Add(opts);
            col1.Add(rear);

            if (!_start)
            {
                // The earned tier is clamped to 0–4, and 0 is shown as "No tier".
                int earned = Math.Clamp(Career.EarnedTier(data?.AllCoins), 0, 4);
                var (tier, tbox) = Panel(Loc.T("Stufe", "Tier"), Loc.T("tiefer stellen geht immer, höher nur im Cheat-Modus", "lower is always fine, higher only in cheat mode"));
                var chips = Row("jm-ed__chips");
                bool cheat = CardCheat.On(pref);
                // A stored tier counts only while it is below the earned one: with earned 3, a
                // stored 1 stays 1, while a stored 5 or 3 shows 3.
                int curTier = pref?.Tier is int pt && pt < earned ? pt : earned;
                // Chips run from the earned tier down to 0, so raising above the earned tier is
                // not offered here.
                for (int t = earned; t >= 0; t--)
                {
                    // The loop variable t is shared by every iteration, so each callback captures
                    // its own copy in show.
                    int show = t;
                    string fn = t == 0 ? Loc.T("Ohne Stufe", "No tier") : TierName(t, Plugin.German);
                    chips.Add(Chip(fn + (t == earned ? Loc.T(" · verdient", " · earned") : ""),
                        !cheat && curTier == t, cheat ? null : () => Edit(prf => prf.Tier = show == earned ? (int?)null : show, true)));
                }
                tbox.Add(chips);
                if (cheat) tbox.Add(Text(Loc.T("Der Cheat-Modus ist an: dort gilt seine Stufe.", "Cheat mode is on: its tier counts."), "jm-ed__expl"));
                col2.Add(tier);
            }

            var (items, ibox) = Panel(Loc.T("Texte und Symbole", "Texts and symbols"), Loc.T("an/aus · Textfarbe · Abzeichen-Seite", "on/off · text colour · badge side"));
            foreach (var part in CardStyles.Parts)
            {
                string id = part.Id;
                // The on state is fixed when the page is built, and a click writes its inverse;
                // the page is rebuilt after the edit, so the next click reads the new state.
                bool on = CardStyles.PartOn(res.Parts, id);
                var row = Row("jm-ed__foil");
                row.Add(Text(part.Name, "jm-ed__foil-name"));
                row.Add(Grow());
                row.Add(Tick(on));
                Hover.OnClick(row, () => EditLook(p =>
                {
                    // The parts map is copied before the flip so the pref's existing dictionary is
                    // not changed in place; the result is passed through CleanParts before it is
                    // stored.
                    var ps = p.Parts != null ? new Dictionary<string, bool>(p.Parts) : new Dictionary<string, bool>();
                    ps[id] = !on;
                    p.Parts = CardStyles.CleanParts(ps);
                }));
                ibox.Add(row);
            }
            ibox.Add(Text(Loc.T("Abzeichen am Bild", "Badges beside the photo"), "jm-ed__label"));
            var sides = Row("jm-ed__chips");
            foreach (var o in CardStyles.BadgeSides)
            {
                string id = o.Id;
                // "right" is the default badge side and is stored as null.
                sides.Add(Chip(o.Name, res.Badges == id, () => EditLook(p => p.Badges = id == "right" ? null : id)));
            }
            ibox.Add(sides);

            ibox.Add(Text(Loc.T("Textfarbe – erst wählen, welcher Text", "Text colour – first pick which text"), "jm-ed__label"));
            var inksParts = CardStyles.InkParts(res.Ink);
            // A remembered text target that is no longer in InkTargets falls back to null, which
            // stands for every text.
            if (_inkTarget != null && !CardStyles.InkTargets.Any(x => x.Id == _inkTarget)) _inkTarget = null;
            var targets = Row("jm-ed__chips");
            // Changing the target only changes the editor state and calls Redraw; the card's pref
            // is not edited.
            targets.Add(Chip(Loc.T("Alle Texte", "Every text"), _inkTarget == null, () => { _inkTarget = null; Redraw(); }));
            foreach (var o in CardStyles.InkTargets)
            {
                string id = o.Id;
                // Targets that have their own entry in the ink map get a " •" mark and a tooltip.
                bool own = inksParts.ContainsKey(id);
                var chip = Chip(o.Name + (own ? " •" : ""), _inkTarget == id, () => { _inkTarget = id; Redraw(); });
                if (own) chip.tooltip = Loc.T("hat eine eigene Farbe", "has its own colour");
                targets.Add(chip);
            }
            ibox.Add(targets);
            var inks = Row("jm-ed__chips");
            // "Auto" for a single text means: fall to the general colour, and below that to the default.
            string cur = _inkTarget != null
                ? inksParts.GetValueOrDefault(_inkTarget) ?? "auto"
                : CardStyles.InkBase(res.Ink) ?? "auto";
            foreach (var m in CardStyles.Inks)
            {
                string id = m.Id;
                // For a single text, "auto" is labelled "like every text", because there it falls
                // back to the general colour.
                string label = id == "auto" && _inkTarget != null ? Loc.T("wie alle Texte", "like every text") : m.Name;
                // A locked ink gets no action. Otherwise InkWith sets the chosen colour on the
                // current target in the existing ink value, or on the general colour when the
                // target is null.
                Action go = m.Paid && !paid ? null : () => EditLook(p => p.Ink = CardStyles.InkWith(p.Ink, _inkTarget, id));
                if (id == "auto")
                {
                    // Auto has no colour of its own, so it is a plain chip without a swatch.
                    inks.Add(Chip(label, cur == id, go));
                    continue;
                }
                var chip = El("jm-ed__chip", "jm-ed__inkchip");
                // A chip without an action is greyed with the off class unless it is the current
                // ink, which stays marked on.
                if (cur == id) chip.AddToClassList("jm-ed__chip--on");
                if (go != null) Hover.OnClick(chip, go);
                else if (cur != id) chip.AddToClassList("jm-ed__chip--off");
                // The swatch shows the colour the text will get, beside the name
                chip.style.flexDirection = FlexDirection.Row;
                chip.style.alignItems = Align.Center;
                var dot = El("jm-ed__inkdot");
                dot.style.height = 10f;
                dot.style.width = 10f;
                dot.style.flexShrink = 0;
                dot.style.marginRight = 6f;
                // A radius of 5 on a 10 by 10 element makes the swatch a circle; flexShrink 0
                // keeps it from being squeezed by a long name.
                dot.style.borderTopLeftRadius = dot.style.borderTopRightRadius =
                    dot.style.borderBottomRightRadius = dot.style.borderBottomLeftRadius = 5f;
                dot.style.backgroundColor = InkSwatch(m, res);
                dot.style.borderLeftWidth = dot.style.borderRightWidth =
                    dot.style.borderTopWidth = dot.style.borderBottomWidth = 1;
                dot.style.borderLeftColor = dot.style.borderRightColor =
                    dot.style.borderTopColor = dot.style.borderBottomColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
                dot.pickingMode = PickingMode.Ignore;
                chip.Add(dot);
                // chips center their own children, so keep the text flush beside its colour
                var tlabel = Text(label);
                tlabel.style.paddingLeft = tlabel.style.paddingRight =
                    tlabel.style.paddingTop = tlabel.style.paddingBottom = 0f;
                tlabel.style.marginLeft = tlabel.style.marginRight =
                    tlabel.style.marginTop = tlabel.style.marginBottom = 0f;
                chip.Add(tlabel);
                inks.Add(chip);
            }
            ibox.Add(inks);
            // The texts panel is inserted first in the side column, ahead of the tier panel added
            // before it.
            col2.Insert(0, items);

            // coins: rim, trophy symbol (card-wide standard), foil
            var (cbox, ce) = Panel(Loc.T("Münzen", "Coins"), "");
            ce.Add(Text(Loc.T("Münzrand", "Coin rim"), "jm-ed__label"));
            opts = Row("jm-ed__opts");
            // A missing rim counts as "metal", and picking metal clears Rim.
            string rimNow = res.Rim ?? "metal";
            foreach (var r in CardStyles.Rims)
            {
                string id = r.Id;
                var tile = Option(null, r.Name, id == rimNow, id != "metal" && !paid, () => EditLook(p => p.Rim = id == "metal" ? null : id));
                tile.Insert(0, CoinView("ball", 3, 0, true, null, id == "metal" ? null : id));
                tile.AddToClassList("jm-ed__opt--coin");
                opts.Add(Star(tile, "rim", id, paid));
            }
            ce.Add(opts);
            ce.Add(Text(Loc.T("Pokal-Design der Titel – diese Karte", "Trophy design of the titles – this card"), "jm-ed__label"));
            opts = Row("jm-ed__opts");
            // The standard trophy look comes from CardParts.TrophyLook and applies to every card;
            // a card's own symbol overrides it.
            string standard = CardParts.TrophyLook;
            string now = res.Symbol ?? standard;
            // The first coin whose key starts with "t:" (ordinal comparison) is used to sample
            // each trophy look; it is null when the card has no such coin.
            var any = data?.AllCoins?.FirstOrDefault(c => c.Key.StartsWith("t:", StringComparison.Ordinal));
            foreach (var (look, de, en, subDe, subEn) in TrophyLookNames)
            {
                // Unlike the other rows, picking a look stores it on the card even when it equals
                // the standard.
                var tile = Option(null, Loc.T(de, en), now == look, look != "flat" && !paid, () => EditLook(p => p.Symbol = look));
                tile.Insert(0, CoinView("trophy", 3, 0, true, Sample(any, look), res.Rim));
                tile.Add(Text(Loc.T(subDe, subEn), "jm-ed__opt-sub"));
                tile.AddToClassList("jm-ed__opt--coin");
                opts.Add(Star(tile, "symbol", look, paid));
            }
            ce.Add(opts);
            var srow = Row("jm-ed__chips");
            srow.Add(Text(Loc.T("Standard für alle Karten: ", "Standard for every card: ") + TrophyLookName(standard), "jm-ed__expl"));
            // The standard button is offered only when this card shows a different look. It writes
            // the global setting first and then clears the card's own symbol, so the card follows
            // the new standard.
            if (now != standard)
                srow.Add(Button(Loc.T("Als Standard nehmen", "Make it the standard"), false,
                    () => { Plugin.TrophyLook.Value = now; EditLook(p => p.Symbol = null); },
                    Loc.T("Alle Karten ohne eigene Wahl zeigen dieses Design", "Every card without its own choice shows this design")));
            // "Like every card" appears only while the resolved look carries its own symbol, and
            // clearing it returns the card to the standard.
            if (res.Symbol != null)
                srow.Add(Button(Loc.T("Wie alle Karten", "Like every card"), false, () => EditLook(p => p.Symbol = null)));
            ce.Add(srow);
            ce.Add(Text(Loc.T("Einzelne Titel bekommen ihr eigenes Design unter Abzeichen (Text der Münze anklicken).", "Single titles get their own design under Badges (click the coin's text)."), "jm-ed__expl"));
            col2.Add(cbox);
            // The foils panel gets the card tone rather than the resolved paper, and it is skipped
            // while _start is set.
            if (!_start) Foils(data, pref, col2, tone);

            var (ubox, ubin) = Panel(Loc.T("Unterseiten", "Sub-pages"), Loc.T("alle Spieler", "every player"));
            var opts2 = Row("jm-ed__chips");
            // Each entry is the big-card flag, the German and English labels, then the German and
            // English tooltips.
            foreach (var (big, on, off, tip, sub) in new[]
            {
                (false, "Ohne Karte", "No card", "Persönliches, Vertrag … mit FMs eigenem Kopf und Foto", "Personal, Contract … with FM's own header and photo"),
                (true, "Große Karte", "Big card", "Die Karte auch dort; FMs Seite wird daneben etwas kleiner eingepasst", "The card there too; FM's page is fitted beside it, a little smaller")
            })
            {
                // This setting is global rather than per card, so a click writes the plugin
                // setting and calls Changed instead of editing the pref.
                var chip = Chip(Loc.T(on, off), Plugin.SubPagesBesideCard.Value == big,
                    () => { Plugin.SubPagesBesideCard.Value = big; Changed(); });
                chip.tooltip = Loc.T(tip, sub);
                opts2.Add(chip);
            }
            ubin.Add(opts2);
            col2.Add(ubox);
            // Both columns are attached to the page only after every panel is built.
            cols.Add(col1);
            cols.Add(col2);
            _page.Add(cols);
        }
    }
}
