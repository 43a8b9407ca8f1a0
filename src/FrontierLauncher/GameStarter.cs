using System.Diagnostics;

namespace Frontier.Launcher;

/// <summary>
/// Hands the installed game over: starts FRONTIER.exe from its install folder with the game arguments the install recorded (or the
/// defaults) and the server's, and steps out of the way.
/// </summary>
internal static class GameStarter
{
    public static ProcessStartInfo StartInfo(Installer installer, InstallRecord record)
    {
        string folder = installer.FolderOf(record.Version);
        // Started directly, not through the shell, from the install folder, so paths the game
        // opens relative to itself resolve there.
        var start = new ProcessStartInfo(Path.Combine(folder, "FRONTIER.exe"))
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
        };

        // Only null falls back to the defaults; an empty recorded list stays empty.
        foreach (string argument in Manifest.ArgsFor(record.GameArgs ?? Manifest.DefaultGameArgs, record.Server))
            start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>The command line that <see cref="StartInfo"/> gives you, written out, for the log.</summary>
    public static string Describe(ProcessStartInfo start)
        => "\"" + start.FileName + "\" " + string.Join(' ', start.ArgumentList);
}
