/*
 * Rig serves a feed signed through Offer, plus a random zip, from a Loopback server. Each test
 * alters the feed, the zip response, the signer, the clock or the installer to reach one outcome.
 * It then checks the updater's phase, its failure text and the tray row. After Primary, tests poll
 * with Loopback.Until, because the download completes later.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;
using Phase = Belvoto.Core.ViewModels.UpdaterViewModel.Phase;

namespace Belvoto.Core.Tests;

/// <summary>
/// Updates joined as App joins them: UpdateService over a loopback feed signed with a key the test
/// makes, UpdaterViewModel over the settings store and a clock, and the tray menu showing its row.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// Shared by the tampered and wrong-key cases: a bad signature gives no more detail than this.
    /// </summary>
    private const string Generic = "The update information on Belvoto’s website could not be checked, so nothing was installed. Try again later.";

    [Fact]
    public async Task A_newer_signed_release_is_offered_in_the_tray_then_downloaded_checked_and_installed()
    {
        using var r = new Rig();
        Assert.Equal("Check for Updates…", r.UpdateRow());
        // The tray action starts the check, and the row is retitled with the offered version once
        // the state is Available.
        r.Tray.Perform(TrayMenuViewModel.Action.CheckForUpdates);
        await Loopback.Until(() => r.Updates.State == Phase.Available);
        Assert.Equal("Install Update (2.0.0)…", r.UpdateRow());
        Assert.Equal("What is new", r.Updates.Notes);

        r.Updates.Primary();
        await Loopback.Until(() => r.Installer.Relaunched);
        // The installer gets the zip in its download folder, named by version and holding exactly
        // the served bytes, while the updater stays Installing.
        var (zip, version, bytes) = r.Installer.Prepared!.Value;
        Assert.Equal(Path.Combine(r.Installer.DownloadFolder, "Belvoto-2.0.0.zip"), zip);
        Assert.Equal("2.0.0", version);
        Assert.Equal(r.Zip, bytes);
        Assert.Equal(Phase.Installing, r.Updates.State);
    }

    [Theory]
    [InlineData("equal", null)]
    [InlineData("tampered", Generic)]
    [InlineData("wrong key", Generic)]
    [InlineData("unreachable", "Belvoto could not reach its website. Check the internet connection and try again.")]
    public async Task A_feed_that_is_not_newer_or_not_genuine_offers_nothing(string feed, string? failure)
    {
        using var r = new Rig();
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        switch (feed)
        {
            // 1.4 against the current 1.4.0 counts as equal, so the result is up to date with no
            // message.
            case "equal": r.Offer("1.4", r.Zip); break;
            // The record says 9.0.0 where the publisher signed 2.0.0.
            case "tampered": r.Offer("2.0.0", r.Zip, tamper: b => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("2.0.0", "9.0.0"))); break;
            // Signed by a key other than the one the service was given.
            case "wrong key": r.Offer("2.0.0", r.Zip, signer: stranger); break;
            // The feed then answers 404, which is reported as unreachable.
            case "unreachable": r.FeedText = null; break;
        }

        await r.Updates.CheckNowAsync();

        Assert.Equal(failure is null ? Phase.UpToDate : Phase.Failed, r.Updates.State);
        Assert.Equal(failure, r.Updates.FailureMessage);
        Assert.Null(r.Updates.PendingUpdateVersion);
        Assert.Equal("Check for Updates…", r.UpdateRow());
    }

    [Fact]
    public async Task A_download_that_does_not_hash_as_signed_is_deleted_and_fails()
    {
        using var r = new Rig();
        // The signed hash is of other bytes, so the zip is fetched once, fails its check, is
        // deleted and never reaches the installer.
        r.Offer("2.0.0", r.Zip, sha256: Harness.Sha256([1, 2, 3]));
        await r.Updates.CheckNowAsync();
        r.Updates.Primary();
        await Loopback.Until(() => r.Updates.State == Phase.Failed);
        Assert.Equal(1, r.Server.Count("/Belvoto-2.0.0.zip"));
        Assert.Empty(Directory.GetFiles(r.Installer.DownloadFolder));
        Assert.Null(r.Installer.Prepared);
        Assert.False(r.Installer.Relaunched);
    }

    [Fact]
    public async Task Cancelling_a_download_returns_to_the_offer()
    {
        using var r = new Rig();
        var gate = new TaskCompletionSource();
        // The server sends the first part of the zip and then holds the rest back until released.
        r.ServeZip = async c =>
        {
            // Announces the full length but sends only the first 65536 of 300,000 bytes. Progress
            // is then above zero, and the download cannot end while the gate is shut.
            c.Response.ContentLength64 = r.Zip.Length;
            await c.Response.OutputStream.WriteAsync(r.Zip.AsMemory(0, 65536));
            await c.Response.OutputStream.FlushAsync();
            await gate.Task;
        };
        await r.Updates.CheckNowAsync();
        r.Updates.Primary();
        await Loopback.Until(() => r.Updates.State == Phase.Downloading && r.Updates.Progress > 0);
        Assert.Equal("Cancel", r.Updates.SecondaryTitle);

        r.Updates.Secondary();
        await Loopback.Until(() => r.Updates.State != Phase.Downloading);
        // The gate opens only after the cancel took effect, so the held response cannot finish the
        // download first.
        gate.SetResult();
        // Cancelling returns to the offer and leaves no partial file.
        Assert.Equal(Phase.Available, r.Updates.State);
        Assert.Equal("Install Update (2.0.0)…", r.UpdateRow());
        Assert.Empty(Directory.GetFiles(r.Installer.DownloadFolder));
        Assert.Null(r.Installer.Prepared);
    }

    [Fact]
    public async Task A_background_check_is_made_once_a_day_and_a_failed_one_stays_due()
    {
        using var r = new Rig { FeedText = null };
        // A failed background check stays Idle rather than Failed and is not recorded, so the next
        // call fetches again.
        await r.Updates.CheckInBackgroundAsync();
        Assert.Equal(Phase.Idle, r.Updates.State);

        r.Offer("2.0.0", r.Zip);
        await r.Updates.CheckInBackgroundAsync();
        await r.Updates.CheckInBackgroundAsync();
        // Count trace: the failed fetch is 1 and the success is 2; the third call, at the same
        // time, fetches nothing.
        Assert.Equal(2, r.Server.Count("/feed.json"));
        Assert.Equal("Install Update (2.0.0)…", r.UpdateRow());

        // 23 hours after the success is still too soon; at 24 hours the third fetch is made.
        r.Clock.Now += TimeSpan.FromHours(23);
        await r.Updates.CheckInBackgroundAsync();
        Assert.Equal(2, r.Server.Count("/feed.json"));
        r.Clock.Now += TimeSpan.FromHours(1);
        await r.Updates.CheckInBackgroundAsync();
        Assert.Equal(3, r.Server.Count("/feed.json"));
    }

    [Fact]
    public async Task A_reason_the_installer_gives_refuses_the_install()
    {
        using var r = new Rig();
        r.Installer.Reason = "Belvoto cannot replace itself in this folder.";
        await r.Updates.CheckNowAsync();
        r.Updates.Primary();
        // The reason is checked before downloading, so the state is Failed at once and the zip is
        // never requested.
        Assert.Equal(Phase.Failed, r.Updates.State);
        Assert.Equal(r.Installer.Reason, r.Updates.FailureMessage);
        Assert.Equal(0, r.Server.Count("/Belvoto-2.0.0.zip"));
    }

    /// <summary>
    /// Components compare as numbers and missing ones count as zero, so 1.10 beats 1.9 and 1.2
    /// equals 1.2.0. The test also expects false for a pre-release suffix, an unparsable current
    /// version and an empty offer.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("2", "1.99.99", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("1.9", "1.10", false)]
    [InlineData("1.2.1", "1.2", true)]
    [InlineData("2.0-beta", "1.0", false)]
    [InlineData("2.0", "garbage", false)]
    [InlineData("", "1.0", false)]
    public void IsNewer_compares_version_numbers(string offered, string current, bool newer) =>
        Assert.Equal(newer, UpdateFeed.IsNewer(new UpdateRelease(offered, "u", "", 1, null), current));

    /// <summary>The pieces, the feed and the zip the server offers.</summary>
    private sealed class Rig : IDisposable
    {
        public Harness H { get; } = new();
        public Loopback Server { get; } = new();
        public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public FakeInstaller Installer { get; }
        public TestClock Clock { get; } = new();
        public UpdaterViewModel Updates { get; }
        public TrayMenuViewModel Tray { get; }
        /// <summary>
        /// 300,000 random bytes, larger than the 65536-byte part the cancel test sends.
        /// </summary>
        public byte[] Zip { get; } = RandomNumberGenerator.GetBytes(300_000);
        /// <summary>Null answers the feed with 404.</summary>
        public string? FeedText { get; set; }
        /// <summary>
        /// When set, this replaces the default handler that sends the whole zip.
        /// </summary>
        public Func<HttpListenerContext, Task>? ServeZip { get; set; }
        private readonly Navigator navigator = new();

        public Rig()
        {
            Installer = new FakeInstaller(Path.Combine(H.Data.Path, "updates"));
            // The service checks signatures against Key's public key and compares offers to 1.4.0.
            var service = new UpdateService(H.Http, H.Log, Server.Url + "feed.json", Key.ExportSubjectPublicKeyInfoPem(), "1.4.0");
            Updates = new UpdaterViewModel(service, Installer, H.Settings, H.Log, Clock);
            Tray = new TrayMenuViewModel(H.Coordinator, H.Registrar, navigator, Updates);
            // Returns true when it answered; other paths, and the feed while FeedText is null,
            // return false.
            Server.Handle = async c =>
            {
                switch (c.Request.Url!.AbsolutePath)
                {
                    case "/feed.json" when FeedText is { } feed:
                        await Loopback.Send(c, Encoding.UTF8.GetBytes(feed));
                        return true;
                    case "/Belvoto-2.0.0.zip":
                        await (ServeZip ?? (x => Loopback.Send(x, Zip)))(c);
                        return true;
                    default:
                        return false;
                }
            };
            // Every rig starts with 2.0.0 on offer.
            Offer("2.0.0", Zip);
        }

        /// <summary>Publishes a release of the zip, signed by the rig's key unless told otherwise.</summary>
        public void Offer(string version, byte[] zip, ECDsa? signer = null, Func<byte[], byte[]>? tamper = null, string? sha256 = null)
        {
            // The signature covers these exact bytes, so any tamper applied below breaks it
            // without touching the signature.
            var record = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version,
                url = $"{Server.Url}Belvoto-{version}.zip",
                sha256 = sha256 ?? Harness.Sha256(zip),
                bytes = zip.Length,
                notes = "What is new",
            });
            var signature = (signer ?? Key).SignData(record, HashAlgorithmName.SHA256);
            FeedText = JsonSerializer.Serialize(new
            {
                record = Convert.ToBase64String(tamper?.Invoke(record) ?? record),
                signature = Convert.ToBase64String(signature),
            });
        }

        /// <summary>
        /// Single fails the test if the update row is missing or repeated.
        /// </summary>
        public string UpdateRow() => Tray.Entries.OfType<TrayMenuViewModel.Entry.Command>()
            .Single(e => e.Item.Action == TrayMenuViewModel.Action.CheckForUpdates).Item.Title;

        public void Dispose()
        {
            Server.Dispose();
            Key.Dispose();
            H.Dispose();
        }
    }

    private sealed class FakeInstaller(string folder) : IUpdateInstaller
    {
        public string? Reason { get; set; }
        public (string Zip, string Version, byte[] Bytes)? Prepared { get; private set; }
        public bool Relaunched { get; private set; }
        public string DownloadFolder => folder;
        public string? CannotInstallReason() => Reason;
        public Task PrepareAsync(string zipPath, string version, CancellationToken cancellationToken = default)
        {
            // Reads the zip when it is prepared, so the test can compare bytes after the download.
            Prepared = (zipPath, version, File.ReadAllBytes(zipPath));
            return Task.CompletedTask;
        }
        public void InstallAndRelaunch() => Relaunched = true;
        public string? TakePreviousFailure() => null;
    }

    private sealed class TestClock : IClock
    {
        public DateTimeOffset Now { get; set; } = new(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);
    }

    private sealed class Navigator : IAppNavigator
    {
        public void ShowSettings() { }
        public void ShowRecentTranslations() { }
        public void ShowWelcome() { }
        public void Quit() { }
    }
}
