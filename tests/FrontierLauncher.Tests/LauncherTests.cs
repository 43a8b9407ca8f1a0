/*
 * xUnit tests for the launcher. They check settings lookup and manifest parsing directly, and run
 * whole launches through TestLauncher against a GameServer. Each test checks the outcome, the
 * messages, the status lines, the files left under the game folder and the requests the server
 * saw. Further tests cover GameStarter's command line and the rotation of LauncherLog.
 */
using System.Security.Cryptography;

namespace Frontier.Launcher.Tests;

public class LauncherTests
{
    [Theory]
    [InlineData("--manifest=https://a.test/m.json", "https://b.test/m.json", "c.test", "d.test", "https://a.test/m.json")]
    [InlineData("", "https://b.test/m.json", "c.test", "d.test", "https://b.test/m.json")]
    [InlineData("", null, "c.test", "d.test", "https://c.test/manifest.json")]
    [InlineData("", null, null, " d.test ", "https://d.test/manifest.json")]
    [InlineData("", null, null, "", null)]
    [InlineData("--manifest=https://a.test/m.json", null, null, null, "https://a.test/m.json")]
    [InlineData("", null, null, null, null)]
    [InlineData("--manifest=ftp://a.test/m.json", null, null, "d.test", null)]
    public void Settings_FindTheServerInOrder(string arg, string? fileManifest, string? fileHost, string? downloadHost, string? expected)
    {
        string folder = Directory.CreateTempSubdirectory("frontier-test-").FullName;
        // launcher.json is written only when one of its values is given, and a missing value is
        // serialised as null.
        if (fileManifest is not null || fileHost is not null)
        {
            File.WriteAllText(Path.Combine(folder, "launcher.json"),
                System.Text.Json.JsonSerializer.Serialize(new { manifest = fileManifest, host = fileHost }));
        }

        // The same folder is passed for both of the last two arguments, and the asserts below
        // expect the install root and log under folder/FRONTIER.
        var settings = LauncherSettings.From([arg, "--no-start"], downloadHost, folder, folder);

        Assert.Equal(expected, settings.ManifestUrl?.AbsoluteUri);
        // Problem is set exactly when no manifest URL was found.
        Assert.Equal(expected is null, settings.Problem is not null);
        Assert.True(settings.NoStart);
        Assert.False(settings.NoWindow);
        Assert.Equal(Path.Combine(folder, "FRONTIER", "game"), settings.InstallRoot);
        Assert.Equal(Path.Combine(folder, "FRONTIER", "launcher.log"), settings.LogPath);
    }

    [Fact]
    public async Task Install_DownloadsUnpacksAndSwitchesKeepingThePrevious()
    {
        using var server = new GameServer();
        var launcher = new TestLauncher();
        // V0 is a stale folder that must be gone after two installs, leaving only the current and
        // previous versions.
        Directory.CreateDirectory(Path.Combine(launcher.Game, "V0"));
        server.Publish("V1", GameServer.Zip("FRONTIER.exe"));
        Assert.Equal(Outcome.Ready, (await launcher.Run(server.Manifest)).Outcome);

        server.Publish("V2", GameServer.Zip("FRONTIER.exe", "data/level.txt"));
        var result = await launcher.Run(server.Manifest);

        Assert.Equal(Outcome.Ready, result.Outcome);
        Assert.Equal($"Asking {server.Root.Authority} ...", launcher.Statuses[0].Text);
        Assert.Null(launcher.Statuses[0].Fraction);
        // The test zip is tiny, so the sizes round to 0 MB, and a fraction of 1 marks the finished
        // download.
        Assert.Contains(new LauncherStatus("Downloading V2: 0 of 0 MB.", 1), launcher.Statuses);
        Assert.Equal(("V2", "bV2", "frontier.test"), (result.Playable!.Version, result.Playable.Build, result.Playable.Server));
        Assert.Equal("FRONTIER V2 is ready to play on frontier.test.", result.Describe(page => page.AbsoluteUri));
        Assert.Equal(["V2", "V1"], [launcher.Pointer("current.txt"), launcher.Pointer("previous.txt")]);
        Assert.True(File.Exists(Path.Combine(launcher.Game, "V2", "data", "level.txt")));
        Assert.True(File.Exists(Path.Combine(launcher.Game, "V2", "frontier-install.json")));
        Assert.False(Directory.Exists(Path.Combine(launcher.Game, "V0")));
        // No partial downloads are left once an install succeeds.
        Assert.Empty(Directory.GetFiles(Path.Combine(launcher.Game, "downloads")));
    }

    [Fact]
    public async Task Installed_DownloadsNothingAndTakesTheManifestsServer()
    {
        using var server = new GameServer();
        var launcher = new TestLauncher();
        byte[] zip = GameServer.Zip("FRONTIER.exe");
        server.Publish("V1", zip);
        await launcher.Run(server.Manifest);

        // The same zip is republished with a new server and gameArgs, so only the manifest changes
        // between runs.
        server.Publish("V1", zip, (manifest, _) => (manifest["server"], manifest["gameArgs"]) = ("moved.test", new[] { "-join", "{server}" }));
        var result = await launcher.Run(server.Manifest);

        Assert.Equal(Outcome.Ready, result.Outcome);
        // One request for V1.zip across both runs shows the second run used the existing install,
        // yet its record still took the new gameArgs and server.
        Assert.Equal(1, server.Count("V1.zip"));
        Assert.Equal(["-join", "{server}"], launcher.Installer.Installed("V1")!.GameArgs!);
        Assert.Equal("moved.test", launcher.Installer.Current()!.Server);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Download_CarriesOnFromWhereItStopped(bool honoursRange)
    {
        using var server = new GameServer { HonoursRange = honoursRange };
        var launcher = new TestLauncher();
        byte[] zip = GameServer.Zip("FRONTIER.exe");
        server.Publish("V1", zip);
        string sha = Convert.ToHexStringLower(SHA256.HashData(zip));
        Directory.CreateDirectory(Path.Combine(launcher.Game, "downloads"));
        // The partial file is named by version and the first 12 hex digits of the SHA-256, and
        // holds only the first 100 bytes.
        File.WriteAllBytes(Path.Combine(launcher.Game, "downloads", $"V1-{sha[..12]}.zip.partial"), zip[..100]);

        var result = await launcher.Run(server.Manifest);

        Assert.Equal(Outcome.Ready, result.Outcome);
        // In both cases the launcher asks to resume from byte 100. A server that ignores Range
        // sends the whole file with a 200, and the run still ends Ready.
        Assert.Equal("V1.zip bytes=100-", server.Requests.Last());
        Assert.Contains(launcher.Statuses, status => status.Text == "Checking what was downloaded of V1 before...");
        Assert.NotNull(launcher.Installer.Installed("V1"));
    }

    [Theory]
    [InlineData("damaged", "The download was damaged on the way")]
    [InlineData("oversized", "The download is bigger than the server said")]
    [InlineData("outside", "The download has a file that would go outside the game's folder")]
    [InlineData("no game", "The download has no FRONTIER.exe in it")]
    [InlineData("no room", "There isn't room for the game on this drive")]
    [InlineData("busy", "Another FRONTIER launcher is updating the game")]
    [InlineData("no build", "There's no build of V1 for this computer (X64).")]
    public async Task Install_RefusesWhatCantBeUsed(string what, string expected)
    {
        using var server = new GameServer();
        var launcher = new TestLauncher();
        byte[] zip = GameServer.Zip(what switch { "outside" => "../FRONTIER.exe", "no game" => "frontier.sh", _ => "FRONTIER.exe" });
        server.Publish("V1", zip, (manifest, client) =>
        {
            switch (what)
            {
                // Each case breaks one thing: a checksum that can't match, a size one byte short,
                // an unpacked size too big for any drive, or a build offered only for arm64.
                case "damaged": client["sha256"] = new string('0', 64); break;
                case "oversized": client["size"] = zip.Length - 1; break;
                case "no room": client["unpacked"] = long.MaxValue / 2; break;
                case "no build": manifest["clients"] = new Dictionary<string, object> { ["arm64"] = client }; break;
            }
        });
        Directory.CreateDirectory(launcher.Game);
        // Holding launcher.lock open with FileShare.None stands in for another launcher in the
        // middle of an update.
        using var other = what == "busy" ? new FileStream(Path.Combine(launcher.Game, "launcher.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.None) : null;

        var result = await launcher.Run(server.Manifest);

        Assert.Equal(Outcome.Failed, result.Outcome);
        Assert.Null(result.Playable);
        Assert.StartsWith(expected, result.Message);
        // A refused install leaves no version folder and no game file in the game root.
        Assert.False(Directory.Exists(Path.Combine(launcher.Game, "V1")));
        Assert.False(File.Exists(Path.Combine(launcher.Game, "FRONTIER.exe")));
    }

    [Theory]
    [InlineData("", "The server's manifest can't be read")]
    [InlineData("null", "The server's manifest is empty.")]
    [InlineData("""{"version":"V1","server":"s"}""", "The server's manifest doesn't say its layout.")]
    [InlineData("""{"schema":1,"version":"1.0","server":"s"}""", "The server's manifest names no version of the game it can use ('1.0').")]
    [InlineData("""{"schema":1,"version":"V1","server":" "}""", "The server's manifest doesn't say where to join.")]
    [InlineData("""{"schema":1,"version":"V1","server":"s","clients":{"x64":{"file":"ftp://a/b.zip","size":1,"sha256":""}}}""", "The server's manifest has no usable download for x64.")]
    [InlineData("""{"schema":1,"version":"V1","server":"s","clients":{"x64":{"file":"b.zip","size":1,"sha256":"ab"}}}""", "The server's manifest has no size or check (SHA-256) for the x64 download.")]
    public void Manifest_RejectsWhatCantBeUsed(string text, string expected)
    {
        // Each row drops one requirement: text that isn't JSON, a JSON null, no schema, an
        // unusable version, a blank server, an ftp download, and a checksum too short.
        var refused = Assert.Throws<ManifestException>(() => Manifest.Parse(text, new Uri("https://a.test/manifest.json")));

        Assert.StartsWith(expected, refused.Message);
        Assert.False(refused.NeedsNewerLauncher);
    }

    [Theory]
    [InlineData("refused", false)]
    [InlineData("refused", true)]
    [InlineData("not found", false)]
    [InlineData("not found", true)]
    [InlineData("unusable", true)]
    public async Task Unreachable_OffersTheInstalledVersion(string what, bool installed)
    {
        var launcher = new TestLauncher();
        // There's no using here, because the "refused" case disposes the server before the run.
        var server = new GameServer();
        Uri manifest = server.Manifest;
        if (installed)
        {
            server.Publish("V1", GameServer.Zip("FRONTIER.exe"));
            await launcher.Run(manifest);
        }
        // With the manifest removed the server answers 404, and "{}" makes a manifest with no
        // schema.
        server.Files.TryRemove("manifest.json", out _);
        if (what == "unusable")
        {
            server.Files["manifest.json"] = "{}"u8.ToArray();
        }
        if (what == "refused")
        {
            server.Dispose();
        }

        var result = await launcher.Run(manifest);
        server.Dispose();

        string because = what switch
        {
            "refused" => $"{manifest.Authority} can't be reached: it can't be connected to.",
            "not found" => $"{manifest.Authority} can't be reached: it answered 404.",
            _ => "The server's manifest doesn't say its layout.",
        };
        Assert.StartsWith(because, result.Message);
        Assert.Equal(installed ? "V1" : null, result.Playable?.Version);
        // Unreachable is used only when an install exists and the server couldn't be reached. An
        // unusable manifest fails even though V1 is still offered as Playable.
        Assert.Equal(installed && what != "unusable" ? Outcome.Unreachable : Outcome.Failed, result.Outcome);
        // With no manifest page to use, the page given is the server's root.
        Assert.EndsWith($"The server's page is {server.Root}.", result.Describe(page => page.AbsoluteUri));
    }

    [Fact]
    public async Task NewerLauncher_PointsAtThePageToGetIt()
    {
        using var server = new GameServer();
        var launcher = new TestLauncher();
        // The manifest asks for launcher version 2 and gives the page "get/", which resolves
        // against Root.
        server.Publish("V1", GameServer.Zip("FRONTIER.exe"), (manifest, _) => (manifest["launcher"], manifest["page"]) = (new { version = 2 }, "get/"));
        var ready = await launcher.Run(server.Manifest);
        server.Files["manifest.json"] = """{"schema":2}"""u8.ToArray();
        var refused = await launcher.Run(server.Manifest);

        Assert.Equal((Outcome.Ready, true), (ready.Outcome, ready.NewerLauncher));
        Assert.EndsWith($"Get the newer launcher from {server.Root}get/.", ready.Describe(page => page.AbsoluteUri));
        // The schema-2 manifest fails the run, but the installed V1 is still offered and
        // NewerLauncher is set.
        Assert.Equal((Outcome.Failed, true, "V1"), (refused.Outcome, refused.NewerLauncher, refused.Playable?.Version));
        Assert.StartsWith("The server now needs a newer launcher.", refused.Message);
        Assert.EndsWith($"Get the newer launcher from {server.Root}.", refused.Describe(page => page.AbsoluteUri));
    }

    [Fact]
    public void GameStarter_StartsTheGameInItsFolderWithTheServer()
    {
        var installer = new Installer("/games", new HttpClient());

        // StartInfo only builds the process settings, and no process is started here.
        var start = GameStarter.StartInfo(installer, new InstallRecord { Version = "V3", Server = "s.test:7" });
        var custom = GameStarter.StartInfo(installer, new InstallRecord { Version = "V3", Server = "s.test", GameArgs = ["-join", "{server}", "-x"] });

        Assert.Equal(Path.Combine("/games", "V3"), start.WorkingDirectory);
        // With no GameArgs, the quoted executable gets "--" and then --join-screen= with the
        // server.
        Assert.Equal($"\"{Path.Combine("/games", "V3", "FRONTIER.exe")}\" -- --join-screen=s.test:7", GameStarter.Describe(start));
        // Custom GameArgs replace the default arguments after "--", and {server} becomes the
        // record's server.
        Assert.Equal(["--", "-join", "s.test", "-x"], custom.ArgumentList);
    }

    [Fact]
    public void Log_WritesTimestampedLinesAndMovesABigOneAside()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("frontier-test-").FullName, "logs", "launcher.log");
        var log = new LauncherLog(path);
        log.Write("first");
        // Padding the log past 512 KB makes the next Write move it aside to .old and start a new
        // file.
        File.AppendAllText(path, new string('x', 512 * 1024));
        log.Write("second");

        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d first\r\n", File.ReadAllText(path + ".old"));
        // The new log holds only the second line, with a timestamp and a CRLF ending.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d second\r\n$", File.ReadAllText(path));
    }
}
