using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;
using BepInEx.Logging;

namespace IxveVia;

/// The portal page. The inbox head is one card holding the date, the next-match headline, the
/// unread / tasks chips, and then the ticket, the opposition and the league side by side.
internal static partial class PortalPage
{
    /// A vertical gradient texture from colour stops, cached by its stops.
    static Texture2D VGrad(params (float, Color)[] stops)
    {
        // The key rounds positions to two decimals in the invariant culture, so stops that differ
        // by less than that share a texture.
        string key = string.Join(";", System.Linq.Enumerable.Select(stops,
            s => s.Item1.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ColorUtility.ToHtmlStringRGBA(s.Item2)));
        // A destroyed Unity texture compares equal to null, so it is rebuilt here rather than
        // handed back.
        Texture2D cached; if (VGrads.TryGetValue(key, out cached) && cached != null) return cached;
        Color32[] px = new Color32[128];
        for (int y = 0; y < 128; y++)
        {
            // Row 0 is the bottom row in Unity's pixel order, so stop 0 lands at the top and stop
            // 1 at the bottom.
            float t = 1f - y / 127f;
            // Picks the segment from stop i to stop i+1, never past the last pair. With stops at
            // 0, 0.5 and 1, t = 0.7 gives i = 1.
            int i = 0; while (i < stops.Length - 2 && t > stops[i + 1].Item1) i++;
            (float Item1, Color Item2) a = stops[i], b = stops[System.Math.Min(i + 1, stops.Length - 1)];
            // Two stops at the same position give u = 0 instead of dividing by zero. Clamp01 holds
            // the end colour above and below the outer stops. With one stop, a and b are the same
            // and the texture is flat. It needs at least one stop.
            float u = b.Item1 > a.Item1 ? Mathf.Clamp01((t - a.Item1) / (b.Item1 - a.Item1)) : 0f;
            px[y] = Color.Lerp(a.Item2, b.Item2, u);
        }
        Texture2D gradT = new Texture2D(1, 128, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        Texture2D grad = gradT;
        grad.wrapMode = TextureWrapMode.Clamp; grad.filterMode = FilterMode.Bilinear;
        grad.SetPixels32(px);
        // No mipmaps, and the pixel copy is released, so these textures can't be read back
        // afterwards.
        grad.Apply(false, true);
        VGrads[key] = grad;
        return grad;
    }

    /// A paper stack behind the box: a dark shadow and a sheet under it, each turned a little,
    /// inserted just before the box so they are drawn beneath it.
    static void Sheets(VisualElement box)
    {
        string[] l = ["jm-po-sheet", "jm-po-shadow"];
        var parent = box.hierarchy.parent; if (parent == null) return;
        // A repeat call drops the pair from the last call by name, so the stack never doubles; Q
        // removes only the first match of each name.
        foreach (string s in l) parent.Q(s)?.RemoveFromHierarchy();
        // These are read from the inline style, so the box must already have left, top, width and
        // height set inline, or the stack is placed from zeroes.
        float x = box.style.left.value.value, y = box.style.top.value.value, w = box.style.width.value.value, h = box.style.height.value.value;
        // The box's index is taken before the shadow and sheet exist.
        int at = parent.IndexOf(box);
        var shadow = El(parent, x + 3, y + 7, w, h); shadow.name = "jm-po-shadow";
        shadow.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.35f)); Round(shadow, 3f);
        shadow.style.rotate = new StyleRotate(new Rotate(new Angle(-0.7f)));
        var under = El(parent, x + 6, y + 4, w - 8, h - 2);
        under.name = "jm-po-sheet";
        Bg(under, VGrad((0f, new Color(0.8f, 0.77f, 0.7f)), (1f, new Color(0.72f, 0.69f, 0.62f))), false); Round(under, 1f);
        under.style.rotate = new StyleRotate(new Rotate(new Angle(+1.1f)));
        // They are taken out first so the inserts below place them just ahead of the box, whatever
        // position they were given when created.
        shadow.RemoveFromHierarchy(); under.RemoveFromHierarchy();
        // Inserting the sheet at the box's old index and then the shadow at the same index gives
        // the order shadow, sheet, box, so the box draws on top and the shadow lowest.
        parent.Insert(at, under); parent.Insert(at, shadow);
    }

    internal static Texture2D PaperFibres() => Noise();

    /// Fixed-seed speckle of fibres for the ticket, so it's the same every time.
    static Texture2D Noise()
    {
        if (_noise != null) return _noise;
        // Seed 27 gives the same speckle on every run.
        var rng = new System.Random(27); Color32[] px = new Color32[680 * 470];
        for (int i = 0; i < px.Length; i++)
        {
            int r = rng.Next(1000);
            // Of 1000 draws, 600 are fully clear, 360 are faint (alpha 10 to 31) and 40 are strong
            // (alpha 40 to 79).
            byte a = r < 600 ? (byte)0 : r < 960 ? (byte)(10 + rng.Next(22)) : (byte)(40 + rng.Next(40));
            px[i] = new Color32(92, 80, 62, a);
        }
        // point sampling, so the fibres don't smear to grey
        _noise = new Texture2D(680, 470, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
        _noise.SetPixels32(px); _noise.Apply(false, true);
        return _noise;
    }

    /// 3px dot grid.
    internal static Texture2D Dots()
    {
        if (_dots != null) return _dots;
        Color32[] px = new Color32[300 * 168];
        // One dot at the centre of every 3 by 3 cell, 100 by 56 dots in all.
        for (int y = 0; y < 168; y++) for (int x = 0; x < 300; x++)
            px[y * 300 + x] = (x % 3 == 1 && y % 3 == 1) ? new Color32(20, 17, 13, 70) : new Color32(20, 17, 13, 0);
        _dots = new Texture2D(300, 168, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
        _dots.SetPixels32(px); _dots.Apply(false, true);
        return _dots;
    }

    /// FM's own block colour (they colour these per tag), or null where it has no opinion.
    static Color? TagColourOf(VisualElement e)
    {
        if (e == null) return null;
        try
        {
            // resolvedStyle, not style. FM colours the tag through a stylesheet, so
            // the element's own inline style has nothing in it and reads back as transparent.
            Color c = e.resolvedStyle.color;
            Color.RGBToHSV(c, out _, out float s, out float v);
            string label = Txt(e);
            // At most 12 distinct labels are logged. HashSet.Add is false for a label already
            // seen, so each label is logged once.
            if (TagColourLogged.Count < 12 && TagColourLogged.Add(label))
                Plugin.Logger.LogInfo($"Portal inbox: FM's tag '{label}' has colour #{ColorUtility.ToHtmlStringRGB(c)} (saturation {s:0.00}).");
            // Only a clearly saturated, not too dark colour is taken as FM's. Anything greyish
            // lets the caller fall back to its own colour.
            if (s < 0.18f || v < 0.25f) return null;          // grey, near-white or near-black
            return new Color(c.r, c.g, c.b, 1f);
        }
        catch (System.Exception) { return null; }
    }

    /// FM's own word for the tag, in German when the tag is one we know.
    static string TagText(string tag, bool de) => de && Tags.TryGetValue(tag, out var t) ? t.Item1 : tag;

    /// The mail tag icon for the tag, or a generic one.
    static string TagIcon(string tag) => Tags.TryGetValue(tag, out var t) ? t.Item2 : "game-concepts-other_small";

    /// "Friday" → "FR.", or "FRIDAY" in English.
    static string DayShort(string fm, bool de)
    {
        // DeDays is indexed by the position found in EnDays, so the two arrays must stay in the
        // same order.
        int d = System.Array.FindIndex(EnDays,
                x => fm.StartsWith(x, System.StringComparison.OrdinalIgnoreCase));
        if (d < 0) return fm.ToUpperInvariant();
        return de ? DeDays[d] : EnDays[d].ToUpperInvariant();
    }

    /// "Friday, 8th of May 2026" → "FR. 8. MAI", or "FRIDAY 8 MAY" in English.
    static string DayHead(string fm, bool de)
    {
        var m = System.Text.RegularExpressions.Regex.Match(fm ?? "",
                @"^(\w{3})\w*\s+(\d{1,2})\w*\s+(\w{3})");
        if (!m.Success) return (fm ?? "").ToUpperInvariant();
        int month = System.Array.FindIndex(EnMonths,
                x => x.Equals(m.Groups[3].Value, System.StringComparison.OrdinalIgnoreCase));
        if (month < 0) return fm.ToUpperInvariant();
        // GetMonthName counts from 1, hence month + 1.
        string mon = (de ? DeC : EnC).DateTimeFormat.GetMonthName(month + 1).ToUpperInvariant();
        string wd = DayShort(m.Groups[1].Value, de);
        if (!de) return $"{wd} {m.Groups[2].Value} {mon}";
        return $"{wd} {m.Groups[2].Value}. {mon}";
    }

    /// "21m" → "vor 21 Minuten", or "21 minutes ago" in English.
    static string Age(string fm, bool de)
    {
        // Takes the first number and unit anywhere in the text, in either case, so "21m" and "21
        // M" both read as 21 minutes.
        var m = System.Text.RegularExpressions.Regex.Match(fm ?? "", @"(\d+)\s*([mhdw])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success) return fm ?? "";
        int n = int.Parse(m.Groups[1].Value);
        string u = m.Groups[2].Value.ToLowerInvariant();
        // The regex allows only m, h, d or w, so the default arm is always weeks.
        if (de) return "vor " + n + " " + (u switch { "m" => n == 1 ? "Minute" : "Minuten", "h" => n == 1 ? "Stunde" : "Stunden", "d" => n == 1 ? "Tag" : "Tagen", _ => n == 1 ? "Woche" : "Wochen" });
        return n + " " + (u switch { "m" => n == 1 ? "minute" : "minutes", "h" => n == 1 ? "hour" : "hours", "d" => n == 1 ? "day" : "days", _ => n == 1 ? "week" : "weeks" }) + " ago";
    }

    static string KindText(string k, bool de) => Kinds.TryGetValue(k, out var t) ? (de ? t.Item1 : t.Item2) : k.Replace('-', ' ');
    static string KindLetter(string k) => Kinds.TryGetValue(k, out var t) ? t.Item3.ToString() : "·";

    /// Read a scoreline out of FM's result text ("2 - 1", "2–1").
    static bool Score(string r, out int home, out int away)
    {
        home = away = 0;
        // The first number is home and the second away, with a hyphen or an en dash between them.
        var m = System.Text.RegularExpressions.Regex.Match(r ?? "", @"(\d+)\s*[-–]\s*(\d+)");
        if (!m.Success) return false;
        home = int.Parse(m.Groups[1].Value); away = int.Parse(m.Groups[2].Value); return true;
    }

    /// W / D / L for the managed club from one of his fixtures.
    static char Outcome(Fx f, out int ours, out int theirs)
    {
        ours = theirs = 0;
        if (!Score(f.Result, out int h, out int a)) return '?';
        // Only a venue starting with H counts as home. Any other venue is read the away way round.
        bool atHome = f.Venue.StartsWith("H", System.StringComparison.OrdinalIgnoreCase);
        ours = atHome ? h : a; theirs = atHome ? a : h;
        return ours > theirs ? 'W' : ours < theirs ? 'L' : 'D';
    }

    /// Whether the fixture is a friendly, in English or German.
    static bool Friendly(Fx f) =>
        f.Comp.Equals("FR", System.StringComparison.OrdinalIgnoreCase)
        || f.Comp.IndexOf("Friendl", System.StringComparison.OrdinalIgnoreCase) >= 0
        || f.Comp.IndexOf("Freundschaft", System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// The first unplayed fixture from today on.
    static Fx NextFx(Data d) => System.Linq.Enumerable.FirstOrDefault(d.Fixtures,
        f => !f.Played && (!d.Today.HasValue || !f.When.HasValue || f.When.Value >= d.Today.Value));

    /// Days from FM's today to the fixture, or -1 where either is unknown.
    static int DaysTo(Data d, Fx f)
    {
        if (!d.Today.HasValue || f == null || !f.When.HasValue) return -1;
        // Whole calendar days: 0 on match day and 1 for tomorrow, whatever the kickoff time.
        return (int)(f.When.Value.Date - d.Today.Value.Date).TotalDays;
    }

    /// The managed club's row in the league table.
    static Row MyRow(Data d) => System.Linq.Enumerable.FirstOrDefault(d.Table, r => r.Me);

    /// The managed club's two colours, read off the gradient under FM's navigation header, with a
    /// neutral pair until it's bound.
    static (Color, Color) ClubPair() { foreach (var g in Panels.FindAll("Gradients")) { if (!g.ClassListContains("navigation-header-gradient")) continue; var p = ClubColours.GradientUnder(g); if (p != null) return p.Value; } return (new Color(0.55f, 0.42f, 0.12f), new Color(0.20f, 0.180f, 0.16f)); }

    /// A run of W / D / L as coloured letter chips.
    static void FormChips(VisualElement parent, System.Collections.Generic.IEnumerable<char> form, float x, float y, bool de)
    {
        int i = 0;
        foreach (char c in form)
        {
            // Any letter but W or D, including the '?' of an unscored fixture, is drawn in the
            // loss colour.
            Color col = c == 'W' ? WinC : c == 'D' ? DrawC : LossC;
            // Chips step 29 px: 24 px wide plus a 5 px gap.
            var pill = El(parent, x + i * 29, y, 24, 24); Round(pill, 4f);
            pill.style.backgroundColor = new StyleColor(A(col, 0.20f));
            Border(pill, 1f, A(col, 0.60f));
            string letter = de ? (c == 'W' ? "S" : c == 'D' ? "U" : "N") : c.ToString();
            T(pill, letter, 0, 3, 14, col, "bc", 22, TextAnchor.UpperCenter);
            i++;
        }
    }

    /// One rounded chip; when on it is filled gold, otherwise outlined.
    static VisualElement Chip(VisualElement row, string text, bool on, System.Action click, string tip)
    {
        var label = new Label
        {
            text = text,
            pickingMode = PickingMode.Ignore,
            enableRichText = true
        };
        label.AddToClassList("jm-co__t");
        label.AddToClassList("jm-co--bcs");
        label.style.fontSize = 13;
        label.style.height = 24;
        label.style.paddingLeft = label.style.paddingRight = 10;
        label.style.marginRight = 6;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        Round(label, 12);
        Border(label, 1f, on ? Gold : A(Gold, 0.45f));
        label.style.backgroundColor = new StyleColor(on ? Gold : Color.clear);
        label.style.color = new StyleColor(on ? new Color(0.118f, 0.09f, 0.03f) : new Color(0.91f, 0.85f, 0.66f));
        if (click != null)
        {
            label.tooltip = tip; Hover.OnClick(label, click);
        }
        row.Add(label); return label;
    }

    /// A row laid out left to right.
    static VisualElement FlexRow(VisualElement parent, float x, float y, float w, float h)
    {
        var r = El(parent, x, y, w, h);
        r.style.flexDirection = FlexDirection.Row; r.style.alignItems = Align.Center;
        return r;
    }

    /// Everything the head writes about, joined, so the frame rebuilds it exactly when it did change.
    static string HeadKey(Data d, bool de)
    {
        Fx n = NextFx(d); Row my = MyRow(d);
        // A missing tab writes -1, so a tab that vanishes and one with zero messages give
        // different keys.
        return de + "|" + d.Today + "|" + (d.Tabs.Count > 3 ? d.Tabs[3].Count : -1) + "|" + (d.Tabs.Count > 2 ? d.Tabs[2].Count : -1)
            + "|" + (n?.Club) + "|" + (n?.Date) + "|" + (n?.Venue) + "|" + (n?.Comp) + "|" + PicKey(n?.Crest)
            + "|" + V("game.GameCurrentManager.Club.MainTeam.NextFixture.KickoffTime")
            + "|" + V("game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.Name")
            + "|" + V("game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.City.Name")
            + "|" + V("game.GameCurrentManager.Club.MainTeam.NextFixture.TeamOpponent.Club.UniqueId")
            + "|" + V("game.GameCurrentManager.Club.UniqueId") + "|" + V("game.GameCurrentManager.TotalGamesPlayed")
            + "|" + d.HasReport + "|" + d.Opp + "|" + d.OppVenue + "|" + d.OppDesc + "|" + d.Formation + "|" + new string(d.OppForm.ToArray()) + "|" + PicKey(d.OppCrest) + "|" + d.NoReport
            + "|" + d.League + "|" + my?.Pos + "|" + my?.Pts + "|" + my?.GD + "|" + my?.Pld + "|" + d.Table.Count
            + "|" + string.Join(",", System.Linq.Enumerable.Select(d.Fixtures, f => f.Result))
            + "|" + GraphicsIndex.Version + "|" + StadiumTable.Ready;
    }

    /// ONE card for the head of the page: the date, the next-match headline and the unread / tasks
    /// chips, then the kickoff ticket, the opposition and the league.
    static void Head(VisualElement box, Data d, bool de)
    {
        box.style.backgroundColor = new StyleColor(HeadBg);
        Bg(box, SkinPaper.Dark(), true); Round(box, 0);
        box.style.overflow = Overflow.Hidden;
        // a gold line at the foot
        box.style.borderBottomWidth = 2; box.style.borderBottomColor = new StyleColor(Gold);
        // The club's own colours across the top of the head, easing off downwards.
        var (clubA, clubB) = ClubPair();
        var tint = El(box, 0, 0, DW, 142);
        tint.style.backgroundImage = new StyleBackground(ClubOverview.Grad((0f, A(clubA, 0.30f)), (0.28f, A(clubB, 0.16f)), (0.46f, A(clubB, 0f)), (1f, A(clubB, 0f))));
        tint.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));

        // FM's OWN "Today". Never the session clock.
        Fx next = NextFx(d); int days = DaysTo(d, next);
        // A non-empty name from FM wins, then the fixture's club, then the opposition text.
        string opp = V("game.GameCurrentManager.Club.MainTeam.NextFixture.TeamOpponent.Name") is { Length: > 0 } l ? l : (next?.Club ?? d.Opp);
        string city = V("game.GameCurrentManager.Club.MainTeam.NextFixture.Stadium.City.Name");
        // The fixtures grid is a monthly page, so the nearest one can sit outside it: fall back to FM's
        // own kickoff time, then to the day named in the opposition's own text.
        bool hasNext = next != null || V("game.GameCurrentManager.Club.MainTeam.NextFixture.KickoffTime").Length > 0;
        // Only when no fixture date was usable.
        if (days < 0 && hasNext) days = DaysWord(d.OppWhen);
        // Without a next match the days are -1, so readers never see a stale count.
        NextOpp = hasNext ? opp ?? "" : ""; NextDays = hasNext ? days : -1;
        string comp = hasNext ? next?.Comp is { Length: > 0 } cp ? cp : V("game.GameCurrentManager.Club.MainTeam.NextFixture.Competition.Name") : "";
        NextComp = comp;

        if (d.Today != null) T(box, d.Today.Value.ToString(de ? "dddd, d. MMMM yyyy" : "dddd, d MMMM yyyy", de ? DeC : EnC).ToUpperInvariant(), 20, 16, 15, Gold, "bc", 420);
        // The headline: how long until the next match.
        string ribbon = !hasNext ? (de ? "KEIN SPIEL ANGESETZT" : "NO MATCH SCHEDULED")
            : days == 1 ? (de ? "MORGEN GEGEN " : "TOMORROW: ") + opp
            : days == 0 ? (string.IsNullOrEmpty(city) ? (de ? "SPIELTAG GEGEN " : "MATCH DAY: ") + opp : (de ? "SPIELTAG IN " : "MATCH DAY IN ") + city)
            : days > 1 ? (de ? $"NOCH {days} TAGE BIS {opp}" : $"{days} DAYS TO {opp}")
            : (de ? "NÄCHSTES SPIEL: " : "NEXT MATCH: ") + opp;
        // A long headline gets a smaller size.
        ribbon = ribbon.ToUpperInvariant();
        // "TOMORROW: " is 10 characters, so a 17-letter club makes 27 and drops to 30 px.
        // Headlines of 20 to 26 characters get 36 px, and 19 or fewer get 44 px.
        float size = ribbon.Length > 26 ? 30 : ribbon.Length > 19 ? 36 : 44;
        // A smaller size moves down by half the saved height: 30 px sits at 38 + 7 = 45.
        T(box, ribbon, 20, 38 + (44 - size) / 2, size, Tx, "bc", 430);
        // The unread / tasks chips below the headline, each opening its own tab in FM.
        var pillRow = FlexRow(box, 20, 96, 440, 26);
        // Tabs are found by their English label prefix, case-sensitive, so the chips appear only
        // when FM's tab labels start with these words.
        var unreadTab = System.Linq.Enumerable.FirstOrDefault(d.Tabs, t => t.Label.StartsWith("Unread", System.StringComparison.Ordinal));
        var taskTab = System.Linq.Enumerable.FirstOrDefault(d.Tabs, t => t.Label.StartsWith("Task", System.StringComparison.Ordinal));
        int taskN = taskTab?.Count ?? -1, unreadN = unreadTab?.Count ?? -1;
        if (unreadTab != null && unreadN >= 0)
            Chip(pillRow, (de ? "ungelesen " : "unread ") + "<b>" + unreadN.ToString() + "</b>", false, () => FmNav.Press("Ungelesen", unreadTab.Button), de ? "Ungelesene Nachrichten zeigen" : "Show unread messages");
        if (taskTab != null && taskN >= 0)
            Chip(pillRow, (de ? "Aufgaben " : "tasks ") + "<b>" + taskN.ToString() + "</b>", false, () => FmNav.Press("Aufgaben", taskTab.Button), de ? "Aufgaben zeigen" : "Show tasks");

        // Three columns split by thin lines: the ticket, the opposition and the league.
        Fill(box, 462, 16, 1, 110, Line);
        Ticket(box, d, de, next, days, opp);
        Fill(box, 970, 16, 1, 110, Line);
        Opposition(box, d, de, opp);
        Fill(box, 1392, 16, 1, 110, Line);
        League(box, d, de);
    }

    /// The managed club's name and id, remembered in the career once known; read through the
    /// portal's probes, or a page's own.
    internal static (string Name, string Id) OwnClub(Func<string, string> read = null)
    {
        read ??= V;
        string name = Bind.Plain(read("game.GameCurrentManager.Club.Name")) ?? "";
        string id = read("game.GameCurrentManager.Club.UniqueId");
        // The first name seen is kept in the career and never overwritten here.
        if (name.Length > 0 && string.IsNullOrEmpty(Career.ManagerClubName)) Career.ManagerClubName = name;
        if (Int(id) > 0 && string.IsNullOrEmpty(Career.ManagerClubId)) Career.ManagerClubId = id;
        // FM's live value wins. The remembered one covers the time before FM has bound it.
        return (name.Length > 0 ? name : Career.ManagerClubName ?? "",
                Int(id) > 0 ? id : Career.ManagerClubId ?? "");
    }
}
