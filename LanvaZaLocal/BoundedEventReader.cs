using FortniteReplayReader;
using FortniteReplayReader.Models;

/// <summary>
/// The second pass of Analysis.Run: stops at the first data frame later than the perspective's end, so
/// events and stats after it are not counted.
/// </summary>
internal sealed class BoundedEventReader(double cutoff) : ReplayReader
{
    public override FortniteReplay ReadReplay(Stream stream)
    {
        try { return base.ReadReplay(stream); }
        catch (StopPerspective) { return Replay; }
    }

    protected override void OnFrameRead(float timeSeconds)
    {
        if (timeSeconds > cutoff) throw new StopPerspective();
    }
}
