/*
 * Feeds in-memory replays to two ReplayReader subclasses. PerspectiveReader is checked for pawn
 * returns, reboot signals, team history and last time, and BoundedEventReader for what it reads
 * after its cutoff.
 */
using FortniteReplayReader.Models.Events;
using static ReplayFiles;

public class ReaderTests
{
    [Fact]
    public void Perspective_records_reboots_and_the_pawn_after_a_death()
    {
        var reader = new PerspectiveReader();
        // Trace: pawn 20 belongs to state 10 from 1 s and closes at 10 s; pawn 21 appears at 13 s,
        // giving one return at 13 that died at 10. RebootCounter rises at 12 s and 20 s, while the
        // repeated 1 at 13 s adds no signal. TeamIndex goes from 3 to 4 at 13 s.
        reader.ReadReplay(Stream(
            Frame(1, Export(10, PlayerState, """ "UniqueId": "a", "TeamIndex": 3 """) + ", " + Export(20, Pawn, """ "PlayerState": 10 """)),
            Frame(5, Export(20, Pawn, """ "PlayerState": 10 """)),
            Frame(10, "", "20"),
            Frame(12, Export(10, PlayerState, """ "RebootCounter": 1 """)),
            Frame(13, Export(10, PlayerState, """ "RebootCounter": 1, "TeamIndex": 4 """) + ", " + Export(21, Pawn, """ "PlayerState": 10 """)),
            Frame(20, Export(10, PlayerState, """ "RebootCounter": 2 """)),
            Frame(30)));
        var player = Assert.Single(reader.PawnReturns).Player;
        Assert.Equal((13f, 10f), (reader.PawnReturns[0].Time, reader.PawnReturns[0].DiedAt));
        Assert.Equal([12f, 20f], reader.RebootSignals.Select(s => s.Time));
        Assert.Equal([(1f, 3), (13f, 4)], reader.TeamHistory[player]);
        // LastTime is 20 although an empty frame at 30 follows.
        Assert.Equal(20f, reader.LastTime);
    }

    [Fact]
    public void Bounded_pass_stops_at_the_first_frame_after_the_cutoff()
    {
        // With cutoff 10, the elimination after frame 10 is still read. Frame 11 passes the
        // cutoff, so the match stats after it are never read and Stats stays null.
        var replay = new BoundedEventReader(10).ReadReplay(Stream(
            Frame(10),
            """{ "event": "playerElim", "startTime": 9000, "eliminated": "a", "eliminator": "b", "gunType": 1, "knocked": false }""",
            Frame(11),
            """{ "event": "AthenaMatchStats", "eliminations": 2 }"""));
        Assert.Equal(9000u, Assert.Single(replay.Eliminations).Info.StartTime);
        Assert.Null(replay.Stats);
    }
}
