/*
 * Builds three panels of a portal page, drawn into a shared box at fixed x offsets (478, 990 and
 * 1412), plus helpers for picture slots and the club's ground picture. Ticket shows the next
 * fixture, Opposition shows the rival and its report, and League shows our table row and recent
 * form. Each panel reads live game values through V path strings first and falls back to Career,
 * the Fx fixture record or the Data snapshot when a value is empty or not positive. The panels
 * share no state with one another, and each returns early with a short message when it has nothing
 * to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{

internal static partial class PortalPage
{
    /// <summary>Is this picture fit to appear in a photo slot? Refused: missing pictures, vector shapes,
    ///     generic names (short names without a digit, backgrounds, "news-" pictures) and pictures under 120 px.</summary>
    private static bool RealPhoto(Pic p, out string why)
    {
        // why is an out parameter, so every path sets it before returning; a null or dead picture
        // is reported as "none".
        if (p == null || !p.Alive) { why = "none"; return false; }
        // A picture with neither texture nor sprite has nothing to measure, so it is treated as a
        // vector shape.
        if (p.Texture == null && p.Sprite == null) { why = "a vector shape"; return false; }
        string name = p.Texture?.name ?? p.Sprite?.name ?? "";
        // The width is the visible part only: the sprite rect or texture width times Uv.width. For
        // example, a 400 px texture with Uv.width 0.25 gives 100, which fails the 120 px check
        // below. When the sprite is null, the check above guarantees a texture.
        float width = p.Sprite != null ? p.Sprite.rect.width * p.Uv.width : (float)p.Texture.width * p.Uv.width;
        why = $"'{name}' {width:0} px";
        // An empty name skips the name test. A name is generic if it is under 30 characters with
        // no digit, or contains "background", or starts with "news-". For example, "crest" is
        // generic, while "player_1234" passes.
        if (name.Length > 0 && ((name.Length < 30 && !Regex.IsMatch(name, @"\d")) || name.IndexOf("background", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.StartsWith("news-", System.StringComparison.OrdinalIgnoreCase)))
        { why += " (generic)"; return false; }
        // The size is checked only after the name passes, so why carries a single reason; exactly
        // 120 px is accepted.
        if (width < 120f) { why += " (too small)"; return false; }
        return true;
    }
    // ============================================================ photo
    /// <summary>Draws the marks of a picture slot centred in the frame: a single one at full size, or
    ///     several side by side.</summary>
    private static void Marks(VisualElement frame, List<Pic> marks, float w, float h, float one, float gap)
    {
        frame.style.backgroundColor = new Color(0.16f, 0.15f, 0.14f);
        // A lone mark gets the full size one. Several marks each get the smaller of 78% of one and
        // half the width left after the gap and an 8 px margin. For example, w=200, gap=10 and
        // one=100 give min(78, 91) = 78.
        float each = marks.Count == 1 ? one : Math.Min(one * 0.78f, (w - gap - 8f) / 2f);
        // With one mark there is no gap, so the row width below is just that mark's size.
        float step = marks.Count == 1 ? 0f : gap;
        // at is the full row width, used to centre the row. For two marks of 78 with a gap of 10,
        // at is 166, the first mark starts at (200-166)/2 = 17 and the second at 17+88 = 105.
        float at = marks.Count * each + step * (marks.Count - 1);
        for (int k = 0; k < marks.Count; k++)
            PicEl(frame, marks[k], (w - at) / 2f + k * (each + step), (h - each) / 2f, each, each, ScaleMode.ScaleToFit);
    }
    // ============================================================ shared
    /// <summary>Our club's own ground: the stadium picture of the manager's club, looked up in the stadium
    ///     table when that is ready.</summary>
    internal static Texture2D OwnGround()
    {
        // The manager's club id comes from the live game first; Career.ManagerClubId is used when
        // that is missing or not positive.
        int club = Int(V("game.GameCurrentManager.Club.UniqueId"));
        if (club <= 0) club = Int(Career.ManagerClubId);
        // The stadium id stays 0 when no club is known or the stadium table is not ready;
        // StadiumPicture still receives the club id alongside it.
        int stadium = club > 0 && StadiumTable.Ready ? Int(StadiumTable.OfClub(club.ToString(System.Globalization.CultureInfo.InvariantCulture))) : 0;
        return ClubOverview.StadiumPicture(stadium, club);
    }
    /// <summary>Reads a day count from words such as "today", "tomorrow" or "in 3 days" (English or
    ///     German); -1 when there is none.</summary>
    private static int DaysWord(string s)
    {
        // A null input becomes empty text, and lower case lets the English and German words match
        // in any case.
        s = (s ?? "").ToLowerInvariant();
        // "today" is tested before "tomorrow", so text that contains both gives 0.
        if (s.Contains("today") || s.Contains("heute")) return 0;
        if (s.Contains("tomorrow") || s.Contains("morgen")) return 1;
        // The digits must be followed by "day" or "tag". For example, "in 3 days" gives 3, and "in
        // 12 Tagen" matches "tag" once lower-cased and gives 12.
        var m = Regex.Match(s, @"(\d+)\s*(day|tag)");
        return m.Success ? int.Parse(m.Groups[1].Value) : -1;
    }

    /// <summary>The next fixture as a ticket: the ground's photo under both clubs' colours, the
    ///     competition (with the league round taken from our table row), both crests and names, kick-off,
    ///     date, ground and city, the days to go, and a stub with home/away and the competition or the
    ///     match number.</summary>
    private static void Ticket(VisualElement box, Data d, bool de, Fx next, int days, string opp)
    {
        // The ticket is 472 by 126 px: a 358 px photo field, a 2 px tear line and a 112 px stub.
        var ticket = El(box, 478, 8, 472, 126);
        // The empty ticket is shown only when there is no Fx record and the game has no kick-off
        // time either.
        if (next == null && V("game.GameCurrentManager.Club.MainTeam.NextFixture.KickoffTime").Length == 0)
        {
            T(ticket, de ? "NÄCHSTES SPIEL" : "NEXT MATCH", 14, 8, 15, Gold, "bc");
            T(ticket, de ? "Kein Spiel angesetzt." : "No match scheduled.", 14, 38, 14, Dim, "r");
            return;
        }
        // The two club tints colour the gradient laid over the photo: c1 on the left and c2 on the
        // right.
        var tints = ClubPair();
        var c1 = tints.Item1;
        var c2 = tints.Item2;
        int mine = Int(V("game.GameCurrentManager.Club.UniqueId"));
        if (mine <= 0) mine = Int(Career.ManagerClubId);
        int opponent = Int(V("game.GameCurrentManager.Club.MainTeam.NextFixture.TeamOpponent.Club.UniqueId"));
        int home = Int(V("game.GameCurrentManager.Club.MainTeam.NextFixture.HomeTeam.Club.UniqueId"));
        // When both ids are known, home is decided by comparing them. Otherwise the Fx venue text
        // starting with "H" marks a home match, and with no Fx at all the match counts as away.
        bool isHome = home > 0 && mine > 0 ? home == mine : next != null && next.Venue.StartsWith("H", System.StringComparison.OrdinalIgnoreCase);

        // Photo left (358 px): the ground by its number, else by its name, else the home club's own ground.
        var field = El(ticket, 0, 0, 358, 126);
        // Rounded left corners plus hidden overflow clip the photo and every overlay layer to the
        // ticket's shape.
        field.style.borderTopLeftRadius = field.style.borderBottomLeftRadius = 8f;
        field.style.overflow = Overflow.Hidden;
        field.style.backgroundColor = new Color(0.114f, 0.106f, 0.098f);
        var photo = El(field, 0, 0, 358, 126);
        int ground = Int(V("game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.UniqueId"));
        // holder is the club whose ground is used: us at home, the opponent away.
        int holder = isHome ? mine : opponent;
        string tName = V("game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.Name");
        // When the game gives no stadium id, the lookup tries the stadium name (scoped by the
        // holder's id when known), then the holder's own ground.
        if (ground <= 0 && StadiumTable.Ready)
        {
            ground = Int(StadiumTable.Named(tName, holder > 0 ? holder.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""));
            if (ground <= 0 && holder > 0) ground = Int(StadiumTable.OfClub(holder.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        var pic = ClubOverview.StadiumPicture(ground, holder);
        // The diagnostic is keyed by the stadium name, and it notes when the picture returned is
        // the Fallback texture.
        Once("ticket" + tName, $"Portal ticket: stadium '{tName}' (ID {ground}), {(isHome ? "home match" : "away match")}, club {holder} → picture '{(pic != null ? pic.name : "none")}'{(pic != null && pic == GraphicsIndex.Fallback() ? " (stand-in picture!)" : "")}.");
        if (pic != null)
        {
            Bg(photo, pic, true);
            // The grey tint darkens the photo to 72% so the text above it stays legible.
            photo.style.unityBackgroundImageTintColor = new StyleColor(new Color(0.72f, 0.72f, 0.72f));
        }
        var forTint = El(field, 0, 0, 358, 126);
        // The gradient runs from c1 at 55% alpha, through a dark brown at 0.45, to c2 at 45%
        // alpha, and is stretched to fill the field.
        forTint.style.backgroundImage = new StyleBackground(ClubOverview.Grad(
            (0f, A(c1, 0.55f)), (0.45f, new Color(0.118f, 0.106f, 0.098f, 0.55f)), (1f, A(c2, 0.45f))));
        forTint.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
        var oldSmoke = CardParts.Tex("guil-slate-gold");
        // The smoke texture is optional; it is layered at 30% opacity only if it loads.
        if (oldSmoke != null) { var sm = El(field, 0, 0, 358, 126); Bg(sm, oldSmoke, true); sm.style.opacity = 0.30f; }

        // This gold 16 px strip sits at the field's right edge (x 342 to 358), just before the
        // tear line.
        var tear = El(field, 342, 0, 16, 126);
        tear.style.backgroundColor = new Color(0.86f, 0.71f, 0.29f);
        var flashTex = CardParts.Tex("fx-slate-flash");
        if (flashTex != null) { var fl = El(tear, 0, 0, 16, 126); Bg(fl, flashTex, true); fl.style.opacity = 0.7f; }

        var comp = V("game.GameCurrentManager.Club.MainTeam.NextFixture.Competition.Name");
        // The competition name prefers the live game value and falls back to Fx.Comp; it is
        // upper-cased before being compared with the league name.
        string label = (comp.Length > 0 ? comp : next?.Comp ?? "").ToUpperInvariant();
        var my = MyRow(d);
        // The round is added only for league matches, as games played plus one. For example, Pld 7
        // gives "ROUND 8".
        if (my != null && d.League.Length > 0 && label.Equals(d.League, System.StringComparison.OrdinalIgnoreCase))
            label += de ? $" · {my.Pld + 1}. SPIELTAG" : $" · ROUND {my.Pld + 1}";
        T(field, de ? "NÄCHSTES SPIEL" : "NEXT MATCH", 14, 9, 11, Gold, "bc");
        T(field, label, 120, 9, 11, new Color(0.73f, 0.69f, 0.62f), "bc", 196, TextAnchor.UpperRight);

        // Two columns, each a crest above its club's name, the home side on the left.
        var myName = V("game.GameCurrentManager.Club.Name") is { Length: > 0 } nm ? nm : Career.ManagerClubName ?? "";
        var mine1 = MyRow(d)?.Crest;
        for (int col = 0; col < 2; col++)
        {
            // me is true for column 0 at home and for column 1 away, so the home side is always on
            // the left.
            bool me = (col == 0) == isHome;
            float x = col == 0 ? 14 : 252;
            int club = me ? mine : opponent;
            var cwrap = El(field, x + 24, 30, 44, 44);
            // An FmImages crest is used when available. Otherwise PicEl draws our table row's
            // crest, or the Fx crest, or d.OppCrest for the opponent.
            var club1 = club > 0 ? FmImages.Club(club, "jm-co__crest") : null;
            if (club1 != null) { club1.style.width = 44; club1.style.height = 44; cwrap.Add(club1); }
            else PicEl(cwrap, me ? mine1 : next?.Crest ?? d.OppCrest, 0, 0, 44, 44, ScaleMode.ScaleToFit);
            var who = T(field, "<u>" + (me ? myName : opp) + "</u>", x, 78, 14, new Color(0.95f, 0.92f, 0.87f), "bc", 92, TextAnchor.UpperCenter);
            // A club name becomes clickable only when a link is known for that side.
            var link = me ? MyRow(d)?.Link : next?.ClubLink;
            if (link != null) {
                who.tooltip = me ? myName : opp;
                Hover.OnClick(who, () => FmNav.OpenLink(me ? myName : opp, link));
            }
        }

        string kick = V("game.GameCurrentManager.Club.MainTeam.NextFixture.KickoffTime");
        T(field, kick.Length > 0 ? kick : "–", 106, 30, 34, Color.white, "bc", 146, TextAnchor.UpperCenter);
        // A parsed date is formatted in the chosen culture and upper-cased, with ".," removed.
        // Without one, the raw Date text is shown, or nothing.
        string when = next?.When != null
            ? next.When.Value.ToString(de ? "ddd dd.MM.yyyy" : "ddd dd/MM/yyyy", de ? DeC : EnC).ToUpperInvariant().Replace(".,", "")
            : next?.Date ?? "";
        T(field, when, 96, 68, 15, new Color(0.95f, 0.92f, 0.87f), "bc", 166, TextAnchor.UpperCenter);
        string venue = V("game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.Name");
        string city = V("game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.City.Name");
        string place = (venue + (city.Length > 0 ? " · " + city : "")).ToUpperInvariant();
        T(field, place, 14, 104, 11, new Color(0.73f, 0.69f, 0.62f), "bc", 230, TextAnchor.UpperLeft);
        // 0 and 1 get words and larger counts get "IN n DAYS"; negative counts, such as DaysWord's
        // -1, leave the badge empty.
        string badge = de == false ? days switch { 0 => "TODAY", 1 => "TOMORROW", _ => days > 1 ? $"IN {days} DAYS" : "" }
            : days switch { 0 => "HEUTE", 1 => "MORGEN", _ => days > 1 ? $"IN {days} TAGEN" : "" };
        T(field, badge, 220, 104, 11, Gold, "bc", 110, TextAnchor.UpperRight);
        // The whole photo field opens the match preview, but only when the fixture carries a
        // ResultButton.
        if (next?.ResultButton != null)
        {
            field.tooltip = de ? "Spielvorschau" : "Match preview";
            Hover.OnClick(field, () => FmNav.Press(de ? "Spielvorschau" : "Match preview", next.ResultButton));
        }

        // Stub right (112 px): home or away, then the competition or the number of the match.
        var back = El(ticket, 0, 0, 358, 126);
        back.style.borderTopLeftRadius = back.style.borderBottomLeftRadius = 8f;
        Border(back, 1f, new Color(1f, 0.94f, 0.8f, 0.35f));
        var side = El(ticket, 360, 0, 112, 126);
        side.style.backgroundColor = new Color(0.169f, 0.157f, 0.141f);
        side.style.borderTopRightRadius = side.style.borderBottomRightRadius = 8f;
        var chip = (VisualElement)T(side, isHome ? (de ? "HEIM" : "HOME") : (de ? "AUSWÄRTS" : "AWAY"), 16, 10, 12, new Color(0.118f, 0.09f, 0.03f), "bc", 80, TextAnchor.UpperCenter);
        chip.style.backgroundColor = new Color(0.765f, 0.604f, 0.122f);
        Round(chip, 3);
        // With games already played, the stub shows "Nº" followed by the next match number.
        // Otherwise it falls back to the competition name.
        int round = Int(V("game.GameCurrentManager.TotalGamesPlayed"));
        string shortIn = V("game.GameCurrentManager.Club.MainTeam.NextFixture.Competition.ShortName");
        // The short competition name comes first, then Fx.Comp, then the full live name.
        string comp1 = shortIn is { Length: > 0 } ? shortIn : next?.Comp is { Length: > 0 } nx ? nx : V("game.GameCurrentManager.Club.MainTeam.NextFixture.Competition.Name");
        T(side, round > 0 ? de ? "DEIN SPIEL" : "YOUR MATCH" : de ? "WETTBEWERB" : "COMPETITION", 0, 38, 10.5f, new Color(0.73f, 0.69f, 0.62f), "bc", 112, TextAnchor.UpperCenter);
        string foot = round > 0 ? $"Nº {round + 1}" : comp1.Length > 0 ? comp1 : "–";
        // The font shrinks with length: over 14 characters gives 12, 9 to 14 gives 15, and shorter
        // text gives 24.
        T(side, foot, 0, 52, foot.Length > 14 ? 12 : foot.Length > 8 ? 15 : 24, Gold, "bc", 112, TextAnchor.UpperCenter);
        int[] dots = { 2,1,2,1,3,1,2,2,1,1,3,2,1,2,1,3,2,1,1,2,2,1,3,1 };
        float dx = 0;
        // dx advances by each width plus 1 px. Only even entries are drawn as bars, and the loop
        // stops once dx reaches 84 px of the stub.
        for (int h = 0; h < dots.Length && dx < 84; dx += dots[h] + 1, h++)
            if (h % 2 == 0) Fill(side, 14 + dx, 90, dots[h], 24, A(Gold, 0.75f));
        // Nine 6 px gold dashes every 13 px at x 358 form the perforation between the photo and
        // the stub.
        for (int i = 0; i < 9; i++) Fill(ticket, 358, 10 + i * 13, 2, 6, A(Gold, 0.55f)).name = "tear";
        // Two 16 px circles in the header colour sit half outside the top and bottom edges,
        // cutting notches at the tear.
        foreach (float yy in new[] { -8f, 118f })
        { var bi = El(ticket, 351, yy, 16, 16); Round(bi, 8); bi.style.backgroundColor = HeadBg; }
    }

    private static void Opposition(VisualElement box, Data d, bool de, string opp)
    {
        // The opposition panel is 380 by 120 px, placed to the right of the ticket.
        var box1 = El(box, 990, 16, 380, 120);
        T(box1, de ? "GEGNER" : "OPPOSITION", 0, 0, 15, Gold, "bc");
        // The report link needs both a button to press and a report to show.
        if (d.ReportButton != null && d.HasReport)
        {
            var full = (VisualElement)T(box1, "<u>" + (de ? "ganzer Bericht" : "full report") + "</u>", 0, 2, 12, Mu, "r", 380, TextAnchor.UpperRight);
            // Auto width and left with right set to 0 pin the link to the panel's right edge,
            // whatever its text length.
            full.style.width = StyleKeyword.Auto;
            full.style.left = StyleKeyword.Auto;
            full.style.right = 0f;
            full.tooltip = de ? "FMs Gegnerbericht" : "FM's opposition report";
            Hover.OnClick(full, () => FmNav.Press(de ? "Gegnerbericht" : "Opposition report", d.ReportButton));
        }
        // Without a report, only the no-report text is drawn; the crest, standing and form are
        // skipped.
        if (!d.HasReport) { Para(box1, d.NoReport.Length > 0 ? d.NoReport : de ? "Noch kein Bericht." : "No report yet.", 0, 28, 380, 80, 13, Mu); return; }

        PicEl(box1, d.OppCrest, 0, 26, 52, 52, ScaleMode.ScaleToFit);
        string oppName = (d.Opp.Length > 0 ? d.Opp : opp).ToUpperInvariant();
        // The venue, when known, follows the name in smaller grey rich text.
        var oppLabel = T(box1, oppName + (d.OppVenue.Length > 0 ? " <size=18><color=#A9A296>" + d.OppVenue + "</color></size>" : ""), 64, 26, 24, Tx, "bc", 316);
        var oppMatch = NextFx(d);
        if (oppMatch?.ClubLink != null)
        {
            oppLabel.tooltip = d.Opp;
            Hover.OnClick(oppLabel, () => FmNav.OpenLink(d.Opp, oppMatch.ClubLink));
        }

        // The table row is matched by exact club name and is used only for the points.
        var row = d.Table.FirstOrDefault(r => r.Club == d.Opp);
        string standing = d.OppDesc;
        // A description such as "3rd in the Premier League" gives "3" and "Premier League", which
        // German output turns into "3. in der Premier League".
        var sm = Regex.Match(standing, @"^(\d+)\w*\s+in\s+(?:the\s+)?(.+)$");
        if (de && sm.Success) standing = sm.Groups[1].Value + ". in der " + sm.Groups[2].Value;
        if (row != null) standing += de ? $" · {row.Pts} Punkte" : $" · {row.Pts} pts";
        var standLabel = T(box1, standing, 64, 56, 12.5f, Mu, "r", 316);
        if (d.OppDescText != null) Hover.OnClick(standLabel, () => FmNav.OpenLink(d.OppDesc, d.OppDescText));
        FormChips(box1, d.OppForm.TakeLast(5), 0, 90, de);
        // The formation text starts after the form chips: their count clamped to 1..5, at 29 px
        // each, plus 14. For example, 3 chips put it at x 101.
        float usedW = Math.Max(1, Math.Min(5, d.OppForm.Count)) * 29 + 14;
        if (d.Formation.Length > 0)
            T(box1, "<color=#A9A296>" + (de ? "Meistgenutzt" : "Most used") + "</color>  " + d.Formation, usedW, 94, 12.5f, Tx, "r", 380 - usedW);
    }

    private static void League(VisualElement box, Data d, bool de)
    {
        // The league panel is 420 by 120 px, to the right of the opposition panel.
        var box1 = El(box, 1412, 16, 420, 120);
        var my = MyRow(d);
        T(box1, (d.League.Length > 0 ? d.League : de ? "Liga" : "League").ToUpperInvariant(), 0, 0, 15, Gold, "bc", 280);
        if (my == null) { T(box1, de ? "Keine Tabelle." : "No table.", 0, 30, 14, Dim, "r"); return; }
        T(box1, de ? $"nach {my.Pld} Spieltagen" : $"after {my.Pld} rounds", 0, 2, 12, Mu, "r", 420, TextAnchor.UpperRight);
        // A click opens FM's league table.
        if (d.TableLink != null)
        {
            box1.tooltip = de ? "FMs Tabelle" : "FM's table";
            Hover.OnClick(box1, () => FmNav.Press(de ? "Tabelle" : "Table", d.TableLink));
        }
        string pos = my.Pos + ".";
        T(box1, pos, 0, 22, 52, Gold, "bc");
        // The summary text starts after the big position number, at about 22 px per character plus
        // 10. For example, "12." gives 76.
        float w = 10 + pos.Length * 22;
        // Positive goal differences get an explicit plus sign; zero and negative values print as
        // they are.
        string gd = (my.GD > 0 ? "+" : "") + my.GD;
        T(box1, de ? $"von {d.Table.Count} · {my.Pts} Punkte · Tordifferenz {gd}" : $"of {d.Table.Count} · {my.Pts} points · goal difference {gd}",
            w, 50, 14, Mu, "r", 420 - w);
        // Form uses only the last five played non-friendly fixtures, and outcomes of '?' are
        // dropped from the chips.
        var played = d.Fixtures.Where(f => f.Played && !Friendly(f)).ToList();
        var tail = played.Skip(Math.Max(0, played.Count - 5)).ToList();
        var form = tail.Select(f => PortalPage.Outcome(f, out _, out _)).Where(c => c != '?').ToList();
        FormChips(box1, form, 0, 90, de);
        int wins = 0, gsFor = 0, gsAgainst = 0;
        foreach (var f in tail) { if (PortalPage.Outcome(f, out int g, out int c) == 'W') wins++; gsFor += g; gsAgainst += c; }
        // The wins and goals summary appears only when at least one chip was drawn, placed just
        // after the chips.
        if (form.Count > 0)
            T(box1, de ? $"{wins} {(wins == 1 ? "Sieg" : "Siege")} · {gsFor}:{gsAgainst} Tore" : $"{wins} {(wins == 1 ? "win" : "wins")} · {gsFor}:{gsAgainst} goals",
                form.Count * 29 + 14, 94, 12.5f, Mu, "r", 260);
    }

    /// <summary>A key for the inbox's state: language, icon support, tabs and messages; an equal key
    ///     means nothing on the inbox changed.</summary>
    private static string InboxKey(Data d, bool de)
        => de + "|" + (_iconsWork?.ToString() ?? "") + "|" + string.Join(";", d.Tabs.Select(t => t.Label + t.Count + t.On))
            + "|" + string.Join(";", d.Msgs.Select(m => m.Day + "/" + m.Sender + "/" + m.Tag + "/" + m.Subject + "/" + m.Time + "/" + m.Unread + m.Selected + m.TagColour));
}
}
