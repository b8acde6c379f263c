using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// The plug-in's hub: the toggle key, clicks and tooltips on its own controls, the mouse back button and the
// page-change trigger.
[Collection("game")]
public class CoreTests(GameFixture game)
{
    int Count(string text) => Regex.Matches(game.Log, Regex.Escape(text)).Count;

    VisualElement Label(string text) =>
        Find(game.Find("GridSafeArea").panel.visualTree, e => e is TextElement t && t.text == text);

    void Click(VisualElement e) { var c = e.worldBound.center; game.Host.Click(c.x, c.y); }

    [Fact]
    public void ToggleKeyTakesAwayEverythingAddedAndLetsItComeBack()
    {
        game.Show("core/start");
        Assert.Contains("#jm-start-col", game.Dump());
        int off = Count("Journeyman elements off"), on = Count("Journeyman elements on");
        game.Host.Key(KeyCode.F10);
        game.Host.Wait(1);
        Assert.Equal(off + 1, Count("Journeyman elements off"));
        Assert.DoesNotContain("jm-", game.Dump());
        game.Host.Key(KeyCode.F10);
        game.Host.Wait(1);
        Assert.Equal(on + 1, Count("Journeyman elements on"));
        Assert.Contains("#jm-start-col", game.Dump());
    }

    [Fact]
    public void SettingsToolOpensTheWindowWhoseLockedOptionShowsItsTooltip()
    {
        game.Show("core/start");
        int opened = Count("Settings opened.");
        Click(Label("SETTINGS").parent);
        Assert.Equal(opened + 1, Count("Settings opened."));
        // The nav item, the smallest button under the pointer, wins over the window and the veil behind it.
        Click(Label("GENERAL"));
        Assert.NotNull(game.Find("jm-set"));
        Assert.True(Label("GENERAL").ClassListContains("jm-set__nav-item--on"));
        Click(Label("CARDS"));
        var locked = Label("Embossed");
        game.Host.Move(locked.worldBound.center.x, locked.worldBound.center.y);
        game.Host.Wait(1);
        var tip = (Label)game.Find("jm-tip");
        Assert.Equal(("With the full version", DisplayStyle.Flex), (tip.text, tip.resolvedStyle.display));
        game.Host.Move(5, 1075);
        game.Host.Wait(0.3f);
        Assert.Equal(DisplayStyle.None, tip.resolvedStyle.display);
        game.Host.Key(KeyCode.Escape);
        Assert.Null(game.Find("jm-set"));
    }

    // One Escape closes only the topmost layer: the settings window first, then the card archive (F3).
    [Fact]
    public void EscapeClosesTheTopmostLayerFirst()
    {
        game.Show("core/start");
        Click(Label("SETTINGS").parent);
        game.Host.Key(KeyCode.F3);
        Assert.NotNull(game.Find("jm-arc"));
        game.Host.Key(KeyCode.Escape);
        Assert.Equal((false, true), (game.Find("jm-set") != null, game.Find("jm-arc") != null));
        game.Host.Key(KeyCode.Escape);
        Assert.Null(game.Find("jm-arc"));
    }

    // A key taken by the settings' key capture fires no hotkey; a clash swaps the two keys.
    [Fact]
    public void KeyTakenInTheSettingsFiresNoHotkey()
    {
        game.Show("core/start");
        Click(Label("SETTINGS").parent);
        Click(Label("KEYS"));
        int dumps = Count("Layout saved"), off = Count("Journeyman elements off");
        Click(Label("Change"));   // the first row: the toggle key
        game.Host.Key(KeyCode.F9);
        Assert.Equal((dumps, off), (Count("Layout saved"), Count("Journeyman elements off")));
        Assert.Contains("KartenUmschalten = F9", game.Cfg);
        Assert.Contains("OberflaecheSpeichern = F10", game.Cfg);
        Click(Label("Change"));
        game.Host.Key(KeyCode.F10);
        Assert.Contains("KartenUmschalten = F10", game.Cfg);
        Assert.Contains("OberflaecheSpeichern = F9", game.Cfg);
        game.Host.Key(KeyCode.Escape);
        Assert.Null(game.Find("jm-set"));
    }

    // A drawn FM surface laid over the tool takes the click; a transparent one lets it through.
    [Fact]
    public void ToolUnderADrawnFmPageTakesNoClick()
    {
        game.Show("core/start");
        var tool = Label("SETTINGS").parent;
        var b = tool.worldBound;
        var page = new VisualElement { name = "FmPopup" };
        page.style.position = Position.Absolute;
        (page.style.left, page.style.top, page.style.width, page.style.height) = (b.x, b.y, b.width, b.height);
        page.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f, 1f);
        game.Find("GridSafeArea").Add(page);
        game.Host.Frames(2);
        int opened = Count("Settings opened.");
        Click(tool);
        Assert.Equal(opened, Count("Settings opened."));
        page.style.backgroundColor = new Color(0, 0, 0, 0);
        Click(tool);
        Assert.Equal(opened + 1, Count("Settings opened."));
        game.Host.Key(KeyCode.Escape);
    }

    // The mouse's back (3) and forward (4) buttons: when the page has not changed 0.9 s later, FM's arrow is pressed.
    [Theory]
    [InlineData(KeyCode.Mouse3, false, false, "BackButton")]
    [InlineData(KeyCode.Mouse4, false, false, "ForwardButton")]
    [InlineData(KeyCode.Mouse3, true, false, null)]   // FM reacted: the tabs changed
    [InlineData(KeyCode.Mouse3, false, true, null)]   // no visible arrow
    public void MouseBackPressesFmsArrowWhenFmDidNotReact(KeyCode button, bool fmReacts, bool arrowHidden, string pressed)
    {
        game.Show("core/back");
        if (arrowHidden) game.Find("BackButton").style.display = DisplayStyle.None;
        var presses = Fm(() =>
        {
            game.Host.Key(button);
            game.Host.Wait(0.3f);
            if (fmReacts) ((TextElement)game.Find("SecondaryTabsList").hierarchy[0]).text = "General";
            game.Host.Wait(1.2f);
        }).Where(l => l.StartsWith("FM button pressed")).ToList();
        Assert.Equal(pressed == null ? [] : new[] { "FM button pressed: " + pressed }, presses);
    }

    // The page watch scans every frame, or every third once its scans proved slow (as in a long test run): 3 frames.
    // A new profile header runs the card tick at the next scan; without one, the tick waits its 0.15 s.
    [Fact]
    public void NewProfileHeaderBuildsTheCardAtOnce()
    {
        game.Host.Show(GameFixture.Screen("core/profile"));
        game.Host.Frames(3);
        var card = game.Find("jm-card");
        Assert.NotNull(card);
        card.RemoveFromHierarchy();
        game.Host.Frames(3);
        Assert.Null(game.Find("jm-card"));
        game.Host.Show(GameFixture.Screen("core/profile"));
        game.Host.Frames(3);
        Assert.NotNull(game.Find("jm-card"));
    }

    // A visible FM list gaining a row runs the slow pass (here: the start column is rebuilt) at the next scan.
    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]   // rows added to a hidden list do not count
    public void ListThatGrewRunsTheSlowPassAtOnce(bool listHidden, bool rebuilt)
    {
        game.Show("core/start");
        var list = game.Find("SaveList");
        void Grow()
        {
            var row = new VisualElement();
            row.AddToClassList("streamed-table__row");
            row.Add(new Label("Save"));
            list.Add(row);
        }
        game.Find("jm-start-col").RemoveFromHierarchy();
        Grow();
        game.Host.Frames(3);
        Assert.NotNull(game.Find("jm-start-col"));
        // The slow pass just ran; the next one is 0.4 s away.
        game.Find("jm-start-col").RemoveFromHierarchy();
        if (listHidden) list.style.display = DisplayStyle.None;
        Grow();
        game.Host.Frames(3);
        Assert.Equal(rebuilt, game.Find("jm-start-col") != null);
    }
}
