using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belvoto.Core.ViewModels;

/// <summary>
/// The small chip under a translation that lets the reader switch language. Owns the
/// click-to-switch rule and the inline-download behaviour; holds no WPF —
/// measuring and painting live in the app.
/// </summary>
public sealed partial class LanguageBarViewModel : ObservableObject
{
    private readonly IAnalyticsService? _analytics;

    public const string DownloadedSectionTitle = "Downloaded";
    public const string OtherSectionTitle = "Download to use";

    /// <summary>Space the close (×) pill occupies at the chip's right, so its border is never
    /// hidden behind it (DIP). Shared with the platform's chip frame.</summary>
    public const double ReservedRightWidth = 66;

    private readonly ILanguagePackService _packs;
    private readonly Action<string> _onChooseTarget;
    private readonly Action<string> _onDownloadFailed;
    private bool _downloading;

    public LanguageBarViewModel(
        SelectionResult selection,
        string source,
        string target,
        ILanguagePackService packs,
        IAnalyticsService? analytics,
        Action<string> onChooseTarget,
        Action<string>? onDownloadFailed = null)
    {
        Selection = selection;
        Source = source;
        SourceName = TranslationPlanner.DisplayName(source);
        Target = target;
        _packs = packs;
        _analytics = analytics;
        _onChooseTarget = onChooseTarget;
        // Defaults to a no-op so the failure path can always call it without a null check.
        _onDownloadFailed = onDownloadFailed ?? (_ => { });
    }

    /// <summary>The text the chip is showing, kept so the chip can translate it in the new language.</summary>
    public SelectionResult Selection { get; }

    /// <summary>The shown text's language — what the label always says.</summary>
    public string Source { get; }

    public string SourceName { get; }

    /// <summary>The translation's destination — what the screen is written in.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TargetName))]
    public partial string Target { get; private set; }

    public string TargetName => TranslationPlanner.DisplayName(Target);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadedChoices))]
    [NotifyPropertyChangedFor(nameof(OtherChoices))]
    public partial IReadOnlyList<LanguageChoice> Choices { get; private set; } = Array.Empty<LanguageChoice>();

    /// <summary>Languages whose pack is already here — shown first.</summary>
    public IReadOnlyList<LanguageChoice> DownloadedChoices => Choices.Where(c => c.IsDownloaded).ToList();

    /// <summary>Languages this translation could reach, each needing a one-time download. May be empty.</summary>
    public IReadOnlyList<LanguageChoice> OtherChoices => Choices.Where(c => !c.IsDownloaded).ToList();

    /// <summary>Busy — a download, or a translation, in flight. No click takes effect while this is set.</summary>
    [ObservableProperty] public partial bool IsWorking { get; private set; }

    /// <summary>The pack being fetched, 0..1 — null when nothing is downloading, so the view can hide its bar.</summary>
    [ObservableProperty] public partial double? DownloadProgress { get; private set; }

    /// <summary>Written below the chip when a download fails; null while there is nothing to say.</summary>
    [ObservableProperty] public partial string? ErrorText { get; private set; }

    /// <summary>Builds the choice list from where the text came from and what is already downloaded.</summary>
    public void LoadChoices()
    {
        // Candidates the language packs can reach, decided by the graph — not a fixed list.
        List<string> reachable = _packs.SupportedLanguages().Where(l => _packs.IsOffered(Source, l)).ToList();
        // Only reachable languages are checked, so every downloaded choice is also a reachable
        // one.
        HashSet<string> downloaded = reachable.Where(l => _packs.IsDownloaded(Source, l)).ToHashSet();
        Choices = LanguageMenu.Choices(reachable, downloaded, Source);
    }

    /// <summary>
    /// Downloads the language the translation is written in and shows the screen in it. The label
    /// names text the reader owns; what they asked for is the other language, and it is the one
    /// they are waiting on. A no-op while the chip is busy.
    /// </summary>
    public Task DownloadCurrentTargetAsync(string? pairSource = null, string? pairTarget = null)
        => IsWorking ? Task.CompletedTask : DownloadAsync(pairSource ?? Source, pairTarget ?? Target);

    /// <summary>
    /// Picking a language already here is free — the screen swaps in place. Picking one that is
    /// not kicks off the download.
    /// A no-op while the chip is busy, so a second click can't start a second download or fire a
    /// second retranslation.
    /// </summary>
    public Task ChooseAsync(LanguageChoice choice)
    {
        if (IsWorking)
        {
            // A click while busy is dropped rather than queued, so one download or retranslation
            // runs at a time.
            return Task.CompletedTask;
        }

        // Re-picking the current language with its pack present changes nothing, so it neither
        // clears the error nor retranslates. A current language whose pack is missing still falls
        // through to a download.
        if (TranslationPlanner.IsSameLanguage(choice.Language, Target) && choice.IsDownloaded)
        {
            return Task.CompletedTask;
        }

        // A new choice replaces any message left from an earlier failed download.
        ErrorText = null;
        if (!choice.IsDownloaded)
        {
            // The download is always out of Source, the shown text's language, not out of the
            // current Target.
            return DownloadAsync(Source, choice.Language);
        }

        // The pack is already here: show the screen in that language at no cost, without making it
        // the default for Auto.
        Target = choice.Language;
        _onChooseTarget(choice.Language);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Downloads the pack, then shows the screen in the language the reader asked for (tapping
    /// a chip does both at once, touching no setting). One attempt only — no retry and no
    /// timer. The progress follows the
    /// engine but is ignored once the download has ended: a report can still be in flight as it
    /// finishes, and a bar that reappears afterwards is what made the chip look stuck.
    /// </summary>
    private async Task DownloadAsync(string pairSource, string wanted)
    {
        ErrorText = null;
        _analytics?.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.LanguageDownload));
        _downloading = true;
        IsWorking = true;
        // Starting at 0 rather than null shows the bar at once, before the engine's first report.
        DownloadProgress = 0;
        try
        {
            // `pairSource` is the translation's source, `wanted` the language fetched out of it.
            await _packs.DownloadAsync(pairSource, wanted, new Progress<double>(f =>
            {
                // Progress<T> posts reports asynchronously, so one can land after the download has
                // ended; the flag drops those late reports.
                if (_downloading)
                {
                    DownloadProgress = f;
                }
            }));
        }
        catch (Exception ex)
        {
            // The flag is cleared before the progress and busy state so a late progress report
            // arriving after the failure cannot bring the bar back.
            _downloading = false;
            DownloadProgress = null;
            // A failed download ends the busy state here, since no retranslation follows to clear
            // it.
            IsWorking = false;
            // Any exception other than ModelDownloadException is reported as the generic failure,
            // so the reader never sees a raw exception message.
            string text = FailureMessage(ex is ModelDownloadException { Reason: var reason } ? reason : DownloadFailure.Failed,
                                         pairSource, wanted);
            ErrorText = text;
            // Invoked after ErrorText is set, so the caller and the chip show the same text.
            _onDownloadFailed(text);
            return;
        }

        // Cleared before hiding the bar: a progress callback still queued when the download
        // completes sees the flag off and leaves DownloadProgress null.
        _downloading = false;
        DownloadProgress = null;
        LoadChoices();
        // Target is set only after LoadChoices, so the new language already appears among the
        // downloaded choices when the view reacts to the change. IsWorking is not cleared here; it
        // stays set until the platform calls SetWorking.
        Target = wanted;
        _onChooseTarget(wanted);
    }

    /// <summary>Names the failure plainly instead of echoing the exception message.</summary>
    public static string FailureMessage(DownloadFailure reason, string source, string target)
    {
        // For example, a source of "en" and target of "de" gives the display names joined by " →
        // ", and every message starts with that pair.
        string pair = TranslationPlanner.DisplayName(source) + " → " + TranslationPlanner.DisplayName(target);
        return reason switch
        {
            DownloadFailure.Offline => pair + " was not downloaded: there is no internet connection. You can try again.",
            DownloadFailure.NotFoundAtSource => pair + " could not be downloaded: Mozilla's server no longer has this model. A newer Belvoto will have it.",
            DownloadFailure.HashMismatch => pair + " arrived damaged and was not installed. You can try again.",
            DownloadFailure.DiskFull => pair + " was not downloaded: the disk is full.",
            _ => pair + " was not downloaded. You can try again.",
        };
    }

    /// <summary>The platform's view marks the chip busy while its own translation is running too.</summary>
    public void SetWorking(bool working) => IsWorking = working || _downloading;

    /// <summary>Where a chip of the measured size sits under the pill, clamped to its screen (DIP).</summary>
    public DipRect Frame(double width, double height, double scale)
    {
        MonitorInfo monitor = Selection.Monitor;
        return PanelLayout.LanguageBarFrame(
            width, height,
            Geometry.ToLocalDips(Selection.Rect, monitor, scale),
            PanelLayout.BelowPill(Geometry.ToLocalDips(monitor.WorkArea, monitor, scale)),
            ReservedRightWidth, 6);
    }
}
