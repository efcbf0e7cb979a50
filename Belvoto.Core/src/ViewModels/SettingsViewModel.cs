/*
 * Holds the settings window's state on top of an ISettingsStore, and saves each user edit at once
 * through a generated change hook that reloads the stored settings, changes one field and saves
 * them. Setting _loading to true stops those hooks from saving or recording analytics while values
 * are seeded from the store in the constructor and in Refresh. Language-pack status (offered,
 * downloaded, progress, error) is read from the pack service and feeds StatusText and CanDownload.
 * One shortcut row exists for each ShortcutAction value; the rows refresh whenever the registrar
 * raises Changed, and Dispose detaches that handler.
 */
#pragma warning disable CS0618
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;

namespace Belvoto.Core.ViewModels;

/// <summary>
/// The settings window's state: translation language, translation panel, dimming,
/// window dismiss, and a row of <see cref="ShortcutRowViewModel"/>s, one per action.
/// No UI types; the view only binds to it, which keeps this unit-testable.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    private readonly ISettingsStore _store;
    private readonly ShortcutRegistrar _registrar;
    private readonly ILanguagePackService _packs;
    private readonly ILoginItemService _loginItems;
    private readonly IAnalyticsService? _analytics;
    /// <summary>
    /// While true, the On…Changed hooks skip Update and Record, so assigning values read from the
    /// store neither writes them back nor counts as a user change.
    /// </summary>
    private bool _loading;

    public const string WindowTitle = "Belvoto Settings";
    public const string LanguagesHeading = "Translation";
    public const string TargetLanguageLabel = "Translate into";
    public const string TranslationPanelLabel = "Show translation panel";
    public const string TranslationPanelHelp = "Also lists every translation with its original beside the selection.";
    public const string OverlayHeading = "Overlay";
    public const string DimLabel = "Screen dimming";
    /// <summary>
    /// OnDimOpacityChanged clamps DimOpacity to this range before anything is saved.
    /// </summary>
    public const double MinDim = AppSettings.MinDimOpacity;
    public const double MaxDim = AppSettings.MaxDimOpacity;
    public const string DismissLabel = "Close a translation with";
    public const string GeneralHeading = "General";
    public const string LaunchAtLoginLabel = "Open Belvoto when you sign in";
    public const string OpenStartupAppsTitle = "Open Startup apps…";
    public const string UsageStatisticsLabel = "Share anonymous usage statistics";
    public const string UsageStatisticsHelp =
        "Counts such as how often Belvoto translates and which languages. Never your text, your screen or your windows.";
    public const string AutomaticUpdatesLabel = "Check for updates automatically";
    public const string CheckForUpdatesTitle = "Check Now";

    /// <summary>
    /// Optional; when it is null, CanCheckForUpdates is false and CheckForUpdates does nothing.
    /// </summary>
    private readonly IUpdates? _updates;
    public const string AutomaticUpdatesHelp =
        "Once a day Belvoto looks on its download server for a newer version. Nothing about you or your use is sent with it.";

    /// <summary>One choice offered in the "close with" menu.</summary>
    public sealed record DismissOption(DismissBehavior Behavior, string Title);

    /// <summary>The "close with" choices, in order.</summary>
    public IReadOnlyList<DismissOption> DismissOptions { get; } = new[]
    {
        new DismissOption(DismissBehavior.ClickOutsideOrEsc, "A click outside it, or Esc"),
        new DismissOption(DismissBehavior.EscOnly, "Esc only"),
    };

    /// <summary>
    /// The analytics and update services are optional, and every use of them is null-conditional.
    /// Settings must be loaded before the rows are built, because each row is given this view
    /// model.
    /// </summary>
    public SettingsViewModel(ISettingsStore store, ShortcutRegistrar registrar, ILanguagePackService packs, ILoginItemService loginItems, IAnalyticsService? analytics = null, IUpdates? updates = null)
    {
        _analytics = analytics;
        _updates = updates;
        _store = store;
        _registrar = registrar;
        _packs = packs;
        _loginItems = loginItems;
        Settings = store.Load();
        Shortcuts = new ObservableCollection<ShortcutRowViewModel>(
            Enum.GetValues<ShortcutAction>().Select(a => new ShortcutRowViewModel(this, a)));
        _registrar.Changed += OnRegistrarChanged;

        _loading = true;
        // Falls back to "de" when no source language is stored. The property has no setter, so the
        // source stays fixed for the life of this view model.
        DownloadSource = Settings.PreferredSourceLanguage ?? "de";
        TargetLanguage = Settings.TargetLanguage;
        ShowsTranslationPanel = Settings.ShowsTranslationPanel;
        DimOpacity = Settings.DimOpacity;
        DismissBehavior = Settings.DismissBehavior;
        SharesUsageStatistics = Settings.SharesUsageStatistics;
        ChecksForUpdatesAutomatically = Settings.ChecksForUpdatesAutomatically;
        _loading = false;
        LoginItemStatus = loginItems.Status;
        Refresh();
    }

    /// <summary>Source language of the offered pack, taken from the settings.</summary>
    public string DownloadSource { get; }

    /// <summary>Every supported language that is English or can be translated into from English.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<LanguageOption> TargetOptions { get; private set; } = Array.Empty<LanguageOption>();

    /// <summary>
    /// Assigning this outside loading runs OnTargetLanguageChanged, which saves the new language
    /// and re-queries pack status.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LanguagePairTitle))]
    public partial string TargetLanguage { get; set; }
    public string LanguagePairTitle => TranslationPlanner.DisplayName(DownloadSource) + " → " + TranslationPlanner.DisplayName(TargetLanguage);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(CanDownload))]
    public partial bool IsDownloaded { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(CanDownload))]
    public partial bool IsOffered { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(CanDownload))]
    public partial double? DownloadProgress { get; private set; }

    [ObservableProperty]
    public partial string? DownloadError { get; private set; }

    /// <summary>
    /// The checks run in priority order: an active download wins, then a same-language pair, then
    /// an unoffered pack. For example, progress 0.426 shows "Downloading… 43%", because F0 rounds.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (DownloadProgress is { } p)
                return $"Downloading… {p * 100:F0}%";
            if (TranslationPlanner.IsSameLanguage(DownloadSource, TargetLanguage))
                return "Same language: nothing to download";
            if (!IsOffered)
                return "Not offered";
            return IsDownloaded
                ? "Downloaded — works offline"
                : $"Not downloaded ({_packs.MissingMegabytes(DownloadSource, TargetLanguage)} MB from Mozilla)";
        }
    }

    /// <summary>
    /// False while a download is running (progress is non-null), which keeps a second download from
    /// starting.
    /// </summary>
    public bool CanDownload => IsOffered && !IsDownloaded && DownloadProgress is null;

    /// <summary>Fetches and installs the selected pack, driving <see cref="DownloadProgress"/>.
    /// A failure sets <see cref="DownloadError"/>.</summary>
    public async Task DownloadAsync()
    {
        // Returns early when the pack is unoffered, already downloaded, or already downloading.
        if (!CanDownload)
            return;
        _analytics?.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.LanguageDownload));
        DownloadError = null;
        // Setting progress to 0 before the first await turns CanDownload false at once, so a
        // repeated call returns at the guard.
        DownloadProgress = 0;
        try
        {
            // The callback ignores reports once DownloadProgress is null again, so a late report
            // cannot bring back a progress value after the download has finished.
            await _packs.DownloadAsync(DownloadSource, TargetLanguage, new Progress<double>(f =>
            {
                if (DownloadProgress is not null)
                    DownloadProgress = f;
            }));
        }
        catch (Exception ex)
        {
            // An exception that is not a ModelDownloadException is reported as
            // DownloadFailure.Failed.
            DownloadError = LanguageBarViewModel.FailureMessage(
                (ex as ModelDownloadException)?.Reason ?? DownloadFailure.Failed,
                DownloadSource, TargetLanguage);
        }
        // Runs after success and after failure alike, then re-reads whether the pack is now
        // installed.
        DownloadProgress = null;
        RefreshPackStatus();
    }

    private void RefreshPackStatus()
    {
        IsOffered = _packs.IsOffered(DownloadSource, TargetLanguage);
        IsDownloaded = _packs.IsDownloaded(DownloadSource, TargetLanguage);
        // Raised explicitly because the megabyte count inside StatusText can change even when
        // IsOffered and IsDownloaded keep their values, and no notification is raised for an
        // unchanged value.
        OnPropertyChanged(nameof(StatusText));
    }

    // MARK: - Translation panel, dimming, dismiss

    [ObservableProperty]
    public partial bool ShowsTranslationPanel { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DimPercentText))]
    public partial double DimOpacity { get; set; }

    /// <summary>
    /// Rounds to whole percent; for example, 0.25 shows "25%".
    /// </summary>
    public string DimPercentText => $"{Math.Round(DimOpacity * 100)}%";

    [ObservableProperty]
    public partial DismissBehavior DismissBehavior { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LaunchAtLogin), nameof(LoginItemNote))]
    public partial LoginItemStatus LoginItemStatus { get; private set; }

    /// <summary>The last attempt to change it failed.</summary>
    [ObservableProperty]
    public partial string? LoginItemError { get; private set; }

    public bool LaunchAtLogin => LoginItemStatus == LoginItemStatus.Enabled;

    /// <summary>The explanation to show under the toggle, or <c>null</c> when there is nothing
    /// worth saying.</summary>
    public string? LoginItemNote => LoginItemStatus switch
    {
        LoginItemStatus.TurnedOffBySystem => "Turned off in Settings › Apps › Startup. Turn Belvoto on there.",
        LoginItemStatus.Unavailable => "Not available for this copy of Belvoto.",
        _ => null,
    };

    /// <summary>Tries to register or remove the launcher, then reports back what actually happened
    /// rather than the request.</summary>
    public void SetLaunchAtLogin(bool enabled)
    {
        // Clears the previous error first, so an error shows only for this attempt.
        LoginItemError = null;
        try
        {
            _loginItems.SetEnabled(enabled);
        }
        catch (Exception)
        {
            LoginItemError = enabled
                ? "Belvoto could not be set to open at sign-in."
                : "Belvoto could not be removed from sign-in.";
        }
        // Re-read after both success and failure, so the toggle shows the service's actual state
        // rather than the requested one. The analytics value records the request.
        LoginItemStatus = _loginItems.Status;
        Record(AnalyticsEvent.Setting.LaunchAtLogin, enabled ? "on" : "off");
    }

    public void OpenStartupApps() => _loginItems.OpenSystemSettings();

    [ObservableProperty]
    public partial bool SharesUsageStatistics { get; set; }

    public bool CanCheckForUpdates => _updates?.IsAvailable == true;

    [ObservableProperty]
    public partial bool ChecksForUpdatesAutomatically { get; set; }

    [RelayCommand]
    private void CheckForUpdates() => _updates?.CheckForUpdates();

    /// <summary>Only changes made by the user, not values being loaded.</summary>
    private void Record(AnalyticsEvent.Setting setting, string value)
    {
        // Nothing is recorded while values are being loaded.
        if (!_loading)
            _analytics?.Capture(new AnalyticsEvent.SettingChanged(setting, value));
    }

    // MARK: - Shortcuts

    public void Refresh()
    {
        // Reloads from the store and re-seeds the panel, dimming and dismiss fields under
        // _loading, so those assignments do not save. A stored language that IsSameLanguage treats
        // as equal leaves the current TargetLanguage unchanged.
        var loaded = _store.Load();
        _loading = true;
        if (!TranslationPlanner.IsSameLanguage(TargetLanguage, loaded.TargetLanguage))
            TargetLanguage = loaded.TargetLanguage;
        ShowsTranslationPanel = loaded.ShowsTranslationPanel;
        DimOpacity = loaded.DimOpacity;
        DismissBehavior = loaded.DismissBehavior;
        _loading = false;
        Settings = loaded;
        LoginItemStatus = _loginItems.Status;

        // Built only once. It offers English itself plus every supported language that has an
        // English-source pack.
        if (TargetOptions.Count == 0) // Mozilla's manifest does not change while running.
            TargetOptions = LanguageMenu.TargetOptions(
                _packs.SupportedLanguages().Where(l =>
                    TranslationPlanner.IsSameLanguage(l, "en") || _packs.IsOffered("en", l)));
        // Runs here because the TargetLanguage hook skips the pack refresh while _loading is set.
        RefreshPackStatus();
    }

    /// <summary>Applies a change to the settings and persists it.</summary>
    private void Update(Func<AppSettings, AppSettings> change)
    {
        // Starts from a fresh Load rather than from Settings, so fields saved elsewhere since the
        // last load are kept and only the field this change sets is overwritten.
        Settings = change(_store.Load());
        _store.Save(Settings);
    }

    private void OnRegistrarChanged()
    {
        foreach (var row in Shortcuts)
            row.Refresh();
    }

    /// <summary>
    /// Unsubscribes, so that the registrar's event no longer points to this instance after the
    /// window closes.
    /// </summary>
    public void Dispose()
    {
        _registrar.Changed -= OnRegistrarChanged;
    }

    public AppSettings Settings { get; private set; }

    public string ShortcutsHeading => "Shortcuts";

    public ObservableCollection<ShortcutRowViewModel> Shortcuts { get; }

    /// <summary>
    /// Throws if no row matches the action, but the constructor creates one row for each
    /// ShortcutAction value.
    /// </summary>
    public ShortcutRowViewModel Row(ShortcutAction action) =>
        Shortcuts.First(r => r.Action == action);

    internal ShortcutRegistrar Registrar => _registrar;

    /// <summary>
    /// The updated settings are saved before they are passed to the registrar, so the registrar is
    /// given the same settings that were persisted.
    /// </summary>
    internal void Change(ShortcutAction action, Shortcut? shortcut)
    {
        Settings = _store.Load().WithShortcut(action, shortcut);
        _store.Save(Settings);
        _registrar.Apply(Settings);
    }

    /// <summary>
    /// Clears a DownloadError left over from the previous language and re-queries status for the
    /// new pair.
    /// </summary>
    partial void OnTargetLanguageChanged(string value)
    {
        if (_loading) return;
        Update(s => s with { TargetLanguage = value });
        Record(AnalyticsEvent.Setting.TargetLanguage, AnalyticsBuckets.Code(value));
        DownloadError = null;
        RefreshPackStatus();
    }
    partial void OnShowsTranslationPanelChanged(bool value) { if (!_loading) { Update(s => s with { ShowsTranslationPanel = value }); Record(AnalyticsEvent.Setting.TranslationPanel, value ? "on" : "off"); } }

    /// <summary>
    /// A value outside the range is replaced by its clamped value, and the reassignment runs this
    /// hook again. For example, a value above MaxDim becomes MaxDim, and only that second call
    /// saves. The early return stops the out-of-range value from being saved.
    /// </summary>
    partial void OnDimOpacityChanged(double value)
    {
        var clamped = Math.Clamp(value, MinDim, MaxDim);
        if (clamped != value) { DimOpacity = clamped; return; }
        if (!_loading) Update(s => s with { DimOpacity = value });
    }

    partial void OnDismissBehaviorChanged(DismissBehavior value) { if (!_loading) { Update(s => s with { DismissBehavior = value }); Record(AnalyticsEvent.Setting.Dismiss, value == DismissBehavior.EscOnly ? "escOnly" : "clickOutsideOrEsc"); } }
    /// <summary>
    /// Saves the choice, then turns the analytics service on or off to match it. This change is not
    /// recorded as a setting event.
    /// </summary>
    partial void OnSharesUsageStatisticsChanged(bool value)
    {
        if (_loading) return;
        Update(s => s with { SharesUsageStatistics = value });
        _analytics?.SetEnabled(value);
    }

    partial void OnChecksForUpdatesAutomaticallyChanged(bool value) { if (!_loading) Update(s => s with { ChecksForUpdatesAutomatically = value }); }
}
