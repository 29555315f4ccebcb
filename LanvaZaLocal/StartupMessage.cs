namespace LanvaZaLocal;

/// <summary>Tells the user a startup problem.</summary>
internal static class StartupMessage
{
    /// <summary>
    /// Writes the message to standard error. A start for the browser is usually a double-click whose
    /// console closes on exit, so it then waits for Enter, unless input is redirected or closed.
    /// </summary>
    public static void Show(string message, bool noBrowser)
    {
        Console.Error.WriteLine(message);
        if (noBrowser || Console.IsInputRedirected) return;
        Console.Error.WriteLine("Press Enter to close.");
        Console.ReadLine();
    }
}
