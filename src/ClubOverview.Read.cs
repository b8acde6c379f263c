/*
 * Collects one club's figures into a Data record, then draws the club page from that record. Read
 * fills the header fields and returns null until both a name and a non-zero ID are present. It
 * then fills in stadium IDs from StadiumTable and converts the list feeds (honours, squad, staff,
 * fixtures, table, transfers) into typed lists. Along the way it sets the shared _mine flag. Build
 * clears the shared _canvas and draws every section in a fixed order, and later sections land
 * above earlier ones. The helpers at the end create absolutely positioned, click-through elements
 * and style them.
 */
using System.Text.RegularExpressions;
using BepInEx.Logging;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static partial class ClubOverview
{
    // ------------------------------------------------------------------ read

    private static Data? Read()
    {
        // NextComp prefers the competition's short name and falls back to the full name only when
        // the short one is empty. LastComp has no such fallback.
        Data d = new()
        {
            Name = V("Club.Name"),
            Long = V("Club.LongName"),
            Id = Int(V("Club.UniqueId")),
            Nick = V("Club.MainTeam.Nickname"),
            Founded = V("Club.YearFounded"),
            Nation = V("Club.Nation.Name"),
            Rep = V("Club.ReputationScope.DisplayString"),
            Division = V("Club.Division.Name"),
            DivId = Int(V("Club.Division.UniqueId")),
            LeaguePos = V("Club.MainTeam.LeaguePositionString"),
            Manager = V("Club.MainTeam.Manager.Name"),
            ManagerId = Int(V("Club.MainTeam.Manager.UniqueId")),
            Captain = V("Club.MainTeam.Captain.Name"),
            CaptainId = Int(V("Club.MainTeam.Captain.UniqueId")),
            Tickets = Int(V("Club.SeasonTicketHolders")),
            StadiumName = V("Club.MainTeam.Stadium.Name"),
            StadiumId = Int(V("Club.MainTeam.Stadium.UniqueId")),
            Capacity = Int(V("Club.MainTeam.Stadium.TotalCapacity")),
            StadiumYear = V("Club.MainTeam.Stadium.YearBuilt"),
            Pitch = V("Club.MainTeam.Stadium.PitchDimensions"),
            City = V("Club.MainTeam.Stadium.City.Name"),
            Training = V("Club.TrainingFacilityRating.Description"),
            Youth = V("Club.YouthFacilityRating.Description"),
            Corporate = V("Club.CorporateFacilityRating.Description"),
            // the string description is usually empty, so ask all three ways
            Pitch2 = new[] { "Club.MainTeam.Stadium.PitchCondition.Description",
                             "Club.MainTeam.Stadium.PitchConditionString",
                             "Club.MainTeam.Stadium.PitchCondition" }
                .Select(V).FirstOrDefault(x => x.Length > 0 && !Regex.IsMatch(x, @"^\d+$")) ?? "",
            NextOpp = V("Club.MainTeam.NextFixture.TeamOpponent.Name"),
            NextOppId = Int(V("Club.MainTeam.NextFixture.TeamOpponent.Club.UniqueId")),
            NextComp = V("Club.MainTeam.NextFixture.Competition.ShortName") is { Length: > 0 } s
                ? s : V("Club.MainTeam.NextFixture.Competition.Name"),
            NextDate = Career.DateText(V("Club.MainTeam.NextFixture.FixtureDate")),
            NextTime = V("Club.MainTeam.NextFixture.KickoffTime"),
            NextStadium = V("Club.MainTeam.NextFixture.Stadium.Name"),
            NextStadiumId = Int(V("Club.MainTeam.NextFixture.Stadium.UniqueId")),
            NextCity = V("Club.MainTeam.NextFixture.Stadium.City.Name"),
            LastResult = V("Club.MainTeam.LastFixture.Result"),
            LastHome = V("Club.MainTeam.LastFixture.HomeTeam.Name"),
            LastAway = V("Club.MainTeam.LastFixture.AwayTeam.Name"),
            LastHomeId = Int(V("Club.MainTeam.LastFixture.HomeTeam.Club.UniqueId")),
            LastAwayId = Int(V("Club.MainTeam.LastFixture.AwayTeam.Club.UniqueId")),
            LastComp = V("Club.MainTeam.LastFixture.Competition.ShortName"),
            LastDate = Career.DateText(V("Club.MainTeam.LastFixture.FixtureDate")),
            LastStadium = V("Club.MainTeam.LastFixture.Stadium.Name"),
            LastStadiumId = Int(V("Club.MainTeam.LastFixture.Stadium.UniqueId")),
            LastAttendance = V("Club.MainTeam.LastFixture.Attendance"),
        };
        // Rejecting the record here, before any table lookups or list reads, means nothing further
        // down ever handles a club whose name is empty or whose ID is 0.
        if (d.Name.Length == 0 || d.Id == 0) { Once("noname", "Club page: FM has not delivered name/ID yet – waiting."); return null; }

        // stadium IDs FM leaves empty are looked up in the stadium table
        if (StadiumTable.Ready)
        {
            // Invariant culture keeps an ID such as 12345 as plain "12345", with no group
            // separator, whatever the user's locale is.
            string cid = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The club's own stadium is looked up by club ID only when the direct read gave 0.
            if (d.StadiumId == 0) d.StadiumId = Int(StadiumTable.OfClub(cid));
            // The home club ID of the next fixture is what narrows the next-match stadium lookup.
            // The last match uses LastHomeId in the same way.
            int nextOpp = Int(V("Club.MainTeam.NextFixture.HomeTeam.Club.UniqueId"));
            if (d.NextStadiumId == 0 && d.NextStadium.Length > 0)
                d.NextStadiumId = Int(StadiumTable.Named(d.NextStadium,
                    nextOpp.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            if (d.LastStadiumId == 0 && d.LastStadium.Length > 0)
                d.LastStadiumId = Int(StadiumTable.Named(d.LastStadium, d.LastHomeId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)));
            // The log key includes the club ID, so each club visited gets its own diagnostic line.
            Once("stad" + d.Id, $"Club page {d.Name}: stadium IDs own {d.StadiumId}, " +
                $"next match {d.NextStadiumId} ('{d.NextStadium}'), last {d.LastStadiumId} " +
                $"('{d.LastStadium}'); picture {(GraphicsIndex.Ready ? "index ready" : "index still loading")}.");
        }

        d.Facilities = ReadFacilities();
        d.FacesReady = FmFacesReady();
        // PitchCond keeps the numeric reading of the pitch condition, while Pitch2 above keeps
        // only a non-numeric text for it.
        d.PitchCond = Int(V("Club.MainTeam.Stadium.PitchCondition"));
        Once("facprobe" + d.Id, $"Club page {d.Name}: facility probes corporate " +
            $"'{d.Corporate}', pitch '{V("Club.MainTeam.Stadium.PitchCondition")}' / " +
            $"'{V("Club.MainTeam.Stadium.PitchCondition.Description")}' / " +
            $"'{V("Club.MainTeam.Stadium.PitchConditionString")}'.");
        // The facility list is logged only when at least one pair was read. Each pair is written
        // as name=value.
        if (d.Facilities.Count > 0)
            Once("fac" + d.Id, "Club page " + d.Name + ": facilities " +
                string.Join(", ", d.Facilities.Select(f => f.Item1 + "=" + f.Item2)) + ".");

        // An empty opponent name is taken to mean there is no next fixture.
        d.HasNext = d.NextOpp.Length > 0;
        // A club only counts as yours with a positive ID that matches either the game's current
        // manager club (which the career learns here, so it is asked first) or the career club.
        _mine = d.Id > 0 && (Int(PortalPage.OwnClub(V).Id) == d.Id
            || Int(Career.ManagerClubId) == d.Id);
        // Both counts are packed into one number: for example, 3 matches and 250 career games give
        // 3 * 100000 + 250 = 300250. The log key below includes this number, so the line is
        // written again whenever either count changes.
        d.Games = MatchCount() * 100000 + CareerGames();
        var pair = ClubPair();
        // ToHtmlStringRGB gives six hex digits without '#'. A red and white pair therefore appends
        // "FF0000FFFFFF", and a change of club colours yields a different key.
        d.Pref = PrefKey(d.Id) + ColorUtility.ToHtmlStringRGB(pair.Item1)
            + ColorUtility.ToHtmlStringRGB(pair.Item2);
        Once("games" + d.Id + d.Games, $"Club page {d.Name}: your club {(_mine ? "yes" : "no")} (game club " +
            $"'{V("game.GameCurrentManager.Club.UniqueId")}', career club '{Career.ManagerClubId}'), " +
            $"career {CareerGames()} (W/D/L '{V("game.GameCurrentManager.TotalGamesWon")}'/" +
            $"'{V("game.GameCurrentManager.TotalGamesDrawn")}'/" +
            $"'{V("game.GameCurrentManager.TotalGamesLost")}'), matches " +
            $"{string.Join(", ", GamePaths.Select(p => p.Replace("game.GameCurrentManager", "you")
                .Replace("Club.MainTeam.Manager", "coach") + "='" + V(p) + "'"))}.");
        // NextHome is true only when the next fixture's home club ID equals this club's ID.
        d.NextHome = Int(V("Club.MainTeam.NextFixture.HomeTeam.Club.UniqueId")) == d.Id;
        bool lastHome = d.LastHomeId == d.Id;
        string eH = V("Club.MainTeam.LastFixture.HomeExpectedGoals");
        string eA = V("Club.MainTeam.LastFixture.AwayExpectedGoals");
        // Expected goals are turned to this club's side: after an away game, AwayExpectedGoals
        // becomes LastXgFor. Both values must be present, otherwise the xG fields stay unset.
        if (eH.Length > 0 && eA.Length > 0)
        {
            d.LastXgFor = Dbl(lastHome ? eH : eA);
            d.LastXgAgainst = Dbl(lastHome ? eA : eH);
        }
        // The paths are tried in order. The first text longer than three characters wins, and the
        // break stops the later paths from replacing it.
        foreach (string p in new[] { "Human.HumanTeamNewsHeadline.Headline",
            "Human.HumanTeamNewsHeadline.Title", "Human.HumanTeamNewsHeadline.Subject" })
        {
            string text = V(p);
            if (text != null && text.Length > 3) { d.News = text; Once("news" + p, "Club page: message from " + p + "."); break; }
        }
        var top = new List<(string, string)>();
        // Each leader entry's key joins the localised label and the player name with '|'. Entries
        // with no player name are left out, so Top can hold fewer than three entries.
        foreach ((string key, string label) in new[]
        {
            ("TopGoalscorerPlayer", Loc.T("Tore", "Goals")),
            ("MostAssistsPlayer", Loc.T("Vorlagen", "Assists")),
            ("HighestAverageRatingPlayer", Loc.T("Ø Note", "Av. rating")),
        })
        {
            string p = V("Club.MainTeam." + key + ".Player.Name");
            string val = V("Club.MainTeam." + key + ".StatValue");
            // Only the average-rating value is passed through Career.Rating; goals and assists
            // keep their raw text.
            if (key == "HighestAverageRatingPlayer") val = Career.Rating(val);
            if (p.Length > 0) top.Add((label + "|" + p, val));
        }
        d.Top = top.ToArray();

        var hon = BindList.Values(_host, Honours);
        if (hon is not null)
        {
            // Index records the row's position in the feed, not in d.Titles, because rows with no
            // wins are skipped while i still advances.
            for (int i = 0; i < hon.Count; i++)
            {
                var r = hon[i];
                int n = Int(First(r, "Winners.Count"));
                if (n <= 0) continue;
                var t = new Title
                {
                    Name = First(r, "Competition.Name"),
                    Short = First(r, "Competition.ShortName"),
                    Id = Int(First(r, "Competition.UniqueId")),
                    Count = n,
                    Index = i,
                    Intl = First(r, "Competition.IsInternational").StartsWith("T", StringComparison.OrdinalIgnoreCase)
                           || First(r, "Competition.IsInternational") == "1",
                    Rep = Int(First(r, "Competition.Reputation")),
                    Trophy = TrophyType(new[] { First(r, "Competition.TrophyType"),
                                                 First(r, "Competition.Trophy") }),
                };
                if (Logged.Add("trophytype")) Plugin.Logger.LogInfo(
                    $"Club page: trophy kind from FM for {t.Name}: TrophyType " +
                    $"'{First(r, "Competition.TrophyType")}', Trophy '{First(r, "Competition.Trophy")}', " +
                    $"CompetitionType '{First(r, "Competition.CompetitionType")}' → " +
                    $"{(t.Trophy > 0 ? "stand-in picture " + t.Trophy : "not readable, estimated " + StandIn(t))}.");
                // a missing reputation is taken from the stored competition ranks
                if (t.Rep == 0 && PageMemory.CompRanks.TryGetValue(t.Id, out string? cr))
                    t.Rep = Int(cr.Split('|').ElementAtOrDefault(1));
                // Every run of four digits counts as a year. For example, "1998, 2004/05" gives
                // 1998 and 2004, so Last is 2004; when no year is found, Last is 0.
                var yrs = Regex.Matches(First(r, "Winners.Years"), @"\d{4}")
                    .Select(m => int.Parse(m.Value)).ToList();
                t.Last = yrs.Count > 0 ? yrs.Max() : 0;
                d.Titles.Add(t);
            }
        }
        var sq = BindList.Values(_host, Squad);
        if (sq is not null)
        {
            for (int i = 0; i < sq.Count; i++)
            {
                var r = sq[i];
                // Career appearances and goals take the larger of the club and league totals, so a
                // player whose club total is empty still shows the league figure.
                var p = new Person
                {
                    Name = First(r, "Name"),
                    Id = Int(First(r, "UniqueId")),
                    Pos = First(r, "BestPositionShortString"),
                    Number = First(r, "SquadNumber"),
                    Nation = Int(First(r, "Nation.UniqueId")),
                    Apps = Int(First(r, "Appearances")),
                    Goals = Int(First(r, "Goals")),
                    Assists = Int(First(r, "Assists")),
                    Clean = Int(First(r, "CleanSheets")),
                    Rating = Dbl(First(r, "AverageRating")),
                    Index = i,
                    CApps = Math.Max(Int(First(r, "TotalCareerClubAppearances")),
                                     Int(First(r, "TotalCareerLeagueAppearances"))),
                    CGoals = Math.Max(Int(First(r, "TotalCareerClubGoals")),
                                      Int(First(r, "TotalCareerLeagueGoals"))),
                    CClean = Int(First(r, "TotalCareerLeagueCleanSheets")),
                    CAst = Int(First(r, "TotalCareerLeagueAssists")),
                    CPotm = Int(First(r, "TotalCareerLeaguePlayerOfTheMatchAwards")),
                    CClubs = Int(First(r, "PlayerCareerClubCount")),
                    Top = First(r, "CareerMilestonesSummary.MostSignificantMilestoneString"),
                };
                // A nameless row is kept out of Squad, but if it has an ID it is still offered
                // below. Index stays the row's position in the feed.
                if (p.Name.Length > 0) d.Squad.Add(p);
                if (p.Id > 0)
                {
                    // Copying i into idx gives each lambda its own value. A for-loop variable is
                    // shared, so capturing i directly would make every closure see the final
                    // count.
                    int idx = i;
                    NewgenFaces.Offer(p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                      p.Name, () => Appearance(Squad, idx));
                }
            }
        }
        var st = BindList.Values(_host, Staff);
        if (st is not null)
        {
            for (int i = 0; i < st.Count; i++)
            {
                var r = st[i];
                var p = new Person
                {
                    Name = First(r, "Name"),
                    Id = Int(First(r, "UniqueId")),
                    Job = First(r, "JobString", "PrimaryClubJob.Name"),
                    Nation = Int(First(r, "Nation.UniqueId")),
                    Index = i,
                };
                if (p.Name.Length > 0) d.Staff.Add(p);
                if (p.Id > 0)
                {
                    // The same per-row copy is needed here, so that each staff appearance callback
                    // reads its own row.
                    int idx = i;
                    NewgenFaces.Offer(p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                      p.Name, () => Appearance(Staff, idx));
                }
            }
        }
        var fx = BindList.Values(_host, Fixtures);
        if (fx is not null)
        {
            for (int i = 0; i < fx.Count; i++)
            {
                var r = fx[i];
                // Home is decided by comparing club IDs. The opponent's ID and name are then taken
                // from whichever side is not this club.
                int ht = Int(First(r, "HomeTeam.Club.UniqueId"));
                int at = Int(First(r, "AwayTeam.Club.UniqueId"));
                var m = new Match
                {
                    Home = ht == d.Id,
                    Index = i,
                    Date = Career.DateText(First(r, "FixtureDate")),
                    Time = First(r, "KickoffTime"),
                    Comp = First(r, "Competition.ShortName"),
                };
                m.OppId = m.Home ? at : ht;
                m.Opp = m.Home ? First(r, "AwayTeam.Name") : First(r, "HomeTeam.Name");
                // The pattern accepts "2-1", "2 – 1" and "2:1". In an away game "3-1", the values
                // become For 1 and Against 3, and Result is stored as "1:3". A result with no
                // score leaves Played false.
                var sc = Regex.Match(First(r, "Result"), @"(\d+)\s*[-–:]\s*(\d+)");
                if (sc.Success)
                {
                    int gh = int.Parse(sc.Groups[1].Value), ga = int.Parse(sc.Groups[2].Value);
                    m.Played = true;
                    m.For = m.Home ? gh : ga;
                    m.Against = m.Home ? ga : gh;
                    m.Result = $"{m.For}:{m.Against}";
                }
                string eh = First(r, "HomeExpectedGoals"), ea = First(r, "AwayExpectedGoals");
                // Expected goals are kept only for played matches, and only when both values are
                // present, turned to this club's side as above.
                if (m.Played && eh.Length > 0 && ea.Length > 0)
                {
                    m.XgFor = Dbl(m.Home ? eh : ea);
                    m.XgAgainst = Dbl(m.Home ? ea : eh);
                }
                // Fixtures with no opponent name are dropped, while Index keeps the feed position.
                if (m.Opp.Length > 0) d.Fixtures.Add(m);
            }
        }
        var tb = BindList.Values(_host, Table);
        if (tb is not null)
        {
            for (int i = 0; i < tb.Count; i++)
            {
                var r = tb[i];
                var row = new TableRow
                {
                    Pos = Int(First(r, "LeaguePosition", "TablePosition")),
                    Name = First(r, "Team.Name"),
                    ClubId = Int(First(r, "Team.Club.UniqueId")),
                    Points = Int(First(r, "LeaguePoints", "Points")),
                    Gd = Int(First(r, "LeagueGoalDifference", "GoalDifference")),
                    Index = i,
                };
                // When neither position field gives a value, the row's 1-based place in the feed
                // is used instead: the third row gets 3.
                if (row.Pos == 0) row.Pos = i + 1;
                if (row.Name.Length > 0) d.Table.Add(row);
            }
        }
        // transfers – the IN side with the selling club, the OUT side with the buyer
        foreach ((BindList.Feed feed, List<Move> list, bool inSide) in new[]
            { (TransIn, d.In, true), (TransOut, d.Out, false) })
        {
            var tr = BindList.Values(_host, feed);
            // A missing feed skips only that side; the other direction is still read.
            if (tr is null) continue;
            for (int i = 0; i < tr.Count; i++)
            {
                var r = tr[i];
                var mv = new Move
                {
                    Name = First(r, "Person.Name", "Player.Name", "Name"),
                    Fee = Money(First(r, "FeeString", "Fee", "TransferFee")),
                    Club = First(r, inSide ? "SellingClub.Name" : "BuyingClub.Name"),
                    Index = i, In = inSide,
                    Id = Int(First(r, "Person.UniqueId", "Player.UniqueId")),
                };
                // Moves without a player name are dropped, while Index keeps their position in the
                // feed.
                if (mv.Name.Length > 0) list.Add(mv);
            }
        }
        return d;
    }

    // ------------------------------------------------------------------ build

    private static void Build(Data d)
    {
        // the dialog sits above the page and must go with it
        if (_edWin != null) { Hover.Modal.Remove(_edWin); _edWin = null; }
        // Old previews and all canvas children go first, so that rebuilding does not stack a
        // second page on the first.
        DropPreviews();
        _canvas.Clear();
        bool de = Plugin.German;
        // The sections are added in this order, so later ones are drawn above earlier ones where
        // they overlap. Editor comes last.
        ClubCard(d, de);
        Kits(d, de);
        News(d, de);
        DataHub(d, de);
        Head(d, de);
        Eleven(d, de);
        TableBox(d, de);
        StadiumBox(d, de);
        Titles(d, de);
        StaffBox(d, de);
        Transfers(d, de);
        Editor(d, de);
    }

    // ------------------------------------------------------------------ widgets

    private static VisualElement El(VisualElement? parent, float x, float y, float w, float h,
        string? cls = null)
    {
        // Ignoring picking lets pointer events pass through to elements beneath. A width or height
        // of 0 or less leaves that size unset in style.
        var v = new VisualElement { pickingMode = PickingMode.Ignore };
        if (cls is not null) v.AddToClassList(cls);
        v.style.position = Position.Absolute;
        v.style.left = x; v.style.top = y;
        if (w > 0) v.style.width = w;
        if (h > 0) v.style.height = h;
        parent?.Add(v);
        return v;
    }

    private static Label T(VisualElement? parent, string text, float x, float y, float size,
        Color colour, string font = "r", float w = 0f, TextAnchor align = TextAnchor.UpperLeft)
    {
        // A null text becomes an empty label, and rich text tags in the text are interpreted.
        var l = new Label { text = text ?? "", pickingMode = PickingMode.Ignore, enableRichText = true };
        l.AddToClassList("jm-co__t"); l.AddToClassList("jm-co--" + font);
        l.style.position = Position.Absolute; l.style.left = x; l.style.top = y;
        l.style.fontSize = size; l.style.color = colour;
        // A positive width clips overflowing text and ends it with an ellipsis. With width 0 the
        // label grows to fit its text.
        if (w > 0) { l.style.width = w; l.style.overflow = Overflow.Hidden;
            l.style.textOverflow = TextOverflow.Ellipsis; }
        l.style.unityTextAlign = align;
        parent?.Add(l); return l;
    }

    private static VisualElement Box(float x, float y, float w, float h, string? title,
        string? note = null, bool solid = false)
    {
        // Every box is parented to the shared _canvas. Solid boxes get a 6-pixel corner radius,
        // while other boxes stay square and get a 2-pixel gold strip along the top.
        var v = El(_canvas, x, y, w, h, "jm-co__box");
        v.style.backgroundColor = solid ? Solid : BoxBg;
        Round(v, solid ? 6 : 0);
        v.style.overflow = Overflow.Hidden;
        if (!solid && w > 0) El(v, 0, 0, w, 2, null).style.backgroundColor = Gold;
        if (title is not null)
        {
            // The title is upper-cased in every case. Solid boxes use a smaller gold heading, and
            // other boxes a larger cream one placed higher.
            if (solid) T(v, title.ToUpperInvariant(), 14, 9, 15, Gold, "bc");
            else T(v, title.ToUpperInvariant(), 14, 6, 19, Cream, "bc");
        }
        // The note is right-aligned within the box width minus 14 pixels on each side, so for w =
        // 300 its label is 272 pixels wide.
        if (note is not null) T(v, note, 14, solid ? 11 : 12, 12, Mu, w: w - 28, align: TextAnchor.UpperRight);
        return v;
    }

    // the box's first label is its heading; it gets the tooltip and the click handler
    private static void HeadLink(VisualElement box, string what, Action go)
    {
        // The search ends at the first Label child. In a box without a title, a note label would
        // become the head, and a box with no label at all is left unchanged.
        VisualElement? head = null;
        for (int i = 0; i < box.childCount && head is null; i++)
            if (box[i].TryCast<Label>() != null) head = box[i];
        if (head is null) return;
        head.tooltip = what;
        Hover.OnClick(head, go);
    }

    private static void Round(VisualElement e, float r)
    {
        // A chained assignment gives all four corners the same radius.
        e.style.borderTopLeftRadius = e.style.borderTopRightRadius =
            e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
    }

    private static void Border(VisualElement e, float w, Color c)
    {
        // All four sides receive the same width and colour.
        e.style.borderLeftWidth = e.style.borderRightWidth = e.style.borderBottomWidth = e.style.borderTopWidth = w;
        e.style.borderLeftColor = e.style.borderRightColor = e.style.borderBottomColor = e.style.borderTopColor = c;
    }

    private static void Pic(VisualElement e, Texture? tex, ScaleMode mode = ScaleMode.ScaleAndCrop)
    {
        if (tex == null) return;
        // A plain cast is tried first and TryCast second. The two null checks differ: the first
        // tests the reference, while Unity's == also treats a destroyed texture as null.
        Texture2D? t2 = tex as Texture2D ?? tex.TryCast<Texture2D>();
        if (t2 is not null && t2 != null) e.style.backgroundImage = new StyleBackground(t2);
        else if (tex.TryCast<RenderTexture>() is RenderTexture rt) e.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
        Mode(e, mode);
    }
}
