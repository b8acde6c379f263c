/*
 * Drives the plug-in's player profile through the shared game fixture: each test shows a screen
 * folder, lets the plug-in's ticks run, then checks the element tree, the plug-in's log and the
 * files it wrote. Settings are bound through the plug-in's own Config, so a changed value reaches
 * the running plug-in. The host and the plug-in's state last for the whole run and tests run one
 * after another, so every test that changes a setting or toggles a key puts it back in a finally
 * block. Swap loads another player's values over the screen already shown.
 */
using BepInEx.Configuration;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// The player profile: the card in FM's header, the one-screen layout over FM's page, its buttons, tiles and
// panels, the sub-pages and the role marks.
[Collection("game")]
public class ProfileTests(GameFixture game)
{
    /// <summary>
    /// Every Label's text under the element, nested ones included, in tree order. A missing element
    /// gives an empty list instead of null, so an absent tile fails as a mismatch in Assert.Equal.
    /// </summary>
    static List<string> Texts(VisualElement e) => e == null ? new() : All(e).OfType<Label>().Select(l => l.text).ToList();

    List<string> Tile(string name) => Texts(game.Find(name));

    /// <summary>
    /// Clicks the element's world-space centre, then runs three frames so the plug-in's answer to
    /// the click is in the tree before the next assert.
    /// </summary>
    void Click(string name) { var c = game.Find(name).worldBound.center; game.Host.Click(c.x, c.y); game.Host.Frames(3); }

    /// <summary>
    /// Binds the same section and key the plug-in uses. BepInEx then hands back the plug-in's
    /// existing entry, so fallback only matters if the key was never bound.
    /// </summary>
    ConfigEntry<T> Setting<T>(string section, string key, T fallback) => game.Host.Plugin.Config.Bind(section, key, fallback, "");

    /// <summary>
    /// Reads the named player's values.json under profile/ over the current screen. It then waits
    /// 1.5 s, as Show does, so several 0.4 s slow passes see the new values.
    /// </summary>
    void Swap(string who) { ScreenValues.Load(GameFixture.Screen($"profile/{who}/values.json")); game.Host.Wait(1.5f); }

    [Fact]
    public void CardTakesFmsPictureIntoIt()
    {
        game.Show("profile/forward");
        var card = game.Find("jm-card");
        // The card sits inside FM's own picture column, and FM's PersonPicture element now has
        // jm-photo as its parent.
        Assert.Equal("PersonPictureColumn", card.hierarchy.parent.name);
        Assert.Equal("jm-photo", game.Find("PersonPicture").hierarchy.parent.name);
        Assert.Equal("TOM YOUNG", ((Label)game.Find("jm-name")).text);
    }

    [Fact]
    public void F10GivesFmsPageBack()
    {
        game.Show("profile/forward");
        // F10 switches the plug-in's layout off. The second F10 in finally switches it back even
        // if an assert fails, so later tests still get the layout.
        game.Host.Key(KeyCode.F10);
        game.Host.Frames(3);
        try
        {
            Assert.Null(game.Find("jm-card"));
            Assert.Null(game.Find("jm-layer"));
            Assert.Equal("PersonPictureColumn", game.Find("PersonPicture").hierarchy.parent.name);
            // Everything FM's page had hidden under the layout must be visible again.
            Assert.All(new[] { "AttributesTile", "InfoTile", "BansTile", "text" }, n => Assert.Equal(Visibility.Visible, game.Find(n).resolvedStyle.visibility));
        }
        finally { game.Host.Key(KeyCode.F10); }
        // One second lets the slow pass rebuild the layer after the second F10.
        game.Host.Wait(1);
        Assert.NotNull(game.Find("jm-layer"));
    }

    /// <summary>
    /// Cases by data: with "all" a card is drawn; with "mine" the result depends on the club passed
    /// to OwnCareer.Run. "Club C" is the club on the forward's band (see the expected band text
    /// below) and gets a card; "Club X" does not.
    /// </summary>
    [Theory]
    [InlineData("all", null, true)]
    [InlineData("mine", null, true)]
    [InlineData("mine", "Club X", false)]
    [InlineData("mine", "Club C", true)]
    public void CardsForDecidesWhoGetsACard(string setting, string yourClub, bool card)
    {
        // Reset to "all" in finally, the same value used as the fallback.
        var cardsFor = Setting("Karten", "KartenBei", "all");
        try
        {
            cardsFor.Value = setting;
            OwnCareer.Run(game, yourClub, () =>
            {
                game.Show("profile/forward");
                Assert.Equal(card, game.Find("jm-card") != null);
                Assert.Equal(card, game.Find("jm-layer") != null);
            });
        }
        finally { cardsFor.Value = "all"; }
    }

    // "mineex": a player who left your club keeps his card.
    [Fact]
    public void MineexKeepsTheCardsOfYourExPlayers()
    {
        var cardsFor = Setting("Karten", "KartenBei", "all");
        try
        {
            OwnCareer.Run(game, "Club B", () =>
            {
                game.Show("profile/forward", 0.5f);
                // The setting is changed only after the keeper is shown, so each change is judged
                // for him. His club in the log is Club E, not the career's Club B.
                Swap("keeper");
                cardsFor.Value = "mineex";
                // Half a second covers at least one 0.4 s slow pass after each setting change.
                game.Host.Wait(0.5f);
                Assert.NotNull(game.Find("jm-card"));
                cardsFor.Value = "mine";
                game.Host.Wait(0.5f);
                Assert.Null(game.Find("jm-card"));
                Assert.Contains("Card for Karl Keeper (Club E): no – FM's profile (setting mine).", game.Log);
            });
        }
        finally { cardsFor.Value = "all"; }
    }

    // Another man on the same header: FM's page goes unseen while the layout is rebuilt for him, then fades back.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HideWhileBuildingCoversAnotherMan(bool hide)
    {
        var setting = Setting("Karten", "ProfilErstFertigZeigen", true);
        try
        {
            // Holds for both cases: the forward is shown first, then the keeper's values replace
            // his on the same header.
            setting.Value = hide;
            game.Show("profile/forward");
            ScreenValues.Load(GameFixture.Screen("profile/keeper/values.json"));
            // After a single frame, FM's GridSafeArea has opacity 0 only when the setting is on.
            game.Host.Frames(1);
            Assert.Equal(hide, game.Find("GridSafeArea").resolvedStyle.opacity == 0f);
            // After a second the area is fully opaque again in both cases, and the band shows the
            // keeper.
            game.Host.Wait(1);
            Assert.Equal(1f, game.Find("GridSafeArea").resolvedStyle.opacity);
            Assert.Contains("KEEPER", Tile("jm-band-name"));
        }
        finally { setting.Value = true; }
    }

    [Fact]
    public void OneScreenLayoutRedrawsFmsProfile()
    {
        game.Show("profile/forward");
        // The band's labels in order, including the club line that the CardsFor case "Club C"
        // matches.
        Assert.Equal(new[] { "#19", "TOM", "ID 7101", "YOUNG", "ST (C)  ·  3/4/2006  ·  19 yrs", "Club C", "Example League", "·", "2 / 1" }, Tile("jm-band-name"));
        Assert.Contains("€9M", Tile("jm-band-stars"));
        Assert.Equal(new[] { "PERSONALITY", "Driven", "TRAITS", "•  Shoots with power", "•  Runs with ball often" }, Tile("jm-info"));
        // Key attributes (FM's row classes) in their columns, the foot beside them.
        Assert.True(game.Find("jm-ar:Finishing").ClassListContains("jm-attrs__row--key"));
        // FM's preferable row class becomes the plug-in's pref class, as the key class does for
        // Finishing.
        Assert.True(game.Find("jm-ar:Off The Ball").ClassListContains("jm-attrs__row--pref"));
        // Only the first three column titles are compared.
        Assert.Equal(new[] { "TECHNICAL", "MENTAL", "PHYSICAL" }, All(game.Find("jm-attrs")).OfType<Label>().Where(l => l.ClassListContains("jm-attrs__title")).Select(l => l.text).Take(3));
        // Pros and cons: the marked rows above their mean are strengths, the rest weaknesses.
        Assert.Equal(new[] { "Very fast", "Ice-cold in front of goal", "Clever off the ball", "Nervous in tight moments", "Heavy first touch" },
            All(game.Find("jm-report")).OfType<Label>().Where(l => l.ClassListContains("jm-report__text")).Select(l => l.text));
        // FM's page stays laid out but unseen, except its positions box.
        Assert.Equal(Visibility.Hidden, game.Find("AttributesTile").resolvedStyle.visibility);
        // PositionsTile is the one part of FM's page left visible, because the positions overlay
        // is drawn into it.
        Assert.Equal(Visibility.Visible, game.Find("PositionsTile").resolvedStyle.visibility);
        Assert.Contains("Profile laid out for 'Tom Young'", game.Log);
        // A click on the traits asks for FM's training page.
        Click("jm-band-traits");
        // Two seconds for the navigation request to reach the log.
        game.Host.Wait(2);
        Assert.Contains("Navigation Training (traits):", game.Log);
    }

    [Fact]
    public void ValuesFmLeftEmptyShowAsDashes()
    {
        game.Show("profile/forward");
        // The empty player's values, loaded over the forward, must replace every filled value.
        Swap("empty");
        Assert.Equal(new[] { "PERSONALITY", "–", "TRAITS", "None" }, Tile("jm-info"));
        Assert.Equal(new[] { "CONTRACT", "Role", "–", "Wage", "–", "Contract until", "–", "Reputation", "–" }, Tile("jm-band-contract"));
        // The value in the Vision row, its last Label, is greyed when FM gave none.
        Assert.True(All(game.Find("jm-ar:Vision")).OfType<Label>().Last().ClassListContains("jm-v--grey"));
        // An attribute with no value is named in no report tooltip, neither as strength nor as
        // weakness.
        Assert.DoesNotContain("Vision", string.Join(",", All(game.Find("jm-report")).Select(e => e.tooltip)));
        Assert.Equal(new[] { "FORM", "Ø –", "No matches this season yet. The last five matches will show here." }, Tile("jm-tile-form"));
        Assert.Equal(new[] { "CAREER", "2", "Clubs", "4", "Assists" }, Tile("jm-career-rows"));
    }

    [Fact]
    public void SideButtonsEditMarkArchiveExport()
    {
        game.Show("profile/forward");
        // A mark needs the save.
        OwnCareer.Run(game, null, () =>
        {
            // Marking twice toggles: the first click fills the star icon, the second brings back
            // the outline.
            Click("jm-card-mark");
            Assert.Contains("Card archive: Tom Young marked.", game.Log);
            Assert.True(game.Find("jm-card-mark")[0].ClassListContains("ui-concepts-star_small"));
            Click("jm-card-mark");
            Assert.True(game.Find("jm-card-mark")[0].ClassListContains("ui-concepts-star_outline_small"));
        });
        // The cards folder lies under the test home and outlives each test, so the count is taken
        // before exporting.
        var cards = Path.Combine(game.Dir, "home", "Documents", "Syralin", "Cards");
        var before = Directory.Exists(cards) ? Directory.GetFiles(cards).Length : 0;
        Click("jm-card-export");
        Assert.Equal(before + 1, Directory.GetFiles(cards, "Tom Young *.lcard").Length);
        // After an export the button's icon changes to a tick.
        Assert.True(game.Find("jm-card-export")[0].ClassListContains("ui-concepts-tick_small"));
        // Edit opens the editor's side panel somewhere under MainUIDocument; a second click
        // removes it.
        Click("jm-card-edit");
        Assert.Contains("Card editor opened (Tom Young", game.Log);
        Assert.Contains(All(game.Find("MainUIDocument")), e => e.ClassListContains("jm-ed-side"));
        Click("jm-card-edit");
        Assert.DoesNotContain(All(game.Find("MainUIDocument")), e => e.ClassListContains("jm-ed-side"));
        // The archive covers the page; its key closes it.
        Click("jm-card-archive");
        Assert.NotNull(game.Find("jm-arc"));
        // F3 closes the archive at once; no frames run before the check.
        game.Host.Key(KeyCode.F3);
        Assert.Null(game.Find("jm-arc"));
    }

    [Fact]
    public void PositionsOverlayDrawsFmsBoxAndRoles()
    {
        game.Show("profile/forward");
        var pp = game.Find("jm-pp");
        Assert.Equal("PositionsTile", pp.hierarchy.parent.name);
        // FM's main-frame stays in place but unseen under the overlay.
        Assert.Equal(0f, game.Find("main-frame").resolvedStyle.opacity);
        // Three position dots with exactly one marked as on; three rows, the first one on.
        Assert.Equal(3, All(pp).Count(e => e.ClassListContains("jm-pp__dot")));
        Assert.Single(All(pp), e => e.ClassListContains("jm-pp__dot--on"));
        var rows = All(pp).Where(e => e.ClassListContains("jm-pp__row")).ToList();
        Assert.Equal(new[] { "Advanced Forward", "BEST", "Poacher" }, rows.SelectMany(Texts));
        Assert.True(rows[0].ClassListContains("jm-pp__row--on"));
        // Star rating as a number: each full star counts 1 and each half star 0.5. For example,
        // two full stars and one half give 2 + 0.5 = 2.5.
        Assert.Equal(2.5f, All(rows[0]).Count(e => e.ClassListContains("ability-max-potential-level-fullfilled-youth-false"))
            + 0.5f * All(rows[0]).Count(e => e.ClassListContains("ability-half-potential-level-none-youth-false")));
        // The plug-in sets the positions tile to 290 wide.
        Assert.Equal(290f, game.Find("PositionsTile").resolvedStyle.width);
    }

    [Fact]
    public void ExtraPanelsFromFmsValues()
    {
        game.Show("profile/forward");
        Assert.Equal(new[] { "PROMISES", "1 open promise", "What was promised: Squad › Dynamics › Promises" }, Tile("jm-promises"));
        Assert.Equal(new[] { "FM'S VIEW", "Open Performance › Report once." }, Tile("jm-fm"));
        Assert.Contains("Advanced Forward", Tile("jm-tile-tactic"));
        var career = Tile("jm-career-rows");
        Assert.Contains("1 clubs · 14 matches · ", career);
        Assert.Equal(new[] { "2025/26", "2024/25" }, career.Where(t => t.StartsWith("202")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OwnTilesOrFmsTiles(bool own)
    {
        var setting = Setting("Karten", "EigeneKacheln", true);
        try
        {
            // With own tiles the plug-in draws its condition, form, training, season and bans
            // tiles; without them it moves FM's tiles into jm-tiles.
            setting.Value = own;
            game.Show("profile/forward");
            if (own)
            {
                Assert.Equal(new[] { "CONDITION", "Morale", "Content", "Fitness", "Match Fit", "Sharpness", "2 m · 150 min / 14 d", "Injury", "none" }, Tile("jm-tile-state"));
                Assert.Equal(new[] { "CLU", "2-0", "7.4", "1", "CLU", "1-1", "6.8", "1", "1 W · 1 D · 0 L  ·  1 goals  ·  1 assists", "Last 2 club matches" }, Tile("jm-tile-form").Skip(2));
                Assert.Equal(new[] { "TRAINING", "7.05", "Good" }, Tile("jm-tile-training").Take(3));
                Assert.Equal(new[] { "SEASON", "Matches", "2", "Goals", "1", "Assists", "1", "Avg rating", "7.10", "Player of the match", "–" }, Tile("jm-tile-season"));
                Assert.Equal(new[] { "BANS", "2 / 5" }, Tile("jm-tile-bans"));
                // Two booking marks are on, matching "2 / 5".
                Assert.Equal(2, All(game.Find("jm-tile-bans")).Count(e => e.ClassListContains("jm-booking--on")));
            }
            else
            {
                // Keeps the four names whose element now has jm-tiles as parent. Equality means
                // all four were moved there.
                Assert.Equal(new[] { "Happiness", "Fitness", "PlayerForm", "PlayerTrainingOverview" },
                    new[] { "Happiness", "Fitness", "PlayerForm", "PlayerTrainingOverview" }.Where(n => game.Find(n).hierarchy.parent.name == "jm-tiles"));
                Assert.Null(game.Find("jm-tile-state"));
            }
        }
        finally { setting.Value = true; }
    }

    [Fact]
    public void SubPageTilesOverFmsContractPage()
    {
        game.Show("profile/contract");
        // A sub-page gets tiles but no card.
        Assert.Null(game.Find("jm-card"));
        Assert.Equal(new[] { "WAGE", "€5K p/w", "€3K p/w after tax", "Expires", "30/6/2028" }, Tile("jm-sp-wage"));
        Assert.Equal(new[] { "BONUSES", "Goal bonus", "€2K" }, Tile("jm-sp-bonuses"));
        Assert.Equal(new[] { "CLAUSES", "No clauses." }, Tile("jm-sp-clauses"));
        Assert.Equal(new[] { "COACH REPORT", "B", "A promising striker" }, Tile("jm-sp-coach"));
        Assert.Equal(Visibility.Hidden, game.Find("GridLayout").resolvedStyle.visibility);
        // FM's contract buttons stay FM's, moved onto our wage tile and seen.
        Assert.Equal(Visibility.Visible, game.Find("ActionButtons").resolvedStyle.visibility);
        // FM's RenewButton, still FM's element, now lies inside the plug-in's wage tile.
        Assert.True(game.Find("jm-sp-wage").worldBound.Contains(game.Find("RenewButton").worldBound.center));
    }

    // The personal sub-page takes the mood's tone from the class on FM's label: unhappy is bad.
    [Fact]
    public void SubPageTilesOverFmsPersonalPage()
    {
        game.Show("profile/personal");
        // Finds the label saying "Unhappy" in the happiness tile; its tone class comes from FM's
        // label.
        var mood = Find(game.Find("jm-sp-happy"), e => e is TextElement t && t.text == "Unhappy");
        Assert.True(mood.ClassListContains("jm-sp__tone--bad"));
    }

    // A role's key attributes learned in FM's role window mark a profile where FM marks none.
    [Fact]
    public void RoleMarksLearnedInFmsRoleWindow()
    {
        game.Show("profile/rolewindow", 1);
        // The role window teaches Poacher three key attributes, and they are saved to
        // role-marks.json under the test home.
        Assert.Contains("Role marks learned from FM's role window: Poacher – 3 key marks (Finishing, Off The Ball, Anticipation)", game.Log);
        Assert.Contains("\"Poacher\"", File.ReadAllText(Path.Combine(game.Dir, "home", "Documents", "Syralin", "role-marks.json")));
        game.Show("profile/forward", 0.5f);
        // FM marks no row, and the player has Poacher picked in FM's roles panel.
        foreach (var row in All(game.Find("PlayerAttributesBlock")).Where(e => e.name == "attributes_row").ToList())
            foreach (var c in new[] { "attributes-row-key", "attributes-row-preferable" }) row.RemoveFromClassList(c);
        // Removes the existing checkmark, then adds one to the last RoleTable row (Poacher), so
        // Poacher is the only role picked.
        game.Find("unity-checkmark").RemoveFromHierarchy();
        var poacher = All(game.Find("RoleTable")).Where(e => e.ClassListContains("streamed-table__row")).Last()[0];
        poacher.Add(new VisualElement { name = "unity-checkmark", style = { width = 10, height = 10 } });
        game.Host.Wait(1);
        // With no marks from FM, the plug-in falls back on the learned marks for the picked role.
        Assert.Contains("Profile: FM marks no attributes – marks of the role Poacher (learnt, 2 rows).", game.Log);
        Assert.True(game.Find("jm-ar:Finishing").ClassListContains("jm-attrs__row--key"));
        // Pace is not among Poacher's learned attributes, so it stays unmarked.
        Assert.False(game.Find("jm-ar:Pace").ClassListContains("jm-attrs__row--key"));
    }

    [Theory]
    [InlineData("en", "Very fast")]
    [InlineData("de", "Sehr schnell")]
    public void ReportWordsInThePluginsLanguage(string language, string word)
    {
        // Sets the plug-in's language; "auto" is restored afterwards.
        var setting = Setting("Allgemein", "Sprache", "auto");
        try
        {
            setting.Value = language;
            game.Show("profile/forward");
            Assert.Contains(word, Tile("jm-report"));
        }
        finally { setting.Value = "auto"; }
    }

    // FM's picture goes blank while it rebinds: the card keeps his last face meanwhile.
    [Fact]
    public void PortraitKeepsFmsLastFace()
    {
        game.Show("profile/forward", 0.5f);
        var picture = (Image)game.Find("PersonPicture");
        // A 114×137 texture gives FM's picture a face, and one second lets the card take it.
        picture.image = new Texture2D(114, 137);
        game.Host.Wait(1);
        // Blanking FM's image then makes the card show its kept face. 7101 is the ID shown on the
        // forward's band.
        picture.image = null;
        game.Host.Wait(0.5f);
        Assert.Equal(DisplayStyle.Flex, game.Find("jm-photo-kept").resolvedStyle.display);
        Assert.Contains("Card: face kept 7101.", game.Log);
    }
}
