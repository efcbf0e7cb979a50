using System.Collections.Concurrent;
using System.Net.Http.Json;

using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

/// <summary>
/// Sends Belvoto's events to PostHog, in batches.
/// </summary>
/// <remarks>
/// <para>
/// Events are queued as they happen and sent together every <see cref="DefaultFlushInterval"/>
/// unless another interval is given, so many events are one request. A batch that cannot be
/// sent is dropped at once rather than held to retry later.
/// </para>
/// <para>
/// The token is PostHog's project token, which can send events and nothing else. A token that
/// isn't shaped like one leaves statistics off.
/// </para>
/// </remarks>
public sealed class PostHogAnalyticsService : IAnalyticsService, IDisposable
{
    public const string DefaultHost = "https://eu.i.posthog.com";
    public static readonly TimeSpan DefaultFlushInterval = TimeSpan.FromSeconds(30);
    private readonly string? _token;
    private readonly string _distinctId;
    private readonly HttpClient _http;
    private readonly IAppLog _log;
    private readonly IReadOnlyDictionary<string, object?> _common;
    private readonly Uri _batchUri;
    private readonly Timer _timer;

    private readonly ConcurrentQueue<object> _queue = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private volatile bool _enabled;

    /// <param name="token">PostHog's project token; one that doesn't start with <c>phc_</c> is not used.</param>
    public PostHogAnalyticsService(
        string? token,
        string distinctId,
        bool enabled,
        HttpClient http,
        IAppLog log,
        IReadOnlyDictionary<string, object?> common,
        string host = DefaultHost,
        TimeSpan? flushInterval = null)
    {
        // Any token without the phc_ prefix, null included, becomes null, and then IsSending is
        // false and FlushAsync never sends.
        _token = token is not null && token.StartsWith("phc_", StringComparison.Ordinal) ? token : null;
        _distinctId = distinctId;
        _http = http;
        _log = log;
        _common = common;
        // Trimming first means a host given with or without a trailing slash gives the same
        // ".../batch/" address.
        _batchUri = new(host.TrimEnd('/') + "/batch/");
        _enabled = enabled;
        var interval = flushInterval ?? DefaultFlushInterval;
        // The first flush runs one interval after construction and then every interval; the
        // returned task is discarded.
        _timer = new(_ => _ = FlushAsync(), null, interval, interval);
        log.Info("analytics", _token is null ? "no token: statistics are never sent" : "statistics " + (enabled ? "on" : "off"));
    }

    public bool IsSending => _enabled && _token is not null;
    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        if (!enabled)
        {
            // If they said no, what's already been recorded is not sent either.
            _queue.Clear();
        }
    }
    public void Capture(AnalyticsEvent analyticsEvent)
    {
        if (!IsSending)
        {
            return;
        }
        // The person's id rides in the event's own properties, which is how PostHog reads it
        // from a batch.
        var properties = new Dictionary<string, object?>(_common)
        {
            ["distinct_id"] = _distinctId,
        };
        foreach (var (name, value) in analyticsEvent.Properties)
        {
            // Only the raw value of each property is sent, and an event property overrides a
            // common one of the same name.
            properties[name] = value.Raw;
        }
        _queue.Enqueue(new Dictionary<string, object?>
        {
            ["event"] = analyticsEvent.Name,
            ["properties"] = properties,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
        });
    }
    /// <summary>
    /// Queued like any other event, as PostHog's <c>$exception</c> event.
    /// </summary>

    public void CaptureException(IReadOnlyDictionary<string, object?> exceptionProperties)
    {
        if (!IsSending)
        {
            return;
        }
        var properties = new Dictionary<string, object?>(_common)
        {
            ["distinct_id"] = _distinctId,
        };
        foreach (var (name, value) in exceptionProperties)
        {
            properties[name] = value;
        }
        _queue.Enqueue(new Dictionary<string, object?>
        {
            ["event"] = "$exception",
            ["properties"] = properties,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
        });
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        if (_queue.IsEmpty || _token is null)
        {
            return;
        }
        // A zero timeout skips this tick when a flush is already sending rather than queueing
        // behind it; the events stay queued for the next one.
        if (!await _sending.WaitAsync(0, cancellationToken))
        {
            return;
        }
        try
        {
            var batch = new List<object>();
            // At most 100 events go in one request; anything beyond waits for a later flush.
            while (batch.Count < 100 && _queue.TryDequeue(out var next))
            {
                batch.Add(next);
            }
            // If statistics were turned off after the check above, the events already taken out
            // are discarded, not sent.
            if (batch.Count == 0 || !_enabled)
            {
                return;
            }
            using var response = await _http.PostAsJsonAsync(_batchUri, new Dictionary<string, object?>
            {
                ["api_key"] = _token,
                ["batch"] = batch,
            }, cancellationToken);
            // A batch the server refuses is logged and lost; it is not put back in the queue.
            if (!response.IsSuccessStatusCode)
            {
                _log.Warn("analytics", $"{batch.Count} events dropped: HTTP {(int)response.StatusCode}");
            }
        }
        catch (Exception error) when (error is
            HttpRequestException
            or TaskCanceledException
            or System.Text.Json.JsonException
            or OperationCanceledException)
        {
            _log.Warn("analytics", "events dropped: " + error.GetType().Name);
        }
        finally
        {
            // Released in every path, including the early returns, so later flushes are not
            // blocked.
            _sending.Release();
        }
    }
    /// <summary>
    /// Only the timer is disposed; the HttpClient was passed in and is not disposed here.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
