/*
 * Checks the portal page that the skin lays over FM's portal. It covers which blocks exist, the
 * texts they take from FM's tiles, click forwarding, wheel scrolling of FM's mail list, the day
 * count in the head, and the hand-back when the overview is too small. Two weekly screens supply
 * different data. The tests read the result mostly through game.Dump's text, matching quoted label
 * texts and tip= tooltips. FM's tiles stay in place but hidden, because the blocks are filled from
 * them and forward clicks to their controls.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace IxveVia.Tests;

[Collection("game")]
public class PortalTests(GameFixture game)
{
    /// <summary>
    /// The FM tiles that the page replaces; both the hidden check and the handed-back check walk
    /// this same list.
    /// </summary>
    static readonly string[] Tiles = { "Messages", "ClubTeamReport", "DataHub", "TransferBudget", "WageBudget", "News", "FixtureSchedule", "LeagueTable", "Training" };

    [Fact]
    public void PagePutsEachBlockOverFmsPortalFilledFromItsTiles()
    {
        game.Show("portal/week1");
        var dump = game.Dump();
        // The trailing space after each block name keeps a name like #jm-po-head from matching a
        // longer name that starts the same way.
        foreach (var box in new[] { "head", "inbox", "paper", "fixtures", "table", "money", "week", "hub" })
            Assert.Contains("#jm-po-" + box + " ", dump);
        foreach (var text in new[] { "\"MONDAY, 12 AUGUST 2024\"", "\"5 DAYS TO RIVERSIDE FC\"", "\"Unread <b>2</b>\"", "\"SUN 11 AUGUST\"", "tip=\"Bid for your striker\"",
                                     "\"FOOTBALL DAILY\"", "\"Town sign young keeper\"", "\"2 - 1\" tip=\"Match report\"", "\"15:00\" tip=\"Match preview\"",
                                     "\"<u>Town</u>\" tip=\"Town\"", "\"£5M\"", "Today:</color> Tactics · Fitness and recovery\"", "\"Charts after competitive match 3\"" })
            Assert.Contains(text, dump);
        foreach (var tile in Tiles)
        {
            var e = game.Find(tile);
            // Opacity and visibility are read from the inline style, which shows the skin set
            // them.
            Assert.Equal(0f, e.style.opacity.value);
            Assert.Equal(Visibility.Hidden, e.style.visibility.value);
        }
    }

    [Fact]
    public void AWeekLaterWithAnEmptyInboxThePageIsDrawnAnew()
    {
        game.Show("portal/week2");
        var dump = game.Dump();
        foreach (var text in new[] { "\"MONDAY, 19 AUGUST 2024\"", "\"5 DAYS TO LAKESIDE\"", "\"All <b>0</b>\"", "\"No messages.\"", "\"Your analysts will report on Lakeside soon.\"",
                                     "\"Possession up\"", "\"1 - 1\" tip=\"Match report\"", "\"19:45\" tip=\"Match preview\"", "\"£4.2M\"" })
            Assert.Contains(text, dump);
        // This row is in week1's inbox only; its absence shows the page was drawn anew rather than
        // kept.
        Assert.DoesNotContain("Season objectives set", dump);
    }

    // Each block's click presses FM's own control behind it (x, y on the 1920×1080 screen).
    [Theory]
    [InlineData(200, 317, "Portal NewsItemButton: FM's button NewsItemButton invoked")]            // inbox row
    [InlineData(244, 239, "Portal UnreadMessagesButton: FM's button UnreadMessagesButton invoked")] // inbox filter chip
    [InlineData(134, 149, "Aufgaben: FM's button TaskMessagesButton invoked")]                    // head's tasks chip
    [InlineData(800, 315, "Portal NewsStory1: FM's button NewsStory1 invoked")]                    // lead story
    [InlineData(537, 690, "Fixtures: FM's button title-link-button invoked")]                     // fixtures title
    [InlineData(1464, 210, "Table: FM's button title-link-button invoked")]
    [InlineData(1700, 260, "Transfer budget: FM's button layout-tile-interaction-button invoked")]
    [InlineData(1816, 482, "Training: FM's button layout-tile-interaction-button invoked")]
    [InlineData(1700, 900, "Data Hub: FM's button layout-tile-interaction-button invoked")]
    [InlineData(1337, 65, "Opposition report: FM's button layout-tile-interaction-button invoked")]
    public void EachBlocksClickPressesFmsControl(float x, float y, string pressed)
    {
        game.Show("portal/week1");
        // Only log text written after this point is searched, so navigation lines from earlier
        // tests can't satisfy the check.
        var before = game.Log.Length;
        game.Host.Click(x, y);
        game.Host.Wait(0.2f);
        Assert.Contains("Navigation " + pressed, game.Log.Substring(before));
    }

    // The wheel (Unity's sign: up is positive; raw deltas over 20 count 120 a notch) moves FM's mail list
    // 70 px a notch while the pointer is over our inbox, kept within the list.
    [Theory]
    [InlineData(200, 500, -1f, 70f)]
    [InlineData(200, 500, -120f, 70f)]
    [InlineData(200, 500, -3f, 120f)]
    [InlineData(200, 500, 1f, 0f)]
    [InlineData(1000, 500, -1f, 0f)]
    public void WheelOverTheInboxScrollsFmsList(float x, float y, float scroll, float offset)
    {
        // Cases: -1 and -120 are each one notch down, 70 px; -3 is three notches, 210 px, held at
        // the list's end of 120; +1 scrolls up and stays at 0; x 1000 is outside the inbox, so
        // nothing moves.
        game.Show("portal/week1");
        game.Host.Move(x, y);
        HostLoop.Scroll(0, scroll);
        // One frame is enough for the offset to be applied.
        game.Host.Frames(1);
        Assert.Equal(offset, ((ScrollView)game.Find("MessagesList")).scrollOffset.y);
    }

    [Fact]
    public void ScrolledInboxShowsTheRowsLeftWithTheirDay()
    {
        game.Show("portal/week1");
        game.Host.Move(200, 500);
        HostLoop.Scroll(0, -1);
        game.Host.Wait(0.5f);
        var dump = game.Dump();
        // Cuts the dump from the inbox block up to the shadow block that follows it, so only the
        // inbox's rows are searched.
        var inbox = dump.Substring(dump.IndexOf("#jm-po-inbox"), dump.IndexOf("#jm-po-shadow") - dump.IndexOf("#jm-po-inbox"));
        Assert.DoesNotContain("Season objectives set", inbox);
        // The first row left borrows the day of the separator scrolled away above it.
        Assert.Matches("\"MON 12 AUGUST\".*\\n.*tip=\"Scout report ready\"", inbox);
    }

    // FM's date in its formats, and none: the head counts the days to the next unplayed fixture.
    [Theory]
    [InlineData("16.8.24", "TOMORROW: RIVERSIDE FC")]
    [InlineData("2024-8-17", "MATCH DAY IN TOWNSVILLE")]
    [InlineData("8/13/2024", "4 DAYS TO RIVERSIDE FC")]
    [InlineData("18/8/2024", "NEXT MATCH: RIVERSIDE FC")]
    [InlineData("", "NEXT MATCH: RIVERSIDE FC")]
    public void HeadCountsDaysFromFmsDate(string date, string ribbon)
    {
        // The short wait lets the date be replaced before the checks; the 1 s wait after the
        // change lets the head recount. Cases: 16 August is the day before the fixture and reads
        // TOMORROW, 17 August is match day, 13 August gives 4 days, and 18 August or an empty date
        // fall back to the plain NEXT MATCH wording.
        game.Show("portal/week1", 0.5f);
        ((TextElement)game.Find("Month")).text = date;
        game.Host.Wait(1f);
        Assert.Contains("\"" + ribbon + "\"", game.Dump());
    }

    [Fact]
    public void TooSmallOverviewHandsFmsTilesBack()
    {
        game.Show("portal/week1");
        Assert.NotNull(game.Find("jm-po"));
        // An 800 px wide overview leaves too little room, so the page is removed.
        game.Find("Overview").style.width = 800f;
        game.Host.Wait(0.5f);
        Assert.Null(game.Find("jm-po"));
        // The log quotes the size found, width first.
        Assert.Contains("Portal: not enough room (800×948)", game.Log);
        foreach (var tile in Tiles)
        {
            // Read from the resolved style: FM's tiles must actually show again, not merely lose
            // the inline style.
            Assert.Equal(1f, game.Find(tile).resolvedStyle.opacity);
            Assert.Equal(Visibility.Visible, game.Find(tile).resolvedStyle.visibility);
        }
    }
}
