/*
 * Each test starts LanvaZaLocal.dll with dotnet and waits for its first output line. It then
 * scrapes the page token from the served HTML and drives the HTTP API with it. The tests cover
 * single-instance reuse and stop, a taken port, origin, token and Host checks, static files,
 * upload analysis, the desktop folder watch and website pairing. Every started process is kept in
 * started, so Dispose can end it and delete the data folder even after a failed assert.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// The program started as a process, the README's way with --no-browser, its data folder a folder of the
/// test's own. The port is fixed, so this class's tests run one at a time.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// The port here must match the one the program prints and the one the first test occupies with
    /// a TcpListener.
    /// </summary>
    private const string Address = "http://localhost:18787";
    /// <summary>
    /// Sent as Origin on the website routes; replies there must echo it in
    /// Access-Control-Allow-Origin, while session routes answer it with 403.
    /// </summary>
    private const string Website = "https://workspace.example";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh temporary folder.
    /// </summary>
    private readonly string data = Directory.CreateTempSubdirectory("lanvaza-data").FullName;
    private readonly HttpClient http = new() { BaseAddress = new Uri(Address) };
    private readonly List<Process> started = new();
    /// <summary>
    /// Not created up front, so a watch can be started before the folder exists and be refused with
    /// 422.
    /// </summary>
    private string Demos => Path.Combine(data, "FortniteGame", "Saved", "Demos");

    [Fact]
    public async Task Starts_once_a_machine_and_stops_on_request()
    {
        var (first, token) = await StartServer();
        Assert.Equal("""{"status":"ready","decoder":"local"}""", await http.GetStringAsync("/api/health"));
        // The second start finds the first server, prints the reuse line and exits with code 0
        // without serving.
        var second = Start();
        Assert.Equal("Reused the existing LanvaZa decoder.", await second.StandardOutput.ReadLineAsync());
        await second.WaitForExitAsync();
        Assert.Equal(0, second.ExitCode);
        Assert.Equal("""{"status":"stopped"}""", await (await Post("/api/stop", token)).Content.ReadAsStringAsync());
        await first.WaitForExitAsync();
        Assert.Equal(0, first.ExitCode);

        // The first server has stopped, so the port is free for this listener; the next start
        // cannot bind it, writes to stderr and exits with code 1.
        using var other = new TcpListener(IPAddress.Loopback, 18787);
        other.Start();
        var blocked = Start();
        Assert.StartsWith("LanvaZa could not use localhost:18787.", await blocked.StandardError.ReadLineAsync());
        await blocked.WaitForExitAsync();
        Assert.Equal(1, blocked.ExitCode);
    }

    [Fact]
    public async Task Refuses_requests_outside_the_page_session()
    {
        var (_, token) = await StartServer();
        // The checks run in this order: no token gives 403, and the right token from a foreign
        // Origin also gives 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/api/watch/stop", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/api/watch/stop", token, origin: Website)).StatusCode);
        var otherHost = new HttpRequestMessage(HttpMethod.Get, "/api/health");
        otherHost.Headers.Host = "example.test:18787";
        // A Host other than localhost is refused with 403 even for a GET without a token.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(otherHost)).StatusCode);
        // A request that passes those checks but names no route gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/missing")).StatusCode);
    }

    [Fact]
    public async Task Serves_the_page_with_its_token()
    {
        await StartServer();
        // Static files are fetched without a token or Origin and must all answer 200.
        foreach (var file in new[] { "index.html", "app.js", "settings.js", "style.css", "website-pair.js", "chest-glow-cyan.png" })
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/" + file)).StatusCode);
    }

    [Fact]
    public async Task Analyses_an_uploaded_replay()
    {
        var (_, token) = await StartServer();
        // name comes back from the query as given, and modified is read as milliseconds since the
        // Unix epoch and returned as UTC ISO 8601 text in recordingSavedAt.
        var analysis = await Json(Post("/api/analyse?name=Duo%20win&modified=1700000000000", token, new ByteArrayContent(File.ReadAllBytes(ReplayFiles.Sample))));
        Assert.Equal(("Duo win", "2023-11-14T22:13:20Z"), (analysis.GetProperty("name").GetString(), analysis.GetProperty("recordingSavedAt").GetString()));
        // A POST with no body is answered 413, not 422.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Post("/api/analyse", token)).StatusCode);
        // A body that is not a replay gets 422 with a general message.
        var wrong = await Post("/api/analyse", token, new StringContent("not a replay"));
        Assert.Equal(HttpStatusCode.UnprocessableContent, wrong.StatusCode);
        Assert.Contains("This recording could not be decoded.", await wrong.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Desktop_watch_imports_a_stable_new_replay_once()
    {
        var (_, token) = await StartServer();
        // The Demos folder does not exist yet, so starting the watch is refused with 422.
        Assert.Equal(HttpStatusCode.UnprocessableContent, (await Post("/api/watch/start", token)).StatusCode);
        Directory.CreateDirectory(Demos);
        Assert.Equal("watching", Status(await Json(Post("/api/watch/start", token))));
        // Both files are copies of the sample, so their fingerprints are equal and the assert
        // below holds whichever file is imported.
        var fingerprint = AddReplay("older", 120);
        AddReplay("newer", 60);
        Assert.Equal("watching", Status(await Json(Post("/api/watch/tick", token, new StringContent("[]")))));
        // The first tick only reports watching; the import comes only after waiting more than 30
        // seconds.
        await Task.Delay(TimeSpan.FromSeconds(31));
        var imported = await Json(Post("/api/watch/tick", token, new StringContent("[]")));
        Assert.Equal(("imported", fingerprint), (Status(imported), imported.GetProperty("fingerprint").GetString()));
        // The body lists fingerprints the page already has; naming this one turns the answer into
        // duplicate.
        Assert.Equal("duplicate", Status(await Json(Post("/api/watch/tick", token, new StringContent($"[\"{fingerprint}\"]")))));
        Assert.Equal("stopped", Status(await Json(Post("/api/watch/stop", token))));
    }

    [Fact]
    public async Task Website_pairs_and_is_resent_an_import_until_it_lists_it()
    {
        var (_, token) = await StartServer();
        Directory.CreateDirectory(Demos);
        var code = (await Json(Post("/api/website-pair", token))).GetProperty("code").GetString();
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/website/connect");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        Assert.Equal(HttpStatusCode.OK, (await FromWebsite(preflight)).StatusCode);
        // A code that was never issued is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await FromWebsite("connect", new string('0', 64))).StatusCode);
        var session = (await Json(FromWebsite("connect", code))).GetProperty("token").GetString();
        // The same code used a second time is refused, so a pairing code works only once.
        Assert.Equal(HttpStatusCode.Forbidden, (await FromWebsite("connect", code)).StatusCode);
        var fingerprint = AddReplay("match", 60);
        Assert.Equal("watching", Status(await Json(FromWebsite("poll", session, "[]"))));
        await Task.Delay(TimeSpan.FromSeconds(31));
        Assert.Equal("imported", Status(await Json(FromWebsite("poll", session, "[]"))));
        // The poll body still lists nothing, so the same import is sent again.
        Assert.Equal(fingerprint, (await Json(FromWebsite("poll", session, "[]"))).GetProperty("fingerprint").GetString());
        // The import stops being resent only once the body lists its fingerprint.
        Assert.Equal("watching", Status(await Json(FromWebsite("poll", session, $"[\"{fingerprint}\"]"))));
        Assert.Equal("stopped", Status(await Json(FromWebsite("disconnect", session))));
        // After disconnect the session token is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await FromWebsite("poll", session, "[]")).StatusCode);
    }

    /// <summary>
    /// Runs the built program from the test output folder. XDG_DATA_HOME is set to data, which is
    /// why Demos lies under data. The process is recorded in started before any assert can fail.
    /// </summary>
    private Process Start()
    {
        var info = new ProcessStartInfo("dotnet", "LanvaZaLocal.dll --no-browser") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["XDG_DATA_HOME"] = data;
        var process = Process.Start(info)!;
        started.Add(process);
        return process;
    }

    private async Task<(Process, string)> StartServer()
    {
        var process = Start();
        // Reading this first line also means the server is up before any HTTP call; the token is
        // the 64 uppercase hex digits in the page's meta tag.
        Assert.Equal("LanvaZa is running at http://localhost:18787", await process.StandardOutput.ReadLineAsync());
        var meta = Regex.Match(await http.GetStringAsync("/"), "<meta name=\"lanvaza-local-token\" content=\"([0-9A-F]{64})\">");
        Assert.True(meta.Success);
        return (process, meta.Groups[1].Value);
    }

    /// <summary>
    /// Origin defaults to the server's own address, so requests look same-origin unless a test
    /// passes another one; a null token leaves out the token header.
    /// </summary>
    private Task<HttpResponseMessage> Post(string path, string? token, HttpContent? body = null, string origin = Address)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = body };
        request.Headers.Add("Origin", origin);
        if (token != null) request.Headers.Add("X-LanvaZa-Token", token);
        return http.SendAsync(request);
    }

    private Task<HttpResponseMessage> FromWebsite(string route, string? key, string? body = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/website/" + route) { Content = body == null ? null : new StringContent(body) };
        // The header carries the pairing code on connect and the session token on every later
        // route.
        request.Headers.Add("X-LanvaZa-Website", key);
        return FromWebsite(request);
    }

    /// <summary>Every reply to the website's origin carries that origin's CORS headers.</summary>
    private async Task<HttpResponseMessage> FromWebsite(HttpRequestMessage request)
    {
        request.Headers.Add("Origin", Website);
        var response = await http.SendAsync(request);
        Assert.Equal(Website, Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));
        return response;
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-2xx reply, so a refused request fails with its
    /// status rather than with a JSON parse error.
    /// </summary>
    private static async Task<JsonElement> Json(Task<HttpResponseMessage> response) =>
        JsonDocument.Parse(await (await response).EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement;

    private static string? Status(JsonElement reply) => reply.GetProperty("status").GetString();

    /// <summary>Puts the sample in the replay folder, last written that many seconds ago; gives its fingerprint.</summary>
    private string AddReplay(string name, int age)
    {
        var file = Path.Combine(Demos, name + ".replay");
        File.Copy(ReplayFiles.Sample, file);
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(-age));
        // Lowercase hex SHA-256 of the file bytes, the same form that the tick and poll bodies
        // send back.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
    }

    public void Dispose()
    {
        // Some processes have already exited after a stop; the rest are killed, and each is waited
        // on so the folder is deleted only after all of them are gone.
        foreach (var process in started)
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
        Directory.Delete(data, true);
    }
}
