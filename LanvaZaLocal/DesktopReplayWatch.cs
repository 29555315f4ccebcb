/*
 * Polls one replay folder and hands at most one finished recording per Tick call to the decoder.
 * Start records every file already present in seen, and optionally in excluded. Tick then requires
 * a file's size and write time to stay unchanged across ticks and for 30 seconds. It then copies
 * the file to a temp snapshot, hashes it, and decodes it unless the caller's saved set already
 * holds that hash. An unexpected failure during import stops polling until Start runs again.
 */
using System.Text.Json;

/// <summary>Automatically sends Fortnite's completed local replay files to the existing importer.</summary>
internal sealed class DesktopReplayWatch(string? folder = null)
{
    /// <summary>Fortnite's standard Windows replay folder.</summary>
    public string Folder { get; } = folder ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FortniteGame", "Saved", "Demos");

    /// <summary>Whether replay polling is active.</summary>
    public bool Running { get; private set; }

    /// <summary>
    /// Keyed by file name, case-insensitively. Holds the last observed size and write time, when
    /// that pair was first seen, and whether the file is finished with.
    /// </summary>
    private readonly Dictionary<string, Seen> seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names Tick ignores for the whole session, even if they later change; filled only by Start
    /// with newFilesOnly.
    /// </summary>
    private readonly HashSet<string> excluded = new(StringComparer.OrdinalIgnoreCase);

    private IEnumerable<FileInfo> Files() =>
        new DirectoryInfo(Folder).EnumerateFiles("*.replay", SearchOption.TopDirectoryOnly)
            .Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0);

    /// <summary>Starts polling, optionally ignoring recordings that already exist.</summary>
    public object Start(bool newFilesOnly = false)
    {
        if (!Directory.Exists(Folder)) throw new InvalidDataException("Fortnite replay folder was not found for this Windows user.");
        // Resetting both makes a restart forget earlier state. Files present now are stored with
        // Done set, so they are imported only if their size or write time later changes.
        seen.Clear(); excluded.Clear();
        foreach (var f in Files())
        {
            seen[f.Name] = new Seen(f.Length, f.LastWriteTimeUtc.Ticks, DateTime.UtcNow, true);
            if (newFilesOnly) excluded.Add(f.Name);
        }
        Running = true;
        return new { status = "watching", folder = Folder, message = "Watching Fortnite replays. Existing files skipped; waiting for new or changed recordings." };
    }

    /// <summary>Stops polling without affecting the already-imported history.</summary>
    public object Stop() { Running = false; return new { status = "stopped", message = "Desktop auto-import stopped." }; }

    /// <summary>Checks for a completed replay and decodes at most one file per call, skipping replays whose hash is already saved.</summary>
    public object Tick(HashSet<string> saved)
    {
        if (!Running) return new { status = "stopped", message = "Desktop auto-import is stopped." };
        if (!Directory.Exists(Folder)) { Running = false; throw new InvalidDataException("Fortnite replay folder is no longer available."); }

        // Oldest writes come first, so the earliest pending recording is the one handled by this
        // call.
        foreach (var f in Files().OrderBy(f => f.LastWriteTimeUtc))
        {
            if (excluded.Contains(f.Name)) continue;
            var now = DateTime.UtcNow;
            // A new or changed file only gets a fresh Stable timestamp here, so it can be imported
            // no earlier than a later tick.
            if (!seen.TryGetValue(f.Name, out var prior) || prior.Size != f.Length || prior.Modified != f.LastWriteTimeUtc.Ticks)
            { seen[f.Name] = new Seen(f.Length, f.LastWriteTimeUtc.Ticks, now, false); continue; }
            // Example: a file whose size last changed at 12:00:00 and was unchanged at 12:00:20
            // still waits; at 12:00:31 it passes if its write time is also at least 30 seconds
            // old.
            if (prior.Done || f.Length == 0 || now - prior.Stable < TimeSpan.FromSeconds(30) || now - f.LastWriteTimeUtc < TimeSpan.FromSeconds(30)) continue;
            // 262,144,000 bytes is 250 × 1,048,576. The file is marked done so the skip is
            // reported only once.
            if (f.Length > 262_144_000) { seen[f.Name] = prior with { Done = true }; return new { status = "skipped", message = "Skipped a replay larger than 250 MB." }; }
            var snapshot = Path.Combine(Path.GetTempPath(), $"lanvaza-watch-{Guid.NewGuid():N}.replay");
            try
            {
                try
                {
                    // Sharing only reads makes the open fail with an IOException while another
                    // process still has the file open for writing, and the catch below retries on
                    // a later tick. A length change since the stable check also skips the file.
                    using (var source = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (source.Length != prior.Size) continue;
                        using var output = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                        source.CopyTo(output);
                    }
                }
                catch (IOException) { continue; }

                // Re-reading metadata after the copy rejects a snapshot taken while the file was
                // being rewritten.
                f.Refresh();
                if (!f.Exists || f.Length != prior.Size || f.LastWriteTimeUtc.Ticks != prior.Modified) continue;
                string hash;
                using (var hashStream = File.OpenRead(snapshot))
                    hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(hashStream)).ToLowerInvariant();
                // Marked done before the duplicate check and decode, so neither a duplicate nor a
                // failed decode is retried for the same size and write time.
                seen[f.Name] = prior with { Done = true };
                if (saved.Contains(hash)) return new { status = "duplicate", message = "Duplicate replay skipped: " + f.Name };
                var json = Analysis.Run(snapshot, Path.GetFileNameWithoutExtension(f.Name), f.LastWriteTimeUtc);
                using var doc = JsonDocument.Parse(json);
                return new { status = "imported", fingerprint = hash, summary = doc.RootElement.Clone(), message = "Imported " + f.Name };
            }
            catch (UnauthorizedAccessException) { Running = false; throw new InvalidDataException("Read access to the replay folder was denied."); }
            catch (InvalidDataException) { Running = false; throw; }
            catch { Running = false; throw new InvalidDataException("A new replay could not be decoded. Wait until the match ends, import it manually, then restart watching."); }
            finally { try { File.Delete(snapshot); } catch { } }
        }
        return new { status = "watching", message = "Watching Fortnite replays. Waiting for a completed, stable recording." };
    }

    private sealed record Seen(long Size, long Modified, DateTime Stable, bool Done);
}
