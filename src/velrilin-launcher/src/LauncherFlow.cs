using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Frontier.Launcher;

/// <summary>
/// One thing the launcher is telling you while it works: what it's doing and, for a download, how far along it is. <c>Fraction</c>
/// is null while it doesn't know how much there is, so a frontend can leave its progress bar moving instead of pretending.
/// </summary>
internal readonly record struct LauncherStatus(string Text, double? Fraction);

/// <summary>
/// What one run of the launcher came to. The frontend turns this into a picture and a start; this just says what happened.
/// </summary>
internal sealed record FlowResult(Outcome Outcome, InstallRecord? Playable, string? Message)
{
    /// <summary>
    /// The server has a launcher newer than this one, so the frontend points at the newer one. <c>Page</c> is somewhere to get it,
    /// when there's a page to go to.
    /// </summary>
    public bool NewerLauncher { get; init; }
    public Uri? Page { get; init; }
}

/// <summary>
/// The launcher's work: learn what the server says, bring the game up to date, and hand it over with the server in reach. Everything
/// that needs a network or a disk is here; everything that needs a picture is the frontend's, around this.
/// </summary>
internal sealed class LauncherFlow(LauncherSettings settings, Installer installer, HttpClient http, Architecture architecture, Action<string> log)
{
    /// <summary>
    /// How long to wait for the server to name the current version. Asking what's current is small, so fifteen seconds is plenty.
    /// </summary>
    public static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Either the installed game or nothing, with the server named rather than "the server". The server's page rides
    /// along.</summary>
    private FlowResult Unreachable(string because, InstallRecord? playable)
        => Fallback(Outcome.Unreachable, because, playable, settings.PageUrl);

    /// <summary>A result that says why the server couldn't be used and whether there's an installed version to play instead,
    /// pointing at <paramref name="page"/>.</summary>
    private static FlowResult Fallback(Outcome outcome, string because, InstallRecord? playable, Uri? page)
        => playable is null
            ? new(Outcome.Failed, null, because + " There's no version installed to play yet: check your internet connection and try again.")
            {
                Page = page
            }
            : new(outcome == default ? Outcome.Unreachable : outcome, playable,
                because + $" You can play the installed {playable.Version}; if the server has moved on to a newer version, it may not let you in.")
            {
                Page = page
            };

    /// <summary>What the frontend shows for <paramref name="progress"/>: while downloading, the version and how many megabytes of
    /// it; while checking or unpacking, just which step. The fraction is there whenever the total is known.</summary>
    private static LauncherStatus Describe(string version, InstallProgress progress)
    {
        var fraction = progress.Total <= 0 ? (double?)null : (double)progress.Done / progress.Total;
        string text = progress.Stage switch
        {
            InstallStage.Downloading => string.Create(CultureInfo.InvariantCulture, $"Downloading {version}: {progress.Done / 1048576.0:0} of {progress.Total / 1048576.0:0} MB."),
            InstallStage.Checking => $"Checking what was downloaded of {version} before...",
            _ => $"Unpacking {version}...",
        };
        return new(text, fraction);
    }

    /// <summary>The failure in plain words, without the URL.</summary>
    private static string Plain(HttpRequestException e) => e.HttpRequestError switch
    {
        HttpRequestError.NameResolutionError => "its name can't be found: check your internet connection",
        HttpRequestError.ConnectionError => "it can't be connected to",
        HttpRequestError.SecureConnectionError => "its secure connection failed",
        _ => e.StatusCode is { } code ? $"it answered {(int)code}" : e.Message.TrimEnd('.'),
    };

    /// <summary>Passes each install progress report straight on, on the thread it was reported from.</summary>
    private sealed class Reporter(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress progress) => report(progress);
    }
}
