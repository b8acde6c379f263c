/*
 * Builds five Club Overview boxes: fixtures, league table, budgets, training week and Data Hub.
 * Each drawing method takes a box element, the Data snapshot and a German-language flag, sets the
 * heading through BoxLook, and then places labels, crests and small elements at fixed pixel
 * offsets inside the box. Clickable parts go through Hover.OnClick to FmNav.Press with a game
 * button, or to FmNav.OpenLink with a link, taken from Data. Each *Key method joins the language
 * flag with the fields its box reads, so a change in any of those fields gives a different string.
 */
using System.Text.RegularExpressions;
using SI.Bindable;
using SI.GameUI;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>The Club Overview redesigned: the fixture list, the league table, the budgets, this week's
/// training and the Data Hub, each a box whose contents are placed in absolute pixels.</summary>
internal static partial class PortalPage
{
    /// <summary>
    /// Draws a window of at most nine fixtures, one 28px row each, with the next unplayed match
    /// highlighted and a coloured result pill at the right of every row.
    /// </summary>
    private static void Fixtures(VisualElement box, Data d, bool de)
    {
        BoxLook(box, de ? "Spielplan" : "Fixtures", de ? "H heim · A auswärts" : "H home · A away", null, null);
        // The title: box[0] is the 2-px gold rule.
        var ov = box[1];
        // The title element becomes a link to the game's own fixture screen, but only when Data
        // carries a link for it.
        if (d.FixturesLink != null) { ov.tooltip = de ? "FMs Spielplan" : "FM's fixtures"; Hover.OnClick(ov, () => FmNav.Press(de ? "Spielplan" : "Fixtures", d.FixturesLink!)); }

        var next   = NextFx(d);
        // The anchor is the next fixture's index, or the list length when there is no next
        // fixture, so the window then ends on the last fixtures.
        var anchor = next != null ? d.Fixtures.IndexOf(next) : d.Fixtures.Count;
        // Three rows of history come before the next match, and the window is pulled back so it
        // ends on the final fixture. For example, anchor 10 in a list of 20 gives min(7, 11) = 7,
        // so rows 7 to 15 show and the next match sits fourth. A five-match list gives min(−4,
        // −4), which is raised to 0.
        var start  = Math.Max(0, Math.Min(anchor - 3, d.Fixtures.Count - 9));
        var slice  = d.Fixtures.Skip(start).Take(9).ToList();
        // An empty list shows a placeholder line and draws no rows.
        if (slice.Count == 0) { T(box, de ? "Keine Spiele angesetzt." : "No matches scheduled.", 14, 44, 14, Dim); return; }

        // The NEXT match's own time -- but only on that next row.
        var next2 = V("game.GameCurrentManager.Club.MainTeam.NextFixture.KickoffTime");
        // Each of the nine rows is its own element at its own position.
        for (var i = 0; i < slice.Count; i++)
        {
            // Rows start 36px down and step by 28, so the ninth row sits at y 260. The value open
            // marks the one row holding the next fixture.
            var f = slice[i]; var y = 36f + i * 28; var open = f == next;
            var row = El(box, 14, y, 652, 28);
            row.style.borderBottomWidth = 1; row.style.borderBottomColor = new Color(0.92f, 0.9f, 0.85f, 0.05f);
            if (open) { row.style.backgroundColor = A(Gold, 0.12f); row.style.borderLeftWidth = 2; row.style.borderLeftColor = Gold; }
            // A parsed date is printed in a short day-month-year form with the invariant culture.
            // Otherwise the raw date text is shown as given.
            T(row, f.When.HasValue ? f.When.Value.ToString(de ? "d.M.yy" : "d/M/yy", System.Globalization.CultureInfo.InvariantCulture) : f.Date,
                                        8, 6, 13.5f, Mu, "r", 62);
            // The competition badge is given an 18px height, a thin border and rounded corners
            // after creation. It opens its own page when a link exists.
            var cmp = T(row, f.Comp, 78, 5, 12, new(0.8f, 0.75f, 0.61f), "bc", 46, TextAnchor.UpperCenter);
            T(row, f.Venue, 132, 6, 13.5f, Mu, "r", 22);
            cmp.style.height = 18;
            Border(cmp, 1, new Color(0.92f, 0.9f, 0.85f, 0.18f));
            Round(cmp, 3);
            if (f.CompLink != null) { cmp.tooltip = f.Comp; Hover.OnClick(cmp, () => FmNav.OpenLink(f.Comp, f.CompLink!)); }
            PicEl(row, f.Crest, 162, 5, 18, 18);
            // The club name is underlined through rich text to show it is clickable.
            var club = T(row, "<u>" + f.Club + "</u>", 192, 6, 13.5f, Tx, "r", 380);
            // Auto width, capped at the slot, so a long name cannot outgrow its cell.
            club.style.width = StyleKeyword.Auto; club.style.maxWidth = 380;
            if (f.ClubLink != null) { club.tooltip = f.Club; Hover.OnClick(club, () => FmNav.OpenLink(f.Club, f.ClubLink!)); }
            // A match is played or it is not. A clock that has passed the kickoff on a match
            // nobody ever staged is NOT playing it, and must never read as a decided game.
            var res = f.Played ? Outcome(f, out _, out _) : '?';
            // A played result has its separator normalised, so "2–1" and "2-1" both read "2 - 1".
            // An unplayed match shows the live kickoff time only on the next row, and only when
            // that value is non-empty; every other unplayed row shows an en dash.
            var txt = f.Played ? Regex.Replace(f.Result, @"\s*[-–]\s*", " - ") : (open && next2.Length > 0 ? next2 : "–");
            var sc  = T(row, txt, 586, 4, 15, Tx, "bc", 58, TextAnchor.UpperCenter);
            // A rounded pill whose backdrop is the outcome.
            sc.style.height = 20; Round(sc, 3);
            // Green, amber and red backdrops follow Outcome's W, D or L. Unplayed rows carry '?',
            // so they fall through: the next match gets a solid gold pill and the rest a grey one.
            if (res == 'W')      { sc.style.backgroundColor = new Color(0.32f, 0.745f, 0.43f, 0.28f); sc.style.color = new Color(0.61f, 0.88f, 0.67f); }
            else if (res == 'D') { sc.style.backgroundColor = new Color(0.89f, 0.796f, 0.416f, 0.22f); sc.style.color = DrawC; }
            else if (res == 'L') { sc.style.backgroundColor = new Color(0.878f, 0.439f, 0.376f, 0.24f); sc.style.color = LossC; }
            else if (open)       { sc.style.backgroundColor = Gold; sc.style.color = new Color(0.118f, 0.09f, 0.03f); }
            else                 { sc.style.backgroundColor = new Color(0.227f, 0.212f, 0.192f); sc.style.color = Mu; }
            // The result cell opens FM's report of a played match, or the preview of the next one,
            // through FM's own button.
            if (f.ResultButton != null && (f.Played || open))
            {
                sc.tooltip = f.Played ? (de ? "Spielbericht" : "Match report") : (de ? "Spielvorschau" : "Match preview");
                // The button is copied to a local before capture, and the tooltip is read at click
                // time as the label passed to FmNav.Press.
                var b = f.ResultButton; Hover.OnClick(sc, () => FmNav.Press(sc.tooltip, b));
            }
        }
    }

    // --- league table --------------------------------------------------------------------------

    private static string TableKey(Data d, bool de) => de + "|" + d.League + "|" +
        string.Join(";", d.Table.Select(r => r.Pos.ToString() + r.Club + r.Pld + "/" + r.W + "/" + r.L + "/" + r.GD + "/" + r.Pts + r.Me + r.Zone + PicKey(r.Crest)));

    /// <summary>The colour of a row's zone stripe, or null when the row has no zone. FM's
    /// own class names are the key.</summary>
    private static Color? ZoneColour(string zone) =>
        zone.Length == 0 ? null : zone.Contains("relegat") ? RL : zone.Contains("playoff") || zone.Contains("play-off") ? new(0.89f, 0.75f, 0.35f)
                               : zone.Contains("europa") || zone.Contains("conference") ? new(0.36f, 0.60f, 0.84f) : CL;

    /// <summary>A zone class, read as the words on its seat.</summary>
    private static string ZoneName(string zone, bool de) =>
        zone.Contains("relegat")               ? (de ? "Abstieg" : "Relegation")
      : zone.Contains("champions")             ? "Champions League"
      : zone.Contains("promot")                ? (de ? "Aufstieg" : "Promotion")
      : zone.Contains("playoff") || zone.Contains("play-off") ? "Play-offs"
      : zone.Contains("europa")                ? "Europa League"
      : zone.Contains("conference")            ? "Conference League"
      : Regex.Match(zone, @"league-table-(.+)-color-group") is { Success: true } m ? m.Groups[1].Value.Replace('-', ' ')
      : zone;

    /// <summary>
    /// Draws the league table with a header line, one row per club scaled to fit, zone stripes on
    /// the left edge, and a key for those zones at the bottom.
    /// </summary>
    private static void Table(VisualElement box, Data d, bool de)
    {
        // The "full table" header link appears only when Data has a table link to press.
        BoxLook(box, de ? "Tabelle" : "Table", d.TableLink != null ? (de ? "ganze Tabelle" : "full table") : null,
                     d.TableLink != null ? () => FmNav.Press(de ? "Tabelle" : "Table", d.TableLink!) : null);
        if (d.Table.Count == 0) { T(box, de ? "Keine Tabelle." : "No table.", 14, 44, 14, Dim); return; }
        // These x positions are measured from the box's left edge; rows start 12px in, so every
        // cell inside a row subtracts 12.
        float cx = 18, cclub = 42, cleft = 66;        // rank / crest / club
        float cW = 190, cD = 212, cL = 234, cGD = 256, cP = 288, head = 40;
        var hc = new Color(0.435f, 0.412f, 0.373f);
        T(box, "#", cx, head, 11, hc, "bc");
        T(box, de ? "VEREIN" : "CLUB", cleft, head, 11, hc, "bc");
        T(box, de ? "S" : "W", cW, head, 11, hc, "bc", 16, TextAnchor.UpperRight);
        T(box, de ? "U" : "D", cD, head, 11, hc, "bc", 16, TextAnchor.UpperRight);
        T(box, de ? "N" : "L", cL, head, 11, hc, "bc", 16, TextAnchor.UpperRight);
        T(box, de ? "TD" : "GD", cGD, head, 11, hc, "bc", 26, TextAnchor.UpperRight);
        T(box, de ? "PKT" : "PTS", cP, head, 11, hc, "bc", 24, TextAnchor.UpperRight);

        // Rows are at most 33px, shrunk so the whole table fits above the zone key.
        var rowH = Math.Min(33f, 704f / d.Table.Count);

        // Collects each distinct zone class that produced a stripe, in the order first met, to
        // build the key below.
        var willBeZones = new List<string>();
        for (var i = 0; i < d.Table.Count; i++)
        {
            // Rows start at y 58. Row height is capped at 33px and otherwise fills 704px: 20 clubs
            // gives 704/20 = 35.2, capped to 33, while 24 clubs gives about 29.3. The table
            // therefore never reaches the key at y 768.
            var r = d.Table[i]; var y = 58f + i * rowH;
            var rowEl = El(box, 12, y, 306, rowH);
            rowEl.style.borderBottomWidth = 1; rowEl.style.borderBottomColor = new Color(0.92f, 0.9f, 0.85f, 0.05f);
            // The league's own zone colours one side of the row - top places, playoffs, relegation.
            if (ZoneColour(r.Zone) is { } zc)
            {
                // A zone stripe is drawn first, so on the own club's row the gold stripe set next
                // replaces it.
                rowEl.style.borderLeftWidth = 2; rowEl.style.borderLeftColor = zc;
                if (!willBeZones.Contains(r.Zone)) willBeZones.Add(r.Zone);
            }
            // Own club is the row the eye goes to: gold throughout, column and name.
            if (r.Me) { rowEl.style.backgroundColor = A(Gold, 0.13f); rowEl.style.borderLeftWidth = 2; rowEl.style.borderLeftColor = Gold; }
            // The own club's name and points are gold; other names use the normal text colour.
            var nm = r.Me ? Gold : Tx;
            // Text is centred vertically in its band; with 33px rows, ty = (33 − 17) / 2 = 8.
            var ty = (rowH - 17) / 2;   // text centred in its band
            T(rowEl, r.Pos.ToString(System.Globalization.CultureInfo.InvariantCulture), cx - 12, ty, 13, r.Me ? Gold : Mu, "r", 20);
            PicEl(rowEl, r.Crest, cclub - 12, (rowH - 18) / 2, 18, 18);
            // Columns are measured from the box; the row itself starts 12px in.
            var cl = T(rowEl, "<u>" + r.Club + "</u>", cleft - 12, ty, 13, nm, "r", cW - cleft - 6);
            // Auto width, capped at the column.
            cl.style.width = StyleKeyword.Auto; cl.style.maxWidth = cW - cleft - 6;
            // The link is copied to a local so the click handler keeps this row's value.
            if (r.Link != null) { cl.tooltip = r.Club; var link = r.Link; Hover.OnClick(cl, () => FmNav.OpenLink(r.Club, link)); }
            var c = r.Me ? Gold : Mu;
            T(rowEl, r.W.ToString(System.Globalization.CultureInfo.InvariantCulture), cW - 12, ty, 13, c, "r", 16, TextAnchor.UpperRight);
            // Draws are not read from the table but derived as played − won − lost, floored at
            // zero.
            T(rowEl, Math.Max(0, r.Pld - r.W - r.L).ToString(System.Globalization.CultureInfo.InvariantCulture), cD - 12, ty, 13, c, "r", 16, TextAnchor.UpperRight);
            T(rowEl, r.L.ToString(System.Globalization.CultureInfo.InvariantCulture), cL - 12, ty, 13, c, "r", 16, TextAnchor.UpperRight);
            // Positive goal differences get an explicit plus; negative ones already carry their
            // minus sign.
            T(rowEl, (r.GD > 0 ? "+" : "") + r.GD, cGD - 12, ty, 13, c, "r", 26, TextAnchor.UpperRight);
            T(rowEl, r.Pts.ToString(System.Globalization.CultureInfo.InvariantCulture), cP - 12, ty, 13, nm, "sb", 24, TextAnchor.UpperRight);
        }
        // The key for the zones in this table - some leagues have none, so the line only appears when
        // there is something to attribute.
        var key = FlexRow(box, 14, 768, 304, 16);
        // OrderBy is stable, so relegation zones move to the end of the key while the others keep
        // table order.
        foreach (var z in willBeZones.OrderBy(z => z.Contains("relegat") ? 1 : 0))
        {
            // Each key entry is a thin 3×11 colour bar followed by the zone's readable name. Both
            // ignore picking so they do not block clicks.
            var roundel = new VisualElement { pickingMode = PickingMode.Ignore };
            roundel.style.width = 3; roundel.style.height = 11; roundel.style.marginRight = 5;
            roundel.style.backgroundColor = ZoneColour(z) ?? Mu;
            key.Add(roundel);
            var zl = new Label(ZoneName(z, de)) { pickingMode = PickingMode.Ignore };
            zl.AddToClassList("jm-co__t"); zl.AddToClassList("jm-co--r");
            zl.style.fontSize = 12; zl.style.color = Mu; zl.style.marginRight = 14;
            key.Add(zl);
        }
    }

    // --- budgets -------------------------------------------------------------------------------

    private static string MoneyKey(Data d, bool de) => string.Join("|", de, d.TransferFree, d.TransferSpent, d.WageFree, d.WageSpent, _iconsWork);

    /// <summary>
    /// Turns a money string into a number by taking its first numeric token and an optional unit. A
    /// comma is read as a decimal point, so "£1.5M" and "1,5 Mio" both give 1.5e6 and "500K" gives
    /// 500000. Null or text without digits gives 0.
    /// </summary>
    private static double Amount(string? v)
    {
        var m = Regex.Match(v ?? "", @"(-?\d+(?:[.,]\d+)?)\s*([KMBkmb]|Mio|Mrd|Tsd)?");
        if (!m.Success) return 0;
        var x = double.Parse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
        var u = m.Groups[2].Value.ToUpperInvariant();
        // K or Tsd multiplies by a thousand, M or Mio by a million, B or Mrd by a billion. No unit
        // leaves the number as it is.
        return x * (u is "K" or "TSD" ? 1e3 : u is "M" or "MIO" ? 1e6 : u is "B" or "MRD" ? 1e9 : 1);
    }

    /// <summary>
    /// Draws two stacked budget parts, transfer and wage. Each has a large free amount, a bar
    /// showing the share spent, and a spent line.
    /// </summary>
    private static void Money(VisualElement box, Data d, bool de)
    {
        BoxLook(box, "Budgets", null, null);

        // Draws one budget part with y as its top. Its content reaches about y + 90, and its
        // optional hit area covers y − 6 to y + 94 across the box.
        void Part(float y, string icon, string label, string free, string spentLabel, string spent, VisualElement? btn, string what)
        {
            Icon(box, icon, 14, y + 1, 14, Mu);
            T(box, label, 32, y, 12.5f, Mu, w: 280);
            var amt = free; var per = "";
            // A trailing per-year marker such as " p/a" or " /Jahr" is cut from the big amount and
            // re-added in the current language, at a smaller size and muted colour.
            var mch = Regex.Match(free, @"^(.*?)\s+(p/?a|p\.\s?a\.|pa|/Jahr|/yr)$", RegexOptions.IgnoreCase);
            if (mch.Success) { amt = mch.Groups[1].Value; per = de ? "p. a." : "p/a"; }
            var big = T(box, amt.Length > 0 ? amt : "–", 14, y + 18, 34, Gold, "bc", 300);
            if (per.Length > 0) big.text += "<size=18><color=#A9A296> " + per + "</color></size>";
            // Bar: the share used.
            var bar = El(box, 14, y + 60, 304, 7); Round(bar, 4); bar.style.backgroundColor = new Color(0.227f, 0.212f, 0.192f);
            // The bar fill is spent / (free + spent) of 304px. For example, 3M free and 1M spent
            // gives 0.25, a 76px fill, and a "25% used" tooltip.
            var f = Amount(free); var u = Amount(spent);
            // Both amounts at zero, or both unparseable, leave the bar empty and untitled rather
            // than dividing by zero.
            if (f + u > 0)
            {
                var fill = El(bar, 0, 0, (float)(304 * Math.Clamp(u / (f + u), 0, 1)), 7);
                Round(fill, 4);
                Bg(fill, ClubOverview.Grad((0, new(0.72f, 0.565f, 0.165f)), (1, Gold)));
                bar.tooltip = de ? $"{u / (f + u):P0} verbraucht" : $"{u / (f + u):P0} used";
            }
            T(box, spentLabel, 14, y + 74, 12.5f, Mu, "r", 200);
            T(box, spent, 14, y + 74, 12.5f, Tx, "sb", 304, TextAnchor.UpperRight);
            // The whole part presses FM's own readout for this pair.
            if (btn != null)
            { var hit = El(box, 0, y - 6, 332, 100); hit.tooltip = what; Hover.OnClick(hit, () => FmNav.Press(what, btn)); }
        }
        // The transfer part sits at y 40 and the wage part at y 160, with a 1px divider between
        // them at y 146.
        Part(40, "game-concepts-transfer_small",  de ? "Transferbudget · verfügbar" : "Transfer budget · available", d.TransferFree, de ? "diese Saison ausgegeben" : "spent this season", d.TransferSpent, d.TransferButton, de ? "Transferbudget" : "Transfer budget");
        Fill(box, 14, 146, 304, 1, Line);
        Part(160, "game-concepts-coins_small", de ? "Gehaltsbudget · frei" : "Wage budget · free", d.WageFree, de ? "gezahlte Gehälter" : "wages paid", d.WageSpent, d.WageButton, de ? "Gehaltsbudget" : "Wage budget");
    }

    // --- training week -------------------------------------------------------------------------

    private static string WeekKey(Data d, bool de) => de + "|" + _iconsWork + "|" + string.Join(";", d.Week.Select(w => w.Name + w.Today + w.Passed + ":" +
        string.Join(",", w.Events.Select(e => e.Kind + e.Icon + PicKey(e.Pic)))));

    /// <summary>
    /// Draws up to seven day columns, each with three stacked event slots, and then a one-line
    /// summary of today's activities.
    /// </summary>
    private static void Week(VisualElement box, Data d, bool de)
    {
        // The header link and every slot's click go to the training button only when Data has one.
        BoxLook(box, "Training", d.TrainingButton != null ? (de ? "Wochenplan" : "schedule") : null,
                     d.TrainingButton != null ? () => FmNav.Press("Training", d.TrainingButton!) : null);
        // No days shows a placeholder and nothing else.
        if (d.Week.Count == 0) { T(box, de ? "Kein Trainingsplan." : "No training plan.", 14, 44, 14, Dim); return; }
        int list = Math.Min(7, d.Week.Count);
        const int dgap = 5;
        // Columns share 304px with 5px gaps. Seven days gives (304 − 30) / 7 ≈ 39.1px each; a
        // single day takes the full 304px.
        float dayW = (304 - dgap * (list - 1)) / (float)list, dayX = 14;
        // Holds the day flagged Today; if more than one day is flagged, the last one wins.
        Day? today = null;
        for (var i = 0; i < list; i++)
        {
            var day = d.Week[i]; var x = dayX + i * (dayW + dgap);
            var l = T(box, DayShort(day.Name, de), x, 36, 12, day.Today ? new Color(0.118f, 0.09f, 0.03f) : Mu, "bc", dayW, TextAnchor.UpperCenter);
            l.style.height = 18;
            if (day.Today) { l.style.backgroundColor = Gold; Round(l, 3); today = day; }
            // Every day gets three slots at y 60, 95 and 130, filled or not. Events beyond the
            // third are not drawn.
            for (var k = 0; k < 3; k++)
            {
                var h1 = 60 + k * 35;
                var cell = El(box, x, h1, dayW, 30);
                Round(cell, 4);
                if (d.TrainingButton != null)
                {
                    var tb = d.TrainingButton; cell.tooltip = de ? "Trainingsplan öffnen" : "Open the training schedule";
                    Hover.OnClick(cell, () => FmNav.Press("Training", tb));
                }
                var ev = k < day.Events.Count ? day.Events[k] : null;
                // Match cells are gold, rest cells darker than sessions.
                var rest = ev == null || ev.Kind == "rest";
                // Match slots get a gold tint and border. Empty slots and rest slots use the
                // darker fill, and training sessions use Cell.
                if (ev != null && ev.Match) { cell.style.backgroundColor = A(Gold, 0.18f); Border(cell, 1, A(Gold, 0.45f)); }
                else cell.style.backgroundColor = rest ? new Color(0.173f, 0.161f, 0.149f) : Cell;
                // Today's non-match slots get a gold outline; match slots keep the gold border
                // they already have.
                if (day.Today) { if (ev == null || !ev.Match) Border(cell, 1, Gold); }
                // Days already passed are faded to 60% opacity.
                if (day.Passed) cell.style.opacity = 0.6f;
                if (ev != null)
                {
                    // The icon is centred in its slot: white for matches, dim for rest, and pale
                    // gold for sessions.
                    var c = ev is { Match: true } ? Color.white : rest ? Dim : new(0.8f, 0.75f, 0.61f);
                    CopyIcon(cell, ev, (dayW - 18) / 2, 6, 18, c);
                    cell.tooltip = KindText(ev.Kind, de);
                }
            }
        }
        // Today's kinds in one line, repeats collapsed.
        if (today != null && today.Events.Count > 0)
        {
            var kinds = new List<string>();
            // Only back-to-back repeats collapse, so the kinds A, A, B, A read "A · B · A".
            foreach (var e in today.Events) { var k = KindText(e.Kind, de); if (kinds.Count == 0 || kinds[^1] != k) kinds.Add(k); }
            T(box, "<color=#A9A296>" + (de ? "Heute" : "Today") + ":</color> " + string.Join(" · ", kinds),
              14, 170, 12.5f, Tx, "r", 304);
        }
    }

    // --- Data Hub ------------------------------------------------------------------------------

    private static string HubKey(Data d, bool de) => de + "|" + d.HubHead + "|" + d.HubText + "|" +
        string.Join(",", d.Fixtures.Where(f => f.Played && !Friendly(f)).Select(f => f.Result)) + "|" + NextFx(d)?.Club + DaysTo(d, NextFx(d));

    /// <summary>
    /// Shows the Data Hub's headline and text when it has a real headline. Otherwise it shows pips
    /// counting competitive matches played towards the point where charts appear, plus a countdown
    /// line and the hub text.
    /// </summary>
    private static void Hub(VisualElement box, Data d, bool de)
    {
        BoxLook(box, "Data Hub", de ? "Analyse-Team" : "analysis team");
        // The whole box presses the Data Hub button when one exists.
        if (d.HubButton != null) { box.tooltip = "Data Hub"; Hover.OnClick(box, () => FmNav.Press("Data Hub", d.HubButton!)); }

        // A real headline shows with its text; "No Data" falls through to the countdown.
        if (d.HubHead.Length > 0 && !Regex.IsMatch(d.HubHead, @"^(No Data|Keine Daten)", RegexOptions.IgnoreCase))
        {
            T(box, d.HubHead, 14, 40, 18, Tx, "bc", 304);
            if (d.HubText.Length > 0) Para(box, d.HubText, 14, 66, 304, 110, 12.5f, Mu, "r");
            return;
        }

        // One pip per competitive match the charts wait for, lit once played.
        var played = d.Fixtures.Count(f => f.Played && !Friendly(f));
        // The target count defaults to three and is read from the hub text when it says something
        // like "3 competitive" or "five competitive".
        var want = 3;
        var leaveAt = Regex.Match(d.HubText, @"\b(\d+|three|two|four|five)\b competitive", RegexOptions.IgnoreCase);
        // Number words two to five and plain digits are accepted; anything else falls back to
        // three.
        if (leaveAt.Success) { var w = leaveAt.Groups[1].Value.ToLowerInvariant(); want = w == "two" ? 2 : w == "three" ? 3 : w == "four" ? 4 : w == "five" ? 5 : int.TryParse(w, out var n) ? n : 3; }
        // The target is kept between 1 and 6 so the pips fit beside their caption.
        want = Math.Clamp(want, 1, 6);
        for (var c = 0; c < want; c++)
        {
            var on = c < played;
            // Pips are 26px circles spaced 30px apart, lit gold for each match already played.
            var pip = El(box, 14 + c * 30, 44, 26, 26);
            Round(pip, 13);
            Border(pip, 2, on ? Gold : new(0.353f, 0.329f, 0.294f));
            T(pip, (c + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 0, 2, 15, on ? Gold : Dim, "bc", 22, TextAnchor.UpperCenter);
        }
        // The caption starts 8px after the last pip. With three pips, gx = 112, leaving 318 − 112
        // = 206px of width.
        var gx = 14 + want * 30 + 8;
        T(box, de ? $"Grafiken nach dem {want}. Pflichtspiel" : $"Charts after competitive match {want}",
                                gx, 42, 12.5f, Tx, "r", 318 - gx);

        var nextHub = NextFx(d);
        // The countdown shows only while matches are still needed and the next fixture is
        // competitive.
        if (played < want && nextHub != null && !Friendly(nextHub))
        {
            var left = want - played; var days = DaysTo(d, nextHub);
            // With one match left, the line names the opponent and says "today" when it is zero
            // days away, or "the next one" otherwise. With more left, it gives the count.
            var when = left == 1 ? (days == 0 ? (de ? "das ist heute gegen " + nextHub.Club : "that is today against " + nextHub.Club)
                                              : (de ? "das ist das nächste gegen " + nextHub.Club : "that is the next one, against " + nextHub.Club))
                                : (de ? $"noch {left} Spiele" : $"{left} matches to go");
            T(box, when, gx, 60, 12.5f, Mu, "r", 318 - gx);
        }
        // The Hub's own text in full.
        if (d.HubText.Length > 0) Para(box, d.HubText, 14, 88, 304, 90, 12, Dim, "r");
    }
}
