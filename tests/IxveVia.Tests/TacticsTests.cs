using System.Text.RegularExpressions;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// The tactics screen: player cards over FM's tiles on the widened pitch, their hover, swap and role pills, the
// Cards menu, the card layout of a crowded formation, FM's player list beside the pitch, and the cards switched off.
// Player 2011 (Nils Newboy) has no face in the pack (screens/tactics/graphics).
[Collection("game")]
public class TacticsTests(GameFixture game)
{
    void Click(VisualElement e) { var c = e.worldBound.center; game.Host.Click(c.x, c.y); game.Host.Wait(0.45f); }

    // An option of the Cards menu (opened first when it is shut), by its text.
    void Menu(string option)
    {
        if (game.Find("jm-tp-kmenu").resolvedStyle.display == DisplayStyle.None) Click(game.Find("jm-tp-kbtn"));
        Click(Find(game.Find("jm-tp-kmenu"), e => e is Label l && l.text == option).parent);
    }

    // One card's lines in the dump, found by the player's name on its band.
    static string Card(string dump, string name)
    {
        var lines = dump.Split('\n');
        int nm = Array.FindIndex(lines, l => l.Contains("#jm-tcd-nm") && l.Contains($"\"{name}\""));
        int at = Array.FindLastIndex(lines, nm, l => l.Contains("#jm-tcd .jm-tcd"));
        int end = Array.FindIndex(lines, at + 1, l => l.Contains("#jm-tcd .jm-tcd") || l.Length - l.TrimStart().Length <= lines[at].Length - lines[at].TrimStart().Length);
        return string.Join("\n", lines[at..(end < 0 ? lines.Length : end)]);
    }

    // x, y, width, height of an element's first dump line.
    static int[] Box(string line) => Regex.Match(line, @"\[(-?\d+),(-?\d+) (\d+)×(\d+)\]").Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();

    static string Line(string dump, string part) => dump.Split('\n').First(l => l.Contains(part));

    static readonly string[] Players = { "TOM KEEPER", "LARS LEFT", "BEN STONE", "OLE WALL", "RIK RIGHT", "MAX WING", "PAUL ENGINE", "KAI RUNNER", "ELI FLANK", "SAM STRIKER", "NILS NEWBOY" };

    [Fact]
    public void CardsShowConditionFeetMoraleStarsAndRoles()
    {
        game.Show("tactics/442", 2);
        var dump = game.Dump();
        Assert.Equal(11, Regex.Matches(dump, "#jm-tcd .jm-tcd ").Count);
        var ben = Card(dump, "BEN STONE");
        Assert.Equal(new[] { 101, 161 }, Box(ben)[2..]);
        Assert.Contains("#jm-tcd-pos .unity-text-element .unity-label .jm-tcd__pos \"D (C)\"", ben);
        Assert.Contains("#jm-tcd-nr .unity-text-element .unity-label .jm-tcd__nr \"3\"", ben);
        Assert.Contains(".jm-tcd__heart .scaling-icons-condition-level-4-size-small-16px .jm-tcd--good", ben);   // 88 %
        Assert.Contains("tip=\"Condition: 88%\\nMatch sharpness: 7/7 (bar)\"", ben);
        Assert.Contains("#jm-tcd-foot-left .jm-foot .jm-tcd__foot .special-icons-left-foot-size-xxl--128px--strength-strong .jm-v--yellow", ben);
        Assert.Contains(".jm-tcd__mood .scaling-icons-morale-happiness-3-size-small-16px-filled-false .jm-tcd--mid", ben);   // "Okay"
        Assert.Equal("max max max half minimum", string.Join(" ", Regex.Matches(ben, @"jm-tcd__star .fm-star-rating-star .ability-(\w+)").Select(m => m.Groups[1].Value)));
        Assert.Contains(".jm-tcd__rp--ip .jm-click [", ben);
        Assert.Contains("\"Centre-Back\"", ben);
        Assert.Contains("\"Stopper\"", ben);
        // FM's advice and an injury take the heart's place.
        Assert.Contains("#jm-tcd-mins .unity-text-element .unity-label .jm-tcd__mins \"60'\"", Card(dump, "OLE WALL"));
        Assert.Contains(".scaling-icons-condition-level-slightly-injured-size-small-16px .jm-tcd--mid", Card(dump, "KAI RUNNER"));
        Assert.Contains("Tactics card Tom Keeper (2001): photo from facepack 8×10", game.Log);
        Assert.Contains("Tactics card Nils Newboy (2011): FM shows no image", game.Log);
        // The seasons and milestones FM's lists give for the tile's player make his card's tier, as on his profile.
        game.Host.Wait(1);
        Assert.Contains("Tactics card Lars Left: career read via FM's lists (tile-path) – 2 seasons, 1 milestones", game.Log);
        // FM's tile stays in the layout under the card, unseen.
        Assert.Equal(0f, game.Find("DCL").hierarchy[0].resolvedStyle.opacity);
    }

    [Fact]
    public void CardsMenuSwitchesStatusStarsAndRolesOffAndOnOnEveryCard()
    {
        game.Show("tactics/442", 2);
        var parts = new[] { ("Condition, feet, morale", "#jm-tcd-st ", "KarteZustand"), ("Stars", "#jm-tcd-stars ", "KarteSterne"), ("Roles", "#jm-tcd-roles ", "KarteRollen") };
        foreach (var on in new[] { false, true })
        {
            foreach (var (option, _, _) in parts) Menu(option);
            var dump = game.Dump();
            foreach (var (_, part, key) in parts)
            {
                Assert.Contains($"{key} = {(on ? "true" : "false")}", game.Cfg);
                Assert.All(Players, p => Assert.Equal(!on, Line(Card(dump, p), part).TrimEnd().EndsWith("(hidden)")));
            }
        }
    }

    [Fact]
    public void HoveredCardComesToTheFrontAndItsSwapAndRolePillsPressFms()
    {
        game.Show("tactics/442", 2);
        var box = Box(Card(game.Dump(), "BEN STONE"));
        game.Host.Move(box[0] + 50, box[1] + 40);
        game.Host.Wait(0.3f);
        var dump = game.Dump();
        var ben = Card(dump, "BEN STONE");
        Assert.Contains("#jm-tcd .jm-tcd .jm-tcd--hov", ben);
        Assert.DoesNotContain("#jm-tcd .jm-tcd ", dump[dump.IndexOf(ben)..][ben.Length..].Split("#jm-tp-views")[0]);   // drawn last
        Assert.DoesNotContain("(hidden)", Line(ben, "#jm-tcd-swap "));
        Click(Find(Find(game.Find("jm-tcd-deck"), e => e.ClassListContains("jm-tcd--hov")), e => e.name == "jm-tcd-swap"));
        Assert.Contains("Tactics: substitution at Ben Stone – FM's player list opened from the table row.", game.Log);
        var hov = Find(game.Find("jm-tcd-deck"), e => e.ClassListContains("jm-tcd--hov"));
        Click(Find(hov, e => e is Label l && l.text == "Stopper").parent);
        Assert.Contains("Tactics: role 'Stopper' on the card – FM's role button pressed.", game.Log);
        game.Host.Move(1900, 1000);
        game.Host.Wait(0.3f);
        Assert.Null(Find(game.Find("jm-tcd-deck"), e => e.ClassListContains("jm-tcd--hov")));
        Assert.Contains("(hidden)", Line(Card(game.Dump(), "BEN STONE"), "#jm-tcd-swap "));
    }

    [Theory]
    [InlineData("Large", "Normal", 549, 118)]                    // 0.56 instead of 0.48, keeper in the middle
    [InlineData("Left of the goal", "In the middle", 6, 101)]    // keeper in the left lane
    public void CardsMenuChangesTheSizeAndTheKeepersPlace(string option, string back, int keeperX, int width)
    {
        game.Show("tactics/442", 2);
        Menu(option);
        var keeper = Box(Card(game.Dump(), "TOM KEEPER"));
        Menu(back);
        Assert.Equal(keeperX, keeper[0]);
        Assert.Equal(width, keeper[2]);
        Assert.Equal(new[] { 558, 101 }, Box(Card(game.Dump(), "TOM KEEPER")).Where((_, i) => i % 2 == 0));
    }

    [Fact]
    public void CrowdedFormationStepsACardAsideThenShrinksAllCards()
    {
        // No player list here: the pitch keeps FM's width (1020).
        game.Show("tactics/4231", 2);
        var dump = game.Dump();
        Assert.Equal(1020, Box(Line(dump, "#interactable-pitch-expanded "))[2]);
        var cards = Players.Select(p => Box(Card(dump, p))).ToList();
        // 0.46 instead of 0.48: the cards overlap, but each lies inside the pitch and none on another.
        Assert.All(cards, c => Assert.Equal(new[] { 97, 155 }, c[2..]));
        Assert.All(cards, c => Assert.InRange(c[0], 0, 1020 - 97));
        Assert.Equal(11, cards.Select(c => (c[0], c[1])).Distinct().Count());
        // The striker (Nils Newboy), over the AMC, steps half a lane (114) left of the middle lane (510).
        Assert.InRange(cards[10][0] + 48, 510 - 114 - 2, 510 - 114 + 2);
    }

    [Fact]
    public void CardsTakenUpAgainByARebuiltPitchLieWhereThisFormationWantsThem()
    {
        // The 4-2-3-1's cards wait while the 4-4-2 gets its own; when FM builds the 4-4-2's pitch anew, they are taken up again.
        game.Show("tactics/4231", 1);
        game.Show("tactics/442", 1);
        var first = Players.Select(p => Box(Card(game.Dump(), p))).ToList();
        game.Show("tactics/442", 1);
        var dump = game.Dump();
        Assert.Equal(first, Players.Select(p => Box(Card(dump, p))));
        Assert.Equal(new[] { 558, 653, 101, 161 }, Box(Card(dump, "TOM KEEPER")));
    }

    [Fact]
    public void PlayerListBesideThePitchHasFacesInItsRows()
    {
        game.Show("tactics/442", 2);
        var dump = game.Dump();
        Assert.Equal(704, Box(Line(dump, "#list-pane "))[2]);
        Assert.Equal(1216, Box(Line(dump, "#pitch-pane "))[2]);
        var heads = dump.Split('\n').Where(l => l.Contains(".streamed-table__header ")).ToList();
        Assert.Equal(new[] { false, false, true, false }, heads.Select(l => l.Contains("(hidden)")));   // Con is shown twice
        Assert.Equal(704 - 80 - 120, Box(heads[1])[2]);   // what Pos and Sharpness leave
        var faces = dump.Split('\n').Where(l => l.Contains("#jm-face .jm-face .jm-face--known .jm-face--row")).ToList();
        Assert.Equal(11, faces.Count);
        var files = dump[dump.IndexOf("#list-pane ")..].Split('\n').Where(l => l.Contains("#jm-face-file")).ToList();
        Assert.Equal(10, files.Count(l => !l.Contains("(hidden)")));   // all but Nils Newboy's
    }

    [Fact]
    public void SwitchingTheCardsOffGivesFmsTilesAndPageBack()
    {
        game.Show("tactics/442", 2);
        Menu("Off – FM’s tiles");
        game.Host.Wait(1);
        var dump = game.Dump();
        Assert.Contains("KartenGroesse = off", game.Cfg);
        Assert.DoesNotContain("#jm-tcd", dump);
        Assert.Equal(1f, game.Find("DCL").hierarchy[0].resolvedStyle.opacity);
        Assert.Equal(900, Box(Line(dump, "#list-pane "))[2]);
        Assert.Equal(1020, Box(Line(dump, "#pitch-pane "))[2]);
        Assert.DoesNotContain("(hidden)", Line(dump, "\"Con\""));
        Assert.Contains("Tactics page: cards off – FM's view briefly set to 'IP' and back to 'overview' so FM rebuilds its pitch.", game.Log);
        // Only the cards button stays, in FM's look at the pitch's lower left; through it the cards come back.
        Assert.Contains(".jm-tp-kbtn--fm", Line(dump, "#jm-tp-kbtn "));
        Menu("Normal");
        Assert.Contains("KartenGroesse = auto", game.Cfg);
        Assert.Equal(11, Regex.Matches(game.Dump(), "#jm-tcd .jm-tcd ").Count);
    }

    [Fact]
    public void FacelessCardGetsItsFaceFromFmsPopupOpenedOutOfSight()
    {
        // Jon Hidden (2020) has no pack face; his list row holds FM's player popup with his picture.
        game.Host.Move(1900, 1000);
        game.Show("tactics/preload", 0);
        VisualElement floating = null;
        for (int i = 0; i < 300 && floating == null; i++)
        {
            game.Host.Frames(1);
            if (game.Find("floating-element-root") is { } f && f.hierarchy.childCount > 0) floating = f;
        }
        Assert.Equal((Visibility.Hidden, 0f), (floating.resolvedStyle.visibility, floating.resolvedStyle.opacity));
        game.Host.Wait(0.5f);
        Assert.Contains("Taktikkarte: face of Jon Hidden (2020) via FM's invisible popup: read", game.Log);
        Assert.Contains("Tactics card Jon Hidden (2020): photo from FM image 16×20", game.Log);
        // FM's popup is closed again and the floating layer has its own look back.
        Assert.Equal((0, Visibility.Visible, 1f), (floating.hierarchy.childCount, floating.resolvedStyle.visibility, floating.resolvedStyle.opacity));
    }
}
