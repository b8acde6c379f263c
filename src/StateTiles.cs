/*
 * Rebuilds five dashboard tiles (condition, form, training, season and bans) from the elements FM
 * has already drawn. It reads FM's visible texts, icons and table rows, then builds fresh labels
 * and boxes styled by CSS classes. Each Draw method first builds a string key from everything it
 * will show and compares it with that tile's cached key. If the key is unchanged and the tile
 * still has children, the method returns without touching the tile. Otherwise it raises Version,
 * clears the tile and rebuilds it. Reset empties all five keys, so the next call of each Draw
 * method rebuilds its tile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// FM's own tiles, relived rather than replaced: they are rebuilt from what FM drew
/// (its icons, its numbers, its wording) into one shared visual language.
/// FM remains the source of every number.
/// </summary>
internal static class StateTiles
{
    /// <summary>
    /// Matches a whole text such as "7.25" or "6,8": one or two digits, a dot or comma, then one or
    /// two digits. "7" and "100.5" do not match. HasTraining, DrawForm and DrawTraining use it to
    /// pick rating text out of FM's elements.
    /// </summary>
    private static readonly Regex Rating = new(@"^\d{1,2}[.,]\d{1,2}$");
    /// <summary>
    /// Cached signatures, one per tile. Every key a Draw method builds contains a separator or a
    /// bool text, so the initial value never matches and the first draw always rebuilds.
    /// </summary>
    private static string _stateKey = "";
    private static string _formKey = "";
    private static string _trainKey = "";

    /// <summary>Counts every change in any tile.</summary>
    public static int Version { get; private set; }

    /// <summary>New character, new stories: drop every cached signature at once.</summary>
    public static void Reset()
    {
        // Only the signatures are emptied, not the tiles. Each tile is rebuilt on its next Draw
        // call even if its content is identical.
        _bansKey = _seasonKey = _trainKey = _formKey = _stateKey = "";
    }

    /// <summary>Whether FM shows its training rating (not every role gets one).</summary>
    public static bool HasTraining(VisualElement training)
        => training != null && Texts(training).Any(t => Rating.IsMatch(t.Text));

    // ==================================================================== STATE

    /// <summary>Its own facts, each on a single line with a caption; hovering names them.</summary>
    public static void DrawState(VisualElement tile, VisualElement happiness, VisualElement fitness,
        PageMemory.Sharpness sharp, bool squadRead, string load = "")
    {
        // Read once per call and built into the key, so a language switch alone forces a rebuild.
        var de = Plugin.German;
        var hTexts = Texts(happiness);
        var fTexts = Texts(fitness);
        var hIcon = Icon(happiness);
        var fIcon = Icon(fitness);
        // Counts as injured only when the VisibleInjury element exists and neither it nor any of
        // its nearest eleven ancestors is display:none (see Shown).
        var injured = fitness != null && Shown(Tree.ByName(fitness, "VisibleInjury"));

        // Prefers the text carrying class tifo-h. FirstOrDefault on a tuple list yields a default
        // tuple whose Text is null, so ?? falls through to the first text, then to "".
        var word = hTexts.FirstOrDefault(t => t.Element.ClassListContains("tifo-h")).Text
                ?? hTexts.FirstOrDefault().Text ?? "";
        // FM's bare heading means there is no morale word: show a dash instead.
        if (word.Equals("Happiness", StringComparison.OrdinalIgnoreCase) ||
            word.Equals("Zufriedenheit", StringComparison.OrdinalIgnoreCase))
            word = "–";
        // The positive and negative counts are found by the binding path of their text element. A
        // missing one becomes "".
        var pos = hTexts.FirstOrDefault(t => (Bind.PathOf(t.Element) ?? "").Contains("PositivesCount")).Text ?? "";
        var neg = hTexts.FirstOrDefault(t => (Bind.PathOf(t.Element) ?? "").Contains("NegativesCount")).Text ?? "";
        // Same fallback chain as the morale word, applied to the fitness tile.
        var fit = fTexts.FirstOrDefault(t => t.Element.ClassListContains("tifo-h")).Text
               ?? fTexts.FirstOrDefault().Text ?? "";
        var injName = fTexts.FirstOrDefault(t => t.Element.ClassListContains("tifo-p")).Text ?? "";
        // This value only feeds the key below. A sharpness level, "none" once the squad was read,
        // or "-" before that all give distinct keys.
        var form = sharp == null ? (squadRead ? "none" : "-") : sharp.Level.ToString();
        // FM draws no morale label for a character who is not (yet) in your personal
        // squad. Show the dash as "unknown"; the tooltip says why.
        var noMorale = word == "–";

        // Every input that changes the drawing is in the key, including both icons' class lists
        // and the workload text. A change in any one of them rebuilds the tile.
        var key = $"{word}|{pos}|{neg}|{fit}|{injName}|{injured}|{IconKey(hIcon)}|{IconKey(fIcon)}|{form}|{de}|{load}";
        // The childCount test redraws a tile that was emptied elsewhere, even when its key is
        // unchanged.
        if (key == _stateKey && tile.childCount > 0) return;
        _stateKey = key;
        // Version rises once per real rebuild, shared by all five tiles.
        Version++;
        tile.Clear();

        tile.Add(Text(de ? "ZUSTAND" : "CONDITION", "jm-tile__title"));

        var hLine = StateRow(hIcon, de ? "Laune" : "Morale");
        var hVal = Row("jm-state__val");
        // An empty count or "0" adds no chip. With pos "2" and neg "0", the line shows "+2"
        // followed by the word.
        if (pos.Length > 0 && pos != "0") hVal.Add(Text("+" + pos, "jm-state__plus"));
        if (neg.Length > 0 && neg != "0") hVal.Add(Text("−" + neg, "jm-state__minus"));
        hVal.Add(Text(word, "jm-state__word"));
        hLine.Add(hVal);
        if (noMorale)
            hLine.tooltip = de
                ? "FM zeigt die Laune nur bei eigenen Spielern (Personal: „Information not available“)"
                : "FM shows morale only for your own players";
        tile.Add(hLine);

        var fLine = StateRow(fIcon, "Fitness");
        // While injured, fitness shows a dash here and its text moves to the injury line instead
        // (see inWord).
        var fitWord = Text(injured ? "–" : fit, "jm-state__word");
        var fitVal = Row("jm-state__val");
        fitVal.Add(fitWord);
        fLine.Add(fitVal);
        tile.Add(fLine);

        var shLine = StateRow(null, de ? "Spielpraxis" : "Sharpness");
        var shVal = Row("jm-state__val");
        if (sharp != null)
        {
            // A true bar: seven segments, the earned ones in sharpness colours.
            var pips = Row("jm-pips");
            // The first sharp.Level pips get one colour chosen from the level as a whole: 6–7
            // good, 4–5 mid, 1–3 low. For example, level 5 colours pips 1–5 mid and leaves 6–7
            // plain. A level above 7 colours all seven, and 0 or less colours none.
            for (int i = 1; i <= 7; i++)
            {
                var pip = new VisualElement { pickingMode = PickingMode.Ignore };
                pip.AddToClassList("jm-pip");
                if (i <= sharp.Level)
                    pip.AddToClassList(sharp.Level >= 6 ? "jm-pip--good"
                        : sharp.Level >= 4 ? "jm-pip--mid" : "jm-pip--low");
                pips.Add(pip);
            }
            shVal.Add(pips);
            shVal.Add(Text($"{sharp.Level}/7", "jm-state__word"));
            shLine.tooltip = de
                ? $"FMs Stufe {sharp.Level} von 7 (Kader, Spalte Spielpraxis)"
                : $"FM's level {sharp.Level} of 7 (squad, sharpness column)";
        }
        else
        {
            // No sharpness bar for a character outside your squad - but FM's workload
            // still answers the same question for them: spent minutes against the
            // club's recovery window.
            var fallback = LoadShort(load, de);
            if (!string.IsNullOrEmpty(fallback))
            {
                shVal.Add(Text(fallback, "jm-state__word"));
                shLine.tooltip = load;
            }
            else
                shVal.Add(Text(squadRead ? "–" : de ? "Kader einmal öffnen" : "Open the squad once",
                    squadRead ? "jm-state__word" : "jm-extra__hint"));
        }

        shLine.Add(shVal);
        tile.Add(shLine);

        // The injury line borrows the fitness icon only while injured; otherwise its icon box
        // stays empty.
        var inLine = StateRow(injured ? fIcon : null, de ? "Verletzung" : "Injury");
        var inVal = Row("jm-state__val");
        // Injured: fitness text if there is any, else the injury name, marked with the bad class.
        // Not injured: a muted "none".
        var inWord = Text(injured ? (fit.Length > 0 ? fit : injName)
                                  : (de ? "keine" : "none"),
            injured ? "jm-state__word" : "jm-state__muted");
        if (injured) inWord.AddToClassList("jm-state__word--bad");
        inVal.Add(inWord);
        inLine.Add(inVal);
        tile.Add(inLine);
        // The injury name becomes the tooltip first. The click hint below is added only when no
        // tooltip was set here.
        if (injured && injName.Length > 0) inLine.tooltip = injName;

        // FM's own answers, openable from the tile.
        var fitButton = fitness == null ? null
            : Tree.ByName(fitness, "layout-tile-interaction-button");
        if (fitButton != null)
        {
            Hover.OnClick(inLine, () => FmNav.Press(de ? "Verletzung" : "Injury", fitButton));
            if (string.IsNullOrEmpty(inLine.tooltip))
                inLine.tooltip = de ? "Klick: FMs Fitness-Seite" : "Click: FM's fitness page";
        }

        // Joins the non-empty values among morale word, fitness and injury name, one per line. The
        // dash morale word counts as non-empty.
        tile.tooltip = string.Join("\n", new[] { word, fit, injName }.Where(x => x.Length > 0));

    }

    /// <summary>One fact on its own line: FM's icon (already language-correct) and a caption.</summary>
    private static VisualElement StateRow(VisualElement icon, string caption)
    {
        // The icon box is added even when there is no icon, so every state row has the same three
        // parts.
        var line = Row("jm-state__row");
        var mark = Row("jm-state__icon");
        if (icon != null) mark.Add(Clone(icon));
        line.Add(mark);
        line.Add(Text(caption, "jm-state__caption"));
        return line;
    }

    // ====================================================================== FORM

    /// <summary>Their last five matches: the season's last five club games, pulled off
    /// their profile page in the background, so "last 5" is always five matches. FM's own
    /// ratings, in the rating colours.</summary>
    public static void DrawForm(VisualElement tile, VisualElement form, LastFive.Data last = null,
        string club = "", bool keeper = false)
    {
        var de = Plugin.German;
        // FM's form strip: texts shaped like ratings, parsed with a comma accepted. Zero and
        // unparseable values are dropped.
        var ratings = Texts(form).Select(t => t.Text).Where(t => Rating.IsMatch(t))
            .Select(Parse).Where(r => r > 0).ToList();

        // Pull-off data wins (five matches, with scores and dates); FM's strip is the fallback.
        var matches = last != null && last.Matches.Count > 0
            ? last.Matches
            : ratings.Select(r => new LastFive.Match { Rating = r }).ToList();
        // Average source: last.Average when positive, otherwise the mean of positive ratings. For
        // example, ratings 7.0, 6.5 and 0 give 6.75.
        var pulled = matches.Select(m => m.Rating).Where(r => r > 0).ToList();
        var avg = last != null && last.Average > 0 ? last.Average
                : pulled.Count > 0 ? pulled.Average() : 0d;

        // With pulled data, its Key stands for the matches; otherwise the raw rating list does.
        // club, keeper and de are appended without separators.
        var key = (last?.Key ?? string.Join(",", ratings)) + "|" + avg + "|" + club + keeper + de;
        if (key == _formKey && tile.childCount > 0) return;
        _formKey = key;
        Version++;
        tile.Clear();

        var head = Row("jm-tile__head");
        head.Add(Text("FORM", "jm-tile__title"));
        // Shown with two decimals in invariant culture, or a dash when the average is 0.
        head.Add(Text("Ø " + (avg > 0 ? avg.ToString("0.00", CultureInfo.InvariantCulture) : "–"),
            "jm-tile__avg"));
        tile.Add(head);

        // With no matches, the header with its "Ø –" still stands above this note.
        if (matches.Count == 0)
        {
            tile.Add(Text(de
                ? "Noch keine Spiele in dieser Saison. Hier stehen dann die letzten fünf Spiele."
                : "No matches this season yet. The last five matches will show here.", "jm-tile__note"));
            return;
        }

        // Five match cards, oldest to newest: crest or abbreviation, score, rating, icons.
        var row = Row("jm-fm5");
        int won = 0, drawn = 0, lost = 0;
        // At most five cards, taken from the end of the list and kept in list order.
        foreach (var m in matches.TakeLast(5))
        {
            var card = Row("jm-fm5__card");
            // Outcome yields 1, 0 or -1 for the tallies. Any other value counts nowhere and gets
            // the card--none class.
            var outcome = m.Outcome(club);
            switch (outcome)
            {
                case 1: won++; break;
                case 0: drawn++; break;
                case -1: lost++; break;
            }
            card.AddToClassList(outcome == 1 ? "jm-fm5__card--won"
                : outcome == 0 ? "jm-fm5__card--drawn"
                : outcome == -1 ? "jm-fm5__card--lost" : "jm-fm5__card--none");

            var (oppName, oppCrest) = m.Opponent(club);
            var crestBox = Row("jm-fm5__crestbox");
            // When FM has no crest, the first three letters of the opponent's name are used,
            // spaces and digits skipped. For example, "Fc Nordstadt" gives "FCN".
            var emblem = FmImages.Club(oppCrest, "jm-fm5__crest");
            if (emblem == null && oppName.Length > 0)
                emblem = Text(new string(oppName.Where(char.IsLetter).Take(3).ToArray()).ToUpperInvariant(),
                    "jm-fm5__abbr");
            if (emblem != null) crestBox.Add(emblem);
            card.Add(crestBox);

            card.Add(Text(m.Score.Length > 0 ? m.Score : "–", "jm-fm5__score"));

            // One decimal, with classes by threshold: 7 and up good, 6.5 up to 7 mid, above 0 low,
            // else none. For example, 6.8 is mid and 6.4 is low.
            var rt = Text(m.Rating > 0 ? m.Rating.ToString("0.0", CultureInfo.InvariantCulture) : "–", "jm-fm5__rating");
            rt.AddToClassList(m.Rating >= 7 ? "jm-fm5__rating--good" : m.Rating >= 6.5 ? "jm-fm5__rating--mid"
                : m.Rating > 0 ? "jm-fm5__rating--low" : "jm-fm5__rating--none");
            card.Add(rt);

            // Only what happened: goals, assists, clean sheet - the rest stays in the tooltip.
            var icons = Row("jm-fm5__icons");
            // This local function shadows the static Icon(VisualElement) inside the loop. A count
            // of zero or less adds nothing.
            void Icon(string cls, int count)
            {
                if (count <= 0) return;
                var pair = Row("jm-fm5__icon-pair");
                var img = new VisualElement { pickingMode = PickingMode.Ignore };
                img.AddToClassList(cls);
                img.AddToClassList("jm-fm5__icon");
                pair.Add(img);
                pair.Add(Text(count.ToString(CultureInfo.InvariantCulture), "jm-fm5__count"));
                icons.Add(pair);
            }
            Icon("game-concepts-goal_small", m.Goals ?? 0);
            Icon("game-concepts-assist_small", m.Assists ?? 0);
            // Clean is nullable, so only an explicit true on a keeper draws the clean-sheet icon.
            if (keeper && m.Clean == true) Icon("game-concepts-clean_sheet_small", 1);
            card.Add(icons);

            var tips = new List<string>();
            // "@ " marks an away match only when AtHome returns false, not when it is null.
            if (oppName.Length > 0) tips.Add((m.AtHome(club) == false ? "@ " : "") + oppName
                + (m.Score.Length > 0 ? "  " + m.Score : ""));
            tips.Add(MatchTip(m, de));
            // Minutes appear only when known and positive, e.g. "90'".
            if ((m.Minutes ?? 0) > 0) tips.Add($"{m.Minutes}'");
            tips.Add(de ? "Klick: Spiel öffnen" : "Click: open the match");
            card.tooltip = string.Join("\n", tips.Where(t => t.Length > 0));

            // Per-card copies captured by the click handler below.
            var opp = oppName;
            var match = m;
            // The match page belongs to the person: its profile's Fixtures table.
            Hover.OnClick(card, () => FmNav.OpenLink("Spiel " + opp, match.Link, () =>
                FmNav.ItemThen((de ? "Spiel " : "Match ") + opp, new[] { "Form" },
                    (() => opp.Length > 0 && FmNav.OpenRow("Spiel " + opp, opp)),
                    FmNav.Performance)));
            row.Add(card);
        }
        tile.Add(row);

        // The sums stand alongside as well, when recorded.
        var line = new List<string>();
        // The W/D/L tally appears only when at least one card had an outcome of 1, 0 or -1.
        if (won + drawn + lost > 0) line.Add(de ? $"{won} S · {drawn} U · {lost} N" : $"{won} W · {drawn} D · {lost} L");
        // Goals and assists apply to outfield players and clean sheets to keepers. Each appears
        // only when the pulled data marks it known.
        if (last != null && last.GoalsKnown && !keeper) line.Add(de ? $"{last.Goals} Tore" : $"{last.Goals} goals");
        if (last != null && last.AssistsKnown && !keeper) line.Add(de ? $"{last.Assists} Vorlagen" : $"{last.Assists} assists");
        if (last != null && last.CleanKnown && keeper) line.Add(de ? $"{last.CleanSheets}× zu null" : $"{last.CleanSheets} clean sheets");
        if (line.Count > 0) tile.Add(Text(string.Join("  ·  ", line), "jm-fm5__sum"));

        // Names the real count: three matches give "Last 3 club matches".
        tile.Add(Text(de ? $"Letzte {Math.Min(5, matches.Count)} Vereinsspiele"
            : $"Last {Math.Min(5, matches.Count)} club matches", "jm-tile__note"));
    }

    /// <summary>The hover tooltip for one match chip: date, rating and what happened.</summary>
    private static string MatchTip(LastFive.Match m, bool de)
    {
        // Empty parts are left out. A rough rating gets "≈ ", and a count of exactly 1 takes the
        // singular. For example, rating 7.2 with one goal and no date gives "Rating 7.2 · 1 goal".
        var parts = new List<string>();
        if (m.Date.Length > 0) parts.Add(m.Date);
        if (m.Rating > 0) parts.Add((de ? "Note " : "Rating ") + (m.RatingRough ? "≈ " : "")
            + m.Rating.ToString("0.0", CultureInfo.InvariantCulture));
        if ((m.Goals ?? 0) > 0) parts.Add($"{m.Goals} {(m.Goals == 1
            ? (de ? "Tor" : "goal") : (de ? "Tore" : "goals"))}");
        if ((m.Assists ?? 0) > 0) parts.Add($"{m.Assists} {(m.Assists == 1
            ? (de ? "Vorlage" : "assist") : (de ? "Vorlagen" : "assists"))}");
        if (m.Clean == true) parts.Add(de ? "zu null" : "clean sheet");
        return string.Join(" · ", parts);
    }

    // =================================================================== TRAINING

    /// <summary>Their FM training rating, the plan, and FM's trend arrow.</summary>
    public static void DrawTraining(VisualElement tile, VisualElement training, PageMemory.TrainingPlan plan = null)
    {
        var de = Plugin.German;
        var texts = Texts(training);
        // The first rating-shaped text is the rating. The status is the text styled
        // heading-xsmall-14px, and a not-available status becomes "".
        var ratingText = texts.FirstOrDefault(t => Rating.IsMatch(t.Text)).Text ?? "";
        var rating = Parse(ratingText);
        var status = texts.FirstOrDefault(t => t.Element.ClassListContains("heading-xsmall-14px")).Text ?? "";
        if (IsNone(status)) status = "";
        // FM's not-available placeholders say nothing; drop them from the rest.
        texts = texts.Where(t => !IsNone(t.Text)).ToList();
        // The trend icon FM draws (arrows.green.high, …) is the trend; the rating is the level.
        var trend = training == null ? null : Tree.Find(training, x => Shown(x) &&
            Tree.Classes(x).Any(c => c.StartsWith("game-concepts-trends")), 0);
        var planKey = plan == null ? ""
            : $"{plan.Focus}|{plan.Intensity}|{plan.IpRole}|{plan.OopRole}|{plan.Workload}";
        // The key holds the rating, the status, the trend classes, every remaining text, the
        // language and all plan fields.
        var key = ratingText + "|" + status + "|" + IconKey(trend) + "|"
            + string.Join(",", texts.Select(t => t.Text)) + de + planKey;
        if (key == _trainKey && tile.childCount > 0) return;
        _trainKey = key;
        Version++;
        tile.Clear();

        var head = Row("jm-tile__head");
        head.Add(Text("TRAINING", "jm-tile__title"));
        if (trend != null) head.Add(Clone(trend));
        tile.Add(head);

        var line = Row("jm-train__line");
        line.Add(Text(ratingText, "jm-train__rating"));
        line.Add(Text(status, "jm-train__status"));
        tile.Add(line);

        var track = new VisualElement { pickingMode = PickingMode.Ignore };
        track.AddToClassList("jm-train__track");
        var fill = new VisualElement { pickingMode = PickingMode.Ignore };
        fill.AddToClassList("jm-train__fill");
        // Maps ratings 5–9 onto 0–100% width, never below 3%. For example, 7.0 gives 50%, an
        // unparsed 0 gives 3%, and 9.5 gives 100%.
        fill.style.width = new Length((float)Math.Clamp((rating - 5.0) / 4.0, 0.03, 1.0) * 100f, LengthUnit.Percent);
        track.Add(fill);
        tile.Add(track);

        // The remaining texts: not the rating, the status, another rating or the "Training Rating"
        // caption, each shown once. Up to four appear without a plan and one with it.
        foreach (var extra in texts.Select(t => t.Text)
                     .Where(t => t != ratingText && t != status && !Rating.IsMatch(t) && t != "Training Rating")
                     .Distinct()
                     .Take(plan == null ? 4 : 1))   // with the plan, the headline is all; the plan carries the detail
            tile.Add(Text(extra, "jm-train__more"));

        if (plan != null)
        {
            // The plan in numbers, read off FM where FM tells it (the individual tabs
            // show NONE and carry no rates).
            var list = new VisualElement { pickingMode = PickingMode.Ignore };
            list.AddToClassList("jm-train__plan");
            void PlanRow(string caption, string value)
            {
                // Blank plan values give no row; filled ones pass through TrainingWord.
                if (string.IsNullOrWhiteSpace(value)) return;
                var r = Row("jm-train__planrow");
                r.Add(Text(caption, "jm-train__plancap"));
                r.Add(Text(TrainingWord(value, de), "jm-train__planval"));
                list.Add(r);
            }
            PlanRow(de ? "Schwerpunkt" : "Focus", plan.Focus);
            PlanRow(de ? "Intensität" : "Intensity", plan.Intensity);
            PlanRow(de ? "Rolle (Ballbesitz)" : "Role (in possession)", plan.IpRole);
            // The out-of-possession role is also skipped when it is "None", while the other rows
            // would show "None" (in German "Keiner").
            if (!string.IsNullOrWhiteSpace(plan.OopRole) && plan.OopRole != "None")
                PlanRow(de ? "Rolle (gegen den Ball)" : "Role (out of possession)", plan.OopRole);
            PlanRow(de ? "Belastung" : "Workload", plan.Workload);
            tile.Add(list);
        }
        tile.Add(Text(plan == null
            ? (de ? "Klick: individuelles Training einstellen (danach steht es hier)" : "Click: set individual training (it shows here afterwards)")
            : de ? "Klick: Training ändern" : "Click: change training", "jm-train__hint"));
        tile.tooltip = (de ? "Trainingsnote " : "Training rating ") + ratingText;

    }

    /// <summary>Turn FM's training words into German.</summary>
    private static string TrainingWord(string v, bool de)
    {
        // English text passes unchanged. In German, only exact matches are translated, and any
        // other text only has its " - Playing position" part replaced.
        if (!de) return v;
        return v switch
        {
            "None" => "Keiner",
            "Normal Intensity" => "Normal",
            "Half Intensity" => "Halb",
            "Double Intensity" => "Doppelt",
            "Rest" => "Pause",
            "Light" => "Leicht",
            "Medium" => "Mittel",
            "Heavy" => "Hoch",
            "Very Heavy" => "Sehr hoch",
            "Very Light" => "Sehr leicht",
            _ => v.Replace(" - Playing position", " · Spielposition"),
        };
    }

    /// <summary>"0 matches (0/497 minutes) in last 14 days" in one line: recent game
    /// count, spent minutes against the club's recovery window, and the window itself.</summary>
    private static readonly Regex LoadWords =
        new(@"^(\d+)\s+match(?:es)?\s*\((\d+)/(\d+)\s*minutes\)\s*in last\s*(\d+)\s*days",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// The sentence "0 matches (0/497 minutes) in last 14 days" becomes "0 m · 0 min / 14 d". The
    /// third number, the club's minute limit, is not shown.
    /// </summary>
    private static string LoadShort(string load, bool de)
    {
        if (string.IsNullOrWhiteSpace(load)) return "";
        var m = LoadWords.Match(load);
        // Unrecognised text up to 22 characters is shown as it stands. Longer text gives "", so
        // the caller falls back to its hint.
        if (!m.Success) return load.Length <= 22 ? load : "";
        return de
            ? $"{m.Groups[1].Value} Sp. · {m.Groups[2].Value} Min. / {m.Groups[4].Value} T."
            : $"{m.Groups[1].Value} m · {m.Groups[2].Value} min / {m.Groups[4].Value} d";
    }

    // ==================================================================== SEASON

    private static string _seasonKey = "";

    /// <summary>
    /// Each entry holds FM's header abbreviation, the German caption and the English caption. Two
    /// header spellings map to the same rating captions.
    /// </summary>
    private static readonly (string En, string De, string Long)[] SeasonFields =
    {
        ("Apps", "Spiele", "Matches"), ("Gls", "Tore", "Goals"), ("Cln", "Zu null", "Clean sheets"),
        ("Ast", "Vorlagen", "Assists"), ("Conc", "Gegentore", "Conceded"),
        ("Avg Rat", "Ø Note", "Avg rating"), ("Av Rat", "Ø Note", "Avg rating"),
        ("PoM", "Spieler d. Spiels", "Player of the match"),
    };

    /// <summary>The season's summary row; when it has nothing yet, the person record
    /// is asked for the combined season row.</summary>
    public static void DrawSeason(VisualElement tile, VisualElement season, System.Func<string, string> probe = null)
    {
        var de = Plugin.German;
        var headers = new List<string>();
        var rows = new List<List<string>>();
        // Walk fills headers and rows from the visible seasons table.
        if (season != null) Walk(season, 0);

        // FM's own season line, labelled in one consistent set across every state.
        var m = rows.FirstOrDefault(r => r.Count > 0 && (r[0].Equals("Total", StringComparison.OrdinalIgnoreCase)
            || r[0].StartsWith("Gesamt", StringComparison.OrdinalIgnoreCase)
            || r[0].StartsWith("Insgesamt", StringComparison.OrdinalIgnoreCase)))
            ?? (rows.Count == 1 ? rows[0] : null);

        // A Cln header marks a keeper's table, so clean sheets and conceded replace goals and
        // assists.
        var wanted = headers.Contains("Cln")
            ? new[] { "Apps", "Cln", "Conc", "Avg Rat", "Av Rat", "PoM" }
            : new[] { "Apps", "Gls", "Ast", "Avg Rat", "Av Rat", "PoM" };
        var pairs = new List<(string Field, string Value)>();
        foreach (var w in wanted)
        {
            int i = headers.IndexOf(w);
            // A missing rating header is skipped, so whichever spelling exists is used. Any other
            // missing field still gets a row with a dash.
            if (i < 0 && (w == "Avg Rat" || w == "Av Rat")) continue;
            var f = SeasonFields.First(x => x.En == w);
            // Assumes the summary row's cells sit at the same indices as the headers. Beyond the
            // row's end, the value is empty.
            var v = m != null && i >= 0 && i < m.Count ? m[i] : "";
            // Dedupes by caption, so a table with both rating spellings yields one rating row.
            if (!pairs.Any(l => l.Field == (de ? f.De : f.Long)))
                pairs.Add((de ? f.De : f.Long, string.IsNullOrWhiteSpace(v) || v == "-" ? "–" : v));
        }
        // With no rating header at all, a dash rating is inserted at index 3 or at the end. For
        // example, Matches, Goals, Assists, PoM gets it before PoM.
        if (!pairs.Any(l => l.Field == (de ? "Ø Note" : "Avg rating")))
            pairs.Insert(Math.Min(3, pairs.Count), (de ? "Ø Note" : "Avg rating", "–"));

        // Blank when there is no summary row or every value is a dash or "0".
        bool blank = m == null || pairs.All(l => l.Value == "–" || l.Value == "0");

        // The seasons table can lag the live season on a loaded save.
        // Off-squad the same truth lives on the person record as the combined row;
        // ask it before trusting the table.
        if (blank && probe != null)
        {
            // The probe answers a property path with its text. Any digit in the appearances
            // replaces the table values with the person record's numbers.
            var apps = probe("person.SeasonStatsCombinedRow.Appearances");
            if (apps.Any(char.IsDigit))
            {
                var gk = string.Equals(probe("person.IsGoalkeeper"), "True", StringComparison.OrdinalIgnoreCase);
                pairs = new() { (de ? "Spiele" : "Matches", D(apps)) };
                if (gk) { pairs.Add((de ? "Zu null" : "Clean sheets", D(probe("person.SeasonStatsCombinedRow.CleanSheets"))));
                          pairs.Add((de ? "Gegentore" : "Conceded", D(probe("person.SeasonStatsCombinedRow.Conceded")))); }
                else { pairs.Add((de ? "Tore" : "Goals", D(probe("person.SeasonStatsCombinedRow.Goals"))));
                       pairs.Add((de ? "Vorlagen" : "Assists", D(probe("person.SeasonStatsCombinedRow.Assists")))); }
                var avg = probe("person.SeasonStatsCombinedRow.AverageRating");
                // A parsed rating is shown with two decimals, with a decimal comma in German. Zero
                // or less becomes "" and then a dash, and unparseable text is kept as it is.
                if (double.TryParse(avg, NumberStyles.Float, CultureInfo.InvariantCulture, out var a))
                    avg = a > 0 ? a.ToString("0.00", de ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture) : "";
                pairs.Add((de ? "Ø Note" : "Avg rating", D(avg)));
                pairs.Add((de ? "Spieler d. Spiels" : "Player of the match", D(probe("person.SeasonStatsCombinedRow.PlayerOfTheMatchAwards"))));
                // Still blank when the appearances contain no digit from 1 to 9, so "0" keeps the
                // waiting note.
                blank = !apps.Any(c => c >= '1' && c <= '9');   // still nothing => show the honest "waits for games"
            }
        }

        // Built after the probe step, so the probed numbers are part of the key.
        var key = string.Join("|", pairs.Select(l => l.Field + "=" + l.Value)) + blank + de;
        if (key == _seasonKey && tile.childCount > 0) return;
        _seasonKey = key;
        Version++;
        tile.Clear();

        tile.Add(Text(de ? "SAISON" : "SEASON", "jm-tile__title"));
        foreach (var (field, value) in pairs)
        {
            var line = Row("jm-season__row");
            line.Add(Text(field, "jm-band__muted"));
            // Dash values get the dimmed class; real values get the value class.
            line.Add(Text(value, value == "–" ? "jm-season__dim" : "jm-band__val"));
            tile.Add(line);
        }
        if (blank) tile.Add(Text(de ? "Wartet auf die ersten Pflichtspiele der Saison."
            : "Waiting for the season's first competitive matches.", "jm-tile__note"));

        // Blank, empty or "-" become an en dash.
        string D(string v) => string.IsNullOrWhiteSpace(v) || v == "-" ? "–" : v;

        void Walk(VisualElement e, int depth)
        {
            // Stops at null, at depth above 60, at hidden elements and inside tooltips.
            if (e == null || depth > 60 || e.resolvedStyle.display == DisplayStyle.None || Tree.TypeName(e) == "Tooltip") return;
            // A header text is recorded and not descended into.
            if (Tree.TypeName(e) == "SIText" && e.ClassListContains("table-header-xs"))
            {
                headers.Add(Bind.Plain(Tree.Text(e))?.Trim() ?? "");
                return;
            }
            // Takes each visible cell's last text, or "" when the cell has none, so column
            // positions survive. Rows with no visible cells are dropped, and the walk does not
            // descend further into a row.
            if (e.ClassListContains("streamed-table__row"))
            {
                var cells = new List<string>();
                for (int i = 0; i < e.hierarchy.childCount; i++)
                {
                    var c = e.hierarchy[i];
                    if (c.ClassListContains("streamed-table__cell") && c.resolvedStyle.display != DisplayStyle.None)
                    {
                        var cell = Texts(c).Select(x => x.Text).ToList();
                        cells.Add(cell.Count > 0 ? cell[^1] : "");
                    }
                }
                if (cells.Count > 0) rows.Add(cells);
                return;
            }
            for (int i = 0; i < e.hierarchy.childCount; i++) Walk(e.hierarchy[i], depth + 1);
        }
    }

    // ======================================================================= BANS

    private static string _bansKey = "";

    /// <summary>FM's own suspension rows, rebuilt with their images (competition
    /// logo and booking marker): theirs, already in the right language and count.</summary>
    public static void DrawBans(VisualElement tile, VisualElement bans)
    {
        var de = Plugin.German;
        // One entry per visible suspension row: its logo, booking count, full text and competition
        // button.
        var items = new List<(Image logo, string title, string detail, VisualElement button)>();
        if (bans != null)
            foreach (var r in bans.Query(null, "streamed-table__row").Build().ToList())
            {
                if (r.resolvedStyle.display == DisplayStyle.None) continue;
                var cells = Texts(r).Select(t => t.Text).ToList();
                // The count is the first cell shaped like "3 / 5", falling back to the last cell.
                var when = cells.FirstOrDefault(t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+\s*/\s*\d+$")) ?? cells.LastOrDefault() ?? "";
                // The first Image under CompImage, or under the whole row when CompImage is
                // absent.
                var logo = Tree.Find(Tree.ByName(r, "CompImage") ?? r, x => x.TryCast<Image>() != null, 0)?.TryCast<Image>();
                items.Add((logo, when, string.Join(" · ", cells), Tree.ByName(r, "CompButton")));
            }

        // Each item adds its title and the Pointer of its texture image, or "s" when the logo has
        // no texture, so a swapped logo also rebuilds.
        var key = string.Join("|", items.Select(i => i.title + (i.logo == null ? "" : i.logo.image == null ? "s" : i.logo.image.Pointer.ToString()))) + de;
        if (key == _bansKey && tile.childCount > 0) return;
        _bansKey = key;
        Version++;
        tile.Clear();

        // Bookings and suspensions are the person's own: a tile of its own.
        tile.Add(Text(de ? "SPERREN" : "BANS", "jm-tile__title"));

        if (items.Count == 0)
        {
            tile.Add(Text(de ? "Keine Sperre in Sicht." : "No ban in sight.", "jm-tile__note"));
            return;
        }

        // One cell per competition: logo over the booking count; progress draws up to ten cards.
        var grid = Row("jm-bans__grid");
        // Shows at most six competitions.
        foreach (var (logo, title, detail, button) in items.Take(6))
        {
            var cell = Row("jm-bans__cell");
            cell.tooltip = detail;
            if (button != null)
            {
                // Each competition box leads to the competitions page, on that one.
                var comp = detail.Split(new[] { " · " }, StringSplitOptions.None)[0];
                Hover.OnClick(cell, () => FmNav.Press((de ? "Wettbewerb " : "Competition ") + comp,
                    button));
            }
            if (logo != null) cell.Add(CopyImage(logo, "jm-bans__logo"));
            cell.Add(Text(title, "jm-band__val"));
            // Parses "have/total" from the title, with at most ten marks drawn. For example, "3 /
            // 5" gives five marks with the first three on, and "4/12" gives ten marks with four
            // on.
            var fp = System.Text.RegularExpressions.Regex.Match(title, @"(\d+)\s*/\s*(\d+)");
            if (fp.Success)
            {
                var have = int.Parse(fp.Groups[1].Value);
                var total = Math.Min(int.Parse(fp.Groups[2].Value), 10);
                var cards = Row("jm-bans__cards");
                for (int i = 0; i < total; i++)
                {
                    var c = new VisualElement { pickingMode = PickingMode.Ignore };
                    c.AddToClassList("jm-booking");
                    if (i < have) c.AddToClassList("jm-booking--on");
                    cards.Add(c);
                }
                cell.Add(cards);
            }
            grid.Add(cell);
        }
        tile.Add(grid);

    }

    /// <summary>Clone an image natively (sprite, vector or texture): the sub-element itself
    /// cannot be Instantiate()d.</summary>
    public static Image CopyImage(Image from, string cls)
    {
        // Copies the sprite first, else the vector image, else the texture with its uv rectangle.
        var img = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
        if (from.sprite != null) img.sprite = from.sprite;
        else if (from.vectorImage != null) img.vectorImage = from.vectorImage;
        else { img.image = from.image; img.uv = from.uv; }
        img.AddToClassList(cls);
        return img;
    }

    // ================================================================== internals

    private static List<(VisualElement Element, string Text)> Texts(VisualElement tile)
    {
        // Element–text pairs in depth-first order, parents before children.
        var list = new List<(VisualElement, string)>();
        Collect(tile, list, 0);
        return list;
    }

    private static void Collect(VisualElement e, List<(VisualElement, string)> into, int depth)
    {
        // Stops at null, at depth above 50, at hidden elements, at title-text, at
        // GridElementControls and inside tooltips.
        if (e == null || depth > 50 || e.resolvedStyle.display == DisplayStyle.None) return;
        if (e.name == "title-text" || e.name == "GridElementControls" || Tree.TypeName(e) == "Tooltip") return;
        // Skip the little colour squares beside titles.
        if (e.ClassListContains("tile-title-color") || e.ClassListContains("tile-title-frame")) return;

        // Each element's own non-blank text is added and its children are still visited, so a
        // parent and its child can both appear.
        var t = Bind.Plain(Tree.Text(e));
        if (!string.IsNullOrWhiteSpace(t)) into.Add((e, t.Trim()));
        for (int i = 0; i < e.hierarchy.childCount; i++)
            Collect(e.hierarchy[i], into, depth + 1);
    }

    /// <summary>
    /// The first shown element whose classes start with scaling-icons.
    /// </summary>
    private static VisualElement Icon(VisualElement tile)
        => tile == null ? null
           : Tree.Find(tile, x => Shown(x) && Tree.Classes(x).Any(c => c.StartsWith("scaling-icons")), 0);

    /// <summary>
    /// A null icon gives "-"; otherwise its classes are joined with dots.
    /// </summary>
    private static string IconKey(VisualElement e) => e == null ? "-" : string.Join(".", Tree.Classes(e));

    private static VisualElement Clone(VisualElement icon)
    {
        // An <img> keeps its image natively; a plain visual would lose it.
        VisualElement copy = icon.TryCast<Image>() == null
            ? new VisualElement()
            : new Image { scaleMode = ScaleMode.ScaleToFit };
        copy.pickingMode = PickingMode.Ignore;
        // Copies every class except margin ones and "?", then fixes the size at 22 by 22 with no
        // shrinking.
        foreach (var cls in Tree.Classes(icon))
            if (!cls.StartsWith("margin") && cls != "?") copy.AddToClassList(cls);
        copy.AddToClassList("jm-icon");
        copy.style.width = 22;
        copy.style.height = 22;
        copy.style.flexShrink = 0;
        return copy;
    }

    private static bool Shown(VisualElement e)
    {
        if (e == null) return false;
        // Checks the element and at most eleven ancestors. Any display:none among them means
        // hidden, and higher ancestors are not checked.
        for (int i = 0; e != null && i < 12; i++, e = e.hierarchy.parent)
            if (e.resolvedStyle.display == DisplayStyle.None) return false;
        return true;
    }

    /// <summary>
    /// Accepts a comma as decimal separator. Null or unparseable text gives 0.
    /// </summary>
    private static double Parse(string s)
        => double.TryParse((s ?? "").Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;



    private static VisualElement Row(string cls)
    {
        // Helper elements are created with PickingMode.Ignore.
        var v = new VisualElement { pickingMode = PickingMode.Ignore };
        v.AddToClassList(cls);
        return v;
    }

    private static Label Text(string text, string cls)
    {
        // A null text becomes an empty label.
        var t = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
        t.AddToClassList(cls);
        return t;
    }

    /// <summary>FM's not-available text, in English or German.</summary>
    internal static bool IsNone(string t)
        => string.Equals(t?.Trim(), "Not Available", StringComparison.OrdinalIgnoreCase)
        || string.Equals(t?.Trim(), "Nicht verfügbar", StringComparison.OrdinalIgnoreCase);
}
