using System.Globalization;
using System.Text;

namespace Belvoto.Core.Services;

/// Rotating FILE sink for <see cref="IAppLog"/>. Written to belvoto-YYYYMMDD.log in the
/// given folder (rotates past 5 MB per day). Append-only and flushed per line. Thread-safe.
public sealed class FileLog : IAppLog
{
    /// <summary>
    /// Size cap for one log file; once a day's file reaches it, entries go to
    /// belvoto-YYYYMMDD-1.log, then -2, and so on.
    /// </summary>
    public const long MaxFileBytes = 5L * 1024 * 1024;

    /// Daily log files kept on disk; older ones are deleted at startup and on rollover
    /// so the folder cannot grow without bound.
    public const int KeepFiles = 10;

    private readonly string _directory;
    private readonly Func<DateTimeOffset> _now;
    private readonly System.Threading.Lock _lock = new();

    /// The log file today's entries go to. Fixed by the injected clock, not the real
    /// date, so tests can express "rolls at midnight" without sleeping until it does.
    public string CurrentFile { get; private set; } = "";

    public FileLog(string directory, Func<DateTimeOffset>? now = null)
    {
        _directory = directory;
        _now = now ?? (() => DateTimeOffset.Now);

        // Never let logging be the reason the app fails to start.
        try { Directory.CreateDirectory(directory); Prune(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Info(string category, string message) => Write("INFO", category, message, null);
    public void Warn(string category, string message) => Write("WARN", category, message, null);

    public void Error(string category, string message, Exception? exception = null)
        => Write("ERROR", category, message, exception);

    private void Write(string level, string category, string message, Exception? exception)
    {
        // The clock is read once, so the line's timestamp and the file it lands in always agree,
        // even across midnight.
        var now = _now();
        var line = new StringBuilder()
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(' ').Append(level).Append(" [").Append(category).Append("] ").Append(message);

        if (exception is not null)
        {
            // HResult leads the chain: the first thing anyone asks about a Windows failure
            // is the 0x8007 code, and burying it loses the search.
            line.Append(" | ").Append(exception.GetType().Name)
                .Append(" 0x").Append(exception.HResult.ToString("X8", CultureInfo.InvariantCulture))
                .Append(": ").Append(exception.Message).Append('\n').Append(exception.StackTrace);
        }

        for (var inner = exception?.InnerException; inner is not null; inner = inner.InnerException)
            line.Append("\n  caused by ").Append(inner.GetType().Name).Append(": ").Append(inner.Message);

        line.Append('\n');

        // The lock keeps whole lines from interleaving and keeps file choice, pruning and
        // CurrentFile consistent between threads.
        using (_lock.EnterScope())
        {
            // A failed write drops the line instead of throwing into the caller.
            try { File.AppendAllText(FileFor(now), line.ToString(), Encoding.UTF8); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private string FileFor(DateTimeOffset now)
    {
        var day = "belvoto-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // Walks the day's parts from 0 upward and takes the first that is missing or under the
        // cap; the loop only ends by returning.
        for (var part = 0; ; part++)
        {
            var name = part == 0 ? day + ".log" : $"{day}-{part}.log";
            var path = Path.Combine(_directory, name);
            if (!File.Exists(path) || new FileInfo(path).Length < MaxFileBytes)
            {
                // A new file is the only growth, so that is when old ones go.
                if (path != CurrentFile && CurrentFile.Length > 0)
                    Prune();
                CurrentFile = path;
                return path;
            }
        }
    }

    private void Prune()
    {
        // Keeps the KeepFiles most recently written files, newest by write time then name, and
        // deletes the rest.
        foreach (var stale in new DirectoryInfo(_directory).GetFiles("belvoto-*.log")
                     .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name)
                     .ToList()
                     .Skip(KeepFiles))
        {
            // A file that cannot go (read-only or open elsewhere) stays, and the line is still written.
            try { stale.Delete(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
