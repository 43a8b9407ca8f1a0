/*
 * An HTTP server for the tests on a free loopback port. It answers each request from the in-memory
 * Files table and logs the request path, with any Range header, in Requests. Delay, HonoursRange
 * and StallAfter change how the answers behave. The constructor starts the listener and runs Serve
 * in the background, and Serve hands each request to Answer on its own task. Dispose cancels
 * _stop, which wakes any delayed or stalled Answer so it aborts, and then closes the listener,
 * which ends Serve. TestLauncher builds a fresh set of launcher parts in its own temp folder for
 * each run and collects the statuses they report.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Frontier.Launcher.Tests;

// The game's web server for the tests, on 127.0.0.1: files from memory, Range honoured or not,
// and answers that come late or stall part way.
internal sealed class GameServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Every Answer waits on this token, including the endless wait of a stalled download, so
    /// cancelling it is what frees those requests.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    public GameServer()
    {
        // Root ends in a slash, as HttpListener prefixes require, so relative paths such as
        // manifest.json resolve beneath it.
        Root = new Uri($"http://127.0.0.1:{FreePort()}/");
        _listener.Prefixes.Add(Root.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public Uri Root { get; }
    public Uri Manifest => new(Root, "manifest.json");
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentQueue<string> Requests { get; } = new();
    public bool HonoursRange { get; set; } = true;
    public TimeSpan Delay { get; set; }
    // How many bytes of a build to send before it stalls, or -1.
    public int StallAfter { get; set; } = -1;

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused port, and the probe is stopped so that HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // A build: FRONTIER.exe, a script with its run bit, that writes its arguments to started.txt.
    public static byte[] Zip(params string[] names)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (string name in names)
            {
                var entry = zip.CreateEntry(name);
                // The high 16 bits hold the Unix mode 0100755, a regular file that can be
                // executed, so the script keeps its run bit once unpacked on Unix.
                entry.ExternalAttributes = 0x81ED << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write("#!/bin/sh\necho \"$*\" > started.txt\n");
            }
        }
        // The archive is disposed before ToArray, because disposing it is what writes the zip's
        // central directory.
        return memory.ToArray();
    }

    // Serves a build and a manifest of schema 1 naming it for x64, as edited.
    public void Publish(string version, byte[] zip, Action<Dictionary<string, object?>, Dictionary<string, object?>>? edit = null)
    {
        // The key matches the manifest's "file" value, so a request for V1.zip finds these bytes.
        Files[version + ".zip"] = zip;
        var client = new Dictionary<string, object?>
        {
            ["file"] = version + ".zip", ["size"] = zip.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(zip)),
        };
        var manifest = new Dictionary<string, object?>
        {
            ["schema"] = 1, ["version"] = version, ["build"] = "b" + version, ["server"] = "frontier.test",
            ["clients"] = new Dictionary<string, object?> { ["x64"] = client },
        };
        // The edit runs after the defaults are set and before serialising, so a test can overwrite
        // a field or add one, such as a zeroed sha256.
        edit?.Invoke(manifest, client);
        Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
    }

    /// <summary>
    /// This is a prefix match, so Count("V1.zip") counts both "V1.zip" and "V1.zip bytes=100-".
    /// </summary>
    public int Count(string path) => Requests.Count(r => r.StartsWith(path, StringComparison.Ordinal));

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // Each request is answered on its own task, so a delayed or stalled answer doesn't
                // hold up the next request.
                _ = Task.Run(() => Answer(context));
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string path = context.Request.Url!.AbsolutePath.TrimStart('/');
            string? range = context.Request.Headers["Range"];
            // The request is recorded before the delay and the 404 check, so missing files and
            // timed-out requests still show up. Trim drops the trailing space when there is no
            // Range header.
            Requests.Enqueue($"{path} {range}".Trim());
            await Task.Delay(Delay, _stop.Token);
            if (!Files.TryGetValue(path, out var data))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            int from = 0;
            if (HonoursRange && range is not null)
            {
                // Only the open form "bytes=N-" is parsed. For example, "bytes=100-" on a
                // 1000-byte file gives from=100 and "bytes 100-999/1000".
                from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {from}-{data.Length - 1}/{data.Length}";
            }
            bool stall = StallAfter >= 0 && path.EndsWith(".zip");
            // The full remaining length is announced even when stalling, so the client keeps
            // waiting for bytes that never come.
            response.ContentLength64 = data.Length - from;
            await response.OutputStream.WriteAsync(data.AsMemory(from, stall ? StallAfter : data.Length - from));
            await response.OutputStream.FlushAsync();
            // Timeout.Infinite holds the response open until Dispose cancels _stop.
            await Task.Delay(stall ? Timeout.Infinite : 0, _stop.Token);
            response.Close();
        }
        catch (Exception e) when (e is OperationCanceledException or HttpListenerException or ObjectDisposedException)
        {
            // Abort drops the connection instead of finishing the response.
            response.Abort();
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}

// The launcher's parts joined as Main joins them, in a folder of the test's own.
internal sealed class TestLauncher
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Each instance gets a fresh temp folder, so no test sees another test's installs.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("frontier-test-").FullName;
    public string Game => Path.Combine(Folder, "game");
    public List<LauncherStatus> Statuses { get; } = [];
    public Installer Installer { get; private set; } = null!;

    public async Task<FlowResult> Run(Uri? manifest)
    {
        // With a null manifest only the install folder is given, so the settings must find the
        // server some other way.
        string[] args = manifest is null ? [$"--install-dir={Game}"] : [$"--manifest={manifest}", $"--install-dir={Game}"];
        var settings = LauncherSettings.From(args, "", Folder, Folder);
        var log = new LauncherLog(settings.LogPath);
        // A new Installer is built for each run and kept, so a test can inspect the installs after
        // Run returns.
        Installer = new Installer(settings.InstallRoot, Http, log.Write);
        var flow = new LauncherFlow(settings, Installer, Http, Architecture.X64, log.Write);
        // Statuses are cleared at the start of each run, so Statuses[0] always refers to the
        // latest run.
        Statuses.Clear();
        return await flow.Run(new Collect(Statuses), CancellationToken.None);
    }

    public string Pointer(string name) => File.ReadAllText(Path.Combine(Game, name));

    private sealed class Collect(List<LauncherStatus> statuses) : IProgress<LauncherStatus>
    {
        public void Report(LauncherStatus status)
        {
            // Progress reports can arrive from other threads, so adding to the shared list is
            // locked.
            lock (statuses)
            {
                statuses.Add(status);
            }
        }
    }
}
