/*
 * Builds the club overview page's head row and its xG data hub out of absolutely positioned UI
 * Toolkit elements, reading one Data snapshot and a German/English flag. Head lays down the tinted
 * backdrop, club name and meta line, manager and captain entries with previews, the league plaque
 * with last-five result chips, then the next-match ticket and LastTicket, separated by faint
 * vertical rules. Ticket turns the next fixture into a TicketInfo, including stub counters from
 * CareerGames, and passes it to DrawTicket. DrawTicket returns the body and both team-name labels
 * so callers can attach links. MailTicket reuses DrawTicket at a scale.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using FM.UI.Elements;
using SI.Bindable;
using SI.Core;
using C = System.Globalization.CultureInfo;
using FmNav = IxveVia.FmNav;
using Hover = IxveVia.Hover;

namespace IxveVia;

/// <summary>The club overview page: the club head with the next tie on a ticket, and the data hub.</summary>
internal static partial class ClubOverview
{
    /// <summary>
    /// Charts up to five recent matches as paired bars, gold for xG scored and grey for xG
    /// conceded, then prints the average scored figure underneath.
    /// </summary>
    private static void DataHub(Data d, bool de)
    {
        var p = Box(0, 800, 254, 150, "Data Hub", de ? "erwartete Tore" : "expected goals");
        // Fixtures with a negative XgFor are skipped as having no xG; TakeLast keeps the most
        // recent five in their original order.
        var recent = d.Fixtures.Where(m => m.Played && m.XgFor >= 0).TakeLast(5).ToList();
        // Used only when no fixture qualifies and LastXgFor is non-negative; the opponent is
        // LastAway when the club was the home side (LastHomeId equals Id), else LastHome.
        if (recent.Count == 0 && d.LastXgFor >= 0) // the single match you're watching now
            recent.Add(new Match { XgFor = d.LastXgFor, XgAgainst = d.LastXgAgainst,
                Opp = d.LastHomeId == d.Id ? d.LastAway : d.LastHome });
        if (recent.Count == 0)
        {
            var msg = T(p, de ? "FM zeigt Daten nach drei Pflichtspielen." : "FM shows data after three competitive matches.",
                14, 42, 13, Dim, "r", 226);
            msg.style.whiteSpace = WhiteSpace.Normal;
            return;
        }
        // The scale is floored at 1, so low values are not stretched to full height and a zero
        // maximum cannot divide by zero. With a max of 2.4, a 1.2 bar is 1.2 / 2.4 × 56 = 28px;
        // with a max of 0.6 the scale stays 1 and 0.6 gives 33.6px.
        var scale = Math.Max(1, recent.Max(m => Math.Max(m.XgFor, m.XgAgainst))); // (xG ÷ Max xG) × 56px
        var chart = El(p, 14, 40, 226, 62);
        for (var i = 0; i < recent.Count; i++)
        {
            var m = recent[i];
            // Pairs are 46px apart from x 4, so the fifth pair ends at 4 × 46 + 4 + 34 = 222,
            // inside the 226px chart.
            var left = i * 46 + 4;
            var bg = El(chart, left, 0, 16, 0); // bars grow upward from a 1px axis
            // Setting top to 60 minus the height puts every bar's bottom on y 60, where the axis
            // is drawn; the 56px cap leaves 4px of headroom.
            var barTop = (float)(m.XgFor / scale * 56);
            bg.style.top = 60 - barTop; bg.style.height = barTop;
            bg.style.backgroundColor = Gold;
            var br = El(chart, left + 18, 0, 16, 0);
            var againstTop = (float)(m.XgAgainst / scale * 56);
            br.style.top = 60 - againstTop; br.style.height = againstTop;
            br.style.backgroundColor = new Color(0.49f, 0.463f, 0.42f);
            // Only the scored bar carries the tooltip.
            bg.tooltip = $"{m.Opp}: xG {m.XgFor:0.0} – {m.XgAgainst:0.0}";
        }
        var axis = El(chart, 0, 60, 226, 1);
        axis.style.backgroundColor = new Color(0.92f, 0.9f, 0.85f, 0.2f);
        // Only XgFor is averaged. The German culture gives a decimal comma, so 1.3 reads "Ø 1,3 xG
        // pro Spiel" and "Av. 1.3 xG a match" otherwise.
        var avg = recent.Average(m => m.XgFor);
        T(p, (de ? "Ø " : "Av. ") + avg.ToString("0.0", de ? C.GetCultureInfo("de-DE") : C.InvariantCulture)
             + (de ? " xG pro Spiel" : " xG a match"), 14, 112, 13, Tx, "r", 226);
    }

    // ---- head: shields, names, strip, ticket ----

    private static void Head(Data d, bool de)
    {
        // Head fills the 1618×150 strip to the right of the 254px data hub column.
        var box = Box(266, 0, 1618, 150, null, null);
        box.style.backgroundColor = HeadBg; var dark = SkinPaper.Dark();
        // The dark paper texture is optional; when it is null the plain HeadBg colour shows.
        if (dark != null) { box.style.backgroundImage = new StyleBackground(dark); Mode(box, ScaleMode.ScaleAndCrop); }
        box.style.borderBottomWidth = 2; box.style.borderBottomColor = Gold;
        var (col1, col2) = ClubPair();
        var glow = El(box, 0, 0, 1618, 150); // a warm glow at the row's left
        // Gradient stops: the first club colour at 34% alpha on the left edge, the second colour
        // at 18% by 30% of the width, and transparent from 48% to the right edge.
        glow.style.backgroundImage = new StyleBackground(
            Grad((0f, A(col1, 0.34f)), (0.3f, A(col2, 0.18f)), (0.48f, A(col2, 0)), (1f, A(col2, 0))));
        Mode(glow, ScaleMode.StretchToFill);
        // Names longer than 18 characters drop from size 52 to 40 to fit the 450px column.
        T(box, d.Name.ToUpperInvariant(), 18, 10, d.Name.Length > 18 ? 40 : 52, Tx, "bc", 450);
        // Only non-empty fields are added, joined with middle dots; if all four are empty the line
        // is an empty string.
        var meta = new List<string>();
        if (d.City.Length > 0) meta.Add(d.City);
        if (d.Nation.Length > 0) meta.Add(d.Nation);
        if (d.Founded.Length > 0) meta.Add((de ? "gegründet " : "founded ") + d.Founded);
        if (d.Rep.Length > 0) meta.Add((de ? "Ruf " : "reputation ") + d.Rep);
        T(box, string.Join(" · ", meta), 18, 68, 14, Mu, "r", 450);
        // sx moves right by 200 only for a person actually shown, so the captain takes the first
        // slot when there is no manager name.
        var sx = 18f; // manager & captain, with their faces (200px each)
        foreach (var (role, name, id) in new[] { (de ? "Trainer" : "Manager", d.Manager, d.ManagerId),
                                                  (de ? "Kapitän" : "Captain", d.Captain, d.CaptainId) })
            if (name.Length > 0)
            {
                var one = El(box, sx, 96, 200, 40);
                Round(one, 0, 2, 36, Face(id, name));
                T(one, role, 44, 0, 12, Mu, "r", 150);
                T(one, "<u>" + name + "</u>", 44, 15, 15, Tx, "sb", 150);
                // The role is recognised by comparing against the localized label, so these tests
                // must use the same strings as the tuple array above.
                var path = role == (de ? "Trainer" : "Manager") ? "Club.MainTeam.Manager.Name" : "Club.MainTeam.Captain.Name";
                Link(one, name, () => P(path));
                var fm = role == (de ? "Trainer" : "Manager");
                // A row matches on Id when the id is positive, or on name in any case; FindIndex
                // returns -1 when nothing matches, and then no preview is attached.
                var row = fm
                    ? d.Staff.FindIndex(x => (id > 0 && x.Id == id) || x.Name == name)
                    : d.Squad.FindIndex(x => (id > 0 && x.Id == id) || x.Name == name);
                if (fm && row >= 0) StaffPreview(one, d.Staff[row]);
                if (!fm && row >= 0)
                {
                    // The squad row's own Index is captured, so the preview lambda fetches that
                    // item from the bound list when it runs.
                    var gi = d.Squad[row].Index;
                    PersonPreview(one, name, () => BindList.Item(Squad, gi));
                }
                sx += 200;
            }
        Vline(box, 478);
        var lg = El(box, 496, 14, 250, 130); // the league plaque: division + position
        var div = T(lg, d.Division.ToUpperInvariant(), 0, 0, 15, Gold, "bc", 250);
        Link(div, d.Division, () => P("Club.Division.Name"));
        // Takes the first run of digits, so "3rd of 20" shows "3."; a position with no digits
        // shows a dash.
        var pos = Regex.Match(d.LeaguePos, @"\d+").Value;
        T(lg, pos.Length > 0 ? pos + "." : "–", 0, 20, 46, Gold, "bc", 70);
        // Positions longer than six characters are also printed in full beside the big number.
        if (d.LeaguePos.Length > 6) T(lg, d.LeaguePos, 64, 38, 13, Mu, "r", 186);
        var results = d.Fixtures.Where(m => m.Played).TakeLast(5).ToList(); // recent-results chips
        for (var i = 0; i < results.Count; i++)
        {
            var m = results[i];
            // Win, draw or loss comes from For against Against; the German letters are S, U and N.
            var mark = m.For > m.Against ? (de ? "S" : "W") : m.For == m.Against ? (de ? "U" : "D") : (de ? "N" : "L");
            var c = m.For > m.Against ? Win : m.For == m.Against ? Even : Loss;
            // Chips sit 29px apart, so five span 4 × 29 + 24 = 140 of the plaque's 250px.
            var chip = El(lg, i * 29, 80, 24, 24);
            Round(chip, 4);
            chip.style.backgroundColor = new Color(c.r, c.g, c.b, 0.22f);
            Border(chip, 1, new Color(c.r, c.g, c.b, 0.6f));
            T(chip, mark, 0, 2, 14, c, "bc", 24, TextAnchor.UpperCenter);
            chip.tooltip = m.Opp + " " + m.Result;
            var idx = m.Index; // the row's real index: fixtures are bound unfiltered
            Hover.OnClick(chip, () => FmNav.OpenLink(m.Opp, RowProbe(Fixtures, idx, "ResultLinkable"), null, null, null));
        }
        Vline(box, 764);
        Ticket(box, d, de);
        Vline(box, 1270);
        LastTicket(box, d, de);
    }

    /// <summary>
    /// A 1px faint rule from y 16 to 134, used between the head's sections.
    /// </summary>
    private static void Vline(VisualElement box, float x)
        => El(box, x, 16, 1, 118).style.backgroundColor = new Color(0.92f, 0.9f, 0.85f, 0.1f);

    private static Texture2D GuilTex() => CardParts.Tex("guil-slate-gold");

    private static void Ticket(VisualElement box, Data d, bool de)
    {
        var tk = El(box, 778, 12, 472, 126);
        // Without a next fixture the card shows only its heading and a notice, with no stub or
        // links.
        if (!d.HasNext)
        {
            T(tk, de ? "NÄCHSTES SPIEL" : "NEXT MATCH", 14, 4, 15, Gold, "bc");
            T(tk, de ? "Kein Spiel angesetzt." : "No match scheduled.", 14, 34, 14, Dim);
            return;
        }
        var (c1, c2) = ClubPair();
        // vol decides the first stub line: when positive it reads YOUR MATCH with Nº vol + 1;
        // otherwise it shows the competition name, or a dash when that is empty.
        var vol = d.Games / 100000;
        var t = new TicketInfo
        {
            Comp = d.NextComp, Time = d.NextTime, Date = d.NextDate,
            C1 = c1, C2 = c2,
            Ground = d.NextStadium + (d.NextCity.Length > 0 ? " · " + d.NextCity : ""), // ground · fixture's city
            HomeId = d.NextHome ? d.Id : d.NextOppId, AwayId = d.NextHome ? d.NextOppId : d.Id,
            HomeName = d.NextHome ? d.Name : d.NextOpp, AwayName = d.NextHome ? d.NextOpp : d.Name,
            Picture = StadiumPicture(d.NextStadiumId, d.NextHome ? d.Id : d.NextOppId),
            Chip = d.NextHome ? (de ? "HEIM" : "HOME") : (de ? "AUSWÄRTS" : "AWAY"),
        };
        t.Stub.Add((vol > 0 ? (de ? "DEIN SPIEL" : "YOUR MATCH")
                            : (de ? "WETTBEWERB" : "COMPETITION"),
                    vol > 0 ? "Nº " + (vol + 1) : d.NextComp.Length > 0 ? d.NextComp : "–", 22));
        // The second stub line is the career match count when positive, otherwise the manager's
        // last name, or nothing when there is no manager.
        var career = CareerGames();
        if (career > 0)
            t.Stub.Add((de ? "ALS TRAINER" : "AS MANAGER",
                        career.ToString("#,0", de ? C.GetCultureInfo("de-DE") : C.InvariantCulture)
                        + (de ? " Spiele" : " matches"), 14));
        else if (d.Manager.Length > 0) t.Stub.Add((de ? "TRAINER" : "MANAGER", LastName(d.Manager), 14));
        // The opponent's label is the away one when the club plays at home, and the home one
        // otherwise.
        var (body, hn, an) = DrawTicket(tk, t, de);
        Link(d.NextHome ? an : hn, d.NextOpp, () => P("Club.MainTeam.NextFixture.TeamOpponent.Name"));
        MatchLink(body, (de ? "Spielvorschau: " : "Match preview: ") + d.NextOpp, d.NextOpp, null,
            () => MatchCell("Club.MainTeam.NextFixture"),
            () => P("Club.MainTeam.NextFixture.ResultLinkableNoSpaces"),
            () => P("Club.MainTeam.NextFixture.ResultLinkable"));
    }

    // ---- ticket card ----

    /// <summary>A next-fixture ticket drawn at a given position and scale.</summary>
    internal static VisualElement MailTicket(VisualElement parent, TicketInfo t, float x, float y, float s)
    {
        // The 472×126 size matches Ticket's box. Setting the transform origin to (0, 0) keeps the
        // top-left corner at (x, y) whatever s is.
        var tk = El(parent, x, y, 472, 126); // scaled from the top-left
        tk.name = "jm-ticket";
        // Language comes from Plugin.German here rather than from a parameter.
        DrawTicket(tk, t, Plugin.German);
        tk.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(0, 0, 0));
        tk.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
        return tk;
    }

    /// <summary>
    /// Layers the card back to front: clipped body with picture, colour wash, guilloche and gold
    /// strip; an unclipped rim; text and crests; then the paper stub and the perforation dots on
    /// top.
    /// </summary>
    private static (VisualElement, Label, Label) DrawTicket(VisualElement tk, TicketInfo t, bool de)
    {
        var body = El(tk, 0, 0, 358, 126);
        body.style.borderTopLeftRadius = body.style.borderBottomLeftRadius = 8;
        // Hidden overflow with the left corners rounded clips the picture and overlays to the
        // card's left shape.
        body.style.overflow = Overflow.Hidden;
        body.style.backgroundColor = new Color(0.114f, 0.106f, 0.098f);
        var stadium = El(body, 0, 0, 358, 126); // the ground's picture, graded-overlaid for contrast
        Pic(stadium, t.Picture, ScaleMode.ScaleAndCrop);
        stadium.style.unityBackgroundImageTintColor = new Color(0.95f, 0.95f, 0.95f);
        var overlay = El(body, 0, 0, 358, 126);
        overlay.style.backgroundImage = new StyleBackground(
            Grad((0f, A(t.C1, 0.55f)), (0.45f, new Color(0.118f, 0.106f, 0.098f, 0.50f)), (1f, A(t.C2, 0.45f))));
        Mode(overlay, ScaleMode.StretchToFill);
        var guil = GuilTex();
        if (guil != null)
        {
            var dot = El(body, 0, 0, 358, 126);
            dot.style.backgroundImage = new StyleBackground(guil); Mode(dot, ScaleMode.ScaleAndCrop);
            dot.style.opacity = 0.22f; // hairline cream guilloche
        }
        // The strip fills x 342 to 358, the body's right edge, just before the stub starts at 360.
        var foil = El(body, 342, 0, 16, 126); // the gold perforation strip
        foil.style.backgroundColor = new Color(0.86f, 0.71f, 0.29f);
        var flash = CardParts.Tex("fx-slate-flash");
        if (flash != null)
        {
            var across = El(foil, 0, 0, 16, 126); // the flash rides across it
            across.style.backgroundImage = new StyleBackground(flash); Mode(across, ScaleMode.ScaleAndCrop);
            across.style.opacity = 0.7f;
        }
        var rim = El(tk, 0, 0, 358, 126); // rim outside the body's clipping
        rim.style.borderTopLeftRadius = rim.style.borderBottomLeftRadius = 8;
        Border(rim, 1, new Color(1f, 0.94f, 0.8f, 0.40f));
        T(body, de ? "NÄCHSTES SPIEL" : "NEXT MATCH", 14, 8, 11, Gold, "bc");
        // Right-aligned in a 314px box from x 14, so the competition ends at x 328, clear of the
        // gold strip.
        T(body, (t.Comp ?? "").ToUpperInvariant(), 14, 8, 11, new Color(0.93f, 0.90f, 0.84f), "bc", 314, TextAnchor.UpperRight);
        Crest(body, t.HomeId, 38, 28, 44); // 44px shields
        var hn = T(body, "<u>" + t.HomeName + "</u>", 4, 74, 14, Tx, "bc", 112, TextAnchor.UpperCenter);
        Crest(body, t.AwayId, 262, 28, 44);
        var an = T(body, "<u>" + t.AwayName + "</u>", 228, 74, 14, Tx, "bc", 112, TextAnchor.UpperCenter);
        T(body, (t.Time ?? "").Length > 0 ? t.Time : "–", 110, 30, 34, Color.white, "bc", 120, TextAnchor.UpperCenter);
        T(body, (t.Date ?? "").ToUpperInvariant(), 100, 66, 15, new Color(0.95f, 0.92f, 0.87f), "bc", 140, TextAnchor.UpperCenter);
        T(body, (t.Ground ?? "").ToUpperInvariant(), 14, 104, 11, new Color(0.93f, 0.90f, 0.84f), "bc", 320);
        var inkC = new Color(0.17f, 0.15f, 0.13f);
        var softC = new Color(0.42f, 0.38f, 0.32f);
        var stub = El(tk, 360, 0, 112, 126);
        // The stub lays labels out in flow, centred by alignItems, so each Line is placed by its
        // marginTop under the one before it.
        Label Line(string text, float size, Color colour, float top)
        {
            var l = new Label { text = text, pickingMode = PickingMode.Ignore };
            l.AddToClassList("jm-co__t"); l.AddToClassList("jm-co--bc");
            l.style.fontSize = size; l.style.color = colour; l.style.marginTop = top;
            l.style.unityTextAlign = TextAnchor.UpperCenter; l.style.maxWidth = 106; // never straddle the seam
            l.style.overflow = Overflow.Hidden; l.style.textOverflow = TextOverflow.Ellipsis;
            stub.Add(l); return l;
        }
        stub.style.backgroundColor = new Color(0.91f, 0.87f, 0.78f);
        stub.style.borderTopRightRadius = stub.style.borderBottomRightRadius = 8;
        stub.style.alignItems = Align.Center;
        // The home/away chip is drawn only when Chip is non-empty.
        if ((t.Chip ?? "").Length > 0)
        {
            var chip = Line(t.Chip, 12, Gold, 12); // a dark chip on the stub: reads as ink
            chip.style.backgroundColor = inkC; Round(chip, 3);
            chip.style.paddingLeft = chip.style.paddingRight = 8;
        }
        // Each stub entry is a key, a value and the value's font size: the key is small and soft,
        // and the value sits directly beneath it.
        for (var li = 0; li < t.Stub.Count; li++)
        {
            var (sk, sv, sz) = t.Stub[li]; // 9 above the first pair
            Line(sk, 10.5f, softC, li == 0 ? 9 : 4);
            Line(sv, sz, inkC, 0);
        }
        // Dots run from y 12 to 112 in 12.5px steps at x 357, across the seam between body (ends
        // 358) and stub (starts 360).
        for (var i = 0; i < 9; i++) // the perforation: 9 notches + 2 half-holes
        { var n = El(tk, 357, 12 + i * 12.5f, 5, 5); Round(n, 2.5f); n.style.backgroundColor = t.Notch; }
        // The 16px holes at y −8 and 118 sit half outside the card's 126px height.
        foreach (var yy in new[] { -8f, 118 })
        { var h = El(tk, 352, yy, 16, 16); Round(h, 8); h.style.backgroundColor = t.Notch; } // stamped 16px holes
        return (body, hn, an);
    }

    // ---- career counters ----

    /// <summary>Games the current manager has played: the total, else wins + draws + losses;
    /// 0 when the club isn't the player's.</summary>
    private static int CareerGames()
    {
        // Returns 0 for any club that isn't the player's.
        if (!_mine) return 0;
        var n = Int(V("game.GameCurrentManager.TotalGamesPlayed"));
        // Prefers the total; when it is not positive, the three results are summed, so 0 played
        // with 10 won, 5 drawn and 3 lost gives 18.
        return n > 0 ? n
            : Int(V("game.GameCurrentManager.TotalGamesWon")) + Int(V("game.GameCurrentManager.TotalGamesDrawn")) + Int(V("game.GameCurrentManager.TotalGamesLost"));
    }

    /// <summary>The first positive count among the game config paths (player's club only).</summary>
    private static int MatchCount()
    {
        if (!_mine) return 0;
        // Select is lazy, so paths after the first positive value are never read; when none is
        // positive, FirstOrDefault gives 0.
        return GamePaths.Select(p => Int(V(p))).FirstOrDefault(n => n > 0);
    }
}
