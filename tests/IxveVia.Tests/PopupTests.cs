using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace IxveVia.Tests;

// The player popup: hovering a player in FM's list shows our card over FM's popup, its career lists and traits are
// read in the background, and FM's own tooltips come up under the card where a part of ours is hovered.
[Collection("game")]
public class PopupTests(GameFixture game)
{
    int Count(string text) => Regex.Matches(game.Log, Regex.Escape(text)).Count;

    // Hovers row i of the list and lets the card draw; gives FM's popup (the tooltip's content).
    VisualElement Hover(int row, float seconds = 2.5f)
    {
        game.Show("popup/list", 0.2f);
        game.Host.Move(100, 620 + 40 * row);
        game.Host.Wait(seconds);
        return game.Find("PlayerPreviewTooltip-" + row);
    }

    static VisualElement Text(VisualElement e, string text) => e is TextElement t && t.text == text ? e
        : Enumerable.Range(0, e.hierarchy.childCount).Select(i => Text(e.hierarchy[i], text)).FirstOrDefault(x => x != null);

    [Fact]
    public void HoveringAPlayerShowsTheCardInsteadOfFmsPopup()
    {
        var popup = Hover(0);
        var box = popup.Q("jm-hc");
        Assert.False(box.ClassListContains("jm-hp--loading"));
        Assert.Equal(0f, popup.Q("PlayerGrid-0").resolvedStyle.opacity);
        foreach (var t in new[] { "MILO BRANDT", "AM (C), ST (C)", "GER", "€4M - €6M", "APPS", "Pace", "16" })
            Assert.NotNull(Text(box, t));
        Assert.Contains("Player popup redrawn – Milo Brandt: 10 attributes", game.Log);
        // The next player: FM's popup for him replaces the first, and so does our card.
        game.Host.Move(100, 660);
        game.Host.Wait(1.5f);
        Assert.Null(popup.panel);
        var dump = game.Dump();
        Assert.Single(Regex.Matches(dump, "#jm-hc "));
        Assert.Contains("\"IVO LINDQVIST\"", dump);
    }

    [Fact]
    public void CareerListsAndTraitsAreReadInTheBackgroundAndKept()
    {
        var box = Hover(0, 3f).Q("jm-hc");
        Assert.Contains("Player popup Milo Brandt: career via FM's lists read – Seasons yes, milestones 1", game.Log);
        Assert.Contains("Player popup Milo Brandt: traits from FM's list – Shoots from distance, Runs with ball often", game.Log);
        Assert.Contains("Milestone filter: FM delivers player.CareerMilestones.MilestoneYearList without a page", game.Log);
        Assert.NotNull(Text(box, "TRAITS"));
        Assert.NotNull(Text(box, "Runs with ball often"));
        box = Hover(1, 3f).Q("jm-hc");
        Assert.Contains("Player popup Ivo Lindqvist: traits from FM's list – none", game.Log);
        Assert.Null(Text(box, "TRAITS"));
        // Hovered again, the kept answers draw at once: no hidden helpers are built to ask FM again.
        var popup = Hover(0, 0.3f);
        Assert.NotNull(Text(popup.Q("jm-hc"), "Shoots from distance"));
        Assert.Null(popup.Q("jm-hc-traits"));
        Assert.Null(popup.Q("jm-hc-lists"));
    }

    // A part of our card hovered: FM's element behind it is brought under the mouse (its tooltip comes up there),
    // and put back once the mouse leaves the card.
    [Theory]
    [InlineData("€4M - €6M", "ValueTile", true)]
    [InlineData("Acceleration", "PlayerAttributesBlock", false)]
    public void HoveringAPartOfTheCardBringsFmsElementUnderIt(string ours, string fm, bool tip)
    {
        var popup = Hover(0);
        var box = popup.Q("jm-hc");
        var tile = popup.Q(fm);
        var home = tile.worldBound;
        var m = Text(box, ours).hierarchy.parent.worldBound.center;
        game.Host.Move(m.x, m.y);
        game.Host.Wait(0.3f);
        // FM reacts to the pointer moving over its element, now under it.
        game.Host.Move(m.x + 2, m.y);
        Assert.True(tile.worldBound.Contains(new Vector2(m.x + 2, m.y)));
        Assert.Equal(PickingMode.Ignore, box.pickingMode);
        if (tip)
        {
            Assert.NotNull(game.Find("FmValueTip").panel);
            Assert.Contains("Popup: FM's tooltip for 'Value' under the card", game.Log);
        }
        game.Host.Move(1200, 300);
        game.Host.Frames(2);
        Assert.Equal(home, tile.worldBound);
        Assert.Equal(PickingMode.Position, box.pickingMode);
    }

    [Fact]
    public void APlayerFmHasNotSentShowsLoadingAndIsGivenUpAfterTenSeconds()
    {
        var popup = Hover(2, 1f);
        var box = popup.Q("jm-hc");
        Assert.True(box.ClassListContains("jm-hp--loading"));
        Assert.NotNull(Text(box, "Loading player …"));
        Assert.Contains("not one of the plugin's own popups – left as FM's", game.Log);
        game.Host.Wait(9.5f);
        Assert.Null(popup.Q("jm-hc"));
        Assert.Equal(1f, popup.Q("PlayerGrid-2").resolvedStyle.opacity);
        Assert.Contains("Popup: FM sent no player after 10 s (name '', 0 attributes)", game.Log);
    }

    [Fact]
    public void ToggleKeyHandsFmsPopupBackAndTheCardReturns()
    {
        var popup = Hover(0);
        game.Host.Key(KeyCode.F10);
        game.Host.Frames(2);
        Assert.Null(popup.Q("jm-hc"));
        Assert.Null(popup.Q("jm-hc-probes"));
        Assert.Equal(1f, popup.Q("PlayerGrid-0").resolvedStyle.opacity);
        game.Host.Key(KeyCode.F10);
        game.Host.Wait(1);
        Assert.NotNull(Text(popup.Q("jm-hc"), "MILO BRANDT"));
    }
}
