using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    internal static partial class ProfileLayout
    {
        /// <summary>
        /// Seconds of unscaled time a role's mark set must stay the same before LearnRole stores
        /// it.
        /// </summary>
        private const float Settle = 0.6f;

        // Learns which attributes the selected role marks as key (2) or preferable (1). A mark
        // set only counts once it has stayed the same for a moment; it is then stored per role.
        private static void LearnRole(List<(string Name, List<AttrRow> Rows)> groups) {
            var oopTab = false;
            string role = "";

            (role, oopTab) = PositionsPart.Selected;
            role = (role ?? "").Trim();
            var rows = groups.SelectMany(g => g.Rows).Where(r => r.Mark > 0).ToList();
            if (role.Length == 0 || rows.Count == 0) {
                // The candidate is cleared so that reselecting the same role later has to settle
                // again.
                _roleCandidate = ("", 0f);
                return;
            }
            // When any row carries an out-of-possession flag, only the rows matching the selected
            // tab are kept, so the two tabs' marks are not mixed.
            if (rows.Any(r => r.Oop)) rows = rows.Where(r => r.Oop == oopTab).ToList();
            // Returns without resetting the candidate, so a pending candidate keeps its start
            // time.
            if (rows.Count == 0) return;
            // An attribute listed more than once keeps its highest mark, e.g. 1 and 2 give 2.
            var marks = rows.GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.Max(r => r.Mark));
            // The marks are sorted by ordinal name, so the same set always gives the same string
            // whatever the row order, e.g. "R|Ab=2,Cd=1". Only this string is compared between
            // frames.
            var candidate = role + "|" + string.Join(",", marks.OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(k => k.Key + "=" + k.Value));
            // A candidate must settle before it is learned; unscaled time, so a paused game still counts.
            float now = UnityEngine.Time.unscaledTime;
            // A new or changed candidate restarts the clock and is not learned on this frame.
            if (candidate != _roleCandidate.Item1) {
                _roleCandidate = (candidate, now);
                return;
            }
            // A candidate is learned once it has stayed unchanged for Settle seconds, e.g. first
            // seen at 10.0 and accepted on a frame at 10.6 or later. RoleChecked.Add fails for a
            // string already checked, so each candidate reaches the storage compare at most once.
            if (now - _roleCandidate.Item2 < Settle || !RoleChecked.Add(candidate)) return;
            ReadRoleMarks();
            // Nothing is saved when the stored set has the same size and every stored entry
            // matches.
            if (RoleMarks.TryGetValue(role, out var stored) && stored.Count == marks.Count
                && stored.All(kv => marks.TryGetValue(kv.Key, out var m) && m == kv.Value))
                return; // already learned
            // Replaces the role's whole mark set.
            RoleMarks[role] = marks;
            SaveRoleMarks();
            // Counts only, not the attribute names.
            Plugin.Logger.LogInfo(
                $"Role marks learned: {role}{(oopTab ? " (out of possession)" : "")} – " +
                $"{marks.Count(k => k.Value == 2)} key, {marks.Count(k => k.Value == 1)} preferable; " +
                $"{RoleMarks.Count} roles known.");
        }

        /// The row of an attribute block and its parent chain (up to five levels), with type,
        /// name and classes of each: FM uses `attributes_row`, `clickable-attributes_row` or
        /// `non-clickable-attributes_row`.
        internal static string RowClasses(VisualElement block) {
            var node = block == null ? null : Tree.Find(block, x => x.name == "attributes_row"
                || x.name == "clickable-attributes_row" || x.name == "non-clickable-attributes_row");
            if (node == null) return "no row";
            var parts = new List<string>();
            // Starts with the row itself and stops after five elements or at the root.
            for (var v = node; v != null && parts.Count < 5; v = v.hierarchy.parent)
                parts.Add($"{Tree.TypeName(v)}#{v.name}.{string.Join(".", Tree.Classes(v))}");
            return string.Join(" < ", parts);
        }

        // The two footedness rows of the report header: the foot's name, how many of its stepper
        // badges are lit, and FM's one-word judgement.
        private static List<AttrRow> Feet(VisualElement attributes)
        {
            var rows = new List<AttrRow>();
            var review = Tree.ByName(attributes, "PlayerReportFootednessBlock");
            if (review == null) return rows;
            foreach (var (nameKey, remapperKey) in new[] { ("LeftFootText", "LeftFootRemapper"), ("RightFootText", "RightFootRemapper") })
            {
                string name = Bind.Plain(Tree.Text(Tree.ByName(review, nameKey)));
                var badge = Tree.ByName(Tree.ByName(review, remapperKey), "stepper");
                if (string.IsNullOrEmpty(name) || badge == null) continue;
                int count = badge.hierarchy.childCount, lit = 0;
                // Lit counts the selected steps, e.g. 3 of 5.
                for (int i = 0; i < count; i++) if (badge.hierarchy[i].ClassListContains("stepper-step--selected")) lit++;
                string level = Bind.Plain(Tree.Text(Tree.Find(Tree.ByName(review, remapperKey),
                    x => (Bind.PathOf(x) ?? "").EndsWith("footednessString", StringComparison.OrdinalIgnoreCase))));
                // Of is at least 1, so a stepper without children never gives a zero total. A
                // missing judgement becomes "".
                rows.Add(new AttrRow { Name = name, Value = level ?? "", Dots = lit, Of = Math.Max(count, 1),
                    Side = nameKey.StartsWith("Left") ? "left" : "right" });
            }
            return rows;
        }

        // =====================================================================
        // Personality and traits, read from FM's Info block and redrawn in our panel. The panel
        // is only rebuilt when the texts changed. Returns the player's reputation text.
        private static string DrawInfo(VisualElement panel, VisualElement info)
        {
            if (info == null) return "";
            string reputation = RaggedText(info, "PlayerReputationTitleText", "PlayerReputationText");
            string personality = Bind.Plain(Tree.Text(Tree.ByName(info, "PlayerPersonalityTitleText"))) ?? "";
            string personalityVal = RaggedText(info, "PlayerPersonalityTitleText", "PlayerPersonalityText");
            string traitsHead = Bind.Plain(Tree.Text(Tree.ByName(info, "TraitsTitleText"))) ?? "";
            var traits = new List<string>();
            var list = Tree.ByName(info, "PlayerTraitsSwitch");
            if (list != null) VisibleTexts(list, traits);
            var noData = Tree.ByName(info, "PlayerTraitsNoDataText");
            bool none = noData != null && Shown(noData);

            // The none flag is part of the key, so showing or hiding the no-data text alone
            // triggers a redraw.
            string key = personality + "=" + personalityVal + "#" + traitsHead + string.Join(",", traits) + none;
            // Returns the reputation even when nothing is redrawn. The childCount check redraws a
            // panel that was emptied.
            if (key == _infoKey && panel.childCount > 0) return reputation;
            _infoKey = key;
            panel.Clear();
            bool de = Plugin.German;

            // Personality first: a small heading, the value in the larger band text.
            panel.Add(Text((personality.Length > 0 ? personality : (de ? "Persönlichkeit" : "Personality")).ToUpperInvariant(), "jm-info__title"));
            panel.Add(Text(personalityVal.Length > 0 ? personalityVal : "–",
                personalityVal.Length > 0 ? "jm-band__big" : "jm-info__none"));

            // Traits get a section of their own; a click anywhere on it opens FM's training page.
            var traitsBox = new VisualElement { name = "jm-band-traits", pickingMode = PickingMode.Position };
            traitsBox.AddToClassList("jm-band__traits");
            var tHead = Text((traitsHead.Length > 0 ? traitsHead : "Traits").ToUpperInvariant(), "jm-info__title");
            tHead.AddToClassList("jm-band__gap");
            traitsBox.Add(tHead);
            // More than three traits: show two and a "+ N more" line.
            int shown = traits.Count > 3 ? 2 : traits.Count;
            foreach (var t in traits.Take(shown))
                traitsBox.Add(Text(none ? t : "•  " + t, none ? "jm-info__none" : "jm-info__trait"));
            // The full list then goes into the tooltip.
            if (traits.Count > shown)
                traitsBox.Add(Text(de ? $"+ {traits.Count - shown} weitere" : $"+ {traits.Count - shown} more", "jm-info__more"));
            if (traits.Count == 0)
                traitsBox.Add(Text(de ? "Keine" : "None", "jm-info__none"));
            // The full list goes into the tooltip only when some traits are hidden.
            traitsBox.tooltip = (traits.Count > shown ? string.Join("\n", traits) + "\n" : "")
                + (de ? "Klick: FMs Trainingsseite (Spielweisen)" : "Click: FM's training page (traits)");
            Hover.OnClick(traitsBox, () => TrainingProbe.PickTrait());
            panel.Add(traitsBox);
            // Set AFTER the children: the panel's own hover line must not shadow the section's.
            panel.tooltip = "";
            return reputation;
        }

        // The value FM shows beside a title in the Info block: the named value text, else the
        // visible text after the title in the title's own row (the rows are ragged: not every
        // value sits in its named element). An empty value gives "".
        private static string RaggedText(VisualElement info, string titleName, string valueName)
        {
            string value = Bind.Plain(Tree.Text(Tree.ByName(info, valueName))) ?? "";
            var title = Tree.ByName(info, titleName);
            if (value.Length > 0 || title?.hierarchy.parent == null) return value;
            var row = new List<string>();
            VisibleTexts(title.hierarchy.parent, row);
            int at = row.IndexOf(Bind.Plain(Tree.Text(title)) ?? "");
            return at >= 0 && at + 1 < row.Count ? row[at + 1] : "";
        }

        internal static string BandClub {
            // Empty until the first band has been read.
            get { return _bandClub ?? ""; }
        }

        internal static string BandPosition {
            get { return _bandPos; }
        }

        // =====================================================================
        // The player band: reads FM's identity, club, scouting and contract components and
        // redraws them into our three boxes and the career heading. Nothing is redrawn while
        // the read values are unchanged.
        // =====================================================================
        private static void DrawBand(VisualElement nameBox, VisualElement starsBox, VisualElement contractBox,
                                     VisualElement careerHead, VisualElement body, VisualElement identity,
                                     List<string> keys, string reputation) {
            string T(VisualElement lc) => Bind.Plain(Tree.Text(lc)) ?? "";
            var de = Plugin.German;
            // Texts that may sit outside the body, such as height, are searched from the panel's
            // whole tree. A detached body searches only itself.
            var root = body.panel?.visualTree ?? body;

            // --- READ from the FM components -------------------------------
            var name = T(PathText(identity, "person.Name"));
            // The shirt number is the first SIText whose plain text is one to three digits.
            var num  = T(identity == null ? null : Tree.Find(identity, x => Tree.TypeName(x) == "SIText"
                && Regex.IsMatch(Bind.Plain(Tree.Text(x)) ?? "", @"^\d{1,3}$") ));
            // The ID element must have a laid-out width and read like "(ID: 4567)". The next line
            // keeps "4567".
            var idEl = identity == null ? null : Tree.Find(identity, x => Tree.TypeName(x) == "SIText" && x.layout.width > 0
                && Regex.IsMatch(Bind.Plain(Tree.Text(x)) ?? "", @"^\(ID:\s*\d+\)$"));
            var id   = idEl == null ? "" : Regex.Match(T(idEl), @"\d+").Value;
            var posLong = T(PathText(identity, "PositionCombinedStringLong"));
            // The short position is read only from a positions box still attached to a panel.
            // Otherwise the long string is used.
            string pos; pos = Found.TryGetValue("pos", out var posBox) && posBox?.panel != null
                ? T(Tree.ByName(posBox, "player-pos-text")) : "";
            if (pos.Length == 0) pos = posLong;
            var ageCell = identity == null ? null : Tree.ByName(identity, "data_display-cell-standard-regular-2");
            var age  = T(ageCell == null ? null : Tree.Find(ageCell, x => Tree.TypeName(x) == "SIText"));
            var height = T(Tree.ByName(root, "PersonHeightText"));
            var club = Tree.ByName(body, "SingleClub");
            var clubLines = new List<string>();
            if (club != null) VisibleTexts(Tree.ByName(club, "PlayingTeam") ?? club, clubLines);
            var clubName = clubLines.FirstOrDefault() ?? "";
            // Set before the change check, so BandClub is current even when nothing is redrawn.
            _bandClub = clubName;
            var crest = club == null ? null : FirstImage(Tree.ByName(club, "ClubImage") ?? club);
            if (crest != null && clubName.Length > 0)
                PageMemory.RememberCrest(clubName, IxveVia.Shown.Pic(crest));
            var comp = T(PathText(body, "comp.Name"));
            var league = ProbeFirst(LeaguePaths);
            LogLeague(comp);
            // The probed league name wins only when it is longer and not the same name.
            if (league.Length > comp.Length && !league.Equals(comp, StringComparison.OrdinalIgnoreCase))
                comp = league;
            var caps  = T(PathText(body, "InternationalSeniorCapsAndGoalsString"));
            var youthCaps = T(PathText(body, "InternationalYouthCapsAndGoalsString"));
            // The country is the text in the caps column that is neither caps line nor numeric.
            var country = "";
            var capsCell = ColumnOf(PathText(body, "InternationalSeniorCapsAndGoalsString"));
            if (capsCell != null) {
                var words = new List<string>();
                VisibleTexts(capsCell, words);
                // The country is the first visible text that is neither caps line, contains no
                // digit and is longer than one character.
                country = words.FirstOrDefault(t => t != caps && t != youthCaps
                    && !t.Any(char.IsDigit) && t.Length > 1) ?? "";
            }
            var value = T(PathText(body, "TransferValueRangeString"));
            var wage = T(PathText(body, "FullContract.Wage.DisplayValue"));
            var end  = T(PathText(body, "EndDateDescription"));
            var role = T(PathText(body, "AgreedPlayingTime.DisplayValue"));
            var csa = Tree.ByName(body, "PlayerReportHeaderScoutSection");
            var starsCur = StarClasses(csa == null ? null : Tree.ByName(csa, "CurrentAbility"));
            var starsPot = StarClasses(csa == null ? null : Tree.ByName(csa, "PotentialAbility"));
            // Unscouted: no ability stars on the report, so the stars of the best role in the
            // positions list stand in.
            bool unscouted = false;
            // Only used when the report has no current-ability stars and the positions box is
            // attached.
            if (starsCur.Count == 0 && Found.TryGetValue("pos", out var unscoutedPos) && unscoutedPos?.panel != null) {
                starsCur = BestRoleStars(unscoutedPos);
                unscouted = starsCur.Count > 0;
            }
            // Release clause: remembered from the contract page first, else FM's own paths.
            PageMemory.Clause clause = PageMemory.ClauseOf(keys);
            if (clause == null)
                foreach (var fm in Career.ClausePaths) {
                    string v = Probe(fm);
                    if (v.Length != 0 && !v.StartsWith("SI.", StringComparison.Ordinal)) {
                        // Only a text containing a digit 1–9 counts as an amount. Anything else,
                        // such as "0", is stored as "" and drawn as "none". Empty texts and
                        // unresolved "SI." strings are skipped.
                        clause = new PageMemory.Clause { Text = v.Any(c => c >= '1' && c <= '9') ? v : "" };
                        break;
                    }
                }
            // Expiring: the contract ends by 30 June of the current season (seasons run July to June).
            DateTime? ed = PageMemory.ParseDate(end), td = PageMemory.ParseDate(PageMemory.Today);
            bool expiring = false;
            if (ed.HasValue && td.HasValue) {
                var td2 = td.Value;
                // In July to December of year Y the season ends on 30 June of Y+1. In January to
                // June it ends on 30 June of Y itself.
                var seasonEnd = new DateTime(td2.Month >= 7 ? td2.Year + 1 : td2.Year, 6, 30);
                expiring = ed.Value <= seasonEnd;
            }
            // Everything drawn, language included, is part of the key.
            var key  = string.Join("|", new object[] { name, id, num, posLong, age, height, clubName, LogoKey(crest), comp, caps, country,
                                   value, wage, end, role, string.Join(",", starsCur) + unscouted, string.Join(",", starsPot) + Probe("person.ClubCoachReport.ScoutedPotentialAbilityInfo.ShortString"),
                                   clause == null ? "?" : clause.Text, expiring, reputation, de });
            // The childCount check forces a redraw when the name box has been emptied, even with
            // an unchanged key.
            if (key == _bandKey && nameBox.childCount > 0)
                return;
            _bandKey = key;

            // --- 1. Identity box (top-left) --------------------------------
            nameBox.Clear();
            // Forename(s) before the last space, surname after it.
            int split = name.LastIndexOf(' ');
            var forename = split > 0 ? name.Substring(0, split) : "";
            var surname = split > 0 ? name.Substring(split + 1) : name;
            var line1 = Row("jm-band__line1");
            if (num.Length > 0)
                line1.Add(Text("#" + num, "jm-band__number"));
            if (forename.Length > 0)
                line1.Add(Text(forename.ToUpperInvariant(), "jm-band__first"));
            if (id.Length > 0)
                line1.Add(Text("ID " + id, "jm-band__id"));
            nameBox.Add(line1);
            nameBox.Add(Text(surname.ToUpperInvariant(), "jm-band__surname"));
            // "23 (12.3.2002)" becomes "12.3.2002  ·  23 yrs".
            var ageMatch = Regex.Match(age, @"^\s*(\d+)\D*\(([^)]+)\)");
            if (ageMatch.Success)
                age = ageMatch.Groups[2].Value + "  ·  " + ageMatch.Groups[1].Value + (de ? " Jahre" : " yrs");
            // Position + age + height under it; the tooltip carries the full position list.
            var posText = pos.Split(',')[0].Trim();
            _bandPos = posText;
            var line2txt = string.Join("  ·  ", new[] { posText, age, height }.Where(x => x.Length > 0));
            var line2 = Text(line2txt, "jm-band__sub");
            // The tooltip carries the full list when it was shortened, else the long position
            // string.
            line2.tooltip = string.Join("  ·  ", new[] { posText != pos ? pos : posLong, age, height }.Where(x => x.Length > 0));
            nameBox.Add(line2);

            var clubBox = Row("jm-band__club");
            if (crest != null) {
                var img = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
                // The crest's source is copied as it is: sprite, vector image, or texture with uv.
                if (crest.sprite != null)          img.sprite = crest.sprite;
                else if (crest.vectorImage != null) img.vectorImage = crest.vectorImage;
                else { img.image = crest.image; img.uv = crest.uv; }
                img.AddToClassList("jm-band__crest");
                clubBox.Add(img);
            }
            var clubText = new VisualElement { pickingMode = PickingMode.Ignore };
            var clubLabel = Text(clubName, "jm-band__clubname");
            clubText.Add(clubLabel);
            var capsRow = Row("jm-band__smallrow");
            foreach (var (text, target) in new (string text, System.Func<VisualElement> target)[] {
                (comp, null),
                (country, () => Tree.ByName(body, "NationButton")),
                (caps, () => Tree.Find(ColumnOf(PathText(body, "InternationalSeniorCapsAndGoalsString")) ?? body,
                    x => x.name == "CellButton")) }) {
                if (text.Length == 0) continue;
                // A separator dot goes only between pieces. Empty texts are skipped, so no line
                // starts with a dot.
                if (capsRow.childCount > 0) {
                    var dot = Text("·", "jm-band__small");
                    dot.AddToClassList("jm-band__dot");
                    capsRow.Add(dot);
                }
                var piece = Text(text, "jm-band__small");
                if (target != null) Link(piece, text, target);
                capsRow.Add(piece);
            }
            clubText.Add(capsRow);
            clubBox.Add(clubText);
            nameBox.Add(clubBox);
            // The whole club block (crest, name, competition) is the link to the club page.
            Link(clubBox, clubName, () => Tree.ByName(body, "ClubButton"));

            // --- 2. Stats box (top-middle) ---------------------------------
            // Ability beside Potential, then Value beside the release clause.
            starsBox.Clear();
            var aPair = Row("jm-band__pair");
            var aCell = Cell(de ? "FÄHIGKEIT" : "ABILITY", Stars(starsCur));
            if (unscouted) aCell.tooltip = de
                ? "Nicht gescoutet: FMs Wertung seiner besten Rolle (Positionsliste links)"
                : "Not scouted: FM's rating of the best role (positions list on the left)";
            aPair.Add(aCell);
            var pot = Probe("person.ClubCoachReport.ScoutedPotentialAbilityInfo.ShortString");
            var potBar = de ? "POTENZIAL" : "POTENTIAL";
            // Order of choice: potential stars, FM's short potential text, the not-scouted hint,
            // else an empty star row.
            VisualElement potBig = starsPot.Count > 0 ? Stars(starsPot)
                : pot.Length > 0 ? Text(pot, "jm-band__value")
                : unscouted ? Text(de ? "nicht gescoutet" : "not scouted", "jm-extra__hint")
                : Stars(starsPot);
            var potCell = Cell(potBar, potBig);
            if (starsPot.Count == 0 && unscouted) potCell.tooltip = de
                ? "FM zeigt das Potenzial erst mit einem Scoutbericht (Banner: Scout Player)"
                : "FM shows the potential only with a scout report";
            aPair.Add(potCell);
            starsBox.Add(aPair);
            var vPair = Row("jm-band__pair");
            vPair.Add(Cell(de ? "WERT" : "VALUE", Text(value.Length > 0 ? value : "–", "jm-band__value")));
            var clauseBar = de ? "AUSSTIEGSKLAUSEL" : "RELEASE CLAUSE";
            // An unknown clause keeps its cell and shows a dash.
            var clauseBox = Text(clause == null ? "–" : (clause.Text.Length == 0
                ? (de ? "keine" : "none") : PageMemory.ClauseAmount(clause.Text)), "jm-band__value");
            clauseBox.tooltip = clause != null ? clause.Text : (de
                ? "Noch nicht bekannt – steht hier, sobald FM die Vertragsseite einmal gezeigt hat"
                : "Not known yet – shows once FM has shown the contract page");
            vPair.Add(Cell(clauseBar, clauseBox));
            starsBox.Add(vPair);

            // --- 3. Contract box (top-right) -------------------------------
            contractBox.Clear();
            contractBox.Add(Text(de ? "VERTRAG" : "CONTRACT", "jm-info__title"));
            contractBox.Add(Line(de ? "Rolle" : "Role", Text(role.Length > 0 ? role : "–", "jm-band__val")));
            contractBox.Add(Line(de ? "Gehalt" : "Wage", Text(wage.Length > 0 ? wage : "–", "jm-band__val")));
            var endRow = Row("jm-band__end");
            if (expiring) {
                var warn = Text("!", "jm-band__warn");
                endRow.Add(warn);
                // The tooltip sits on the whole row: the '!' alone is too small a target.
                endRow.tooltip = de ? "Läuft am Ende dieser Saison aus" : "Ends at the end of this season";
            }
            endRow.Add(Text(end.Length > 0 ? end : "–", expiring ? "jm-band__val--warn" : "jm-band__val"));
            contractBox.Add(Line(de ? "Vertrag bis" : "Contract until", endRow));
            contractBox.Add(Line(de ? "Ruf" : "Reputation", Text(reputation.Length > 0 ? reputation : "–", "jm-band__val")));

            // --- 4. Career statistics (full width) -------------------------
            careerHead.Clear();
            careerHead.Add(Text(de ? "Karriere" : "Career", "jm-careerbox__title"));
            if (caps.Length > 0) careerHead.Add(Text(caps, "jm-label"));
        }

        // The "ability-*" classes of each visible star under a rating element, in tree order
        // (at most 12 levels deep).
        private static List<string> StarClasses(VisualElement rating) {
            var list = new List<string>();
            void Collect(VisualElement e, int depth) {
                // Hidden elements are skipped together with their whole subtree.
                if (e == null || depth > 12 || e.resolvedStyle.display == DisplayStyle.None) return;
                var classes = Tree.Classes(e).Where(c => c.StartsWith("ability-")).ToList();
                // The descent stops at the first element with ability classes, so its children are
                // not counted as extra stars.
                if (classes.Count > 0) {
                    list.Add(string.Join(" ", classes));
                    return;
                }
                for (int i = 0; i < e.hierarchy.childCount; i++)
                    Collect(e.hierarchy[i], depth + 1);
            }
            if (rating == null) return list;
            Collect(rating, 0);
            return list;
        }
    }
}
