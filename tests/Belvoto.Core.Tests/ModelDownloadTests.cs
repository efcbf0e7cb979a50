/*
 * Runs model downloads end to end against a LoopbackHost that serves files by name. Harness
 * supplies the manifest with sizes and hashes, the store root and two 10 ms retry delays. Each
 * test checks the result on disk through Locate and IsDownloaded. Failing tests also check the
 * Reason carried by the ModelDownloadException.
 */
using System.IO.Compression;
using Belvoto.Core.Services;

namespace Belvoto.Core.Tests;

/// <summary>Model downloads through ModelLanguagePacks.DownloadAsync from a loopback host the test starts.</summary>
public class ModelDownloadTests
{
    /// <summary>
    /// The inner using must end before ToArray, since disposing the GZipStream writes its final
    /// block into packed.
    /// </summary>
    private static byte[] Gzip(byte[] bytes)
    {
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionMode.Compress)) gzip.Write(bytes);
        return packed.ToArray();
    }

    [Fact]
    public async Task A_gzipped_model_is_unpacked_checked_against_the_unpacked_hash_installed_and_located()
    {
        using var host = new LoopbackHost();
        // The host serves compressed bytes, but the manifest's size and hash describe the unpacked
        // file.
        host.Files["model.deen.bin"] = Gzip(Harness.ModelBytes("deen"));
        using var h = new Harness(host.Url);
        // The same pairs with "gzip": true; the manifest's sha256 stays the unpacked file's.
        var manifest = new ModelManifest(h.Models.Manifest.Pairs
            .Select(p => p with { Files = p.Files.Select(f => f with { Gzip = true }).ToList() }).ToList());
        // A second store shares the root and HttpClient, so h.Packs, built on the plain manifest,
        // sees the install through the disk.
        var packs = new ModelLanguagePacks(new ModelStore(manifest, h.Models.Root, h.Http, h.Log) { Delays = h.Models.Delays });

        await packs.DownloadAsync("de", "en");

        var folder = h.Models.Locate("de", "en");
        Assert.NotNull(folder);
        Assert.True(h.Packs.IsDownloaded("de", "en"));
        Assert.Equal(Harness.ModelBytes("deen"), File.ReadAllBytes(Path.Combine(folder, "model.deen.bin")));
        // Only the marker and the unpacked model remain, with no .part file and no compressed
        // copy.
        Assert.Equal(["installed.json", "model.deen.bin"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task A_file_whose_hash_differs_from_the_manifest_is_refused_and_nothing_is_installed()
    {
        using var host = new LoopbackHost();
        // The "fren" bytes have the same length as "deen", since both pair names have four
        // characters, so only the hash can differ.
        host.Files["model.deen.bin"] = Harness.ModelBytes("fren");
        using var h = new Harness(host.Url);

        var error = await Assert.ThrowsAsync<ModelDownloadException>(() => h.Packs.DownloadAsync("de", "en"));

        Assert.Equal(DownloadFailure.HashMismatch, error.Reason);
        Assert.Null(h.Models.Locate("de", "en"));
        Assert.False(h.Packs.IsDownloaded("de", "en"));
        // The pair folder exists but holds no files, so no part file or marker is left behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(h.Models.Root, "deen")));
    }

    [Fact]
    public async Task A_404_is_not_retried()
    {
        using var host = new LoopbackHost();
        // The host holds no files, so every request gets a 404.
        using var h = new Harness(host.Url);

        var error = await Assert.ThrowsAsync<ModelDownloadException>(() => h.Packs.DownloadAsync("de", "en"));

        Assert.Equal(DownloadFailure.NotFoundAtSource, error.Reason);
        // A single recorded request shows the 404 ended the download without retrying.
        Assert.Single(host.Requests);
        Assert.False(h.Packs.IsDownloaded("de", "en"));
    }

    [Fact]
    public async Task A_part_file_left_over_is_resumed_with_a_range_request()
    {
        using var host = new LoopbackHost();
        var bytes = Harness.ModelBytes("deen");
        host.Files["model.deen.bin"] = bytes;
        using var h = new Harness(host.Url);
        var folder = Directory.CreateDirectory(Path.Combine(h.Models.Root, "deen")).FullName;
        // The first 10 bytes are left as a part file, as an interrupted download would leave them.
        File.WriteAllBytes(Path.Combine(folder, "model.deen.bin.part"), bytes[..10]);

        await h.Packs.DownloadAsync("de", "en");

        // The one request asks for "bytes=10-", so the host answers 206 with only the remaining
        // bytes.
        Assert.Equal(("model.deen.bin", "bytes=10-"), Assert.Single(host.Requests));
        Assert.True(h.Packs.IsDownloaded("de", "en"));
        Assert.False(File.Exists(Path.Combine(folder, "model.deen.bin.part")));
    }

    [Fact]
    public async Task A_host_nothing_listens_on_is_tried_after_every_wait_then_reported_offline()
    {
        // The port was free when probed, so connections to it are refused.
        using var h = new Harness($"http://127.0.0.1:{Loopback.FreePort()}/");

        var error = await Assert.ThrowsAsync<ModelDownloadException>(() => h.Packs.DownloadAsync("de", "en"));

        Assert.Equal(DownloadFailure.Offline, error.Reason);
        // One "retrying" warning is logged per entry in Delays, which is two here.
        Assert.Equal(h.Models.Delays.Count, h.Log.Lines.Count(l => l.StartsWith("WARN [models]") && l.Contains("retrying")));
        Assert.False(h.Packs.IsDownloaded("de", "en"));
    }
}
