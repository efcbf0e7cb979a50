/*
 * Drives a four-page first-run window (Welcome, Language, TryIt, Done) whose buttons move
 * CurrentPage forward or back. Every page change is saved to the settings store so the next
 * construction can resume there, and each newly reached step is reported to analytics once while
 * sending is on. On the Language page, From and Into feed a language pack service: changing either
 * one persists it, rebuilds the target list and recomputes the download phase, and DownloadAsync
 * runs one cancellable download. Finishing or closing marks onboarding complete only the first
 * time, and the login-item toggle rereads the service's status after every change.
 */
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belvoto.Core.ViewModels;

/// <summary>The first-run tour: what Belvoto does, a language to download,
/// and a safe menu to try it on. Finishing it sets
/// <see cref="AppSettings.HasCompletedOnboarding"/>; closing the window any
/// other way also counts (and keeps the current step, so a restart resumes
/// there).</summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    public const string WindowTitle = "Welcome to Belvoto";

    /// <summary>The dots on the window: Welcome, the optional language pick,
    /// the try-it, then Done.</summary>
    public const int CountedPages = 4;

    /// <summary>What the Welcome page says about the optional telemetry.</summary>
    public const string AnalyticsNote = "Belvoto shares anonymous usage statistics and crash reports, never your text or screen. Change it in Settings.";

    /// <summary>
    /// The declaration order matters: PageNumber adds one to the numeric value, the page is stored
    /// as an int, and RecordStep casts the same int to an analytics step.
    /// </summary>
    public enum Page { Welcome, Language, TryIt, Done }

    /// <summary>Where the language pack download stands.</summary>
    public enum DownloadPhase { Idle, Downloading, Ready, Failed, NotOffered }

    private readonly ISettingsStore _store;
    private readonly ILanguagePackService _packs;
    private readonly ILoginItemService _loginItems;
    private readonly Action _onClose;
    /// <summary>
    /// When null, no analytics events are captured and RecordStep never writes its furthest-step
    /// setting.
    /// </summary>
    private readonly IAnalyticsService? _analytics;

    public OnboardingViewModel(
        ISettingsStore store,
        string? regionShortcut,
        string? windowShortcut,
        ILanguagePackService packs,
        ILoginItemService loginItems,
        Action onClose,
        IAnalyticsService? analytics = null,
        bool fromStart = false)
    {
        _store = store;
        _packs = packs;
        _loginItems = loginItems;
        _onClose = onClose;
        _analytics = analytics;
        RegionShortcut = regionShortcut;
        WindowShortcut = windowShortcut;

        // With fromStart set, the saved page is ignored. A stored number that names no Page, such
        // as 7, also falls back to Welcome.
        var settings = store.Load();
        var page = fromStart || !Enum.IsDefined(typeof(Page), settings.OnboardingPage)
            ? Page.Welcome
            : (Page)settings.OnboardingPage;

        // While _loading is true, the From and Into change handlers return early, so setting the
        // initial values neither writes them back to the store nor sends analytics. This includes
        // any fallback Into chosen by RefreshIntoOptions.
        _loading = true;
        FromOptions = LanguageMenu.TargetOptions(packs.SupportedLanguages());
        // A resumed tour picks up the language Belvoto translates from for
        // this user, which is not always their interface language.
        From = settings.PreferredSourceLanguage is { } preferred && FromOptions.Any(o => TranslationPlanner.IsSameLanguage(o.Language, preferred))
            ? preferred
            : FromOptions.FirstOrDefault()?.Language ?? "de";
        Into = settings.TargetLanguage;
        // If the saved target is not offered from the chosen source, this replaces Into with
        // English or the first option.
        RefreshIntoOptions();
        _loading = false;
        // This runs after _loading is cleared; otherwise the pack state would keep its default
        // Idle phase.
        RefreshPack();

        // The window always opens on this machine's own view of the login
        // item, even when the user already decided in an earlier run.
        LoginItemStatus = loginItems.Status;

        // The page is assigned last, after the pack and login state are in place. Its change
        // handler saves the page and records the step.
        CurrentPage = page;
        // Assigning Welcome, the default value, raises no change, so the step is recorded
        // explicitly here. For other pages this second call finds the step already recorded and
        // does nothing.
        RecordStep();
    }

    public string? RegionShortcut { get; }
    public string? WindowShortcut { get; }

    // ---- navigation ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(PageNumber), nameof(PageNumberText), nameof(Title), nameof(Body),
        nameof(PrimaryButtonTitle), nameof(SecondaryButtonTitle), nameof(HasPrimaryButton))]
    public partial Page CurrentPage { get; private set; }

    partial void OnCurrentPageChanged(Page value)
    {
        // Loading before saving with `with` keeps every other setting as stored and replaces only
        // the page.
        _store.Save(_store.Load() with { OnboardingPage = (int)value });
        RecordStep();
    }

    /// <summary>1-based, for the "2 of 4" caption.</summary>
    public int PageNumber => (int)CurrentPage + 1;

    public string PageNumberText => $"{PageNumber} of {CountedPages}";

    /// <summary>
    /// Records only forward progress. For example, if the furthest recorded step is 2, going back
    /// to Welcome (0) records nothing, while reaching Done (3) saves 3 and captures one event.
    /// Steps shown while sending is off are never stored.
    /// </summary>
    private void RecordStep()
    {
        if (_analytics is null || !_analytics.IsSending)
        {
            return;
        }

        var settings = _store.Load();
        var step = (int)CurrentPage;
        if (step <= settings.FurthestOnboardingStepRecorded)
        {
            return;
        }

        _store.Save(settings with { FurthestOnboardingStepRecorded = step });
        _analytics.Capture(new AnalyticsEvent.OnboardingStepShown((AnalyticsEvent.OnboardingStep)step));
    }

    public string Title => CurrentPage switch
    {
        Page.Welcome => "Translate anything on your screen",
        Page.Language => "Download a language now?",
        Page.TryIt => "Try it on this menu",
        _ => "You're all set",
    };

    /// <summary>
    /// The Welcome text depends on whether a region shortcut is configured. Done has no body text.
    /// </summary>
    public string Body => CurrentPage switch
    {
        Page.Welcome => RegionShortcut is null
            ? "Choose Translate Region from Belvoto's icon next to the clock and drag over any text: a website, a PDF, a game, an app. The translation appears right on top of it, and nothing you translate leaves your PC."
            : $"Press {RegionShortcut} and drag over any text: a website, a PDF, a game, an app. The translation appears right on top of it, and nothing you translate leaves your PC.",
        Page.Language =>
            "Belvoto translates on your PC with Mozilla's language models. Get the one you need most now and it works offline from the start, or skip: Belvoto offers the download when you first need it.",
        Page.TryIt =>
            "This sample stays on your PC like everything else. Esc closes a translation.",
        _ => "",
    };

    /// <summary>
    /// TryIt shows no primary button (see HasPrimaryButton); that page advances through
    /// TranslationFinished or Skip.
    /// </summary>
    public string PrimaryButtonTitle => CurrentPage switch
    {
        Page.Welcome => "Get Started",
        Page.Language => "Continue",
        Page.TryIt => "",
        _ => "Start Using Belvoto",
    };

    /// <summary>
    /// A null title means Welcome and Done have no secondary button.
    /// </summary>
    public string? SecondaryButtonTitle => CurrentPage switch
    {
        // Once a download is in flight or finished, this step has nothing
        // left to skip; going back is the only way out without cancelling.
        Page.Language => DownloadState is DownloadPhase.Downloading or DownloadPhase.Ready ? "Back" : "Skip",
        Page.TryIt => "Skip",
        _ => null,
    };

    public bool HasPrimaryButton => CurrentPage != Page.TryIt;

    /// <summary>
    /// TryIt has no case here, so calling this on that page does nothing.
    /// </summary>
    public void PrimaryAction()
    {
        switch (CurrentPage)
        {
            case Page.Welcome:
                CurrentPage = Page.Language;
                break;
            case Page.Language:
                CurrentPage = Page.TryIt;
                break;
            case Page.Done:
                // Completion is saved before the window is closed. Complete returns early once the
                // flag is set, so a later WindowClosed call adds nothing.
                Complete();
                _onClose();
                break;
        }
    }

    public void SecondaryAction()
    {
        switch (CurrentPage)
        {
            case Page.Language:
                // This must use the same condition as SecondaryButtonTitle, so that "Back" really
                // goes back and "Skip" goes forward.
                CurrentPage = DownloadState is DownloadPhase.Downloading or DownloadPhase.Ready
                    ? Page.Welcome : Page.TryIt;
                break;
            case Page.TryIt:
                CurrentPage = Page.Done;
                break;
        }
    }

    /// <summary>
    /// If the tour is already on Welcome, no change is raised, so nothing is saved or recorded.
    /// </summary>
    public void ShowFromStart() => CurrentPage = Page.Welcome;

    /// <summary>The window was closed without finishing: still counts as
    /// complete, the menu is there to reopen it from. The step shown last is
    /// remembered, so reopening the app resumes there.</summary>
    public void WindowClosed() => Complete();

    private void Complete()
    {
        var settings = _store.Load();
        if (settings.HasCompletedOnboarding)
        {
            return;
        }

        _store.Save(settings with { HasCompletedOnboarding = true });
        // Reports whether the user finished a translation on the TryIt page before completing.
        _analytics?.Capture(new AnalyticsEvent.OnboardingCompleted(_triedIt));
    }

    // ---- language ----

    public IReadOnlyList<LanguageOption> FromOptions { get; }

    [ObservableProperty]
    public partial IReadOnlyList<LanguageOption> IntoOptions { get; private set; } = Array.Empty<LanguageOption>();

    private bool _loading;

    /// <summary>
    /// Set only by TranslationFinished; read once, when completion is reported.
    /// </summary>
    private bool _triedIt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PairTitle))]
    public partial string From { get; set; }

    partial void OnFromChanged(string value)
    {
        if (_loading)
        {
            return;
        }

        // Rebuilding the target list can change Into. That change runs OnIntoChanged, which saves
        // the new target and refreshes the pack before this method refreshes it again.
        _store.Save(_store.Load() with { PreferredSourceLanguage = value });
        RefreshIntoOptions();
        DownloadError = null;
        RefreshPack();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PairTitle))]
    public partial string Into { get; set; }

    partial void OnIntoChanged(string value)
    {
        if (_loading)
        {
            return;
        }

        // Comparing rather than overwriting: onboarding opens before the store
        // settles, and the value it loaded can come back looking like a change.
        if (!TranslationPlanner.IsSameLanguage(_store.Load().TargetLanguage, value))
        {
            _store.Save(_store.Load() with { TargetLanguage = value });
            _analytics?.Capture(new AnalyticsEvent.SettingChanged(
                AnalyticsEvent.Setting.TargetLanguage, AnalyticsBuckets.Code(value)));
        }

        DownloadError = null;
        RefreshPack();
    }

    /// <summary>
    /// Saves and restores the previous _loading value rather than resetting it to false, so the
    /// constructor's suppression survives this call. While IntoOptions is swapped, the From and
    /// Into handlers ignore any changes.
    /// </summary>
    private void RefreshIntoOptions()
    {
        var loading = _loading;
        _loading = true;
        IntoOptions = LanguageMenu.TargetOptions(
            _packs.SupportedLanguages()
                .Where(l => !TranslationPlanner.IsSameLanguage(l, From) && _packs.IsOffered(From, l)));
        _loading = loading;

        // A current target that is still offered is kept as is.
        if (IntoOptions.Any(o => TranslationPlanner.IsSameLanguage(o.Language, Into)))
        {
            return;
        }

        // Otherwise English is preferred, then the first option. With no options at all, Into
        // stays unchanged.
        var target = IntoOptions.FirstOrDefault(o => TranslationPlanner.IsSameLanguage(o.Language, "en"))
            ?? IntoOptions.FirstOrDefault();
        if (target is not null)
        {
            Into = target.Language;
        }
    }

    public string PairTitle =>
        $"{TranslationPlanner.DisplayName(From)} → {TranslationPlanner.DisplayName(Into)}";

    public const string FromLabel = "From";
    public const string IntoLabel = "Into";

    // ---- the language pack ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(DownloadStatusText), nameof(CanDownload), nameof(CanChangePair),
        nameof(SecondaryButtonTitle), nameof(ShowsDownloadHelp))]
    public partial DownloadPhase DownloadState { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadStatusText))]
    public partial double? DownloadProgress { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadStatusText))]
    public partial string? DownloadError { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadStatusText))]
    public partial long MissingMegabytes { get; private set; }

    public string DownloadStatusText => DownloadState switch
    {
        DownloadPhase.Downloading when DownloadProgress is { } f => $"Downloading… {f * 100:F0}%",
        DownloadPhase.Downloading => "Downloading…",
        DownloadPhase.Ready => ReadyText,
        DownloadPhase.NotOffered => "Not offered",
        _ => $"{MissingMegabytes} MB · from Mozilla",
    };

    /// <summary>Shown next to the button while there is actually something
    /// to fetch. Off while a download runs too, so two notes never
    /// stack up under the one button.</summary>
    public bool ShowsDownloadHelp => DownloadState is DownloadPhase.Idle or DownloadPhase.Failed;

    /// <summary>
    /// Matches ShowsDownloadHelp: a download can start only when the pack is offered, missing and
    /// not already being fetched.
    /// </summary>
    public bool CanDownload => DownloadState is DownloadPhase.Idle or DownloadPhase.Failed;

    /// <summary>Nothing to fetch while switching, and a second download would
    /// fight the first over the same cache file.</summary>
    public bool CanChangePair => DownloadState != DownloadPhase.Downloading;

    private void RefreshPack()
    {
        // Skipped during a download so the Downloading phase is not overwritten. DownloadAsync
        // resets the phase before calling this again.
        if (DownloadState == DownloadPhase.Downloading)
        {
            return;
        }

        MissingMegabytes = _packs.MissingMegabytes(From, Into);
        // The checks apply in order: a pair that is not offered wins over a downloaded one, and a
        // downloaded one wins over a previous error. For example, an offered pair that is not
        // downloaded and has DownloadError set becomes Failed.
        DownloadState = !_packs.IsOffered(From, Into) ? DownloadPhase.NotOffered
            : _packs.IsDownloaded(From, Into) ? DownloadPhase.Ready
            : DownloadError is null ? DownloadPhase.Idle
            : DownloadPhase.Failed;
    }

    public async Task DownloadAsync()
    {
        if (!CanDownload)
        {
            return;
        }

        _analytics?.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.LanguageDownload));

        // The pair is captured at the start so that error messages name the pair the download was
        // started for.
        var source = From;
        var target = Into;
        DownloadError = null;
        DownloadProgress = 0;
        DownloadState = DownloadPhase.Downloading;
        // Kept in a field so CancelDownload can reach it while the await is pending.
        _download = new CancellationTokenSource();

        try
        {
            await _packs.DownloadAsync(source, target,
                new Progress<double>(f => { if (DownloadState == DownloadPhase.Downloading) DownloadProgress = f; }),
                _download.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            DownloadError = LanguageBarViewModel.FailureMessage(
                (error as ModelDownloadException)?.Reason ?? DownloadFailure.Failed, source, target);
        }

        // Disposing and clearing the field means a CancelDownload call after the download ends
        // does nothing.
        _download.Dispose();
        _download = null;
        // Resetting to Idle first lets RefreshPack pass its early return and choose Ready, Failed,
        // Idle or NotOffered from the service's current answer.
        DownloadState = DownloadPhase.Idle;
        DownloadProgress = null;
        RefreshPack();
    }

    private CancellationTokenSource? _download;

    public void CancelDownload() => _download?.Cancel();

    public const string DownloadButtonTitle = "Download";
    public const string DownloadHelp = "About a minute on a normal connection. You can continue while it downloads.";
    public const string ReadyText = "Ready, works offline";

    // ---- try it ----

    public IReadOnlyList<string> TryItHints => new[]
    {
        RegionShortcut is null ? "Choose Translate Region from Belvoto's icon" : $"Press {RegionShortcut}",
        "Drag over the dishes",
        "Hold the eye to see the original",
    };

    /// <summary>The shell signals this when a translation finishes.</summary>
    public void TranslationFinished()
    {
        // Translations finished on any other page are ignored, so _triedIt only reflects the TryIt
        // sample.
        if (CurrentPage != Page.TryIt)
        {
            return;
        }

        _triedIt = true;
        CurrentPage = Page.Done;
    }

    // ---- done ----

    public IReadOnlyList<ShortcutRow> ShortcutRows
    {
        // The list is rebuilt on every read. The two configurable shortcuts appear only when they
        // are set; the Space and Ctrl+C rows always appear.
        get
        {
            var rows = new List<ShortcutRow>();
            if (RegionShortcut is not null)
            {
                rows.Add(new ShortcutRow(RegionShortcut, "Translate any area you drag over"));
            }
            if (WindowShortcut is not null)
            {
                rows.Add(new ShortcutRow(WindowShortcut, "Translate the front window at once"));
            }
            rows.Add(new ShortcutRow("Space", "While selecting: click a window instead"));
            rows.Add(new ShortcutRow("Ctrl+C", "Copy the translation"));
            return rows;
        }
    }

    public const string TrayTitle = "Belvoto lives next to the clock";
    public const string TrayHint = "Can't see it? Click ^ for hidden icons, then drag the A onto the taskbar to keep it in view.";

    // ---- start with Windows ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LaunchAtLogin), nameof(LoginItemNote), nameof(CanChangeLaunchAtLogin))]
    public partial LoginItemStatus LoginItemStatus { get; private set; }

    [ObservableProperty]
    public partial string? LoginItemError { get; private set; }

    /// <summary>
    /// The toggle reflects the status reported by the service, not the last value requested.
    /// </summary>
    public bool LaunchAtLogin => LoginItemStatus == LoginItemStatus.Enabled;

    /// <summary>Off until Belvoto can actually own a startup entry, so the
    /// toggle never offers a choice the system is then asked to ignore.</summary>
    public bool CanChangeLaunchAtLogin => LoginItemStatus != LoginItemStatus.Unavailable;

    public string? LoginItemNote => LoginItemStatus switch
    {
        LoginItemStatus.TurnedOffBySystem => "Turned off in Settings › Apps › Startup. Turn Belvoto on there.",
        LoginItemStatus.Unavailable => "Not available for this copy of Belvoto.",
        _ => null,
    };

    public const string LaunchAtLoginLabel = "Open Belvoto when you sign in";

    public void SetLaunchAtLogin(bool enabled)
    {
        // The previous error is cleared first, so a successful retry removes the old message.
        LoginItemError = null;
        try
        {
            _loginItems.SetEnabled(enabled);
        }
        catch (Exception)
        {
            LoginItemError = enabled ? "Belvoto could not be set to open at sign-in." : "Belvoto could not be removed from sign-in.";
        }

        // The status is reread even after a failure, so the toggle and note show what the system
        // actually holds.
        LoginItemStatus = _loginItems.Status;
        // Analytics records the value that was requested, whether or not the service accepted it.
        _analytics?.Capture(new AnalyticsEvent.SettingChanged(
            AnalyticsEvent.Setting.LaunchAtLogin, enabled ? "on" : "off"));
    }

    public sealed record ShortcutRow(string Keys, string Text);
}
