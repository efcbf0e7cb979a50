using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;
using Belvoto.Windows.Features.Translation;
using Belvoto.Windows.Services;
using Belvoto.Windows.Shared;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Belvoto.Windows.Features.Run;

/// <summary>
/// One monitor's overlay for a run: the frozen still, dimmed outside the selection, with what the
/// selection view model exposes drawn over it, and the mouse and keys handed back to it. It covers
/// the monitor in physical pixels and works in that monitor's local DIPs, the space of every
/// rectangle the view model gives.
/// </summary>
internal sealed class RunOverlayWindow : Window
{
    private readonly SelectionViewModel _vm;
    private readonly IAppLog _log;

    /// <summary>Every layer is a child of this canvas, whose origin is the monitor's top-left.</summary>
    private readonly Canvas _root = new();
    private readonly Image _still = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
    private readonly Canvas _result = new() { IsHitTestVisible = false };
    private readonly Path _dim = new() { Fill = Theme.Brush(Colors.Black), IsHitTestVisible = false };
    private readonly Rectangle _holeEdge = new() { Stroke = Theme.Brush(Colors.White, 0.7), StrokeThickness = 1, IsHitTestVisible = false };
    private readonly Canvas _debug = new() { IsHitTestVisible = false };
    private readonly Rectangle _highlight = new()
    {
        Stroke = Theme.Brush(Theme.Blue),
        StrokeThickness = 2,
        Fill = Theme.Brush(Theme.Blue, 0.12),
        IsHitTestVisible = false,
    };
    private readonly Line _crossX = new() { Stroke = Theme.Brush(Colors.White, 0.5), StrokeThickness = 1, IsHitTestVisible = false };
    private readonly Line _crossY = new() { Stroke = Theme.Brush(Colors.White, 0.5), StrokeThickness = 1, IsHitTestVisible = false };
    private readonly ScanBeamView _beam = new();
    private readonly Border _working;
    private readonly Canvas _corner = new() { IsHitTestVisible = false };
    private readonly PointerCompanionView _companion = new();

    private ResultOverlayViewModel? _shownResult;
    private TranslationPanelView? _panel;
    private LanguageBarView? _bar;

    public RunOverlayWindow(SelectionViewModel vm, IAppLog log)
    {
        _vm = vm;
        _log = log;
        DataContext = vm;

        Title = "Belvoto";
        AutomationProperties.SetAutomationId(this, "RunOverlay");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // An opaque window: the still covers the whole monitor, so nothing behind needs to show.
        Background = Theme.Brush(Colors.Black);
        // A rough placement in DIPs for the window's creation; the exact physical bounds are set
        // with SetWindowPos once the HWND exists, since WPF's Left and Top are DIPs.
        Left = vm.Monitor.Bounds.X / vm.Scale;
        Top = vm.Monitor.Bounds.Y / vm.Scale;
        Width = vm.Monitor.Bounds.Width / vm.Scale;
        Height = vm.Monitor.Bounds.Height / vm.Scale;
        TextElement.SetFontFamily(this, Theme.Font);

        if (vm.Still is StillImage still)
        {
            var bitmap = BitmapSource.Create(still.Width, still.Height, 96, 96, PixelFormats.Bgr32, null, still.Pixels, still.Stride);
            bitmap.Freeze();
            _still.Source = bitmap;
        }
        // One still pixel per screen pixel, so the frozen picture stays as sharp as the screen was.
        RenderOptions.SetBitmapScalingMode(_still, BitmapScalingMode.NearestNeighbor);

        _working = new Border
        {
            Background = Theme.Brush(Theme.GlassTint),
            BorderBrush = Theme.Brush(Theme.GlassLine),
            BorderThickness = new Thickness(1),
            Child = Controls.Dots(Theme.BlueLight),
            IsHitTestVisible = false,
        };
        ((FrameworkElement)_working.Child).HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetAutomationId(_working, "WorkingIndicator");

        foreach (UIElement layer in new UIElement[] { _still, _result, _dim, _holeEdge, _debug, _highlight, _crossX, _crossY, _beam, _working, _corner, _companion })
            _root.Children.Add(layer);
        Content = _root;

        SourceInitialized += (_, _) =>
        {
            // Out of the taskbar and Alt+Tab; WPF's own extended styles are kept.
            HWND hwnd = (HWND)Handle;
            nint ex = PInvoke.GetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE) | (nint)WINDOW_EX_STYLE.WS_EX_TOOLWINDOW;
            PInvoke.SetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE, ex);
            Place();
        };
        // Moving onto a monitor of another DPI makes WPF resize the window to the size Windows
        // suggests; the new scale goes to the view model, and the window is put back over its
        // monitor once layout has run at the new DPI.
        DpiChanged += (_, e) =>
        {
            _vm.SetWindowScale(e.NewDpi.PixelsPerDip);
            _log.Info("run", $"overlay on {_vm.Monitor.Device}: DPI {e.OldDpi.PixelsPerInchX} -> {e.NewDpi.PixelsPerInchX}");
            Dispatcher.BeginInvoke(() =>
            {
                Place();
                UpdateAll();
                DrawResult();
                _panel?.Relayout();
                _bar?.Relayout();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        };
        Loaded += (_, _) =>
        {
            PInvoke.GetCursorPos(out System.Drawing.Point cursor);
            _vm.PointerAppeared(new PixelPoint(cursor.X, cursor.Y));
        };

        MouseLeftButtonDown += (_, e) =>
        {
            // Captured so the drag keeps reporting, and the release arrives, even past the edge.
            CaptureMouse();
            _vm.MouseDown(At(e));
        };
        MouseMove += (_, e) => _vm.MouseMove(At(e));
        MouseLeftButtonUp += (_, e) =>
        {
            _vm.MouseUp(At(e));
            ReleaseMouseCapture();
        };
        MouseRightButtonDown += (_, _) => _vm.RightMouseDown();
        MouseLeave += (_, _) => _vm.MouseLeft();
        // Space is taken before a focused button in the panel or the language bar could treat it
        // as a click; Esc and Ctrl+C bubble, so text selected in the panel copies itself first.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Space) return;
            e.Handled = true;
            if (!e.IsRepeat) _vm.SpacePressed();
        };
        PreviewKeyUp += (_, e) =>
        {
            if (e.Key != Key.Space) return;
            e.Handled = true;
            _vm.SpaceReleased();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; _vm.EscapePressed(); }
            else if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { e.Handled = true; _vm.CopyPressed(); }
        };

        _vm.PropertyChanged += OnViewModelChanged;
        Closed += (_, _) =>
        {
            _vm.PropertyChanged -= OnViewModelChanged;
            WatchResult(null);
            SwapPanel(null);
            SwapBar(null);
            // A close the run did not ask for (Alt+F4, the window menu) ends the run as Esc does,
            // or it would stay on without its window and ignore every shortcut. When the run
            // closes its windows itself it has already let go of this overlay, so nothing happens.
            _vm.EscapePressed();
        };
        UpdateAll();
        WatchResult(_vm.Result);
        SwapPanel(_vm.Panel);
        SwapBar(_vm.LanguageBar);
    }

    /// <summary>The window's HWND, zero until it is shown.</summary>
    public nint Handle => new WindowInteropHelper(this).Handle;

    private DipPoint At(MouseEventArgs e)
    {
        Point p = e.GetPosition(_root);
        return new DipPoint(p.X, p.Y);
    }

    /// <summary>Puts the window exactly over its monitor, in physical pixels and topmost.</summary>
    private void Place()
    {
        PixelRect bounds = _vm.Monitor.Bounds;
        if (!PInvoke.SetWindowPos((HWND)Handle, PInvoke.HWND_TOPMOST, bounds.X, bounds.Y, bounds.Width, bounds.Height,
            SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE))
            _log.Warn("run", $"SetWindowPos failed for the overlay on {_vm.Monitor.Device}: {Marshal.GetLastWin32Error()}");
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SelectionViewModel.HoleRect):
                UpdateHole();
                break;
            case nameof(SelectionViewModel.PointerLocation):
            case nameof(SelectionViewModel.ShowsCrosshair):
            case nameof(SelectionViewModel.Status):
                UpdatePointer();
                break;
            case nameof(SelectionViewModel.WindowHighlight):
            case nameof(SelectionViewModel.ShowsWindowHighlight):
            case nameof(SelectionViewModel.IsWindowMode):
                UpdateHighlight();
                break;
            case nameof(SelectionViewModel.DebugLineRects):
            case nameof(SelectionViewModel.DebugBlockRects):
                UpdateDebug();
                break;
            case nameof(SelectionViewModel.WorkingIndicatorRect):
                UpdateWorking();
                break;
            case nameof(SelectionViewModel.PeekButtonRect):
            case nameof(SelectionViewModel.ExpandButtonRect):
            case nameof(SelectionViewModel.IsPeeking):
            case nameof(SelectionViewModel.IsHoveringPeekButton):
            case nameof(SelectionViewModel.IsHoveringExpandButton):
            case nameof(SelectionViewModel.CornerHint):
                UpdateCorner();
                UpdatePointer();
                break;
            case nameof(SelectionViewModel.Result):
                WatchResult(_vm.Result);
                break;
            case nameof(SelectionViewModel.Panel):
                SwapPanel(_vm.Panel);
                break;
            case nameof(SelectionViewModel.LanguageBar):
                SwapBar(_vm.LanguageBar);
                break;
        }
        // Both views compare against what they last showed, so updating them on every change
        // restarts nothing.
        _beam.Update(_vm);
        _companion.Update(_vm);
    }

    /// <summary>Sizes the layers to the monitor at the current scale and redraws them.</summary>
    private void UpdateAll()
    {
        double width = _vm.Monitor.Bounds.Width / _vm.Scale;
        double height = _vm.Monitor.Bounds.Height / _vm.Scale;
        _root.Width = width;
        _root.Height = height;
        _still.Width = width;
        _still.Height = height;
        UpdateHole();
        UpdatePointer();
        UpdateHighlight();
        UpdateDebug();
        UpdateWorking();
        UpdateCorner();
        _beam.Update(_vm);
        _companion.Update(_vm);
    }

    /// <summary>Dims the whole monitor except the hole, and outlines the hole.</summary>
    private void UpdateHole()
    {
        var screen = new Rect(0, 0, _vm.Monitor.Bounds.Width / _vm.Scale, _vm.Monitor.Bounds.Height / _vm.Scale);
        var dim = new GeometryGroup { FillRule = FillRule.EvenOdd };
        dim.Children.Add(new RectangleGeometry(screen));
        if (_vm.HoleRect is { } hole)
        {
            dim.Children.Add(new RectangleGeometry(ToRect(hole)));
            Put(_holeEdge, hole);
            _holeEdge.Visibility = Visibility.Visible;
        }
        else
            _holeEdge.Visibility = Visibility.Collapsed;
        dim.Freeze();
        _dim.Data = dim;
        _dim.Opacity = _vm.DimOpacity;
    }

    /// <summary>The crosshair lines through the pointer, and the cursor for what a press would do.</summary>
    private void UpdatePointer()
    {
        if (_vm.ShowsCrosshair && _vm.PointerLocation is { } p)
        {
            _crossX.X1 = 0; _crossX.X2 = _root.Width; _crossX.Y1 = _crossX.Y2 = p.Y;
            _crossY.Y1 = 0; _crossY.Y2 = _root.Height; _crossY.X1 = _crossY.X2 = p.X;
            _crossX.Visibility = _crossY.Visibility = Visibility.Visible;
        }
        else
            _crossX.Visibility = _crossY.Visibility = Visibility.Collapsed;
        Cursor = _vm.IsOverCornerButton ? Cursors.Hand : _vm.ShowsCrosshair ? Cursors.Cross : Cursors.Arrow;
    }

    private void UpdateHighlight()
    {
        if (_vm.ShowsWindowHighlight && _vm.WindowHighlight is { } window)
        {
            Put(_highlight, window);
            _highlight.Visibility = Visibility.Visible;
        }
        else
            _highlight.Visibility = Visibility.Collapsed;
    }

    /// <summary>The OCR boxes of --show-ocr-boxes: lines in amber, blocks in green.</summary>
    private void UpdateDebug()
    {
        _debug.Children.Clear();
        foreach (DipRect line in _vm.DebugLineRects)
            _debug.Children.Add(Put(new Rectangle { Stroke = Theme.Brush(Theme.Attention), StrokeThickness = 1 }, line));
        foreach (DipRect block in _vm.DebugBlockRects)
            _debug.Children.Add(Put(new Rectangle { Stroke = Theme.Brush(Theme.Done), StrokeThickness = 1.5 }, block));
    }

    private void UpdateWorking()
    {
        if (_vm.WorkingIndicatorRect is { } rect)
        {
            Put(_working, rect);
            _working.CornerRadius = new CornerRadius(rect.Height / 2);
            _working.Visibility = Visibility.Visible;
        }
        else
            _working.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The peek and expand buttons and the hint of the one under the pointer. They are drawn only:
    /// the view model tests a press against their rectangles itself.
    /// </summary>
    private void UpdateCorner()
    {
        _corner.Children.Clear();
        DipRect? leftmost = null;
        if (_vm.PeekButtonRect is { } peek)
        {
            var button = CornerButton(peek, Icons.Eye(16, Theme.Text, filled: _vm.IsPeeking), _vm.IsHoveringPeekButton || _vm.IsPeeking);
            AutomationProperties.SetAutomationId(button, "PeekButton");
            AutomationProperties.SetName(button, SelectionViewModel.PeekHint);
            _corner.Children.Add(button);
            leftmost = peek;
        }
        if (_vm.ExpandButtonRect is { } expand)
        {
            var button = CornerButton(expand, Icons.Expand(15, Theme.Text), _vm.IsHoveringExpandButton);
            AutomationProperties.SetAutomationId(button, "ExpandButton");
            AutomationProperties.SetName(button, _vm.ExpandHint);
            _corner.Children.Add(button);
            if (leftmost is not { } l || expand.X < l.X) leftmost = expand;
        }
        if (_vm.CornerHint is not { } hint || leftmost is not { } anchor) return;

        // The hint sits just left of the buttons, centred on them, and never off the screen's
        // left edge.
        var label = new Border
        {
            Background = Theme.Brush(Theme.GlassTint),
            BorderBrush = Theme.Brush(Theme.GlassLine),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 4),
            Child = new TextBlock { Text = hint, FontSize = 12, Foreground = Theme.Brush(Theme.Text) },
        };
        AutomationProperties.SetAutomationId(label, "CornerHint");
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(label, Math.Max(0, anchor.X - 6 - label.DesiredSize.Width));
        Canvas.SetTop(label, anchor.Y + (anchor.Height - label.DesiredSize.Height) / 2);
        _corner.Children.Add(label);
    }

    private static Border CornerButton(DipRect rect, FrameworkElement icon, bool lit) => Put(new Border
    {
        Background = lit ? Theme.Brush(Theme.Blue, 0.9) : Theme.Brush(Theme.GlassTint),
        BorderBrush = Theme.Brush(Theme.GlassLine),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(rect.Height / 2),
        Child = icon,
    }, rect);

    /// <summary>Follows the result the view model holds, redrawing its boxes as they change.</summary>
    private void WatchResult(ResultOverlayViewModel? result)
    {
        if (!ReferenceEquals(_shownResult, result))
        {
            if (_shownResult is not null) _shownResult.PropertyChanged -= OnResultChanged;
            _shownResult = result;
            if (result is not null) result.PropertyChanged += OnResultChanged;
        }
        DrawResult();
    }

    private void OnResultChanged(object? sender, PropertyChangedEventArgs e) => DrawResult();

    /// <summary>
    /// The result boxes: the placeholders' plates first, then the translated blocks over them. The
    /// boxes are hidden while the user peeks, so the original shows.
    /// </summary>
    private void DrawResult()
    {
        _result.Children.Clear();
        if (_shownResult is not { } result) return;
        _result.Visibility = result.IsPeeking ? Visibility.Hidden : Visibility.Visible;
        foreach (ResultOverlayViewModel.Block block in result.Blocks.Where(b => b.Text is null))
            _result.Children.Add(Plate(block));
        foreach (ResultOverlayViewModel.Block block in result.Blocks.Where(b => b.Text is not null))
        {
            Border plate = Plate(block);
            plate.Child = new TextBlock
            {
                Text = block.Text,
                FontFamily = Theme.Font,
                FontSize = block.FontSize,
                // The leading the blocks were fitted with.
                LineHeight = WpfTextMeasurer.LineHeight(block.FontSize),
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = Brush(block.Foreground),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = block.IsTruncated ? TextTrimming.CharacterEllipsis : TextTrimming.None,
                // Left is the leading edge: under right-to-left flow it is the right side.
                TextAlignment = block.Alignment == TextAlignmentHint.Center ? TextAlignment.Center : TextAlignment.Left,
                FlowDirection = block.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                Width = block.Rect.Width,
                MaxHeight = block.Rect.Height,
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetAutomationId(plate, $"ResultBlock{block.Id}");
            _result.Children.Add(plate);
        }
    }

    /// <summary>A block's plate in its background colour, BackgroundPadding larger on every side.</summary>
    private static Border Plate(ResultOverlayViewModel.Block block)
    {
        const double pad = ResultOverlayViewModel.BackgroundPadding;
        return Put(new Border
        {
            Background = Brush(block.Background),
            CornerRadius = new CornerRadius(ResultOverlayViewModel.CornerRadius),
            Padding = new Thickness(pad),
            ClipToBounds = true,
        }, block.Rect with { X = block.Rect.X - pad, Y = block.Rect.Y - pad, Width = block.Rect.Width + 2 * pad, Height = block.Rect.Height + 2 * pad });
    }

    private void SwapPanel(TranslationPanelViewModel? panel)
    {
        if (_panel is not null)
        {
            _panel.Detach();
            _root.Children.Remove(_panel);
            _panel = null;
        }
        if (panel is null) return;
        _panel = new TranslationPanelView(panel, () => _vm.Scale);
        // Beneath the companion, which stays on top of everything.
        _root.Children.Insert(_root.Children.IndexOf(_companion), _panel);
    }

    private void SwapBar(LanguageBarViewModel? bar)
    {
        if (_bar is not null)
        {
            _bar.Detach();
            _root.Children.Remove(_bar);
            _bar = null;
        }
        if (bar is null) return;
        _bar = new LanguageBarView(bar, () => _vm.Scale);
        _root.Children.Insert(_root.Children.IndexOf(_companion), _bar);
    }

    private static T Put<T>(T element, DipRect rect) where T : FrameworkElement
    {
        Canvas.SetLeft(element, rect.X);
        Canvas.SetTop(element, rect.Y);
        element.Width = rect.Width;
        element.Height = rect.Height;
        return element;
    }

    private static Rect ToRect(DipRect r) => new(r.X, r.Y, r.Width, r.Height);

    private static SolidColorBrush Brush(RgbColor color)
    {
        var (r, g, b) = color.ToBytes();
        return Theme.Brush(Color.FromRgb(r, g, b));
    }
}
