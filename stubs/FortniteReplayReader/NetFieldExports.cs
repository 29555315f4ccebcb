// Stand-in for the FortniteReplayReader library's export types, which no registry serves here: the
// groups the project reads, with nullable properties named after the replicated properties.
using Unreal.Core.Attributes;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

namespace FortniteReplayReader.Models.NetFieldExports.Items
{
    /// <summary>A searchable container; the project's chest types name its groups.</summary>
    public abstract class BaseContainer : INetFieldExportGroup
    {
        [NetFieldExport("bAlreadySearched", RepLayoutCmdType.PropertyBool)]
        public bool? bAlreadySearched { get; set; }

        [NetFieldExport("SearchAnimationCount", RepLayoutCmdType.PropertyUInt32)]
        public uint? SearchAnimationCount { get; set; }

        [NetFieldExport("bDestroyed", RepLayoutCmdType.PropertyBool)]
        public bool? bDestroyed { get; set; }
    }
}

namespace FortniteReplayReader.Models.NetFieldExports
{
    /// <summary>
    /// The ParseMode given here has no effect in this stub, whose attribute keeps only the path, so
    /// every listed group is read; Unreal.Core uses the mode to leave a group unread when a parse
    /// runs at a lower mode.
    /// </summary>
    [NetFieldExportGroup("/Script/FortniteGame.FortPlayerStateAthena", ParseMode.Minimal)]
    public class FortPlayerState : INetFieldExportGroup
    {
        [NetFieldExport("UniqueId", RepLayoutCmdType.PropertyString)]
        public string? UniqueId { get; set; }

        [NetFieldExport("BotUniqueId", RepLayoutCmdType.PropertyString)]
        public string? BotUniqueId { get; set; }

        [NetFieldExport("bIsABot", RepLayoutCmdType.PropertyBool)]
        public bool? bIsABot { get; set; }

        [NetFieldExport("PlayerNamePrivate", RepLayoutCmdType.PropertyString)]
        public string? PlayerNamePrivate { get; set; }

        [NetFieldExport("PlayerNameCustomOverride", RepLayoutCmdType.PropertyString)]
        public string? PlayerNameCustomOverride { get; set; }

        [NetFieldExport("StreamerModeName", RepLayoutCmdType.PropertyString)]
        public string? StreamerModeName { get; set; }

        [NetFieldExport("Platform", RepLayoutCmdType.PropertyString)]
        public string? Platform { get; set; }

        [NetFieldExport("TeamIndex", RepLayoutCmdType.PropertyInt)]
        public int? TeamIndex { get; set; }

        [NetFieldExport("bUsingAnonymousMode", RepLayoutCmdType.PropertyBool)]
        public bool? bUsingAnonymousMode { get; set; }

        [NetFieldExport("RebootCounter", RepLayoutCmdType.PropertyInt)]
        public int? RebootCounter { get; set; }

        [NetFieldExport("TeamKillScore", RepLayoutCmdType.PropertyInt)]
        public int? TeamKillScore { get; set; }

        [NetFieldExport("Place", RepLayoutCmdType.PropertyInt)]
        public int? Place { get; set; }
    }

    [NetFieldExportGroup("/Game/Athena/PlayerPawn_Athena.PlayerPawn_Athena_C", ParseMode.Minimal)]
    public class PlayerPawn : INetFieldExportGroup
    {
        /// <summary>The channel of this pawn's player state.</summary>
        [NetFieldExport("PlayerState", RepLayoutCmdType.PropertyUInt32)]
        public uint? PlayerState { get; set; }
    }

    [NetFieldExportGroup("/Game/Athena/Athena_GameState.Athena_GameState_C", ParseMode.Minimal)]
    public class GameState : INetFieldExportGroup
    {
        [NetFieldExport("WinningTeam", RepLayoutCmdType.PropertyInt)]
        public int? WinningTeam { get; set; }

        [NetFieldExport("CurrentPlaylist", RepLayoutCmdType.PropertyString)]
        public string? CurrentPlaylist { get; set; }
    }

    [NetFieldExportGroup("/Game/Athena/Athena_PlayerController.Athena_PlayerController_C", ParseMode.Minimal)]
    public class ReplayPC : INetFieldExportGroup
    {
        /// <summary>The channel of the recording player's state.</summary>
        [NetFieldExport("PlayerState", RepLayoutCmdType.PropertyUInt32)]
        public uint? PlayerState { get; set; }
    }
}
