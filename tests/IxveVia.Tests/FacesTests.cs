using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static IxveVia.Tests.Elements;

namespace IxveVia.Tests;

// Faces and stadium pictures over the graphics folder in screens/faces/graphics: pack "Alpha Stadiums" maps stadium
// 500 and a face for player 1001 (not 1002), pack "Beta Stadiums" (read later) maps stadium 500 too and, in a record
// left unclosed, stadium 600. Newgens 3001 and 3002 come from FM's portrait store (values.json "$newgen").
[Collection("game")]
public class FacesTests(GameFixture game)
{
    static VisualElement In(VisualElement e, string name) => Find(e, x => x.name == name);

    static Texture Picture(VisualElement e) => e.style.backgroundImage.value.texture;

    // The graphics index and the stadium list are read off the frame loop, in real time.
    void Until(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end;) { Thread.Sleep(50); game.Host.Frames(1); }
        Assert.True(done());
    }

    void Show(string screen, float seconds = 2)
    {
        Until(() => game.Log.Contains("Graphics folder: ") && game.Log.Contains("Stadiums from FM's database"));
        game.Show("faces/" + screen, seconds);
    }

    [Fact]
    public void StadiumPicturesShowAsWindowBannerPhotoOrFallbackTheLaterPackWinning()
    {
        Show("stadiums");
        var window = In(game.Find("MatchHeader"), "jm-stadium");
        Assert.True(window.parent.ClassListContains("entity-background-header"));
        Assert.Equal((100, 31), (Picture(window).width, Picture(window).height));   // Beta's 100×40 ground, not Alpha's 80×40
        Assert.Equal(564f, window.style.width.value.value);
        Assert.Equal("new-ground.png", Picture(In(game.Find("FixtureCard"), "jm-stadium")).name);
        Assert.Equal("stadium-fallback.jpg", Picture(In(game.Find("OtherCard"), "jm-stadium")).name);
        // The tall club block: the photo above the name, from the unclosed record; no banner.
        Assert.Equal("far-ground.png", Picture(In(game.Find("ClubBlock"), "jm-stadium-photo")).name);
        Assert.Equal(DisplayStyle.None, In(game.Find("ClubBlock"), "jm-stadium").style.display.value);
    }

    [Fact]
    public void WindowBandIsCutForEachHeaderShape()
    {
        Show("stadiums");
        var wide = Picture(In(game.Find("MatchHeader"), "jm-stadium"));
        Show("narrow");
        var narrow = Picture(In(game.Find("MatchHeader2"), "jm-stadium"));
        Assert.Equal((100, 25), (narrow.width, narrow.height));
        Assert.Equal(31, wide.height);
        Assert.Equal(470f, In(game.Find("MatchHeader2"), "jm-stadium").style.width.value.value);
    }

    [Fact]
    public void PackFaceReplacesTheShirtAndTheSmallPortraitOnlyForThePlayerItHas()
    {
        Show("pack");
        var face = In(game.Find("Shirt0"), "jm-face");
        Assert.Equal(1f, face.style.opacity.value);
        Assert.Equal("1001.png", ((Image)In(face, "jm-face-file")).image.name);
        Assert.Equal(0f, In(game.Find("Shirt0"), "fm-tactics-shirt-number").style.opacity.value);
        // 1002 has no pack face: FM's shirt stays.
        Assert.Equal(0f, In(game.Find("Shirt1"), "jm-face").style.opacity.value);
        Assert.Equal(StyleKeyword.Null, In(game.Find("Shirt1"), "fm-tactics-shirt-number").style.opacity.keyword);
        var row0 = (Image)In(game.Find("Row0"), "jm-lf");
        Assert.Equal(("1001.png", DisplayStyle.Flex), (row0.image.name, row0.style.display.value));
        Assert.Equal(0f, In(game.Find("Row0"), "PersonImage").style.opacity.value);
        Assert.Equal(DisplayStyle.None, In(game.Find("Row1"), "jm-lf").style.display.value);
        Assert.NotEqual(0f, In(game.Find("Row1"), "PersonImage").resolvedStyle.opacity);
    }

    // A face FM has finished is read from its store; for one it has not, FM is not asked to draw one.
    [Fact]
    public void NewgenFacesComeFromFmsStoreAndNoneIsAskedFor()
    {
        Show("newgen", 4);
        var log = game.Log;
        Assert.Contains("FM face for player 3001 remembered (FMs Newgen-Speicher).", log);
        Assert.Contains("Tactics card Ole Stored (3001): photo from FM image 16×20", log);
        Assert.DoesNotContain("Tactics card Per Blank (3002): photo from FM image", log);
        Assert.DoesNotContain("FM newgen faces:", log);
        Assert.DoesNotContain("FM newgen face Per Blank", log);
    }

    [Fact]
    public void FacesAreKeptOnDiskPerSaveAndLoadedFromThere()
    {
        var faces = Path.Combine(game.Dir, "BepInEx", "IxveVia", "gesichter");
        string Saved(string id) => Directory.Exists(faces) ? Directory.GetFiles(faces, id + ".png", SearchOption.AllDirectories).FirstOrDefault() : null;
        Show("newgen");
        // Written 6.5 s after the face was first kept, one every half second.
        game.Host.Wait(8);
        var save = Path.GetDirectoryName(Saved("3001"));
        Assert.Null(Saved("3002"));
        var texture = new Texture2D(2, 2);
        Assert.True(ImageConversion.LoadImage(texture, File.ReadAllBytes(Saved("3001"))));
        Assert.Equal((16, 20), (texture.width, texture.height));
        // A face only the save's folder has.
        File.Copy(Saved("3001"), Path.Combine(save, "3004.png"));
        Show("disk");
        Assert.Contains("FM face for player 3004 loaded from disk.", game.Log);
        Assert.Contains("Tactics card Lou Disk (3004): photo from FM image 16×20", game.Log);
    }

    [Fact]
    public void ResizedMatchHeaderTradesTheWindowForTheBanner()
    {
        Show("stadiums");
        var header = game.Find("MatchHeader");
        header.style.width = 800;
        game.Host.Wait(2);
        var banner = In(header, "jm-stadium");
        Assert.Same(header, banner.hierarchy.parent);
        Assert.Equal(StyleKeyword.Null, banner.style.width.keyword);
        Assert.Equal("new-ground.png", Picture(banner).name);
    }

    // A change in a watched graphics folder makes the index read every folder again after 3 quiet seconds.
    void Reread()
    {
        int before = game.Log.Split("Graphics folder re-read:").Length;
        var touch = Path.Combine(game.Dir, "home", "Documents", "Sports Interactive", "Football Manager 27", "graphics", "touch.xml");
        File.WriteAllText(touch, "<record/>");
        Thread.Sleep(3300);
        Until(() => game.Log.Split("Graphics folder re-read:").Length > before);
        File.Delete(touch);
    }

    [Fact]
    public void Fm26AndExtraFoldersAreReadTheExtraFolderWinning()
    {
        var fm26 = Path.Combine(game.Dir, "home", "Documents", "Sports Interactive", "Football Manager 26", "graphics", "Old Pack");
        Directory.CreateDirectory(fm26);
        foreach (var f in Directory.GetFiles(GameFixture.Screen("faces/fm26/Old Pack"))) File.Copy(f, Path.Combine(fm26, Path.GetFileName(f)), true);
        var also26 = game.Host.Plugin.Config.Bind("Grafik", "AuchFM26Ordner", false, "");
        var extra = game.Host.Plugin.Config.Bind("Grafik", "WeitereOrdner", "", "");
        also26.Value = true;
        extra.Value = GameFixture.Screen("faces/extra");
        try
        {
            Reread();
            Show("stadiums");
            Assert.Equal("new-ground.png", Picture(In(game.Find("FixtureCard"), "jm-stadium")).name);   // FM27 over FM26
            Assert.Equal("fm26-ground.png", Picture(In(game.Find("OtherCard"), "jm-stadium")).name);
            Assert.Equal("extra-far.png", Picture(In(game.Find("ClubBlock"), "jm-stadium-photo")).name);
            Show("pack");
            Assert.Equal("1002.png", ((Image)In(game.Find("Row1"), "jm-lf")).image.name);
        }
        finally
        {
            also26.Value = false;
            extra.Value = "";
            Directory.Delete(Path.GetDirectoryName(fm26), true);
            Reread();
        }
        Show("stadiums");
        Assert.Equal("far-ground.png", Picture(In(game.Find("ClubBlock"), "jm-stadium-photo")).name);
        Assert.Equal("stadium-fallback.jpg", Picture(In(game.Find("OtherCard"), "jm-stadium")).name);
    }
}
