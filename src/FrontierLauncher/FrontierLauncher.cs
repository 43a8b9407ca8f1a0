using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Frontier.Launcher;

// The window the person sees: a task dialog with what's happening, a progress bar, and Play
// and Retry buttons that are enabled when they can be used.
internal sealed class LauncherWindow
{
    private const uint TdnCreated = 0;
    private const uint TdnButtonClicked = 2;
    private const uint TdnHyperlinkClicked = 3;
    private const uint TdnTimer = 4;

    private const uint TdmSetMarqueeProgressBar = 1127;
    private const uint TdmSetProgressBarState = 1128;
    private const uint TdmSetProgressBarRange = 1129;
    private const uint TdmSetProgressBarPos = 1130;
    private const uint TdmSetProgressBarMarquee = 1131;
    private const uint TdmSetElementText = 1132;
    private const uint TdmEnableButton = 1135;

    private const int ProgressNormal = 1;
    private const int ProgressError = 2;
    private const int ProgressPaused = 3;

    private const int PlayButton = 100;
    private const int RetryButton = 101;

    private const uint TdfEnableHyperlinks = 0x0001;
    private const uint TdfAllowDialogCancellation = 0x0008;
    private const uint TdfShowMarqueeProgressBar = 0x0400;
    private const uint TdfCallbackTimer = 0x0800;
    private const uint TdcbfCloseButton = 0x0020;

    private readonly LauncherSettings _settings;
    private readonly Installer _installer;
    private readonly LauncherFlow _flow;
    private readonly LauncherLog _log;
    private readonly Lock _lock = new();
    private readonly List<nint> _strings = [];

    private CancellationTokenSource _cancel;
    private Task _work;
    private nint _window;
    private string _text = "Starting...";
    private double? _fraction;
    private int _barState = ProgressNormal;
    private bool _canPlay;
    private bool _canRetry;
    private InstallRecord _playable;
    private int _changes = 1;
    private int _shown;
    private bool _marquee = true;
    private bool _started;

    public LauncherWindow(LauncherSettings settings, Installer installer, LauncherFlow flow, LauncherLog log)
    {
        _settings = settings;
        _installer = installer;
        _flow = flow;
        _log = log;
        _cancel = new CancellationTokenSource();
    }

    // Opens the window and runs it until it's closed, which cancels the work. 0 when the game
    // was started, else 1.
    public unsafe int Run()
    {
        // Pins this window so the dialog's callback can find it again from the handle passed as
        // reference data. It is freed only after the dialog has returned.
        var self = GCHandle.Alloc(this);
        try
        {
            var buttons = stackalloc Native.TaskDialogButton[2];
            buttons[0] = new Native.TaskDialogButton { Id = PlayButton, Text = Text("Play") };
            buttons[1] = new Native.TaskDialogButton { Id = RetryButton, Text = Text("Retry") };
            var config = new Native.TaskDialogConfig
            {
                Size = (uint)sizeof(Native.TaskDialogConfig),
                Flags = TdfEnableHyperlinks | TdfAllowDialogCancellation | TdfShowMarqueeProgressBar | TdfCallbackTimer,
                CommonButtons = TdcbfCloseButton,
                WindowTitle = Text("FRONTIER"),
                Content = Text(_text),
                ButtonCount = 2,
                Buttons = buttons,
                DefaultButton = PlayButton,
                Callback = &Callback,
                CallbackData = GCHandle.ToIntPtr(self),
            };
            // This blocks on this thread until the dialog closes. All notifications arrive on this
            // thread while it runs.
            int result = Native.TaskDialogIndirect(&config, null, null, null);
            // A negative result is a failure code. In that case the dialog never showed, so
            // _started stays false and 1 is returned.
            if (result < 0)
            {
                _log.Write($"The window couldn't be opened (0x{result:X8}).");
            }
            return _started ? 0 : 1;
        }
        finally
        {
            // Closing the window cancels any work still running. The strings are freed only after
            // this point, once the dialog can no longer read them.
            _cancel.Cancel();
            self.Free();
            foreach (var pointer in _strings)
            {
                Marshal.FreeHGlobal(pointer);
            }
            _strings.Clear();
        }
    }

    // The window keeps a pointer, so the text has to live in memory it allocated itself and
    // kept for as long as the window exists, which is the whole run.
    private unsafe char* Text(string text)
    {
        // Every call adds an allocation that lasts until Run returns, including each text that
        // Show pushes.
        var pointer = Marshal.StringToHGlobalUni(text);
        _strings.Add(pointer);
        return (char*)pointer;
    }

    // The dialog's callback; its reference data is a handle to this window.
    [UnmanagedCallersOnly]
    private static int Callback(nint window, uint notification, nint wParam, nint lParam, nint data)
    {
        // An exception must not escape an unmanaged callback, so everything is caught and logged
        // here, and 0 goes back to the dialog.
        var self = (LauncherWindow)GCHandle.FromIntPtr(data).Target;
        try
        {
            return self.OnNotify(window, notification, wParam, lParam);
        }
        catch (Exception ex)
        {
            self._log.Write($"The window went wrong: {ex}");
            return 0;
        }
    }

    private unsafe int OnNotify(nint window, uint notification, nint wParam, nint lParam)
    {
        switch (notification)
        {
            case TdnCreated:
                // The handle must be stored before Show, which does nothing while _window is 0.
                _window = window;
                // Starts the marquee animation, with 30 as its interval.
                Native.SendMessage(window, TdmSetProgressBarMarquee, 1, 30);
                Show();
                StartWork();
                return 0;

            case TdnTimer:
                Show();
                return 0;

            // Links in the text open in the browser, only when they're web addresses.
            case TdnHyperlinkClicked:
                // lParam points to the link's href text. Uri lowercases the scheme, so the
                // comparison below also matches "HTTPS".
                if (Uri.TryCreate(new string((char*)lParam), UriKind.Absolute, out var uri)
                    && uri.Scheme is "https" or "http")
                {
                    var open = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
                    Process.Start(open)?.Dispose();
                }
                return 0;

            // Answering 1 keeps the dialog open; Play closes it only once the game started.
            case TdnButtonClicked:
                switch ((int)wParam)
                {
                    case PlayButton:
                        // Play returns true only once the process started. The answer of 0 then
                        // lets the dialog close with _started set.
                        return Play() ? 0 : 1;

                    case RetryButton:
                        return Retry();

                    default:
                        return 0;
                }

            default:
                return 0;
        }
    }

    private void StartWork()
    {
        // A fresh source each run. This runs on the window's own thread, from the
        // notification that the window exists and from Retry.
        _cancel = new CancellationTokenSource();
        CancellationToken cancel = _cancel.Token;
        Set("Starting...", null, ProgressNormal, canPlay: false, canRetry: false, playable: null);

        _work = Task.Run(async () =>
        {
            FlowResult result;
            try
            {
                // Status only records progress under the lock. The dialog's timer shows it later
                // on the window's thread.
                result = await _flow.Run(new Status(this), cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes only from closing the window or from a new run. Nothing is
                // shown for it.
                return;
            }
            catch (Exception ex)
            {
                _log.Write($"Something went wrong: {ex}");
                // An unexpected failure is reported as Unreachable, which pauses the bar and
                // leaves Retry enabled.
                result = new FlowResult(Outcome.Unreachable, _installer.Current(),
                    "Something went wrong: " + ex.Message);
            }

            _log.Write($"{result.Outcome}: {result.Message}");
            int state = result.Outcome switch
            {
                Outcome.Ready => ProgressNormal,
                Outcome.Unreachable => ProgressPaused,
                _ => ProgressError,
            };
            // The page link is written as an anchor, which the dialog shows as a hyperlink because
            // TdfEnableHyperlinks is set. A click on it comes back through TdnHyperlinkClicked.
            Set(result.Describe(page => $"<a href=\"{page.AbsoluteUri}\">{page.AbsoluteUri}</a>"), fraction: 1, state,
                canPlay: result.Playable is not null,
                canRetry: result.Outcome != Outcome.Ready,
                playable: result.Playable);
        }, cancel);
    }

    private int Retry()
    {
        // A new run while one is still going would start a second download over the first;
        // Retry is disabled mid-run, so this only matters for a click that raced past that.
        if (_work is { IsCompleted: false })
        {
            // Answering 1 keeps the dialog open and leaves the current run alone.
            return 1;
        }

        StartWork();
        Show();
        return 1;
    }

    private bool Play()
    {
        InstallRecord playable;
        lock (_lock)
        {
            // The work's thread writes these fields, so both are read together under the lock.
            // Otherwise Play could be enabled without a matching record.
            playable = _canPlay ? _playable : null;
        }
        if (playable is null)
        {
            return false;
        }
        var start = GameStarter.StartInfo(_installer, playable);

        // With --no-start it only reports what it would start and keeps the window open.
        if (_settings.NoStart)
        {
            _log.Write($"Would start (--no-start): {GameStarter.Describe(start)}");
            Set($"Would start {playable.Version} here (--no-start): {GameStarter.Describe(start)}",
                1, ProgressNormal, canPlay: true, canRetry: true, playable: playable);
            Show();

            // Answering false keeps the window open.
            return false;
        }

        try
        {
            _log.Write($"Starting {GameStarter.Describe(start)}");
            Process.Start(start)?.Dispose();
            _started = true;
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            _log.Write($"The game couldn't be started: {ex}");
            Set("The game couldn't be started (" + ex.Message + "). Try Retry, which installs it again if it's damaged.",
                1, ProgressError, canPlay: true, canRetry: true, playable: playable);
            Show();

            return false;
        }
    }

    private void Set(string text, double? fraction, int barState, bool canPlay, bool canRetry, InstallRecord playable)
    {
        lock (_lock)
        {
            _text = text;
            _fraction = fraction;
            _barState = barState;
            _canPlay = canPlay;
            _canRetry = canRetry;
            _playable = playable;
            // Show compares this counter with _shown. Because it starts at 1 and _shown at 0, the
            // first Show always pushes the initial state.
            _changes++;
        }
    }

    private void SetProgress(LauncherStatus status)
    {
        // Progress from the work always shows the bar in its normal state.
        lock (_lock)
        {
            _text = status.Text;
            _fraction = status.Fraction;
            // The Play and Retry states and the record are left as they were.
            _barState = ProgressNormal;
            _changes++;
        }
    }

    // Pushes whatever's changed since it was last shown. Runs only on the window's thread.
    private unsafe void Show()
    {
        string text;
        double? fraction;
        int barState;
        bool canPlay, canRetry;
        lock (_lock)
        {
            // Nothing is sent when nothing changed, so the timer can call this freely.
            if (_changes == _shown || _window == 0)
            {
                return;
            }
            // The state is copied under the lock. The messages are then sent outside it, so the
            // work's thread never waits on the window.
            _shown = _changes;
            text = _text;
            fraction = _fraction;
            barState = _barState;
            canPlay = _canPlay;
            canRetry = _canRetry;
        }

        // Each push allocates a new copy of the text, because the dialog keeps the pointer.
        Native.SendMessage(_window, TdmSetElementText, 0, (nint)Text(text));
        Native.SendMessage(_window, TdmEnableButton, PlayButton, canPlay ? 1 : 0);
        Native.SendMessage(_window, TdmEnableButton, RetryButton, canRetry ? 1 : 0);

        // The bar state is applied only to a measured bar. While the marquee runs, the value of
        // barState is not sent.
        if (fraction is not { } part)
        {
            if (!_marquee)
            {
                // Nothing to measure: back to a moving marquee bar.
                Native.SendMessage(_window, TdmSetMarqueeProgressBar, 1, 0);
                Native.SendMessage(_window, TdmSetProgressBarMarquee, 1, 30);
                _marquee = true;
            }
            return;
        }

        if (_marquee)
        {
            // The animation is stopped before the marquee style is turned off. The range is then 0
            // to 1000, with the maximum in the high word of lParam.
            Native.SendMessage(_window, TdmSetProgressBarMarquee, 0, 0);
            Native.SendMessage(_window, TdmSetMarqueeProgressBar, 0, 0);
            Native.SendMessage(_window, TdmSetProgressBarRange, 0, 1000 << 16);
            _marquee = false;
        }
        Native.SendMessage(_window, TdmSetProgressBarState, barState, 0);
        // Scales the fraction to the range, so 0.25 becomes 250. Values below 0 or above 1 are
        // pinned to 0 and 1000.
        Native.SendMessage(_window, TdmSetProgressBarPos, (nint)Math.Clamp(part * 1000, 0, 1000), 0);
    }

    // What the work reports through: it only records the state, which the window's timer
    // then shows, rather than touching the window from the work's thread.
    private sealed class Status : IProgress<LauncherStatus>
    {
        private readonly LauncherWindow _window;

        public Status(LauncherWindow window)
        {
            _window = window;
        }

        public void Report(LauncherStatus status)
        {
            _window.SetProgress(status);
        }
    }
}

// The server's manifest: the game's version, where to join, the game's arguments and a
// download for each architecture.
internal sealed partial record Manifest
{
    public int Schema { get; init; }
    public string Version { get; init; } = "";
    public string Build { get; init; }
    public string Server { get; init; } = "";
    public string Page { get; init; }
    public int LauncherVersion { get; init; }
    public IReadOnlyList<string> GameArgs { get; init; } = DefaultGameArgs;
    public IReadOnlyDictionary<string, ClientDownload> Clients { get; init; } = new Dictionary<string, ClientDownload>();

    public static readonly IReadOnlyList<string> DefaultGameArgs = ["--join-screen={server}"];

    // The key in the manifest's clients object for this computer's architecture, or null
    // when there is no build of the game for it.
    public static string ClientKeyFor(Architecture architecture)
    {
        // Any other architecture, such as X86, gets null.
        return architecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => null,
        };
    }

    // Everything that has to hold before this is used for anything: a manifest this launcher
    // can't read, a game that doesn't say what version it is, or a download with nowhere to
    // go, is on the server's end.
    public static Manifest Parse(string text, Uri resolveAgainst)
    {
        ManifestJson document;
        try
        {
            document = System.Text.Json.JsonSerializer.Deserialize(text, ManifestJsonContext.Default.ManifestJson);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ManifestException("The server's manifest can't be read (" + ex.Message + ").");
        }

        if (document == null)
        {
            throw new ManifestException("The server's manifest is empty.");
        }

        // A missing schema reads as 0 and is rejected below. Only a schema above 1 asks for a
        // newer launcher, so the caller can tell that case apart.
        if (document.Schema > 1)
        {
            throw new ManifestException(
                "The server now needs a newer launcher. Get it from the download page.", needsNewerLauncher: true);
        }

        if (document.Schema < 1)
        {
            throw new ManifestException("The server's manifest doesn't say its layout.");
        }

        if (!VersionNumber.TryParse(document.Version, out _))
        {
            throw new ManifestException(
                $"The server's manifest names no version of the game it can use ('{document.Version}').");
        }

        if (string.IsNullOrWhiteSpace(document.Server))
        {
            throw new ManifestException("The server's manifest doesn't say where to join.");
        }

        // A download entry that can't be used rejects the whole manifest.
        var clients = new Dictionary<string, ClientDownload>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in document.Clients ?? new Dictionary<string, ClientJson>())
        {
            // A relative file is resolved against the manifest's address, while an absolute one is
            // used as given. Only http and https downloads are accepted.
            if (value?.File is not { Length: > 0 } file || !Uri.TryCreate(resolveAgainst, file, out var url)
                || url.Scheme is not ("https" or "http"))
            {
                throw new ManifestException($"The server's manifest has no usable download for {key}.");
            }

            // The size must be positive, and the hash must be exactly 64 hex digits. It is then
            // stored in lowercase so that comparisons don't depend on case.
            if (value.Size <= 0 || value.Sha256 is null || !Sha256Pattern().IsMatch(value.Sha256))
            {
                throw new ManifestException(
                    $"The server's manifest has no size or check (SHA-256) for the {key} download.");
            }

            clients[key] = new ClientDownload(url, value.Size, value.Sha256.ToLowerInvariant(), value.Unpacked);
        }

        return new Manifest
        {
            Schema = document.Schema,
            Version = document.Version,
            Build = document.Build,
            Server = document.Server.Trim(),
            Page = document.Page,
            LauncherVersion = document.Launcher?.Version ?? 0,
            GameArgs = document.GameArgs is { Count: > 0 } ? document.GameArgs : DefaultGameArgs,
            Clients = clients,
        };
    }

    // The game's arguments after a leading "--", with {server} replaced by the server to join.
    public static IReadOnlyList<string> ArgsFor(IReadOnlyList<string> gameArgs, string server)
    {
        // Every occurrence is replaced, with case significant. For example, the defaults with
        // server "s1" give ["--", "--join-screen=s1"].
        return ["--", .. gameArgs.Select(arg => arg.Replace("{server}", server, StringComparison.Ordinal))];
    }

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Pattern();
}

// One computer's copy of the game, as the server's manifest describes it.
internal sealed record ClientDownload(Uri Url, long Size, string Sha256, long? Unpacked);

// A manifest this launcher can't act on.
internal sealed class ManifestException : Exception
{
    public ManifestException(string message, bool needsNewerLauncher = false) : base(message)
    {
        NeedsNewerLauncher = needsNewerLauncher;
    }

    public bool NeedsNewerLauncher { get; }
}

// The game's version names: a V followed by up to six digits, read as the number.
internal static partial class VersionNumber
{
    public static bool TryParse(string text, out int number)
    {
        number = 0;
        // Null reads as empty and fails. Surrounding spaces are trimmed first, so " v042 " gives
        // 42.
        var match = Pattern().Match(text?.Trim() ?? "");
        if (!match.Success)
        {
            return false;
        }

        // Six digits at most means 999999 always fits in an int. With NumberStyles.None, no sign
        // or whitespace is allowed.
        return int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    [GeneratedRegex("^[Vv]([0-9]{1,6})$")]
    private static partial Regex Pattern();
}

// The server's manifest file as it's read.
internal sealed class ManifestJson
{
    public int Schema { get; set; }
    public string Version { get; set; }
    public string Build { get; set; }
    public string Server { get; set; }
    public string Page { get; set; }
    public LauncherJson Launcher { get; set; }
    public List<string> GameArgs { get; set; }
    public Dictionary<string, ClientJson> Clients { get; set; }
}

internal sealed class LauncherJson
{
    public int Version { get; set; }
}

internal sealed class ClientJson
{
    public string File { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; }
    public long? Unpacked { get; set; }
}

// What's installed, as recorded for an install.
internal sealed class InstallRecord
{
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Build { get; set; }
    public string Server { get; set; } = "";
    public List<string> GameArgs { get; set; }
    public DateTimeOffset Installed { get; set; }
}

// The JSON of the manifest, the install record and launcher.json, with camelCase names.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
[System.Text.Json.Serialization.JsonSerializable(typeof(ManifestJson))]
[System.Text.Json.Serialization.JsonSerializable(typeof(InstallRecord))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LauncherJsonFile))]
internal sealed partial class ManifestJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}

// Settings read from a file beside the launcher.
internal sealed class LauncherJsonFile
{
    public string Host { get; set; }
    public string Manifest { get; set; }
}
