// Stand-in for the FortniteReplayReader library's ReplayReader, which no registry serves here. It reads
// replays written in the JSON layout that the README describes, not Fortnite's own binary format.
using System.Reflection;
using System.Text.Json;
using FortniteReplayReader.Models;
using FortniteReplayReader.Models.Events;
using FortniteReplayReader.Models.NetFieldExports;
using Unreal.Core.Attributes;
using Unreal.Core.Models;

namespace FortniteReplayReader;

public class ReplayReader
{
    private static readonly JsonSerializerOptions Events = new() { PropertyNameCaseInsensitive = true };
    private readonly Dictionary<uint, PlayerData> players = new();

    /// <summary>The replay read so far.</summary>
    protected FortniteReplay Replay { get; private set; } = new();

    /// <summary>Reads the chunks in file order: events, and data frames with their exports and closed channels.</summary>
    public virtual FortniteReplay ReadReplay(Stream stream)
    {
        Replay = new();
        players.Clear();
        // Export types are found among the loaded assemblies' types, so a library's own groups are read too.
        var groups = AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly => assembly.GetTypes())
            .Where(type => !type.IsAbstract && type.IsAssignableTo(typeof(INetFieldExportGroup)) && type.GetCustomAttribute<NetFieldExportGroupAttribute>() != null)
            .ToDictionary(type => type.GetCustomAttribute<NetFieldExportGroupAttribute>()!.Path);
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        Replay.Header.Branch = root.GetProperty("branch").GetString();
        Replay.Info.LengthInMs = root.GetProperty("lengthInMs").GetUInt32();
        foreach (var chunk in root.GetProperty("chunks").EnumerateArray())
        {
            if (chunk.TryGetProperty("event", out var name)) { ReadEvent(name.GetString(), chunk); continue; }
            OnFrameRead(chunk.GetProperty("time").GetSingle());
            foreach (var export in Items(chunk, "exports"))
            {
                if (!groups.TryGetValue(export.GetProperty("group").GetString()!, out var type)) continue;
                var group = (INetFieldExportGroup)Activator.CreateInstance(type)!;
                var values = export.GetProperty("properties");
                foreach (var property in type.GetProperties())
                {
                    // The RepLayoutCmdType on each attribute plays no part in this stub: a JSON
                    // value is converted by the property's declared type, for example a JSON
                    // number into uint? for a PropertyUInt32 field. Unreal.Core instead decodes
                    // each property from the bit stream by that command type.
                    if (property.GetCustomAttribute<NetFieldExportAttribute>() is { } field && values.TryGetProperty(field.Name, out var value))
                        property.SetValue(group, value.Deserialize(property.PropertyType));
                }
                var channel = export.GetProperty("channel").GetUInt32();
                Update(channel, group);
                OnExportRead(channel, group);
            }
            foreach (var closed in Items(chunk, "closed")) OnChannelClosed(closed.GetUInt32());
        }
        return Replay;
    }

    /// <summary>The player of a player-state channel, or null before that channel's first state.</summary>
    protected PlayerData? PlayerOf(uint channelIndex) => players.GetValueOrDefault(channelIndex);

    protected virtual void OnFrameRead(float timeSeconds) { }

    protected virtual void OnExportRead(uint channelIndex, INetFieldExportGroup? exportGroup) { }

    protected virtual void OnChannelClosed(uint channelIndex) { }

    private static IEnumerable<JsonElement> Items(JsonElement chunk, string name) =>
        chunk.TryGetProperty(name, out var items) ? items.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private PlayerData Player(uint channelIndex)
    {
        if (!players.TryGetValue(channelIndex, out var player)) { players[channelIndex] = player = new(); Replay.PlayerData.Add(player); }
        return player;
    }

    /// <summary>Updates the tables; a value that an export does not carry stays as it was.</summary>
    private void Update(uint channelIndex, INetFieldExportGroup group)
    {
        switch (group)
        {
            case FortPlayerState state:
                var player = Player(channelIndex);
                player.EpicId = state.UniqueId ?? player.EpicId;
                player.BotId = state.BotUniqueId ?? player.BotId;
                player.RecordedBotFlag = state.bIsABot ?? player.RecordedBotFlag;
                player.PlayerName = state.PlayerNamePrivate ?? player.PlayerName;
                player.PlayerNameCustomOverride = state.PlayerNameCustomOverride ?? player.PlayerNameCustomOverride;
                player.StreamerModeName = state.StreamerModeName ?? player.StreamerModeName;
                player.Platform = state.Platform ?? player.Platform;
                player.TeamIndex = state.TeamIndex ?? player.TeamIndex;
                player.IsUsingAnonymousMode = state.bUsingAnonymousMode ?? player.IsUsingAnonymousMode;
                player.RebootCounter = state.RebootCounter ?? player.RebootCounter;
                player.TeamKills = state.TeamKillScore ?? player.TeamKills;
                break;
            case ReplayPC { PlayerState: uint owner }:
                Player(owner).IsReplayOwner = true;
                break;
            case GameState { CurrentPlaylist: { } playlist }:
                Replay.GameData.CurrentPlaylist = playlist;
                break;
        }
    }

    private void ReadEvent(string? name, JsonElement chunk)
    {
        switch (name)
        {
            case "playerElim":
                var elimination = chunk.Deserialize<PlayerElimination>(Events)!;
                elimination.Info.StartTime = chunk.GetProperty("startTime").GetUInt32();
                Replay.Eliminations.Add(elimination);
                break;
            case "AthenaMatchStats":
                Replay.Stats = chunk.Deserialize<Stats>(Events);
                break;
            case "AthenaMatchTeamStats":
                Replay.TeamStats = chunk.Deserialize<TeamStats>(Events);
                break;
        }
    }
}
