using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Belvoto.Core.Services;

/// <summary>Finds, downloads, verifies and yields translation models. It trusts nothing it did not
/// verify itself: hashes before install, and the installed model only once the marker says so and
/// every file the marker names is still there.</summary>
public sealed partial class ModelStore(ModelManifest manifest, string root, HttpClient http, IAppLog log) : IModelStore
{
    /// <summary>
    /// Its JSON maps each file name to the hash it was verified with; Locate compares these against
    /// the manifest, so a manifest with new hashes makes an old install invisible.
    /// </summary>
    public const string InstalledMarker = "installed.json";

    /// <summary>The waits between attempts at one file; once they are used up the download fails.
    /// The model folder is named after the source and target codes joined, e.g. <c>deen</c>.</summary>
    public static readonly TimeSpan[] RetryDelays =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(8)];

    /// <summary>How long a download may sit without a single byte of progress before the attempt is
    /// counted as failed and the next one resumes from what is on disk.</summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    public ModelManifest Manifest { get; } = manifest;

    public string Root { get; } = root;

    /// <summary>Settable so the tests can shorten the spacing; <see cref="RetryDelays"/> is what
    /// the product uses.</summary>
    public IReadOnlyList<TimeSpan> Delays { get; init; } = RetryDelays;

    /// <summary>Settable so the tests can reproduce a stall in seconds instead of thirty.</summary>
    public TimeSpan Stall { get; init; } = StallTimeout;

    /// <summary>
    /// Listed but not offered counts as not offered, the same as unlisted.
    /// </summary>
    public bool Offers(string source, string target)
        => Manifest.Find(source, target) is { Offered: true };

    /// <returns>The folder of the installed model, or <c>null</c>.</returns>
    public string? Locate(string source, string target)
    {
        // A pair missing from the manifest is never located, even if its folder and marker are on
        // disk.
        if (Manifest.Find(source, target) is not { } pair)
            return null;
        // Codes are joined without a separator, e.g. de and en give deen; the download key uses a
        // hyphen instead.
        var folder = Path.Combine(Root, source + target);
        var marker = Path.Combine(folder, InstalledMarker);
        if (!File.Exists(marker))
            return null;
        try
        {
            // A marker holding the JSON literal null reads as empty, so every file fails the check
            // below.
            var installed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(marker)) ?? [];
            // Every manifest file must be both recorded with its current hash and present; a file
            // deleted after install makes the whole model not installed.
            return pair.Files.All(f => installed.GetValueOrDefault(f.Name) == f.Sha256 && File.Exists(Path.Combine(folder, f.Name)))
                ? folder
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A damaged marker is logged and treated as not installed, so the next download writes
            // it again.
            log.Warn("models", $"{pair.Pair}: unreadable install record ({ex.Message})");
            return null;
        }
    }

    /// <summary>
    /// Keyed by source-hyphen-target; an entry lives only while its task runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _downloads = new();

    /// <summary>One download per pair at a time, because two would be writing the same folder.
    /// Repeated calls return the running task instead of starting a second one.</summary>
    public bool IsDownloading(string source, string target) => _downloads.ContainsKey(source + "-" + target);

    /// <summary>Downloads a pair the manifest offers; a pair that is already installed completes
    /// at once.</summary>
    public Task DownloadAsync(string source, string target, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Checked before Locate so that asking for a pair not offered always throws, even when it
        // sits installed on disk.
        var key = source + "-" + target;
        var pair = Manifest.Find(source, target);
        if (pair is not { Offered: true })
            throw new ModelDownloadException(DownloadFailure.Failed, $"{key} is not offered");
        if (Locate(source, target) is not null)
            return Task.CompletedTask; // already installed: asking again must never fail

        // The entry is removed once the download ends, however it ends; callers get the task back
        // with its outcome unchanged.
        // GetOrAdd alone may run its factory twice under a race; the lock makes it start one download.
        Task task;
        lock (_downloads) task = _downloads.GetOrAdd(key, _ => Task.Run(() => InstallLoggedAsync(pair, progress, cancellationToken), CancellationToken.None));
        // Removes only this exact key and task pair, so a continuation that runs late cannot evict
        // a newer download started under the same key.
        _ = task.ContinueWith(_ => _downloads.TryRemove(new KeyValuePair<string, Task>(key, task)),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return task;
    }

    private async Task InstallLoggedAsync(ManifestPair pair, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // Integer division: a model under 1 MB is logged as 0 MB.
        log.Info("models", $"{pair.Pair}: download started ({pair.Bytes / (1024 * 1024)} MB, {pair.Files.Count} files)");
        try { await InstallAsync(pair, progress, ct); }
        catch (ModelDownloadException ex) { log.Error("models", $"{pair.Pair}: download failed ({ex.Reason}): {ex.Message}", ex.InnerException); throw; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.Error("models", $"{pair.Pair}: download failed", ex);
            // Anything other than cancellation leaves as ModelDownloadException, so callers see
            // one failure type with a reason; cancellation passes through unchanged.
            throw new ModelDownloadException(IsDiskFull(ex) ? DownloadFailure.DiskFull : DownloadFailure.Failed, pair.Pair + ": " + ex.Message, ex);
        }
    }

    private async Task InstallAsync(ManifestPair pair, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var folder = Path.Combine(Root, pair.Source + pair.Target);
        Directory.CreateDirectory(folder);
        var started = DateTime.UtcNow;
        var done = 0L;
        var installed = new Dictionary<string, string>();

        foreach (var file in pair.Files)
        {
            var target = Path.Combine(folder, file.Name);
            // A file already present with the right hash is kept, so a rerun after a failure only
            // fetches what is missing or corrupt.
            if (File.Exists(target) && await HashAsync(target, ct) == file.Sha256)
                installed[file.Name] = file.Sha256;
            else
            {
                // Captured per file because done changes after this call; e.g. 300 MB done of 1000
                // MB plus half of a 200 MB file reports 0.4.
                var before = done; // report(fraction) is a relative function of this file's own progress
                await DownloadFileAsync(pair, file, target, fraction => progress?.Report(new(pair.Pair, (before + fraction * file.Bytes) / pair.Bytes)), ct);
                installed[file.Name] = file.Sha256;
            }
            done += file.Bytes;
            // Reported after every file, including ones skipped as already valid, so progress
            // reaches 1.0 exactly at the end.
            progress?.Report(new(pair.Pair, (double)done / pair.Bytes));
        }

        // The marker, and only now is the model installed.
        var markerTemp = Path.Combine(folder, InstalledMarker + ".tmp");
        // Written to a temporary name and moved into place, so an interruption never leaves a
        // half-written marker that Locate could read.
        await File.WriteAllTextAsync(markerTemp, JsonSerializer.Serialize(installed), ct);
        File.Move(markerTemp, Path.Combine(folder, InstalledMarker), overwrite: true);
        log.Info("models", $"{pair.Pair} installed ({pair.Bytes / (1024 * 1024)} MB) in {(DateTime.UtcNow - started).TotalSeconds:F0} s");
    }

    private async Task FetchAsync(string url, string part, Action<double> report, CancellationToken ct)
    {
        // Whatever the .part holds is reused; its contents are only checked by the hash after the
        // whole file is fetched.
        var existing = File.Exists(part) ? new FileInfo(part).Length : 0; // Resume: interrupted downloads do not start over
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0) request.Headers.Range = new(from: existing, to: null);

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A model the source no longer has cannot be installed, and retrying would not change that.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new ModelDownloadException(DownloadFailure.NotFoundAtSource, $"{url} is no longer there (HTTP 404)");
        // A 416 means the stored length does not fit the remote file; the .part is discarded and
        // an IOException lets the retry start from zero.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            Delete(part);
            throw new IOException("range not satisfiable");
        } // .part bigger than the file, nothing of this download was kept: the next attempt starts from zero
        response.EnsureSuccessStatusCode();

        // A server that ignores Range answers 200 with the whole body; the file is then recreated
        // rather than appended, so no bytes are duplicated.
        var resumed = response.StatusCode == HttpStatusCode.PartialContent;
        // Content-Length counts only the remaining bytes on 206, hence the stored length is added;
        // an unknown length leaves 0 and progress is not reported.
        var total = (response.Content.Headers.ContentLength ?? 0)
                    + (resumed ? existing : 0);

        await using var body = await response.Content.ReadAsStreamAsync(ct);
        await using var file = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[80 * 1024];
        var received = resumed ? existing : 0L;

        // A dead link leaves ReadAsync pending and nothing else noticing for minutes; the
        // cancelled download was kept as a .part, so the next attempt simply resumes it.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        while (true)
        {
            // Rearmed before every read, so the timeout measures time without progress, not the
            // length of the whole download.
            stall.CancelAfter(Stall);
            int n;
            // A cancellation caused only by the stall timer becomes an IOException, so it is
            // handled as a failed attempt rather than a user cancel.
            try { n = await body.ReadAsync(buffer.AsMemory(), stall.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new IOException($"nothing received for {Stall.TotalSeconds:F0} s"); }
            if (n == 0) break;
            await file.WriteAsync(buffer.AsMemory(0, n), ct);
            received += n;
            if (total > 0) report(Math.Min(1.0, received / (double)total));
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }

    /// <summary>
    /// Windows HRESULTs for a full disk and the POSIX ENOSPC value 28, so the same check serves
    /// both platforms.
    /// </summary>
    private static bool IsDiskFull(Exception e)
        => e is IOException { HResult: unchecked((int)0x80070070) or unchecked((int)0x80070027) or 28 };

    /// <summary>
    /// Best effort: a file that cannot be deleted is left and the error is swallowed.
    /// </summary>
    private static void Delete(params string[] paths)
    {
        foreach (var p in paths)
            try { if (File.Exists(p)) File.Delete(p); } catch (IOException) { }
    }
}
