using CommunityToolkit.Mvvm.ComponentModel;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;

namespace Belvoto.Core.ViewModels;

/// <summary>
/// The view model behind the overlay. Tracks the drag and turns the finished
/// rectangle into a <see cref="SelectionOutcome"/> handed back through
/// <c>onFinish</c>.
///
/// A shell creates one per monitor, each with its own
/// <paramref name="dimOpacity"/>.
/// </summary>
public sealed partial class SelectionViewModel : ObservableObject
{
    private readonly Action<SelectionOutcome> _onFinish;
    private readonly Action _onDismiss;
    private readonly Action _onCancel;
    private readonly Action _onToggleWindowMode;
    private readonly Action<bool> _onPeek;
    private readonly Action _onExpand;
    private readonly Action _onCopy;

    private PixelRect? _selectedPixels;
    private PixelPoint? _dragStart;
    private PixelPoint? _dragCurrent;
    private PixelRect? _hoveredWindow;
    private bool _isFinished;

    public SelectionViewModel(
        MonitorInfo monitor,
        Action<SelectionOutcome> onFinish,
        double dimOpacity = 0.22,
        bool dismissesOnClick = true,
        IReadOnlyList<PixelRect>? windowFrames = null,
        Action? onDismiss = null,
        Action? onCancel = null,
        Action? onToggleWindowMode = null,
        object? still = null,
        Action<bool>? onPeek = null,
        Action? onExpand = null,
        Action? onCopy = null)
    {
        Monitor = monitor;
        Scale = monitor.Scale;
        DimOpacity = dimOpacity;
        DismissesOnClick = dismissesOnClick;
        WindowFrames = windowFrames ?? Array.Empty<PixelRect>();
        Still = still;
        _onFinish = onFinish;
        _onDismiss = onDismiss ?? (() => { });
        _onCancel = onCancel ?? (() => { });
        _onToggleWindowMode = onToggleWindowMode ?? (() => { });
        _onPeek = onPeek ?? (_ => { });
        _onExpand = onExpand ?? (() => { });
        _onCopy = onCopy ?? (() => { });
    }

    public MonitorInfo Monitor { get; }
    public double Scale { get; private set; }

    /// <summary>The captured image for this display.</summary>
    public object? Still { get; }

    public double DimOpacity { get; }

    /// <summary>
    /// Whether a click on a finished selection dismisses the overlay.
    /// </summary>
    public bool DismissesOnClick { get; }

    /// <summary>
    /// The screen's top-level windows in absolute pixels — the rectangles
    /// window mode chooses between. These never change for the life of the
    /// overlay.
    /// </summary>
    public IReadOnlyList<PixelRect> WindowFrames { get; }

    [ObservableProperty]
    public partial SelectionStatus Status { get; private set; } = SelectionStatus.Selecting;

    /// <summary>The dark hole, in this screen's local DIPs. Null while nothing is selected.</summary>
    [ObservableProperty]
    public partial DipRect? HoleRect { get; private set; }

    /// <summary>
    /// True while Space has the overlay in window mode — a click takes the
    /// window under the cursor instead of a dragged rectangle.
    /// </summary>
    [ObservableProperty]
    public partial bool IsWindowMode { get; private set; }

    /// <summary>
    /// The window a click would capture, in this screen's local DIPs. Lit
    /// instead of the region drag while window mode is on.
    /// </summary>
    [ObservableProperty]
    public partial DipRect? WindowHighlight { get; private set; }

    /// <summary>Where the pointer is, in this screen's local DIPs.</summary>
    [ObservableProperty]
    public partial DipPoint? PointerLocation { get; private set; }

    /// <summary>The crosshair shows only while a selection is being made.</summary>
    public bool ShowsCrosshair => Status == SelectionStatus.Selecting;

    /// <summary>
    /// What the OCR detector read, in this screen's local DIPs, so a shell can
    /// paint it over the frame.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<DipRect> DebugLineRects { get; private set; } =
        Array.Empty<DipRect>();

    [ObservableProperty]
    public partial IReadOnlyList<DipRect> DebugBlockRects { get; private set; } =
        Array.Empty<DipRect>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsScanBeam), nameof(CompanionIsWorking),
                               nameof(CompanionIsDone))]
    public partial RunPhase Phase { get; private set; } = RunPhase.None;

    /// <summary>Reading or translating — i.e. a job is in flight.</summary>
    public bool CompanionIsWorking => Phase is RunPhase.Reading or RunPhase.Translating;

    /// <summary>The companion is alive for as long as a result exists.</summary>
    public bool CompanionIsDone => Phase == RunPhase.Done;

    /// <summary>
    /// Setting the phase also announces ShowsScanBeam, CompanionIsWorking and CompanionIsDone,
    /// because all three are derived from it.
    /// </summary>
    public void SetRunPhase(RunPhase phase) => Phase = phase;

    /// <summary>
    /// The button that, while held, shows the original under the translation.
    /// Placed from the hole's actual rectangle rather than assumed to be on
    /// screen, so it follows the selection wherever it lies on the display.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CornerHint))]
    public partial DipRect? PeekButtonRect { get; private set; }

    /// <summary>A visibility state, not a click target.</summary>
    [ObservableProperty]
    public partial DipRect? WorkingIndicatorRect { get; private set; }

    /// <summary>
    /// The button that widens a live selection to the thing it's around.
    /// Separate from the peek button rather than reusing its position, because
    /// they mean opposite things and both need to be visible at once — peeking
    /// is how you find out whether expanding is worth doing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CornerHint))]
    public partial DipRect? ExpandButtonRect { get; private set; }

    /// <summary>
    /// Where pressing expand would take the selection — the window under the
    /// hole when there is one, otherwise the whole screen. Held here rather
    /// than recomputed at click time, because the hole can still be changing
    /// when the button is pressed and the result has to be the same rectangle
    /// the owner could have predicted.
    /// </summary>
    public PixelRect? ExpansionTarget { get; private set; }

    public bool HasExpanded { get; private set; }

    /// <summary>
    /// True when the expansion target is a window, which is what decides the
    /// wording — "whole screen" for a window would be the wrong word, not just
    /// a wrong choice.
    /// </summary>
    public bool ExpandsToWindow { get; private set; }

    /// <summary>
    /// What the expand button says, which changes with what it would do —
    /// so the label is never at odds with the action.
    /// </summary>
    public string ExpandHint => ExpandsToWindow ? "Translate whole window" : "Translate whole screen";

    /// <summary>The peek button's label.</summary>
    public const string PeekHint = "Hold to see original";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CornerHint))]
    public partial bool IsPeeking { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CornerHint))]
    public partial bool IsHoveringPeekButton { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CornerHint))]
    public partial bool IsHoveringExpandButton { get; private set; }

    /// <summary>
    /// What the corner button would do right now, or null when no button is
    /// showing one. One property rather than two so the label has exactly one
    /// source, and expand wins a tie: when both rectangles overlap the pointer
    /// the label showing the wider action is the one shown.
    /// </summary>
    public string? CornerHint =>
        IsHoveringExpandButton && ExpandButtonRect.HasValue ? ExpandHint
        : IsHoveringPeekButton && PeekButtonRect.HasValue && !IsPeeking ? PeekHint
        : null;

    /// <summary>
    /// What the panel shows once there is something worth showing. Lives here
    /// because the owner of the overlay is the only thing that knows when the
    /// result has arrived.
    /// </summary>
    [ObservableProperty]
    public partial ResultOverlayViewModel? Result { get; private set; }

    public void ShowResult(ResultOverlayViewModel result) => Result = result;

    /// <summary>
    /// Clears everything tied to one run, but leaves the hole, the selection and the corner buttons
    /// in place.
    /// </summary>
    public void ClearRunViews()
    {
        Result = null;
        Panel = null;
        LanguageBar = null;
        WorkingIndicatorRect = null;
    }

    /// <summary>
    /// Places the peek button at the hole's corner and, unless the selection
    /// has already been expanded, works out where expanding would take it.
    /// The expand button only appears when there is such a target.
    /// </summary>
    public void ShowPeekButton()
    {
        WorkingIndicatorRect = null;
        PeekButtonRect = CornerRect();

        // Expanding is offered only once: after SelectExpansion sets HasExpanded, no target is
        // computed, so the expand button stays hidden even if the peek button is placed again.
        var target = HasExpanded ? null : _selectedPixels is { } held
            ? CornerControls.ExpandedSelection(held, WindowFrames, Monitor)
            : null;
        ExpansionTarget = target?.Rect;
        ExpandsToWindow = target?.IsWindow ?? false;

        // The expand button is placed relative to the peek button's rectangle, so it can only
        // appear when the hole exists and a target was found; 6 is the offset passed to
        // ExpandButton.
        ExpandButtonRect = target is not null && PeekButtonRect is { } corner
            ? CornerControls.ExpandButton(corner, 6)
            : null;
    }

    /// <summary>
    /// Commits the expansion and clears the corner: a button saying "widen this"
    /// floating over a selection that is already the wide one would be the
    /// overlay advertising an action it can no longer take. Returns the new
    /// rectangle so the caller can start the companion on the wider region.
    /// </summary>
    public PixelRect? SelectExpansion()
    {
        // Without a computed target there is nothing to widen to, and the caller gets null rather
        // than a rectangle.
        if (ExpansionTarget is not { } target) return null;
        // The flag is set before ShowSelection so nothing placed afterwards offers expansion
        // again.
        HasExpanded = true;
        ShowSelection(target);
        // Hiding runs after ShowSelection so the buttons and the stored target are cleared last
        // and do not survive onto the wider hole.
        HideCornerButtons();
        return target;
    }

    /// <summary>
    /// The indicator takes the same corner rectangle the peek button uses; it is null while there
    /// is no hole.
    /// </summary>
    public void ShowWorkingIndicator() =>
        WorkingIndicatorRect = CornerRect();

    /// <summary>
    /// Jobs finish in any order, so one landing must not blank a button the
    /// other still needs — the owner owns the count and tells us once it
    /// reaches zero.
    /// </summary>
    public void HideWorkingIndicator() => WorkingIndicatorRect = null;

    public void HideCornerButtons()
    {
        PeekButtonRect = null;
        ExpandButtonRect = null;
        ExpansionTarget = null;
        IsHoveringPeekButton = false;
        IsHoveringExpandButton = false;

        // A peek is released here as well, so hiding the buttons mid-hold still tells the owner
        // the original is no longer being shown; without it the owner would stay in peek.
        if (IsPeeking)
        {
            IsPeeking = false;
            _onPeek(false);
        }
    }

    /// <summary>
    /// The screen size is passed in DIPs (pixel bounds divided by scale) so the button can be kept
    /// on screen; for example a 2560-pixel-wide screen at scale 2 gives 1280.
    /// </summary>
    private DipRect? CornerRect() => HoleRect is { } hole
        ? CornerControls.PeekButton(hole, Monitor.Bounds.Width / Scale, Monitor.Bounds.Height / Scale)
        : null;

    /// <summary>
    /// Left and top edges are inside, right and bottom edges are outside, so two rectangles that
    /// share an edge never both claim the same point.
    /// </summary>
    private static bool Contains(DipRect? r, DipPoint p) =>
        r is { } h && p.X >= h.X && p.X < h.Right && p.Y >= h.Y && p.Y < h.Bottom;

    /// <summary>
    /// What the panel is showing, or null when there is nothing to show for
    /// this screen. Null rather than an empty panel: a selection on a screen
    /// with no text on it should read as empty space, not as a broken UI.
    /// </summary>
    [ObservableProperty]
    public partial TranslationPanelViewModel? Panel { get; private set; }

    /// <summary>
    /// The language switcher for the whole overlay rather than one screen, so
    /// it is owned by no particular screen's selection view model and instead
    /// handed to both the overlay and the companion that carries it.
    /// </summary>
    [ObservableProperty]
    public partial LanguageBarViewModel? LanguageBar { get; private set; }

    public void ShowPanel(TranslationPanelViewModel panel) => Panel = panel;
    public void ShowLanguageBar(LanguageBarViewModel bar) => LanguageBar = bar;

    /// <summary>
    /// The OCR line and block boxes, converted to this screen's local DIPs so
    /// they can be painted over the frame.
    /// </summary>
    public void ShowOcrBoxes(IEnumerable<PixelRect> lines, IEnumerable<PixelRect> blocks)
    {
        // The lists are materialised once, so the bound properties never re-run the conversion on
        // each enumeration.
        DebugLineRects = lines.Select(r => r.ToLocalDips(Monitor, Scale)).ToList();
        DebugBlockRects = blocks.Select(r => r.ToLocalDips(Monitor, Scale)).ToList();
    }

    /// <summary>
    /// The window highlight gives way to a drag only once the drag is larger than a click; with no
    /// drag, or a tiny one, the hovered window still shows.
    /// </summary>
    public bool ShowsWindowHighlight =>
        IsWindowMode && WindowHighlight.HasValue
            && (CurrentRect is not { } rect || Geometry.IsTooSmall(rect, Scale));

    /// <summary>
    /// Takes the scale the window actually got; non-positive values are ignored.
    /// </summary>
    public void SetWindowScale(double scale)
    {
        // Scale is used for every DIP and pixel conversion, so a zero or negative value would
        // divide by zero or flip coordinates; such values leave the current scale in place.
        if (scale > 0) Scale = scale;
    }

    /// <summary>Left button down — begin a drag, or act on a finished selection.</summary>
    public void MouseDown(DipPoint point)
    {
        // On a finished selection the corner buttons are tested first, so a press on them never
        // reaches the dismiss below.
        if (Status == SelectionStatus.Finished)
        {
            // Each affordance owns its rect; nothing else here needs to know where it is.
            if (Contains(PeekButtonRect, point))
            {
                IsPeeking = true;
                _onPeek(true);
                return;
            }
            if (Contains(ExpandButtonRect, point))
            {
                _onExpand();
                return;
            }

            if (DismissesOnClick) _onDismiss();
            return;
        }

        // Once an outcome has been handed to the owner, a second drag must not
        // begin and overwrite it.
        if (_isFinished) return;

        // Start and current begin at the same point, so the hole starts as a zero-size rectangle
        // and grows as the pointer moves.
        var p = ToPixels(point);
        _dragStart = p;
        _dragCurrent = p;
        UpdateHole();
    }

    /// <summary>
    /// Pointer move: tracks the pointer and the corner buttons under it, and
    /// either grows the drag or updates the window highlight.
    /// </summary>
    public void MouseMove(DipPoint point)
    {
        PointerLocation = point;
        IsHoveringPeekButton = Contains(PeekButtonRect, point);
        IsHoveringExpandButton = Contains(ExpandButtonRect, point);

        // Hover-highlight only while nothing is being dragged — a drag in
        // window mode is still a region capture.
        if (_isFinished || _dragStart is null)
        {
            UpdateWindowHighlight(ToPixels(point));
            return;
        }

        _dragCurrent = ToPixels(point);
        UpdateHole();

        // A dragged region wins over window mode the moment it grows past a
        // click; otherwise the highlight rectangle would linger exactly where
        // "the window under the cursor" used to be while you're really drawing.
        if (CurrentRect is { } grown && !Geometry.IsTooSmall(grown, Scale))
        {
            ClearWindowHighlight();
        }
    }

    /// <summary>Left button up — commit whatever is selected.</summary>
    public void MouseUp(DipPoint point)
    {
        if (IsPeeking)
        {
            IsPeeking = false;
            _onPeek(false);
            return;
        }

        // Once an outcome has been handed over, or when no drag ever started (a press on the
        // finished overlay, or a release after peeking began elsewhere), there is nothing to
        // commit, so the release is ignored.
        if (_isFinished || _dragStart is null) return;

        _dragCurrent = ToPixels(point);
        UpdateHole();

        // A null rectangle or one below the click threshold counts as a click, not a region; the
        // threshold is checked in pixels with this screen's scale, so the same drag distance means
        // the same thing on every display.
        if (CurrentRect is not { } rect || Geometry.IsTooSmall(rect, Scale))
        {
            // A click in region mode dismisses, because there is nothing else a
            // click could mean. In window mode it means "this window" — when the
            // cursor is over one. Missing every window is just a click, and
            // should still dismiss rather than do nothing.
            if (IsWindowMode && _hoveredWindow is { } window)
            {
                // The window rectangle is in absolute pixels, so the hole is converted to this
                // screen's local DIPs before it is shown; the pixel copy is kept so expand can
                // start from the real window.
                HoleRect = window.ToLocalDips(Monitor, Scale);
                _selectedPixels = window;
                ClearWindowHighlight();
                Finish(new SelectionOutcome.Selected(new SelectionResult(Monitor, window)));
                return;
            }

            // The hole is cleared before Finish so a cancelled click never leaves a half-drawn
            // rectangle lit.
            HoleRect = null;
            Finish(SelectionOutcome.Cancel);
            return;
        }

        _selectedPixels = rect;
        Finish(new SelectionOutcome.Selected(new SelectionResult(Monitor, rect)));
    }

    /// <summary>Right click — dismiss if there is a selection, otherwise cancel.</summary>
    public void RightMouseDown()
    {
        if (Status == SelectionStatus.Finished)
        {
            if (DismissesOnClick) _onDismiss();
            return;
        }

        // A right click after an outcome has been handed over but before ShowFinished does
        // nothing, so the owner never receives two outcomes.
        if (!_isFinished) Finish(SelectionOutcome.Cancel);
    }

    /// <summary>The pointer left this window entirely.</summary>
    public void MouseLeft()
    {
        PointerLocation = null;
        IsHoveringPeekButton = false;
        IsHoveringExpandButton = false;
        // During a drag the highlight is left to the drag logic, so leaving the window mid-drag
        // does not clear it.
        if (_dragStart is null) ClearWindowHighlight();
    }

    /// <summary>
    /// Pointer tracking for the global crosshair. Every window receives this, so the owner
    /// routes each one to the display it's on.
    /// </summary>
    public void PointerAppeared(PixelPoint global)
    {
        // Every window gets this global point; only the screen that contains it shows a pointer,
        // and every other screen clears its own.
        PointerLocation = Monitor.Bounds.Contains(global)
            ? Geometry.ToLocalDips(global, Monitor, Scale)
            : null;

        UpdateWindowHighlight(global);
    }

    public void CopyPressed() => _onCopy();

    public void EscapePressed() => _onCancel();

    /// <summary>
    /// Space switches mode while a selection is being made, and asks to see
    /// the original once one is finished.
    /// </summary>
    public void SpacePressed()
    {
        // Space toggles window mode only before an outcome exists; once one has been handed over
        // it falls through to peeking.
        if (Status == SelectionStatus.Selecting && !_isFinished)
        {
            _onToggleWindowMode();
            return;
        }

        // The same affordance as the button, not a second behaviour — so a user
        // who learned the keyboard and one who uses the mouse get the same thing.
        if (PeekButtonRect.HasValue && !IsPeeking)
        {
            IsPeeking = true;
            _onPeek(true);
        }
    }

    /// <summary>Key released — what actually returns the screen, however the peek was started.</summary>
    public void SpaceReleased()
    {
        // Releasing without an active peek does nothing, so the owner is not told to stop a peek
        // that never started.
        if (!IsPeeking) return;
        IsPeeking = false;
        _onPeek(false);
    }

    /// <summary>
    /// True while the pointer is on one of the corner buttons, so a shell can
    /// route the press to the button rather than to what lies beneath it.
    /// </summary>
    public bool IsOverCornerButton => IsHoveringPeekButton || IsHoveringExpandButton;

    public void SetWindowMode(bool on)
    {
        IsWindowMode = on;
        if (!on) ClearWindowHighlight();
        else if (PointerLocation is { } p) UpdateWindowHighlight(ToPixels(p));

        // Whether the highlight shows depends on the mode, so flipping modes
        // has to announce it even when the pointer never moved.
        OnPropertyChanged(nameof(ShowsWindowHighlight));
    }

    /// <summary>
    /// A selection is no longer being drawn. The hole stays where it is and the
    /// window highlight goes away.
    /// </summary>
    public void ShowFinished()
    {
        // The flag is set here too, so a selection shown from outside, which never went through
        // Finish, also blocks a new drag.
        _isFinished = true;
        Status = SelectionStatus.Finished;
        ClearWindowHighlight();

        // The crosshair reads "this screen is for dragging", and once a
        // selection is finished that is no longer true of any screen.
        OnPropertyChanged(nameof(ShowsCrosshair));
    }

    /// <summary>
    /// What the companion is doing, shown on the box's border. None clears it,
    /// which is how a finished selection loses its last caption.
    /// </summary>
    public enum RunPhase { None, Reading, Translating, Done }

    public enum SelectionStatus { Selecting, Finished }

    /// <summary>
    /// True while the ring of light belongs on this box. Follows the phase
    /// rather than a flag of its own, so "the companion is alive but the job is
    /// over" stays expressible — the caption is theirs, the glow is not.
    /// </summary>
    public bool ShowsScanBeam => CompanionIsWorking;

    /// <summary>
    /// Presents a finished selection given in pixels, holding the hole in this
    /// screen's local DIPs.
    /// </summary>
    public void ShowSelection(PixelRect rect)
    {
        HoleRect = rect.ToLocalDips(Monitor, Scale);
        _selectedPixels = rect;
        ShowFinished();
    }

    private PixelRect? CurrentRect
    {
        get
        {
            if (_dragStart is not { } start || _dragCurrent is not { } end) return null;
            // The rectangle comes from two corners in either order, and the monitor bounds are
            // passed along with them.
            return Geometry.SelectionRect(start, end, Monitor.Bounds);
        }
    }

    private PixelPoint ToPixels(DipPoint p) => Geometry.FromLocalDips(p, Monitor, Scale);

    private void UpdateHole()
    {
        HoleRect = CurrentRect is { } rect ? rect.ToLocalDips(Monitor, Scale) : null;
        OnPropertyChanged(nameof(ShowsWindowHighlight));
    }

    /// <summary>
    /// Tracks the window the next click would capture.
    /// </summary>
    private void UpdateWindowHighlight(PixelPoint @global)
    {
        // Hovered windows are tracked only while choosing is still possible: not finished, not
        // dragging, window mode on, and the point is on this screen.
        if (Status != SelectionStatus.Finished && !_isFinished && _dragStart is null
            && IsWindowMode
            && Monitor.Bounds.Contains(@global))
        {
            _hoveredWindow = Geometry.WindowSelection(WindowFrames, @global, Monitor);
            WindowHighlight = _hoveredWindow is { } w ? w.ToLocalDips(Monitor, Scale) : null;
            OnPropertyChanged(nameof(ShowsWindowHighlight));
        }
        else if (_dragStart is null)
        {
            ClearWindowHighlight();
        }
    }

    private void ClearWindowHighlight()
    {
        _hoveredWindow = null;
        WindowHighlight = null;
        OnPropertyChanged(nameof(ShowsWindowHighlight));
    }

    private void Finish(SelectionOutcome outcome)
    {
        // The flag is set before the callback so any input arriving during or after the owner's
        // handling is ignored.
        _isFinished = true;
        _onFinish(outcome);
    }
}
