using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Frontier.Launcher;

/// <summary>Which step of an install a progress report is about.</summary>
internal enum InstallStage
{
    Checking,
    Downloading,
    Unpacking,
}

/// <summary>How far an install has got: <c>Done</c> of <c>Total</c> bytes of the current stage.</summary>
internal readonly record struct InstallProgress(InstallStage Stage, long Done, long Total);

/// <summary>An install that can't go on; its message is what the player is shown.</summary>
internal sealed class InstallException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Installs a client build and switches to it.
/// </summary>
/// <remarks>
/// One folder per version and a file that names the current one, so that changing
/// it is writing one file. The build it replaces is kept as the previous one, and
/// anything else goes the next time it can be removed. Failing a fetch the previous
/// build is still there. Nothing here asks the user anything; it returns when the
/// build is in place or throws an InstallException whose message the launcher shows.
/// </remarks>
internal sealed class Installer
{
    private readonly string root;
    private readonly HttpClient http;
    private readonly Action<string>? log;

    public Installer(string root, HttpClient http, Action<string>? log = null)
    {
        this.root = root;
        this.http = http;
        this.log = log;
    }

    private string Downloads => Path.Combine(root, "downloads");

    /// <summary>How long a download may go without a single byte before it is taken as stalled.</summary>
    public TimeSpan StallTimeout { get; } = TimeSpan.FromSeconds(60);

    /// <summary>The record of the current build, or null when there isn't one.</summary>
    public InstallRecord? Current()
    {
        string? name = ReadName("current.txt");
        return name is null ? null : Installed(name);
    }

    /// <summary>The record of a build, or null when it isn't in place.</summary>
    public InstallRecord? Installed(string version)
    {
        if (!VersionNumber.TryParse(version, out _))
            return null;
        string folder = FolderOf(version);
        string recordFile = Path.Combine(folder, "frontier-install.json");
        if (!File.Exists(recordFile) || !File.Exists(Path.Combine(folder, "FRONTIER.exe")))
            return null;
        try
        {
            InstallRecord? record = JsonSerializer.Deserialize(File.ReadAllText(recordFile),
                                                               ManifestJsonContext.Default.InstallRecord);
            // A record with no SHA-256, or one naming another version, counts as not installed.
            return record is { Sha256.Length: > 0 } &&
                   string.Equals(record.Version, version, StringComparison.OrdinalIgnoreCase) ? record : null;
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>The folder a given build lives in or would live in.</summary>
    public string FolderOf(string version) => Path.Combine(root, version.ToUpperInvariant());

    /// <summary>
    /// Makes sure the given client build is in place, downloading and unpacking it
    /// when it isn't, and return its record.
    /// </summary>
    public async Task<InstallRecord> Ensure(string version, string build, ClientDownload client, string? server,
                                            IReadOnlyList<string> gameArgs, IProgress<InstallProgress>? progress,
                                            CancellationToken cancellation)
    {
        // The lock file lives in root, so root has to exist first.
        Directory.CreateDirectory(root);
        // One launcher at a time: two would otherwise fight over the same pointers and folders.
        using FileStream holder = HoldTheFolder();

        InstallRecord? existing = Installed(version);
        // Same version with the same SHA-256 means the build is already there. A different SHA-256
        // under the same version is unpacked again over it.
        if (existing is not null && string.Equals(existing.Sha256, client.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The server and the game arguments can change without the build changing: keep the record up to date.
            IReadOnlyList<string> previousArgs = existing.GameArgs ?? [];
            if (existing.Server != server || !previousArgs.SequenceEqual(gameArgs))
            {
                existing.Server = server;
                existing.GameArgs = [..gameArgs];
                WriteRecord(FolderOf(version), existing);
            }
            SwitchTo(version);
            Cleanup();
            return existing;
        }

        CheckSpace(client);
        string archive = await Download(version, client, progress, cancellation).ConfigureAwait(false);
        InstallRecord fresh = new()
        {
            Version = version.ToUpperInvariant(),
            Build = build,
            Sha256 = client.Sha256,
            Server = server,
            GameArgs = [..gameArgs],
            Installed = DateTimeOffset.Now,
        };
        // Unpacking before SwitchTo means current.txt never names a folder that isn't complete.
        Unpack(archive, version, fresh, progress, cancellation);
        File.Delete(archive);
        SwitchTo(version);
        Cleanup();
        log?.Invoke($"Installed {fresh.Version} ({client.Url}).");
        return fresh;
    }

    /// <summary>Switches to the given build, keeping the one it replaces as the fallback.</summary>
    public void SwitchTo(string version)
    {
        version = version.ToUpperInvariant();
        string? current = ReadName("current.txt");
        // Switching to the build that is already current returns early, so previous.txt never ends
        // up naming the current build.
        if (string.Equals(current, version, StringComparison.OrdinalIgnoreCase))
            return;
        // Only a build that is really in place becomes the fallback, so previous.txt keeps its old
        // value rather than naming a broken folder.
        if (current is not null && Installed(current) is not null)
            WriteName("previous.txt", current);
        WriteName("current.txt", version);
    }

    /// <summary>
    /// Removes version folders the launcher no longer needs – anything that isn't
    /// the current or previous build – along with leftover unpacking folders and
    /// downloaded copies. A folder the game still has open can't be removed, so
    /// that happens the next time the launcher runs once the game is closed.
    /// </summary>
    public void Cleanup()
    {
        HashSet<string> keep = new(StringComparer.OrdinalIgnoreCase);
        foreach (string? name in new[] { ReadName("current.txt"), ReadName("previous.txt") })
            if (name is not null) keep.Add(name);
        foreach (string folder in Directory.Exists(root) ? Directory.GetDirectories(root) : [])
        {
            string name = Path.GetFileName(folder);
            // && binds tighter than ||. A version-named folder goes unless it is current or
            // previous, and any ".unpacking" folder always goes.
            if (VersionNumber.TryParse(name, out _) && !keep.Contains(name) ||
                name.EndsWith(".unpacking", StringComparison.OrdinalIgnoreCase))
                TryDelete(folder);
        }
        // This runs only after a build is in place. A partial copy left by a failed Ensure
        // survives until then, so a retry can carry it on.
        if (Directory.Exists(Downloads))
            foreach (string file in Directory.GetFiles(Downloads))
                TryDeleteFile(file);
    }

    /// <summary>
    /// Holds launcher.lock open with no sharing until disposed. A second launcher's open then
    /// throws IOException, and DeleteOnClose removes the file once the holder is done.
    /// </summary>
    private FileStream HoldTheFolder()
    {
        try
        {
            return new FileStream(Path.Combine(root, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                  FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (IOException caught)
        {
            throw new InstallException("Another FRONTIER launcher is updating the game. Close it, or wait for it to finish.", caught);
        }
    }

    /// <summary>Refuses plainly when there clearly isn't room, rather than failing part way through.</summary>
    private void CheckSpace(ClientDownload client)
    {
        try
        {
            // A path with no root gives null here, and DriveInfo then throws an ArgumentException,
            // which the filter below takes.
            long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace;
            // The archive, the folder it unpacks into, and room to breathe.
            long needed = client.Size + (client.Unpacked ?? client.Size * 2) + 200L * 1024 * 1024;
            if (free < needed)
                throw new InstallException($"There isn't room for the game on this drive: it needs about {needed >> 30} GB free and there's {free >> 30} GB. " +
                                           "Make some room and try again.");
        }
        catch (Exception unknown) when (unknown is ArgumentException or IOException)
        {
            // The drive couldn't be asked about; the download's own error is the better one in that case.
        }
    }

    /// <summary>
    /// Downloads the archive into a ".zip.partial" under downloads. It returns that path only when
    /// the size and SHA-256 both match.
    /// </summary>
    private async Task<string> Download(string version, ClientDownload client, IProgress<InstallProgress>? progress,
                                        CancellationToken cancellation)
    {
        Directory.CreateDirectory(Downloads);
        // A copy is kept under a name tied to what it is, so that a download that stops can carry on where it stopped.
        string partial = Path.Combine(Downloads, version.ToUpperInvariant() + "-" + client.Sha256[..12] + ".zip.partial");
        using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long done = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A copy longer than the expected size can't be a prefix of it.
        if (done > client.Size)
        {
            File.Delete(partial);
            done = 0;
        }

        // A copy left from before is counted toward the check. Feed it in first.
        if (done > 0)
        {
            await using (FileStream history = new(partial, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true))
            {
                byte[] chunk = new byte[1 << 16];
                long seen = 0;
                while (seen < done)
                {
                    int read = await history.ReadAsync(chunk, cancellation).ConfigureAwait(false);
                    if (read == 0)
                        break;
                    digest.AppendData(chunk, 0, read);
                    seen += read;
                    progress?.Report(new InstallProgress(InstallStage.Checking, seen, client.Size));
                }
                log?.Invoke($"Carrying on a download of {version} from {done} of {client.Size} bytes.");
            }
        }

        if (done < client.Size)
        {
            using CancellationTokenSource stallWatch = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Get, client.Url);
                if (done > 0)
                    request.Headers.Range = new RangeHeaderValue(done, null);
                // Any amount of data resets the clock. If nothing moves for the stall timeout, the SendAsync or read call throws.
                stallWatch.CancelAfter(StallTimeout);
                using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stallWatch.Token)
                                                               .ConfigureAwait(false);
                // Only a 206 that starts exactly at the length on disk counts as a resume. A 200,
                // or a range from anywhere else, means the body is the whole file from byte zero,
                // so it is written over the copy with FileMode.Create.
                bool resumed = done > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent &&
                               response.Content.Headers.ContentRange?.From == done;
                if (!resumed && done > 0)
                {
                    // The server didn't carry on from where the copy stopped. Start the digest afresh.
                    digest.GetHashAndReset();
                    done = 0;
                    // 416 means the server won't serve from this offset at all. The copy can't be
                    // carried on, so it is removed and the next attempt starts from nothing.
                    if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        File.Delete(partial);
                        throw new InstallException("The download had to start again. Try again.");
                    }
                }
                if (!response.IsSuccessStatusCode)
                    throw new InstallException($"The server wouldn't give the download ({(int)response.StatusCode} {response.ReasonPhrase}). Try again later.");

                await using Stream download = await response.Content.ReadAsStreamAsync(stallWatch.Token).ConfigureAwait(false);
                // A resume adds to the copy; otherwise the copy starts afresh.
                FileMode mode = resumed ? FileMode.Append : FileMode.Create;
                await using FileStream file = new(partial, mode, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true);
                byte[] chunk = new byte[1 << 16];
                long reported = 0;
                for (; ; )
                {
                    // Each call pushes the deadline forward, so the timeout measures time without
                    // data, not the length of the whole download.
                    stallWatch.CancelAfter(StallTimeout);
                    int read = await download.ReadAsync(chunk, stallWatch.Token).ConfigureAwait(false);
                    if (read == 0)
                        break;
                    // The check comes before the write, so the copy on disk never grows past
                    // client.Size.
                    if (done + read > client.Size)
                        throw new InstallException("The download is bigger than the server said it would be. Try again later.");
                    // The file comes before the digest: once the digest has counted a stretch of file, that stretch
                    // is on disk.
                    await file.WriteAsync(chunk.AsMemory(0, read), stallWatch.Token).ConfigureAwait(false);
                    digest.AppendData(chunk, 0, read);
                    done += read;
                    // Progress is reported at most every 1 MiB (1,048,576 bytes), and once at the
                    // very end.
                    if (done - reported >= 1 << 20 || done == client.Size)
                    {
                        reported = done;
                        progress?.Report(new InstallProgress(InstallStage.Downloading, done, client.Size));
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                throw new InstallException($"The download stopped: nothing arrived for {StallTimeout.TotalSeconds:0} seconds. Try again: it carries on from where it stopped.");
            }
            catch (HttpRequestException caught)
            {
                throw new InstallException($"The download failed ({caught.Message}). Try again: it carries on from where it stopped.", caught);
            }
            catch (IOException caught)
            {
                throw new InstallException($"The download failed ({caught.Message}). Try again: it carries on from where it stopped.", caught);
            }
        }

        // The size and the SHA-256 together prove the archive is the right one and arrived whole.
        string sum = Convert.ToHexStringLower(digest.GetHashAndReset());
        // This also covers a copy that was already whole on entry and was never sent for.
        if (done != client.Size || !string.Equals(sum, client.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteFile(partial);
            log?.Invoke($"The download of {version} didn't match: {done} bytes with SHA-256 {sum}, expected {client.Size} with {client.Sha256}.");
            throw new InstallException("The download was damaged on the way (it didn't match its check). Try again.");
        }
        return partial;
    }

    private void Unpack(string archive, string version, InstallRecord record, IProgress<InstallProgress>? progress,
                        CancellationToken cancellation)
    {
        string folder = FolderOf(version);
        string staging = folder + ".unpacking";
        TryDelete(staging);
        // The trailing separator matters for the check below. Without it, a path into a sibling
        // such as "X.unpacking2" would still start with the root's text.
        string stagingRoot = Directory.CreateDirectory(staging).FullName + Path.DirectorySeparatorChar;
        try
        {
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                // Folder entries have length 0, so the total is just the bytes of the files.
                long total = zip.Entries.Sum(entry => entry.Length);
                long done = 0;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Refuse anything that would go outside the folder rather than writing it.
                    string target = Path.GetFullPath(Path.Combine(stagingRoot, entry.FullName.Replace('\\', '/')));
                    if (!target.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InstallException("The download has a file that would go outside the game's folder, so it isn't installed.");
                    if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))   // a folder entry
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                    done += entry.Length;
                    progress?.Report(new InstallProgress(InstallStage.Unpacking, done, total));
                }
            }
            if (!File.Exists(Path.Combine(staging, "FRONTIER.exe")))
                throw new InstallException("The download has no FRONTIER.exe in it, so it isn't installed.");
            // The record is written last, into the staging folder, so Installed only ever finds a
            // record beside a complete set of files.
            WriteRecord(staging, record);
            // Directory.Move fails when the target exists, so a folder for the same version with a
            // different SHA-256 is removed first.
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
            Directory.Move(staging, folder);
        }
        catch (InvalidDataException caught)
        {
            TryDelete(staging);
            throw new InstallException($"The download can't be unpacked ({caught.Message}). Try again.", caught);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            TryDelete(staging);
            throw new InstallException($"The game couldn't be unpacked into {root} ({caught.Message}). " +
                                       "If FRONTIER is running, close it and try again.", caught);
        }
        catch
        {
            TryDelete(staging);
            throw;
        }
    }

    private static void WriteRecord(string folder, InstallRecord record) =>
        File.WriteAllText(Path.Combine(folder, "frontier-install.json"), JsonSerializer.Serialize(record, ManifestJsonContext.Default.InstallRecord));

    /// <summary>
    /// Reads a pointer file in root. A missing, unreadable or malformed file gives null.
    /// </summary>
    private string? ReadName(string file)
    {
        try
        {
            string path = Path.Combine(root, file);
            string? name = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            // Anything that isn't a version number reads as no pointer at all. Names are
            // upper-cased to match FolderOf.
            return VersionNumber.TryParse(name, out _) ? name!.ToUpperInvariant() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Writes a pointer file by replacing a copy, so that the game never reads an empty one.</summary>
    private void WriteName(string file, string value)
    {
        string path = Path.Combine(root, file);
        File.WriteAllText(path + ".tmp", value);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// Removes a folder if it can. A folder still in use is logged and left for a later Cleanup.
    /// </summary>
    private void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
                log?.Invoke("Removed " + folder + ".");
            }
        }
        catch (Exception stuck) when (stuck is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"Couldn't remove {folder} yet ({stuck.Message}).");
        }
    }

    private static void TryDeleteFile(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception stuck) when (stuck is IOException or UnauthorizedAccessException)
        {
        }
    }
}
