namespace LanvaZaLocal;

/// <summary>
/// One decoder a machine, since the port is the machine's: the first process takes a machine-wide named
/// lock, and a later one waits for the first to answer instead of starting another server.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    // A Global\ name makes .NET's named mutex machine-wide, on Linux as on Windows.
    private readonly Mutex mutex = new(false, @"Global\LanvaZaLocal-18787");
    private readonly int owner = Environment.CurrentManagedThreadId;

    public SingleInstance()
    {
        try { Acquired = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { Acquired = true; }
    }

    public bool Acquired { get; }

    /// <summary>
    /// Called once the port is bound. Readiness is the program's own GET /api/health answer, which is
    /// served from then on, so nothing more is kept here.
    /// </summary>
    public void MarkReady() { }

    /// <summary>Waits a few seconds for the first decoder to answer; false when it is still starting or stopping.</summary>
    public bool WaitUntilReady()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
        for (var deadline = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < deadline; Thread.Sleep(250))
        {
            try { if (http.GetStringAsync("http://localhost:18787/api/health").Result.Contains("\"ready\"")) return true; }
            catch (AggregateException) { }
        }
        return false;
    }

    public void Dispose()
    {
        // A mutex belongs to the thread that took it. After the server's awaits Dispose may run on
        // another thread; then closing the handle and the process's end let it go.
        if (Acquired && Environment.CurrentManagedThreadId == owner) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
