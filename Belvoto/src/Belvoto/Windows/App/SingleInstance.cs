using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Belvoto.Core.Services;
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Belvoto.Windows.App;

/// <summary>
/// Keeps one copy of Belvoto running at a time for each user and session; if
/// Belvoto is started again, the new copy asks the running one to open its
/// settings window.
/// </summary>
internal sealed class SingleInstance : IDisposable {
    /// <summary>
    /// User name and session id keep the mutex and pipe names apart for each user and session; in
    /// session 1 the mutex is "Belvoto.Running.&lt;user&gt;.1".
    /// </summary>
    private static readonly string Suffix =
        $"{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";
    private static string MutexName => "Belvoto.Running." + Suffix;
    private static string PipeName => "Belvoto.Instance." + Suffix;
    public const string ShowSettingsMessage = "show-settings";
    /// <summary>
    /// Written to the pipe to ask the running copy to quit.
    /// </summary>
    public const string QuitMessage = "quit";
    /// <summary>
    /// Held from start to exit, so that a setup program can tell that Belvoto is running.
    /// </summary>
    public const string SetupMutexName = "Belvoto.App";
    private readonly Mutex _mutex;
    /// <summary>
    /// Created unowned; the name exists for as long as this handle is open.
    /// </summary>
    private readonly Mutex _forSetup = new(false, SetupMutexName);
    private readonly CancellationTokenSource _stop = new();
    private SingleInstance(Mutex mutex) { _mutex = mutex; }

    public static SingleInstance? TryAcquire() {
        // Only the current user in the current session shares this mutex.
        var mutex = new Mutex(initiallyOwned: true,
                              MutexName,
                              new NamedWaitHandleOptions {
                                  CurrentUserOnly = true,
                                  CurrentSessionOnly = true,
                              },
                              out var createdNew);
        // Another copy in this user and session already holds the name; null tells the caller to
        // signal that copy instead.
        if (createdNew) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Sends <paramref name="message"/> to the already-running copy (by default,
    /// asking it to open its settings window). Returns false when it cannot be
    /// reached. The running copy is first allowed to take the foreground, so its
    /// window can come to the front.
    /// </summary>
    public static bool SignalFirstInstance(IAppLog log, string message = ShowSettingsMessage) {
        foreach (var process in Process.GetProcessesByName(nameof(Belvoto))) {
            using (process) {
                // This process has the same name and is skipped.
                if (process.Id == Environment.ProcessId) continue; // us — mid-start
                // Granted before the message is sent, so the running copy may take the foreground
                // when it acts on it; a failure is only logged.
                if (!PInvoke.AllowSetForegroundWindow((uint)process.Id)) {
                    log.Warn("instance", $"AllowSetForegroundWindow({process.Id}) failed: " +
                             $"Win32 error {Marshal.GetLastWin32Error()}");
                }
            }
        }

        try {
            using var pipe = new NamedPipeClientStream(".", PipeName,
                PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to 3 s for a listening pipe. The listener serves one client at a time and
            // opens a new pipe after each message, so a start that lands in that gap still
            // connects.
            pipe.Connect(timeout: 3000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(message);
            return true;
        } catch (Exception ex) when (ex is IOException or TimeoutException
                                      or UnauthorizedAccessException) {
            // The owner vanished between the mutex check and now (it quit, or
            // the pipe reported something else). Treat as released.
            log.Warn("instance", $"Could not reach the running Belvoto: {ex.GetType().Name}: " +
                     ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Listens on the pipe for messages from other copies: <paramref name="showSettings"/>
    /// runs for a request to show the settings window, <paramref name="quit"/> for a
    /// request to quit.
    /// </summary>
    public void Listen(Action showSettings, Action quit, IAppLog log) {
        Task.Run(async () => {
            while (!_stop.IsCancellationRequested) {
                try {
                    await using var pipe = new NamedPipeServerStream(PipeName,
                        PipeDirection.In, maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    using var reader = new StreamReader(pipe);
                    var message = await reader.ReadLineAsync(_stop.Token);
                    log.Info("instance", $"second start: {message}");
                    // These run on a thread-pool thread, not the UI thread. A null line or an
                    // unknown message is only logged.
                    if (message == ShowSettingsMessage) showSettings();
                    else if (message == QuitMessage) quit();
                } catch (OperationCanceledException) {
                    break;
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    log.Warn("instance", $"pipe: {ex.GetType().Name}: {ex.Message}");
                    // Pauses so that a repeating pipe error does not spin the loop.
                    await Task.Delay(500);
                }
            }
        });
    }

    public void Dispose() {
        _stop.Cancel();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex,
        // for instance when Dispose runs on a different thread than TryAcquire.
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
        _forSetup.Dispose();
    }
}
