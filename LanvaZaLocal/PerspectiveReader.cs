using FortniteReplayReader;
using FortniteReplayReader.Models;
using FortniteReplayReader.Models.NetFieldExports;
using LanvaZa.Chests;
using Unreal.Core.Models;

/// <summary>
/// The first pass of Analysis.Run: the recording's last gameplay frame, its winner, the chests seen,
/// and each player's teams, placement, reboots and returns after a death.
/// </summary>
internal sealed class PerspectiveReader : ReplayReader
{
    /// <summary>The time of the last data frame that carried an export; 0 when there is none.</summary>
    public float LastTime { get; private set; }
    public int? Winner { get; private set; }
    public ChestTracker Chests { get; } = new();
    /// <summary>A (Time, Team) entry each time a player's TeamIndex is first carried or changes.</summary>
    public Dictionary<PlayerData, List<(float Time, int Team)>> TeamHistory { get; } = new();
    /// <summary>The last Place carried for each player, with its time.</summary>
    public Dictionary<PlayerData, (int Position, float Time)> Placements { get; } = new();
    public List<RebootSignal> RebootSignals { get; } = new();
    public List<PawnReturn> PawnReturns { get; } = new();

    private float time;
    private readonly Dictionary<PlayerData, int> rebootCounters = new();
    /// <summary>Each live pawn channel's player, and the time of each player's death not yet followed by a pawn.</summary>
    private readonly Dictionary<uint, PlayerData> pawns = new();
    private readonly Dictionary<PlayerData, float> deaths = new();

    protected override void OnFrameRead(float timeSeconds) => time = timeSeconds;

    protected override void OnExportRead(uint channelIndex, INetFieldExportGroup? exportGroup)
    {
        LastTime = time;
        switch (exportGroup)
        {
            case GameState { WinningTeam: int winner }:
                Winner = winner;
                break;
            case ChestSearchExport chest:
                Chests.Observe(channelIndex, chest.bAlreadySearched, chest.SearchAnimationCount, chest.bDestroyed == true, (chest as BuriedChest)?.DugUp == true, chest.GetType().Name.Replace("Chest", "").ToLowerInvariant());
                break;
            case FortPlayerState state when PlayerOf(channelIndex) is { } player:
                if (state.TeamIndex is int team)
                {
                    if (!TeamHistory.TryGetValue(player, out var history)) TeamHistory[player] = history = new();
                    if (history.Count == 0 || history[^1].Team != team) history.Add((time, team));
                }
                if (state.Place is int place) Placements[player] = (place, time);
                if (state.RebootCounter is int counter)
                {
                    // No counter carried before counts as 0.
                    if (counter > rebootCounters.GetValueOrDefault(player)) RebootSignals.Add(new(player, time));
                    rebootCounters[player] = counter;
                }
                break;
            case PlayerPawn { PlayerState: uint stateChannel } when PlayerOf(stateChannel) is { } player:
                pawns[channelIndex] = player;
                if (deaths.Remove(player, out var diedAt)) PawnReturns.Add(new(player, time, diedAt));
                break;
        }
    }

    /// <summary>A pawn's channel closing is its player's death at this frame's time.</summary>
    protected override void OnChannelClosed(uint channelIndex)
    {
        if (pawns.Remove(channelIndex, out var player)) deaths[player] = time;
    }
}

internal sealed record RebootSignal(PlayerData Player, float Time);

internal sealed record PawnReturn(PlayerData Player, float Time, float DiedAt);
