using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    // The quick card shown while the cursor rests on a player link: player card, facts, attributes, roles, state and
    // promises, read from FM's own page and linked to FM's tooltips.
    internal static partial class HoverCard
    {
        // Draws the card for the grid's player – or keeps the loading state while FM is still filling in the page.
        private static void Draw(VisualElement grid)
        {
            NoFantasy(grid);
            var d = Read(grid);
            var screen = grid.hierarchy.parent;
            // Without a parent screen there is nowhere to place the box, so not even the loading
            // state is drawn.
            if (screen == null)
                return;
            var box = Tree.ByName(screen, BoxName);
            // Note when the name of a page that is still loading first shows up.
            if (d.Name.Length > 0 && !NameAt.ContainsKey(grid.Pointer) && LoadingSince.ContainsKey(grid.Pointer))
                NameAt[grid.Pointer] = Time.unscaledTime;
            // Settled means the attributes have arrived, or this grid has no name timestamp, or
            // the name has been visible for more than 1.5 s. A page that shows its name while
            // still loading therefore waits up to 1.5 s before the lists are read early.
            var settled = d.Attributes >= 10 || !NameAt.TryGetValue(grid.Pointer, out var nameSeen) || Time.unscaledTime - nameSeen > 1.5f;
            if (d.Name.Length > 0 && Plugin.CardsEnabled.Value && settled)
            {
                // The lists are read even while the card still shows the loading state. Without a
                // stored key, the player's name serves as the key.
                var earlyKeys = PageMemory.KeysOf(d.Name);
                var earlyKey = earlyKeys.LastOrDefault() ?? d.Name;
                // The first expanded position is passed, or an empty string when the position list
                // is empty.
                Lists(Probes(grid, earlyKey)?.hierarchy.parent, earlyKey, PlayerCard.ExpandPositions(d.Position).FirstOrDefault() ?? "", earlyKeys);
            }
            // Without name and attributes there is nothing to show – but an old card may stay visible when they fade (the
            // normal case on switching to the next player: time must run out before it disappears).
            if (d.Name.Length == 0 || d.Attributes < 10)
            {
                var why = $"Popup: not redrawn yet (name '{d.Name}', {d.Attributes} attributes).";
                // Each distinct message is logged once. Logged is shared with other messages, so
                // logging stops once the set reaches 15 entries.
                if (Logged.Add(why) && Logged.Count < 15) Plugin.Logger.LogInfo(why);
                Loading(grid, screen, box, d);
                return;
            }
            // The first full read ends the loading state and logs how long it took. Only the first
            // 12 loads are logged, since the counter is incremented after the comparison.
            if (LoadingSince.TryGetValue(grid.Pointer, out var since))
            {
                LoadingSince.Remove(grid.Pointer);
                if (LoadLogged++ < 12) Plugin.Logger.LogInfo($"Popup: FM sent {d.Name} after {Time.unscaledTime - since:0.0} s (name after {(NameAt.TryGetValue(grid.Pointer, out var na) ? (na - since).ToString("0.0") : "-")} s).");
            }
            // Clearing the timestamp lets the next load of this grid start its timing anew.
            NameAt.Remove(grid.Pointer);
            // Removing the stored version forces a full rebuild after loading, even when the new
            // version string equals the one drawn before the loading state.
            if (box != null && box.ClassListContains("jm-hp--loading"))
            {
                box.RemoveFromClassList("jm-hp--loading");
                Keys.Remove(grid.Pointer);
            }
            var keys = PageMemory.KeysOf(d.Name);
            var key = keys.LastOrDefault() ?? d.Name;
            var field = Probes(grid, key);
            var pv = _probed = ProbeValues(field);
            // Facepack face (or FM's own photo), behind the card on the left.
            var uid = Regex.Replace(Cir("person.UniqueId"), "\\D", "");
            GraphicsIndex.StartBuilding();
            // The facepack is used only once the index is ready. The face's instance id is part of
            // the version, so the card is redrawn when the face switches.
            var facepack = uid.Length > 0 && GraphicsIndex.Ready ? GraphicsIndex.Face(uid) : null;
            var own = KeepFace(grid, d.Name, uid);
            // The facepack face wins. FM's own photo is used only when no facepack face exists.
            var face = facepack == null && own != null ? own : facepack;
            // The silhouette placeholder is fetched only when neither picture exists.
            var placeholder = face == null ? Placeholder(grid) : null;
            Lists(field?.hierarchy.parent, key, PlayerCard.ExpandPositions(d.Position).FirstOrDefault() ?? "", keys);
            // Training rating, with the previous one kept for the trend arrow.
            var training = TrainingText(Cir("person.PlayerTraining.TrainingRating"));
            // The previous rating is stored only when the rating changes, so the trend compares
            // against the last different value. For example, 6.8 followed by 7.2 keeps 6.8 as
            // "before". On the first reading, last is null and nothing is stored as before.
            if (training.Length > 0 && (!LastTraining.TryGetValue(key, out var last) || last != training))
            {
                if (last != null) TrainingBefore[key] = last;
                LastTraining[key] = training;
            }
            var promises = PageMemory.PromisesOf(keys);
            var traitNames = TraitNames(field?.hierarchy.parent, key);
            // The version holds what changes the drawn card: when it changes, the card is redrawn.
            var version = d.Key + "#" + (traitNames == null ? "-" : string.Join(";", traitNames)) + "#" + string.Join(";", pv.Select(kv => kv.Key + "=" + kv.Value)) + "#" + (face == null ? 0 : face.GetInstanceID()) + "#" + (promises == null ? "-" : string.Join(";", promises.Select(p => p.Text + p.Time + p.Status))) + "#" + (PageMemory.CareerOf(keys)?.Rows.Count ?? 0) + "#" + (PageMemory.MilestonesOf(keys)?.Count ?? 0) + "#" + PageMemory.SettledVersion;
            // Size first (after a switch to smaller content nothing of the old one may stick out), then FM's own panels
            // under the grid.
            if (box != null) Size(box, grid);
            if (box != null) LeftOvers(grid, box);
            // The card is rebuilt only when the version differs from the last one drawn for this
            // grid. If the box is missing, the card is always built.
            if (box != null && Keys.TryGetValue(grid.Pointer, out var lastDrawn) && lastDrawn == version)
                return;
            Keys[grid.Pointer] = version;
            Fade(grid);
            if (box == null)
            {
                box = new VisualElement { name = BoxName };
                box.AddToClassList("jm-hp");
                box.style.position = Position.Absolute;
                screen.hierarchy.Add(box);
            }
            box.pickingMode = PickingMode.Position;
            // This call covers a box created just above, for which the earlier Size call was
            // skipped.
            Size(box, grid);
            // A hole opened by this grid's previous popup is closed before that popup object is
            // replaced, so the hole is not left tied to a dropped popup.
            if (Popups.TryGetValue(grid.Pointer, out var old) && ReferenceEquals(_holeIn, old))
                CloseHole();
            var popup = _drawing = new Popup { Grid = grid, Box = box };
            Popups[grid.Pointer] = popup;
            box.Clear();
            var g = Plugin.German;
            var localTips = Part(grid, "PlayerReportHeaderTooltip");
            // Left: like the player card, its own card instead of a bar within the popup.
            var left = Col("jm-hp__left");
            var card = PlayerCard.Shell("jm-hp-card", false);
            card.AddToClassList("jm-hp__card");
            left.Add(card);
            var posList = PlayerCard.ExpandPositions(d.Position);
            PlayerCard.FillPopup(card, d.Name, keys, posList, d.Club, d.Nation, r => Cir(r), face, null, null, null, placeholder);
            // The player facts from FM.
            facts = Col("jm-hp__facts");
            Fact(Loc.T("Wert", "Value"), d.Value, "Value", FmTips(localTips, "TransferValueRangeString"));
            Fact(Loc.T("Gehalt", "Wage"), d.Wage, "Wage", FmTips(localTips, "Wage.DisplayValue"));
            Fact(Loc.T("Vertrag bis", "Contract"), d.Contract, "Contract", FmTips(localTips, "EndDateDescription"));
            foreach (var (fs, fv) in d.Facts)
            {
                var fsn = fs;
                Fact(fsn, fv, fsn, () => Bind.Reality(grid, fsn, (_, c) => c.label == fsn));
            }
            left.Add(facts);
            box.Add(left);
            // Right: top the identity (name, club/age, nation, position, ability), below it the state (morale, fitness, training)
            var right = Col("jm-hp__right");
            // Row one: identity · headline box (position, ability)
            var head = Row("jm-hp__head");
            var who = Col("jm-hp__who");
            var headName = Lbl(d.Name.ToUpperInvariant(), "jm-hp__name");
            who.Add(headName);
            Match(headName, "Name", FmTips(localTips, "person.Name"));
            sub = Row("jm-hp__sub");
            // Club, age and nation with FM's tooltips; crest and flag from the FM ids.
            var clubId = int.TryParse(Regex.Replace(Cir("person.Club.UniqueId"), "\\D", ""), out var cu) ? cu : 0;
            var nationId = int.TryParse(Regex.Replace(Cir("person.Nation.UniqueId"), "\\D", ""), out var nu) ? nu : 0;
            SubWith(d.Club, "Club", FmTips(localTips, "club.Name"), clubId > 0 ? FmImages.Club(clubId, "jm-hp__crest") : null);
            SubWith(d.Age, "Age", null, null);
            who.Add(sub);
            sub = Row("jm-hp__sub");
            SubWith(d.Nation + (d.Caps.Length > 0 ? "  " + d.Caps : ""), "Nation", FmTips(localTips, "Nation.ThreeLetterName"),
                nationId > 0 ? FmImages.Nation(nationId, "jm-hp__flag") : null);
            // The nation row is added only when SubWith put something into it.
            if (sub.childCount > 0) who.Add(sub);
            head.Add(who);
            // Right: chips (position, playing time) and, below them, ability and potential
            var chips = Row("jm-hp__chips");
            if (d.Position.Length > 0)
            {
                var posChip = Lbl(d.Position, "jm-hp__chip--pos");
                posChip.AddToClassList("jm-hp__chip");
                chips.Add(posChip);
                Match(posChip, "Positions", FmTips(localTips, "PositionCombinedString"));
            }
            if (d.PlayingTime.Length > 0)
            {
                var playChip = Lbl(d.PlayingTime, "jm-hp__chip");
                chips.Add(playChip);
                Match(playChip, "Playing time", FmTips(localTips, "AgreedPlayingTime.DisplayValue"));
            }
            var headr = Col("jm-hp__headr");
            headr.Add(chips);
            var skill = Col("jm-hp__abil");
            if (d.Ability.Length > 0)
            {
                var ability = Row("jm-hp__ab");
                ability.Add(Lbl(Loc.T("Fähigkeit", "Ability"), "jm-hp__st-k"));
                ability.Add(Lbl(d.Ability, "jm-hp__st-v"));
                skill.Add(ability);
                Match(ability, "Ability", () => Part(grid, "person.Ability"));
            }
            if (d.Potential.Length > 0)
            {
                var potential = Row("jm-hp__ab");
                potential.Add(Lbl(Loc.T("Potenzial", "Potential"), "jm-hp__st-k"));
                potential.Add(Lbl(d.Potential, "jm-hp__st-v"));
                skill.Add(potential);
                Match(potential, "Potential", () => Part(grid, "person.Potential"));
            }
            if (skill.childCount > 0) headr.Add(skill);
            head.Add(headr);
            right.Add(head);
            // Row two: state: morale (mood symbol and good/bad counter) · fitness · sharpness · training
            var state = Row("jm-hp__state");
            if (d.Morale.Length > 0)
            {
                var mood = Row("jm-hp__st");
                var moodTone = new VisualElement { pickingMode = PickingMode.Ignore };
                moodTone.AddToClassList("jm-hp__mood");
                if (d.MoraleTone.Length > 0) moodTone.AddToClassList("jm-hp__mood--" + d.MoraleTone);
                mood.Add(moodTone);
                mood.Add(Lbl(Loc.T("Laune", "Morale"), "jm-hp__st-k"));
                mood.Add(Lbl(d.Morale, "jm-hp__st-v"));
                state.Add(mood);
                Match(mood, "Mood", FmTips(Part(grid, "PlayerHappiness"), "MoraleString"));
                if (Count(d.Positives) > 0) { var posCount = Lbl("+" + d.Positives, "jm-hp__count--pos"); posCount.AddToClassList("jm-hp__count"); state.Add(posCount); Match(posCount, "Positives", () => Part(Part(grid, "PlayerHappiness"), "NumberOfPositives")); }
                if (Count(d.Negatives) > 0) { var negCount = Lbl("−" + d.Negatives, "jm-hp__count--neg"); negCount.AddToClassList("jm-hp__count"); state.Add(negCount); Match(negCount, "Negatives", () => Part(Part(grid, "PlayerHappiness"), "NumberOfNegatives")); }
            }
            // Fitness: a heart symbol colored by the condition level, with FM's text.
            var cond = Cir("person.ConditionString");
            if (cond.Length > 0)
            {
                var heart = Row("jm-hp__st");
                var heartDot = new VisualElement { pickingMode = PickingMode.Ignore };
                heartDot.AddToClassList("jm-hp__heart");
                var lvl = TacticsCards.ConditionLevel(cond);
                // Levels 90 and above are good, 75 to 89 are mid, and anything below 75 is low.
                heartDot.AddToClassList(lvl >= 90 ? "jm-hp__heart--good" : lvl >= 75 ? "jm-hp__heart--mid" : "jm-hp__heart--low"); // the level picks the color: low red, high green (85 % is amber)
                heart.Add(heartDot);
                heart.Add(Lbl(Loc.T("Kondition", "Condition"), "jm-hp__st-k"));
                heart.Add(Lbl(cond, "jm-hp__st-v"));
                state.Add(heart);
            }
            // Lacking match sharpness: a warning mark with FM's description.
            var sharpness = Bind.Plain(Cir("person.SharpnessStatusDescription")) ?? "";
            var sharp = sharpness.Length > 0 ? TacticsCards.SharpnessLevel(sharpness) : 0;
            // Only sharpness levels 1 to 4 get the warning. Level 0 also covers an empty
            // description.
            if (sharp > 0 && sharp <= 4)
            {
                var lack = Lbl(sharpness, "jm-hp__warn");
                lack.tooltip = Loc.T("Ihm fehlt Spielpraxis.", "He lacks match sharpness.");
                state.Add(lack);
            }
            // Training at the end of the state row: the rating, colored by its level, with an arrow compared to the last one.
            if (training.Length > 0)
            {
                var train = Row("jm-hp__st");
                train.Add(Lbl(Loc.T("Training", "Training"), "jm-hp__st-k"));
                var trainRating = Lbl(training, "jm-hp__train");
                // Swapping the comma for a dot lets "7,2" parse as 7.2 under the invariant
                // culture. If parsing fails, tv stays 0 and the rating gets the low class.
                float.TryParse(training.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var tv);
                // The rating 7.2 falls in the mid band: 6.5 ≤ 7.2 < 7.5.
                trainRating.AddToClassList(tv >= 7.5f ? "jm-hp__train--good" : tv >= 6.5f ? "jm-hp__train--mid" : "jm-hp__train--low");
                train.Add(trainRating);
                // An arrow appears only for a difference of at least 0.01. With before 6.8 and now
                // 7.2, it shows ▲.
                if (TrainingBefore.TryGetValue(key, out var before) && float.TryParse(before.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var bv) && Math.Abs(bv - tv) >= 0.01f)
                {
                    var trend = Lbl(tv > bv ? "▲" : "▼", tv > bv ? "jm-hp__trend--up" : "jm-hp__trend--down");
                    trend.AddToClassList("jm-hp__trend");
                    train.Add(trend);
                }
                // The tooltip names the earlier rating whenever one is stored, even when no arrow
                // was drawn.
                train.tooltip = Loc.T("Letzte Trainingsnote", "Last training rating") + (TrainingBefore.TryGetValue(key, out var tb) ? Loc.T(" (vorher " + tb + ")", " (before " + tb + ")") : "");
                state.Add(train);
            }
            right.Add(state);
            // The attribute columns, in the player card's style.
            var attrs = new VisualElement { name = "jm-hp-attrs", pickingMode = PickingMode.Ignore };
            attrs.AddToClassList("jm-attrs");
            attrs.AddToClassList("jm-hp__attrs");
            // Footedness (left, right)
            var foot = new List<(string, string, int)>();
            foreach (var s in new[] { "Left", "Right" })
            {
                var fdesc = Cir("person.Footedness." + s + "FootednessString");
                var flevel = Cir("person.Footedness." + s + "Footedness");
                var fv = TacticsCards.FootValue(fdesc, flevel);
                // A foot is listed only with a positive value. The plain description is preferred,
                // with the raw level string as the fallback.
                if (fv > 0) foot.Add((s.ToLowerInvariant(), Bind.Plain(fdesc) ?? flevel, fv));
            }
            // Roles worth marking in the attributes: the roles from the tactic plus the player's own roles.
            var wantRoles = new List<string>();
            var tactic = PageMemory.TacticOf(keys);
            // Tactic roles are joined with " / ". Splitting on that separator drops empty entries.
            if (tactic != null && tactic.Roles.Length > 0) wantRoles.AddRange(tactic.Roles.Split(new[] { " / " }, StringSplitOptions.RemoveEmptyEntries));
            wantRoles.AddRange(d.Roles.Select(r => r.Item1));
            var note = ProfileLayout.DrawAttributeColumns(attrs, Part(grid, "PlayerAttributesBlock") ?? grid, null, foot, keys, wantRoles);
            // The "no marks" note is logged once per player, while the shared set holds fewer than
            // 60 entries.
            if (note == "none" && Logged.Count < 60 && Logged.Add("marks" + d.Name))
                Plugin.Logger.LogInfo($"Popup {d.Name}: no marks – FM marks nothing, profile not visited, none of the roles known ({string.Join(", ", wantRoles)}); " +
                    "they are learned as soon as a profile with one of these roles is open.");
            right.Add(attrs);
            foreach (var line in attrs.Query(null, "jm-attrs__row").Build().ToList())
            {
                // Rows are named "jm-ar:" plus the attribute, and the 6-character prefix is cut
                // off; for example, "jm-ar:Pace" becomes "Pace". Rows without the prefix get no
                // link.
                var attr = (line.name ?? "").StartsWith("jm-ar:", StringComparison.Ordinal) ? line.name.Substring(6) : "";
                if (attr.Length == 0) continue;
                // The row's own tooltip is emptied, so hovering the row goes only through the FM
                // element linked by Match.
                line.tooltip = "";
                Match(line, "Attribute " + attr, () => FmAttributeRow(grid, attr));
            }
            // The flexible gap takes the rest of the column
            right.Add(Col("jm-hp__spacer"));
            // Row three: positions | roles and traits | promises – side by side, the positions narrow
            var bottom = Row("jm-hp__bottom");
            // Bottom left: pitch and the position names
            var posCol = Col("jm-hp__pos");
            var posTitle = Lbl(Loc.T("POSITIONEN", "POSITIONS"), "jm-hp__title");
            posCol.Add(posTitle);
            var (pitch, posLinked) = FmPitch(grid);
            posCol.Add(pitch);
            // Our own pitch replaces FM's when no dot could be linked. It falls back to the raw
            // position text if the expanded list is empty.
            if (posLinked == 0) // no dots linked from FM's pitch – then our own from the position list
            {
                pitch.RemoveFromHierarchy();
                pitch = ProfileExtras.Pitch(posList.Count > 0 ? string.Join(", ", posList) : d.Position);
                pitch.AddToClassList("jm-hp__pitch"); // percentage width: wraps with the position panel
                posCol.Add(pitch);
            }
            if (d.PosShort.Length > 0)
            {
                var posLine = Lbl(d.PosShort + (d.PosLong.Length > 0 ? "  " + d.PosLong : ""), "jm-hp__note");
                posCol.Add(posLine);
                // Hover: FM's tooltip on the position strength
                Match(pitch, "Position strength", () => Part(grid, "PositionsStrength"));
                Match(posLine, "Position strength", () => Part(Part(grid, "PositionCombinedString"), "PositionsStrength"));
            }
            bottom.Add(posCol);
            // Bottom: roles and traits (smaller, and room for the long names)
            var roleCol = Col("jm-hp__roles");
            roleCol.Add(Lbl(Loc.T("ROLLEN", "ROLES"), "jm-hp__title"));
            // Upshift counts the role rows already used, so that rated roles fill at most three
            // rows in total. For example, a tactic row leaves room for two rated roles.
            var upshift = 0;
            // The roles from the tactic, when available, come first.
            tactic = PageMemory.TacticOf(keys);
            if (tactic != null && tactic.Roles.Length > 0)
            {
                var tr = Row("jm-hp__role");
                tr.Add(StarRow(tactic.Stars));
                tr.Add(Lbl(tactic.Roles, "jm-hp__role-name"));
                tr.tooltip = $"{Loc.T("In deiner Taktik", "In your tactic")}: {tactic.Tactic}\n{tactic.Position} · {tactic.Roles}";
                roleCol.Add(tr);
                upshift++;
            }
            // Without any rated role: FM's own best roles, in and out of possession.
            if (d.Roles.Count == 0 && upshift == 0)
            {
                var bestRole = Cir("person.BestRole.Name", "person.BestRole");
                var bestOop = Cir("person.BestOOPRole.Name", "person.BestOOPRole");
                foreach (var (role, inPoss) in new[] { (bestRole, true), (bestOop, false) })
                {
                    if (role.Length == 0 || role.StartsWith("SI.")) continue;
                    var br = Row("jm-hp__role");
                    br.Add(Lbl(inPoss ? Loc.T("Mit Ball", "In poss.") : Loc.T("Gegen Ball", "Out of poss."), "jm-hp__role-k"));
                    br.Add(Lbl(role, "jm-hp__role-name"));
                    br.tooltip = Loc.T("FMs beste Rolle ", "FM's best role ") + (inPoss ? Loc.T("mit dem Ball", "in possession") : Loc.T("gegen den Ball", "out of possession"));
                    roleCol.Add(br);
                    upshift++;
                }
            }
            foreach (var (roleName, lvl) in d.Roles.Take(3 - upshift)) // up to three rows in all
            {
                var roleRow = Row("jm-hp__role");
                roleRow.Add(StarRow(lvl));
                roleRow.Add(Lbl(roleName, "jm-hp__role-name"));
                roleCol.Add(roleRow);
                var nameSep = roleName;
                Match(roleRow, "Role " + nameSep, () => Part(grid, nameSep));
            }
            // Traits from FM.
            traitNames = TraitNames(field?.hierarchy.parent, key);
            if ((traitNames != null && traitNames.Count > 0) || d.Traits.Length > 0)
            {
                var tt = Lbl(Loc.T("SPIELWEISEN", "TRAITS"), "jm-hp__title");
                // Child 0 is the ROLES title, so the extra gap is added only when role rows stand
                // above the traits title.
                if (roleCol.childCount > 1) tt.style.marginTop = 8;
                roleCol.Add(tt);
                if (traitNames != null && traitNames.Count > 0)
                {
                    // At most four traits are listed. With six traits, four rows are shown and "+
                    // 2 more" is added below.
                    foreach (var t in traitNames.Take(4))
                    {
                        var trow = Row("jm-hp__trait");
                        // The sparkles icon stands in when no icon texture exists for the trait.
                        trow.Add(new Image { pickingMode = PickingMode.Ignore, image = CardParts.Tex("icon-" + Traits.IconOf(t)) ?? CardParts.Tex("icon-sparkles"), scaleMode = ScaleMode.ScaleToFit, tintColor = CardParts.Coin("g") });
                        trow.Add(Lbl(t, "jm-hp__trait-name"));
                        roleCol.Add(trow);
                    }
                }
                else
                {
                    var traitsLine = Lbl(d.Traits, "jm-hp__chip");
                    traitsLine.AddToClassList("jm-hp__traits"); // percentage width: the long trait list wraps in several lines instead of running off
                    roleCol.Add(traitsLine);
                    Match(traitsLine, "Traits", () => Part(grid, "person.Personality"));
                }
                if (traitNames != null && traitNames.Count > 4)
                    roleCol.Add(Lbl($"+ {traitNames.Count - 4} {Loc.T("weitere", "more")}", "jm-hp__note"));
            }
            bottom.Add(roleCol);
            // Bottom right: promises next to the roles: their texts, a colored dot by their tone, their state
            var promCol = Col("jm-hp__proms");
            promCol.Add(Lbl(Loc.T("VERSPRECHEN", "PROMISES"), "jm-hp__title"));
            // Only the digits count. Without any digits the value is -1, which reads as "None
            // known."
            var activeCount = int.TryParse(new string(Cir("person.ActivePromisesCount", "person.HumanActivePromisesCount").Where(char.IsDigit).ToArray()), out var ap) ? ap : -1;
            if (promises != null && promises.Count > 0)
            {
                // At most three promises are shown.
                for (var i = 0; i < Math.Min(promises.Count, 3); i++)
                {
                    var pr = promises[i];
                    var prom = Row("jm-hp__prom");
                    var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                    dot.AddToClassList("jm-hp__prom-dot");
                    var tonal = pr.Tone.ToLowerInvariant();
                    // Tone words are matched as lowercase substrings. An empty tone leaves the dot
                    // uncolored.
                    if (tonal.Contains("positive") || tonal.Contains("good") || tonal.Contains("success")) dot.style.backgroundColor = new Color(0.498f, 0.769f, 0.416f);
                    else if (tonal.Contains("negative") || tonal.Contains("bad") || tonal.Contains("error")) dot.style.backgroundColor = new Color(0.91f, 0.51f, 0.424f);
                    else if (tonal.Length > 0) dot.style.backgroundColor = new Color(0.89f, 0.796f, 0.416f);
                    prom.Add(dot);
                    prom.Add(Lbl(pr.Text, "jm-hp__prom-text"));
                    // The status is shown, or the time when the status is empty.
                    var st = Lbl(pr.Status.Length > 0 ? pr.Status : pr.Time, "jm-hp__prom-state");
                    if (pr.Tone.Length > 0) st.AddToClassList(pr.Tone);
                    prom.Add(st);
                    prom.tooltip = $"{pr.Text}\n{pr.Time} · {pr.Status}";
                    promCol.Add(prom);
                }
            }
            else
            {
                // For 0 it says no open promises, for a positive count it gives that number, and
                // for -1 it says none known.
                promCol.Add(Lbl(activeCount == 0 ? Loc.T("Keine offenen Versprechen.", "No open promises.") : activeCount > 0 ? Loc.T(activeCount == 1 ? "1 offenes Versprechen" : $"{activeCount} offene Versprechen", activeCount == 1 ? "1 open promise" : $"{activeCount} open promises") : Loc.T("Keine bekannt.", "None known."), "jm-hp__note"));
            }
            bottom.Add(promCol);
            right.Add(bottom);
            box.Add(right);
            var summary = $"{d.Name}: {d.Attributes} attributes, card from {PlayerCard.CardFrom}, " +
                $"roles {d.Roles.Count}{(tactic != null ? " + tactic" : "")}, facts {d.Facts.Count}, training {(training.Length > 0 ? training : "–")}, promises {promises?.Count ?? Math.Max(activeCount, 0)}, " +
                $"face {(facepack != null ? "facepack" : face != null ? "FM" : placeholder != null ? "FM's silhouette (FM has no picture)" : "none")} ({uid}), marks {note}, positions {(posLinked > 0 ? $"FM's pitch ({posLinked} dots)" : "own")}, " +
                $"FM elements linked {popup.Links.Count}";
            // The summary is logged once per combination of player, card source, marks and linked
            // dots, and only while the shared set holds fewer than 60 entries.
            if (Logged.Add("ok" + d.Name + PlayerCard.CardFrom + note + posLinked) && Logged.Count < 60) Plugin.Logger.LogInfo($"Player popup redrawn – {summary}.");
        }

        // One fact (caption over value) in the facts column, linked to FM's element; an empty value adds nothing.
        private static void Fact(string caption, string value, string what, Func<VisualElement> fm)
        {
            if (string.IsNullOrEmpty(value)) return;
            var fact = Col("jm-hp__fact");
            fact.Add(Lbl(caption, "jm-hp__fact-k"));
            fact.Add(Lbl(value, "jm-hp__fact-v"));
            facts.Add(fact);
            Match(fact, what, fm);
        }

        // One part of the sub line under the name (crest or flag before the text), linked to FM's element; an
        // empty text adds nothing.
        private static void SubWith(string text, string what, Func<VisualElement> fm, VisualElement icon)
        {
            if (string.IsNullOrEmpty(text)) return;
            var part = Row("jm-hp__sub-part");
            if (icon != null) part.Add(icon);
            part.Add(Lbl(text, "jm-hp__sub-t"));
            sub.Add(part);
            Match(part, what, fm);
        }

        // FM's text in the scope whose binding path ends so – looked up on each call, as FM rebuilds its texts.
        private static Func<VisualElement> FmTips(VisualElement scope, string pathEnd) =>
            () => ElByPath(Texts(scope), pathEnd).Item1;

        // Links a part of the card being drawn to FM's element behind it, whose tooltip the hole shows there.
        // Without an FM element there is nothing to link.
        private static void Match(VisualElement ours, string what, Func<VisualElement> fm)
        {
            if (fm != null) _drawing.Links.Add(new Link { Ours = ours, Fm = fm, What = what });
        }
    }
}
