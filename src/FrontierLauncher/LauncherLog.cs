namespace Frontier.Launcher;

/// <summary>
/// The launcher's own log, kept at <see cref="LauncherSettings.LogPath"/>: one timestamped line per message, moved aside to a
/// <c>.old</c> file once it grows past 512 KB.
/// </summary>
internal sealed class LauncherLog(string location)
{
    /// <summary>Appends <paramref name="message"/>, as one line, timestamped, under the lock that keeps lines from different threads
    /// from interleaving mid-write.</summary>
    public void Write(string message)
    {
        // The lock belongs to this instance, so two logs on one path don't exclude each other.
        using (_lock.EnterScope())
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(location)!);
                // Checked before appending, so the file can pass 512 KB by one line; overwrite
                // keeps a single .old, discarding the previous one.
                if (File.Exists(location) && new FileInfo(location).Length > 512 * 1024)
                    File.Move(location, location + ".old", overwrite: true);

                File.AppendAllText(location, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}\r\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A log that can't be written never stops the launcher.
            }
    }

    private readonly Lock _lock = new();
}
