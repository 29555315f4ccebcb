namespace LanvaZa.Chests;

// Abstract base class representing the Fortnite chest/container actors that
// support searching and looting. Concrete subclasses map to specific
// Unreal Engine Blueprint classes found in Fortnite .replay files.

using FortniteReplayReader.Models.NetFieldExports.Items;

/// <summary>
/// Base type for every Fortnite searchable container (chests, relics, buried caches).
/// </summary>
public abstract class ChestSearchExport : BaseContainer { }
