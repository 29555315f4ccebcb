/*
 * Sorts each actor id by how it looks the first time it is seen. If it is already open, it is
 * tallied as initially looted and never counted. If it is intact, it becomes eligible, and its
 * first later open sighting adds one to Openings and to ByKind. That ByKind entry uses the kind
 * given at first sighting.
 */
namespace LanvaZa.Chests;

/// <summary>
/// Counts only chest actors first observed as intact and then later observed
/// as searched, animated open, destroyed or dug up.
/// </summary>
public sealed class ChestTracker
{
    public Dictionary<string, int> ByKind { get; } = new();
    public int Openings { get; private set; }
    public int InitiallyLooted { get; private set; }
    public int Observed => states.Count;
    private readonly Dictionary<uint, State> states = new();
    private sealed class State { public bool HasIntact, Counted, InitiallyLooted; public string Kind = "standard"; }

    public void Observe(uint id, bool? searched, uint? animation, bool destroyed = false, bool dugUp = false, string kind = "standard")
    {
        if (!states.TryGetValue(id, out var state)) states[id] = state = new() { Kind = kind };
        // A null searched or animation counts as not open, because the lifted comparison with a
        // null animation is false.
        bool open = searched == true || animation > 0 || destroyed || dugUp;
        if (!state.HasIntact && !state.Counted && !state.InitiallyLooted) { if (open) { state.InitiallyLooted = true; InitiallyLooted++; } else state.HasIntact = true; return; }
        if (open && state.HasIntact && !state.Counted && !state.InitiallyLooted)
        {
            state.Counted = true; Openings++;
            ByKind[state.Kind] = ByKind.GetValueOrDefault(state.Kind) + 1;
        }
    }
}
