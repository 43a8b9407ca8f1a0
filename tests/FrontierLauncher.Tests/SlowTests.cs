/*
 * End-to-end checks that wait on real limits. One server answers only after
 * LauncherFlow.ManifestTimeout has passed. One download stalls after 100 bytes. Program.Main is
 * run without a window three times: with --no-start, with the game actually started, and with no
 * server known. Each test is in its own class so the long waits overlap.
 */
namespace Frontier.Launcher.Tests;

// Each class runs beside the others, so the waits overlap.
public class ManifestTimeoutTests
{
    [Fact]
    public async Task ServerThatDoesntAnswer_OffersTheInstalledVersion()
    {
        using var server = new GameServer();
        var launcher = new TestLauncher();
        server.Publish("V1", GameServer.Zip("FRONTIER.exe"));
        await launcher.Run(server.Manifest);
        // The delay is five seconds longer than the timeout, so the launcher gives up first, and
        // Dispose then cancels the delay.
        server.Delay = LauncherFlow.ManifestTimeout + TimeSpan.FromSeconds(5);

        var result = await launcher.Run(server.Manifest);

        Assert.Equal((Outcome.Unreachable, "V1"), (result.Outcome, result.Playable?.Version));
        Assert.StartsWith($"{server.Root.Authority} didn't answer in time.", result.Message);
    }
}

public class StalledDownloadTests
{
    [Fact]
    public async Task DownloadThatStalls_StopsAndKeepsWhatArrived()
    {
        // The zip stops after 100 bytes, and the launcher gives up after 60 seconds with nothing
        // new.
        using var server = new GameServer { StallAfter = 100 };
        var launcher = new TestLauncher();
        server.Publish("V1", GameServer.Zip("FRONTIER.exe"));

        var result = await launcher.Run(server.Manifest);

        Assert.Equal(Outcome.Failed, result.Outcome);
        Assert.StartsWith("The download stopped: nothing arrived for 60 seconds.", result.Message);
        // The one partial file left holds exactly the 100 bytes that arrived, ready to resume.
        Assert.Equal(100, new FileInfo(Directory.GetFiles(Path.Combine(launcher.Game, "downloads")).Single()).Length);
    }
}

public class ProgramTests
{
    [Fact]
    public void Main_WithoutAWindow_InstallsAndStartsTheGame()
    {
        using var server = new GameServer();
        server.Publish("V1", GameServer.Zip("FRONTIER.exe"));
        var launcher = new TestLauncher();
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured so the status lines can be checked, and the finally block
        // restores it even if Main throws.
        Console.SetOut(output);
        int wouldStart, started, unknown;
        try
        {
            wouldStart = Program.Main(["--no-window", "--no-start", $"--manifest={server.Manifest}", $"--install-dir={launcher.Game}"]);
            started = Program.Main(["--no-window", $"--manifest={server.Manifest}", $"--install-dir={launcher.Game}"]);
            // An empty --manifest and a fresh folder leave no server known, so Main returns 1.
            unknown = Program.Main(["--no-window", "--manifest=", $"--install-dir={launcher.Folder}/none"]);
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal((0, 0, 1), (wouldStart, started, unknown));
        string game = Path.Combine(launcher.Game, "V1");
        Assert.Contains($"""
            Asking {server.Root.Authority} ...
            Downloading V1: 0 of 0 MB.
            Unpacking V1...
            FRONTIER V1 is ready to play on frontier.test.
            Would start (--no-start): "{game}/FRONTIER.exe" -- --join-screen=frontier.test
            """, output.ToString());
        Assert.Contains("This launcher doesn't know its server.", output.ToString());
        // The started script runs apart from the test, so the test waits up to 10 seconds for
        // started.txt to appear.
        SpinWait.SpinUntil(() => File.Exists(Path.Combine(game, "started.txt")), TimeSpan.FromSeconds(10));
        Assert.Equal("-- --join-screen=frontier.test\n", File.ReadAllText(Path.Combine(game, "started.txt")));
        // The log records the start of the game.
        Assert.Contains(" Starting \"", File.ReadAllText(Path.Combine(launcher.Folder, "launcher.log")));
    }
}
