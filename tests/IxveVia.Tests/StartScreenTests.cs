/*
 * Drives the start, load and boot screens and the settings window, and checks the licence flow and
 * the key check. ShowStart copies a showcase save into the plug-in folder before loading a screen,
 * so the load tile and the load screen have squad cards to show. Licence tests wait in real time
 * with Until, because their answers come from background work. Log lines are counted before and
 * after each action, so lines from earlier tests don't count. Settings tests click controls and
 * match the written line in the .cfg text. The boot and key tests start the host as a separate
 * dotnet process with its own game folder and read that run's log file.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// The start, load and boot screens, the settings window, the licence against the web stand-in (which refuses every
// key and sign-in) and the key check. The feed and the update info are served from screens/start/web (the fixture
// puts them in place before the plug-in's first frame asks for them).
[Collection("game")]
public class StartScreenTests(GameFixture game)
{
    /// <summary>
    /// Escaped so that text with dots or brackets is counted literally.
    /// </summary>
    int Count(string text) => Regex.Matches(game.Log, Regex.Escape(text)).Count;

    VisualElement Root => game.Find("MainUIDocument-container");

    /// <summary>
    /// Skips texts that are not displayed, so a text kept in the tree but hidden is never picked;
    /// under narrows the search to one element.
    /// </summary>
    VisualElement Text(string text, VisualElement under = null) =>
        All(under ?? Root).FirstOrDefault(e => e is TextElement t && t.text == text && e.resolvedStyle.display != DisplayStyle.None);

    void Click(VisualElement e) { var c = e.worldBound.center; game.Host.Click(c.x, c.y); }

    // Steps the game until a background answer (the web stand-in) has come, in real time.
    void Until(Func<bool> done)
    {
        // Steps five frames, then sleeps 50 ms, for up to 15 s of wall time; the assert after the
        // loop fails if the answer never came.
        for (var sw = Stopwatch.StartNew(); !done() && sw.Elapsed.TotalSeconds < 15; Thread.Sleep(50)) game.Host.Frames(5);
        Assert.True(done());
    }

    void ShowStart(string screen = "start/main", float seconds = 1.5f)
    {
        // The showcase save is overwritten on each call, so every test starts from the same file.
        var to = Path.Combine(game.Dir, "BepInEx", "IxveVia", "showcase");
        Directory.CreateDirectory(to);
        File.Copy(Path.Combine(GameFixture.Screen("start/showcase"), "Webv Rovers Career.json"), Path.Combine(to, "Webv Rovers Career.json"), true);
        game.Show(screen, seconds);
    }

    [Fact]
    public void ColumnCarriesTheToolsTheLockedLicenceBoxTheFeedAndTheUpdateNotice()
    {
        ShowStart();
        var col = game.Find("jm-start-col");
        // The column is a direct child of FM's intro panel.
        Assert.Same(game.Find("intro-panel"), col.parent);
        // Only displayed texts count, so hidden variants can't satisfy the list.
        var texts = All(col).OfType<TextElement>().Where(t => t.resolvedStyle.display != DisplayStyle.None).Select(t => t.text).ToList();
        foreach (var t in new[] { "CARD EDITOR", "Full version", "SETTINGS", "Unlock the ", "Sign in with account",
                     "UPDATE AVAILABLE", "1.32.0", "You have 1.31.0.", "New frames for the cards", "Faster start screen",
                     "Journeybook", "NEW", "Database" })
            Assert.Contains(t, texts);
        // Plain lines are no points; a link with no address and an ad elsewhere are not shown.
        Assert.DoesNotContain("plain text is no point", texts);
        Assert.DoesNotContain("Lost link", texts);
        // Link titles appear in feed order.
        Assert.Equal(new[] { "Journeybook", "Database" }, All(col).Where(e => e.ClassListContains("jm-start-link__title")).Select(e => ((TextElement)e).text));
        // The notice sits right under the brand head; the FM picture behind is faded out for the skin's own.
        Assert.Equal(1, col.IndexOf(game.Find("jm-upd")));
        // FM's background picture is made transparent, and the skin's background becomes the first
        // child of its parent.
        Assert.Equal(0f, Root.Q(null, "startScreen_background_texuture").style.opacity.value);
        Assert.Equal("jm-start-bg", Root.Q(null, "startScreen_background_texuture").parent.hierarchy[0].name);
    }

    [Fact]
    public void AdFrameTurnsByItsArrowAndOpensOnlyTheMakersAddress()
    {
        ShowStart();
        var ad = game.Find("jm-start-ad");
        // Reads the title afresh on each call, because turning the frame changes the ad shown.
        string Title() => ((TextElement)All(ad).First(e => e.ClassListContains("jm-start-ad__title"))).text;
        var first = Title();
        Assert.Contains(first, new[] { "Journeybook 2", "Card album" });
        // The last matching arrow is the ad frame's; it is searched for again before each click.
        var arrow = All(game.Find("jm-start-col")).Last(e => e is TextElement t && t.text == "›" && e.ClassListContains("jm-start-ad__arrow"));
        Click(arrow);
        var second = Title();
        Assert.NotEqual(first, second);
        // The journeybook picture class goes only with that ad.
        Assert.Equal(second == "Journeybook 2", ad.ClassListContains("jm-ad-img--journeybook"));
        Click(All(game.Find("jm-start-col")).Last(e => e is TextElement t && t.text == "›" && e.ClassListContains("jm-start-ad__arrow")));
        Assert.Equal(first, Title());   // two ads: round again, the one elsewhere never among them
        // Turns once more if needed, so the journeybook ad is showing when Read is clicked.
        if (Title() != "Journeybook 2") Click(All(game.Find("jm-start-col")).Last(e => e is TextElement t && t.text == "›" && e.ClassListContains("jm-start-ad__arrow")));
        // Counts the browser log line for the maker's address first; Read must add exactly one.
        int opened = Count("opened in the browser – https://syralin.com/journeybook");
        Click(Text("Read", ad));
        Assert.Equal(opened + 1, Count("opened in the browser – https://syralin.com/journeybook"));
    }

    // The grid is widened up to the column when its tiles spread with it; tiles of their own width go back.
    [Theory]
    [InlineData("start/main", "Start screen: FM tile grid wider (1387 px)", true)]
    [InlineData("start/fixed", "Start screen: tried a wider FM tile grid – tiles not spread, back to FM width.", false)]
    public void TileGridIsWidenedOnlyWhereTheTilesSpread(string screen, string line, bool kept)
    {
        // Counted before the screen is shown, since earlier tests may already have written the
        // line.
        int before = Count(line);
        ShowStart(screen, 2.5f);
        Assert.Equal(before + 1, Count(line));
        // Found by type name, because the grid is FM's own layout type. Kept: an inline width of
        // 1387 px with keyword Undefined. Given back: the inline width cleared to Null, so the
        // stylesheet's width applies again.
        var grid = All(game.Find("intro-panel")).First(e => e.GetType().Name == "FixedAspectGridLayoutElement");
        // Kept: the grid reaches 32 px short of the column; given back: FM's own width (its stylesheet's) again.
        Assert.Equal(kept ? (StyleKeyword.Undefined, 1387f) : (StyleKeyword.Null, 0f), (grid.style.width.keyword, MathF.Round(grid.style.width.value.value)));
    }

    [Fact]
    public void LoadTileShowsTheSquadsCardsOfTheLastSaveAndTheTilesTurnAnthracite()
    {
        ShowStart();
        var cards = game.Find("jm-start-cards");
        // The cards sit in the load tile's base container.
        Assert.Equal("layout-tile-base-container", cards.parent.name);
        var names = All(cards).Where(e => e.name == "jm-name").Select(e => ((TextElement)e).text).ToList();
        Assert.Equal(new[] { "ADA STONE", "BEN KEEL" }, names);   // best tier first; the one gone elsewhere is not in the squad
        Assert.NotNull(Root.Q(null, "jm-start-crest"));
        // The skin's tile back is inserted as the first child of the custom start tile.
        Assert.Equal("jm-start-tileback", Root.Q(null, "startnewcareer_custom_bg_tile").hierarchy[0].name);
        Assert.NotNull(Text("CUSTOM START"));
    }

    [Fact]
    public void LabExperimentsAreBuiltBesideTheMenuAndReportToTheLog()
    {
        var lab = Path.Combine(game.Dir, "BepInEx", "IxveVia", "lab.txt");
        File.WriteAllText(lab, "# experiments\nclub.Name\nT NoSuchTemplate\n");
        try
        {
            ShowStart("start/main", 3.5f);
            Assert.Contains("Lab: 2 experiments built beside VisualElement #intro-panel.", game.Log);
            Assert.Contains("Lab 3: template 'NoSuchTemplate' not found.", game.Log);
            Assert.Contains("Lab 2 (1 s) [club.Name]: club.Name='Webv Rovers'", game.Log);
            Assert.Same(game.Find("intro-panel"), game.Find("jm-lab").parent);
        }
        finally { File.Delete(lab); }
        // With the file deleted, the lab block is gone within 2.5 s.
        game.Host.Wait(2.5f);
        Assert.Null(game.Find("jm-lab"));
    }

    // The licence: the editor's "Enter licence key" checks the clipboard; nothing passes the check.
    [Theory]
    [InlineData("hello there", "The clipboard holds no licence key (LFE1-…).")]
    [InlineData("LFE1-", "The clipboard holds no licence key (LFE1-…).")]
    [InlineData("lfe1-0000000000 0000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000", "This key is not valid.")]
    public void PastedKeyIsCheckedAndNothingPassesIt(string clip, string says)
    {
        ShowStart();
        // The editor opens from the tile, the CARD EDITOR label's parent.
        Click(Text("CARD EDITOR").parent);
        var ed = game.Find("jm-ed-start");
        // The key is read from the clipboard when Enter licence key is clicked.
        GUIUtility.systemCopyBuffer = clip;
        Click(Text("Enter licence key", ed));
        Assert.NotNull(Text(says, game.Find("jm-ed-start")));
        // No licence file may be written to the fixture home's config folder.
        Assert.False(File.Exists(Path.Combine(game.Dir, "home", ".config", "IxveVia", "license.txt")));
        Assert.DoesNotContain("Licence: card extras unlocked", game.Log);
        Click(Text("Done", game.Find("jm-ed-start")));
        // The Full version entry stays displayed, so the licence is still locked.
        Assert.Equal(DisplayStyle.Flex, Text("Full version").resolvedStyle.display);
        // Each licence test ends with a cancelled sign-in, which also shows the status text
        // returns to the plain one.
        CancelledSignIn();
    }

    // A sign-in cancelled at once leaves no word behind: the licence's status is the plain one again.
    void CancelledSignIn()
    {
        Click(Text("CARD EDITOR").parent);
        // Both counts are taken before the sign-in, so only new lines meet the Until conditions.
        int cancelled = Count("Licence: account sign-in cancelled"), started = Count("Licence: account sign-in started");
        Click(Text("Sign in", game.Find("jm-ed-start")));
        Until(() => Count("Licence: account sign-in started") > started);
        // Two frames let the editor redraw with the sign-in code before Cancel sign-in is looked
        // for.
        game.Host.Frames(2);   // the editor redraws with the code
        Click(Text("Cancel sign-in", game.Find("jm-ed-start")));
        Until(() => Count("Licence: account sign-in cancelled") > cancelled);
        Click(Text("Done", game.Find("jm-ed-start")));
        Click(Text("CARD EDITOR").parent);
        // After cancelling, the editor shows the plain full-version notice again.
        Assert.Contains(All(game.Find("jm-ed-start")), e => e is TextElement t && t.text.StartsWith("Styles, backgrounds and the cheat mode belong to the full version"));
        Click(Text("Done", game.Find("jm-ed-start")));
    }

    [Fact]
    public void SignInReachesTheServerAndIsRefused()
    {
        ShowStart();
        // The started count includes the code prefix, so only a started line that carries a code
        // counts.
        int started = Count("Licence: account sign-in started (code "), denied = Count("Licence: account sign-in denied");
        Click(Text("Sign in with account"));
        Until(() => Count("Licence: account sign-in started (code ") > started);
        var status = (Label)game.Find("jm-lic-status");
        // Thirty frames let the status label show the browser prompt.
        game.Host.Frames(30);
        Assert.StartsWith("Sign in on syralin.com in your browser", status.text);
        Until(() => Count("Licence: account sign-in denied") > denied);
        game.Host.Wait(0.5f);
        // Once the sign-in is declined, the status line is hidden and the reason moves into the
        // editor.
        Assert.Equal(DisplayStyle.None, status.resolvedStyle.display);
        Click(Text("CARD EDITOR").parent);
        Assert.NotNull(Text("The sign-in was declined on the website.", game.Find("jm-ed-start")));
        // Escape closes the editor before the cancelled sign-in runs.
        game.Host.Key(KeyCode.Escape);
        Assert.DoesNotContain("Licence: card extras unlocked", game.Log);
        CancelledSignIn();
    }

    /// <summary>
    /// Matches one whole line of the .cfg, with an optional carriage return, so files with Windows
    /// line ends also match.
    /// </summary>
    Regex Cfg(string line) => new("^" + Regex.Escape(line) + "\r?$", RegexOptions.Multiline);

    void OpenSettings(string section)
    {
        ShowStart();
        // Opens settings from its tile, then picks the section inside the settings window.
        Click(Text("SETTINGS").parent);
        Click(Text(section, game.Find("jm-set")));
    }

    /// <summary>
    /// The label's grandparent is the whole option row, which holds the choices or the switch.
    /// </summary>
    VisualElement Option(string label) => Text(label, game.Find("jm-set")).parent.parent;

    // Each kind of control writes its entry to the .cfg at once; a second click puts it back.
    [Theory]
    [InlineData("CARDS", "Base tone of the cards", "Sand (light)", "Kartenton = sand", "Slate (dark)", "Kartenton = slate")]
    [InlineData("TACTICS", "Size of the cards", "Large", "KartenGroesse = large", "Normal", "KartenGroesse = auto")]
    [InlineData("CARDS", "At most at once", "2", "FoilsHoechstens = 2", "3", "FoilsHoechstens = 3")]
    [InlineData("CARDS", "With more, these apply", "the first ones", "FoilsLetzteGelten = false", "switched on last", "FoilsLetzteGelten = true")]
    [InlineData("CARDS", "Show upgrades", null, "Aufwertungen = false", null, "Aufwertungen = true")]
    [InlineData("PLAYER PROFILE", "Own tiles", null, "EigeneKacheln = false", null, "EigeneKacheln = true")]
    [InlineData("STADIUM & START", "Stadium pictures", null, "Bilder = false", null, "Bilder = true")]
    [InlineData("GENERAL", "Detailed log", null, "AusfuehrlichesProtokoll = true", null, "AusfuehrlichesProtokoll = false")]
    public void EachToggleAndChoiceIsWrittenToTheCfg(string section, string label, string pick, string line, string back, string backLine)
    {
        // Stored words can differ from the labels: Normal is saved as auto. Switches flip between
        // false and true, and the detailed log starts off, so its first click writes true.
        OpenSettings(section);
        void Set(string choice)
        {
            var opt = Option(label);
            // A null choice means the option is a switch, which is clicked instead of a named
            // segment.
            if (choice != null) { Click(Text(choice, opt)); return; }
            var tg = All(opt).First(e => e.ClassListContains("jm-set__tg"));
            (tg.style.width, tg.style.height) = (40f, 20f);   // the size the skin's stylesheet gives the switch
            Click(tg);
        }
        Set(pick);
        // No wait sits between click and match, so each entry must reach the file at once.
        Assert.Matches(Cfg(line), game.Cfg);
        Set(back);
        Assert.Matches(Cfg(backLine), game.Cfg);
        // Escape closes the settings window for the next case.
        game.Host.Key(KeyCode.Escape);
    }

    // Without the licence the paid trophy looks stay locked; the free one is taken.
    [Fact]
    public void PaidTrophyLooksStayLockedAndTheFreeOneIsTaken()
    {
        OpenSettings("CARDS");
        // Clicking a locked look writes nothing: the Pokalstil count stays the same and the file
        // still reads flat.
        int set = Count("Setting Pokalstil");
        Click(Text("Embossed", Option("Trophies on the title coins")));
        Click(Text("Original", Option("Trophies on the title coins")));
        Assert.Equal(set, Count("Setting Pokalstil"));
        Assert.Matches(Cfg("Pokalstil = flat"), game.Cfg);
        // The locked class marks the paid look in the segment.
        Assert.True(Text("Embossed", Option("Trophies on the title coins")).ClassListContains("jm-set__seg-item--locked"));
        Click(Text("Flat", Option("Trophies on the title coins")));
        // Picking the free look logs one new setting line, even though the value stays flat.
        Assert.Equal(set + 1, Count("Setting Pokalstil = flat"));
        game.Host.Key(KeyCode.Escape);
    }

    // A key row: a letter is refused with a hint, Off clears the key, and a key another mod's .cfg uses is named.
    [Fact]
    public void KeyRowRefusesLettersSwitchesOffAndNamesAnotherModsKey()
    {
        var other = Path.Combine(game.Dir, "BepInEx", "config", "mods.pitchhud.cfg");
        // Another mod's .cfg binds F10, once alone and once with a modifier.
        File.WriteAllText(other, "[Keys]\nShow = F10\nOther = F10 + LeftControl\n");
        try
        {
            game.Host.Wait(5.5f);   // the other mods' keys are read again after five seconds
            OpenSettings("KEYS");
            Assert.NotNull(Text("Also used by PitchHUD. Switches everything the plugin adds off and on again.", game.Find("jm-set")));
            Click(Text("Change", Option("Skin on and off")));
            // A letter key is refused, with the hint shown in the option's sub-line.
            game.Host.Key(KeyCode.A);
            Assert.StartsWith("That key does not work", ((TextElement)All(Option("Skin on and off")).First(e => e.ClassListContains("jm-set__opt-sub"))).text);
            game.Host.Key(KeyCode.Escape);   // cancels the capture, the window stays
            Assert.NotNull(game.Find("jm-set"));
            Assert.Matches(Cfg("KartenUmschalten = F10"), game.Cfg);
            // Off writes None and shows a dash in place of the key.
            Click(Text("Off", Option("Skin on and off")));
            Assert.Matches(Cfg("KartenUmschalten = None"), game.Cfg);
            Assert.NotNull(Text("–", Option("Skin on and off")));
            Click(Text("Change", Option("Skin on and off")));
            // Capturing F10 again stores it and logs the clash with the other mod.
            game.Host.Key(KeyCode.F10);
            Assert.Matches(Cfg("KartenUmschalten = F10"), game.Cfg);
            Assert.Contains("Keys: F10 is also used by PitchHUD.", game.Log);
            // Escape with no capture running closes the whole window.
            game.Host.Key(KeyCode.Escape);
            Assert.Null(game.Find("jm-set"));
        }
        finally { File.Delete(other); }
    }

    [Fact]
    public void LoadScreenShowsPictureClubSaveSeasonTheBestCardsAndTips()
    {
        ShowStart("start/load");
        var layer = game.Find("jm-load");
        // The layer sits at index 1 of FM's Background, right over its first child.
        Assert.Equal((game.Find("Background"), 1), (layer.parent, layer.parent.IndexOf(layer)));   // right over FM's tile background
        string Of(string cls) => ((TextElement)All(layer).First(e => e.ClassListContains(cls))).text;
        Assert.Equal(("Webv Rovers", "Webv Rovers Career · 2031/32"), (Of("jm-load__club"), Of("jm-load__save")));
        Assert.Equal("ADA STONE", ((Label)All(layer.Q(null, "jm-load__cards")).First(e => e.name == "jm-name")).text);
        Assert.Contains(Of("jm-load__fact-name"), new[] { "Ada Stone", "Ben Keel" });   // a card with games
        Assert.NotNull(layer.Q(null, "jm-load-lic"));
        Assert.Equal("Journeybook", ((TextElement)All(layer.Q(null, "jm-load__link")).First(e => e.ClassListContains("jm-start-link__title"))).text);
        // FM's box to the bottom right, its heading and list hidden, the tile background faded.
        var wrap = game.Find("LoadWrap");
        // FM's box is set to absolute, 56 px from the bottom.
        Assert.Equal((Position.Absolute, 56f), (wrap.style.position.value, wrap.style.bottom.value.value));
        Assert.Equal(DisplayStyle.None, game.Find("HeaderText").resolvedStyle.display);
        Assert.Equal(0f, Root.Q(null, "menu-tile-background").style.opacity.value);
        var tip = Of("jm-load__tip-v");
        // Tips and cards rotate: after seven seconds the tip has changed and the lead card has
        // moved to the next name.
        game.Host.Wait(7);
        Assert.NotEqual(tip, Of("jm-load__tip-v"));
        Assert.Equal("BEN KEEL", ((Label)All(layer.Q(null, "jm-load__cards")).First(e => e.name == "jm-name")).text);
    }

    [Fact]
    public void LoadScreenOfAnUnknownSaveKeepsToTheTipsAndGivesFmsBoxBack()
    {
        game.Show("start/load-empty");
        var layer = game.Find("jm-load");
        // With no known save, the layer keeps only the tips; the save label stays but is empty.
        Assert.Null(layer.Q(null, "jm-load__cards"));
        Assert.Null(layer.Q(null, "jm-load__fact"));
        Assert.Null(layer.Q(null, "jm-load__club"));
        Assert.Equal("", ((Label)layer.Q(null, "jm-load__save")).text);
        Assert.NotNull(layer.Q(null, "jm-load__tip-v"));
        var box = game.Find("ProcessingPanel");
        Assert.Equal(Position.Absolute, box.style.position.value);   // the box is its own wrapper here
        // Leaving for an empty screen resets the inline position to Null.
        game.Show("empty", 0.5f);
        Assert.Equal(StyleKeyword.Null, box.style.position.keyword);
    }

    // The host program from the start in a process of its own: the key check and the boot run once per load.
    static string Run(string screen, string gameDir)
    {
        // Starts Game.dll through dotnet with the screen and the game folder as arguments. Output
        // is read to the end before WaitForExit, so the child can't stall on a full pipe.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Game.dll"), GameFixture.Screen(screen), gameDir }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // The run's result is the BepInEx log the host wrote under the given folder.
        return File.ReadAllText(Path.Combine(gameDir, "BepInEx", "LogOutput.log"));
    }

    [Fact]
    public void BootGetsTheIntroThenTheBackdropUntilTheStartScreen()
    {
        var dir = Path.Combine(game.Dir, "runs", "boot");
        var log = Run("start/boot", dir);
        var lines = new[] { "Boot video: scene 'BootToInit'.", "Boot video: own overlay running (1920×1080).",
            "Boot screen: VisualElement #SplashPicture (background picture, 1920×1080, 1 children) gets the skin's stadium picture.",
            "Boot video: own overlay finished after", "Boot screen: over (start screen is up), 1 picture(s) replaced." };
        // Every expected line must be found, each at its own position.
        Assert.Equal(lines.Length, lines.Select(l => log.IndexOf(l)).Where(i => i >= 0).Distinct().Count());
        // Comparing the positions with their sorted order checks that the lines came in this
        // sequence.
        Assert.True(lines.Select(l => log.IndexOf(l)).SequenceEqual(lines.Select(l => log.IndexOf(l)).Order()));
        // Dumps sorted by file name: the first is the boot screen, the last the start screen.
        var dumps = new DirectoryInfo(Path.Combine(dir, "BepInEx", "IxveVia", "dumps")).GetFiles().OrderBy(f => f.Name).Select(f => File.ReadAllText(f.FullName)).ToList();
        // The skin's backdrop must be a child of the splash picture, never of the logo.
        Assert.Matches(@"#SplashPicture \[0,0 1920×1080\]\n\s+VisualElement #jm-boot-bg", dumps.First());
        Assert.DoesNotMatch(@"#SplashLogo[^\n]*\n\s+VisualElement #jm-boot-bg", dumps.First());
        Assert.DoesNotContain("jm-boot-bg", dumps.Last());
        Assert.Contains("#jm-start-col", dumps.Last());
    }

    [Fact]
    public void KeyCheckMovesAnArchiveKeyOnF7ToF3OnceAndLogsAnotherModsKey()
    {
        var dir = Path.Combine(game.Dir, "runs", "keys");
        var config = Path.Combine(dir, "BepInEx", "config");
        var cfg = Path.Combine(config, "com.syralin.journeyman.cfg");
        Directory.CreateDirectory(config);
        // Seeds the plug-in's .cfg with the card archive on F7, another mod's config using F9, and
        // an Academy folder under plugins.
        File.WriteAllText(cfg, "[Tasten]\nKartenarchiv = F7\n");
        File.WriteAllText(Path.Combine(config, "com.someone.pitchhud.cfg"), "[Keys]\nHud = F9\n");
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins", "Academy"));
        var log = Run("empty", dir);
        // The first run moves F7 to F3, names the other mod's F9, and records the move in
        // keys-moved.txt.
        Assert.Contains("Keys: card archive F7 → F3 (the Academy mod opens with F7).", log);
        Assert.Contains("Keys: F9 (screen dump) is also used by PitchHUD.", log);
        Assert.DoesNotContain("is also used by Academy", log);
        Assert.Matches(Cfg("Kartenarchiv = F3"), File.ReadAllText(cfg));
        Assert.StartsWith("1.31.0: card archive F7 → F3", File.ReadAllText(Path.Combine(dir, "BepInEx", "IxveVia", "keys-moved.txt")));
        // Once: set back to F7 by hand, it stays, and now clashes with the Academy mod's own key.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Kartenarchiv = F3", "Kartenarchiv = F7"));
        // On the second run the hand-set F7 is left alone; only its clash with the Academy mod is
        // logged.
        log = Run("empty", dir);
        Assert.DoesNotContain("F7 → F3", log);
        Assert.Contains("Keys: F7 (card archive) is also used by Academy.", log);
        Assert.Matches(Cfg("Kartenarchiv = F7"), File.ReadAllText(cfg));
    }
}
