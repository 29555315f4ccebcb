/*
 * Binds each chest class to one Blueprint export path through NetFieldExportGroup with minimal
 * parsing, so a container's replicated data is read into the subclass whose path matches. Every
 * class except BuriedChest declares nothing of its own and inherits all fields from
 * ChestSearchExport.
 */
namespace LanvaZa.Chests;

using FortniteReplayReader.Models.NetFieldExports.Items;
using Unreal.Core.Attributes;
using Unreal.Core.Models.Enums;

/// <summary>Standard tiered chest.</summary>
[NetFieldExportGroup("/Game/Building/ActorBlueprints/Containers/Tiered_Chest_Athena.Tiered_Chest_Athena_C", ParseMode.Minimal)]
public class StandardChest : ChestSearchExport { }

/// <summary>Always-spawning normal chest.</summary>
[NetFieldExportGroup("/Game/Building/ActorBlueprints/Containers/AlwaysSpawn_NormalChest.AlwaysSpawn_NormalChest_C", ParseMode.Minimal)]
public class GuaranteedChest : ChestSearchExport { }

/// <summary>Always-spawning rare chest.</summary>
[NetFieldExportGroup("/Game/Building/ActorBlueprints/Containers/AlwaysSpawn_RareChest.AlwaysSpawn_RareChest_C", ParseMode.Minimal)]
public class RareChest : ChestSearchExport { }

/// <summary>Child of a Rare Chest.</summary>
[NetFieldExportGroup("/Game/Building/ActorBlueprints/Containers/Tiered_Chest_5_Child.Tiered_Chest_5_Child_C", ParseMode.Minimal)]
public class RareChildChest : ChestSearchExport { }

/// <summary>Relic chest.</summary>
[NetFieldExportGroup("/RelicChest/Gameplay/B_TieredChest_Relics.B_TieredChest_Relics_C", ParseMode.Minimal)]
public class RelicChest : ChestSearchExport { }

/// <summary>Buried / Dug-up chest.</summary>
[NetFieldExportGroup("/Game/Athena/Items/ForagedItems/BuriedChest/B_Athena_BuriedChest_Chest.B_Athena_BuriedChest_Chest_C", ParseMode.Minimal)]
public class BuriedChest : ChestSearchExport
{
    /// <summary>
    /// Reads the replicated DugUp boolean. The property stays null until a value for it is read, so
    /// a null means no dug-up state has arrived yet, not that the chest is still buried.
    /// </summary>
    [NetFieldExport("DugUp", RepLayoutCmdType.PropertyBool)]
    public bool? DugUp { get; set; }
}
