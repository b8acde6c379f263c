/*
 * Part of the card editor: actions that reset cards to what the rules give or strip their foils,
 * the undo and rules controls in the side panel, and the small view builders used while drawing.
 * All-card actions first store the serialized card preferences in the newest undo entry and then
 * change every card; single-card actions go through Edit for the chosen card. Both kinds write a
 * message to _note and then redraw. Text boxes register in Fields, and Poll commits each one only
 * after 0.6 seconds without a change. Foldable panels and sections keep their folded keys in
 * Folded and write them back to a '|'-joined setting on every click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace IxveVia
{
    /// <summary>
    /// Der FM-seitige Karten-Editor und seine Helfer.
    /// </summary>
    internal static partial class CardEditor
    {
        /// <summary>
        /// Wendet die Regeln auf die Karte an: ihre eigene Auswahl an Münzen, Abzeichen und Foils
        /// fällt weg. <paramref name="all"/>: für alle Karten, markierte ausgenommen.
        /// </summary>
        private static void ApplyRules(bool all)
        {
            // The all-cards path needs no chosen card; the single-card path below needs _keys.
            if (all)
            {
                // Remember must run before Undo[^1] is read, because [^1] on an empty list throws.
                // The snapshot is serialized before ApplyRulesToAll, so it holds the preferences
                // from before the change.
                Remember("rules");
                Undo[^1].AllPrefs = JsonSerializer.Serialize(PageMemory.CardPrefsNow, SnapOptions);
                int n = PageMemory.ApplyRulesToAll(out int kept);
                // The note picks singular or plural from n. Example: n = 3 and kept = 2 give "3
                // cards show again what the rules give. Design, position and texts stay. 2 marked
                // cards skipped."
                _note = n != 0
                    ? Loc.T($"Regeln angewendet: " + (n == 1 ? "eine Karte zeigt wieder, was die Regeln ergeben" : $"{n} Karten zeigen wieder, was die Regeln ergeben") + ". Design, Position und Texte bleiben.",
                      $"Rules applied: " + (n == 1 ? "one card shows again what the rules give" : $"{n} cards show again what the rules give") + ". Design, position and texts stay.")
                    : Loc.T("Alle Karten folgen schon den Regeln.", "Every card already follows the rules.");
                if (kept > 0) _note += kept == 1 ? Loc.T(" Eine markierte Karte ausgelassen.", " One marked card skipped.") : Loc.T($" {kept} markierte Karten ausgelassen.", $" {kept} marked cards skipped.");
                Plugin.Logger.LogInfo($"Card editor: rules applied to all cards ({n} had their own coins/badges/foils, {kept} marked ones skipped).");
                // Changed refreshes the player card, carries the edit into the start or archive
                // card when one of them is open, and redraws.
                _exported = null; Changed(); return;
            }
            // With no chosen card there is nothing to reset, so no note is set either.
            if (_keys == null) return;
            // This is read before DropHandPicks, so the note can still say whether there was an
            // own selection to discard.
            bool had = PageMemory.HasHandPicks(PageMemory.CardPrefOf(_keys));
            Edit(PageMemory.DropHandPicks, redraw: true);
            _note = had
                ? Loc.T("Regeln angewendet: Münzen, Abzeichen und Foils wieder nach den Regeln. Design, Position und Texte bleiben.",
                        "Rules applied: coins, badges and foils follow the rules again. Design, position and texts stay.")
                : Loc.T("Diese Karte folgt schon den Regeln.", "This card already follows the rules.");
            Plugin.Logger.LogInfo($"Card editor: rules applied to this card (own selection {(had ? "discarded" : "there was none")}).");
            // This runs after _note is set, so the drawn editor shows the new message.
            Redraw();
        }

        /// <summary>Die Foils dieser Karte fegen: alle FM-Foils aus, nichts Eigenes. <paramref name="all"/>: für alle Karten.</summary>
        private static void NoFoils(bool all)
        {
            if (all)
            {
                // As in ApplyRules, the snapshot is taken before anything changes. Here it also
                // keeps the earlier value of the foils Manual setting.
                Remember("nofoils");
                var s = Undo[^1];
                s.AllPrefs = JsonSerializer.Serialize(PageMemory.CardPrefsNow, SnapOptions);
                s.FoilsManual = CardLimits.Foils.Manual.Value;      // der „Verdiente kommen"-Knopf von FM
                int n = PageMemory.DropFoilsAll();
                // This is set after DropFoilsAll and stays true from then on. Only the undo entry
                // still holds the old value.
                CardLimits.Foils.Manual.Value = true;               // die verdienten bleiben Handarbeit
                _note = Loc.T("Alle Foils sind von den Karten. Verdiente kommen jetzt nur noch von Hand (" +
                              "„Für alle Karten“ › Verdiente kommen).",
                              "Every foil is off the cards. Earned ones now come only by hand (" +
                              "“For every card” › Earned ones come).");
                Plugin.Logger.LogInfo($"Card editor: all foils taken off all cards ({n} had some switched on), foils by hand only from now on.");
                _exported = null;
                Changed(); return;
            }
            if (_keys == null) return;
            // Every foil kind goes into FoilsOff, and the picked and on lists are emptied.
            // CheatFoils is replaced only when it already exists, so a card with no cheat foils
            // keeps null.
            Edit(p => { p.FoilsOff = CardParts.FoilKinds.ToList(); p.FoilsPicked = null; p.FoilsOn = new List<string>();
                        if (p.CheatFoils != null) p.CheatFoils = new List<string>(); }, redraw: true);
            _note = Loc.T("Diese Karte zeigt keine Foils mehr.", "This card shows no foils any more.");
            Plugin.Logger.LogInfo("Card editor: all foils taken off this card.");
            Redraw();
        }

        /// <summary>
        /// Fills _side with the undo button and the Standard chips. card adds the single-card chip
        /// and, when a card is chosen, the two rows for applying the rules and skipping the card.
        /// </summary>
        private static void UndoAndStandard(bool card)
        {
            // Rückgängig für die letzte Änderung.
            var back = Button(Loc.T("↶ Rückgängig", "↶ Undo"), false, StepBack,
                Undo.Count == 0 ? Loc.T("Noch nichts zu nehmen", "Nothing to undo yet")
                                : Loc.T($"Nimmt die letzte Änderung zurück ({Undo.Count} Schritte)", $"Takes back the last change ({Undo.Count} steps)"));
            // With nothing to undo, the button only gets the off class; StepBack stays attached to
            // it.
            if (Undo.Count == 0) back.AddToClassList("jm-ed__btn--off");
            _side.Add(back);
            var std = Row("jm-ed__chips");
            std.Add(Text(Loc.T("Standard:", "Standard:"), "jm-ed__label"));
            if (card)
            {
                // Standard(false) resets only this card. The chip is shown only when card is true.
                var one = Chip(Loc.T("Diese Karte", "This card"), false, () => Standard(false));
                one.AddToClassList("jm-ed__chip--mini");
                one.tooltip = Loc.T("FMs beste Position, die besten fünf Abzeichen, alle erreichten Foils, das Design deines Teams bzw. aller Karten – Cheat-Modus aus", "FM's best position, the best five badges, every earned foil, your team's or every card's design – cheat mode off");
                std.Add(one);
            }
            var every = Chip(Loc.T("Alle Karten", "Every card"), false, () => Standard(true));
            every.AddToClassList("jm-ed__chip--mini");
            every.tooltip = Loc.T("Jede Karte ohne eigenes Design zeigt das Standard-Design; Rückgängig holt das alte zurück", "Every card without its own design shows the standard design; Undo brings the old one back");
            std.Add(every);
            _side.Add(std);
            // Die Regeln: Anwenden macht eine Karte so, wie die Regeln sie ergeben.
            if (card && _keys != null)
            {
                // Three chips share the Row/Chip pattern. Each gets the mini class and a tooltip
                // before it is added.
                var rules = Row("jm-ed__chips");
                rules.Add(Text(Loc.T("Regeln anwenden:", "Apply the rules:"), "jm-ed__label"));
                var thisCard = Chip(Loc.T("Diese Karte", "This card"), false, () => ApplyRules(false));
                thisCard.AddToClassList("jm-ed__chip--mini");
                thisCard.tooltip = Loc.T("Vergisst die eigene Auswahl an Münzen, Abzeichen und Foils dieser Karte – die Regeln (Höchstzahl, Reihenfolge, Kartenregeln) entscheiden neu. Design, Position, Texte und Cheat-Modus bleiben.",
                                         "Forgets this card's own choice of coins, badges and foils – the rules (limits, order, card rules) decide again. Design, position, texts and cheat mode stay.");
                rules.Add(thisCard);
                var allCards = Chip(Loc.T("Alle Karten", "Every card"), false, () => ApplyRules(true));
                allCards.AddToClassList("jm-ed__chip--mini");
                allCards.tooltip = Loc.T("Das Gleiche für jede Karte dieses Spielstands; Rückgängig holt alles zurück.",
                                         "The same for every card of this save; Undo brings everything back.");
                rules.Add(allCards);
                _side.Add(rules);

                // Markierte Karten lässt „Alle Karten“ aus.
                var keep = PageMemory.CardPrefOf(_keys)?.RulesKept == true;
                var keepRow = Row("jm-ed__chips");
                var keepChip = Chip((keep ? "✓ " : "") + Loc.T("Bei „Alle Karten“ auslassen", "Skip on “Every card”"), keep, () =>
                {
                    // The new value is the captured !keep, not a fresh read. A second click is
                    // right only because Redraw rebuilds this chip with the updated state.
                    Edit(p => p.RulesKept = !keep, redraw: true);
                    _note = !keep
                        ? Loc.T("Markiert: „Regeln anwenden – Alle Karten“ lässt diese Karte aus.",
                                "Marked: “Apply the rules – Every card” skips this card.")
                        : Loc.T("Nicht mehr markiert: „Alle Karten“ gilt wieder auch für diese Karte.",
                                "No longer marked: “Every card” applies to this card again.");
                    Redraw();
                });
                keepChip.AddToClassList("jm-ed__chip--mini");
                keepChip.tooltip = Loc.T("Markierte Karten behalten ihre eigene Auswahl, wenn du „Regeln anwenden – Alle Karten“ drückst. „Diese Karte“ gilt weiter.",
                                         "Marked cards keep their own choice when you press “Apply the rules – Every card”. “This card” still works.");
                keepRow.Add(keepChip);
                _side.Add(keepRow);
            }
        }

        // ---------- Mechanik ----------

        /// <summary>Neuaufbau des Editors mit den aktuellen Einstellungen.</summary>
        private static void Changed()
        {
            // This runs before the start and archive copies, so those copies are made after the
            // card has been refreshed.
            PlayerCard.Refresh();
            // Steht der Editor auf der Startkarte, wandert der Edit in den Spielstart.
            if (_start) StartCard();
            if (_archive) ArchiveCard();
            Redraw();
        }

        // ---------- Diktat-Schutz: Text nur nach Ruhe weitergeben ----------

        private static void Redraw()
        {
            // Nothing is drawn while the window or the card is missing. Otherwise Draw gets fresh
            // Data() each time.
            if (_win == null || _card == null) return;
            Draw(Data());
        }

        /// <summary>
        /// Ein Textfeld, das erst nach kurzer Ruhe weitergibt (<see cref="Poll"/>). Grund:
        /// jeder Tastendruck neu gezeichnet nahm dem Diktat Buchstaben.
        /// </summary>
        private static TextField TextBox(string value, int max, Action<string> commit)
        {
            // A null value becomes "". maxLength caps what can be typed.
            var tf = new TextField { value = value ?? "", maxLength = max, pickingMode = PickingMode.Position };
            tf.AddToClassList("jm-ed__input");
            // Last starts at the shown value, so Poll reacts only to changes the user makes.
            Fields.Add(new Field { F = tf, Last = tf.value, Commit = commit });
            return tf;
        }

        /// <summary>Zyklisch von der Editor-Schleife gerufen: lebende Felder lesen, Ruhende bestätigen.</summary>
        private static void Poll()
        {
            // unscaledTime keeps the quiet-time check running even when Time.timeScale changes.
            float t = Time.unscaledTime;
            // The loop runs over a copy, so a commit that changes Fields cannot break the
            // enumeration.
            foreach (var f in Fields.ToList())
            {
                // A field without a panel is no longer in the visual tree. Its entry stays in
                // Fields but is skipped.
                if (f.F.panel == null) continue;              // Editor-Neuaufbau hat das Feld ersetzt
                string v = f.F.value ?? "";
                // Every change restarts the quiet timer. A field is committed only after the
                // typing has paused.
                if (v != f.Last) { f.Last = v; f.At = t; f.Pending = true; }

                // Focus is logged at most once, for whichever field first has keyboard focus.
                if (!_focusLogged)
                {
                    var fe = f.F.focusController?.focusedElement;
                    if (fe != null && IsIn(fe.TryCast<VisualElement>(), f.F)) { _focusLogged = true; Plugin.Logger.LogInfo("Card editor: text field has keyboard focus."); }
                }
                // Example: the last change comes at t = 10.3. Commit happens on the first Poll
                // with t above 10.9. A change at 10.7 would push that to above 11.3.
                if (f.Pending && t - f.At > 0.6f)
                {
                    // Pending is cleared before the commit, so a commit that throws is not retried
                    // until the text changes again.
                    f.Pending = false;
                    // A failing commit is logged as a warning, and the "text applied" line is
                    // still written after it.
                    try { f.Commit(v); }
                    catch (Exception e) { Plugin.Logger.LogWarning($"Card editor: text – {e.Message}"); }
                    Plugin.Logger.LogInfo($"Card editor: text applied '{v}'.");
                }
            }
        }

        /// <summary>Jedes noch wartende Feld sofort weitergeben.</summary>
        private static void CommitAll()
        {
            // This commits Last, the value the most recent Poll saw, for every field still
            // waiting. Exceptions are swallowed, so one failing field does not stop the rest.
            foreach (var f in Fields.ToList())
                if (f.Pending) { f.Pending = false; try { f.Commit(f.Last); } catch (Exception) { } }
        }

        /// <summary>Liegt <paramref name="e"/> in <paramref name="root"/>? Steigt höchstens 20 Stufen auf.</summary>
        private static bool IsIn(VisualElement e, VisualElement root)
        {
            // The loop checks e itself first, then up to 19 ancestors through hierarchy.parent.
            // Elements are compared by Pointer, not by object reference. A root further up returns
            // false.
            for (int i = 0; e != null && i < 20; i++, e = e.hierarchy.parent)
                if (e.Pointer == root.Pointer) return true;
            return false;
        }

        /// <summary>Der Name einer Stufe, deutsch oder englisch.</summary>
        private static string TierName(int tier, bool de)
            => (de ? new[] { "", "Bronze", "Silber", "Gold", "Elite" } : new[] { "", "Bronze", "Silver", "Gold", "Elite" })[Math.Clamp(tier, 1, 4)];

        /// <summary>Die Menschen-Erklärung je Foil-Art.</summary>
        internal static string FoilWhy(string f) => f switch
        {
            "ballon" => Loc.T("Ballon d'Or (Weltfußballer) – Standard-Look", "Ballon d'Or – the standard look"),
            "blackgold" => Loc.T("Ballon d'Or (Weltfußballer) – statt des goldenen Balls wählbar", "Ballon d'Or – instead of the golden ball"),
            "rainbow" => Loc.T("Internationaler Titel oder Triple", "International title or treble"),
            "stars" => Loc.T("Spieler des Jahres", "Player of the year"),
            "ember" => Loc.T("Torschützen- oder Vorlagenkönig in einer Meistersaison", "Top scorer or top assister in a title season"),
            "flash" => Loc.T("Tor in einem gewonnenen Finale", "Goal in a won final"),
            "violet" => Loc.T("Zwei Abzeichen erreichen Elite", "Two badges reach elite"),
            "aurora" => Loc.T("Talent des Jahres", "Young player of the year"),
            "frost" => Loc.T("In der Elf der Saison", "In the team of the season"),
            "confetti" => Loc.T("Double: Meister und ein weiterer großer Titel in einer Saison", "Double: the league and one more big title in one season"),
            "lightning" => Loc.T("50-mal Spieler des Spiels", "Player of the match 50 times"),
            "laurel" => Loc.T("500 Spiele", "500 games"),
            "cosmos" => Loc.T("15 Saisons oder mehr", "15 seasons or more"),
            "critical" => Loc.T("Mindestens 90 Tage am Stück verletzt (aus FMs Verletzungshistorie)", "Injured for at least 90 days in one go (from FM's injury history)"),
            _ => f,
        };

        /// <summary>Eine Münze wie auf der Karte: Ring, Symbol und die Plakettenzahl obendrauf.</summary>
        private static VisualElement CoinView(string icon, int tier, int plaque, bool big, CardCoin coin = null, string rimId = "card")
        {
            // The default "card" means the rim of the current card's style. Any other id is used
            // as given.
            if (rimId == "card") rimId = CardStyles.Of(_card).Rim;   // der Rand derselben Karte
            // The tier is clamped to 1..4 before indexing CoinTiers. For example, 0 gives entry 1
            // and 7 gives entry 4.
            string stage = CardParts.CoinTiers[Math.Clamp(tier, 1, 4)];
            var coinEl = El("jm-ed__coin");
            if (big) coinEl.AddToClassList("jm-ed__coin--big");
            var rim = El("jm-ed__coin-rim");
            PlayerCard.Background(rim, CardStyles.RimTex(rimId, stage), 0);
            // Wettbewerbs-Symbol: die Trophäe der Münze, sonst das Metallzeichen.
            // Ohne eigene Wahl der Münze gilt das Symbol der Karte.
            bool trophy = coin != null && (coin.Key.StartsWith("t:", StringComparison.Ordinal) || (icon == "trophy" && coin.CompId > 0));
            // The coin's own Trophy choice wins. Otherwise the card's Symbol decides.
            string want = coin?.Trophy ?? CardStyles.Of(_card).Symbol;
            var pic = trophy ? CardParts.Trophy(coin.CompId, coin.Cup, want) : null;
            var glyph = new UnityEngine.UIElements.Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
            glyph.AddToClassList("jm-ed__coin-icon");
            // Texture fallback order: the trophy picture, then "icon-" plus the icon name, then
            // the star icon.
            glyph.image = pic ?? CardParts.Tex("icon-" + icon) ?? CardParts.Tex("icon-star");
            // A trophy picture stays white unless want is a tinted symbol. Every other glyph gets
            // the symbol ink for this rim and stage.
            glyph.tintColor = (pic != null && !CardParts.TintedFor(want)) ? Color.white : CardStyles.SymbolInk(rimId, stage);
            rim.Add(glyph);
            coinEl.Add(rim);
            // The plaque number is drawn only when it is above zero.
            if (plaque > 0) coinEl.Add(Text(plaque.ToString(), "jm-ed__plaque"));
            return coinEl;
        }

        // ---------- Live-Wechsel ohne Karten-Neuaufbau ----------

        /// <summary>Der Knopf, der die Karte wendet.</summary>
        private static Label FlipButton()
            => Button(_showBack ? Loc.T("Vorderseite zeigen", "Show the front") : Loc.T("Rückseite zeigen", "Show the back"), false, () =>
            {
                // Turn runs before Side, which gets fresh Data(). This turns the card without
                // rebuilding the whole editor.
                Turn(!_showBack);
                Side(Data(), CardLicense.Paid);
            }, Loc.T("Dreht die Karte um – den Rücken wählst du unter Aussehen", "Turns the card over – choose the back under Look"));

        /// <summary>
        /// Eine Vorschau der Bildform: ein Kasten in der Form von <paramref name="photo"/>,
        /// mit dem Rand aus <paramref name="deco"/>.
        /// </summary>
        /// <param name="photo">Die Form des Spielerbilds: rund, Torbogen oder eckig.</param>
        /// <param name="deco">Der Rand: Ring, Medaille, Lorbeer oder gar keiner.</param>
        private static VisualElement ShapePreview(string photo, string deco)
        {
            // The preview is built from plain styled elements; only the laurel uses a texture.
            var pv = El("jm-ed__opt-pv");
            pv.style.alignItems = Align.Center;
            pv.style.justifyContent = Justify.Center;
            pv.style.backgroundColor = new Color(0.12f, 0.16f, 0.20f);   // deutlich unter der Kartenfarbe
            var sword = CardParts.Metal("gold");
            // A round photo gives a 40 × 40 box. Arch and any other shape give 38 × 46.
            float w = photo == "round" ? 40 : 38, h = photo == "round" ? 40 : 46;
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.style.width = w; box.style.height = h;
            box.style.backgroundColor = new Color(Half, 0.15f, 0.13f);
            box.style.borderTopWidth = box.style.borderBottomWidth = box.style.borderLeftWidth = box.style.borderRightWidth = 2;
            box.style.borderTopColor = box.style.borderBottomColor = box.style.borderLeftColor = box.style.borderRightColor = sword.Face;
            bool round = photo == "round" || photo == "arch";   // der Torbogen ist nur oben rund
            // Example: an arch is 38 wide, so its top corners get radius 19 and its bottom corners
            // 3. A round photo gets 20 on all four corners. Other shapes get 3 everywhere.
            float tr = round ? w / 2 : 3, br = photo == "round" ? w / 2 : 3;
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius = tr;
            box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = br;
            // Ring and medal replace the 2-pixel Face border with a 5-pixel border in the Extra
            // colour.
            if (deco is "ring" or "medal")
            {
                box.style.borderTopWidth = box.style.borderBottomWidth = box.style.borderLeftWidth = box.style.borderRightWidth = 5;
                box.style.borderTopColor = box.style.borderBottomColor = box.style.borderLeftColor = box.style.borderRightColor = sword.Extra;
            }
            // The medal mark is a 14-pixel circle with radius 7. It sits 6 pixels past the
            // bottom-right corner of the box.
            if (deco == "medal")
            {
                var mark = new VisualElement { pickingMode = PickingMode.Ignore };
                mark.style.position = Position.Absolute;
                mark.style.width = mark.style.height = 14;
                mark.style.right = -6; mark.style.bottom = -6;
                mark.style.borderTopLeftRadius = mark.style.borderTopRightRadius = mark.style.borderBottomLeftRadius = mark.style.borderBottomRightRadius = 7;
                mark.style.backgroundColor = new Color(0.95f, 0.92f, 0.86f);
                mark.style.borderTopWidth = mark.style.borderBottomWidth = mark.style.borderLeftWidth = mark.style.borderRightWidth = 1.5f;
                mark.style.borderTopColor = mark.style.borderBottomColor = mark.style.borderLeftColor = mark.style.borderRightColor = sword.Face;
                box.Add(mark);
            }
            pv.Add(box);
            // The wreath is added to pv, not to box, so it sits over the whole preview, centred
            // like the box.
            if (deco == "laurel")
            {
                var laurel = CardParts.Tex("deco-laurel-gold");
                // Without the laurel texture, no wreath is drawn and the box shows alone.
                if (laurel != null)
                {
                    var wreath = new VisualElement { pickingMode = PickingMode.Ignore };
                    wreath.style.position = Position.Absolute;
                    // The size scales with the box height. Example: h = 46 gives about 59.1 ×
                    // 67.2, and h = 40 gives about 51.4 × 58.4.
                    wreath.style.width = h * 176f / 137f; wreath.style.height = h * 200f / 137f;
                    wreath.style.backgroundImage = new StyleBackground(laurel);
                    wreath.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
                    pv.Add(wreath);
                }
            }
            return pv;
        }
        /// <summary>Eine Auswahlkachel mit Miniatur und Name; gesperrte Pakete sind nicht wählbar.</summary>
        private static VisualElement Option(Texture2D preview, string name, bool on, bool locked, Action click, bool frame = false)
        {
            var card = El("jm-ed__opt");
            if (on) card.AddToClassList("jm-ed__opt--on");
            // Without a preview texture, the tile shows only the name.
            if (preview != null)
            {
                var pv = El("jm-ed__opt-pv");
                if (frame) pv.AddToClassList("jm-ed__opt-pv--frame");
                PlayerCard.Background(pv, preview, 0);
                card.Add(pv);
            }
            card.Add(Text(name, "jm-ed__opt-name"));
            // Ohne Vollversion stehen die Pakete als Schaufenster da, nicht zu wählen.
            if (locked)
            {
                card.AddToClassList("jm-ed__opt--locked");
                card.pickingMode = PickingMode.Position;
                card.tooltip = Loc.T("Mit der Vollversion", "With the full version");
            }
            else Hover.OnClick(card, click);
            return card;
        }

        /// <summary>
        /// Klappbarer Oberabschnitt (Dreieck links). Der Klappzustand wird gemerkt.
        /// </summary>
        private static (VisualElement panel, VisualElement body) Panel(string title, string right)
        {
            var panel = El("jm-ed__panel");
            var head = Row("jm-ed__ph");
            // The key joins the start prefix, the current tab and the title. The same title under
            // another tab, or on the start card, folds on its own.
            string key = (_start ? "start:" : "") + _tab + ":" + title;
            var arrow = El("ui-concepts-chevron-down_small", "jm-ed__ph-arrow");
            head.Add(arrow);
            head.Add(Text(title.ToUpperInvariant(), "jm-ed__ph-title"));
            head.Add(Grow());
            if (!string.IsNullOrEmpty(right)) head.Add(Text(right, "jm-ed__ph-right"));
            panel.Add(head);

            var body = El("jm-ed__pbody");
            panel.Add(body);

            void Apply(bool folded)
            {
                body.style.display = folded ? DisplayStyle.None : DisplayStyle.Flex;
                arrow.style.rotate = new StyleRotate(folded ? new Rotate(-90) : new Rotate(0));
            }
            // The saved fold state is applied before the head is clickable, so a rebuilt panel
            // opens as it was left.
            bool collapsed = Folded.Contains(key);
            Apply(collapsed);
            head.tooltip = Loc.T("Klick: ein-/ausklappen", "Click: fold / unfold");
            Hover.OnClick(head, () =>
            {
                // A click toggles membership of the key. Then the whole set is written back to the
                // setting.
                if (Folded.Contains(key)) Folded.Remove(key); else Folded.Add(key);
                Plugin.EditorFolded.Value = string.Join("|", Folded);
                Apply(Folded.Contains(key));
            });
            return (panel, body);
        }

        /// <summary>
        /// Ein einklappbarer Unterabschnitt mit Anzahl (Dreieck links). Der Klappzustand wird gemerkt.
        /// </summary>
        private static VisualElement Section(VisualElement parent, string title, int count)
        {
            // ":sub:" keeps section keys apart from panel keys with the same title.
            string key = (_start ? "start:" : "") + _tab + ":sub:" + title;
            var head = Row("jm-ed__sub");
            var arrow = El("ui-concepts-chevron-down_small", "jm-ed__ph-arrow");
            var body = El("jm-ed__sub-body");
            head.Add(arrow);
            head.Add(Text(title.ToUpperInvariant(), "jm-ed__sub-t"));
            // The count is shown next to the title even when the section is folded.
            head.Add(Text(count.ToString(), "jm-ed__dim"));
            parent.Add(head);
            parent.Add(body);
            void Apply(bool folded)
            {
                body.style.display = folded ? DisplayStyle.None : DisplayStyle.Flex;
                arrow.style.rotate = new StyleRotate(folded ? new Rotate(-90) : new Rotate(0));
            }
            // The body is returned even when folded. Callers fill it, and its display decides
            // whether it shows.
            Apply(Folded.Contains(key));
            head.tooltip = Loc.T("Klick: ein-/ausklappen", "Click: fold / unfold");
            Hover.OnClick(head, () =>
            {
                if (Folded.Contains(key)) Folded.Remove(key); else Folded.Add(key);
                Plugin.EditorFolded.Value = string.Join("|", Folded);
                Apply(Folded.Contains(key));
            });
            return body;
        }

        /// <summary>Die eingeklappten Abschnitte, einmal aus der Einstellung gelesen.</summary>
        private static HashSet<string> Folded
            => _folded ??= new HashSet<string>((Plugin.EditorFolded?.Value ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries));
    }
}
