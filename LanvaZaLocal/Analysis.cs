/*
 * Decodes a replay file in two passes and returns a JSON summary of the recording player's
 * session. The first pass, with PerspectiveReader, yields the last decoded frame time along with
 * chest counts, pawn returns, reboot signals, team histories, placements and the winner. That time
 * becomes the cutoff for the second pass, with BoundedEventReader, and for filtering:
 * eliminations, knocks, returns and placements after it are dropped. Players get ids from their
 * roster position. An event links to a player only when exactly one roster entry matches its id.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FortniteReplayReader.Models;
using FortniteReplayReader.Models.Events;

internal static class Analysis
{
    public static string Run(string file, string name, DateTime? recordingSavedAt = null)
    {
        var timer = Stopwatch.StartNew();
        Assembly.Load("LanvaZa.ChestReplayReader");
        var reader = new PerspectiveReader();
        using var stream = File.OpenRead(file);
        var replay = reader.ReadReplay(stream);
        // Fails before the second pass when no frame time was decoded, since every later filter
        // compares against this cutoff.
        if (reader.LastTime <= 0) throw new InvalidDataException("No recorded gameplay frames were decoded.");
        var bounded = new BoundedEventReader(reader.LastTime);
        // A second stream is opened so the bounded reader starts reading from the beginning of the
        // file.
        using var eventStream = File.OpenRead(file); var eventReplay = bounded.ReadReplay(eventStream);
        var eliminations = eventReplay.Eliminations;
        var roster = replay.PlayerData.ToList();
        var owners = roster.Where(p => p.IsReplayOwner).ToList();
        // Exactly one owner with a non-empty Epic id is required, because returns and outcome are
        // keyed on that id.
        if (owners.Count != 1 || string.IsNullOrEmpty(owners[0].EpicId)) throw new InvalidDataException("The recording player could not be identified uniquely.");
        var owner = owners[0];
        // A null or zero team index never counts as a victory, even if the winner matches.
        bool victory = owner.TeamIndex > 0 && reader.Winner == owner.TeamIndex;
        double cutoff = reader.LastTime;
        // Start times are in milliseconds, so 125400 becomes 125.4 s. Knocks are excluded. Repeats
        // with the same victim, eliminator and time collapse to one.
        var retained = eliminations.Where(e => !e.Knocked && e.Info.StartTime / 1000.0 <= cutoff).OrderBy(e => e.Info.StartTime)
            .GroupBy(e => (e.Eliminated, e.Eliminator, e.Info.StartTime)).Select(g => g.First()).ToList();
        // Events that are dropped here are reported as unresolved in coverage.
        var mapped = retained.Where(e => Find(e.Eliminator) != null && Find(e.Eliminated) != null).ToList();
        // A return counts only if the owner was eliminated before it, within 1 s of its recorded
        // death time. It is labelled a reboot when an owner reboot signal lies within 2 s, and
        // then takes that signal's time. For example, a return at 300.0 with a signal at 301.5 is
        // a reboot at 301.5.
        var returns = reader.PawnReturns.Where(r => r.Player == owner && r.Time <= cutoff && retained.Any(e => Eq(e.Eliminated, owner.EpicId)
            && e.Info.StartTime / 1000.0 < r.Time && Math.Abs(e.Info.StartTime / 1000.0 - r.DiedAt) <= 1))
            .Select(r => { var signal = reader.RebootSignals.FirstOrDefault(s => s.Player == owner && Math.Abs(s.Time - r.Time) <= 2); return new {
                time = (double)(signal?.Time ?? r.Time), type = signal != null ? "reboot" : "respawn", evidence = signal != null ? "reboot-completed-and-new-pawn" : "new-pawn-after-elimination" }; })
            .GroupBy(r => (r.time, r.type)).Select(g => g.First()).OrderBy(r => r.time).ToArray();
        // Ids follow roster order, so the fourth entry is "p3". Each call rescans the roster.
        string Id(PlayerData p) => "p" + roster.IndexOf(p);
        // Encounter keys are lowercase SHA-256 hex of lowercased 32-hex Epic ids, and are null for
        // bots or other ids. A player's death is their first retained elimination. Duration is
        // never shorter than the cutoff. Observed openings are null when no containers were seen.
        return JsonSerializer.Serialize(new {
            recordingSavedAt, matchStats = eventReplay.Stats is { } stats ? new { eliminations = stats.Eliminations, playerDamage = stats.DamageToPlayers, assists = stats.Assists, accuracy = stats.Accuracy, damageTaken = stats.DamageTaken, revives = stats.Revives, structureDamage = stats.DamageToStructures } : null, teamEliminations = owner.TeamKills, recordedFinish = eventReplay.TeamStats?.Position, chestTracking = new {
            version = 2, observedOpenings = reader.Chests.Observed <= 0 ? (int?)null : reader.Chests.Openings, observedContainers = reader.Chests.Observed, initiallyLootedExcluded = reader.Chests.InitiallyLooted, scope = "recorded-nearby", attribution = "unknown", types = "supported-chests-v2", byKind = reader.Chests.ByKind, throughSeconds = cutoff },
            returnsVersion = 1,
            returns, identityFlagsVersion = 2, recordedNamesVersion = 1, analysisScope = "recorded-session", outcome = victory ? "victory" : "recording-ended", cutoff, winningTeam = victory ? reader.Winner : null,
            name, mode = "Fortnite replay · " + (replay.GameData.CurrentPlaylist ?? "Playlist unavailable"),
            duration = Math.Max(replay.Info.LengthInMs / 1000.0, cutoff), perspectiveId = Id(owner),
            players = roster.Select(p => new { id = Id(p),
                encounterKey = p.RecordedBotFlag == true || !Regex.IsMatch(p.EpicId ?? "", "^[a-fA-F0-9]{32}$") ? null : "epic:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(p.EpicId.ToLowerInvariant()))).ToLowerInvariant(),
                name = p.PlayerName ?? p.PlayerNameCustomOverride ?? p.StreamerModeName ?? (p.IsUsingAnonymousMode == true ? "Anonymous" : "Name unavailable"),
                platform = p.Platform, team = p.TeamIndex?.ToString() ?? "Unknown", anonymous = p.IsUsingAnonymousMode, bot = p.RecordedBotFlag, rebootCount = p.RebootCounter,
                teamHistory = reader.TeamHistory.TryGetValue(p, out var h) ? h.Select(t => new { time = t.Time, team = t.Team.ToString() }).ToArray() : Array.Empty<object>(),
                placement = reader.Placements.TryGetValue(p, out var pl) && pl.Time <= cutoff ? pl.Position : (int?)null, death = retained.Where(e => Eq(e.Eliminated, p.EpicId) || Eq(e.Eliminated, p.BotId)).Select(e => (double?)e.Info.StartTime / 1000).FirstOrDefault() }),
            knocks = eliminations.Where(e => e.Knocked && e.Info.StartTime / 1000.0 <= cutoff && Find(e.Eliminator) != null && Find(e.Eliminated) != null).OrderBy(e => e.Info.StartTime)
                .GroupBy(e => (e.Eliminated, e.Eliminator, e.Info.StartTime)).Select(g => g.First())
                .Select(e => new { time = (double)e.Info.StartTime / 1000, killer = Id(Find(e.Eliminator)), victim = Id(Find(e.Eliminated)), weapon = "Weapon code " + e.GunType }),
            events = mapped.Select(e => new { time = (double)e.Info.StartTime / 1000, killer = Id(Find(e.Eliminator)), victim = Id(Find(e.Eliminated)), weapon = "Weapon code " + e.GunType }),
            coverage = new { cutoffReason = "recording-end", version = replay.Header.Branch, cutoffConfirmed = true, cutoffSeconds = cutoff, deathSignalFrameSeconds = reader.LastTime, eliminationEvents = retained.Count, mappedEvents = mapped.Count, unresolvedEvents = retained.Count - mapped.Count, opponentBotCount = (int?)null, elapsedMs = timer.ElapsedMilliseconds, notes = "Analysis includes the complete recorded session, including spectating and reboots. The boundary is the last decoded gameplay frame, not a verified lobby-return signal. AI flags include NPCs; hiring is not inferred. Team histories record changes during the session. Names and platforms are shown only as recorded in this replay; anonymous-in-game flags are retained. No external identity lookups are performed." }
        });
        // Null or empty ids never match, so players lacking a bot id are not paired with each
        // other.
        bool Eq(string a, string b) => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        // Returns null both when no player matches and when several do, so ambiguous ids stay
        // unlinked.
        PlayerData? Find(string id) { var candidates = roster.Where(p => Eq(p.EpicId, id) || Eq(p.BotId, id)).ToList(); return candidates.Count == 1 ? candidates[0] : null; }
    }
}
class StopPerspective : Exception { }
