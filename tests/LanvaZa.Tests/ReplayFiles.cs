/*
 * Writes replays as JSON text for the reader to parse, built from two pieces. A frame chunk holds
 * a time plus export and closed-channel lists, and an export holds a channel, a group path and
 * properties. Stream wraps the chunks into one document in memory, and Write saves it to a new
 * temporary file.
 */
using System.Text;

/// <summary>Replays in the stand-in reader's JSON layout, written by the tests.</summary>
internal static class ReplayFiles
{
    public const string Sample = "sample.replay";
    public const string PlayerState = "/Script/FortniteGame.FortPlayerStateAthena";
    public const string Pawn = "/Game/Athena/PlayerPawn_Athena.PlayerPawn_Athena_C";

    /// <summary>
    /// exports and closed are pasted in raw, so callers pass comma-joined JSON fragments, as
    /// ReaderTests does.
    /// </summary>
    public static string Frame(double time, string exports = "", string closed = "") =>
        $$"""{ "time": {{time}}, "exports": [ {{exports}} ], "closed": [ {{closed}} ] }""";

    public static string Export(uint channel, string group, string properties) =>
        $$"""{ "channel": {{channel}}, "group": "{{group}}", "properties": { {{properties}} } }""";

    /// <summary>
    /// ReadReplay requires branch and lengthInMs, so every document carries both.
    /// </summary>
    public static MemoryStream Stream(params string[] chunks) =>
        new(Encoding.UTF8.GetBytes($$"""{ "branch": "test", "lengthInMs": 1000, "chunks": [ {{string.Join(", ", chunks)}} ] }"""));

    public static string Write(params string[] chunks)
    {
        var path = Path.Combine(Path.GetTempPath(), $"lanvaza-test-{Guid.NewGuid():N}.replay");
        File.WriteAllBytes(path, Stream(chunks).ToArray());
        return path;
    }
}
