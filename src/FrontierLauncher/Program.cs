/*
 * Builds the launcher's settings from the command-line arguments, the host the executable was
 * downloaded from, its own directory and the local application data folder, then wires one log and
 * one HttpClient into the installer and the flow. The window or, with --no-window, the console
 * runs the flow. The console path prints each status, reports the result, and then starts the game
 * unless --no-start is given. Main returns 0 or 1 as the exit code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Frontier.Launcher;

// The start: gathers the settings, joins the parts, and runs the window or, with --no-window,
// the same work in the console.
internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        var settings = LauncherSettings.From(args, DownloadHost(), AppContext.BaseDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var log = new LauncherLog(settings.LogPath);
        using var http = new HttpClient();
        var installer = new Installer(settings.InstallRoot, http, log.Write);
        var flow = new LauncherFlow(settings, installer, http, RuntimeInformation.OSArchitecture, log.Write);
        // GetAwaiter().GetResult() blocks this STA thread until the console run ends, and rethrows
        // any exception unwrapped rather than as an AggregateException.
        return settings.NoWindow
            ? RunInConsole(settings, installer, flow, log).GetAwaiter().GetResult()
            : new LauncherWindow(settings, installer, flow, log).Run();
    }

    // The host the launcher was downloaded from, as Windows records it beside a downloaded file;
    // "" when there's no such record.
    private static string DownloadHost()
    {
        try
        {
            // Reads the Zone.Identifier alternate stream beside the executable and keeps its first
            // HostUrl= line, matched case-insensitively.
            string? line = Environment.ProcessPath is { } self
                ? File.ReadLines(self + ":Zone.Identifier").FirstOrDefault(l => l.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase))
                : null;
            // A null line stays null through the slice, so TryCreate fails and "" is returned.
            // Only an absolute URI's host is kept.
            return Uri.TryCreate(line?["HostUrl=".Length..], UriKind.Absolute, out var url) ? url.Host : "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return "";
        }
    }

    private static async Task<int> RunInConsole(LauncherSettings settings, Installer installer, LauncherFlow flow, LauncherLog log)
    {
        FlowResult result = await flow.Run(new ConsoleStatus(), CancellationToken.None);
        log.Write($"{result.Outcome}: {result.Message}");
        Console.WriteLine(result.Describe(page => page.AbsoluteUri));
        // With no playable result, the exit code is 1 after the description has been printed.
        if (result.Playable is not { } playable)
            return 1;

        ProcessStartInfo start = GameStarter.StartInfo(installer, playable);
        if (settings.NoStart)
        {
            Console.WriteLine("Would start (--no-start): " + GameStarter.Describe(start));
            return 0;
        }
        try
        {
            log.Write($"Starting {GameStarter.Describe(start)}");
            // Process.Start can return null, and the launcher disposes the handle without waiting
            // for the game.
            Process.Start(start)?.Dispose();
            return 0;
        }
        catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException)
        {
            // The log gets the full exception, while the console shows only its message.
            log.Write($"The game couldn't be started: {e}");
            Console.WriteLine($"The game couldn't be started ({e.Message}).");
            return 1;
        }
    }

    // Prints each status as it's reported, in order.
    private sealed class ConsoleStatus : IProgress<LauncherStatus>
    {
        public void Report(LauncherStatus status) => Console.WriteLine(status.Text);
    }
}
