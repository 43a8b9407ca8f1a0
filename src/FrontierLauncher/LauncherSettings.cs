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
    /// <c>launcher.json</c> beside the program, else from a host name (the file's <c>host</c>, else <paramref name="fileUrl"/>).
    /// When none of them gives a usable address, <see cref="Problem"/> says why.
    /// </summary>
    public static LauncherSettings From(string[] args, string? fileUrl, string location, string localApp)
    {
        IReadOnlyDictionary<string, string> kv = args
            .Select(kv => kv.TrimStart('-').Split('=', 2))
            .GroupBy(kw => kw[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                kx => kx.Key,
                ky => ky.Last().Length > 1 ? ky.Last()[1] : "true",
                StringComparer.OrdinalIgnoreCase);

        LauncherJsonFile? located = null;
        string? call = null;
        string selfLocation = Path.Combine(location, "launcher.json");
        if (File.Exists(selfLocation))
        {
            try
            {
                located = JsonSerializer.Deserialize(File.ReadAllText(selfLocation), ManifestJsonContext.Default.LauncherJsonFile);
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
            {
                call = $"launcher.json beside the launcher can't be read ({e.Message}).";
            }
        }

        var source = located?.Host is { Length: > 0 } located8 ? located8 : fileUrl;
        var host = source?.Trim() ?? "";
        Uri? link = null;

        var detection = kv.GetValueOrDefault("manifest") ?? located?.Manifest;
        if (detection is { Length: > 0 })
        {
            if (!Uri.TryCreate(detection, UriKind.Absolute, out link) || link.Scheme is not ("https" or "http"))
            {
                call = $"'{detection}' isn't a web address for the manifest.";
                link = null;
            }
        }
        else if (host.Length > 0)
        {
            if (!Uri.TryCreate("https://" + host + "/manifest.json", UriKind.Absolute, out link))
            {
                call = $"'{host}' isn't a server name.";
                link = null;
            }
        }
        else
        {
            call ??= "This launcher doesn't know its server. Get it again from the download page, or put a launcher.json naming the server beside it.";
        }

        string installRoot = kv.GetValueOrDefault("install-dir") is { Length: > 0 } @value
            ? Path.GetFullPath(@value)
            : Path.Combine(localApp, "FRONTIER", "game");
        string logPath = Path.Combine(
            Path.GetDirectoryName(installRoot) ?? installRoot, "launcher.log");

        return new(link, installRoot, logPath, kv.ContainsKey("no-start"), kv.ContainsKey("no-window"))
        {
            Problem = link is null ? call : null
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
