/*
 * Tests of the plug-in's club page, club colours and render check, run in the shared "game"
 * collection against FM screens the fixture shows. Each test shows a screen, drives the host with
 * clicks, pointer moves, keys, waits and frames, then checks the page's texts, the fixture's log
 * and resolved styles. The career's hidden statics are reached by reflection: read when the test
 * class is built, written back in Dispose. Config entries a test changes are bound to the
 * plug-in's own and set back in a finally. One test runs the game as two separate processes
 * sharing one folder.
 */
using System.Diagnostics;
using System.Reflection;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// The club page over FM's club screen (ClubOverview), the club colours (ClubColours, MatchColours) and the
// render check: club/first is your club (Redport FC), club/second another one with no staff and no facility
// tiles, club/match FM's line-up panel in a match.
[Collection("game")]
public class ClubTests(GameFixture game) : IDisposable
{
    // The page reads the save's name and your club into the career: each test hands back the career it found.
    static readonly string[] CareerState = { "_save", "_club", "_under", "_since" };
    /// <summary>
    /// Found by name in the plug-in's assembly, so renaming IxveVia.Career or these members fails
    /// at run time, not at build.
    /// </summary>
    readonly Type career = game.Host.Plugin.GetType().Assembly.GetType("IxveVia.Career");
    /// <summary>
    /// xUnit builds a new instance for each test, so this snapshot is taken afresh before every
    /// test.
    /// </summary>
    readonly object[] found = Found(game);

    /// <summary>
    /// Returns the four CareerState fields in array order, then ManagerClubId last; Dispose relies
    /// on that layout (indexes 0–3 fields, found[^1] the property).
    /// </summary>
    static object[] Found(GameFixture g)
    {
        var c = g.Host.Plugin.GetType().Assembly.GetType("IxveVia.Career");
        return CareerState.Select(f => c.GetField(f, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
            .Append(c.GetProperty("ManagerClubId").GetValue(null)).ToArray();
    }

    /// <summary>
    /// xUnit calls this after each test, passed or failed, so a test that changes the save or club
    /// cannot leak it into the next.
    /// </summary>
    public void Dispose()
    {
        for (int i = 0; i < CareerState.Length; i++) career.GetField(CareerState[i], BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, found[i]);
        career.GetProperty("ManagerClubId").SetValue(null, found[^1]);
    }

    /// <summary>
    /// A missing root gives an empty list, so Page is simply empty once jm-co is gone instead of
    /// throwing.
    /// </summary>
    List<string> Texts(VisualElement under) => under == null ? new() : All(under).OfType<TextElement>().Select(t => t.text).ToList();
    List<string> Page => Texts(game.Find("jm-co"));
    /// <summary>
    /// Both must hold: ClubSiteBlock at opacity exactly 0 and ClubHeader hidden; a missing element
    /// throws rather than giving false.
    /// </summary>
    bool FmPageHidden => game.Find("ClubSiteBlock").resolvedStyle.opacity == 0f && game.Find("ClubHeader").resolvedStyle.visibility == Visibility.Hidden;

    /// <summary>
    /// The NotNull check turns a missing element into a plain assertion failure; the three frames
    /// let the click's effects run before the caller looks.
    /// </summary>
    void Click(VisualElement e)
    {
        Assert.NotNull(e);
        var c = e.worldBound.center;
        game.Host.Click(c.x, c.y);
        game.Host.Frames(3);
    }

    /// <summary>
    /// Needs an exact match of the whole tooltip, newlines included; First throws when none
    /// matches.
    /// </summary>
    VisualElement Tip(string tip) => All(game.Find("jm-co")).First(e => e.tooltip == tip);

    [Fact]
    public void OwnClubPageStandsOverFmsScreenFilledFromFmsValues()
    {
        game.Show("club/first", 3);
        Assert.True(FmPageHidden);
        var page = Page;
        // Assert.Contains on a list compares whole strings, so link labels must include their <u>
        // markup as the label holds it.
        foreach (var t in new[] { "REDPORT FC", "Redport · England · founded 1889 · reputation National", "<u>Sam Keel</u>", "<u>Jon Rook</u>",
                     "Keel praises battling Reds after win", "Redport FC  2 – 1  Eastwick", "15:00", "TABLE", "Northgate", "+19",
                     "Eastwick · 1/3/2025", "HARBOUR PARK", "32,000", "Superb", "TITLES · 4", "LAST 2019", "STAFF · 2", "<u>Ian Moss</u>",
                     "Fitness Coach", "IN · 1", "<u>Ole Berg</u>", "£2.5M", "JON ROOK", "AL PENN", "BEN HALE" })
            Assert.Contains(t, page);
        // Assert.Contains on two strings is a substring test: only the start of the log line is
        // fixed.
        Assert.Contains("Club page Redport FC: your club yes (game club '501'", game.Log);
        Assert.Contains("Club page Redport FC: facilities Stadium=Good, Training=Superb, Youth=Adequate.", game.Log);
        Assert.Contains("jm-co__box", game.Dump());
        Assert.DoesNotContain("Warning:   IxveVia] Club page", game.Log);
    }

    [Fact]
    public void AnotherClubWithoutStaffReplacesThePage()
    {
        game.Show("club/first", 2);
        // Shown straight after your club, so this checks the page is rebuilt, not added beside the
        // old one.
        game.Show("club/second", 2.5f);
        var page = Page;
        Assert.Contains("NORTHGATE", page);
        Assert.DoesNotContain("REDPORT FC", page);
        Assert.Contains("STAFF", page);
        Assert.Contains("FM is still sending the staff …", page);
        Assert.Contains("No titles yet – or FM is still sending them.", page);
        Assert.Contains("Club page Northgate: your club no", game.Log);
        // The second club has no facility tile; the page logs it instead of failing.
        Assert.Contains("Club page: FM's tile #Facilities not there", game.Log);
        Assert.True(FmPageHidden);
    }

    [Fact]
    public void PageLinksOpenFmsPages()
    {
        game.Show("club/first", 2.5f);
        Click(Tip("Sam Keel"));
        game.Host.Wait(0.3f);
        Assert.Contains("Club page: click on Sam Keel.", game.Log);
        Assert.Contains("Navigation Sam Keel: FM link 0 invoked directly ('Sam Keel').", game.Log);
    }

    // Without the licence the editor shows only what it takes to get one; a second click closes it.
    [Fact]
    public void ClubCardEditorKeepsItsPaidPartsBehindTheLicence()
    {
        game.Show("club/first", 2.5f);
        var card = Tip("Redport Football Club\nClick: edit the card");
        Click(card);
        game.Host.Wait(0.5f);
        var page = Page;
        Assert.Contains("Sign in", page);
        Assert.Contains("The club card is built from the club's titles, free. Changing it belongs to the full version, as for the player cards.", page);
        // The predicate form fails if any text starts with COINS or is TONE, the editor's paid
        // sections.
        Assert.DoesNotContain(page, t => t.StartsWith("COINS") || t == "TONE");
        // Looked up again so the second click lands on whatever element carries the card's tooltip
        // now.
        Click(Tip("Redport Football Club\nClick: edit the card"));
        game.Host.Wait(0.5f);
        Assert.DoesNotContain("Sign in", Page);
    }

    [Fact]
    public void StaffRowShowsItsPopupWithFmsFacts()
    {
        game.Show("club/first", 2.5f);
        // A hover, not a click, opens the staff popup.
        var row = All(game.Find("jm-co")).OfType<TextElement>().First(t => t.text == "<u>Ian Moss</u>").worldBound.center;
        game.Host.Move(row.x, row.y);
        game.Host.Wait(0.5f);
        var pop = All(game.Find("jm-co")).First(e => e.ClassListContains("jm-co__staffpop"));
        // Texts that are only "?" are left out of the comparison.
        Assert.Equal(new[] { "Ian Moss", "Assistant Manager", "AGE", "52", "WAGE", "£9K p/w", "PERSONALITY", "Determined" }, Texts(pop).Where(t => t != "?"));
        // Moves the pointer off the row so the popup has to close.
        game.Host.Move(5, 1075);
        game.Host.Frames(3);
        Assert.DoesNotContain(All(game.Find("jm-co")), e => e.ClassListContains("jm-co__staffpop"));
    }

    // Your club's page as a save's first screen: the careers read in the background go to the save's card archive (a
    // player without a career list is given up). After a restart of the game, his profile, shown before any other
    // page, counts his seasons under you again. Both runs start the game afresh (stubs/Game) in a game folder of their own.
    [Fact]
    public void OwnSquadGoesToTheCardArchiveAndARestartKeepsYourClub()
    {
        // Both runs use this folder, so the second starts with the files the first left.
        var dir = Path.Combine(game.Dir, "restart");
        string Run(string screen)
        {
            // Output is read to the end before waiting, so a full output pipe cannot block the
            // child process while the test waits for it to exit.
            using var run = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Game.dll"), GameFixture.Screen(screen), dir]) { RedirectStandardOutput = true });
            var output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            return output;
        }
        var log = Run("club/first");
        Assert.Contains("Club page: save 'Club Career' read – page memory loading.", log);
        Assert.Contains("Club page: career Jon Rook read – 2 seasons, 1 milestones (all years)", log);
        Assert.Contains("Club page: career Al Penn read – 1 seasons, 0 milestones (all years)", log);
        // Ben Hale's career is never read, which is why the archive below must not name him.
        Assert.Contains("Club page: career Ben Hale not read (after 20 s)", log);
        Assert.Contains("Card archive: Jon Rook added (verein, tier 0, 2 seasons / 62 games under you, in the squad", log);
        Assert.Contains("Card archive: squad Redport FC – 2 cards kept, 0 careers still being read.", log);
        var text = File.ReadAllText(Path.Combine(dir, "home", "Documents", "Syralin", "Kartenarchiv", "Club Career", "archiv.json"));
        Assert.Contains("\"Club\": \"Redport FC\"", text);
        Assert.Contains("Al Penn", text);
        Assert.DoesNotContain("Ben Hale", text);
        // Same folder, new process: this is the restart, and the profile is its first page.
        log = Run("club/profile");
        Assert.Contains("Career: stint at Redport FC restored (since 0, 0 players).", log);
        // The newest screen dump by write time; Last throws if the run wrote none.
        var dump = new DirectoryInfo(Path.Combine(dir, "BepInEx", "IxveVia", "dumps")).GetFiles("screen-*").OrderBy(f => f.LastWriteTimeUtc).Last();
        Assert.Contains("tip=\"Redport FC · under you\"", File.ReadAllText(dump.FullName));
    }

    // "NurAkzent": the club's bars go anthracite with the club colour as their bottom line; switched off they stay.
    [Fact]
    public void ClubGradientsAreMutedOnlyWithNurAkzent()
    {
        // Binding the plug-in's section and key gives back the entry the plug-in already uses, so
        // setting Value here changes the plug-in's setting.
        var accent = game.Host.Plugin.Config.Bind("Vereinsfarben", "NurAkzent", true, "");
        try
        {
            accent.Value = false;
            game.Show("club/second", 1);
            // The element named Club must be an SIGradient, or the cast throws.
            var g = (SIGradient)game.Find("Club");
            Assert.Equal("1C4FA8", ColorUtility.ToHtmlStringRGB(g.m_startColour));
            accent.Value = true;
            // Gives the plug-in time to see the setting change before the colours are read again.
            game.Host.Wait(1);
            Assert.Equal(("2A2724", "1A1816"), (ColorUtility.ToHtmlStringRGB(g.m_startColour), ColorUtility.ToHtmlStringRGB(g.m_endColour)));
            Assert.Equal("1C4FA8", ColorUtility.ToHtmlStringRGB(g.resolvedStyle.borderBottomColor));
        }
        finally { accent.Value = true; }
    }

    // In a match FM's backgrounds are FM's, but the panels' club colours are muted; the page leaves with the club screen.
    [Fact]
    public void MatchMutesTheLineupPanelsClubColours()
    {
        game.Show("club/first", 2);
        game.Show("club/match", 1.5f);
        // FM's line-up panel is not the club screen, so the page must be gone.
        Assert.Null(game.Find("jm-co"));
        Assert.Contains("Match scene (TeamLineupPanel): skin leaves FM's backgrounds alone.", game.Log);
        Assert.Equal("3E466B", ColorUtility.ToHtmlStringRGB(game.Find("LineupBody").resolvedStyle.backgroundColor));
        Assert.Equal("2", game.Find("Background").resolvedStyle.borderTopWidth.ToString());
        Assert.Equal("40272B", ColorUtility.ToHtmlStringRGB(((SIGradient)game.Find("TeamBar")).m_startColour));
        // Leaving for an empty screen ends the match scene.
        game.Show("empty", 0.5f);
        Assert.Contains("Match scene over: skin colours again.", game.Log);
    }

    [Fact]
    public void RenderCheckLooksAtTheSeeThroughBoxes()
    {
        game.Show("club/first", 3.5f);
        Assert.Contains("Club page render check: remedy 'texfill' –", game.Log);
        // A regex, so the parentheses and the dot in 0.00 are escaped; it asks that none of the
        // nine see-through boxes lost its fill.
        Assert.Matches(@"Club page render check \(remedy 'texfill'\): 0 of 9 see-through boxes drawn without their fill – paper 0\.00", game.Log);
    }

    // A frame under 900×460 keeps FM's page, and F10 or the tiles setting take the page away and give FM's back.
    [Fact]
    public void PageGivesFmsScreenBackWhenItCannotOrMayNotStand()
    {
        // Bound the same way as the colour setting; reset to true in the finally.
        var tiles = game.Host.Plugin.Config.Bind("Karten", "KachelnImProfilkopf", true, "");
        try
        {
            game.Show("club/first", 1.5f);
            Assert.True(FmPageHidden);
            // The first F10 takes the page away at once, FM's block back at full opacity; the
            // second brings the page back after a wait.
            game.Host.Key(KeyCode.F10);
            Assert.Null(game.Find("jm-co"));
            Assert.Equal(1f, game.Find("ClubSiteBlock").resolvedStyle.opacity);
            game.Host.Key(KeyCode.F10);
            game.Host.Wait(1);
            Assert.True(FmPageHidden);
            tiles.Value = false;
            game.Host.Frames(2);
            Assert.Null(game.Find("jm-co"));
            Assert.Equal(Visibility.Visible, game.Find("ClubHeader").resolvedStyle.visibility);
            tiles.Value = true;
            // 880 is under the 900 width the page needs; the log's 880×1040 shows the height it
            // measured.
            game.Find("Card-frame").style.width = 880;
            game.Host.Wait(0.5f);
            Assert.Contains("Club page: not enough room (880×1040) – FM's page stays.", game.Log);
            Assert.Null(game.Find("jm-co"));
        }
        finally { tiles.Value = true; }
    }
}
