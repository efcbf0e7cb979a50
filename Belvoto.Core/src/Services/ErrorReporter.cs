using System.IO;
using System.Text.Json;

namespace Belvoto.Core.Services;

/// <summary>
/// Sends caught crashes under statistics' switch, shaped by <see cref="ExceptionReport"/>, and
/// saves the fatal handler's to a file for the next start to send. A report that cannot be sent
/// is dropped, the same as every other statistic.
/// </summary>
/// <remarks>
/// <para>
/// A caught exception can keep coming back, so each run sends a limited number of reports and
/// then stops.
/// </para>
/// </remarks>
public sealed class ErrorReporter
{
    /// <summary>Stops one process from sending without a limit.</summary>
    public const int MaxReportsPerRun = 20;
    private readonly string _pendingFile;
    private readonly IAppLog _log;
    private readonly Lock _lock = new();

    private IAnalyticsService? _analytics;
    private int _reported;

    public ErrorReporter(string pendingFile, IAppLog log)
    {
        _pendingFile = pendingFile;
        _log = log;
    }

    /// <summary>
    /// Points this at the live service and sends the previous run's crash report, if there is
    /// one. The saved file carries the properties as they were taken, so this sends exactly what
    /// was built then.
    /// </summary>
    public void Attach(IAnalyticsService analytics)
    {
        // The lock only guards the swap; SendPending runs outside it.
        lock (_lock)
        {
            _analytics = analytics;
        }
        SendPending();
    }
    /// <summary>
    /// What a catch-all reports to, sent only while statistics are on.
    /// </summary>
    public void Report(Exception exception, string source)
    {
        try
        {
            IAnalyticsService? analytics;
            lock (_lock)
            {
                analytics = _analytics;
                // The count goes up before sending, so reports that then fail to send still count
                // toward the 20.
                if (analytics is null || !analytics.IsSending || _reported >= MaxReportsPerRun)
                {
                    // Statistics are off, or this run has already reported enough.
                    return;
                }
                _reported++;
            }
            analytics.CaptureException(ExceptionReport.Properties(exception, source, handled: false, fatal: false));
        }
        catch (Exception error)
        {
            // A crash must never turn into more than the one that was already happening, so a
            // report that cannot be sent says so here rather than throwing.
            _log.Warn("errors", "report not made: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// What the fatal handler calls instead of sending: the process is going down, so the report
    /// is saved for the next run's <see cref="Attach"/> to send.
    /// </summary>

    public void SaveFatal(Exception exception, string source)
    {
        try
        {
            var properties = ExceptionReport.Properties(exception, source, handled: false, fatal: true);
            // Each save overwrites the file, so only the last fatal report before the process ends
            // is kept.
            File.WriteAllText(_pendingFile, JsonSerializer.Serialize(properties));
        }
        catch (Exception error)
        {
            _log.Warn("errors", "crash report not saved: " + error.GetType().Name);
        }
    }
    private void SendPending()
    {
        try
        {
            if (!File.Exists(_pendingFile))
            {
                return;
            }
            var text = File.ReadAllText(_pendingFile);
            // The file is deleted before sending, so a report that crashes the sender is not tried
            // again on every start.
            File.Delete(_pendingFile);
            var analytics = _analytics;
            if (analytics is null || !analytics.IsSending)
            {
                // Statistics are off, so the saved report is only deleted.
                _log.Info("errors", "last run's crash report deleted: statistics are off");
                return;
            }
            // Read back as JSON elements rather than typed, so the saved values are sent as
            // they were written.
            var properties = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text);
            // A file without $exception_list is dropped without being sent.
            if (properties is null || !properties.ContainsKey("$exception_list"))
            {
                return;
            }
            // The JsonElement values are handed on as read, to be serialized again as the same
            // JSON.
            analytics.CaptureException(properties.ToDictionary(p => p.Key, p => (object?)p.Value));
            _log.Info("errors", "last run's crash report sent");
        }
        catch (Exception error)
        {
            _log.Warn("errors", "last run's crash report dropped: " + error.GetType().Name);
            try
            {
                // A second try at deleting makes sure a file that cannot be read or parsed is not
                // left to fail on every start.
                File.Delete(_pendingFile);
            }
            catch (Exception deleteError) when (deleteError is IOException or UnauthorizedAccessException) { }
        }
    }
}
