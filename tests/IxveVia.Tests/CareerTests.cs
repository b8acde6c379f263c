using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SI.Bindable;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// The plug-in's career state FM gives no value for on a profile alone: the save (FM names it in the player popup) and
// your club. The action runs in a save of its own with that club (a fresh career: no stint, every season at the club
// counts); leaving it gives back the save, the club and the start screen's last save as they were.
static class OwnCareer
{
    public static void Set(GameFixture game, string property, string value) =>
        game.Host.Plugin.GetType().Assembly.GetType("IxveVia.Career").GetProperty(property, BindingFlags.Public | BindingFlags.Static).SetValue(null, value);

    static string Get(GameFixture game, string property) =>
        (string)game.Host.Plugin.GetType().Assembly.GetType("IxveVia.Career").GetProperty(property, BindingFlags.Public | BindingFlags.Static).GetValue(null);

    public static void Run(GameFixture game, string club, Action act, string save = null)
    {
        var last = Path.Combine(game.Dir, "BepInEx", "IxveVia", "showcase", "last.json");
        var kept = File.Exists(last) ? File.ReadAllText(last) : null;
        var was = new[] { "SaveName", "ManagerClubName", "ManagerClubId" }.Select(p => Get(game, p)).ToArray();
        // Another save after a save: the career state starts afresh.
        Set(game, "SaveName", "Test Save");
        Set(game, "SaveName", save ?? "Test Save " + club);
        Set(game, "ManagerClubName", club ?? "");
        try { act(); }
        finally
        {
            Set(game, "SaveName", was[0]);
            Set(game, "ManagerClubName", was[1]);
            Set(game, "ManagerClubId", was[2]);
            if (kept != null) File.WriteAllText(last, kept); else if (File.Exists(last)) File.Delete(last);
        }
    }
}

// The career reader and evaluator (Career): the profile card's tier, coins, clubs and figures as they follow
// from the career FM binds, by the rules of the card.
[Collection("game")]
public class CareerTests(GameFixture game)
{
    string Text(string name) => (game.Find(name) as TextElement)?.text ?? "";
    string Tier => game.Find("jm-tier").resolvedStyle.display == DisplayStyle.None ? "" : Text("jm-tier");
    string Clubs => string.Join(",", All(game.Find("jm-clubs")).Where(e => e.ClassListContains("jm-card__clubwrap")).Select(e => e.tooltip));

    // Each coin as "name:tier", its name the tooltip's first line up to a colon.
    List<string> Coins => All(game.Find("jm-coins")).Where(e => e.ClassListContains("jm-coin"))
        .Select(e => e.tooltip.Split('\n')[0].Split(':')[0] + ":" + Regex.Match(e.tooltip, @"(Bronze|Silver|Gold|Elite) tier").Groups[1].Value).ToList();

    // The young forward's career (no coins of its own) with other milestones ("text@d/m/yyyy"), under another
    // name, on the header alone (or on another profile screen).
    void ShowCareerWith(string name, string milestones, string screen = "profile/keeper")
    {
        var v = JsonNode.Parse(File.ReadAllText(GameFixture.Screen("profile/forward/values.json")));
        v["person"]["Name"] = name;
        var list = new JsonArray();
        foreach (var m in milestones.Split(';'))
            list.Add(new JsonObject { ["MilestoneString"] = m.Split('@')[0], ["DateString"] = m.Split('@')[1] });
        v["person"]["CareerMilestones"]["MilestoneYearList"] = list;
        game.Host.Show(GameFixture.Screen(screen));
        ScreenValues.Set(v);
        game.Host.Wait(1.5f);
    }

    [Theory]
    [InlineData("forward", "", "Club C", "", "14")]
    [InlineData("keeper", "SILVER", "Club A,Club B,Club D,Club E",
        "Player of the year:Gold|Double:Gold|Career appearances:Silver|Clean sheets:Silver|Team of the season:Silver", "279")]
    public void TwoCareersGiveTwoCards(string who, string tier, string clubs, string coins, string apps)
    {
        game.Show("profile/" + who, 2);
        Assert.Equal(tier, Tier);
        Assert.Equal(clubs, Clubs);
        Assert.Equal(coins, string.Join("|", Coins));
        Assert.Equal(apps, Text("jm-stat-apps"));
    }

    [Fact]
    public void EmptySeasonTableGivesACardFromFmsTotals()
    {
        game.Show("profile/empty", 2);
        Assert.Contains("Career Sam Blank: season table empty – card from FM's totals (40 apps, 2 clubs).", game.Log);
        Assert.Equal(new[] { "40", "3", "4", "–" }, new[] { "apps", "goals", "assists", "avg" }.Select(s => Text("jm-stat-" + s)));
        Assert.Equal("", Clubs);
        Assert.Equal("no badges yet", All(game.Find("jm-coins")).OfType<Label>().Single().text);
    }

    // Titles: big competitions gold, middle ones silver, small ones bronze, one up from the third win; awards by kind.
    [Theory]
    [InlineData("Won the Example Champions League@20/5/2022", "Example Champions League:Gold")]
    [InlineData("Example Super Cup winners@20/8/2022", "Example Super Cup:Bronze")]
    [InlineData("Won the Example League@20/5/2022;Won the Example League@20/5/2023;Won the Example League@20/5/2024", "Example League (3×):Gold")]
    [InlineData("Example League Young Player of the Year@1/6/2022", "Young player:Silver")]
    [InlineData("Example League Top Goalscorer@1/6/2022", "Top scorer:Gold")]
    [InlineData("Won the Example League@20/5/2022;Example Cup winners@27/5/2022", "Double:Gold")]
    public void MilestonesGiveTheirCoins(string milestones, string coin)
    {
        ShowCareerWith("Rule Forward " + Math.Abs(milestones.GetHashCode()), milestones);
        Assert.True(Coins.Contains(coin), string.Join("|", Coins));
    }

    [Theory]
    [InlineData("Example League Top Goalscorer@1/6/2022;Example League Player of the Year@1/6/2022;Won the Example League@20/5/2022", "SILVER")]
    [InlineData("Example League Top Goalscorer@1/6/2022;Example League Player of the Year@1/6/2022;Won the Example Champions League@20/5/2023", "GOLD")]
    public void TierNeedsThreeCoinsAtIt(string milestones, string tier)
    {
        ShowCareerWith("Tier Forward " + tier, milestones);
        Assert.Equal(tier, Tier);
    }

    // "What counts: mine": only the seasons at your club count, and a player who has left it is your ex-player.
    [Fact]
    public void MineCountsOnlyTheSeasonsUnderYou()
    {
        var scope = game.Host.Plugin.Config.Bind("Karten", "WasZaehlt", "career", "");
        try
        {
            scope.Value = "mine";
            OwnCareer.Run(game, "Club B", () =>
            {
                game.Show("profile/forward", 0.5f);
                ScreenValues.Load(GameFixture.Screen("profile/keeper/values.json"));
                game.Host.Wait(1.5f);
                Assert.Equal("108", Text("jm-stat-apps"));
                Assert.Equal("Club B · under you", Clubs);
                Assert.Equal("EX-PLAYER · 3 SEASONS UNDER YOU", Text("jm-nick"));
            });
        }
        finally { scope.Value = "career"; }
    }

    // An upgrade seen between two visits of a profile is logged by its events; at another club than yours it waits.
    [Theory]
    [InlineData("Club C", "")]
    [InlineData("Club B", " – waiting for the button in the card editor (not at your club)")]
    public void AnUpgradeBetweenTwoVisitsIsLoggedByItsEvents(string yours, string waits)
    {
        OwnCareer.Run(game, yours, () =>
        {
            ShowCareerWith("Up Forward", "Made his professional debut@17/8/2024", "profile/forward");
            ShowCareerWith("Up Forward", "Example League Top Goalscorer@1/6/2022;Example League Player of the Year@1/6/2022;Won the Example League@20/5/2022", "profile/forward");
            Assert.Contains("Upgrade Up Forward: tier 0→2, foil ember, foil stars, badge a:player 0→3, badge a:scorer 0→3" + waits + "\n", game.Log);
        });
    }
}
