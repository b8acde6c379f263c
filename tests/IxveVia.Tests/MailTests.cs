/*
 * Drives the game host through the mail and news screens and checks what the skin lays over them.
 * It covers the paper and ink over a message, the F10 key that hands FM's view back, the still
 * shown during page turns, the team-report board, scouting rows and cards, key findings, and the
 * newspaper and article views. Each test loads a named screen with game.Show, finds elements by
 * name, and checks resolved styles or lines in game.Log. Clicks go to screen coordinates, so a
 * helper turns an element's world bounds into its centre point. Tests that press F10 press it
 * again in finally, so the skin is back on for the next test in the shared collection.
 */
using System.Text.Json.Nodes;
using SI.Bindable;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// Messages and news: the letter and board under FM's message, ink, names and crests, the still while
// FM turns pages, the team report, the scouting mail, key findings, the newspaper and the article.
[Collection("game")]
public class MailTests(GameFixture game)
{
    /// <summary>
    /// Re-read on every access, so each query sees the tree as it stands after the last wait or
    /// click rather than a snapshot.
    /// </summary>
    IEnumerable<VisualElement> Screen => All(game.Find("MainUIDocument"));

    /// <summary>
    /// Matches exact text and takes the first hit; with no match First throws, which fails the
    /// test.
    /// </summary>
    VisualElement Text(string text) => Screen.First(e => e is TextElement t && t.text == text);

    /// <summary>
    /// Counts by name across the whole document; used to prove overlay parts are absent (0) or
    /// present a set number of times.
    /// </summary>
    int Named(string name) => Screen.Count(e => e.name == name);

    /// <summary>
    /// Clicks the middle of the element's world bounds, so the element must be laid out where the
    /// host's click can reach it.
    /// </summary>
    void Click(VisualElement e) => game.Host.Click(e.worldBound.center.x, e.worldBound.center.y);

    [Fact]
    public void MessageLiesOnPaperWithItsTextsInInkAndCrestsBeforeClubAndNation()
    {
        // The 2.5 s wait gives the overlay time to build before the checks.
        game.Show("mail/letter", 2.5f);
        var pane = game.Find("PortalMessageBindingRoot");
        Assert.True(pane.ClassListContains("jm-msg"));
        // The sheet must be a direct child of the message pane, not just somewhere below it.
        Assert.Equal(pane, game.Find("jm-msg-sheet").hierarchy.parent);
        Assert.NotNull(game.Find("jm-msg-paper").resolvedStyle.backgroundImage.texture);
        var ink = (Label)game.Find("jm-ink");
        // FM's body stays in the tree at opacity 0; its text is shown through the ink label, link
        // markup included.
        Assert.Equal(0f, game.Find("BodyText").resolvedStyle.opacity);
        Assert.Contains("<link=0>Jan Example</link>", ink.text);
        var pics = Screen.Where(e => e.name == "jm-mail-pic").ToList();
        // Both pictures share the name jm-mail-pic; only the class tells crest from flag.
        Assert.Equal([true, true], new[] { pics[0].ClassListContains("jm-mail-crest"), pics[1].ClassListContains("jm-mail-flag") });
        // the crest sits before "Club C", the flag before "Netherlands"
        Assert.True(pics[0].worldBound.x < pics[1].worldBound.x);
    }

    [Fact]
    public void MessageWithEmptyBodyGetsThePaperAndNoInk()
    {
        // The full letter is shown first, so the empty one replaces an overlay that is already
        // built.
        game.Show("mail/letter");
        game.Show("mail/letter-empty", 2f);
        Assert.Equal(game.Find("PortalMessageBindingRoot"), game.Find("jm-msg-sheet").hierarchy.parent);
        // Summed so one assertion proves that both the ink and every picture are absent.
        Assert.Equal(0, Named("jm-ink") + Named("jm-mail-pic"));
        Assert.Contains("Message letter: paper 876x576 under FM's message.", game.Log);
    }

    [Fact]
    public void ThePaperFollowsTheTitleAndGoesWithF10()
    {
        game.Show("mail/letter", 2f);
        var title = game.Find("MessageTitle");
        // The rule sits 8 px below the title's bottom edge, rounded: a title ending at y 100.4
        // puts the rule at 108.
        Assert.Equal(MathF.Round(title.worldBound.yMax + 8f), game.Find("jm-msg-rule").worldBound.y);
        game.Host.Key(KeyCode.F10);
        try
        {
            // While the skin is off, the sheet is gone, the pane loses its class and FM's body is
            // fully opaque again.
            Assert.Null(game.Find("jm-msg-sheet"));
            Assert.False(game.Find("PortalMessageBindingRoot").ClassListContains("jm-msg"));
            Assert.Equal(1f, game.Find("BodyText").resolvedStyle.opacity);
            Assert.Equal(0, Named("jm-ink") + Named("jm-mail-pic"));
        }
        finally { game.Host.Key(KeyCode.F10); }
        // After the second F10 the overlay needs a moment to come back before the sheet can be
        // found again.
        game.Host.Wait(1f);
        Assert.NotNull(game.Find("jm-msg-sheet"));
    }

    [Fact]
    public void InkCopyFollowsFmsText()
    {
        game.Show("mail/letter", 2f);
        // FM's message changes under the open pane.
        ScreenValues.Set(JsonNode.Parse("""{ "message": { "Body": { "text": "Now <link=0>Jan Example</link> has signed.", "links": [ { "$type": "PersonReference", "UniqueId": 1001 } ] } } }"""));
        // The half-second wait lets the overlay pick up the changed value and copy the new text
        // into the ink.
        game.Host.Wait(0.5f);
        Assert.Equal("Now <link=0>Jan Example</link> has signed.", ((Label)game.Find("jm-ink")).text);
        // With the mouse on its link FM's text is drawn under ours; taking ours down gives it back whole.
        var body = game.Find("BodyText").worldBound;
        // Puts the pointer 40 px into the body, over the link, so FM's text is drawn under the ink
        // when F10 is pressed.
        game.Host.Move(body.x + 40, body.center.y);
        game.Host.Frames(3);
        game.Host.Key(KeyCode.F10);
        // Even after hovering the link, taking the skin down must leave the body fully opaque.
        try { Assert.Equal(1f, game.Find("BodyText").resolvedStyle.opacity); }
        finally { game.Host.Key(KeyCode.F10); game.Host.Move(900, 600); game.Host.Wait(1f); }
    }

    [Fact]
    public void PlayerNameInMailOpensFmsOwnPopupAndClickRunsFmsLink()
    {
        game.Show("mail/letter", 2f);
        // This point lies on the name link of the letter at this screen size; the 1.5 s wait lets
        // the popup open.
        game.Host.Move(240, 145);
        game.Host.Wait(1.5f);
        // The popup must be FM's own, parented to its floating root, not a copy built by the skin.
        Assert.Equal("floating-element-root", game.Find("PlayerPopupContent").hierarchy.parent.name);
        Assert.Contains("Mail names: FM's player popup built for Jan Example", game.Log);
        // The click must produce exactly one FM action: the body's link with index 0.
        Assert.Equal(["FM link invoked: #BodyText link 0"], Fm(() => game.Host.Click(240, 145)));
        // Moving the pointer away keeps the popup from lingering into the next test.
        game.Host.Move(900, 600);
        game.Host.Wait(0.5f);
    }

    // While FM turns the page (arc) after a click on the mail, a still of the settled mail lies over it,
    // then fades; without input nothing covers the mail.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StillCoversTheMailWhileFmTurnsThePage(bool clicked)
    {
        game.Show("mail/letter", 3f);
        // The click counts as input on the mail; without it no still is expected.
        if (clicked) game.Host.Click(600, 600);
        ((FlipView)game.Find("PortalMessagesFlipView")).ChangePage(1, FlipView.PageChangeKind.arc);
        // Checked before any frame passes, so the still must already exist when ChangePage
        // returns.
        Assert.Equal(clicked, game.Find("jm-mail-still") != null);
        // After 0.8 s the still has faded and been removed.
        game.Host.Wait(0.8f);
        Assert.Null(game.Find("jm-mail-still"));
    }

    [Fact]
    public void TeamReportIsDrawnAsBoardWhoseClicksGoToFm()
    {
        game.Show("mail/team-report", 3f);
        Assert.NotNull(game.Find("jm-msg-board"));
        var block = game.Find("TeamReportBlock");
        // Read from the inline style, so the hiding is the skin's setting on FM's block.
        Assert.Equal(Visibility.Hidden, block.style.visibility.value);
        Assert.Equal(Visibility.Visible, game.Find("jm-tr").resolvedStyle.visibility);
        // The log line sums up the ticket that was drawn, with its table and manager stub.
        Assert.Contains("Team report: drawn – ticket Club C v Club D (Example League, 15:00, stub TABLE 3rd : 7th / MANAGER Boss)", game.Log);
        Assert.Contains("watched Max Striker (key player)", game.Log);
        Assert.Equal(5, Named("jm-tr-note"));   // news, manager, players, strengths, weaknesses
        Assert.NotNull(game.Find("jm-np-paper").resolvedStyle.backgroundImage.texture);
        // Each board label forwards to exactly one FM action; the underlined names reach FM's link
        // with index 0.
        Assert.Equal(["FM button pressed: SeeMoreStrengths"], Fm(() => Click(Text("Show all ›"))));
        Assert.Equal(["FM link invoked: # link 0"], Fm(() => Click(Text("<u>Club D</u>"))));
        Assert.Equal(["FM link invoked: # link 0"], Fm(() => Click(Text("<u>Karl Boss</u>"))));
    }

    // FM's block changes size with the same report: the board is drawn again, its ticket unchanged.
    [Fact]
    public void TeamReportRedrawnOnResizeKeepsOneManagerOnTheTicket()
    {
        game.Show("mail/team-report", 3f);
        // Changing the block's height makes the board redraw for the same report.
        game.Find("TeamReportBlock").style.height = 700f;
        game.Host.Wait(1.5f);
        // Exactly one MANAGER label: a redraw must replace the ticket's content, not add to it.
        Assert.Equal(1, All(game.Find("jm-ticket")).Count(e => e is Label l && l.text == "MANAGER"));
    }

    [Fact]
    public void ScoutingMailRowsAndCardsPressFmsOwnControls()
    {
        game.Show("mail/scouting", 3f);
        // Two rows, and the injury and grade texts, come from the scouting screen's data.
        Assert.Equal(2, Named("jm-sm-row"));
        Assert.NotNull(Text("Injured"));
        Assert.NotNull(Text("B−"));
        // Switching to the cards view is the skin's own, so no FM action is expected.
        Assert.Empty(Fm(() => Click(Text("Cards"))));
        try
        {
            game.Host.Wait(1f);
            var card = Screen.First(e => e.name == "jm-sm-card");
            // Clicking a card's value range ticks FM's first check box and leaves the second
            // unticked.
            Click(All(card).First(e => e is Label l && l.text == "€4M - €6M"));
            game.Host.Wait(0.5f);
            Assert.True(((Toggle)game.Find("Check1")).value);
            Assert.False(((Toggle)game.Find("Check2")).value);
            Assert.Equal(["FM button pressed: ReportTabButton"], Fm(() => Click(Text("FM"))));
        }
        finally { Click(Text("List")); }
        // Once List is clicked in finally, the cards container must be display none after the 0.6
        // s switch.
        game.Host.Wait(0.6f);
        Assert.Equal(DisplayStyle.None, game.Find("jm-sm-cards").resolvedStyle.display);
    }

    [Fact]
    public void NameInKeyFindingsOpensThatPerson()
    {
        game.Show("mail/findings", 3f);
        Assert.Equal(2, Named("jm-kf"));
        var cover = Screen.Where(e => e.name == "jm-kf-name").ToList();
        // Each name cover lies at the same height as the finding text it covers.
        Assert.Equal(game.Find("FindingText1").worldBound.y, cover[0].worldBound.y);
        // The second cover forwards to the second finding's link.
        Assert.Equal(["FM link invoked: #FindingText2 link 0"], Fm(() => Click(cover[1])));
    }

    [Fact]
    public void SportsNewsCardBecomesANewspaper()
    {
        game.Show("mail/news-card", 2f);
        // The card keeps its place and full opacity; the newspaper look comes from a class and the
        // ink copy.
        Assert.True(game.Find("SportsNewsCard").ClassListContains("jm-np"));
        Assert.NotNull(Text("FOOTBALL DAILY"));
        Assert.Equal("Club C sign <color=#211D18>striker</color>", ((Label)game.Find("jm-ink")).text);
        Assert.Equal(1f, game.Find("SportsNewsCard").resolvedStyle.opacity);
        // A news card gets no full-page article.
        Assert.Null(game.Find("jm-na"));
    }

    [Fact]
    public void NewsItemBecomesAFullPageWhoseButtonsAreFms()
    {
        game.Show("mail/news-item", 3f);
        // A news item does not use the newspaper sheet; FM's content is hidden by opacity instead.
        Assert.Null(game.Find("jm-np-sheet"));
        Assert.Equal(0f, game.Find("CardContent").resolvedStyle.opacity);
        Assert.NotNull(Text("<line-height=45px>Club C complete signing of striker"));
        Assert.Equal(["FM button pressed: NewsSource"], Fm(() => Click(Text("Source: Example Times"))));
        Assert.Equal(["FM button pressed: CloseNews"], Fm(() => Click(Text("×"))));
    }

    [Fact]
    public void NewsItemWithoutBodyStaysANewspaper()
    {
        // The longer wait lets the article's time limit pass, so the fallback is logged and the
        // newspaper stays.
        game.Show("mail/news-empty", 4f);
        Assert.Null(game.Find("jm-na"));
        Assert.NotNull(game.Find("jm-np-sheet"));
        Assert.Contains("Newspaper article: FM's window stays (FM hat den Text nach 3 s nicht gefüllt)", game.Log);
    }
}
