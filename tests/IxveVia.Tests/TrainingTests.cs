/*
 * Drives one game through training screens and mails, and judges the drawn overlays by searching a
 * text dump of the element tree, the plugin's log and the resolved styles of named elements. Order
 * of Show calls matters in some tests: the page is shown before the mail so the mail can find the
 * rating the board noted, and the first player before the second to prove the header is replaced
 * rather than kept. Some tests edit the screen's values JSON through ScreenValues.Set or flip the
 * tiles setting, then wait for the redraw. Classes in the "game" collection are run one at a time
 * by xUnit, so these steps never interleave with another test's.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// The training page with its board, and the staff mails: training report, fitness test, injury sheet, focus,
// photo frames behind a mail's sections, player and team of the week, careers read for the previews.
[Collection("game")]
public class TrainingTests(GameFixture game)
{
    /// <summary>
    /// Counts elements with exactly this name anywhere under MainUIDocument; the training-page
    /// tests expect 2 while the header and board are drawn (one jm-tp, one jm-tb) and 0 once FM's
    /// page is given back.
    /// </summary>
    int Named(string name) => All(game.Find("MainUIDocument")).Count(e => e.name == name);

    /// <summary>
    /// The pattern is a regex, so a trailing space, as in "#jm-ft-card ", keeps longer names that
    /// share the prefix from being counted.
    /// </summary>
    static int Count(string dump, string pattern) => Regex.Matches(dump, pattern).Count;

    [Fact]
    public void TrainingPageHeaderIsRedrawnAndTheBoardCoversFmsAttributes()
    {
        game.Show("training/page", 2f);
        var dump = game.Dump();
        Assert.Contains(".jm-tp__name \"9. Jan Example\"", dump);
        Assert.Contains(".jm-tp__chip .jm-tp__chip--good", dump);
        Assert.Contains(".jm-tp__field-text \"Finishing\"", dump);
        Assert.Contains("#jm-tb-attr-role .unity-text-element .unity-label .jm-tb__note \"Role: Advanced Forward\"", dump);
        Assert.Contains(".jm-tb__attr-val .jm-v--green \"15\"", dump);
        // Regex "." does not match a newline, so the focus class and "Composure" must sit on two
        // consecutive lines of the dump.
        Assert.Matches("jm-tb__attr--focus.*\\n.*\"Composure\"", dump);
        Assert.Contains("\"Shoots from distance\"", dump);
        // FM's header texts and attribute list go under; the picture stays.
        Assert.Equal([0f, 0f, 1f], new[] { "squad-number", "Attributes", "thumbnails-alt-person-picture" }.Select(n => game.Find(n).resolvedStyle.opacity));
        // The first child of "frame" is narrowed to 27% while the board is drawn; the F10 test
        // expects it back at 30% once FM's page returns.
        Assert.Equal(Length.Percent(27f), game.Find("frame").hierarchy[0].style.width.value);
        Assert.Contains("Training page redrawn: header yes, board yes", game.Log);
    }

    // The second player's rating is written with a German comma: it is still the chip and a week of form.
    [Fact]
    public void SecondPlayerWithGermanRatingGetsTheChipAndHisForm()
    {
        game.Show("training/page", 1f);
        // Shown straight after the first player, so the final check that "Jan Example" is gone
        // proves the header was redrawn for the new player.
        game.Show("training/page-second", 2f);
        var dump = game.Dump();
        Assert.Contains(".jm-tp__chip .jm-tp__chip--mid", dump);
        // The chip keeps FM's text "6,85" as written, while the form note below shows the same
        // value read as 6.85, the comma taken as the decimal point.
        Assert.Contains(".jm-tp__chip-text \"6,85\"", dump);
        Assert.Contains(".jm-tb__note \"last 1 wk. · avg 6.85\"", dump);
        Assert.Contains(".jm-tb__empty \"No traits\"", dump);
        Assert.DoesNotContain("Jan Example", dump);
    }

    // F10 and the tiles setting give FM's page back; F10 again draws it anew.
    [Fact]
    public void TrainingPageGoesWithF10AndTheTilesSetting()
    {
        // Binding with a default of true returns the entry the plugin reads; the finally block
        // sets it back to true so the following tests in the collection still get the tiles.
        var tiles = game.Host.Plugin.Config.Bind("Karten", "KachelnImProfilkopf", true, "");
        game.Show("training/page", 1.5f);
        try
        {
            // One F10 removes both overlays and undoes the page changes: squad number opaque again
            // and the frame back to 30%.
            game.Host.Key(KeyCode.F10);
            Assert.Equal(0, Named("jm-tp") + Named("jm-tb"));
            Assert.Equal(1f, game.Find("squad-number").resolvedStyle.opacity);
            Assert.Equal(Length.Percent(30f), game.Find("frame").hierarchy[0].style.width.value);
            // The second F10 needs the half-second wait before both overlays are counted again.
            game.Host.Key(KeyCode.F10);
            game.Host.Wait(0.5f);
            Assert.Equal(2, Named("jm-tp") + Named("jm-tb"));
            // Turning the setting off is enough to remove both overlays within two frames, with
            // FM's attribute list shown again.
            tiles.Value = false;
            game.Host.Frames(2);
            Assert.Equal(0, Named("jm-tp") + Named("jm-tb"));
            Assert.Equal(1f, game.Find("Attributes").resolvedStyle.opacity);
        }
        finally { tiles.Value = true; }
    }

    [Fact]
    public void TrainingReportMailIsACardWithAttributesFormAndTheCoachsWords()
    {
        game.Show("training/mail", 2.5f);
        var dump = game.Dump();
        Assert.Contains(".jm-tm__name \"Jan Example\"", dump);
        Assert.Contains(".jm-tm__sub \"ST · 24 years\"", dump);
        Assert.Contains("\"6.90\" tip=\"FM's training rating this week\"", dump);
        // FM's rows read from its table: two groups titled by their own heads.
        Assert.Matches("\"TECHNICAL\".*\\n.*\\n.*\"Finishing\".*\\n.*jm-tm__av--green \"15\"", dump);
        Assert.Matches("\"MENTAL\".*\\n.*\\n.*\"Composure\"", dump);
        // The body's complaint marks the in-possession field.
        Assert.Contains(".jm-tm__warn \"In possession role: he feels it is not beneficial\"", dump);
        Assert.Matches("jm-tm__field--hot.*\\n.*\"IN POSSESSION ROLE\"", dump);
        // The log counts 3 attributes: the rows read from FM's table under both groups.
        Assert.Contains("Training mail: card for 'Jan Example' – rating 6.90, 3 attributes", game.Log);
        var name = All(game.Find("jm-tm")).OfType<Label>().First(l => l.ClassListContains("jm-tm__name")).worldBound;
        // The click lands on the centre of the name label's world bounds, and exactly one FM link
        // call is expected from it.
        Assert.Equal(["FM link invoked: # link 0"], Fm(() => game.Host.Click(name.center.x, name.center.y)));
    }

    // A click on a card field opens FM's dropdown copy laid over it; FM's changed value rebuilds the card.
    [Fact]
    public void CardFieldOpensFmsDropdownAndItsNewValueRebuildsTheCard()
    {
        game.Show("training/mail", 3f);
        // Picks the card field whose labels include "Advanced Forward"; the log checked later
        // calls this field 'ip'.
        var field = All(game.Find("jm-tm")).First(e => e.ClassListContains("jm-tm__fv") && All(e).OfType<Label>().Any(l => l.text == "Advanced Forward")).worldBound;
        Assert.Equal(["FM dropdown opened: TrainingPositionDropdown"], Fm(() => { game.Host.Click(field.center.x, field.center.y); game.Host.Wait(1f); }));
        // The new value goes into the screen's values JSON, at the in-possession row's
        // DisplayValue, rather than through the dropdown itself.
        var values = JsonNode.Parse(File.ReadAllText(GameFixture.Screen("training/mail/values.json")));
        values["person"]["PlayerTraining"]["TrainingPosition"]["NewPositionAndRoleRow"]["DisplayValue"] = "Deep Forward";
        ScreenValues.Set(values);
        ((SIDropdown)game.Find("TrainingPositionDropdown")).HideDropdown();
        game.Host.Wait(1f);
        Assert.Contains("Training mail: 'ip' changed in FM's list from 'Advanced Forward' to 'Deep Forward'.", game.Log);
        Assert.Contains(".jm-tm__fvt \"Deep Forward\"", game.Dump());
    }

    [Fact]
    public void HoverOnTheCardsNameBringsFmsPlayerPopup()
    {
        game.Show("training/mail", 3f);
        var name = All(game.Find("jm-tm")).OfType<Label>().First(l => l.ClassListContains("jm-tm__name")).worldBound;
        game.Host.Move(name.center.x, name.center.y);
        // The second move, one pixel on, still lies over the name, giving a further pointer move
        // on the same label.
        game.Host.Move(name.center.x + 1, name.center.y);
        game.Host.Wait(0.5f);
        // FM's popup counts as opened only if it is hung under floating-element-root.
        Assert.Equal("floating-element-root", game.Find("PlayerPopupContent").hierarchy.parent.name);
        Assert.Equal("Jan Example", ((SIText)game.Find("PopupName")).text);
        // The pointer is moved off the card and given time, so the popup is not left open for the
        // tests that follow.
        game.Host.Move(1800, 1000);
        game.Host.Wait(0.5f);
    }

    // The board notes the rating under the player's name without FM's "9. "; the mail finds that week.
    [Fact]
    public void TrainingMailShowsTheFormTheBoardNoted()
    {
        game.Show("training/page", 1.5f);
        game.Show("training/mail", 2.5f);
        // The tooltip carries the 7.62 the board noted; the class ends in a single digit, so any
        // rating band is accepted.
        Assert.Matches("jm-tm__week .jm-tm--r\\d tip=\"7.62\"", game.Dump());
    }

    [Fact]
    public void FitnessTestMailIsOneNotePerPlayerWithItsVerdict()
    {
        game.Show("training/fitness", 2f);
        var dump = game.Dump();
        // Two cards, one per player, matching the counts of one Ready and one Monitor.
        Assert.Equal(2, Count(dump, "#jm-ft-card "));
        Assert.Contains(".jm-ft-count__t \"1 Ready\"", dump);
        Assert.Contains(".jm-ft-count__t \"1 Monitor\"", dump);
        Assert.Matches("jm-ft-stamp--pass.*\\n.*\"PASSED\"", dump);
        Assert.Matches("jm-ft-stamp--na.*\\n.*\"NOT TAKEN\"", dump);
        Assert.Contains(".jm-ft-name .jm-click \"<u>Ole Winger</u>\"", dump);
        Assert.Contains("tip=\"Sharpness 2/7\"", dump);
        // The logged rule: a limit of 60 minutes in the body, with the test not taken, gives amber
        // and at most 60 minutes.
        Assert.Contains("\"He should be limited to 60 minutes for now.\" (test Not taken = na) → amber, at most 60 min.", game.Log);
        // FM's table is grown until every row is laid out, and stays unseen under the notes.
        Assert.Equal(122f, game.Find("table").style.minHeight.value.value);
        Assert.Equal(0f, game.Find("table").resolvedStyle.opacity);
    }

    // FM's time out decides the stamp and the return window on the time bar.
    [Theory]
    [InlineData(null, "BACK IN 2–3 WEEKS", "back\\n26/3–2/4")]
    [InlineData("10 days", "BACK IN 10 DAYS", "back\\n22/3")]
    [InlineData("2 months", "OUT FOR 2 MONTHS", "back ~ May")]
    public void InjuryMailIsAMedicalSheetWithTheReturnTimeline(string duration, string stamp, string back)
    {
        // With no duration set, the screen's own value gives "2–3 WEEKS", a window seven days
        // wide; "10 days" lands four days before that window opens, as fourteen minus ten would; a
        // span in months gives only a month.
        game.Show("training/injury", 1.5f);
        // The new duration is written into the values JSON and the sheet is given a second to
        // redraw before the dump.
        if (duration != null)
        {
            var values = JsonNode.Parse(File.ReadAllText(GameFixture.Screen("training/injury/values.json")));
            values["player"]["Injury"]["Duration"] = duration;
            ScreenValues.Set(values);
            game.Host.Wait(1f);
        }
        var dump = game.Dump();
        Assert.Contains($".jm-ij-stamp__t \"{stamp}\"", dump);
        Assert.Contains($".jm-ij-tb__back \"{back}\"", dump);
        Assert.Contains(".jm-ij-dx \"Twisted ankle\"", dump);
        Assert.Contains(".jm-ij-m__opp \"Club D\"", dump);
        Assert.Contains("tip=\"Energy: Low (2/5)\"", dump);
        Assert.Contains("tip=\"Match sharpness: Lacking (3/7)\"", dump);
        // FM's fitness summary stays in the tree but is hidden under the sheet.
        Assert.Equal(0f, game.Find("frames-fitness-summary").resolvedStyle.opacity);
        // All four of FM's listed matches carry a date, so each can be placed on the time bar.
        Assert.Contains("Injury mail: FM's list of the team's matches – 4 entries, 4 with a date", game.Log);
    }

    [Fact]
    public void InjuryWithoutReturnDateIsStampedInjuredAndItsMatchesDoubtful()
    {
        game.Show("training/injury-open", 2f);
        var dump = game.Dump();
        Assert.Contains(".jm-ij-stamp__t \"INJURED\"", dump);
        // With an empty duration no window is worked out, so no return label is drawn at all.
        Assert.DoesNotContain("jm-ij-tb__back", dump);
        // Without a return date none of the upcoming matches count as missed; both are marked
        // doubtful instead.
        Assert.Equal(2, Count(dump, ".jm-ij-m__s \"DOUBTFUL\""));
        Assert.Contains(".jm-ij-h4__em \"0 matches missed · 2 doubtful\"", dump);
        Assert.Contains("Injury mail: sheet for Ole Winger (id 1002) – \"Cruciate ligament\", \"\" → no window", game.Log);
    }

    [Fact]
    public void FocusMailLaysAStripUnderEachRow()
    {
        game.Show("training/focus");
        var strips = All(game.Find("jm-focus")).Where(e => e.name == "jm-focus-strip").ToList();
        var rows = All(game.Find("StreamedTable")).Where(e => e.ClassListContains("streamed-table__row")).ToList();
        // Each strip must share its row's vertical position, one strip per row and in the same
        // order.
        Assert.Equal(rows.Select(r => r.worldBound.y), strips.Select(s => s.worldBound.y));
        // Strips alternate: the first plain, the second marked as alternate.
        Assert.Equal([false, true], strips.Select(s => s.ClassListContains("jm-focus-strip--alt")));
    }

    // Each section gets a photo frame; the ones in FM's scroll view ride along when it scrolls.
    [Fact]
    public void MailSectionsGetPhotoFramesThatFollowTheScroll()
    {
        game.Show("training/slips", 2f);
        // Five frames are counted here, one for each framed section in the log line below.
        Assert.Equal(5, Named("jm-slip-photo"));
        Assert.Contains("Mail slips: #CustomPortalPreMatchAnalysisBlock – 5 section(s) framed, 1 photo(s), 1 scrolling group(s).", game.Log);
        Assert.Contains("Mail slips: #CustomPortalPreMatchAnalysisBlock has 1 formation pitch(es) of FM's, 2 shirt(s) get faces.", game.Log);
        // The wheel is turned over the scroll view, after which "Form" must have moved above the
        // view's top edge.
        RuntimePanel.Wheel(new Vector2(500, 250), 3);
        game.Host.Wait(0.6f);
        var form = game.Find("Form").worldBound;
        Assert.True(form.y < game.Find("AnalysisScroll").worldBound.y);
        // The moving group sits at the same height as "Form", so the frames followed the scroll.
        Assert.Equal(form.y, game.Find("jm-slips-move").worldBound.y);
    }

    [Fact]
    public void PlayerOfTheWeekIsACardInTheTilesTopRight()
    {
        game.Show("training/potw", 2f);
        var dump = game.Dump();
        Assert.Contains(".jm-tcd__nm \"JAN EXAMPLE\"", dump);
        Assert.Contains("#jm-stat-avg .unity-text-element .unity-label .jm-co__t .jm-co--bc \"7.45\"", dump);
        var tile = game.Find("pin-target-player_text").hierarchy.parent.worldBound;
        var card = All(game.Find("jm-potw")).First(e => e.ClassListContains("jm-tcd")).worldBound;
        // The card's right edge sits 16 px inside the tile's right edge, within half a pixel.
        Assert.Equal(tile.xMax - 16f, card.xMax, 0.5f);
        Assert.Contains("Player of the week: card for 'Jan Example' (id 1001).", game.Log);
    }

    [Fact]
    public void TeamOfTheWeekIsPitchCardsAndANewspaperTableAndReadsCareers()
    {
        game.Show("training/totw", 3f);
        var dump = game.Dump();
        // Only the dump from the table's id onward is searched, so the pitch cards' own copies of
        // names are not counted.
        var table = dump.Substring(dump.IndexOf("#jm-totw-table"));
        Assert.Equal(1, Count(table, "\"Jan Example\""));
        Assert.Equal(1, Count(table, "\"Club A\""));
        // Two goals give two ball marks; a stat of none shows a dash instead.
        Assert.Equal(2, Count(table, "#jm-totw-dot"));     // two goals as balls, none as a dash
        Assert.Contains(".jm-na__t \"–\"", table);
        Assert.Equal(2, All(game.Find("jm-totw")).Count(e => e.ClassListContains("jm-tcd")));
        // FM's pitch stays in the tree but its first child is hidden behind the cards.
        Assert.Equal(0f, game.Find("Pitch").hierarchy[0].resolvedStyle.opacity);
        Assert.Contains("Team of the week Jan Example: career via FM's lists read – seasons yes, milestones 1", game.Log);
        var name = All(game.Find("jm-totw-table")).OfType<Label>().First(l => l.text == "Jan Example");
        // The player's name in the table is a link too, leading to one FM link call.
        Assert.Equal(["FM link invoked: # link 0"], Fm(() => game.Host.Click(name.worldBound.center.x, name.worldBound.center.y)));
    }
}
