/*
 * Runs a local HTTP/1.1 decoder on the loopback port, or, given --analyse, decodes one replay file
 * to a JSON file and exits. In server mode it first claims the single-instance slot, then binds
 * the fixed port, and only then marks itself ready, so a second launch either reuses this server
 * or gives up. Connections are handled one at a time, one request each: headers are read byte by
 * byte, the Host is checked, and the path is routed to the website connection, static files, the
 * desktop watcher or replay analysis. POST routes need the per-run token and the local Origin, and
 * every reply goes out through WriteResponse with Connection: close.
 */
using LanvaZaLocal;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

const int port = 18787;
const string address = "http://localhost:18787";

// Command-line mode writes Analysis.Run output for args[1] to args[2], using the file name without
// extension as the match name and its last write time; exit code 0 on success, 1 on any exception.
if (args.Length == 3 && args[0] == "--analyse")
{
    try
    {
        File.WriteAllText(args[2], Analysis.Run(args[1], Path.GetFileNameWithoutExtension(args[1]), File.GetLastWriteTimeUtc(args[1])));
        Console.WriteLine("Analysis saved. Perspective cutoff confirmed.");
        return 0;
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex.Message);
        return 1;
    }
}

var noBrowser = args.Length == 1 && args[0] == "--no-browser";
// Only no arguments or exactly --no-browser start the server; anything else exits with code 2.
if (args.Length != 0 && !noBrowser)
{
    Console.Error.WriteLine("Usage: LanvaZaLocal.exe [--analyse replay-path output-json]");
    return 2;
}

using var instance = new SingleInstance();
if (!instance.Acquired)
{
    // Another process holds the instance: if it reports ready, this launch only opens the browser
    // at the shared address and exits 0; otherwise it exits 1.
    if (instance.WaitUntilReady()) { if (!noBrowser) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true }); } catch { } } Console.WriteLine("Reused the existing LanvaZa decoder."); return 0; }
    StartupMessage.Show("Another LanvaZa decoder is still starting or stopping. Please try again in a moment.", noBrowser);
    return 1;
}

// 32 random bytes give a 64-character hex token that is new for each run.
var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
// Bind before SingleInstance.MarkReady(): never fall back to a different port,
// because that would split history.
var server = new TcpListener(IPAddress.Loopback, port);
try { server.Start(); }
catch (SocketException)
{
    StartupMessage.Show("LanvaZa could not use localhost:18787. Close older LanvaZa decoders first, then open this version again. No alternate port was opened, so your history stays at one address.", noBrowser);
    return 1;
}
// Marked ready only after the bind succeeded, so a waiting second launch never reuses a server
// that has no listener.
instance.MarkReady();
Console.WriteLine("LanvaZa is running at http://localhost:18787");
try { if (!noBrowser) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true }); }
catch
{
    StartupMessage.Show("Open http://localhost:18787 in Chrome.", noBrowser);
}

DesktopReplayWatch desktopWatch = new(null);
WebsiteReplayConnection websiteConnection = new(null);

while (true)
{
    using TcpClient client = await server.AcceptTcpClientAsync();
    using NetworkStream socket = client.GetStream();
    // One three-minute budget covers reading the header and any body for this connection.
    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
    try
    {
        var headerBytes = new List<byte>();
        var one = new byte[1];
        // Reading one byte at a time stops exactly at the blank line, leaving any body unread in
        // the stream for the route handler. Reaching 16384 bytes without that blank line is
        // rejected below as a bad request.
        while (headerBytes.Count < 16384)
        {
            if (await socket.ReadAsync(one, timeout.Token) == 0) { break; }
            headerBytes.Add(one[0]);
            var count = headerBytes.Count;
            if (count >= 4 && headerBytes[count - 4] == '\r' && headerBytes[count - 3] == '\n' && headerBytes[count - 2] == '\r' && headerBytes[count - 1] == '\n') { break; }
        }
        var lines = Encoding.ASCII.GetString(headerBytes.ToArray()).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || !requestLine[1].StartsWith('/') || headerBytes.Count >= 16384)
        {
            await WriteResponse(socket, 400, "Bad request.");
            continue;
        }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A header line without a colon, or one starting with it, and any repeated name (compared
        // case-insensitively) throws, and the outer catch answers 400.
        foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0 || !headers.TryAdd(line.Substring(0, colon), line.Substring(colon + 1).Trim()))
            {
                throw new InvalidDataException("Invalid or duplicate header.");
            }
        }
        // Only requests whose Host is exactly localhost:18787 are served; a missing Host gives
        // null and is refused too.
        if (headers.GetValueOrDefault("Host") != $"localhost:{port}")
        {
            await WriteResponse(socket, 403, "Invalid host.");
            continue;
        }
        var method = requestLine[0];
        var url = new Uri(address + requestLine[1]);

        // Website routes are handled before any method or token check and reply with JSON, adding
        // CORS headers when the reply allows the website.
        if (WebsiteReplayConnection.Handles(url.AbsolutePath))
        {
            var reply = await websiteConnection.Handle(method, url.AbsolutePath, headers, socket, timeout.Token);
            await WriteResponse(socket, reply.Status, reply.Json, "application/json", reply.AllowWebsite);
            continue;
        }

        if (method == "GET")
        {
            if (url.AbsolutePath == "/chest-glow-cyan.png")
            {
                var image = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "www", "chest-glow-cyan.png"));
                var imageHead = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: image/png\r\nContent-Length: {image.Length}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
                await socket.WriteAsync(imageHead);
                await socket.WriteAsync(image);
                continue;
            }
            string? file = url.AbsolutePath switch
            {
                "/" => "index.html",
                "/index.html" => "index.html",
                "/app.js" => "app.js",
                "/settings.js" => "settings.js",
                "/style.css" => "style.css",
                "/website-pair.js" => "website-pair.js",
                _ => null
            };
            // The health check is matched after the file lookup but before the 404, since
            // /api/health is not in the file table.
            if (url.AbsolutePath == "/api/health")
            {
                await WriteResponse(socket, 200, "{\"status\":\"ready\",\"decoder\":\"local\"}", "application/json");
                continue;
            }
            if (file == null)
            {
                await WriteResponse(socket, 404, "Not found.");
                continue;
            }
            var page = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "www", file));
            if (file == "index.html")
            {
                // index.html is the only place the token is handed out. The POST routes below
                // require it back in X-LanvaZa-Token, together with an Origin equal to the local
                // address.
                page = page.Replace("</head>", "<meta name=\"lanvaza-local-token\" content=\"" + token + "\"></head>");
            }
            await WriteResponse(socket, 200, page, file.EndsWith(".js") ? "text/javascript" : file.EndsWith(".css") ? "text/css" : "text/html");
            continue;
        }

        // Only POST to these four paths, or any path under /api/watch/, goes on; everything else
        // gets 405. Because && binds tighter than ||, the path tests form one group.
        if (method != "POST" || url.AbsolutePath != "/api/analyse" && url.AbsolutePath != "/api/stop" && url.AbsolutePath != "/api/website-pair" && !url.AbsolutePath.StartsWith("/api/watch/", StringComparison.Ordinal))
        {
            await WriteResponse(socket, 405, "Unsupported request.");
            continue;
        }
        if (headers.GetValueOrDefault("X-LanvaZa-Token") != token || headers.GetValueOrDefault("Origin") != address)
        {
            await WriteResponse(socket, 403, "Invalid local session.");
            continue;
        }
        // The pairing code is only issued to a caller that passed the token and Origin check
        // above.
        if (url.AbsolutePath == "/api/website-pair")
        {
            await WriteResponse(socket, 200, websiteConnection.IssuePairingCode(), "application/json");
            continue;
        }

        if (url.AbsolutePath.StartsWith("/api/watch/", StringComparison.Ordinal))
        {
            try
            {
                object result;
                if (url.AbsolutePath == "/api/watch/start")
                {
                    result = desktopWatch.Start(false);
                }
                else if (url.AbsolutePath == "/api/watch/stop")
                {
                    result = desktopWatch.Stop();
                }
                else if (url.AbsolutePath == "/api/watch/tick")
                {
                    // Tick bodies must carry a Content-Length from 1 to 4096 and no
                    // Transfer-Encoding.
                    if (headers.ContainsKey("Transfer-Encoding") || !int.TryParse(headers.GetValueOrDefault("Content-Length"), out var tickLength) || tickLength <= 0 || tickLength > 4096)
                    {
                        throw new InvalidDataException("Invalid watcher request.");
                    }
                    var tickBody = new byte[tickLength];
                    await socket.ReadExactlyAsync(tickBody, timeout.Token);
                    var fingerprints = JsonSerializer.Deserialize<string[]>(tickBody) ?? Array.Empty<string>();
                    // At most 60 fingerprints, each exactly 64 hex digits; a null entry in the
                    // JSON array fails this check. Duplicates differing only in letter case
                    // collapse in the set.
                    if (fingerprints.Length > 60 || fingerprints.Any(s => s == null || s.Length != 64 || s.Any(c => !Uri.IsHexDigit(c))))
                    {
                        throw new InvalidDataException("Invalid replay fingerprints.");
                    }
                    result = desktopWatch.Tick(new HashSet<string>(fingerprints, StringComparer.OrdinalIgnoreCase));
                }
                else
                {
                    await WriteResponse(socket, 404, "Not found.");
                    continue;
                }
                await WriteResponse(socket, 200, JsonSerializer.Serialize(result), "application/json");
            }
            catch (Exception ex)
            {
                // Any watcher failure also stops the watcher. Only InvalidDataException messages
                // reach the client; other errors get a fixed text.
                desktopWatch.Stop();
                await WriteResponse(socket, 422, JsonSerializer.Serialize(new { error = ex is InvalidDataException ? ex.Message : "Desktop watcher could not read the replay folder." }), "application/json");
            }
            continue;
        }

        // The reply is written before the listener stops; returning 0 then disposes the
        // single-instance object through its using declaration.
        if (url.AbsolutePath == "/api/stop")
        {
            await WriteResponse(socket, 200, "{\"status\":\"stopped\"}", "application/json");
            server.Stop();
            return 0;
        }

        // 262144000 bytes is 250 × 1024 × 1024. Chunked uploads and missing, zero or larger
        // lengths are refused with 413 before anything is read.
        if (headers.ContainsKey("Transfer-Encoding") || !long.TryParse(headers.GetValueOrDefault("Content-Length"), out var length) || length <= 0 || length > 262144000)
        {
            await WriteResponse(socket, 413, "{\"error\":\"Choose a replay under 250 MB.\"}", "application/json");
            continue;
        }
        // A GUID name with CreateNew means the temp file never overwrites an existing one; the
        // finally below deletes it whether analysis succeeded or not.
        var temp = Path.Combine(Path.GetTempPath(), $"lanvaza-{Guid.NewGuid():N}.replay");
        try
        {
            try
            {
                await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536];
                    long total = 0;
                    while (total < length)
                    {
                        // Each read is capped at the bytes still owed. For example, with length
                        // 100000 the first read asks for up to 65536 and the next for at most
                        // 34464, so nothing past the body is consumed.
                        var read = await socket.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - total)), timeout.Token);
                        // Zero bytes means the client closed before sending Content-Length bytes.
                        if (read == 0)
                        {
                            throw new InvalidDataException("Replay transfer was incomplete.");
                        }
                        total += read;
                        await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                    }
                }
                var query = url.Query.TrimStart('?').Split('&');
                // The first name= parameter wins and is URL-decoded after its 5-character prefix;
                // without one the match is called Imported match.
                var nameParameter = query.FirstOrDefault(x => x.StartsWith("name="));
                var name = nameParameter == null ? "Imported match" : Uri.UnescapeDataString(nameParameter.Substring(5));
                var modifiedParameter = query.FirstOrDefault(x => x.StartsWith("modified="));
                DateTime? modified = null;
                // 253402300799999 is the largest value DateTimeOffset.FromUnixTimeMilliseconds
                // accepts, so an out-of-range or unparsable modified= leaves the date null instead
                // of throwing.
                if (modifiedParameter != null && long.TryParse(Uri.UnescapeDataString(modifiedParameter.Substring(9)), out var milliseconds) && milliseconds >= 0 && milliseconds <= 253402300799999)
                {
                    modified = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
                }
                // Names longer than 120 characters are cut to their first 120.
                await WriteResponse(socket, 200, Analysis.Run(temp, name.Length > 120 ? name.Substring(0, 120) : name, modified), "application/json");
            }
            catch (Exception ex)
            {
                await WriteResponse(socket, 422, JsonSerializer.Serialize(new { error = ex is InvalidDataException ? ex.Message : "This recording could not be decoded. It may use an unsupported format." }), "application/json");
            }
        }
        finally
        {
            try { File.Delete(temp); } catch { }
        }
    }
    catch
    {
        // Writing the 400 can itself fail if the socket is already closed; that error is dropped
        // so the loop keeps accepting.
        try { await WriteResponse(socket, 400, "Request failed."); }
        catch { }
    }
}

// Writes a complete response with a UTF-8 body, its byte length as Content-Length, and fixed
// no-cache, no-sniff, no-frame and no-referrer headers.
static async Task WriteResponse(Stream stream, int status, string text, string mime = "text/plain", bool allowWebsite = false)
{
    var bodyBytes = Encoding.UTF8.GetBytes(text);
    // Statuses outside this table still go out, with the reason phrase Error.
    var reason = status switch { 200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", 413 => "Content Too Large", 422 => "Unprocessable Content", _ => "Error" };
    // CORS headers are added only when the caller asks, which in this file is only for website
    // connection replies.
    var websiteHeaders = allowWebsite ? WebsiteReplayConnection.CorsHeaders : "";
    byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: {mime}; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer\r\n{websiteHeaders}Connection: close\r\n\r\n");
    await stream.WriteAsync(head);
    await stream.WriteAsync(bodyBytes);
}
