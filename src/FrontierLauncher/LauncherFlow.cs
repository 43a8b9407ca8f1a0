using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Frontier.Launcher;

/// <summary>
/// One thing the launcher is telling you while it works: what it's doing and, for a download, how far along it is. <c>Fraction</c>
/// is null while it doesn't know how much there is, so a frontend can leave its progress bar moving instead of pretending.
/// </summary>
internal readonly record struct LauncherStatus(string Text, double? Fraction);

/// <summary>How a run ended: the game is up to date, the server couldn't be reached, or something can't be used.</summary>
internal enum Outcome
{
    Ready,
    /// <summary>
    /// Unreachable always carries an installed version, because Fallback turns any result without
    /// one into Failed. Failed, though, can still carry one.
    /// </summary>
    Unreachable,
    Failed,
}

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
    /// <summary>
    /// On a Ready result this is set only when a newer launcher exists, so Describe then gives just
    /// the message.
    /// </summary>
    public Uri? Page { get; init; }

    /// <summary>The message, then the page written by <paramref name="link"/>: where to get the newer launcher, or the server's
    /// page.</summary>
    public string Describe(Func<Uri, string> link) => Page is null
        ? Message ?? ""
        : $"{Message} {(NewerLauncher ? "Get the newer launcher from" : "The server's page is")} {link(Page)}.";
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

    /// <summary>This launcher's own number, compared with the manifest's <c>launcher.version</c>.</summary>
    public const int LauncherVersion = 1;

    /// <summary>One run: asks the server what's current, installs it, and says what there is to play.</summary>
    public async Task<FlowResult> Run(IProgress<LauncherStatus> status, CancellationToken cancel)
    {
        // From sets Problem whenever it leaves ManifestUrl null, which the ! relies on.
        if (settings.ManifestUrl is not { } manifestUrl)
            return Fallback(Outcome.Failed, settings.Problem!, installer.Current(), null);

        status.Report(new($"Asking {settings.HostName} ...", null));
        log($"Asking {manifestUrl} what's current.");
        string text;
        // Linked to the caller's token, so the caller can still cancel, while the timeout ends
        // only this request.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            timeout.CancelAfter(ManifestTimeout);
            // On timeout the caller's token is untouched. The filter below uses that to tell a
            // timeout from the caller cancelling, and lets the caller's own cancellation through.
            try
            {
                text = await http.GetStringAsync(manifestUrl, timeout.Token).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                log($"{manifestUrl} failed: {e.Message}");
                return Unreachable($"{settings.HostName} can't be reached: {Plain(e)}.", installer.Current());
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                log($"{manifestUrl} didn't answer in {ManifestTimeout.TotalSeconds:0} seconds.");
                return Unreachable($"{settings.HostName} didn't answer in time.", installer.Current());
            }
        }

        Manifest manifest;
        try
        {
            manifest = Manifest.Parse(text, manifestUrl);
        }
        catch (ManifestException e)
        {
            log($"{manifestUrl} can't be used: {e.Message}");
            // Keeps Failed even when there's an install to play, and passes on whether the
            // manifest wants a newer launcher.
            return Fallback(Outcome.Failed, e.Message, installer.Current(), settings.PageUrl) with { NewerLauncher = e.NeedsNewerLauncher };
        }
        log($"{manifestUrl} names {manifest.Version} (build {manifest.Build}) on {manifest.Server}.");

        // The manifest's page is resolved against the manifest's own address, so a page of "get/"
        // for a manifest at the server's root becomes the root's get/ folder. Anything not http or
        // https falls back to the folder the manifest sits in.
        Uri? page = manifest.Page is { Length: > 0 } && Uri.TryCreate(manifestUrl, manifest.Page, out var named) && named.Scheme is "https" or "http" ? named : settings.PageUrl;
        // ClientKeyFor gives nothing for an architecture without a key. That fails the same way as
        // a manifest lacking the build.
        if (Manifest.ClientKeyFor(architecture) is not { } key || !manifest.Clients.TryGetValue(key, out var client))
            return Fallback(Outcome.Failed, $"There's no build of {manifest.Version} for this computer ({architecture}).", installer.Current(), page);

        InstallRecord record;
        try
        {
            record = await installer.Ensure(manifest.Version, manifest.Build!, client, manifest.Server, manifest.GameArgs,
                new Reporter(p => status.Report(Describe(manifest.Version, p))), cancel).ConfigureAwait(false);
        }
        catch (InstallException e)
        {
            log($"{manifest.Version} wasn't installed: {e.Message}");
            return Fallback(Outcome.Failed, e.Message, installer.Current(), page);
        }

        // A newer launcher doesn't stop this one playing; it only adds the page.
        bool newer = manifest.LauncherVersion > LauncherVersion;
        return new(Outcome.Ready, record, $"FRONTIER {record.Version} is ready to play on {record.Server}.")
        {
            NewerLauncher = newer,
            Page = newer ? page : null,
        };
    }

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
            : new(outcome == Outcome.Ready ? Outcome.Unreachable : outcome, playable,
                because + $" You can play the installed {playable.Version}; if the server has moved on to a newer version, it may not let you in.")
            {
                Page = page
            };

    /// <summary>What the frontend shows for <paramref name="progress"/>: while downloading, the version and how many megabytes of
    /// it; while checking or unpacking, just which step. The fraction is there whenever the total is known.</summary>
    private static LauncherStatus Describe(string version, InstallProgress progress)
    {
        // A total of zero or less means unknown, so there's no fraction. MB here are 1,048,576
        // bytes, rounded whole: 3,145,728 of 10,485,760 reads "3 of 10 MB" with fraction 0.3.
        double? fraction = progress.Total <= 0 ? null : (double)progress.Done / progress.Total;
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
        /// <summary>
        /// Unlike Progress&lt;T&gt;, nothing is posted to a captured context, so a frontend with a
        /// UI thread has to move the status there itself.
        /// </summary>
        public void Report(InstallProgress progress) => report(progress);
    }
}
