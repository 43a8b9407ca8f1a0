using System.Text.Json;
using System.Text.Json.Serialization;

namespace Frontier.Launcher;

/// <summary>
/// What the launcher needs to know before it asks the network anything, gathered from its command line and the
/// <c>launcher.json</c> beside it.
/// </summary>
internal sealed record LauncherSettings(Uri? ManifestUrl, string InstallRoot, string LogPath, bool NoStart, bool NoWindow)
{
    /// <summary>
    /// Builds the settings. The manifest address comes from a <c>--manifest=</c> argument, else from the <c>manifest</c> in a
    /// <c>launcher.json</c> beside the program, else from a host name (the file's <c>host</c>, else <paramref name="downloadHost"/>).
    /// When none of them gives a usable address, <see cref="Problem"/> says why.
    /// </summary>
    public static LauncherSettings From(string[] args, string? downloadHost, string programFolder, string localAppData)
    {
        // Leading dashes are dropped and only the first '=' splits, so "--manifest=a=b" gives
        // "a=b". A switch without '=' reads "true", names ignore case, and a repeated switch keeps
        // its last value.
        IReadOnlyDictionary<string, string> switches = args
            .Select(arg => arg.TrimStart('-').Split('=', 2))
            .GroupBy(pair => pair[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last().Length > 1 ? group.Last()[1] : "true",
                StringComparer.OrdinalIgnoreCase);

        LauncherJsonFile? file = null;
        string? problem = null;
        string filePath = Path.Combine(programFolder, "launcher.json");
        if (File.Exists(filePath))
        {
            try
            {
                // A file holding just null deserializes to null and counts as no file.
                file = JsonSerializer.Deserialize(File.ReadAllText(filePath), ManifestJsonContext.Default.LauncherJsonFile);
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
            {
                // This is only remembered. A --manifest or a host can still give an address, and
                // then the problem is dropped.
                problem = $"launcher.json beside the launcher can't be read ({e.Message}).";
            }
        }

        // The file's host wins over the download host; surrounding spaces are trimmed.
        var source = file?.Host is { Length: > 0 } fileHost ? fileHost : downloadHost;
        var host = source?.Trim() ?? "";
        Uri? manifestUrl = null;

        // ?? skips only null, so an empty --manifest= still hides the file's manifest and leaves
        // the host to decide.
        var manifest = switches.GetValueOrDefault("manifest") ?? file?.Manifest;
        if (manifest is { Length: > 0 })
        {
            if (!Uri.TryCreate(manifest, UriKind.Absolute, out manifestUrl) || manifestUrl.Scheme is not ("https" or "http"))
            {
                problem = $"'{manifest}' isn't a web address for the manifest.";
                manifestUrl = null;
            }
        }
        else if (host.Length > 0)
        {
            if (!Uri.TryCreate("https://" + host + "/manifest.json", UriKind.Absolute, out manifestUrl))
            {
                problem = $"'{host}' isn't a server name.";
                manifestUrl = null;
            }
        }
        else
        {
            // ??= keeps an unreadable launcher.json as the reason.
            problem ??= "This launcher doesn't know its server. Get it again from the download page, or put a launcher.json naming the server beside it.";
        }

        string installRoot = switches.GetValueOrDefault("install-dir") is { Length: > 0 } folder
            ? Path.GetFullPath(folder)
            : Path.Combine(localAppData, "FRONTIER", "game");
        // The log sits beside the install root: localAppData/FRONTIER/game logs to
        // localAppData/FRONTIER/launcher.log.
        string logPath = Path.Combine(
            Path.GetDirectoryName(installRoot) ?? installRoot, "launcher.log");

        return new(manifestUrl, installRoot, logPath, switches.ContainsKey("no-start"), switches.ContainsKey("no-window"))
        {
            Problem = manifestUrl is null ? problem : null
        };
    }

    /// <summary>Why there's no <see cref="ManifestUrl"/>, in words for the player; <c>null</c> when there is one.</summary>
    public string? Problem { get; init; }

    /// <summary>Which server this launcher means, as a player would name it: its host, with the port when it isn't the
    /// default.</summary>
    public string HostName => ManifestUrl is { } url
        ? url.IsDefaultPort ? url.Host : $"{url.Host}:{url.Port}"
        : "the server";

    /// <summary>The folder the manifest sits in, as a page to point the player at; <c>null</c> without a manifest address.</summary>
    public Uri? PageUrl => ManifestUrl is { } url ? new Uri(url, "./") : null;
}
