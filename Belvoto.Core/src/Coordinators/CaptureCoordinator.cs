using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belvoto.Core.Coordinators;

/// <summary>
///     When text should be translated, and what the user sees.
/// </summary>
/// <remarks>
///     A run moves through <see cref="State" />: Idle->Selecting (overlays shown over a frozen still of every
///     monitor)->Capturing->Recognizing->Translating->ShowingResult, or an Error state. Changing the target
///     language re-translates the text already read, without reading it again.
/// </remarks>
public sealed partial class CaptureCoordinator(
    IHotkeyService hotkeys,
    IAppLog log,
    ISelectionPresenter presenter,
    IMonitorService monitors,
    IWindowListService windowList,
    ISettingsStore settingsStore,
    IScreenCaptureService capture,
    IOcrService ocr,
    ITranslationEngine translator,
    ILanguageDetector detector,
    ILanguagePackService languagePacks,
    ITextMeasurer measurer,
    IClipboardService clipboard,
    bool showOcrBoxes = false,
    PillViewModel? pill = null,
    ITranslationHistoryService? history = null,
    IAnalyticsService? analytics = null) : ObservableObject
{
    /// <summary>What the popup shows when the selection holds no text.</summary>
    public const string NoTextMessage = "No text found";

    /// <summary>What the popup shows when the OCR engine failed on the crop.</summary>
    public const string RecognitionFailedMessage = "Text could not be read\nPlease try again.";

    /// <summary>The progress line while the text is being read.</summary>
    public const string ReadingProgress = "Reading text…";

    /// <summary>The progress line while the text is being translated.</summary>
    public const string TranslatingProgress = "Translating…";

    private int _runId;

    /// <summary>What the popup shows when the crop captured as black.</summary>
    public const string NothingReadableMessage = "Nothing readable here\nThis area captures as black, as protected video and some secure windows do, so there is no text to read.";

    /// <summary>What the popup shows when the selected area could not be taken from the screen.</summary>
    public const string CaptureFailedMessage = "The screen could not be captured\nPlease try again.";

    private IReadOnlyDictionary<string, StillImage> _stills = new Dictionary<string, StillImage>();
    private bool _started;
    private List<SelectionViewModel> _overlays = new();
    private IReadOnlyList<WindowInfo> _windows = [];
    private AppSettings _settings = new();
    private bool _isWindowMode;
    private TranslationPanelViewModel? _panel;
    private LanguageBarViewModel? _languageBar;
    private Task? _detectorWarmUp;
    private AnalyticsEvent.Trigger _runTrigger;
    private DateTime _runStart = DateTime.UtcNow;
    private ResultOverlayViewModel? _result;
    private IReadOnlyList<DipRect> _rects = [];
    private IReadOnlyList<(RgbColor Background, RgbColor Foreground, TextAlignmentHint Alignment)> _looks = [];
    private DipRect _selectionDips;

    /// <summary>The popup's title when the selected text is already in the target language.</summary>
    public const string NothingToTranslateTitle = "Nothing to translate";

    [ObservableProperty] public partial CaptureState State { get; private set; } = CaptureState.Idle;

    /// <summary>The last completed selection, which "Translate again" repeats. Kept for translating.</summary>
    public SelectionResult? LastSelection { get; private set; }

    /// <summary>The crop that was OCR'd, for showing translations over it.</summary>
    public StillImage? CurrentCrop { get; private set; }

    /// <summary>The text as it was read, for testing and for a future result view.</summary>
    public IReadOnlyList<TextBlock> CurrentBlocks { get; private set; } = [];

    /// <summary>
    ///     Why the last run found no text: <see cref="NothingReadableMessage" /> when the crop is black,
    ///     otherwise <see cref="NoTextMessage" />. Cleared when the run ends or is expanded.
    /// </summary>
    public string? EmptyResult { get; private set; }

    /// <summary>The translations, same order as <see cref="CurrentBlocks" />.</summary>
    public IReadOnlyList<TranslatedBlock> CurrentTranslation { get; private set; } = [];

    /// <summary>The current run's translation popup, while one is open.</summary>
    public TranslationPanelViewModel? Panel => _panel;

    /// <summary>
    ///     The boxes drawn over the selected area, once the run has sampled their look — absent until then.
    /// </summary>
    public ResultOverlayViewModel? Result => _result;

    /// <summary>The language bar's model, once the run has found its source language.</summary>
    public LanguageBarViewModel? LanguageBar => _languageBar;

    /// <summary>
    ///     The in-flight read-and-translate run, for tests that need to wait on the asynchronous
    ///     completion.
    /// </summary>
    public Task CurrentRun { get; private set; } = Task.CompletedTask;

    /// <summary>The monitor overlays the current run owns, empty when idle.</summary>
    public IReadOnlyList<SelectionViewModel> Overlays => _overlays;

    /// <summary>Begin listening for the shortcuts. Safe to call more than once.</summary>
    public void Start()
    {
        // A second Start would subscribe the handlers twice and run every shortcut twice, so it
        // returns early.
        if (_started)
        {
            return;
        }

        _started = true;
        hotkeys.Pressed += OnShortcut;
        // A monitor added or removed, or a display layout change, while a translation is on screen
        // leaves the overlays spanning a layout that no longer matches the screen — cancel rather
        // than reach the missing-screen state.
        monitors.DisplaysChanged += OnDisplaysChanged;
        monitors.SessionInterrupted += OnSessionInterrupted;
        WarmDetector();
        log.Info("coordinator", "started");
    }

    private void OnShortcut(ShortcutAction action)
    {
        log.Info("coordinator", $"shortcut pressed: {action}");
        switch (action)
        {
            case ShortcutAction.TranslateRegion:
                StartSelection();
                break;
            case ShortcutAction.TranslateWindow:
                StartFrontWindow();
                break;
            default:
                TranslateAgain();
                break;
        }
    }

    private void OnDisplaysChanged()
    {
        log.Info("coordinator", "display layout changed: " + string.Join("; ", monitors.Monitors()));
        if (State == CaptureState.Idle)
        {
            return;
        }

        log.Info("coordinator", "cancelling the run: the display layout changed");
        Cancel();
    }

    private void OnSessionInterrupted(string reason)
    {
        if (State == CaptureState.Idle)
        {
            return;
        }

        log.Info("coordinator", "cancelling the run: " + reason);
        Cancel();
    }

    /// <summary>
    ///     Warm everything a run needs, then open overlays on every monitor for a drag.
    /// </summary>
    public void StartSelection()
    {
        if (!IsIdle())
        {
            return;
        }

        _runTrigger = AnalyticsEvent.Trigger.Area;
        Prewarm();
        ShowOverlays();
    }

    /// <summary>
    ///     Warm the OCR engine, the language detector and the translation engine while the user selects,
    ///     so the first run does not pay for it.
    /// </summary>
    private void Prewarm()
    {
        ocr.PrewarmAsync();
        WarmDetector();
        var settings = settingsStore.Load();
        translator.PrewarmAsync(settings.PreferredSourceLanguage, settings.TargetLanguage);
    }

    /// <summary>
    ///     Load the language-ID model on its own thread at below-normal priority, off the UI thread and off
    ///     the thread pool. Every caller waits on the same task; a failure is logged.
    /// </summary>
    private Task WarmDetector()
    {
        // The task is created once and cached, so Start, every Prewarm and every translation share
        // a single model load.
        return _detectorWarmUp ??= Task.Factory.StartNew(() =>
        {
            var thread = Thread.CurrentThread;
            var priority = thread.Priority;
            thread.Priority = ThreadPriority.BelowNormal;
            var started = DateTime.UtcNow;
            try
            {
                detector.Identify("Belvoto"); // loads the model
                log.Info("language", $"language detection loaded in {(DateTime.UtcNow - started).TotalMilliseconds:F0} ms");
            }
            catch (Exception ex)
            {
                log.Error("language", "language detection failed to load", ex);
            }
            finally
            {
                // The thread's priority is restored in finally, so it comes back even when loading
                // the model throws.
                thread.Priority = priority;
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    ///     The single-shortcut path: the front window, where one fits a monitor, and otherwise the whole
    ///     monitor under the pointer — never a drag.
    /// </summary>
    public void StartFrontWindow()
    {
        if (!IsIdle())
        {
            return;
        }

        _runTrigger = AnalyticsEvent.Trigger.FrontWindow;
        Prewarm();
        ShowOverlays();
        var front = WindowPicking.FrontWindow(_windows);
        if (front is not null)
        {
            var monitor = Geometry.MonitorFor(front.Bounds, _overlays.Select(o => o.Monitor).ToList());
            var window = monitor is null ? null : Geometry.WindowSelection(front.Bounds, monitor);
            if (window is { } region)
            {
                // MonitorFor picked this monitor out of the overlays' own monitors, so First is
                // expected to find its overlay.
                _overlays.First(o => o.Monitor == monitor).ShowSelection(region);
                log.Info("coordinator", $"front window {front.ClassName} {front.Bounds} → {region} on {monitor!.Device}");
                SelectionFinished(new SelectionOutcome.Selected(new SelectionResult(monitor, region)));
                return;
            }
        }

        // No usable front window: the whole monitor under the pointer.
        var under = Geometry.MonitorAt(monitors.PointerPosition(), _overlays.Select(o => o.Monitor).ToList());
        // If the pointer is on no known monitor, the first overlay is used; with no overlays at
        // all (setup failed) the shortcut does nothing.
        var overlay = _overlays.FirstOrDefault(o => o.Monitor == under) ?? _overlays.FirstOrDefault();
        if (overlay is null)
        {
            return;
        }

        overlay.ShowSelection(overlay.Monitor.Bounds);
        log.Info("coordinator", "no front window: the whole monitor under the pointer");
        SelectionFinished(new SelectionOutcome.Selected(new SelectionResult(overlay.Monitor, overlay.Monitor.Bounds)));
    }

    /// <summary>
    ///     Repeat the last completed selection without dragging again. Falls back to overlays when
    ///     there is nothing to repeat (there was none, or its monitor is no longer connected).
    /// </summary>
    public void TranslateAgain()
    {
        if (!IsIdle())
        {
            return;
        }

        _runTrigger = AnalyticsEvent.Trigger.Again;
        Prewarm();
        ShowOverlays();
        // ShowOverlays ends the run on a setup failure; in that case the state is no longer
        // Selecting and there is nothing to repeat.
        if (State != CaptureState.Selecting)
        {
            return;
        }

        var last = LastSelection;
        var overlay = last is null ? null : _overlays.FirstOrDefault(o => o.Monitor == last.Monitor);
        if (overlay is null)
        {
            log.Info("coordinator", "no earlier selection on a connected monitor; drag one");
            // The trigger is switched to Area because the run now goes on as an ordinary drag.
            _runTrigger = AnalyticsEvent.Trigger.Area;
            return;
        }

        overlay.ShowSelection(last!.Rect);
        log.Info("coordinator", $"translating the same region again: {last.Rect} on {last.Monitor.Device}");
        SelectionFinished(new SelectionOutcome.Selected(last));
    }

    /// <summary>Turn window-snapping on or off mid-drag, and retarget the hints on every monitor.</summary>
    public void ToggleWindowMode()
    {
        if (State != CaptureState.Selecting)
        {
            return;
        }

        _isWindowMode = !_isWindowMode;
        log.Info("coordinator", "window mode " + (_isWindowMode ? "on" : "off"));
        if (_isWindowMode)
        {
            analytics?.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.WindowMode));
        }

        pill?.ShowStatus(_isWindowMode ? new PillStatus.PickingWindow() : new PillStatus.Selecting(), PointerMonitor());
        foreach (var overlay in _overlays)
        {
            overlay.SetWindowMode(_isWindowMode);
        }
    }

    /// <summary>Close any overlays and return to Idle. Safe at any state.</summary>
    public void Cancel()
    {
        if (State == CaptureState.Idle)
        {
            return;
        }

        _overlays = [];
        _windows = [];
        // Stills and run views are dropped before the id bump and state change, so no reference to
        // the frozen screen outlives the run.
        _stills = new Dictionary<string, StillImage>();
        CurrentCrop = null;
        CurrentBlocks = [];
        CurrentTranslation = [];
        EmptyResult = null;
        _panel = null;
        _languageBar = null;
        _result = null;
        _rects = [];
        _looks = [];
        _hasTranslations = false;
        // Bumping the id makes every awaiting step of the current run see itself as stale.
        ++_runId;
        presenter.HideOverlays();
        Transition(CaptureState.Idle);
    }

    private bool IsIdle()
    {
        if (State == CaptureState.Idle)
        {
            return true;
        }

        log.Info("coordinator", "ignored: a run is on screen (" + State.LogName + ")");
        return false;
    }

    private void ShowOverlays()
    {
        // A failure while setting up the overlays ends the run instead of propagating through the
        // shortcut handler: whatever windows were created are closed, the run returns to Idle, and the
        // shortcuts stay live for the next attempt.
        try
        {
            ShowOverlaysCore();
        }
        catch (Exception ex)
        {
            log.Error("coordinator", "showing the run windows failed; ending the run", ex);
            try
            {
                Cancel(); // closes whatever of the run's windows were created before it failed
            }
            catch (Exception closeError)
            {
                log.Error("coordinator", "closing the run windows failed too", closeError);
            }

            // If Cancel itself threw before its transition, the state is forced to Idle here so
            // the next shortcut is not ignored.
            if (State != CaptureState.Idle)
            {
                Transition(CaptureState.Idle);
            }
        }
    }

    private void ShowOverlaysCore()
    {
        _settings = settingsStore.Load();
        var screens = monitors.Monitors();
        _windows = windowList.VisibleWindows();
        log.Info("coordinator", $"monitors: {string.Join("; ", screens)}; windows on screen {_windows.Count}, foreground app's {_windows.Count(w => w.IsForegroundApp)}");
        _isWindowMode = false;
        // The state moves to Selecting before the freeze, so a display change or session
        // interruption during capture cancels this run.
        Transition(CaptureState.Selecting);
        // One still per monitor, taken before the overlays appear: the selection drags over this frozen
        // picture, and what is translated is read back out of the same picture the user selected.
        var frozen = DateTime.UtcNow;
        try
        {
            // The stills are taken before the overlays are shown, so the dimmed overlays never
            // appear in the frozen picture.
            _stills = capture.CaptureAll(screens);
            log.Info("capture", $"froze {_stills.Count} monitor(s) in {(DateTime.UtcNow - frozen).TotalMilliseconds:F0} ms: " + string.Join("; ", _stills.Select(kv => $"{kv.Key} {kv.Value.Width}x{kv.Value.Height}")));
        }
        catch (CaptureException ex)
        {
            log.Error("capture", $"freeze capture failed ({ex.Reason})", ex);
            // A failed freeze still shows the overlays; the missing still is reported only when a
            // selection is read and no still is found for its monitor.
            _stills = new Dictionary<string, StillImage>();
        }

        var dismissOutside = _settings.DismissBehavior == DismissBehavior.ClickOutsideOrEsc;
        var overlays = new List<SelectionViewModel>();
        foreach (var monitor in screens)
        {
            var windows = _windows
                .Select(w => w.Bounds)
                .Where(b => !b.Intersect(monitor.Bounds).IsEmpty)
                .ToList();
            // self is assigned after the constructor returns, so the callbacks test it for null in
            // case one fires during construction.
            SelectionViewModel? self = null;
            self = new SelectionViewModel(monitor, outcome =>
            {
                // A stale callback from closed overlays must not start a run on its own.
                if (self is not null && _overlays.Contains(self))
                {
                    SelectionFinished(outcome);
                }
            }, _settings.DimOpacity, dismissOutside,
               windows,
               () =>
               {
                   if (self is not null && _overlays.Contains(self))
                   {
                       Cancel();
                   }
               }, () =>
               {
                   if (self is not null && _overlays.Contains(self))
                   {
                       Cancel();
                   }
               }, () =>
               {
                   if (self is not null && _overlays.Contains(self))
                   {
                       ToggleWindowMode();
                   }
               },
               _stills.GetValueOrDefault(monitor.Device),
               peeking =>
               {
                   if (self is not null && _overlays.Contains(self))
                   {
                       _result?.SetPeeking(peeking);
                       if (peeking)
                       {
                           analytics?.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.Peek));
                       }

                       log.Info("coordinator", "peek " + (peeking ? "on" : "off"));
                   }
               },
               () =>
               {
                   if (self is not null && _overlays.Contains(self))
                   {
                       TranslateExpanded();
                   }
               },
               () =>
               {
                   if (self is not null && _overlays.Contains(self))
                   {
                       CopyTranslations();
                   }
               });
            overlays.Add(self);
        }

        _overlays = overlays;
        // Start every overlay from where the pointer already is, before the first move.
        var pointer = monitors.PointerPosition();
        foreach (var overlay in _overlays)
        {
            overlay.PointerAppeared(pointer);
        }

        presenter.ShowOverlays(_overlays);
    }

    private void SelectionFinished(SelectionOutcome outcome)
    {
        // A late drag arriving after the run was cancelled or has already moved on is ignored.
        if (State != CaptureState.Selecting)
        {
            return;
        }

        switch (outcome)
        {
            case SelectionOutcome.Cancelled:
                Cancel();
                return;
            case SelectionOutcome.Selected(var result):
                LastSelection = result;
                _runStart = DateTime.UtcNow;
                // A drag made with window snapping on is counted as a Window run rather than an
                // Area run.
                if (_runTrigger == AnalyticsEvent.Trigger.Area && _isWindowMode)
                {
                    _runTrigger = AnalyticsEvent.Trigger.Window;
                }

                foreach (var overlay in _overlays)
                {
                    overlay.ShowFinished();
                }

                log.Info("coordinator", $"selected {result.Rect} on {result.Monitor.Device} ({result.Monitor.Dpi} DPI), still rect {result.RectInStill}{(_isWindowMode ? ", window mode" : "")}");
                Transition(CaptureState.Capturing);
                // The popup opens right away when the settings ask for it; otherwise the overlay shows a
                // working indicator until the result is ready.
                if (_settings.ShowsTranslationPanel)
                {
                    OpenPanel(result);
                }
                else
                {
                    OverlayFor(result)?.ShowWorkingIndicator();
                }

                ReadFromStill(result);
                break;
        }
    }

    /// <summary>
    ///     Crop what the user selected out of the still and start reading it.
    /// </summary>
    private void ReadFromStill(SelectionResult result)
    {
        // Stills are keyed by monitor device; a monitor whose freeze failed has no entry and ends
        // in the capture failure.
        if (!_stills.TryGetValue(result.Monitor.Device, out var still))
        {
            log.Error("capture", "no still for " + result.Monitor.Device);
            Fail(CaptureFailedMessage, AnalyticsEvent.FailureReason.Capture);
            return;
        }

        // A null crop means the selection falls outside the still, for instance when the still is
        // smaller than the selection expects.
        CurrentCrop = still.Crop(result.RectInStill);
        if (CurrentCrop is null)
        {
            log.Error("capture", $"selection {result.RectInStill} is outside the still {still.Width}x{still.Height}");
            Fail(CaptureFailedMessage, AnalyticsEvent.FailureReason.Capture);
            return;
        }

        log.Info("capture", $"crop {CurrentCrop.Width}x{CurrentCrop.Height} px from the still");

        // The run id is bumped here, so every result of an earlier run now fails its runId check
        // and is dropped; every awaiting step compares its captured id against _runId before
        // touching state.
        CurrentRun = RecognizeAsync(CurrentCrop, ++_runId);
    }

    private async Task RecognizeAsync(StillImage crop, int runId)
    {
        Transition(CaptureState.Recognizing);
        var started = DateTime.UtcNow;
        IReadOnlyList<TextLine> lines, usable;
        try
        {
            // A crop larger than the engine takes is read shrunk to fit (see Geometry.OcrPixelSize); the
            // boxes are scaled back to the crop.
            if (Geometry.OcrPixelSize(crop.Width, crop.Height) is var (readWidth, readHeight))
            {
                // The factor maps boxes from the shrunk image back to crop pixels, e.g. a 4000 px
                // wide crop read at 2000 px gives 2.0, so a box at X 100 lands at X 200.
                var factor = (double)crop.Width / readWidth;
                log.Info("ocr", $"crop {crop.Width}x{crop.Height} read at {readWidth}x{readHeight}");
                lines = (await ocr.RecognizeAsync(crop.Downscale(readWidth, readHeight)))
                    .Select(l => l with { Box = new ImageBox(l.Box.X * factor, l.Box.Y * factor, l.Box.Width * factor, l.Box.Height * factor) })
                    .ToList();
            }
            else if (LastSelection is { } last && Geometry.OcrUpscaledSize(crop.Width, crop.Height, last.Monitor.Dpi) is var (width, height))
            {
                // Small text is read from an enlarged copy (see Geometry.OcrUpscaledSize); the boxes are
                // scaled back to the crop.
                var factor = (double)crop.Width / width;
                log.Info("ocr", $"crop {crop.Width}x{crop.Height} at {last.Monitor.Dpi} DPI read enlarged to {width}x{height}");
                // The enlarged copy is read and its boxes are shrunk back by the same width ratio,
                // which is below 1 here.
                var enlarged = crop.Upscale(width, height);
                lines = (await ocr.RecognizeAsync(enlarged))
                    .Select(l => l with { Box = new ImageBox(l.Box.X * factor, l.Box.Y * factor, l.Box.Width * factor, l.Box.Height * factor) })
                    .ToList();
            }
            else
            {
                lines = await ocr.RecognizeAsync(crop);
            }
        }
        catch (Exception ex)
        {
            // An exception from a run that already ended is swallowed without logging, so a
            // cancelled run never shows an error over the next one.
            if (runId != _runId)
            {
                return;
            }

            log.Error("ocr", "recognition failed", ex);
            Fail(RecognitionFailedMessage, AnalyticsEvent.FailureReason.Recognition);
            return;
        }

        // Cancel, expansion and a target change all bump _runId while recognition is awaited; a
        // mismatch means this result belongs to an ended run and must not touch the current views.
        if (runId != _runId)
        {
            log.Info("ocr", "result of an ended run ignored");
            return;
        }

        // Unusable lines (see TextBlockGrouper.UsableLines) are dropped before a block's bounds decide
        // where anything draws.
        usable = TextBlockGrouper.UsableLines(BoxNormalizer.Normalize(crop, lines));
        CurrentBlocks = TextBlockGrouper.Group(usable);
        if (showOcrBoxes && LastSelection is { } selection)
        {
            ShowOcrBoxes(selection, usable);
        }

        log.Info("ocr", $"{lines.Count} lines read, {usable.Count} usable, {CurrentBlocks.Count} paragraphs in {(DateTime.UtcNow - started).TotalMilliseconds:F0} ms");
        if (CurrentBlocks.Count == 0)
        {
            // A black crop is an error state with its own message and failure count, while an
            // ordinary empty result stays a ShowingResult with an empty popup.
            var black = CaptureInspection.IsNearlyBlack(crop);
            EmptyResult = black ? NothingReadableMessage : NoTextMessage;
            log.Info("ocr", black ? "no text; the crop is black: nothing readable" : "no text found");
            if (black)
            {
                RecordTranslation(AnalyticsEvent.Outcome.NothingReadable, null, 0, _settings.TargetLanguage);
                Fail(NothingReadableMessage);
            }
            else
            {
                RecordTranslation(AnalyticsEvent.Outcome.NoText, null, 0, _settings.TargetLanguage);
                // The flag is cleared before the transition so that Transition picks the
                // None phase and the pill is hidden rather than showing Translated.
                _hasTranslations = false;
                Transition(CaptureState.ShowingResult);
                if (LastSelection is { } found)
                {
                    OverlayFor(found)?.HideWorkingIndicator();
                }

                (_panel ?? OpenPanel()).ShowResult([]);
            }

            return;
        }

        await TranslateAsync(CurrentBlocks, runId, started);
    }

    private async Task TranslateAsync(IReadOnlyList<TextBlock> blocks, int runId, DateTime started)
    {
        Transition(CaptureState.Translating);
        _panel?.ShowProgress(TranslatingProgress);
        _languageBar?.SetWorking(true);
        var target = _settings.TargetLanguage;
        var texts = blocks.Select(b => b.Text).ToList();
        var crop = CurrentCrop;
        TranslationPlanner.Plan plan;
        string? mainSource;
        try
        {
            // Detection waits until the detector has loaded.
            await WarmDetector();
            (plan, mainSource) = await Task.Run(() => PlanTranslation(texts, target));
            // The boxes' look depends only on the image, so it is sampled once per run, off the UI thread.
            if (_result is null && crop is not null)
            {
                // Looks are sampled only on the first translation of a run; a target-language
                // change keeps _result and _looks, so the boxes keep their colours and only their
                // text changes.
                if (LastSelection is { } selection && _looks.Count == 0)
                {
                    var sampled = await Task.Run(() => blocks.Select(b => Look(crop, b)).ToList());
                    // Sampling is awaited, so the run id is checked again before the placeholders
                    // are drawn for a run that may have ended.
                    if (runId != _runId)
                    {
                        return;
                    }

                    ShowPlaceholders(selection, blocks, sampled);
                }
            }
        }
        catch (Exception ex)
        {
            if (runId != _runId)
            {
                return;
            }

            log.Error("language", "planning the translation failed", ex);
            _languageBar?.SetWorking(false);
            _result?.ShowTranslations([]);
            Fail(Message(new TranslationException(TranslationFailure.Failed, ex.Message)), AnalyticsEvent.FailureReason.TranslationFailed);
            return;
        }

        // Planning may finish after the run ended even without an exception; nothing may be shown
        // for it.
        if (runId != _runId)
        {
            return;
        }

        var planned = DateTime.UtcNow;
        var results = new List<IReadOnlyList<string>>();
        var failed = new HashSet<int>();
        TranslationException? firstError = null;
        for (var i = 0; i < plan.Batches.Count; i++)
        {
            var batch = plan.Batches[i];
            var batchTexts = batch.Indices.Select(idx => texts[idx]).ToList();
            try
            {
                // Batches run one after another, and each result is added at index i, so results
                // line up with plan.Batches for Merge.
                results.Add(await translator.TranslateAsync(batchTexts, batch.Source, target));
            }
            catch (Exception ex)
            {
                // One batch per source language, so one bad language does not take down the others.
                var error = ex as TranslationException ?? new TranslationException(TranslationFailure.Failed, ex.Message, batch.Source, target, ex);
                log.Error("translate", $"batch from {batch.Source} failed ({error.Reason}): {error.Message}");
                firstError ??= error;
                failed.Add(i);
                // The untranslated source texts stand in for this batch so Merge still gets one
                // list per batch; the failed set marks them as not translated.
                results.Add(batchTexts); // shown in the source text, but only inside a visible result
            }

            // The check runs after every batch, so a cancel during a long multi-batch run stops at
            // the next batch boundary.
            if (runId != _runId)
            {
                // The user cancelled or started over while a result was in flight.
                log.Info("translate", "translation of an ended run ignored");
                return;
            }
        }

        // Only a total failure becomes an error; if any batch succeeded, the failed batches show
        // as untranslated text inside a normal result.
        if (firstError is not null && failed.Count == plan.Batches.Count)
        {
            // Nothing translated at all (common for a pair whose language model is not downloaded):
            // show the reason instead of the source text in result boxes.
            _languageBar?.SetWorking(false);
            // The boxes are emptied so the placeholders do not stay on screen behind the error.
            _result?.ShowTranslations([]);
            Fail(Message(firstError), FailureReason(firstError));
            // The language bar is shown before the download offer, because OfferDownloadIfMissing
            // needs _languageBar to be set and returns early without it.
            ShowLanguageBar(mainSource);
            OfferDownloadIfMissing(firstError);
            return;
        }

        try
        {
            var merged = TranslationPlanner.Merge(texts, plan, results, failed);
            // Zip assumes Merge returns one entry per block in block order; a shorter list would
            // silently drop trailing blocks.
            CurrentTranslation = blocks.Zip(merged, (block, m) => new TranslatedBlock(block, m.Text, m.WasTranslated)).ToList();
            var ready = DateTime.UtcNow;
            log.Info("translate", $"translated {merged.Count(m => m.WasTranslated)} of {blocks.Count} paragraphs in {plan.Batches.Count} batches " +
                                  $"from {string.Join(", ", plan.Batches.Select(x => x.Source))} into {target}; " +
                                  $"detection {(planned - started).TotalMilliseconds:F0} ms (from the read's start), translation {(ready - planned).TotalMilliseconds:F0} ms");
            Present(CurrentTranslation, mainSource, target);
        }
        catch (Exception ex)
        {
            log.Error("translate", "showing the translation failed", ex);
            _result?.ShowTranslations([]);
            Fail(Message(new TranslationException(TranslationFailure.Failed, ex.Message)), AnalyticsEvent.FailureReason.TranslationFailed);
        }
    }

    /// <summary>Raised when a run shows at least one translated block.</summary>
    public event Action? Translated;

    /// <summary>The area a block's translation covers: its text box joined with its ink box.</summary>
    public static ImageBox PatchBox(TextBlock block) => block.Box.Union(block.InkBox);

    private (TranslationPlanner.Plan Plan, string? MainSource) PlanTranslation(IReadOnlyList<string> texts, string target)
    {
        var main = detector.Identify(string.Join("\n", texts));
        var guesses = texts.Select(detector.Identify).ToList();
        var plan = TranslationPlanner.MakePlan(texts, guesses, main, target, _settings.PreferredSourceLanguage);
        return (plan, TranslationPlanner.MainSource(plan, texts, main));
    }

    /// <summary>
    ///     Pick the drawing look for one block on a worker: the background and foreground colours sampled
    ///     around its patch box, and the alignment of its lines.
    /// </summary>
    private static (RgbColor Background, RgbColor Foreground, TextAlignmentHint Alignment) Look(StillImage crop, TextBlock block)
    {
        var patch = PatchBox(block);
        var background = BlockStyler.BackgroundColor(crop, patch);
        return (background, BlockStyler.ForegroundColor(crop, patch, background), BlockStyler.Alignment(block.Lines));
    }

    private void ShowPlaceholders(
        SelectionResult selection,
        IReadOnlyList<TextBlock> blocks,
        IReadOnlyList<(RgbColor Background, RgbColor Foreground, TextAlignmentHint Alignment)> looks)
    {
        var overlay = OverlayFor(selection);
        var scale = overlay?.Scale ?? selection.Monitor.Scale;
        _selectionDips = Geometry.ToLocalDips(selection.Rect, selection.Monitor, scale);
        _rects = blocks.Select(b => Geometry.CropBoxToLocalDips(PatchBox(b), selection, scale)).ToList();
        _looks = looks;
        // The result overlay gets one rectangle per block in block order; StyledBlocks relies on
        // _rects and _looks keeping that same order and count.
        _result = new ResultOverlayViewModel(_rects.Zip(looks, (r, l) => (r, l.Background, l.Foreground)).ToList());
        overlay?.ShowResult(_result);
    }

    private IReadOnlyList<StyledBlock?> StyledBlocks(IReadOnlyList<TranslatedBlock> translated)
    {
        // A count mismatch means the rectangles belong to other blocks, so nothing is drawn rather
        // than pairing text with the wrong box.
        if (_rects.Count != translated.Count)
        {
            return [];
        }

        // Font sizes start from the block's own line height, in DIPs at the overlay's scale.
        var scale = LastSelection is { } sel ? OverlayFor(sel)?.Scale ?? sel.Monitor.Scale : 1;
        return translated.Select((item, i) =>
        {
            // Untranslated blocks yield null, so source-language text is never drawn over itself;
            // the list keeps its positions.
            if (!item.WasTranslated)
            {
                return null;
            }

            var rightToLeft = TextDirection.IsRightToLeft(item.Text);
            var alignment = _looks[i].Alignment;
            var fit = BlockStyler.FitText(item.Text, _rects[i],
                                          TextBlockGrouper.MedianHeight(item.Block.Lines) / scale,
                                          _rects.Where((_, j) => j != i).ToList(), _selectionDips, measurer.Measure, item.Block.Lines.Count == 1, alignment);
            return new StyledBlock(fit.Rect, item.Text, _looks[i].Background, _looks[i].Foreground, fit.FontSize, alignment, fit.IsTruncated, rightToLeft);
        }).ToList();
    }

    /// <summary>
    ///     Put the translation on the clipboard as plain text — once copying succeeded, the
    ///     result view says "Copied", returns to its ordinary state after a while, and stays where it is
    ///     (a copy confirms; it does not dismiss).
    /// </summary>
    public void CopyTranslations()
    {
        if (State != CaptureState.ShowingResult || CurrentTranslation.Count == 0)
        {
            return;
        }

        var copied = clipboard.Copy(string.Join("\n\n", CurrentTranslation.Select(t => t.Text)));
        log.Info("coordinator", copied ? $"copied {CurrentTranslation.Count} paragraphs" : "copying failed: the clipboard was busy");
        if (copied)
        {
            analytics?.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.Copy));
        }

        if (copied)
        {
            _panel?.ShowCopied();
        }
    }

    /// <summary>
    ///     Redo the run over the whole window or monitor the selection came from. No-op unless a result or
    ///     an error is showing, or when the overlay offers nothing to expand to.
    /// </summary>
    public void TranslateExpanded()
    {
        if ((State != CaptureState.ShowingResult && !State.IsError) || LastSelection is not { } selection)
        {
            return;
        }

        var overlay = OverlayFor(selection);
        if (overlay is null)
        {
            return;
        }

        var asked = overlay.ExpandsToWindow;
        if (overlay.SelectExpansion() is not { } expanded)
        {
            return;
        }

        log.Info("coordinator", $"expanding to the whole {(asked ? "window" : "monitor")}: {expanded}");
        _runTrigger = AnalyticsEvent.Trigger.Expand;
        // The id is bumped before the views are cleared, so a translation still in flight for the
        // smaller area cannot land in the expanded run.
        ++_runId; // a late result of the previous run is a stale run, not this one
        overlay.ClearRunViews();
        _panel = null;
        _languageBar = null;
        _result = null;
        _rects = [];
        _looks = [];
        CurrentBlocks = [];
        CurrentTranslation = [];
        EmptyResult = null;
        // SelectionFinished ignores anything outside Selecting, so the state is moved back there
        // before the expanded area is handed in.
        Transition(CaptureState.Selecting);
        SelectionFinished(new SelectionOutcome.Selected(new SelectionResult(selection.Monitor, expanded)));
    }

    private void Present(IReadOnlyList<TranslatedBlock> translated, string? mainSource, string target)
    {
        var ok = translated.Any(t => t.WasTranslated);
        // The flag must be set before the transition, because Transition and UpdatePill read it to
        // choose between the Showing and Translated views.
        _hasTranslations = ok;
        Transition(CaptureState.ShowingResult);
        var host = LastSelection is { } s ? OverlayFor(s) : null;
        host?.HideWorkingIndicator();
        _result?.ShowTranslations(StyledBlocks(translated));
        // No blocks is counted as NoText, some translated as Translated, and blocks that are all
        // untranslated as NothingToTranslate.
        RecordTranslation(translated.Count == 0 ? AnalyticsEvent.Outcome.NoText : ok ? AnalyticsEvent.Outcome.Translated : AnalyticsEvent.Outcome.NothingToTranslate, mainSource, translated.Count, target);
        if (translated.Count > 0 && !ok)
        {
            (_panel ?? OpenPanel()).ShowMessage(NothingToTranslateTitle, $"The selected text is already in {TranslationPlanner.DisplayName(target)}.");
        }
        else
        {
            _panel?.ShowResult(translated);
        }

        if (ok)
        {
            host?.ShowPeekButton();
        }

        if (history is not null)
        {
            var record = TranslationHistory.Record(translated, mainSource, target);
            if (record is not null)
            {
                history.Add(record);
            }
        }

        ShowLanguageBar(mainSource);
        _languageBar?.SetWorking(false);
        if (ok)
        {
            Translated?.Invoke();
        }
    }

    /// <summary>The telemetry reason for a translation failure.</summary>
    public static AnalyticsEvent.FailureReason FailureReason(TranslationException error) =>
        error.Reason switch
        {
            TranslationFailure.NotDownloaded => AnalyticsEvent.FailureReason.NotDownloaded,
            TranslationFailure.UnsupportedPair => AnalyticsEvent.FailureReason.UnsupportedPair,
            TranslationFailure.TimedOut => AnalyticsEvent.FailureReason.TimedOut,
            _ => AnalyticsEvent.FailureReason.TranslationFailed
        };

    /// <summary>
    ///     One anonymous count per run outcome; the first-ever success while telemetry is sending also
    ///     sets the stored flag and sends its own event.
    /// </summary>
    private void RecordTranslation(AnalyticsEvent.Outcome outcome, string? source, int blocks, string target)
    {
        if (analytics is null)
        {
            return;
        }

        analytics.Capture(new AnalyticsEvent.Translation(
            _runTrigger,
            outcome,
            [.. source is null ? [] : new[] { AnalyticsBuckets.Code(source) }],
            AnalyticsBuckets.Code(target),
            AnalyticsBuckets.Blocks(blocks),
            AnalyticsBuckets.Milliseconds((long)(DateTime.UtcNow - _runStart).TotalMilliseconds)));
        // The stored flag is read and saved only for a Translated outcome while analytics is
        // sending, so FirstTranslation is sent once per installation.
        if (outcome != AnalyticsEvent.Outcome.Translated || !analytics.IsSending)
        {
            return;
        }

        var settings = settingsStore.Load();
        if (settings.HasTranslatedBefore)
        {
            return;
        }

        settingsStore.Save(settings with { HasTranslatedBefore = true });
        analytics.Capture(new AnalyticsEvent.FirstTranslation());
    }

    /// <summary>What a translation failure is called.</summary>
    public static string Message(TranslationException error) => error.Reason switch
    {
        TranslationFailure.NotDownloaded =>
            $"{LanguageName(error.SourceLanguage)} → {LanguageName(error.TargetLanguage)} is not downloaded yet\n" +
            "Download it once from Mozilla's servers and translation works offline from then on. Your text never leaves this PC.",
        TranslationFailure.UnsupportedPair =>
            $"Can't translate {LanguageName(error.SourceLanguage)} to {LanguageName(error.TargetLanguage)}\n" +
            "Belvoto has no Mozilla language model for this pair.",
        TranslationFailure.TimedOut =>
            "Translation took too long\nPlease try again.",
        _ =>
            "Translation failed\nPlease try again."
    };

    /// <summary>
    ///     When a run failed because a needed language pack is not downloaded, offer it on the
    ///     popup. The action downloads the pair the failure named through the language bar.
    /// </summary>
    private void OfferDownloadIfMissing(TranslationException? error)
    {
        // The offer needs the pair the failure named and both the popup and the bar of this run;
        // without any of them nothing is offered.
        if (error is not { Reason: TranslationFailure.NotDownloaded, SourceLanguage: { } source, TargetLanguage: { } target } || _panel is not { } panel || _languageBar is not { } bar)
        {
            return;
        }

        var label = $"{TranslationPlanner.DisplayName(source)} → {TranslationPlanner.DisplayName(target)}";
        var megabytes = languagePacks.MissingMegabytes(source, target);
        panel.OfferMessageAction(
            megabytes > 0 ? $"Download {label} ({megabytes} MB)" : "Download " + label,
            "Downloading…",
            () =>
            {
                // The download runs only while this bar is still the run's bar; after a cancel or
                // an expansion, a click on an old popup does nothing.
                if (ReferenceEquals(_languageBar, bar))
                {
                    bar.DownloadCurrentTargetAsync(source, target);
                }
            });
    }

    /// <summary>
    ///     Put the language bar on the selection's overlay once a run has found its source language.
    ///     Picking another target there re-translates.
    /// </summary>
    private void ShowLanguageBar(string? source)
    {
        // One bar per run: a later Present or Fail with a bar already set keeps the existing one.
        if (_languageBar is not null || source is null || LastSelection is not { } selection)
        {
            return;
        }

        LanguageBarViewModel? bar = null;
        bar = new LanguageBarViewModel(selection, source, _settings.TargetLanguage, languagePacks, analytics,
                                       target =>
                                       {
                                           // A callback from a bar of an ended run is ignored,
                                           // because the reference no longer matches.
                                           if (ReferenceEquals(_languageBar, bar))
                                           {
                                               ChangeTargetLanguage(target);
                                           }
                                       },
                                       message =>
                                       {
                                           if (ReferenceEquals(_languageBar, bar))
                                           {
                                               _panel?.MessageActionFailed(message);
                                           }
                                       });
        _languageBar = bar;
        // A failure to list the installed languages is only logged; the bar is still shown.
        try
        {
            bar.LoadChoices();
        }
        catch (Exception ex)
        {
            log.Error("models", "listing the installed languages failed", ex);
        }

        OverlayFor(selection)?.ShowLanguageBar(bar);
    }

    /// <summary>
    ///     Re-run translation (not OCR) of the blocks already read into another target language, and
    ///     remember that language.
    /// </summary>
    public void ChangeTargetLanguage(string target)
    {
        if (State != CaptureState.ShowingResult && !State.IsError || CurrentBlocks.Count == 0)
        {
            return;
        }

        // Picking the target that is already set is not counted as a language change, but the text
        // is still re-translated.
        if (!TranslationPlanner.IsSameLanguage(target, _settings.TargetLanguage))
        {
            analytics?.Capture(new AnalyticsEvent.FeatureUsed(AnalyticsEvent.Feature.LanguageChanged));
        }

        _runTrigger = AnalyticsEvent.Trigger.Retranslate;
        _runStart = DateTime.UtcNow;
        // The run's own settings copy is updated first because TranslateAsync reads the target
        // from _settings; the store is reloaded before saving so other stored settings are not
        // overwritten with this run's copy.
        _settings = _settings with { TargetLanguage = target };
        // Persisted like a Settings change: language choices remembered.
        settingsStore.Save(settingsStore.Load() with { TargetLanguage = target });
        log.Info("coordinator", "target language changed to " + target);
        _result?.ShowPlaceholders();
        if (LastSelection is { } selection)
        {
            var overlay = OverlayFor(selection);
            overlay?.HideCornerButtons();
            if (_panel is null)
            {
                // Without a popup, the overlay's working indicator is the only sign of the run.
                overlay?.ShowWorkingIndicator();
            }
        }

        // The run id is bumped so a translation still in flight into the old target is dropped
        // when it returns.
        CurrentRun = TranslateAsync(CurrentBlocks, ++_runId, DateTime.UtcNow);
    }

    /// <summary>
    ///     Open the popup on the selection's monitor (the last selection's when none is given). Closing it
    ///     cancels the run.
    /// </summary>
    private TranslationPanelViewModel OpenPanel(SelectionResult? selection = null)
    {
        selection ??= LastSelection!;
        TranslationPanelViewModel? panel = null;
        panel = new TranslationPanelViewModel(selection, ReadingProgress, () =>
        {
            // Only the current popup's close cancels; closing a popup left from an earlier run
            // does not end the new one.
            if (ReferenceEquals(_panel, panel))
            {
                Cancel();
            }
        });
        _panel = panel;
        OverlayFor(selection)?.ShowPanel(panel);
        return panel;
    }

    private SelectionViewModel? OverlayFor(SelectionResult selection) =>
        _overlays.FirstOrDefault(o => o.Monitor == selection.Monitor);

    private void Fail(string message, AnalyticsEvent.FailureReason? reason = null)
    {
        if (reason is { } why)
        {
            analytics?.Capture(new AnalyticsEvent.TranslationFailed(_runTrigger, why));
        }

        _hasTranslations = false;
        Transition(CaptureState.Error(message));
        if (LastSelection is { } sel)
        {
            OverlayFor(sel)?.HideWorkingIndicator();
        }

        var lines = message.Split('\n', 2);
        // With no selection there is nowhere to anchor a popup, so the failure shows only as the
        // error state and the pill.
        var panel = _panel ?? (LastSelection is null ? null : OpenPanel());
        panel?.ShowMessage(lines[0], lines.Length > 1 ? lines[1] : "");
    }

    /// <summary>Developer option: outline the detected lines and paragraphs on the selection's monitor.</summary>
    private void ShowOcrBoxes(SelectionResult selection, IReadOnlyList<TextLine> lines)
    {
        // Crop boxes are turned into screen pixels by offsetting with the selection's origin; X
        // and Y are floored and the sizes ceiled, so the outline never falls short of the box.
        PixelRect ToPixels(ImageBox b) => new(selection.Rect.X + (int)Math.Floor(b.X), selection.Rect.Y + (int)Math.Floor(b.Y),
                                              (int)Math.Ceiling(b.Width), (int)Math.Ceiling(b.Height));
        OverlayFor(selection)?.ShowOcrBoxes(
            lines.Select(l => ToPixels(l.Ink ?? l.Box)),
            CurrentBlocks.Select(b => ToPixels(b.InkBox)));
        log.Info("ocr", $"debug boxes: {lines.Count} lines, {CurrentBlocks.Count} paragraphs: {string.Join(" ", CurrentBlocks.Select(b => ToPixels(b.InkBox)))}");
    }

    private void Transition(CaptureState next)
    {
        log.Info("coordinator", "state " + State.LogName + " → " + next.LogName);
        State = next;
        // Capturing and Recognizing both show as Reading; ShowingResult counts as Done only
        // when some block was translated, otherwise the overlays go to None.
        var phase = next == CaptureState.Capturing || next == CaptureState.Recognizing ? SelectionViewModel.RunPhase.Reading
            : next == CaptureState.Translating ? SelectionViewModel.RunPhase.Translating
            : next == CaptureState.ShowingResult && _hasTranslations ? SelectionViewModel.RunPhase.Done
            : SelectionViewModel.RunPhase.None;
        foreach (var overlay in _overlays)
        {
            overlay.SetRunPhase(phase);
        }

        UpdatePill(next);
    }

    private bool _hasTranslations;

    /// <summary>
    ///     The monitor pill tracks the run: Select or Window while selecting, Translated when a
    ///     translation is up, the title of the displayed error while one is, and the run's own progress
    ///     words while a run is live.
    /// </summary>
    private void UpdatePill(CaptureState state)
    {
        if (pill is null)
        {
            return;
        }

        var device = LastSelection?.Monitor.Device;
        if (state == CaptureState.Idle)
        {
            pill.HideStatus();
        }
        else if (state == CaptureState.Selecting)
        {
            pill.ShowStatus(_isWindowMode ? new PillStatus.PickingWindow() : new PillStatus.Selecting(), PointerMonitor());
        }
        else if (state == CaptureState.ShowingResult)
        {
            if (_hasTranslations)
            {
                pill.ShowStatus(new PillStatus.Done(), device);
            }
            else
            {
                pill.HideStatus();
            }
        }
        else if (state is CaptureState.ErrorState error)
        {
            pill.ShowStatus(new PillStatus.Error(error.Message.Split('\n')[0]), device);
        }
        else
        {
            var progress = state == CaptureState.Capturing ? "Capturing…" : state == CaptureState.Recognizing ? ReadingProgress : TranslatingProgress;
            pill.ShowStatus(new PillStatus.Working(progress), device);
        }
    }

    private string? PointerMonitor() => Geometry.MonitorAt(monitors.PointerPosition(), monitors.Monitors())?.Device;

    /// <summary>
    ///     A language's display name for messages, or "this language" when the run found none.
    /// </summary>
    internal static string LanguageName(string? language) => language is null ? "this language" : TranslationPlanner.DisplayName(language);
}
