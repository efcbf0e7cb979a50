using CommunityToolkit.Mvvm.ComponentModel;

using Belvoto.Core.Models;
using Belvoto.Core.Services;

namespace Belvoto.Core.ViewModels;

/// <summary>
/// The update window, which is one window that changes shape rather than a different window for
/// each step.
/// Everything it shows is derived from its <see cref="State"/>, so the view holds no logic of
/// its own beyond relaying events.
/// </summary>
public sealed partial class UpdaterViewModel : ObservableObject, IUpdates
{
    private readonly IUpdateInstaller _installer;
    private readonly ISettingsStore _settings;
    private readonly UpdateService _service;
    private readonly IAppLog _log;
    private readonly IClock _clock;

    public const string WindowTitle = "Software Update";
    public const string InstallTitle = "Install and Relaunch";
    public const string LaterTitle = "Later";
    public const string DoneTitle = "OK";

    /// <summary>
    /// The release on offer, kept here rather than re-fetched at the moment of installing.
    /// </summary>
    private UpdateRelease? _release;

    /// <summary>The running download, so that it can be cancelled.</summary>
    private CancellationTokenSource? _download;

    /// <summary>
    /// Belvoto checks this often on its own, and only when it's switched on and when a check is
    /// actually possible.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    public UpdaterViewModel(
        UpdateService service,
        IUpdateInstaller installer,
        ISettingsStore settings,
        IAppLog log,
        IClock? clock = null)
    {
        _service = service;
        _installer = installer;
        _settings = settings;
        _log = log;
        // Without a clock given, the system clock is used; a given one lets the daily interval be
        // tested.
        _clock = clock ?? new SystemClock();
    }

    [ObservableProperty]
    public partial Phase State { get; private set; }

    /// <summary>Raised when the window should come forward, so an explicit check is seen.</summary>
    public event Action? ShowRequested;

    /// <summary>Raised when the window should close.</summary>
    public event Action? CloseRequested;

    [ObservableProperty]
    public partial string? PendingUpdateVersion { get; private set; }

    [ObservableProperty]
    public partial double Progress { get; private set; }

    /// <summary>The text when something goes wrong, and what to do about it.</summary>
    [ObservableProperty]
    public partial string? FailureMessage { get; private set; }

    public string CurrentVersion => _service.CurrentVersion;

    public UpdateRelease? Release => _release;
    public bool IsAvailable => _service.IsConfigured;

    // Everything the view shows is derived from the state, so the code behind holds no logic
    // of its own beyond relaying events.
    public string Title => State switch
    {
        Phase.Checking => "Checking for updates…",
        Phase.UpToDate => "You’re up to date",
        Phase.Available => "A new version of Belvoto is available",
        Phase.Downloading => "Downloading the update…",
        Phase.Installing => "Installing the update…",
        Phase.Failed => "The update didn’t work",
        _ => WindowTitle,
    };

    public string Message => State switch
    {
        Phase.Checking => "Belvoto is looking on its website.",
        Phase.UpToDate => $"Belvoto {CurrentVersion} is the newest version.",
        Phase.Available => $"Belvoto {_release?.Version} is out (you have {CurrentVersion}). Install it now? Your settings and languages stay.",
        Phase.Downloading => $"Belvoto {_release?.Version}, {(_release?.Bytes ?? 0) / (1024 * 1024)} MB.",
        Phase.Installing => "Belvoto closes and opens again in a moment.",
        Phase.Failed => FailureMessage ?? "",
        _ => "",
    };

    public string? Notes => State == Phase.Available ? _release?.Notes : null;

    /// <summary>Null where there's no primary action: while something is happening.</summary>
    public string? PrimaryTitle => State switch
    {
        Phase.Available => InstallTitle,
        Phase.UpToDate or Phase.Failed => DoneTitle,
        _ => null,
    };

    /// <summary>
    /// Null where the only thing to do is wait, and "Cancel" while a download can still be
    /// stopped.
    /// </summary>
    public string? SecondaryTitle => State switch
    {
        Phase.Available => LaterTitle,
        Phase.Downloading => "Cancel",
        _ => null,
    };

    /// <summary>Whether a background check is due: the build can do one, it's switched on, and it's been at least a day.</summary>
    public bool IsCheckDue
    {
        get
        {
            var settings = _settings.Load();
            if (!IsAvailable || !settings.ChecksForUpdatesAutomatically)
            {
                return false;
            }
            if (settings.LastUpdateCheck is not { } last)
            {
                return true;
            }
            // A last check later than now (the clock was set back) also counts as due, so a saved
            // time in the future cannot hold off checks for good.
            return _clock.Now - last >= CheckInterval || last > _clock.Now;
        }
    }

    /// <summary>
    /// Asks in the background when a check is due, and offers the release only when there is
    /// one. A check that failed is not recorded, so the next one is still due.
    /// </summary>
    public async Task CheckInBackgroundAsync(CancellationToken cancellationToken = default)
    {
        // A background check never interrupts a check, download or install already under way, and
        // never starts a second one beside it.
        if (!IsCheckDue || State is Phase.Checking or Phase.Downloading or Phase.Installing)
        {
            return;
        }
        var result = await _service.CheckAsync(cancellationToken);
        // Not recording the failure keeps IsCheckDue true, so the next background pass tries
        // again.
        if (result is UpdateCheckResult.Failed)
        {
            return;
        }
        RecordCheck();
        // The state is looked at again after the await, because the user may have started a check
        // or download meanwhile; the offer only replaces a resting state.
        if (result is UpdateCheckResult.Available found
            && State is Phase.Idle or Phase.UpToDate or Phase.Available or Phase.Failed)
        {
            _release = found.Release;
            PendingUpdateVersion = found.Release.Version;
            State = Phase.Available;
        }
    }
    /// <summary>
    /// Fire and forget, for callers that cannot await; the task's outcome is not observed here.
    /// </summary>
    public void CheckForUpdates() => _ = CheckNowAsync();
    /// <summary>
    /// Checks at the user's request, bringing the window forward first so the answer is seen.
    /// </summary>
    public async Task CheckNowAsync(CancellationToken cancellationToken = default)
    {
        // The window comes forward either way, so a check or download already running is seen
        // rather than started again.
        ShowRequested?.Invoke();
        if (State is Phase.Checking or Phase.Downloading or Phase.Installing)
        {
            return;
        }
        // Asking again while an update is already on offer would only replace it with the same
        // offer, so the window is brought forward rather than the answer asked for again.
        if (State == Phase.Available && _release is not null)
        {
            return;
        }
        State = Phase.Checking;
        var result = await _service.CheckAsync(cancellationToken);
        switch (result)
        {
            case UpdateCheckResult.Available found:
                RecordCheck();
                _release = found.Release;
                PendingUpdateVersion = found.Release.Version;
                State = Phase.Available;
                break;
            case UpdateCheckResult.UpToDate:
                RecordCheck();
                State = Phase.UpToDate;
                break;
            case UpdateCheckResult.Failed failed:
                // A reason starting with "Belvoto" is already worded for the user and gets advice
                // added; any other reason is replaced, so its text is never shown.
                Fail(failed.Reason.StartsWith("Belvoto", StringComparison.Ordinal)
                    ? failed.Reason + " Check the internet connection and try again."
                    : "The update information on Belvoto’s website could not be checked, so nothing was installed. Try again later.");
                break;
            // Any result that is not one of the three known kinds is reported as a build without
            // updates.
            default:
                Fail("This copy of Belvoto was built without updates.");
                break;
        }
    }
    /// <summary>
    /// Installs the release on offer, or closes the window once there is nothing left to do.
    /// </summary>
    public void Primary()
    {
        if (State == Phase.Available)
        {
            // Started without awaiting so the button returns at once; progress comes back through
            // State and Progress.
            _ = InstallAsync();
        }
        else if (State is Phase.UpToDate or Phase.Failed)
        {
            Close();
        }
    }
    public void Secondary()
    {
        if (State == Phase.Downloading)
        {
            // Only cancels the token; the download's own code decides what state follows.
            _download?.Cancel();
        }
        else if (State == Phase.Available)
        {
            Close();
        }
    }
    /// <summary>
    /// What closing the window does. A finished result is put away, so the window opens next
    /// time on the release still on offer, if there is one; any other state is kept as it is.
    /// </summary>
    public void WindowClosed()
    {
        if (State is Phase.UpToDate or Phase.Failed)
        {
            // The release is kept, so a closed window that was showing a result reopens on the
            // offer still pending.
            State = _release is null ? Phase.Idle : Phase.Available;
        }
    }

    /// <summary>
    /// Shows what the previous run could not say, once, then says so no longer.
    /// </summary>
    public void ShowPreviousFailure()
    {
        var message = _installer.TakePreviousFailure();
        if (message is null)
        {
            return;
        }
        Fail(message);
        ShowRequested?.Invoke();
    }
    /// <summary>
    /// Downloads the release on offer into the installer's folder, checked against the signed
    /// SHA-256, then hands it to the installer, which relaunches into it. Cancelling the download
    /// goes back to the offer.
    /// </summary>
    private async Task InstallAsync()
    {
        if (_release is not { } release)
        {
            return;
        }
        if (_installer.CannotInstallReason() is { } reason)
        {
            Fail(reason);
            return;
        }
        _download = new CancellationTokenSource();
        SetProgress(0);
        State = Phase.Downloading;
        try
        {
            var zip = await _service.DownloadAsync(release, _installer.DownloadFolder, new Progress<double>(SetProgress), _download.Token);
            State = Phase.Installing;
            await _installer.PrepareAsync(zip, release.Version, _download.Token);
            _installer.InstallAndRelaunch();
        }
        catch (OperationCanceledException) when (_download.IsCancellationRequested)
        {
            // Only the user's Cancel returns to the offer; HttpClient's own timeout also
            // throws a cancellation, and that is a failure.
            _log.Info("update", $"{release.Version}: download cancelled");
            State = Phase.Available;
        }
        catch (Exception ex)
        {
            _log.Error("update", $"{release.Version}: the update could not be installed", ex);
            Fail("The update could not be downloaded and installed, so nothing was changed. Try again later.");
        }
        finally
        {
            _download.Dispose();
            _download = null;
        }
    }
    private void Close()
    {
        CloseRequested?.Invoke();
        WindowClosed();
    }
    private void Fail(string message)
    {
        FailureMessage = message;
        State = Phase.Failed;
        // Raised by hand because OnStateChanged does not run when State is already Failed, so a
        // second failure's text would not otherwise reach the view.
        OnPropertyChanged(nameof(Message));
    }
    /// <summary>
    /// Loads the latest settings and changes only the check time, so other settings saved since are
    /// kept.
    /// </summary>
    private void RecordCheck() => _settings.Save(_settings.Load() with { LastUpdateCheck = _clock.Now });
    public enum Phase
    {
        Idle,
        Checking,
        UpToDate,
        Available,
        Downloading,
        Installing,
        Failed,
    }
    /// <summary>
    /// Keeps the value in 0 to 1, e.g. 1.2 shows as 1 and -0.1 as 0.
    /// </summary>
    private void SetProgress(double p) => Progress = Math.Clamp(p, 0, 1);
    /// <summary>
    /// Title, Message, Notes and both button titles are computed from State, so each must be raised
    /// whenever State changes.
    /// </summary>
    partial void OnStateChanged(Phase value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Message));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(PrimaryTitle));
        OnPropertyChanged(nameof(SecondaryTitle));
    }
}
