using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belvoto.Core.ViewModels;

public sealed partial class PillViewModel : ObservableObject
{
    private readonly ITranslationHistoryService _history;
    private readonly ISettingsStore _settingsStore;
    private readonly ILanguagePackService _languagePacks;
    private bool _closesWhenPointerLeaves;

    /// <summary>
    /// Started the moment the pointer first rests somewhere it does not
    /// count as inside, and reset the moment it comes back. Watched from
    /// inside the window rather than off its leave events, because the
    /// pill runs the pointer through a traversal model of its own.
    /// </summary>
    private DateTime? _awaySince;

    /// <summary>
    /// Restarted with every new announcement, so a stale timer can never
    /// clear a newer status.
    /// </summary>
    private int _doneToken;
    private readonly IAnalyticsService? _analytics;

    public PillViewModel(ITranslationHistoryService history, ISettingsStore settingsStore,
        ILanguagePackService languagePacks, IAnalyticsService? analytics = null)
    {
        _analytics = analytics;
        _history = history;
        _settingsStore = settingsStore;
        _languagePacks = languagePacks;

        // The initial target comes from saved settings; OpenHistory reloads it later.
        Target = settingsStore.Load().TargetLanguage;
    }

    public const string HistoryTitle = "Recent Translations";
    public const string EmptyHistoryText = "Your translations appear here until Belvoto quits.";
    public const string TargetLabel = "Translate into";

    /// <summary>
    /// How long a successful announcement stays up before the pill fades
    /// back to waiting. Long enough to read, short enough to get out of
    /// the way.
    /// </summary>
    public static readonly TimeSpan DoneDuration = TimeSpan.FromMilliseconds(1400);

    /// <summary>
    /// How long the pointer may rest outside the window before the recent
    /// translations close on their own. Long enough to cross a small gap —
    /// between a list item and the bar's buttons, say — so reaching for one
    /// never closes it halfway; short enough that it is not left behind by
    /// accident.
    /// </summary>
    public static readonly TimeSpan HoverCloseDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Which capsule is on screen. At most one of them ever is —
    /// <see cref="Status"/> and <see cref="Records"/> can both hold state at
    /// once, so being showing cannot be inferred from them and is said
    /// outright instead.
    /// </summary>
    public enum PillContent { Idle, Status, History }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible))]
    public partial PillContent Content { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(IsDone), nameof(ShowsSpinner), nameof(IsError))]
    public partial PillStatus? Status { get; private set; }

    public string? StatusMonitor { get; private set; }
    public string? HistoryMonitor { get; private set; }

    [ObservableProperty]
    public partial IReadOnlyList<TranslationRecord> Records { get; private set; } = Array.Empty<TranslationRecord>();

    [ObservableProperty]
    public partial IReadOnlyList<LanguageOption> TargetOptions { get; private set; } = Array.Empty<LanguageOption>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TargetName))]
    public partial string Target { get; private set; }

    [ObservableProperty]
    public partial bool IsChoosingLanguage { get; private set; }

    /// <summary>
    /// Where the pointer is right now, as far as the window itself can tell.
    /// </summary>
    public bool IsHovering { get; private set; }

    public bool IsVisible => Content != PillContent.Idle;

    /// <summary>
    /// The monitor the pill belongs on right now, or null while it should
    /// hide. The status stays where its announcement began; the picker
    /// follows the mouse.
    /// </summary>
    public MonitorInfo? Placement(IReadOnlyList<MonitorInfo> monitors)
    {
        // Idle maps to null here too, but the explicit check below returns before any monitor
        // lookup.
        var wanted = Content switch
        {
            PillContent.Status => StatusMonitor,
            PillContent.History => HistoryMonitor,
            _ => null,
        };

        if (Content == PillContent.Idle)
        {
            return null;
        }

        // Falls back from the announced monitor to the primary one and then to any monitor. An
        // empty list yields null, and the pill then hides.
        return monitors.FirstOrDefault(m => m.Device == wanted)
               ?? monitors.FirstOrDefault(m => m.IsPrimary)
               ?? monitors.FirstOrDefault();
    }

    public event Action? Changed;

    /// <summary>
    /// What the status line reads.
    /// </summary>
    public string? StatusText => Status switch
    {
        PillStatus.Selecting => "Select area",
        PillStatus.PickingWindow => "Click a window",
        PillStatus.Working w => w.Step,
        PillStatus.Error e => e.Message,
        PillStatus.Done => "Translated",
        _ => null,
    };

    public bool IsDone => Status is PillStatus.Done;
    public bool ShowsSpinner => Status is PillStatus.Working;
    public bool IsError => Status is PillStatus.Error;

    public void ShowStatus(PillStatus status, string? monitor)
    {
        // Re-announcing must not let an older timer hide this one.
        var token = ++_doneToken;
        if (status is PillStatus.Done)
        {
            // The token is taken before the timer starts, so a timer always belongs to exactly one
            // announcement. Discarding the task is deliberate; the pill simply stays until the
            // next change if it never runs.
            _ = ClearDoneLater(token);
        }

        Status = status;
        StatusMonitor = monitor;
        // A new status always dismisses the language list, since only one capsule shows at a time.
        IsChoosingLanguage = false;
        Content = PillContent.Status;
        Changed?.Invoke();
    }

    private async Task ClearDoneLater(int token)
    {
        await Task.Delay(DoneDuration);
        // Both checks are needed. The token rules out a newer announcement, and the status check
        // rules out a status that was replaced with a non-Done one.
        if (token == _doneToken && Status is PillStatus.Done)
        {
            HideStatus();
        }
    }

    public void HideStatus()
    {
        // Bumping the token here makes any pending Done timer a no-op, even if a later Done reuses
        // the same status kind.
        _doneToken++;
        Status = null;
        if (Content == PillContent.Status)
        {
            Content = PillContent.Idle;
        }

        Changed?.Invoke();
    }

    public string TargetName => TranslationPlanner.DisplayName(Target);

    public bool OpenHistory(string? monitor)
    {
        // An announcement is already on screen; the key does nothing now.
        if (Content == PillContent.Status)
        {
            return false;
        }

        // Counts only a fresh open, not repeated presses while the list is already up.
        if (Content != PillContent.History)
        {
            _analytics?.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.RecentTranslations));
        }

        // Records and target are re-read on every open, so the list reflects changes made since
        // the last one.
        Records = _history.Records;
        Target = _settingsStore.Load().TargetLanguage;
        IsChoosingLanguage = false;
        HistoryMonitor = monitor;

        // A pill opened because the mouse happened to be there goes away
        // when it leads elsewhere; one opened deliberately, with the key,
        // stays until it is closed.
        _closesWhenPointerLeaves = IsHovering;
        // A fresh open never carries an away time from a previous list.
        _awaySince = null;

        Content = PillContent.History;
        Changed?.Invoke();
        return true;
    }

    public void CloseHistory()
    {
        // Reset even when the list is not open, so the picker never reappears already expanded.
        IsChoosingLanguage = false;
        if (Content != PillContent.History)
        {
            return;
        }

        Content = PillContent.Idle;
        Changed?.Invoke();
    }

    /// <summary>
    /// Called as the pointer comes and goes, which reports both edges of the
    /// window underneath it — not just the events on the capsule itself.
    /// Returns whether the window needs hit testing on its own, because with
    /// the list open it has to cover the whole area and pass clicks through
    /// to the apps around it.
    /// </summary>
    public bool HoverChanged(bool hovering)
    {
        IsHovering = hovering;

        if (hovering)
        {
            _awaySince = null;

            // Stop the close clock while the pointer is in the window, and
            // treat the list as one that should close once the pointer
            // moves on.
            if (Content == PillContent.History)
            {
                // Entering a key-opened list turns it into one that closes when the pointer
                // leaves.
                _closesWhenPointerLeaves = true;
            }

            return false;
        }

        // True only while an auto-closing list is open, which is exactly when the caller must take
        // over hit testing and start polling.
        return Content == PillContent.History && _closesWhenPointerLeaves;
    }

    /// <summary>
    /// Runs once the pointer has rested away for <see cref="HoverCloseDelay"/>
    /// — still measured off the window's own position events, which keep
    /// arriving even while the window is pass-through.
    /// </summary>
    public void PointerStayedAway()
    {
        // Any of these means the close no longer applies: the pointer came back, the list is gone,
        // or it was opened to stay.
        if (IsHovering || Content != PillContent.History || !_closesWhenPointerLeaves)
        {
            return;
        }

        CloseHistory();
    }

    /// <summary>
    /// Whether the pointer is being watched at all right now, so the caller
    /// can stop polling rather than checking forever for a list that is gone.
    /// </summary>
    public bool WatchesPointer => Content == PillContent.History && _closesWhenPointerLeaves;

    /// <summary>
    /// Looks at where the pointer is, because the window cannot be trusted to
    /// say — with hit testing off the language and the recent translations
    /// are out of reach of it entirely, and while reading them it can read as
    /// out too. Falls back to timing instead: once the pointer has rested
    /// away for the delay, the history closes.
    /// </summary>
    public void PointerChecked(bool isOver, DateTime now)
    {
        // With nothing to watch, any half-run clock is dropped, so watching that resumes later
        // starts counting from zero.
        if (!WatchesPointer)
        {
            _awaySince = null;
            return;
        }

        // Polling overrides the window's own hover reports while watching, since those can read as
        // outside while the pointer is over the list.
        IsHovering = isOver;

        if (isOver)
        {
            _awaySince = null;
            return;
        }

        // The away clock starts at the first check that finds the pointer outside and is kept
        // across later checks. For example, first seen away at 10.0 s and checked again at 10.3 s
        // and 10.5 s: 0.5 s has elapsed by the last check, so the list closes there.
        var since = _awaySince ?? now;
        _awaySince = since;

        if (now - since >= HoverCloseDelay)
        {
            // Cleared before closing so a later reopen never inherits an old start time.
            _awaySince = null;
            CloseHistory();
        }
    }

    public void ToggleLanguageList() => IsChoosingLanguage = !IsChoosingLanguage;

    public void ChooseTarget(LanguageOption option)
    {
        // Counts a change only when the language actually differs, using the planner's notion of
        // the same language rather than plain string equality.
        if (!TranslationPlanner.IsSameLanguage(option.Language, Target))
        {
            _analytics?.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.LanguageChanged));
        }
        Target = option.Language;
        // Settings are reloaded and copied with only the target replaced, so other saved fields
        // are kept.
        _settingsStore.Save(_settingsStore.Load() with { TargetLanguage = option.Language });
        IsChoosingLanguage = false;
    }

    /// <summary>
    /// What the picker offers: every language a pack could translate the
    /// subject into. English is the only subject, so it is offered without
    /// a pack.
    /// </summary>
    public void LoadLanguages()
    {
        // English always passes the filter without a pack check; every other language needs an
        // offered English pack.
        TargetOptions = LanguageMenu.TargetOptions(_languagePacks.SupportedLanguages()
            .Where(l => TranslationPlanner.IsSameLanguage(l, "en") || _languagePacks.IsOffered("en", l)));
    }

    public bool IsTarget(LanguageOption option) => TranslationPlanner.IsSameLanguage(option.Language, Target);
}
