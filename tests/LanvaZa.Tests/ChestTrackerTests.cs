/*
 * Checks that ChestTracker counts a chest's opening once per chest. An opening counts when the
 * chest is first seen intact, whether it later shows as searched, destroyed or dug up. Kinds are
 * tallied, and a chest already open when first seen is excluded.
 */
using LanvaZa.Chests;

public class ChestTrackerTests
{
    [Fact]
    public void Counts_a_chest_once_when_seen_intact_then_open()
    {
        var chests = new ChestTracker();
        chests.Observe(1, false, null, kind: "rare");
        chests.Observe(1, null, null);
        chests.Observe(1, null, 1, kind: "standard");
        chests.Observe(1, true, 2);
        chests.Observe(2, null, 0);
        chests.Observe(2, null, null, destroyed: true);
        chests.Observe(3, null, null);
        chests.Observe(3, null, null, dugUp: true);
        // Three openings, one each for chests 1, 2 and 3: chest 1's repeated updates after it
        // opened add nothing, chest 2 counts through destroyed and chest 3 through dugUp.
        Assert.Equal(3, chests.Openings);
        Assert.Equal(new Dictionary<string, int> { ["rare"] = 1, ["standard"] = 2 }, chests.ByKind);
    }

    [Fact]
    public void Excludes_a_chest_first_seen_open()
    {
        var chests = new ChestTracker();
        chests.Observe(1, true, null);
        chests.Observe(1, true, null);
        chests.Observe(2, null, 3);
        // Chest 1 is seen open twice and chest 2 with a nonzero count, so both are observed and
        // initially looted once each, and neither counts as an opening.
        Assert.Equal((0, 2, 2), (chests.Openings, chests.InitiallyLooted, chests.Observed));
    }
}
