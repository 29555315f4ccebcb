/*
 * Checks Analysis.Run from two sides: the sample replay must come out as JSON with the expected
 * outcome, players, events, returns and chest counts, and replays written with ReplayFiles must be
 * refused. The refusals cover a replay with no frames and one whose player state never names the
 * recording player.
 */
using System.Text.Json;
using static ReplayFiles;

public class AnalysisTests
{
    [Fact]
    public void Analyses_the_sample_replay()
    {
        // Sample is the relative path sample.replay, so it is resolved against the current
        // directory; "sample" is the name passed alongside the path.
        using var json = JsonDocument.Parse(Analysis.Run(Sample, "sample"));
        var root = json.RootElement;
        Assert.Equal("victory", root.GetProperty("outcome").GetString());
        Assert.Equal(1, root.GetProperty("recordedFinish").GetInt32());
        Assert.Equal(410, root.GetProperty("matchStats").GetProperty("playerDamage").GetInt32());
        Assert.Equal(250, root.GetProperty("cutoff").GetDouble());
        var players = root.GetProperty("players").EnumerateArray().ToList();
        // The order of the list is compared as well as the names, so any change in how players are
        // ordered breaks this assert.
        Assert.Equal(["RecordingPlayer", "DuoPartner", "Raven Bot", "Anonymous[5523]"], players.Select(p => p.GetProperty("name").GetString()));
        Assert.True(players[2].GetProperty("bot").GetBoolean());
        Assert.Equal(3, root.GetProperty("events").GetArrayLength());
        Assert.Equal("p2", root.GetProperty("knocks")[0].GetProperty("victim").GetString());
        var reboot = Assert.Single(root.GetProperty("returns").EnumerateArray());
        Assert.Equal(("reboot", 180.0), (reboot.GetProperty("type").GetString(), reboot.GetProperty("time").GetDouble()));
        var chests = root.GetProperty("chestTracking");
        Assert.Equal((2, 1), (chests.GetProperty("observedOpenings").GetInt32(), chests.GetProperty("initiallyLootedExcluded").GetInt32()));
        // GetRawText compares the exact JSON text, so key order and spacing inside byKind matter
        // here.
        Assert.Equal("""{"standard":1,"buried":1}""", chests.GetProperty("byKind").GetRawText());
    }

    [Fact]
    public void Refuses_replays_it_cannot_use()
    {
        // Only InvalidDataException texts reach the user; a file in another layout fails in the parser.
        var noFrames = Write(Frame(1), Frame(2));
        Assert.Equal("No recorded gameplay frames were decoded.", Assert.Throws<InvalidDataException>(() => Analysis.Run(noFrames, "x")).Message);
        // Channel 10 gets a player state, but no export marks any player as the recording one;
        // only the exception type is checked.
        var noOwner = Write(Frame(1, Export(10, PlayerState, """ "UniqueId": "a" """)));
        Assert.Throws<InvalidDataException>(() => Analysis.Run(noOwner, "x"));
        var text = Path.GetTempFileName();
        File.WriteAllText(text, "not a replay");
        Assert.IsNotType<InvalidDataException>(Record.Exception(() => Analysis.Run(text, "x")));
    }
}
