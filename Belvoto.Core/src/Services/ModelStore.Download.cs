using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace Belvoto.Core.Services;

public sealed partial class ModelStore
{
    /// <summary>
    /// Fetches one file of a pair into <c>target.part</c>, resuming what an earlier attempt left and
    /// trying again after each of the <see cref="Delays"/>; unpacks it when the manifest says it is
    /// gzipped, and moves it into place only once its SHA-256 is the manifest's.
    /// </summary>
    private async Task DownloadFileAsync(ManifestPair pair, ManifestFile file, string target, Action<double> report, CancellationToken ct)
    {
        var part = target + ".part";
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await FetchAsync(file.Url, part, report, ct);
                break;
            }
            // A 404 leaves as NotFoundAtSource without a retry; user cancellation passes through.
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                if (attempt >= Delays.Count)
                {
                    // Nothing answered at all: the host cannot be reached from here.
                    throw ex is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError }
                        ? new ModelDownloadException(DownloadFailure.Offline, $"{pair.Pair}: {file.Url} cannot be reached", ex)
                        : new ModelDownloadException(DownloadFailure.Failed, $"{pair.Pair}: {file.Name}: {ex.Message}", ex);
                }
                log.Warn("models", $"{pair.Pair}: {file.Name} attempt {attempt + 1} failed ({ex.GetType().Name}: {ex.Message}); retrying in {Delays[attempt].TotalSeconds:F0} s");
                await Task.Delay(Delays[attempt], ct);
            }
        }

        var ready = part;
        if (file.Gzip)
        {
            ready = target + ".unpacked";
            await using (var packed = new GZipStream(File.OpenRead(part), CompressionMode.Decompress))
            await using (var unpacked = File.Create(ready))
                await packed.CopyToAsync(unpacked, ct);
            Delete(part);
        }

        if (await HashAsync(ready, ct) != file.Sha256)
        {
            // Deleted, so the next try fetches it whole instead of resuming a damaged file.
            Delete(part, ready, target);
            throw new ModelDownloadException(DownloadFailure.HashMismatch, $"{pair.Pair}: {file.Name} does not have the manifest's SHA-256");
        }

        File.Move(ready, target, overwrite: true);
        report(1);
    }
}
