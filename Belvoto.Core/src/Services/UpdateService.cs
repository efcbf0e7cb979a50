using System.Net.Http;
using System.Security.Cryptography;
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

/// <summary>
/// Tells you the newest build the publisher has signed, and lets you hold it.
///
/// The whole trust of this program rests here. The feed is fetched from the publisher's
/// website, but the web server is not the signer: every field the program acts on is
/// inside the canonical record the publisher signed, and <see cref="UpdateFeed.Verify"/>
/// checks that before this class reads it. A hostile website or a hostile download host
/// can change bytes, but it cannot produce a signature this build accepts, so it cannot
/// say which version is current or what its checksum is.
///
/// Two promises are made about the file:
///  1. it is <c>Belvoto-&lt;version&gt;.zip</c> of the publisher's own build;
///  2. its SHA-256 is the signed one. Promise 2 is made here rather than by the web
///     server because a download can fail, and a file that turned up wrong has to be
///     deleted.
///
/// Nothing is installed from here; the caller takes the checked file.
/// </summary>
public sealed class UpdateService
{
    private readonly HttpClient http;
    private readonly IAppLog log;
    private readonly string? feedUrl;
    private readonly string? publicKeyPem;
    private readonly string currentVersion;

    public UpdateService(HttpClient http, IAppLog log, string? feedUrl,
        string? publicKeyPem, string currentVersion)
    {
        this.http = http;
        this.log = log;
        this.feedUrl = feedUrl;
        this.publicKeyPem = publicKeyPem;
        this.currentVersion = currentVersion;
    }

    /// <summary>
    /// The feed is not fetched when there is no feed to check, or no public key to
    /// check it with: a build made before the feed existed, or a source build that
    /// never received one. Those builds say so instead of quietly never being told
    /// about anything.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(feedUrl) && !string.IsNullOrEmpty(publicKeyPem);

    public string CurrentVersion => currentVersion;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
        {
            return new UpdateCheckResult.Off();
        }

        try
        {
            // Verify returns either a release or a problem text; a null release means the problem
            // is set, which the null-forgiving use below relies on.
            var (release, problem) = UpdateFeed.Verify(
                await http.GetStringAsync(feedUrl, cancellationToken), publicKeyPem!);

            if (release is null)
            {
                log.Error("update", "feed refused: " + problem);
                return new UpdateCheckResult.Failed(problem!);
            }

            // Only a newer version counts; an equal or older feed version reports up to date.
            var newer = UpdateFeed.IsNewer(release, currentVersion);
            log.Info("update", newer
                ? $"version {release.Version} is available (this is {currentVersion})"
                : $"up to date ({currentVersion}; feed {release.Version})");

            return newer
                ? new UpdateCheckResult.Available(release)
                : new UpdateCheckResult.UpToDate();
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            // The caller's own cancellation propagates. This is the one network failure allowed to say "could not reach": the
            // program should not stop because the publisher's site is down.
            log.Warn("update", "checking for updates failed: " + ex.GetType().Name);
            return new UpdateCheckResult.Failed(
                "Belvoto could not reach its website.");
        }
    }

    /// <summary>
    /// Streams the release into <paramref name="folder"/> and checks its SHA-256 against
    /// the one inside the signed record. A file that does not hash to what the record
    /// says is deleted and reported as an error: it is what the signature exists to
    /// catch, and it is not run, not kept and not offered again.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateRelease release, string folder, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"Belvoto-{release.Version}.zip");

        try
        {
            await FetchAsync(release, path, progress, cancellationToken);
        }
        catch
        {
            // Only IOException is swallowed, so the original failure is rethrown unless the delete
            // fails some other way.
            try { File.Delete(path); } catch (IOException) { } // a partial file is not an update
            throw;
        }

        // The hash cannot be checked while the file is still being written, and the file is
        // closed again before a mismatch deletes it: Windows refuses to delete an open file.
        string hash;
        await using (var stream = File.OpenRead(path))
        {
            hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
        }
        // Both sides are lowercased, so the feed may give the checksum in either case.
        if (hash != release.Sha256.ToLowerInvariant())
        {
            File.Delete(path);
            log.Error("update", $"{release.Version}: SHA-256 {hash} is not the feed's {release.Sha256}; " +
                "download deleted");
            throw new InvalidDataException("The downloaded update is not the release the feed names");
        }

        // Integer division: a release under one megabyte logs as 0 MB.
        log.Info("update", $"{release.Version} downloaded and checked ({release.Bytes / 1048576} MB)");
        return path;
    }

    // An interrupted transfer has to fail on its own: the caller's cancellation
    // token is used for the user's Cancel button, so it cannot double as the
    // stall timer. A large zip over a dead connection would hang indefinitely
    // and the download would simply never finish.
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    private async Task FetchAsync(UpdateRelease release, string path, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns before the body arrives, so the stall timer and size limit
        // govern the body rather than a buffered whole response.
        using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create truncates a leftover file of the same version, so a retry starts from zero.
        await using var file = File.Create(path);

        var buffer = new byte[81920];
        long received = 0;

        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        while (true)
        {
            // Restarting the timer before every read makes the deadline measure silence between
            // chunks, not the whole transfer; a slow but steady download never trips it.
            stall.CancelAfter(StallTimeout);

            int read;
            try
            {
                read = await body.ReadAsync(buffer, stall.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The caller's token is what its Cancel button raises; this one is
                // the transfer's own deadline, and a stall is an error like any other.
                log.Error("update", $"{release.Version}: no data for {StallTimeout.TotalSeconds:F0} s " +
                    $"after {received / 1048576} MB; download stopped");
                throw new TimeoutException("The update download stalled");
            }

            if (read == 0) break;

            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;

            // The hash is checked at the end; stopping here as well keeps the disk
            // from filling up before the complaint.
            if (received > release.Bytes)
            {
                log.Error("update", $"{release.Version}: the download is larger than the feed's " +
                    $"{release.Bytes} bytes; deleted");
                throw new InvalidDataException("The download is larger than the release");
            }

            // The feed's size is used as the total rather than the response's length.
            progress?.Report((double)received / release.Bytes);
        }
    }
}
