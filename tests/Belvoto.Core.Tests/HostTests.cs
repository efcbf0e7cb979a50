/*
 * Checks that usage events and saved crash reports reach a local HTTP server in the batch shape
 * the analytics client sends. Each test owns its own server, HttpClient, log and temporary folder,
 * and Dispose releases all of them. Analytics builds a client aimed at the server. OnlyBatch then
 * asserts that exactly one request arrived, at /batch/, with the test key, and returns its events.
 */
using System.Text.Json;
using Belvoto.Core.Models;
using Belvoto.Core.Services;

namespace Belvoto.Core.Tests;

/// <summary>
/// Usage statistics and crash reports, sent to a loopback analytics host as App joins them:
/// PostHogAnalyticsService over the host, ErrorReporter attached to it on the next start.
/// </summary>
public sealed class HostTests : IDisposable
{
    private readonly Loopback server = new();
    private readonly HttpClient http = new();
    private readonly TestLog log = new();
    private readonly TempFolder data = new();

    /// <summary>
    /// Every path is answered with a small JSON body, so no request falls through to the 404.
    /// </summary>
    public HostTests() => server.Handle = async c =>
    {
        await Loopback.Send(c, "{\"status\":1}"u8.ToArray());
        return true;
    };

    // The timer's first flush is an hour away, so only the test's FlushAsync sends.
    private PostHogAnalyticsService Analytics(bool enabled) => new("phc_test", "install-1", enabled, http, log,
        new Dictionary<string, object?> { ["$lib"] = "belvoto-windows" }, server.Url.TrimEnd('/'), TimeSpan.FromHours(1));

    private JsonElement OnlyBatch()
    {
        // Assert.Single both checks that exactly one request arrived and hands it back for
        // deconstruction.
        var (path, body) = Assert.Single(server.Requests);
        Assert.Equal("/batch/", path);
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("phc_test", json.GetProperty("api_key").GetString());
        // The batch is an array with one element per captured event, in capture order.
        return json.GetProperty("batch");
    }

    [Fact]
    public async Task Captured_events_reach_the_host_as_one_batch()
    {
        using var analytics = Analytics(enabled: true);
        analytics.Capture(new AnalyticsEvent.AppLaunched(FirstLaunch: true));
        analytics.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.RecentTranslations));
        await analytics.FlushAsync();

        var batch = OnlyBatch().EnumerateArray().ToList();
        // Events arrive in the order they were captured: the launch first, then the feature use.
        Assert.Equal(["app_launched", "feature_used"], batch.Select(e => e.GetProperty("event").GetString()));
        var launched = batch[0].GetProperty("properties");
        Assert.True(launched.GetProperty("first_launch").GetBoolean());
        Assert.Equal("install-1", launched.GetProperty("distinct_id").GetString());
        Assert.Equal("belvoto-windows", launched.GetProperty("$lib").GetString());
        Assert.Equal("recent_translations", batch[1].GetProperty("properties").GetProperty("feature").GetString());

        // The queue was emptied by the batch, so a second flush sends nothing.
        await analytics.FlushAsync();
        // The count is still one, since the second flush found an empty queue.
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task Nothing_is_sent_while_statistics_are_off()
    {
        using var off = Analytics(enabled: false);
        off.Capture(new AnalyticsEvent.AppLaunched(FirstLaunch: true));
        await off.FlushAsync();

        // Turned off after capturing: what was recorded is dropped, also when turned on again.
        using var turnedOff = Analytics(enabled: true);
        turnedOff.Capture(new AnalyticsEvent.AppLaunched(FirstLaunch: true));
        // Disabling the client discards what it had queued, so the event captured above never
        // leaves.
        turnedOff.SetEnabled(false);
        await turnedOff.FlushAsync();
        // Re-enabling does not bring back the dropped event, so this flush also sends nothing.
        turnedOff.SetEnabled(true);
        await turnedOff.FlushAsync();

        // No request at all means both paths, disabled from construction and disabled after
        // capture, sent nothing.
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task A_fatal_crash_is_saved_and_sent_on_the_next_start()
    {
        var file = Path.Combine(data.Path, "pending-crash.json");
        // The exception is really thrown so that it carries a stack trace with a Crash frame,
        // which the frame assertion below depends on.
        try { Crash(); }
        catch (InvalidOperationException ex) { new ErrorReporter(file, log).SaveFatal(ex, "Crash: an unhandled error ended Belvoto"); }
        Assert.True(File.Exists(file));

        using var analytics = Analytics(enabled: true);
        // Attaching at startup reads the saved report into the analytics queue and deletes the
        // file, so a report is sent once.
        new ErrorReporter(file, log).Attach(analytics);
        Assert.False(File.Exists(file));
        await analytics.FlushAsync();

        var crash = Assert.Single(OnlyBatch().EnumerateArray());
        Assert.Equal("$exception", crash.GetProperty("event").GetString());
        var properties = crash.GetProperty("properties");
        Assert.Equal("install-1", properties.GetProperty("distinct_id").GetString());
        Assert.Equal("fatal", properties.GetProperty("$exception_level").GetString());
        var exception = Assert.Single(properties.GetProperty("$exception_list").EnumerateArray());
        Assert.Equal(typeof(InvalidOperationException).FullName, exception.GetProperty("type").GetString());
        // The frame list must name Crash, showing that the stack trace survives saving and
        // reloading.
        Assert.Contains(exception.GetProperty("stacktrace").GetProperty("frames").EnumerateArray(),
            f => f.GetProperty("function").GetString() == nameof(Crash));
        // The exception's own message may hold the user's text, so it is never sent.
        Assert.DoesNotContain("secret words", server.Requests[0].Body);
    }

    /// <summary>
    /// The message carries the words the body is checked not to contain.
    /// </summary>
    private static void Crash() => throw new InvalidOperationException("secret words on screen");

    public void Dispose()
    {
        server.Dispose();
        http.Dispose();
        data.Dispose();
    }
}
