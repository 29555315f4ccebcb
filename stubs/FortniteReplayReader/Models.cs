// Stand-in for the FortniteReplayReader library's replay model, which no registry serves here: the
// members that the project reads, filled by this stand-in's ReplayReader.
namespace FortniteReplayReader.Models
{
    using FortniteReplayReader.Models.Events;

    public class FortniteReplay
    {
        public ReplayHeader Header { get; } = new();
        public ReplayInfo Info { get; } = new();
        public GameData GameData { get; } = new();
        /// <summary>One a player-state channel, in the order first seen.</summary>
        public List<PlayerData> PlayerData { get; } = new();
        public List<PlayerElimination> Eliminations { get; } = new();
        public Stats? Stats { get; set; }
        public TeamStats? TeamStats { get; set; }
    }

    public class ReplayHeader { public string? Branch { get; set; } }

    public class ReplayInfo { public uint LengthInMs { get; set; } }

    public class GameData { public string? CurrentPlaylist { get; set; } }

    public class PlayerData
    {
        public string? EpicId { get; set; }
        public string? BotId { get; set; }
        /// <summary>bIsABot as recorded; null when never carried.</summary>
        public bool? RecordedBotFlag { get; set; }
        public string? PlayerName { get; set; }
        public string? PlayerNameCustomOverride { get; set; }
        public string? StreamerModeName { get; set; }
        public string? Platform { get; set; }
        public int? TeamIndex { get; set; }
        public bool? IsUsingAnonymousMode { get; set; }
        public int? RebootCounter { get; set; }
        public int? TeamKills { get; set; }
        public bool IsReplayOwner { get; set; }
    }
}

namespace FortniteReplayReader.Models.Events
{
    public class EventInfo { public uint StartTime { get; set; } }

    public class PlayerElimination
    {
        /// <summary>StartTime is in milliseconds from the recording's start.</summary>
        public EventInfo Info { get; } = new();
        public string? Eliminated { get; set; }
        public string? Eliminator { get; set; }
        public bool Knocked { get; set; }
        public int GunType { get; set; }
    }

    public class Stats
    {
        public uint Eliminations { get; set; }
        public uint Assists { get; set; }
        public float Accuracy { get; set; }
        public uint DamageToPlayers { get; set; }
        public uint DamageTaken { get; set; }
        public uint Revives { get; set; }
        public uint DamageToStructures { get; set; }
    }

    public class TeamStats { public uint Position { get; set; } }
}
