using System.Reflection;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// The card editor (start screen and profile pencil), the .lcard export, the F3 card archive and the showcase copies.
[Collection("game")]
public class EditorTests(GameFixture game)
{
    VisualElement Main => game.Find("MainUIDocument");

    // A shown text element with this text (under the main panel, or under 'under').
    VisualElement Text(string t, VisualElement under = null) =>
        All(under ?? Main).FirstOrDefault(e => e is TextElement x && x.text == t && e.resolvedStyle.display != DisplayStyle.None);

    void Click(VisualElement e)
    {
        Assert.NotNull(e);
        var c = e.worldBound.center;
        game.Host.Click(c.x, c.y);
        game.Host.Frames(3);
    }

    string Shown(VisualElement under, string name) => ((TextElement)All(under).First(e => e.name == name)).text;

    // The profile with its card placed and the editor opened through the pencil.
    VisualElement OpenEditor()
    {
        game.Show("editor/profile", 3);
        if (game.Find("jm-card-editor") == null) Click(game.Find("jm-card-edit"));
        game.Host.Wait(0.3f);
        return Assert.IsAssignableFrom<VisualElement>(game.Find("jm-card-editor"));
    }

    static JsonElement Lcard(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    // Export through the side panel's button; the note names the file in Documents/Syralin/Cards.
    JsonElement Export()
    {
        Click(Text("Export card (.lcard)"));
        var note = All(Main).OfType<TextElement>().First(e => e.ClassListContains("jm-ed__note")).text;
        Assert.StartsWith("Saved: ", note);
        return Lcard(Path.Combine(game.Dir, "home", "Documents", "Syralin", "Cards", note.Substring(7)));
    }

    Texture Paper(VisualElement card) => All(card).First(e => e.name == "jm-in").resolvedStyle.backgroundImage.texture;

    [Fact]
    public void StartButtonOpensTheEditorOnTheLastSavesCardsAndDoneClosesIt()
    {
        game.Show("editor/profile", 4);                  // the save is known and the card copied
        game.Show("editor/start");
        Click(Text("CARD EDITOR").parent);
        Assert.Matches(@"Card editor opened in the start menu \([1-9]\d* cards from '.+', licence no\)", game.Log);
        Assert.NotNull(game.Find("jm-ed-start-card"));
        // Badges and cheat mode belong to one player: greyed here.
        Assert.NotNull(Text("BADGES · in the player profile"));
        Assert.NotNull(Text("CHEAT MODE · in the player profile"));
        Assert.True(Text("LOOK").ClassListContains("jm-ed__tab--on"));
        Click(Text("Done"));
        Assert.Null(game.Find("jm-ed-start"));
    }

    [Fact]
    public void PencilOpensTheEditorAndEveryTabSwitchesWithThePaidOnesVeiled()
    {
        var ed = OpenEditor();
        Assert.Contains("Card editor opened (Jan Example, licence no).", game.Log);
        Assert.Equal("JAN EXAMPLE", Shown(game.Find("jm-card"), "jm-name"));
        foreach (var (tab, veiled) in new[] { ("LOOK", false), ("ADVANCED", true), ("RULES & SYMBOLS", true), ("CHEAT MODE", true), ("BADGES", false) })
        {
            Click(Text(tab, ed));
            Assert.True(Text(tab, ed).ClassListContains("jm-ed__tab--on"), tab);
            Assert.Equal(veiled, All(ed).Any(e => e.ClassListContains("jm-ed__veil")));
        }
        // Unpaid, the look offers the free paper, pattern and foils; the presets belong to the full version.
        Click(Text("LOOK", ed));
        Assert.NotNull(Text("FOILS", ed));
        Assert.Null(Text("PRESETS", ed));
        // A foil he never earned reads so, not "over the limit".
        var flash = All(ed).First(e => e.ClassListContains("jm-ed__foil") && e.tooltip.StartsWith("Goal in a won final"));
        Assert.True(flash.ClassListContains("jm-ed__foil--open"));
        Assert.NotNull(Text("not earned yet", flash));
        Click(Text("×", ed));
        Assert.Null(game.Find("jm-card-editor"));
    }

    [Fact]
    public void ALookRedrawsTheCardTheExportCarriesItAndUndoTakesItBack()
    {
        var ed = OpenEditor();
        Click(Text("LOOK", ed));
        var card = game.Find("jm-card");
        var slate = Paper(card);
        var before = Export();
        Assert.Equal("slate", before.GetProperty("look").GetProperty("tone").GetString());

        Click(Text("Sand", ed));
        game.Host.Wait(0.5f);
        Assert.NotSame(slate, Paper(card));
        var sand = Export();
        Assert.Equal("sand", sand.GetProperty("look").GetProperty("tone").GetString());
        Assert.Equal("sand", sand.GetProperty("look").GetProperty("paper").GetString());

        Click(Text("↶ Undo"));
        game.Host.Wait(0.5f);
        Assert.Contains("Card editor: undo (", game.Log);
        Assert.Same(slate, Paper(card));
        Assert.Equal("slate", Export().GetProperty("look").GetProperty("tone").GetString());
        Click(Text("Done"));
    }

    [Fact]
    public void TheExportedCardHoldsTheCardsValues()
    {
        OpenEditor();
        var card = game.Find("jm-card");
        var f = Export();
        Assert.Equal("syralin-card", f.GetProperty("format").GetString());
        var player = f.GetProperty("player");
        Assert.Equal(Shown(card, "jm-name"), player.GetProperty("name").GetString().ToUpperInvariant());
        Assert.Equal(1001, player.GetProperty("uid").GetInt32());
        Assert.Equal(Shown(card, "jm-pos"), player.GetProperty("position").GetString());
        Assert.Equal(Shown(card, "jm-nation"), player.GetProperty("nation").GetProperty("code").GetString());
        var stats = f.GetProperty("stats");
        Assert.Equal(Shown(card, "jm-stat-apps"), stats.GetProperty("apps").GetInt32().ToString());
        Assert.Equal(Shown(card, "jm-stat-goals"), stats.GetProperty("goals").GetInt32().ToString());
        Assert.Equal(Shown(card, "jm-stat-assists"), stats.GetProperty("assists").GetInt32().ToString());
        Assert.Equal(Shown(card, "jm-stat-avg"), stats.GetProperty("avg").GetString());
        var tiers = new[] { "", "BRONZE", "SILVER", "GOLD", "ELITE" };
        Assert.Equal(Shown(card, "jm-tier"), tiers[f.GetProperty("look").GetProperty("tier").GetInt32()]);
        Assert.Equal(5, f.GetProperty("coins").GetArrayLength());
        Click(Text("Done"));
    }

    [Fact]
    public void TheBackShowsOnAFlipAndGoesOnTheFlipBack()
    {
        var ed = OpenEditor();
        var card = game.Find("jm-card");
        Click(Text("Show the back"));
        game.Host.Wait(0.5f);
        Assert.Matches(@"Card back shown: classic, tier \d, club 'Club C' \(303\)\.", game.Log);
        Assert.True(card.style.scale.value.value.x < 0.05f);      // the front turned away
        var back = game.Find("jm-card-back");
        Assert.True(back.style.scale.value.value.x > 0.95f);
        Click(Text("Show the front"));
        game.Host.Wait(0.5f);
        Assert.Null(back.parent);
        Assert.True(card.style.scale.value.value.x > 0.95f);
        Click(Text("Done"));
    }

    [Fact]
    public void TheArchiveListsAMarkedPlayerOpensHimAndClosesWithEscape()
    {
        game.Show("editor/profile", 3);
        Click(game.Find("jm-card-mark"));                 // marked: his card is copied into the archive
        try
        {
            // The copy waits 2.5 s on the card's face, the archive file is written at most every 3 s.
            JsonElement kept = default;
            for (int i = 0; i < 20 && !(kept.ValueKind == JsonValueKind.Object && kept.GetProperty("Players").EnumerateArray().Any(p => p.GetProperty("Name").GetString() == "Jan Example")); i++)
            {
                game.Host.Wait(0.5f);
                // The mark writes the save's archive at once: the newest one.
                var arc = new DirectoryInfo(Path.Combine(game.Dir, "home", "Documents", "Syralin", "Kartenarchiv"))
                    .GetFiles("archiv.json", SearchOption.AllDirectories).OrderBy(f => f.LastWriteTimeUtc).Last();
                kept = JsonDocument.Parse(File.ReadAllText(arc.FullName)).RootElement;
            }
            Assert.Contains("id:1001", kept.GetProperty("Marked").EnumerateArray().Select(m => m.GetString()));
            Assert.Equal(1001, kept.GetProperty("Players").EnumerateArray().Single(p => p.GetProperty("Name").GetString() == "Jan Example").GetProperty("Id").GetInt32());

            game.Host.Key(KeyCode.F3);
            game.Host.Frames(10);
            var veil = game.Find("jm-arc");
            Assert.NotNull(veil);
            Assert.Matches(@"Card archive opened \([1-9]\d* cards\)\.", game.Log);
            var cell = All(veil).First(e => e.ClassListContains("jm-arc__cell") && All(e).Any(x => x.name == "jm-name" && ((TextElement)x).text == "JAN EXAMPLE"));
            Click(cell);
            var big = game.Find("jm-arc-big");
            Assert.Equal("JAN EXAMPLE", Shown(big, "jm-name"));
            game.Host.Key(KeyCode.Escape);
            Assert.Null(game.Find("jm-arc"));
        }
        finally
        {
            Click(game.Find("jm-card-mark"));             // the mark off again
        }
    }

    [Fact]
    public void TheShowcaseKeepsEachCardLookedAtUnderItsSave()
    {
        game.Show("editor/profile", 4.5f);
        game.Show("editor/second", 3.5f);               // empty season and milestone lists: a card from FM's totals
        game.Host.Wait(3);                               // the copies are written at most every 3 s
        var dir = Path.Combine(game.Dir, "BepInEx", "IxveVia", "showcase");
        var save = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "last.json"))).RootElement.GetProperty("Save").GetString();
        Assert.NotEmpty(save);
        // One file per save, named without FM's save counter: "Career" (2) → "Career".json.
        var stable = System.Text.RegularExpressions.Regex.Replace(save, @"^("".*"")\s*\([^()]*\d[^()]*\)\s*$", "$1");
        var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, stable + ".json"))).RootElement;
        var cards = file.GetProperty("Cards").EnumerateArray().ToList();
        var jan = cards.Single(c => c.GetProperty("Name").GetString() == "Jan Example");
        var piet = cards.Single(c => c.GetProperty("Name").GetString() == "Piet Second");
        Assert.Equal(165, jan.GetProperty("Data").GetProperty("Apps").GetInt32());
        Assert.Equal(40, piet.GetProperty("Data").GetProperty("Apps").GetInt32());
    }

    // A save FM has numbered again takes over the copies of its earlier number, and keeps a card that is
    // taken while the club, learned meanwhile, has just been written.
    [Fact]
    public void TheShowcaseTakesOverAnEarlierNumberOfTheSaveAndKeepsWhatComesAfter()
    {
        var dir = Path.Combine(game.Dir, "BepInEx", "IxveVia", "showcase");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "\"Cup\" (1).json"), "{\"Cards\": []}");
        // The keeper may have been copied in another test's save within the last 120 s: copied again here.
        var copied = game.Host.Plugin.GetType().Assembly.GetType("IxveVia.Showcase").GetField("Copied", BindingFlags.NonPublic | BindingFlags.Static);
        ((System.Collections.IDictionary)copied.GetValue(null)).Clear();
        OwnCareer.Run(game, null, () =>
        {
            game.Show("empty", 3f);
            game.Show("profile/keeper");                 // noted; copied 2.5 s later
            OwnCareer.Set(game, "ManagerClubName", "Club E");
            game.Host.Wait(4.5f);
        }, "\"Cup\" (2)");
        var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "\"Cup\".json"))).RootElement;
        Assert.Equal("Club E", file.GetProperty("Club").GetString());
        Assert.Contains(file.GetProperty("Cards").EnumerateArray(), c => c.GetProperty("Name").GetString() == "Karl Keeper");
    }
}
