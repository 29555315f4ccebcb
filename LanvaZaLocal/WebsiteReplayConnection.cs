/*
 * Pairs one web origin with the local decoder and lets it poll the replay watcher over HTTP.
 * IssuePairingCode sets a five-minute, single-use code. A POST to the connect path carrying that
 * code in the X-LanvaZa-Website header starts the watcher on new files only and returns a session
 * token, which later poll and disconnect calls must send in the same header. Each poll sends the
 * fingerprints the client already holds, and an imported result is kept and resent until its
 * fingerprint appears in that list.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Optional explicit connection between the public upload workspace and the local replay decoder.</summary>
internal sealed class WebsiteReplayConnection
{
    public const string Website = "https://workspace.example";
    /// <summary>
    /// Preflight grants cover only the one origin, POST and OPTIONS, and the custom header that
    /// carries codes and tokens.
    /// </summary>
    public const string CorsHeaders = $"Access-Control-Allow-Origin: {Website}\r\nVary: Origin\r\nAccess-Control-Allow-Methods: POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, X-LanvaZa-Website\r\n";

    private const string Connect = "/api/website/connect";
    private const string Poll = "/api/website/poll";
    private const string Disconnect = "/api/website/disconnect";

    private readonly DesktopReplayWatch watcher;
    private string? pairingCode;
    /// <summary>
    /// Starts at DateTime.MinValue, so connect fails until a code has been issued.
    /// </summary>
    private DateTime codeExpires;
    private string? sessionToken;
    /// <summary>
    /// Cleared on connect, disconnect and whenever a poll acknowledges it, so an import from an
    /// earlier session is not handed to a new one.
    /// </summary>
    private JsonElement? pendingImport;

    public WebsiteReplayConnection(string? folder = null) => watcher = new(folder);

    /// <summary>Whether this optional API should handle a request path.</summary>
    public static bool Handles(string path) => path is Connect or Poll or Disconnect;

    /// <summary>Rotates the single-use code displayed only by the local launcher.</summary>
    public string IssuePairingCode()
    {
        pairingCode = RandomToken();
        codeExpires = DateTime.UtcNow.AddMinutes(5);
        return JsonSerializer.Serialize(new { code = pairingCode });
    }

    /// <summary>Pairs the exact website origin and lets it poll only this decoder's local state machine.</summary>
    public async Task<Reply> Handle(string method, string path, Dictionary<string, string> headers, Stream stream, CancellationToken cancellationToken)
    {
        if (headers.GetValueOrDefault("Origin") != Website) return Error(403, "This origin cannot connect to the local decoder.", false);
        if (method == "OPTIONS") return headers.GetValueOrDefault("Access-Control-Request-Method") == "POST" ? new(200, "", true) : Error(405, "Unsupported request.", true);
        if (method != "POST") return Error(405, "Unsupported request.", true);
        string? candidate = headers.GetValueOrDefault("X-LanvaZa-Website");
        if (path == Connect)
        {
            if (DateTime.UtcNow >= codeExpires || !Matches(candidate, pairingCode)) return Error(403, "Pairing expired. Approve a new connection in the local workspace.", true);
            // Clearing the code right after a match makes it single-use, even when starting the
            // watcher then fails.
            pairingCode = null;
            try { watcher.Start(true); }
            catch (Exception) { return Error(422, "The launcher could not start watching the Fortnite replay folder.", true); }
            pendingImport = null;
            sessionToken = RandomToken();
            return Ok(new { token = sessionToken, status = "watching" });
        }
        // Poll and disconnect both need the current session token; a new connect replaces it, so
        // older sessions are rejected.
        if (!Matches(candidate, sessionToken)) return Error(403, "Connection expired. Pair the local decoder again.", true);
        if (path == Disconnect) { sessionToken = null; pendingImport = null; watcher.Stop(); return Ok(new { status = "stopped" }); }

        try
        {
            // The 4096-byte cap fits the 60-hash limit: 60 quoted hashes take 3,960 characters,
            // and with 59 commas and two brackets the body is 4,021.
            if (headers.ContainsKey("Transfer-Encoding") || !int.TryParse(headers.GetValueOrDefault("Content-Length"), out var length) || length <= 0 || length > 4096) return Error(400, "Invalid watcher request.", true);
            byte[] body = new byte[length];
            await stream.ReadExactlyAsync(body, cancellationToken);
            string[]? hashes = JsonSerializer.Deserialize<string[]>(body);
            // Each fingerprint must be 64 hex characters, the length of a SHA-256 digest in hex.
            if (hashes == null || hashes.Length > 60 || hashes.Any(hash => hash == null || hash.Length != 64 || hash.Any(character => !Uri.IsHexDigit(character)))) return Error(400, "Invalid replay fingerprints.", true);
            HashSet<string> known = new(hashes, StringComparer.OrdinalIgnoreCase);
            // Case-insensitive matching lets the client echo fingerprints in either case. An
            // unacknowledged import is resent without ticking the watcher.
            if (pendingImport is JsonElement pending && !known.Contains(pending.GetProperty("fingerprint").GetString()!)) return Ok(pending);
            pendingImport = null;
            JsonElement result = JsonSerializer.SerializeToElement(watcher.Tick(known));
            // Only imports are remembered; duplicate, skipped and watching replies are sent once.
            if (result.GetProperty("status").GetString() == "imported") pendingImport = result;
            return Ok(result);
        }
        catch (JsonException) { return Error(400, "Invalid watcher request.", true); }
        catch (Exception) { return Error(422, "Auto-import paused. Check the local decoder and reconnect.", true); }
    }

    /// <summary>
    /// Codes and tokens are both 64 uppercase hex characters from 32 random bytes, and the byte
    /// comparison is case-sensitive, so clients must echo them exactly.
    /// </summary>
    private static bool Matches(string? candidate, string? expected) => candidate is { Length: 64 } && expected is { } && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(candidate), Encoding.UTF8.GetBytes(expected));
    private static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private static Reply Ok(object body) => new(200, JsonSerializer.Serialize(body), true);
    private static Reply Error(int status, string error, bool cors = true) => new(status, JsonSerializer.Serialize(new { error }), cors);

    /// <summary>Transport-neutral HTTP response produced by the pairing handler.</summary>
    public record Reply(int Status, string Json, bool AllowWebsite);
}
