/*
 * Checks that loading logs the version line and writes the F9 key setting, and that a dump of an
 * empty screen shows its grid.
 */
using Xunit;

namespace IxveVia.Tests;

[Collection("game")]
public class StartTests(GameFixture game)
{
    [Fact]
    public void LoadWritesItsSettingsAndTheDumpKeyWritesTheScreen()
    {
        Assert.Contains("IxveVia 1.31.0 loaded (language", game.Log);
        Assert.Contains("OberflaecheSpeichern = F9", game.Cfg);
        game.Show("empty");
        Assert.Contains("#GridSafeArea", game.Dump());
    }
}
