/*
 * Builds the card editor's rules page: a left column listing the milestones for one role, the
 * award kinds and the shared title rule, and a right column that edits the selected entry. The
 * page keeps its selection in the static fields _ruleKey, _ruleRole and _ruleTier. A click sets
 * one of them and calls Redraw, which builds the page again from those fields. Every edit goes
 * through CardRules.Edit for the selected key and then CardRules.Save. Chip and icon clicks also
 * redraw, but threshold and label text boxes only save. The title rule takes its own branch in
 * TitleRules, and Kind builds each clickable entry of the left list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    internal static partial class CardEditor
    {
        /// <summary>
        /// Fills _page with the rules editor for the card's player; data may be null, which falls
        /// back to an empty position and a non-keeper role.
        /// </summary>
        static void Rules(CardData data)
        {
            bool de = Plugin.German;
            Career.Role self = Career.RoleOf(data?.Position ?? "", data?.Keeper == true);
            // A stored _ruleRole (set by the role chips below) overrides the player's own role
            // only if it parses as a Career.Role; any other string falls back to the player's
            // role.
            Career.Role role = _ruleRole != null && Enum.TryParse(_ruleRole, out Career.Role r) ? r : self;
            var milestones = Career.StandardMilestones(role);
            // Milestone keys carry an "m:" prefix, while award and title keys are used as they
            // stand; mkey is the bare milestone key, or empty when an award or the title rule is
            // selected.
            var milestone = _ruleKey.StartsWith("m:", StringComparison.Ordinal);
            var mkey = milestone ? _ruleKey.Substring(2) : "";
            // If the selected milestone is not among this role's milestones (for example after
            // switching role), the selection moves to the role's first milestone so the code below
            // can look it up.
            if (milestone && !milestones.Any(m => m.key == mkey)) _ruleKey = "m:" + (mkey = milestones[0].key);
            var cols = Row("jm-ed__cols");
            var kinds = El("jm-ed__panel", "jm-ed__kinds");
            kinds.Add(Text(Loc.T("MEILENSTEINE", "MILESTONES"), "jm-ed__grp"));
            foreach (var m in milestones)
            {
                // The list shows the effective thresholds for this role, falling back to the
                // standard steps, joined with "·", for example "10·25·50·100".
                var stepsN = CardRules.Steps("m:" + m.key, role, m.steps);
                // List entries always draw the tier 3 icon of the rule.
                kinds.Add(Kind("m:" + m.key, CardRules.Icon("m:" + m.key, 3, m.icon),
                    Career.MilestoneName(m.key, de), string.Join("·", stepsN)));
            }
            kinds.Add(Text(Loc.T("AUSZEICHNUNGEN", "AWARDS"), "jm-ed__grp"));
            foreach (var a in AwardKinds)
                kinds.Add(Kind(a.k, CardRules.Icon(a.k, 3, a.icon), Loc.T(a.de, a.en), ""));
            kinds.Add(Text(Loc.T("TITEL", "TITLES"), "jm-ed__grp"));
            var titleRule = CardRules.Of(TitleRule);
            var titleSteps = titleRule?.Steps;
            // The title entry shows its custom win thresholds if they exist, otherwise the word
            // "Value", because by default titles are tiered by the competition's value.
            kinds.Add(Kind(TitleRule, "trophy", Loc.T("Jeder Titel", "Every title"),
                titleSteps != null ? string.Join("·", titleSteps) : Loc.T("Wert", "Value")));
            kinds.Add(Text(Loc.T("Titel zeigen den Pokal ihres Wettbewerbs; Text und Pokal-Design lassen sich je Karte ändern (Abzeichen).",
                "Titles show their competition's trophy; text and trophy design can be changed per card (Badges)."), "jm-ed__expl"));
            cols.Add(kinds);
            var right = El("jm-ed__col", "jm-ed__grow");
            // The title rule has no milestone or award entry, so it gets its own editor; it must
            // add right and cols to _page itself because it returns before the shared code at the
            // end.
            if (_ruleKey == TitleRule) { TitleRules(right, de); cols.Add(right); _page.Add(cols); return; }
            // ----- rechte Seite: Regel der gewählten Art -----
            var rule = CardRules.Of(_ruleKey);
            // Any key that is neither a milestone nor the title rule must match an AwardKinds
            // entry, or First throws here.
            var standardIcon = milestone
                ? milestones.First(m => m.key == mkey).icon
                : AwardKinds.First(a => a.k == _ruleKey).icon;
            // Panel returns a pair: the outer element added to the right column, and the inner
            // tile that the sections below fill.
            var (what, mTile) = Panel(milestone ? Career.MilestoneName(mkey, de) : Loc.T(AwardKinds.First(a => a.k == _ruleKey).de, AwardKinds.First(a => a.k == _ruleKey).en),
                milestone ? Loc.T("Gruppe: Meilensteine · zählt die ganze Karriere", "group: milestones · counts the whole career") : Loc.T("Gruppe: Auszeichnungen", "group: awards"));
            // The goal and tier explanation is optional; without it the "earned for" block is left
            // out.
            var ex = Career.Explain(_ruleKey, de);
            if (ex != null)
            {
                var why = El("jm-ed__why");
                var r1 = Row("jm-ed__why-row"); r1.Add(Text(Loc.T("WOFÜR", "EARNED FOR"), "jm-ed__why-k")); r1.Add(Text(ex.Value.goal, "jm-ed__why-v"));
                why.Add(r1);
                var r2 = Row("jm-ed__why-row"); r2.Add(Text(Loc.T("STUFE", "TIER"), "jm-ed__why-k")); r2.Add(Text(ex.Value.tiers, "jm-ed__why-v"));
                why.Add(r2);
                mTile.Add(why);
            }
            // Only goals and assists keep separate thresholds per role; awards have an empty mkey,
            // so byRole is false for them.
            bool byRole = mkey is "goals" or "assists";                // Schwellen je Rolle
            if (byRole)
            {
                var roles = Row("jm-ed__chips");
                roles.Add(Text(Loc.T("Schwellen für", "Steps for"), "jm-ed__label"));
                // Only defence, midfield and attack are offered as threshold roles.
                foreach (var (sel, de2, en2) in new[] { (Career.Role.Defender, "Abwehr", "Defence"), (Career.Role.Midfielder, "Mittelfeld", "Midfield"), (Career.Role.Forward, "Sturm", "Attack") })
                {
                    var sel2 = sel;
                    // The chip for the shown role is marked on; a click stores the role's enum
                    // name, which is parsed back when the page is rebuilt.
                    roles.Add(Chip(Loc.T(de2, en2), role == sel,
                        () => { _ruleRole = sel2.ToString(); Redraw(); }));
                }
                mTile.Add(roles);
            }
            // ----- Stufen, untereinander: eine Zeile Schwellen (editierbar, je Rolle) -----
            var tiers = El("jm-ed__tiers");
            var head = Row("jm-ed__tiers-row");
            head.Add(Text("", "jm-ed__tiers-label"));
            for (int t = 1; t <= 4; t++) head.Add(Text(TierName(t, de).ToUpperInvariant(), "jm-ed__tiers-head"));
            tiers.Add(head);
            // Only milestones have editable thresholds; awards show just the symbol row.
            if (milestone)
            {
                var std = milestones.First(m => m.key == mkey).steps;
                var val = CardRules.Steps(_ruleKey, role, std);
                var nums = Row("jm-ed__tiers-row");
                nums.Add(Text(Loc.T("Ab …", "From …"), "jm-ed__tiers-label"));
                // t runs from 0 to 3 as an index into the steps array, while the tier headers run
                // from 1 to 4.
                for (int t = 0; t < 4; t++)
                {
                    int tt = t; var rk = _ruleKey;
                    var roleKey = CardRules.RoleKey(role);
                    // A value is accepted only as a positive integer; "0", "-3" or "abc" are
                    // ignored and nothing is saved.
                    var tf = TextBox(val[t].ToString(), 5, v =>
                    {
                        if (!int.TryParse(v.Trim(), out var n) || n <= 0) return;
                        var rr = CardRules.Edit(rk);
                        // The current effective steps are cloned so that only this tier changes
                        // and the array returned by Steps is not altered; with steps
                        // {10,25,50,100}, typing 30 in the second box saves {10,30,50,100}.
                        var s = (int[])CardRules.Steps(rk, role, std).Clone();
                        s[tt] = n;
                        // Role-based milestones store the array under the role's key in RoleSteps,
                        // leaving other roles unchanged; all other milestones keep one Steps array
                        // for every role.
                        if (byRole)
                        {
                            rr.RoleSteps ??= new Dictionary<string, int[]>();
                            rr.RoleSteps[roleKey] = s;
                        }
                        else rr.Steps = s;
                        // Saving does not redraw, so the thresholds in the left list update on the
                        // next rebuild.
                        CardRules.Save();
                    });
                    tf.AddToClassList("jm-ed__tiers-cell");
                    nums.Add(tf);
                }
                tiers.Add(nums);
            }
            var syms = Row("jm-ed__tiers-row");
            syms.Add(Text(Loc.T("Symbol", "Symbol"), "jm-ed__tiers-label"));
            for (int t = 1; t <= 4; t++)
            {
                int tt = t;
                // The cell with the highlighted class is the tier whose symbol the icon picker
                // below writes in per-tier mode.
                var cell = El("jm-ed__tiers-cell", "jm-ed__tiers-sym");   // anklickbar: wählt die Stufe, deren Symbol unten gesetzt wird
                if (t == _ruleTier) cell.AddToClassList("jm-ed__tiers-sym--on");
                cell.Add(CoinView(CardRules.Icon(_ruleKey, t, standardIcon), t, plaque: 0, big: true, rimId: "card"));
                cell.tooltip = Loc.T("Symbol dieser Stufe wählen (unten)", "Pick this tier's symbol (below)");
                Hover.OnClick(cell, () => { _ruleTier = tt; Redraw(); });
                syms.Add(cell);
            }
            tiers.Add(syms);
            mTile.Add(tiers);
            // ----- ein Symbol oder je Stufe eins -----
            bool tierWise = rule?.Icons != null && rule.Icons.Count > 0;
            var dual = Row("jm-ed__chips");
            // The selected key is captured so that each handler edits the rule that was shown when
            // the page was built.
            var key = _ruleKey;
            dual.Add(Chip(Loc.T("Gleiches Symbol in jeder Stufe", "Same symbol on every tier"), !tierWise, () =>
            {
                var rr = CardRules.Edit(key);
                // Going back to one symbol keeps an existing single Icon, or else takes one of the
                // per-tier icons, and then drops the per-tier map.
                if (rr.Icons != null && rr.Icons.Count > 0) { rr.Icon ??= rr.Icons.Values.FirstOrDefault(); rr.Icons = null; CardRules.Save(); }
                Redraw();
            }));
            dual.Add(Chip(Loc.T("Eigenes Symbol je Stufe", "Own symbol per tier"), tierWise, () =>
            {
                var rr = CardRules.Edit(key);
                // Switching to per-tier symbols fills all four tier keys with the current single
                // icon, or the standard icon if none is set, so the coins look the same until a
                // tier is changed.
                if (rr.Icons == null || rr.Icons.Count == 0)
                {
                    var start = rr.Icon ?? standardIcon;
                    rr.Icons = new Dictionary<string, string>();
                    for (int t = 1; t <= 4; t++) rr.Icons[CardRules.TierKeys[t]] = start;
                    CardRules.Save();
                }
                Redraw();
            }));
            mTile.Add(dual);
            // ----- die Beschriftung unter der Münze -----
            var wordRow = Row("jm-ed__field-row");
            wordRow.Add(Text(Loc.T("Text unter der Münze", "Text under the coin"), "jm-ed__label"));
            // The default word is the milestone word, or for awards the style word, falling back
            // to the award's name in the current language.
            var standardWord = milestone ? Career.MilestoneWord(mkey, de) : CardStyles.Word(_ruleKey, de) ?? Loc.T(AwardKinds.First(a => a.k == _ruleKey).de, AwardKinds.First(a => a.k == _ruleKey).en);
            wordRow.Add(TextBox(CardRules.Label(_ruleKey, de, standardWord), 16, v =>
            {
                var rr = CardRules.Edit(key);
                rr.Label ??= new Dictionary<string, string>();
                // Only the current language's label is edited; an empty text, or one equal to the
                // default, removes the override so the default word shows again.
                if (string.IsNullOrWhiteSpace(v) || v.Trim() == standardWord) rr.Label.Remove(de ? "de" : "en");
                else rr.Label[de ? "de" : "en"] = v.Trim();
                CardRules.Save();
            }));
            wordRow.Add(Text(Loc.T("die Zahl steht immer am Symbol, der Text nur das Wort",
                "the number always sits on the symbol, the text holds only the word"), "jm-ed__expl"));
            mTile.Add(wordRow);
            right.Add(what);
            // ----- Symbol wählen, gruppiert: ein Symbol oder je Stufe eins -----
            var (mIconH, mIcons) = Panel(tierWise ? Loc.T("Symbol für " + TierName(_ruleTier, true), "Symbol for " + TierName(_ruleTier, false).ToLowerInvariant()) : Loc.T("Symbol", "Symbol"), Loc.T("gruppiert · Titel nehmen ihren Pokal", "grouped · titles use their trophy"));
            // current is the icon shown for the selected tier, used to highlight its cell in the
            // picker.
            var current = CardRules.Icon(_ruleKey, _ruleTier, standardIcon);
            foreach (var (de2, en2, keys) in IconGroups)
            {
                mIcons.Add(Text(Loc.T(de2, en2).ToUpperInvariant(), "jm-ed__grp"));
                var row = Row("jm-ed__icons");
                foreach (var ic in keys)
                {
                    var tex = CardParts.Tex("icon-" + ic);
                    // Icon keys without a loaded texture are left out of the picker.
                    if (tex == null) continue;
                    var cell = El("jm-ed__icon-cell");
                    if (ic == current) cell.AddToClassList("jm-ed__icon-cell--on");
                    var img = new Image { image = tex, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore, tintColor = new Color(0.94f, 0.91f, 0.85f) };
                    img.AddToClassList("jm-ed__icon-img");
                    cell.Add(img);
                    var icon = ic;
                    // The tier is captured at build time; a later change of _ruleTier causes a
                    // redraw, which rebuilds these handlers.
                    int tierNow = _ruleTier;
                    Hover.OnClick(cell, () =>
                    {
                        var rr = CardRules.Edit(key);
                        // Per-tier mode writes the icon under the selected tier's key; single mode
                        // stores null when the standard icon is chosen, so the rule falls back to
                        // it.
                        if (tierWise) { rr.Icons ??= new Dictionary<string, string>(); rr.Icons[CardRules.TierKeys[tierNow]] = icon; }
                        else rr.Icon = icon == standardIcon ? null : icon;
                        CardRules.Save();
                        Redraw();
                    });
                    row.Add(cell);
                }
                mIcons.Add(row);
            }
            right.Add(mIconH);
            // ----- Das Regelwerk als Datei: dokumentieren, bearbeiten, verteilen -----
            var (fileH, file) = Panel(Loc.T("Als Datei", "As a file"), "");
            var filerow = Row("jm-ed__cols");
            var filetext = El("jm-ed__grow");
            filetext.Add(Text(Platform.Show(Loc.T("Alles auf dieser Seite steht in card-rules.json (Dokumente\\Syralin) – zum Ändern von Hand oder Weitergeben. Nur die Vollversion liest sie; ohne Lizenz gelten die Standardregeln, egal was in der Datei steht.",
                "Everything on this page is in card-rules.json (Documents\\Syralin) – to edit by hand or share. Only the full version reads it; without a licence the standard rules apply, whatever the file says.")), "jm-ed__expl"));
            var frow = Row("jm-ed__chips");
            // The folder is created first so there is always something to open.
            frow.Add(Button(Loc.T("Ordner öffnen", "Open folder"), false, () => { Directory.CreateDirectory(CardRules.Folder); OpenFolder(CardRules.Folder); }));
            // Reloading reads the file again and refreshes the editor through Changed.
            frow.Add(Button(Loc.T("Datei neu laden", "Reload file"), false, () => { CardRules.Load(true); Changed(); }));
            // Removing the rule for this key returns that kind to its standard rule.
            frow.Add(Button(Loc.T("Standard", "Standard"), false, () => { CardRules.Remove(key); Changed(); }, Loc.T("Diese Art zurück auf die Standardregel", "This kind back to the standard rule")));
            filetext.Add(frow);
            filerow.Add(filetext);
            // Shows this key's rule as JSON, as it appears in the file.
            filerow.Add(Text(CardRules.Json(_ruleKey), "jm-ed__json"));
            file.Add(filerow);
            right.Add(fileH);
            cols.Add(right);
            _page.Add(cols);
        }
        // ----- Titel: Wettbewerbe und ihre Stufen -----
        static void TitleRules(VisualElement right, bool de)
        {
            // Title coins count as custom only when the title rule has its own Steps; otherwise
            // their tier comes from the competition's value.
            var custom = CardRules.Of(TitleRule)?.Steps != null;
            var (ruleH, rule) = Panel(Loc.T("Jeder Titel", "Every title"), Loc.T("Gruppe: Titel & Wettbewerbe", "group: titles & competitions"));
            rule.Add(Text(Loc.T("Stufe der Titelmünzen", "Tier of the title coins"), "jm-ed__label"));
            var modes = Row("jm-ed__chips");
            modes.Add(Chip(Loc.T("Nach Wert des Wettbewerbs (Standard)", "By the competition's value (standard)"), !custom,
                () => { CardRules.Edit(TitleRule).Steps = null; CardRules.Save(); Redraw(); }));
            modes.Add(Chip(Loc.T("Nach Anzahl der Siege", "By the number of wins"), custom,
                () => { var rr = CardRules.Edit(TitleRule); rr.Steps ??= (int[])TitleSteps.Clone(); CardRules.Save(); Redraw(); }));
            rule.Add(modes);
            rule.Add(Text(custom ? Loc.T("Wie im Journeybook: die Stufe kommt von der Zahl der Siege im Wettbewerb.", "As in the Journeybook: the tier comes from the number of wins in the competition.")
                : Loc.T("Große Wettbewerbe Gold, mittlere Silber, kleine Bronze; ab dem dritten Sieg eine Stufe höher.", "Big competitions gold, middle ones silver, small ones bronze; one tier up from the third win."), "jm-ed__expl"));
            if (custom)
            {
                // die Stufen: eine Zeile Schwellen
                var tiers = El("jm-ed__tiers");
                var head = Row("jm-ed__tiers-row");
                head.Add(Text("", "jm-ed__tiers-label"));
                for (int t = 1; t <= 4; t++) head.Add(Text(TierName(t, de).ToUpperInvariant(), "jm-ed__tiers-head"));
                tiers.Add(head);
                var nums = Row("jm-ed__tiers-row");
                nums.Add(Text(Loc.T("Ab … Siegen", "From … wins"), "jm-ed__tiers-label"));
                // A fixed role is passed because title thresholds are stored only in Steps, never
                // in RoleSteps.
                var val = CardRules.Steps(TitleRule, Career.Role.Forward, TitleSteps);
                for (int t = 0; t < 4; t++)
                {
                    int tt = t;
                    var tf = TextBox(val[t].ToString(), 5, v =>
                    {
                        // As with milestones, only positive integers are saved; the clone changes
                        // only the edited tier.
                        if (!int.TryParse(v.Trim(), out var n) || n <= 0) return;
                        var s = (int[])CardRules.Steps(TitleRule, Career.Role.Forward, TitleSteps).Clone();
                        s[tt] = n;
                        CardRules.Edit(TitleRule).Steps = s;
                        CardRules.Save();
                    });
                    tf.AddToClassList("jm-ed__tiers-cell");
                    nums.Add(tf);
                }
                tiers.Add(nums);
                rule.Add(tiers);
            }
            rule.Add(Text(Loc.T("Symbol ist immer der Pokal des Wettbewerbs. Sein Design (flach, geprägt, original) wählst du unter Aussehen für die Karte oder unter Abzeichen für einen einzelnen Titel.",
                "The symbol is always the competition's trophy. Its design (flat, embossed, original) is chosen under Look for the card or under Badges for a single title."), "jm-ed__expl"));
            right.Add(ruleH);
            var (fileH, file) = Panel(Loc.T("Als Datei", "As a file"), "");
            var frow = Row("jm-ed__chips");
            // Removing the title rule deletes any custom steps, so titles go back to value-based
            // tiers.
            frow.Add(Button(Loc.T("Standard", "Standard"), false, () => { CardRules.Remove(TitleRule); Changed(); }, Loc.T("Titel zurück auf die Standardregel", "Titles back to the standard rule")));
            file.Add(frow);
            file.Add(Text(CardRules.Json(TitleRule), "jm-ed__json"));
            right.Add(fileH);
        }
        // Eine Art: Symbol, Name und Stufen; gewählt = hervorgehoben, Klick wählt sie
        static VisualElement Kind(string key, string icon, string name, string steps)
        {
            // The row is highlighted when its key is the selected one.
            var k = Row("jm-ed__kind");
            if (key == _ruleKey) k.AddToClassList("jm-ed__kind--on");
            k.Add(CoinView(icon, 3, plaque: 0, big: false, rimId: "card"));
            k.Add(Text(name, "jm-ed__kind-name"));
            k.Add(Text(steps, "jm-ed__kind-steps"));
            var ex = Career.Explain(key, Plugin.German);
            // The tooltip shows the goal and the tier explanation on two lines, when an
            // explanation exists.
            if (ex != null) k.tooltip = ex.Value.goal + "\n" + ex.Value.tiers;
            // A click only changes the selection; the rebuilt page then shows that kind's editor.
            Hover.OnClick(k, () => { _ruleKey = key; Redraw(); });
            return k;
        }
    }
}
