/*
 * Builds the card editor's cheat-mode panels and applies every edit of the open card's preference
 * as an undoable step. Each click handler calls Edit, which first records a snapshot through
 * Remember, then changes a fresh copy of the stored preference, writes it back and redraws.
 * StepBack pops the newest snapshot and restores the card's preference and, when it differs, the
 * shared design. Cheat coins are kept as "key=tier" strings, with at most five and tiers 1 to 4.
 * The ordinary coin list is capped by CardLimits, and its pick order decides which coin gives way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    /// <summary>
    /// The card editor: the cheat-mode panels, coin picking and ordering, the export and the
    /// undo steps of the open editor.
    /// </summary>
    internal static partial class CardEditor
    {
        /// <summary>
        /// Draws the cheat panels into _page. When cheat mode is off, only the switch panel is
        /// shown. Without paid, the switch row gets no click handler and only shows its state. Each
        /// panel reads the stored pref as it was at draw time, and each handler goes through Edit,
        /// so every click redraws the whole page from the new state.
        /// </summary>
        private static void Cheat(CardData data, PageMemory.CardPref pref, bool paid)
        {
            var de = Plugin.German;
            var on = CardCheat.On(pref);

            var (free, freeBody) = Panel(Loc.T("Cheat-Modus", "Cheat mode"),
                Loc.T("die Karte trägt dann ein ✎ an der Stufe, auch im Export",
                      "the card then carries a ✎ at the tier, in the export too"));
            var freeRow = Row("jm-ed__foil");
            freeRow.Add(Tick(on));
            freeRow.Add(Text(Loc.T("Alle Stufen, Abzeichen und Foils frei wählen – nicht nur Verdientes",
                "Choose any tier, badge and foil – not only what was earned"), "jm-ed__foil-name"));
            // Switching on goes through CardCheat.Start with the card's earned data rather than
            // just setting the flag; switching off only clears Cheat.
            if (paid) Hover.OnClick(freeRow, () => Edit(p =>
            {
                if (on) p.Cheat = false; else CardCheat.Start(p, PlayerCard.DataOf(_card).Data);
            }));
            freeBody.Add(freeRow);
            _page.Add(free);
            if (!on) return;

            var (tierPanel, tierBody) = Panel(Loc.T("Stufe", "Tier"), "");
            var tierRow = Row("jm-ed__chips");
            // Auto stores null. The loop adds chips 0 to 4, where 0 stores an explicit "None"
            // tier, not null.
            tierRow.Add(Chip("Auto", pref.CheatTier == null, () => Edit(p => p.CheatTier = null)));
            for (var t = 0; t <= 4; t++)
            {
                // The copy is needed because the for loop's variable is shared across iterations;
                // without it every chip's lambda would see the final value 5.
                var tier = t;
                tierRow.Add(Chip(t == 0 ? Loc.T("Ohne", "None") : TierName(t, de),
                    pref.CheatTier == t, () => Edit(p => p.CheatTier = tier)));
            }
            tierBody.Add(tierRow);
            _page.Add(tierPanel);

            // Parsed once for the whole page; every slot below looks up its tier here.
            var coins = (pref.CheatCoins ?? new()).Select(CardCheat.Parse).ToList();
            var (coinsPanel, coinsBody) = Panel(Loc.T("Münzen", "Coins"),
                Loc.T($"Klick wechselt die Stufe · {coins.Count}/5",
                    $"a click changes the tier · {coins.Count}/5"));
            var slots = Row("jm-ed__slots", "jm-ed__slots--wrap");
            // Coins whose Not list contains "skin" get no slot in the cheat panel.
            foreach (var c in CardStyles.Coins.Where(c => !c.Not.Contains("skin")))
            {
                // A key missing from the list yields the default tuple, so its tier reads 0, which
                // marks the slot as off.
                var bg = coins.FirstOrDefault(x => x.key == c.Key).tier;
                var slot = El("jm-ed__slot", "jm-ed__slot--form");
                if (bg == 0) slot.AddToClassList("jm-ed__slot--off");
                // Off coins are still drawn at tier 1 so the icon shows; the --off class greys
                // them.
                slot.Add(CoinView(c.Icon, Math.Max(bg, 1), 0, true, null, "card"));
                slot.Add(Text(c.Name.ToUpperInvariant(), "jm-ed__slot-word"));
                slot.tooltip = c.Name + " · " + (bg > 0 ? TierName(bg, de)
                    : Loc.T("nicht auf der Karte", "not on the card"));
                var key = c.Key;
                Hover.OnClick(slot, () => CycleCoin(key));
                slots.Add(slot);
            }
            coinsBody.Add(slots);
            // The titles the history holds get a coin too, so they can be worn at any tier.
            var seen = data?.AllCoins ?? new();
            var titles = seen.Where(c => c.Key.StartsWith("t:", StringComparison.Ordinal)).ToList();
            if (titles.Count > 0)
            {
                coinsBody.Add(Text(Loc.T("TITEL SEINER KARRIERE", "TITLES OF HIS CAREER"), "jm-ed__grp"));
                var row = Row("jm-ed__slots", "jm-ed__slots--wrap");
                foreach (var c in titles)
                {
                    // History keys are mapped to the shared key, which is what CheatCoins and
                    // Symbols store, so the lookup, the symbol and the click all use that key and
                    // not the raw "t:" key.
                    var key = CardCheat.SharedKey(c.Key);
                    var bg = coins.FirstOrDefault(x => x.key == key).tier;
                    var slot = El("jm-ed__slot", "jm-ed__slot--form");
                    if (bg == 0) slot.AddToClassList("jm-ed__slot--off");
                    var symbol = pref.Symbols != null && pref.Symbols.TryGetValue(key, out var s) ? s : null;
                    // Titles draw as a trophy with the card's symbol for that key, when one is
                    // set.
                    slot.Add(CoinView("trophy", Math.Max(bg, 1), c.Plaque, true, Sample(c, symbol), "card"));
                    slot.Add(Text(c.Label.ToUpperInvariant(), "jm-ed__slot-word"));
                    // The tooltip gives the picked tier, or "not on the card", and then the tier
                    // actually earned. The earned line's language comes from Loc.T, while TierName
                    // is called with a fixed German or English flag to match it.
                    slot.tooltip = c.Name + " · " + (bg > 0 ? TierName(bg, de)
                        : Loc.T("nicht auf der Karte", "not on the card"))
                        + Loc.T("\nVerdient: " + TierName(c.Tier, true),
                                "\nEarned: " + TierName(c.Tier, false));
                    Hover.OnClick(slot, () => CycleCoin(key));
                    row.Add(slot);
                }
                coinsBody.Add(row);
            }

            // The “a:” awards of the history whose key is not a rule's own key get a coin as well.
            var badges = seen.Where(c =>
                c.Key.StartsWith("a:", StringComparison.Ordinal) && Career.RuleKey(c.Key) != c.Key)
                .ToList();
            if (badges.Count > 0)
            {
                coinsBody.Add(Text(Loc.T("AUSZEICHNUNGEN SEINER KARRIERE", "AWARDS OF HIS CAREER"), "jm-ed__grp"));
                var row = Row("jm-ed__slots", "jm-ed__slots--wrap");
                foreach (var c in badges)
                {
                    var key = CardCheat.SharedKey(c.Key);
                    var bg = coins.FirstOrDefault(x => x.key == key).tier;
                    var slot = El("jm-ed__slot", "jm-ed__slot--form");
                    if (bg == 0) slot.AddToClassList("jm-ed__slot--off");
                    slot.Add(CoinView(c.Icon, Math.Max(bg, 1), c.Plaque, true, null, "card"));
                    slot.Add(Text(c.Label.ToUpperInvariant(), "jm-ed__slot-word"));
                    slot.tooltip = c.Name + " · " + (bg > 0 ? TierName(bg, de)
                        : Loc.T("nicht auf der Karte", "not on the card"))
                        + Loc.T("\nVerdient: " + TierName(c.Tier, true),
                                "\nEarned: " + TierName(c.Tier, false));
                    Hover.OnClick(slot, () => CycleCoin(key));
                    row.Add(slot);
                }
                coinsBody.Add(row);
            }
            _page.Add(coinsPanel);

            // A FoilLimit of 0 or less is shown as "all".
            var (foilPanel, foilBody) = Panel("Foils",
                    Loc.T($"{pref.CheatFoils?.Count ?? 0} an · es gelten höchstens " +
                        $"{(Plugin.FoilLimit.Value > 0 ? Plugin.FoilLimit.Value.ToString() : Loc.T("alle", "all"))}",
                        $"{pref.CheatFoils?.Count ?? 0} on · at most " +
                        $"{(Plugin.FoilLimit.Value > 0 ? Plugin.FoilLimit.Value.ToString() : "all")} apply"));
            foilBody.Add(LimitRows(CardLimits.Foils));
            var foilRow = Row("jm-ed__chips");
            foreach (var foil in CardParts.FoilKinds)
            {
                // Captured at draw time. Because Edit redraws, the next chip is built from the new
                // state, so the toggle direction stays correct.
                var has = pref.CheatFoils?.Contains(foil) ?? false;
                var chip = Chip(CardStyles.FoilName(foil), has, () => Edit(p =>
                {
                    // Created on first use, because a copied pref may carry a null list.
                    p.CheatFoils ??= new();
                    if (has) p.CheatFoils.Remove(foil); else p.CheatFoils.Add(foil);
                }));
                // The tooltip says whether the foil was earned, going by EarnedFoils, and then
                // gives FoilWhy's explanation; a null data or list counts as not earned.
                chip.tooltip = (data?.EarnedFoils?.Contains(foil) == true
                    ? Loc.T("Erreicht: ", "Earned: ") : Loc.T("Nicht erreicht: ", "Not earned: "))
                    + FoilWhy(foil);
                foilRow.Add(chip);
            }
            foilBody.Add(foilRow);
            _page.Add(foilPanel);

            var (badgePanel, badgeBody) = Panel(Loc.T("Abzeichen am Bild", "Badges beside the photo"),
                Loc.T("kommen zu den verdienten dazu · höchstens vier, die seltensten zuerst",
                      "join the earned ones · at most four, the rarest first"));
            var badgeRow = Row("jm-ed__chips");
            // Each FormBadges entry gives the German and English label; de picks which one the
            // chip shows.
            foreach (var (kind, word, word2, icon, colour) in CardStyles.FormBadges)
            {
                var has = pref.CheatBadges?.Contains(kind) ?? false;
                badgeRow.Add(Chip(de ? word : word2, has, () => Edit(p =>
                {
                    p.CheatBadges ??= new();
                    if (has) p.CheatBadges.Remove(kind); else p.CheatBadges.Add(kind);
                })));
            }
            badgeBody.Add(badgeRow);
            _page.Add(badgePanel);
        }

        /// <summary>
        /// Cycles one cheat coin: absent goes to 1, then 2, 3 and 4, and then off. Example: a key
        /// at tier 4 is removed, and a new key with five coins already present only sets _note. The
        /// note survives because Edit clears _note before it runs this change, not after.
        /// </summary>
        private static void CycleCoin(string key)
        {
            Edit(p =>
            {
                var coins = (p.CheatCoins ?? new()).Select(CardCheat.Parse).ToList();
                var hit = coins.FindIndex(x => x.key == key);
                if (hit < 0)
                {
                    if (coins.Count >= 5)
                    {
                        _note = Loc.T("Höchstens 5 Münzen – nimm erst eine herunter " +
                            "(Klick bis sie grau ist).",
                            "At most 5 coins – take one off first (click until it is grey).");
                        return;
                    }
                    coins.Add((key, 1));
                }
                else if (coins[hit].tier >= 4) coins.RemoveAt(hit);
                else coins[hit] = (key, coins[hit].tier + 1);
                // Written back in list order, so a new coin goes to the end and a changed tier
                // keeps its place.
                p.CheatCoins = coins.Select(x => x.key + "=" + x.tier).ToList();
            });
        }

        /// <summary>
        /// Writes the card export. The result is shown as a note, and _exported holds the path, or
        /// null when CardExport.Write returns null. It goes through Redraw, not Edit, so exporting
        /// takes no undo step.
        /// </summary>
        private static void Export()
        {
            var path = CardExport.Write(_card);
            _note = path != null ? Loc.T("Gespeichert: ", "Saved: ") + Path.GetFileName(path)
                : Loc.T("Export fehlgeschlagen – Einzelheiten im BepInEx-Protokoll.",
                        "Export failed – details in the BepInEx log.");
            _exported = path;
            Redraw();
        }

        /// <summary>Opens a folder in the system's file browser.</summary>
        private static void OpenFolder(string folder)
        {
            // new Uri turns a local folder path into a file URI for OpenURL. A bad path or a
            // failing call is only logged as a warning.
            try { Application.OpenURL(new Uri(folder).AbsoluteUri); }
            catch (Exception e) { Plugin.Logger.LogWarning("Open folder: " + e.Message); }
        }

        /// <summary>
        /// Puts a coin on the card or takes it off again. Once the cap is reached, the earliest
        /// picked coin makes way when the cap's Latest setting is on; otherwise a note asks to
        /// take one off first.
        /// </summary>
        private static void SetCoin(string key, List<string> chosen)
        {
            Edit(p =>
            {
                // Works on a copy of the shown list; p.Coins is replaced only at the end.
                var coins = chosen.ToList();
                var limit = CardLimits.Coins.Limit;
                if (coins.Contains(key))
                {
                    coins.Remove(key);
                    // Removing a coin also removes it from CoinsPicked, so the pick order only
                    // holds coins that are on the card.
                    p.CoinsPicked = CardLimits.Pick(p.CoinsPicked, key, false);
                }
                else
                {
                    if (coins.Count >= limit)
                    {
                        if (!CardLimits.Coins.Latest.Value)
                        {
                            _note = Loc.T($"Höchstens {limit} Münzen – nimm erst eine herunter.",
                                $"At most {limit} coins – take one off first.");
                            return;
                        }
                        var picks = p.CoinsPicked ?? new List<string>();
                        // The coin with the lowest index in CoinsPicked goes. Keys that are not in
                        // the pick list have index -1 and go first. Example: coins [A,B,C], picks
                        // [B,A,C] gives indexes 1, 0 and 2, so B is dropped.
                        var drop = coins.OrderBy(k => picks.IndexOf(k)).First();
                        coins.Remove(drop);
                        p.CoinsPicked = CardLimits.Pick(p.CoinsPicked, drop, false);
                    }
                    coins.Add(key);
                    p.CoinsPicked = CardLimits.Pick(p.CoinsPicked, key, true);
                }
                p.Coins = coins;
            });
        }

        /// <summary>Moves a coin up or down on the card.</summary>
        private static void Move(List<string> chosen, int at, int by)
        {
            // Swaps the coin at at with its neighbour at at+by. Example: at 2, by -1 swaps slots 1
            // and 2. Out of range, it returns before Edit, so no undo step is taken.
            var to = at + by;
            if (to < 0 || to >= chosen.Count) return;
            var coins = chosen.ToList();
            coins[at] = coins[to];
            coins[to] = chosen[at];
            Edit(p => p.Coins = coins);
        }

        /// <summary>Sets the position (the first one counts as none) and clears the coin picking.</summary>
        private static void SetPosition(string pos, List<string> positions)
        {
            Edit(p =>
            {
                // Choosing the first position stores null, and other positions are stored as
                // given. Coins are reset to null because a coin choice belongs to one position.
                p.Position = pos == positions.FirstOrDefault() ? null : pos;
                p.Coins = null;
            });
        }
        /// <summary>
        /// The single path for preference edits. With redraw, the step is a "card" step: the note
        /// and the export path are cleared and the editor is redrawn. Without redraw, it is a
        /// "text" step that can merge with other typing, and only the archive card or the player
        /// card is refreshed.
        /// </summary>
        private static void Edit(System.Action<PageMemory.CardPref> change, bool redraw = true)
        {
            Remember(redraw ? "card" : "text");
            if (redraw) { _note = ""; _exported = null; }
            // A copy is edited, so the stored pref is only replaced through SetCardPref, after
            // Remember has already serialised the old one.
            var p = Copy(PageMemory.CardPrefOf(_keys));
            change(p);
            PageMemory.SetCardPref(_keys, p);
            if (redraw) Changed();
            else if (_archive) ArchiveCard();
            else PlayerCard.Refresh();
        }

        /// <summary>
        /// Copies the lists and dictionaries shown here, so edits to the copy do not reach the
        /// stored pref. A null pref gives empty defaults. FoilsOn always starts empty, and FoilsOff
        /// becomes an empty list when missing.
        /// </summary>
        private static PageMemory.CardPref Copy(PageMemory.CardPref p) => new()
        {
            Coins = p?.Coins?.ToList(), FoilsOff = p?.FoilsOff?.ToList() ?? new(),
            FoilsOn = new(), FoilsPicked = p?.FoilsPicked?.ToList(), FoilsForced = p?.FoilsForced?.ToList(),
            CoinsPicked = p?.CoinsPicked?.ToList(), BadgesPicked = p?.BadgesPicked?.ToList(),
            FoilColour = p?.FoilColour, RulesKept = p?.RulesKept ?? false,
            Position = p?.Position, Tone = p?.Tone, Style = p?.Style, Background = p?.Background,
            Paper = p?.Paper, Rim = p?.Rim, Metal = p?.Metal, Ink = p?.Ink, Zones = p?.Zones,
            Band = p?.Band, BandMetal = p?.BandMetal, Font = p?.Font,
            FontScope = p?.FontScope, Case = p?.Case, NameText = p?.NameText, Symbol = p?.Symbol,
            LookAt = p?.LookAt,
            Symbols = p?.Symbols != null ? new(p.Symbols) : null,
            ClubColours = p?.ClubColours?.ToList(),
            Cheat = p?.Cheat ?? false, CheatTier = p?.CheatTier, CheatCoins = p?.CheatCoins?.ToList(),
            CheatFoils = p?.CheatFoils?.ToList(), CheatBadges = p?.CheatBadges?.ToList(),
            Labels = p?.Labels != null ? new(p.Labels) : null,
            BadgesOff = p?.BadgesOff?.ToList(),
            Shape = p?.Shape, Photo = p?.Photo, Deco = p?.Deco, Badges = p?.Badges,
            Back = p?.Back, Parts = p?.Parts != null ? new(p.Parts) : null, Tier = p?.Tier
        };
        // -- Undo --
        // Every change within the open editor is held as a step; the last 40 are kept.

        /// <summary>Text changes closer together than this count as one step.</summary>
        private const float SnapGap = 1.5f;

        /// <summary>Holds the card's history and preference and the shared design as they are, so
        /// StepBack can give them back. Text changes in quick succession make one step.</summary>
        private static void Remember(string kind)
        {
            // Unscaled time, so the typing window does not depend on the game's time scale.
            var now = Time.unscaledTime;
            // Example: a text edit at 10.0 s pushes a step, one at 11.0 s merges and moves _snapAt
            // to 11.0, and one at 12.2 s merges again. The window slides, so steady typing stays a
            // single step.
            if (kind == "text" && _snapKind == "text" && now - _snapAt < SnapGap)
            {
                _snapAt = now;                // the same writing going on – one step, not one per key
                return;
            }
            _snapAt = now;
            _snapKind = kind;
            var d = CardDesigns.Data;
            // Keys and Pref stay null on the start page or without keys. The shared design is
            // always captured as JSON, so the step cannot be changed by later edits.
            Undo.Add(new Snap
            {
                Keys = _start || _keys == null ? null : _keys.ToList(),
                Pref = _start || _keys == null ? null
                    : System.Text.Json.JsonSerializer.Serialize(PageMemory.CardPrefOf(_keys), SnapOptions),
                All = System.Text.Json.JsonSerializer.Serialize(d.All, SnapOptions),
                Teams = System.Text.Json.JsonSerializer.Serialize(d.Teams, SnapOptions)
            });
            // Only the newest 40 steps are kept; the oldest goes first.
            if (Undo.Count > 40) Undo.RemoveAt(0);
        }

        /// <summary>Gives back the last thing done.</summary>
        private static void StepBack()
        {
            if (Undo.Count == 0) return;
            var s = Undo[Undo.Count - 1];
            Undo.RemoveAt(Undo.Count - 1);
            // Clearing the kind makes the next text edit start its own step instead of merging
            // with the step that was just undone.
            _snapKind = "";               // the step just undone was the last – the next one is new
            // Steps that carry the manual-foil setting or a whole set of prefs restore those.
            // Otherwise only the one card's pref is put back.
            if (s.FoilsManual is bool manual) CardLimits.Foils.Manual.Value = manual;
            if (s.AllPrefs != null)
                PageMemory.PutCardPrefs(System.Text.Json.JsonSerializer
                    .Deserialize<System.Collections.Generic.Dictionary<string, PageMemory.CardPref>>(
                        s.AllPrefs, SnapOptions));
            else if (s.Keys != null && s.Pref != null)
                PageMemory.SetCardPref(s.Keys, System.Text.Json.JsonSerializer
                    .Deserialize<PageMemory.CardPref>(s.Pref, SnapOptions));
            // The shared design is written back and saved only when it differs from the step's.
            var now = CardDesigns.Data;
            // Comparing the serialised forms avoids calling CardDesigns.Save when the undone step
            // did not touch the shared design.
            if (System.Text.Json.JsonSerializer.Serialize(now.All, SnapOptions) != s.All
                || System.Text.Json.JsonSerializer.Serialize(now.Teams, SnapOptions) != s.Teams)
            {
                now.All = System.Text.Json.JsonSerializer.Deserialize<CardDesigns.Given>(s.All, SnapOptions);
                now.Teams = System.Text.Json.JsonSerializer.Deserialize<
                    System.Collections.Generic.Dictionary<string, CardDesigns.Given>>(s.Teams, SnapOptions)
                    ?? new();
                CardDesigns.Save();
            }
            _note = Loc.T("Letzte Änderung zurückgenommen.", "Last change undone.");
            _exported = null;
            Plugin.Logger.LogInfo($"Card editor: undo ({Undo.Count} steps left).");
            Changed();
        }

        /// <summary>Puts this card back to standard, keeping only whether its rules are kept – or,
        /// with all, gives every card the standard design.</summary>
        private static void Standard(bool all)
        {
            // Recorded first, so resetting to standard can be undone like any other edit.
            Remember("standard");
            if (all)
            {
                CardDesigns.GiveAll(new CardDesigns.Design());
                _note = Loc.T("Alle Karten ohne eigenes Design zeigen wieder das Standard-Design.",
                    "Every card without its own design shows the standard design again.");
            }
            else
            {
                // The new pref leaves every field at its default, so cheat mode and all picks are
                // cleared. Only RulesKept is carried over, and it becomes false when there was no
                // pref.
                PageMemory.SetCardPref(_keys, new PageMemory.CardPref
                {
                    RulesKept = PageMemory.CardPrefOf(_keys)?.RulesKept ?? false
                });
                _note = Loc.T("Diese Karte ist wieder Standard: verdient, gemeinsames Design, " +
                              "Cheat-Modus aus.",
                              "This card is standard again: as earned, the shared design, " +
                              "cheat mode off.");
            }
            _exported = null;
            Changed();
        }
    }
}
