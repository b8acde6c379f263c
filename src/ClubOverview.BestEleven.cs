/*
 * Draws parts of a club overview page with Unity UI Toolkit: a last-match ticket with a tilted
 * result stamp, a team-of-the-season pitch laid out as 4-2-3-1, and small player cards that mail
 * views reuse, plus a short-lived scan of the game's own hover hotspots. On the pitch, Eleven asks
 * PickEleven for players, and PickEleven scores position strings with Fit. Eleven then resolves a
 * look for each player and draws it through ElevenCard, SmallElevenCard and Preview. Shared state
 * includes ElevenSince (the first draw time per club), the Logged set that keeps log lines to one
 * each, the Elevens list and the cached _fmSpots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using FM.GamePlugin;
using UnityEngine;
using UnityEngine.UIElements;
using SI.UI;
using Il2CppInterop.Runtime;
using BepInEx.Core.Logging.Interpolation;

namespace IxveVia
{
    internal static partial class ClubOverview
    {
        static void LastTicket(VisualElement box, Data d, bool de)
        {
            var s = El(box, 1288, 14, 312, 126);
            T(s, de ? "LETZTES SPIEL" : "LAST MATCH", 0, 0, 15, Gold, "bc");

            // Takes the first two digit runs split by a hyphen, en dash or colon, so "2 – 1" gives
            // home 2 and away 1. Without a match the panel only shows the no-match line.
            var m = Regex.Match(d.LastResult, @"(\d+)\s*[-–:]\s*(\d+)");
            if (!m.Success) { T(s, de ? "Noch kein Spiel." : "No match yet.", 0, 30, 14, Dim, "r"); return; }
            int hs = int.Parse(m.Groups[1].Value), aw = int.Parse(m.Groups[2].Value);
            bool home = d.LastHomeId == d.Id;
            // Turns the score to the club's side: an away result of "1-3" gives us 3 and them 1.
            int us = home ? hs : aw, them = home ? aw : hs;
            var card = El(s, 0, 24, 252, 72); card.style.backgroundColor = new Color(.114f, .106f, .098f); Round(card, 6);
            card.style.overflow = Overflow.Hidden;
            // the background is the ground the match was played at, softly tinted so the
            // typing on top stays the big thing
            var bg = El(card, 0, 0, 252, 72);
            // The id passed is always the home side's: the club's own when it played at home, else
            // the last home team's.
            Pic(bg, StadiumPicture(d.LastStadiumId, home ? d.Id : home ? d.LastAwayId : d.LastHomeId), ScaleMode.ScaleAndCrop);
            bg.style.unityBackgroundImageTintColor = new Color(.58f, .58f, .58f, 1);
            Border(card, 1, new Color(1, .94f, .80f, 0.30f));
            T(card, (d.LastComp + " · " + d.LastDate).ToUpperInvariant(), 12, 7, 10.5f, new Color(.725f, .686f, .624f), "bc", 200);
            Crest(card, d.LastHomeId, 12, 26, 24);
            T(card, $"{d.LastHome}  {hs} – {aw}  {d.LastAway}", 42, 28, 15, Tx, "bc", 170);
            T(card, (d.LastStadium + (d.LastAttendance.Length > 0 ? " · " + d.LastAttendance : "")).ToUpperInvariant(), 12, 52, 10.5f, new Color(.725f, .686f, .624f), "bc", 200);
            // Six rotated squares sit at x 246 of the 252-wide card, from y 2 to 62 in steps of
            // 12, and the card's hidden overflow clips them.
            for (int i = 0; i < 6; i++)                          // the edge's little diamonds
            {
                var dia = El(card, 246, i * 12 + 2, 9, 9); dia.style.backgroundColor = HeadBg;
                dia.style.rotate = new StyleRotate(new Rotate(new Angle(45, AngleUnit.Degree)));
            }

            // Win, Even and Loss colour the frame and all stamp text alike.
            Color c = us > them ? Win : us == them ? Even : Loss;
            var plate = El(s, 214, 16, 80, 80); Round(plate, 40); Border(plate, 2.5f, new Color(c.r, c.g, c.b, 0.85f));   // the plate frames the whole stamp
            plate.style.rotate = new StyleRotate(new Rotate(new Angle(-14, AngleUnit.Degree)));   // a little rubber-stamp crookedness
            // the word, the score and the stamp number may reach past the plate's edge
            T(plate, us > them ? (de ? "GEWONNEN" : "WON") : us == them ? (de ? "REMIS" : "DRAW") : (de ? "VERLOREN" : "LOST"), 0, 13, 11, c, "bc", 75, TextAnchor.UpperCenter).style.overflow = Overflow.Visible;
            T(plate, $"{us}:{them}", 0, 26, 26, c, "bc", 75, TextAnchor.UpperCenter).style.overflow = Overflow.Visible;
            // the number on its own line beneath the score
            int n = d.Games / 100000;
            if (n > 0) T(plate, "Nº " + n, 0, 54, 9, c, "bc", 75, TextAnchor.UpperCenter).style.overflow = Overflow.Visible;

            // the match report behind the card
            MatchLink(card, de ? "Spielbericht" : "Match report", home ? d.LastAway : d.LastHome, d.LastResult,
                () => MatchCell("Club.MainTeam.LastFixture"),   // the latest played result row
                () => P("Club.MainTeam.LastFixture.ResultLinkable"), () => P("Club.MainTeam.LastFixture.ResultLinkableNoSpaces"));
            // the expected goals under it, where they are known
            string xg = d.LastXgFor >= 0 ? $" · xG {d.LastXgFor:0.0} – {d.LastXgAgainst:0.0}" : "";
            // The opponent's name sits under the card, and xG is added only when LastXgFor is not
            // negative.
            T(s, (home ? d.LastAway : d.LastHome) + xg, 0, 104, 13, Mu, "r", 312);
        }

        // ---- the eleven -------------------------------------------------

        // can this player play that spot – 2/1/0
        static int Fit(string pos, string slot)
        {
            // The result is 2 for a natural fit, 1 for makeshift and 0 otherwise. Only the first
            // bracket of L, R and C letters gives the sides, and it holds for every code, with "C"
            // when there is none. "D/WB (RL)" gives sides "RL" and codes {D, WB}, so DL scores 2
            // and DC scores 0. In "M (C), AM (R)" only "C" is read, so AMR scores 1.
            string fp = (pos ?? "").ToUpperInvariant();
            var ms = Regex.Match(fp, @"\(([LRC]+)\)");                  // the sides behind  D/WB (RL),  M (C)
            string sides = ms.Success ? ms.Groups[1].Value : "C";
            var codes = new HashSet<string>(Regex.Replace(fp, @"\(.*?\)", "").Split(new[] { '/', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
            bool side(char ch) => sides.IndexOf(ch) >= 0;
            switch (slot)
            {
                // Either GK or TW counts as a keeper.
                case "GK": return codes.Contains("GK") || codes.Contains("TW") ? 2 : 0;
                case "DC": return codes.Contains("D") && side('C') ? 2 : codes.Contains("DM") ? 1 : 0;
                case "DL": case "DR":
                    if ((codes.Contains("D") || codes.Contains("WB")) && side(slot == "DL" ? 'L' : 'R')) return 2;
                    return codes.Contains("D") || (codes.Contains("M") && side(slot == "DL" ? 'L' : 'R')) ? 1 : 0;
                case "DM": return codes.Contains("DM") || (codes.Contains("M") && side('C')) ? 2 : (codes.Contains("D") && side('C')) || (codes.Contains("AM") && side('C')) ? 1 : 0;
                case "AMC": return codes.Contains("AM") && side('C') ? 2 : codes.Contains("M") && side('C') ? 1 : codes.Contains("ST") ? 1 : 0;
                case "AML": case "AMR":
                    if ((codes.Contains("AM") || codes.Contains("M")) && side(slot == "AML" ? 'L' : 'R')) return 2;
                    if (codes.Contains("ST") || codes.Contains("AM")) return 1; return 0;
                case "ST": return codes.Contains("ST") ? 2 : codes.Contains("AM") && side('C') ? 1 : 0;
            }
            // Any slot name not listed above scores 0.
            return 0;
        }

        // who plays where: natural fits first, then the rest; the most appearances,
        // ties go to the better rating
        static List<(Person p, float x, float y)> PickEleven(List<Person> squad)
        {
            // Indices in pref point into F4231 and set the order in which slots choose, so slot 10
            // gets the first pick of the squad.
            var used = new HashSet<int>(); var xi = new List<(Person, float, float)>();
            int[] pref = { 10, 0, 7, 8, 6, 9, 4, 5, 2, 1, 3 };
            var pick = new Person[F4231.Length];
            // The need-2 pass runs before the need-1 pass, so natural fits fill every slot they
            // can before any makeshift player is placed. Only players with appearances count, and
            // each Index is used once.
            foreach (int need in new[] { 2, 1 })
                foreach (int si in pref)
                {
                    if (pick[si] != null) continue;
                    var best = squad.Where(p => !used.Contains(p.Index) && p.Apps > 0 && Fit(p.Pos, F4231[si].pos) >= need)
                                    .OrderByDescending(p => p.Apps).ThenByDescending(p => p.Rating).FirstOrDefault();
                    if (best != null) { pick[si] = best; used.Add(best.Index); }
                }
            // Slots nobody fits stay empty and are dropped, so the list can be shorter than F4231.
            // It follows slot order, not pick order.
            for (int i = 0; i < F4231.Length; i++) if (pick[i] != null) xi.Add((pick[i], F4231[i].x, F4231[i].y));
            return xi;
        }

        static void Eleven(Data d, bool de)
        {
            // the panel with its head, the link to the squad and the guide line under it
            var box = Box(266, 160, 560, 790, de ? "Elf der Saison" : "Team of the season");
            // The squad link tries names with the club in both languages, then plain ones.
            HeadLink(box, de ? "Kader" : "Squad", () => FmNav.Item(de ? "Kader" : "Squad", new[] { d.Name + " Squad", d.Name + " Kader", "Squad", "Players", "Kader", "Spieler" }, new[] { FirstTeam }));
            T(box, de ? "Meiste Einsätze je Platz (4-2-3-1) · Karten wie im Profil" : "Most appearances per spot (4-2-3-1) · cards as in the profile", 14, 30, 12, Mu, "r", 532);
            var fp = El(box, 14, 54, 532, 722); Round(fp, 4); fp.style.backgroundColor = new Color(.184f, .42f, .227f);
            // the field markings: the outline, the halfway line, the centre circle and both boxes
            foreach (var (pl, pt, pw, ph, circ) in new[] { (8, 8, 516, 706, false), (8, 361, 516, 0, false), (211, 306, 110, 110, true),
                                                              (133, 8, 266, 96, false), (133, 618, 266, 96, false) })
            {
                // A zero height marks a line, drawn as a filled bar 1.5 high. Every other entry is
                // a bordered box, and the 110-wide one is rounded by 55 into the centre circle.
                var ft = El(fp, pl, pt, pw, ph == 0 ? 1.5f : ph); if (ph == 0) ft.style.backgroundColor = new Color(.957f, .937f, .886f, .32f); else Border(ft, 1.5f, new Color(.957f, .937f, .886f, .32f));
                if (circ) Round(ft, 55);
            }
            var xi = PickEleven(d.Squad);

            // With no one placed, the message tells an empty squad apart from a squad without
            // appearances.
            if (xi.Count == 0) { T(fp, d.Squad.Count == 0 ? (de ? "FM liefert den Kader noch …" : "FM is still sending the squad …") : (de ? "Noch keine Einsätze in dieser Saison." : "No appearances yet this season."), 20, 340, 15, Tx, "sb", 492, TextAnchor.UpperCenter); return; }

            // the look per player: the captured card where there is one, else the full look
            var resolved = xi.Select(t =>
            {
                var k = PageMemory.KeysOf(t.p.Name);
                var own = PlayerCard.FieldLookOf(k);
                // A captured card gives tier and tags from Item1 and Item3. Otherwise FullLook may
                // still be without a value.
                return own.HasValue ? (own.Value.Item1, own.Value.Item3) : FullLook(t.p, k);
            }).ToList();
            float now = Time.unscaledTime;
            // The first time this club's eleven is drawn is stored, and the 15-second wait below
            // counts from it.
            if (!ElevenSince.TryGetValue(d.Id, out var since)) ElevenSince[d.Id] = since = now;
            // until every look is in (or 15 seconds have passed) the cards show the quick look,
            // then all cards switch at once
            bool all = resolved.All(f => f.HasValue) || now - since > 15f;
            if (!all && Logged.Add("xiwait" + d.Id)) Plugin.Logger.LogInfo($"Club page: eleven waits for {resolved.Count(f => !f.HasValue)} careers, then all cards at once.");
            for (int i = 0; i < xi.Count; i++)
            {
                var (p, x, y) = xi[i];
                // Until all looks are in, every card uses QuickLook, even one whose look is ready,
                // so no card changes alone.
                var look = !all || !resolved[i].HasValue ? QuickLook(p, PageMemory.KeysOf(p.Name)) : resolved[i].Value;
                // x and y are fractions of the 532 by 722 field, so x 0.5 puts the card's left
                // edge at 266 − 45.15 = 220.85.
                ElevenCard(fp, p, x * 532 - 45.15f, y * 722 - 61.49f, .43f, de, look);
            }
            // The key includes the count, so the list is logged again when the number of placed
            // players changes.
            if (Logged.Add("xi" + d.Id + xi.Count))
                Plugin.Logger.LogInfo($"Club page: eleven of the season {string.Join(", ", xi.Select(x => $"{x.p.Name} ({x.p.Pos}, {x.p.Apps})"))}.");
        }

        // a mail's player card: the same card as on the eleven; without a captured card the
        // look kept from the career wins over the quick one where it is known or better
        internal static VisualElement MailCard(VisualElement parent, string name, int id, int nation, string number, string pos, int apps, double rating, int goals, int clean,
                                               int capps, int cgoals, int cclean, int cast, int cpotm, int cclubs, float x, float y, float s, out int tier, string band = null)
        {
            // An Index of -1 makes SmallElevenCard return before linking or hover, so mail cards
            // stay plain.
            var p = new Person { Name = name ?? "", Band = band ?? "", Id = id, Nation = nation, Number = number ?? "", Pos = pos ?? "", Apps = apps, Rating = rating,
                                 Goals = goals, Clean = clean, CApps = capps, CGoals = cgoals, CClean = cclean, CAst = cast, CPotm = cpotm, CClubs = cclubs, Index = -1 };
            var keys = PageMemory.KeysOf(p.Name);
            var own = PlayerCard.FieldLookOf(keys);
            string prefPos = PageMemory.CardPrefOf(keys)?.Position;
            // The kept look is looked up with the player's chosen card position when one is set,
            // else with his listed position.
            string keptPos = prefPos != null && prefPos.Length > 0 ? prefPos : p.Pos;
            bool known = Career.MilestonesKnown(p.Name, keys) || MailCareers.Finished.Contains(p.Name) || (PageMemory.MilestonesOf(keys)?.Count ?? 0) > 0;
            (int, List<string>) look;
            if (own.HasValue) look = (own.Value.Item1, own.Value.Item3);
            else
            {
                var quick = QuickLook(p, keys);
                var kept = KeptLook(p, keys, keptPos, out int keptApps);
                // A kept look made with fewer career apps than now is out of date, so the quick
                // look wins. Otherwise the kept look wins if milestones are known or its tier is
                // not lower. Quick tier 2 against kept tier 3 with 120 kept apps and 118 now gives
                // the kept look.
                look = !kept.HasValue || keptApps < p.CApps ? quick : known || kept.Value.Item1 >= quick.Item1 ? kept.Value : quick;
            }
            // The caller receives the tier of whichever look was chosen.
            tier = look.Item1;
            return ElevenCard(parent, p, x, y, s, Plugin.German, look);
        }

        // the card's tone: the player's own choice, else the setting where the design is his own,
        // else the tone seen last, else the setting
        static VisualElement ElevenCard(VisualElement parent, Person p, float x, float y, float s, bool de, (int, List<string>) look)
        {
            var keys = PageMemory.KeysOf(p.Name);
            var pref = CardDesigns.Apply(PageMemory.CardPrefOf(keys), null);
            var seen = PageMemory.LookOf(keys);
            // The checks run in this order, and any tone other than "sand" falls to "slate".
            string tone = pref?.Tone is "sand" or "slate" ? pref.Tone
                        : CardDesigns.HasOwn(pref) ? (Plugin.CardTone.Value == "sand" ? "sand" : "slate")
                        : seen?.Item2 is "sand" or "slate" ? seen.Value.Item2
                        : Plugin.CardTone.Value == "sand" ? "sand" : "slate";
            var card = SmallElevenCard(parent, p, x, y, s, de, look, tone);
            // A failure while styling is logged once per message, and the card built so far is
            // still returned.
            try { CardStyles.ApplySmall(card, pref, look.Item1, tone, look.Item2); }
            catch (Exception ex) { Once("xilook" + ex.Message, "Club page: card look on the eleven failed – " + ex.Message); }
            return card;
        }

        // the small card: number and flag in the head, the face, the name band and three stats;
        // a squad player is linked and gets the hover
        static VisualElement SmallElevenCard(VisualElement parent, Person p, float x, float y, float s, bool de, (int, List<string>) look, string tone)
        {
            var (tier, tags) = look;
            var card = CardShell(parent, x, y, s, tier, tags, out var outer, tone, false);
            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("jm-tcd__head");
            // A number is shown only when it reads as positive and holds none of the three dash
            // characters.
            var nr = new Label { text = Int(p.Number) > 0 && p.Number.IndexOfAny(new[] { '-', '−', '–' }) < 0 ? p.Number.Trim() : "", pickingMode = PickingMode.Ignore };
            nr.AddToClassList("jm-tcd__nr"); nr.name = "jm-nr";
            head.Add(nr);
            var flagBox = new VisualElement { pickingMode = PickingMode.Ignore };
            flagBox.AddToClassList("jm-tcd__flagbox");
            // Without a positive nation id the flag box stays empty.
            var flag = p.Nation > 0 ? FmImages.Nation(p.Nation, "jm-tcd__flag") : null;
            if (flag != null) flagBox.Add(flag);
            head.Add(flagBox);
            card.Add(head);
            var photo = CardPhoto(card, tier, 150);
            var face = FaceOf(p, Squad);
            if (face != null)
            {
                var img = El(photo, 0, 0, 170, 150);
                // Drawn faces are 204 wide at left −17, so their centre (−17 + 102 = 85) matches
                // the 170-wide photo. Height follows the image's ratio, and Math.Max keeps a zero
                // width from dividing.
                if (GraphicsIndex.IsDrawnFace(p.Id.ToString(CultureInfo.InvariantCulture)))
                {
                    img.style.left = -17f; img.style.width = 204f;
                    img.style.height = 204f * ((float)face.height / Math.Max(1, face.width));
                    Mode(img, ScaleMode.StretchToFill);
                    Pic(img, face, ScaleMode.StretchToFill);
                }
                else Pic(img, face, ScaleMode.ScaleToFit);
            }
            // A non-empty band text wins over the surname.
            CardBand(card, tier, p.Band.Length > 0 ? p.Band : LastName(p.Name), 21);
            var stats = Row(card, 44);
            // A natural keeper shows clean sheets in the third stat instead of goals.
            bool keeper = Fit(p.Pos, "GK") == 2;
            stats.name = "jm-stats";
            Stat(stats, p.Apps.ToString(CultureInfo.InvariantCulture), de ? "SPIELE" : "APPS", "apps");
            Stat(stats, p.Rating > 0 ? p.Rating.ToString("0.00", CultureInfo.InvariantCulture) : "–", de ? "Ø NOTE" : "AV. RAT", "avg");
            Stat(stats, (keeper ? p.Clean : p.Goals).ToString(CultureInfo.InvariantCulture), keeper ? (de ? "ZU NULL" : "CLEAN SH.") : de ? "TORE" : "GOALS", "goals");
            int idx = p.Index;
            // Players from outside the squad list, such as mail cards with Index -1, get no link
            // and no hover.
            if (idx < 0) return outer;
            // The link finds the squad row by index and reads its Name column.
            Link(outer, p.Name, () => RowProbe(Squad, idx, new[] { "Name" }));
            outer.tooltip = "";
            Preview(outer, idx, p.Name, p.Id);
            return outer;
        }

        static void Preview(VisualElement card, int idx, string name, int id)
        {
            // The card is kept in Elevens only when both it and a name exist, but AddSpot is
            // called in every case.
            if (card != null && !string.IsNullOrEmpty(name)) Elevens.Add((card, name, id));
            AddSpot(card, name, id, idx, null);
        }

        // ---- FM's own hover, borrowed ------------------------------------------------
        static void PopLog(string what)
        {
            // Logging needs an open popup that is not silent and has a tip, and it stops after 40
            // lines.
            if (_open == null || _open.Silent || _open.Tip == null || _popLogs >= 40) return;
            _popLogs++; Plugin.Logger.LogInfo($"Club page: FM's popup {what} – {_open.Name}.");
        }

        // the popups FM attached to the cells, each with the name beside it; the result
        // is kept for 1.5 seconds
        static List<(VisualElement Spot, string Name)> FmSpots()
        {
            // A result younger than 1.5 seconds is reused. The time is stamped before the scan, so
            // an empty result is cached too.
            if (_fmSpots != null && Time.unscaledTime - _fmSpotsAt < 1.5f) return _fmSpots;
            _fmSpotsAt = Time.unscaledTime;
            var res = new List<(VisualElement, string)>();
            var roots = _layer?.hierarchy.parent;                    // FM's own host
            var nodes = new List<VisualElement>();
            if (roots != null)
                foreach (VisualElement p in UQueryExtensions.Query(roots, null, "object-preview-hover-hotspot").Build().ToList())
                    nodes.Add(p);
            if (roots != null && _staffTable?.panel != null)
                foreach (VisualElement p in UQueryExtensions.Query(_staffTable, null, "ui-concepts-object-preview_small").Build().ToList())
                    nodes.Add(p);
            foreach (var pr in nodes)
            {
                // Hotspots inside the page's own layer, or inside the skinned host outside the
                // staff table, are skipped.
                if (Inside(pr, _layer)) continue;          // a card of our own
                if (Inside(pr, _host) && !Inside(pr, _staffTable)) continue;   // the player list/staff we skinned
                string txt = null;                                  // the player's name sits beside the face
                var n = pr.hierarchy.parent;
                // The name is looked for in up to seven ancestors, starting at the hotspot's
                // parent. The first text of at least two characters with a letter is taken.
                for (int k = 0; k < 7 && n != null && txt == null; k++, n = n.hierarchy.parent)
                    foreach (var s in Tree.Texts(n))
                    {
                        string c = Bind.Plain(s)?.Trim() ?? ""; if (c.Length < 2 || !c.Any(char.IsLetter)) continue;
                        txt = c; break;
                    }
                // Hotspots with no name beside them are left out.
                if (txt != null) res.Add((pr, txt));
            }
            return _fmSpots = res;
        }
    }
}
