/*
 * Shows a borderless, topmost status overlay that does not activate, and rebuilds its content from
 * a PillViewModel. Each Changed event from the view model queues Update on the dispatcher. Update
 * asks the view model which monitor to use, hides the window when there is none, and otherwise
 * rebuilds the content, sets click-through, shows the window and then calls Place. Place centres
 * the window at the top of that monitor's work area in device pixels, using the monitor stored in
 * _shownOn. Mouse events, a 150 ms cursor poll and a one-shot away timer report hover to the view
 * model, which decides when the pill closes.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;
using Belvoto.Windows.Features.Translation;
using Belvoto.Windows.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using WpfEffects = System.Windows.Media.Effects;
using WinVertical = System.Windows.VerticalAlignment;
using WinHorizontalAlignment = System.Windows.HorizontalAlignment;
using Rect = Windows.Win32.Foundation.RECT;

namespace Belvoto.Windows.Features.Pill;

/// <summary>The thin pill that reports what Belvoto is doing — and, when you ask for it, keeps your
/// recent translations and turns into a one-click way to change the target language. It follows
/// the mouse to whichever monitor it is on and never takes keyboard focus.</summary>
internal sealed class PillWindow : Window
{
    /// <summary>
    /// Gap in DIPs between the work-area top and the visible glass; Place subtracts the glass's 10
    /// DIP shadow margin, so at Scale 1.5 the window top is (8 - 10) * 1.5 = -3 px and the glass
    /// edge lands 15 - 3 = 12 px, i.e. 8 DIPs, below the work area.
    /// </summary>
    private const double TopMargin = 8;

    private readonly PillViewModel _vm;
    private readonly IMonitorService _monitors;
    private readonly IAppLog _log;
    /// <summary>
    /// Monitor chosen by the last Update; Place does nothing while it is null, which Update sets
    /// whenever it hides the pill.
    /// </summary>
    private MonitorInfo? _shownOn;
    /// <summary>
    /// One Border for the window's lifetime: Rebuild only swaps its Child, CornerRadius and
    /// Padding, and its 10 DIP Margin leaves room inside the transparent window for the drop
    /// shadow.
    /// </summary>
    private readonly Border _glass = new()
    {
        Background = Theme.Brush(Theme.GlassTint, 1),
        BorderBrush = Theme.Brush(Theme.GlassLine, 1),
        BorderThickness = new Thickness(1),
        Margin = new Thickness(10),
        Effect = new WpfEffects.DropShadowEffect
        {
            Color = System.Windows.Media.Colors.Black, BlurRadius = 14, ShadowDepth = 2, Opacity = 0.4
        }
    };
    /// <summary>
    /// Started on MouseLeave only when the view model asks for it, and stopped again if the pointer
    /// re-enters before the delay passes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _awayTimer = new() { Interval = PillViewModel.HoverCloseDelay };
    /// <summary>
    /// Polls the cursor because a click-through window receives no mouse events, so MouseEnter and
    /// MouseLeave cannot report hover then.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pointerCheck = new() { Interval = TimeSpan.FromMilliseconds(150) };

    public PillWindow(PillViewModel vm, IMonitorService monitors, IAppLog log)
    {
        _vm = vm;
        _monitors = monitors;
        _log = log;

        Title = "Belvoto status";
        AutomationProperties.SetAutomationId(this, "Pill");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        // The window follows its content's size, so every Rebuild that changes size raises
        // SizeChanged and re-centres the pill through Place.
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        TextElement.SetFontFamily(this, Theme.Font);
        TextElement.SetForeground(this, Theme.Brush(Theme.Text, 1));
        Content = _glass;

        SourceInitialized += (_, _) =>
        {
            // Keep the pill out of the taskbar and Alt+Tab, and keep it from taking keyboard
            // focus away from whatever the user was typing in.
            HWND hwnd = (HWND)new System.Windows.Interop.WindowInteropHelper(this).Handle;
            nint ex = PInvoke.GetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
            // WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE are OR-ed into the existing style, so WPF's own
            // extended styles are kept.
            ex |= ((nint)WINDOW_EX_STYLE.WS_EX_TOOLWINDOW | 0x08000000 /*WS_EX_NOACTIVATE*/);
            PInvoke.SetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE, ex);
        };
        // Place is queued at Loaded priority so it runs after the pending layout for the new DPI,
        // when GetWindowRect already reports the new pixel width.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(Place, System.Windows.Threading.DispatcherPriority.Loaded);
        SizeChanged += (_, _) => Place();
        MouseEnter += (_, _) => { _awayTimer.Stop(); _vm.HoverChanged(true); };
        // HoverChanged's result decides whether leaving should start the close countdown at all.
        MouseLeave += (_, _) => { if (_vm.HoverChanged(false)) _awayTimer.Start(); };
        // One-shot: the timer stops itself so PointerStayedAway is reported once per departure.
        _awayTimer.Tick += (_, _) => { _awayTimer.Stop(); _vm.PointerStayedAway(); };
        _pointerCheck.Tick += (_, _) => CheckPointer();

        // Changed drives the full show, hide and place cycle; PropertyChanged only rebuilds
        // content for the language-related properties.
        _vm.Changed += OnChanged;
        _vm.PropertyChanged += OnPropertyChanged;
    }

    private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // These properties change only the history panel's content, so a Rebuild is enough; any
        // size change then re-centres the window through SizeChanged.
        if (e.PropertyName is nameof(PillViewModel.IsChoosingLanguage) or nameof(PillViewModel.Target)
            or nameof(PillViewModel.TargetOptions))
            Rebuild();
    }

    /// <summary>
    /// Update is queued at Background priority on the window's dispatcher, so it runs after input
    /// and rendering work; each Changed event queues its own Update.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Update, System.Windows.Threading.DispatcherPriority.Background);

    private void Update()
    {
        // Placement is given the current monitor list on every update; null means the pill should
        // not be shown anywhere.
        MonitorInfo? under = _vm.Placement(_monitors.Monitors());
        if (under is null)
        {
            _pointerCheck.Stop();
            if (IsVisible) Hide();
            _shownOn = null;
            return;
        }

        // Languages are loaded the first time the history is shown, before Rebuild reads
        // TargetOptions to build the picker.
        if (_vm.Content == PillViewModel.PillContent.History && _vm.TargetOptions.Count == 0)
            _vm.LoadLanguages();

        Rebuild();
        // Pointer events pass straight through while there is nothing of ours to click.
        SetClickThrough(_vm.Content == PillViewModel.PillContent.Status);
        _shownOn = under;
        if (!IsVisible)
            Show();
        // Forces measure and arrange so the native window has its new size before Place reads it
        // with GetWindowRect.
        UpdateLayout();
        Place();

        // Watch the pointer while the pill waits for it or keeps the history open.
        if (_vm.WatchesPointer || _vm.Content == PillViewModel.PillContent.History)
            _pointerCheck.Start();
        else
            _pointerCheck.Stop();
    }

    /// <summary>
    /// Adds or removes WS_EX_TRANSPARENT so mouse input either passes through the pill or reaches
    /// its buttons.
    /// </summary>
    private void SetClickThrough(bool clickThrough)
    {
        // EnsureHandle creates the native window if needed, because Update calls this before the
        // first Show.
        HWND hwnd = (HWND)new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        // Tool-window and no-activate are OR-ed in again so every write of the extended style
        // keeps them.
        nint ex = PInvoke.GetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE) | (nint)WINDOW_EX_STYLE.WS_EX_TOOLWINDOW | 0x08000000;
        // Only the transparent bit is cleared when click-through is turned off; the other bits
        // stay as read.
        ex = clickThrough ? ex | 0x00000020 /*WS_EX_TRANSPARENT*/ : unchecked(ex & ~0x00000020);
        PInvoke.SetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE, ex);
    }

    /// <summary>Centred at the top of the work area on the monitor the pointer is on.</summary>
    private void Place()
    {
        MonitorInfo? under = _shownOn;
        // Returns before the first Update has chosen a monitor and while the pill is hidden.
        if (under is null || !IsVisible) return;
        HWND hwnd = (HWND)new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // A null handle means the native window does not exist yet, so there is nothing to move.
        if (hwnd.IsNull) return;

        // GetWindowRect is in pixels, and so are the monitor's work-area coordinates — and the
        // shadow margin sits inside that rect, so the pill itself looks a few pixels lower than
        // its window.
        PInvoke.GetWindowRect(hwnd, out Rect rect);
        // Width in pixels includes the shadow margin on both sides, so the glass stays centred;
        // e.g. a work area at X 1920 of width 2560 and a 420 px window give x = 1920 + 1070 =
        // 2990.
        int width = rect.right - rect.left;
        int x = under.WorkArea.X + (under.WorkArea.Width - width) / 2;
        // The DIP offset is converted to pixels with the monitor's Scale and rounded, as
        // SetWindowPos takes whole pixels.
        int y = under.WorkArea.Y + (int)Math.Round((TopMargin - 10) * under.Scale);
        // SWP takes device pixels, not WPF's device-independent units — passing Left/Top here would
        // shrink the offsets by the monitor's DPI scale.
        if (!PInvoke.SetWindowPos(hwnd, PInvoke.HWND_TOPMOST, x, y, 0, 0,
            SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE | SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW))
            _log.Warn("pill", $"SetWindowPos failed: {Marshal.GetLastWin32Error()}");
    }

    /// <summary>Tells the view model whether the pointer is over the pill, measured against the
    /// window's screen rectangle so it works while the window is click-through too.</summary>
    private void CheckPointer()
    {
        // The timer also runs while the history is open, but cursor position is reported only
        // while the view model watches the pointer.
        if (!_vm.WatchesPointer) return;
        System.Drawing.Point cursor;
        PInvoke.GetCursorPos(out cursor);
        PInvoke.GetWindowRect((HWND)new System.Windows.Interop.WindowInteropHelper(this).Handle, out Rect rect);
        // Left and top are inclusive, right and bottom exclusive, as in a Win32 RECT.
        bool over = cursor.X >= rect.left && cursor.X < rect.right && cursor.Y >= rect.top && cursor.Y < rect.bottom;
        // The UTC timestamp lets the view model measure how long the pointer has been over or
        // away.
        _vm.PointerChecked(over, DateTime.UtcNow);
    }

    private void Rebuild()
    {
        // History content wins; every other content state gets the status layout.
        if (_vm.Content == PillViewModel.PillContent.History) { BuildHistory(); return; }
        BuildStatus();
    }

    // The short-lived status pill.
    private void BuildStatus()
    {
        _glass.CornerRadius = new CornerRadius(17);
        _glass.Padding = new Thickness(14, 7, 16, 8);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The spinner takes precedence; done and error show an icon only when no spinner is shown.
        if (_vm.ShowsSpinner)
        {
            FrameworkElement dots = Controls.Dots(Theme.BlueLight);
            dots.Margin = new Thickness(0, 0, 9, 0);
            row.Children.Add(dots);
        }
        else if (_vm.IsDone)
            row.Children.Add(Icons.Check(13, Theme.Done));
        else if (_vm.IsError)
            row.Children.Add(Icons.Warning(14, Theme.Attention));

        // The label is added after this, so the last child here is the icon just added, which gets
        // a right gap before the text.
        if (_vm.IsDone || _vm.IsError)
        {
            FrameworkElement last = (FrameworkElement)row.Children[^1];
            last.Margin = new Thickness(0, 1, 8, 0);
        }

        // MaxWidth with an ellipsis keeps a long status on a single line of at most 420 DIPs.
        var label = new System.Windows.Controls.TextBlock
        {
            Text = _vm.StatusText ?? "",
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            MaxWidth = 420,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        AutomationProperties.SetAutomationId(label, "PillStatus");
        row.Children.Add(label);

        _glass.Child = row;
    }

    /// <summary>History and language choice.</summary>
    private void BuildHistory()
    {
        _glass.CornerRadius = new CornerRadius(16);
        _glass.Padding = new Thickness(0);

        // Fixed width, so new records and the language list grow the panel only downwards.
        var column = new StackPanel { Width = 380 };

        var title = new System.Windows.Controls.TextBlock
        {
            Text = PillViewModel.HistoryTitle,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(16, 12, 16, 8),
        };
        AutomationProperties.SetAutomationId(title, "PillHistoryTitle");
        column.Children.Add(title);

        var list = new StackPanel { Margin = new Thickness(16, 0, 16, 8) };
        // With no records the placeholder is shown and the loop below adds nothing.
        if (_vm.Records.Count == 0)
        {
            list.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = PillViewModel.EmptyHistoryText,
                FontSize = 12.5,
                Foreground = Theme.Brush(Theme.TextSecondary, 1),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // Each record is paired with its index, used both for the top gap (none on the first) and
        // for the automation id.
        foreach ((Core.Models.TranslationRecord record, int index) in _vm.Records.Select((r, i) => (r, i)))
        {
            var entry = new StackPanel { Margin = new Thickness(0, index == 0 ? 0 : 10, 0, 0) };
            // MaxHeight 52.5 is three times the 17.5 LineHeight, and BlockLineHeight makes each
            // line exactly that tall, so a translation shows at most three lines and ends with a
            // word ellipsis.
            var text = new System.Windows.Controls.TextBlock
            {
                Text = Flat(record.Translation),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 52.5,
                TextTrimming = TextTrimming.WordEllipsis,
                LineHeight = 17.5,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
            AutomationProperties.SetAutomationId(text, $"Record{index}");
            entry.Children.Add(text);
            // Second line: language pair and original text, kept to one line and trimmed with a
            // character ellipsis.
            entry.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = record.Languages + " · " + Flat(record.Original),
                FontSize = 11.5,
                Foreground = Theme.Brush(Theme.TextSecondary, 1),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
            list.Children.Add(entry);
        }
        // The record list scrolls once it passes 320 DIPs instead of growing the window further.
        column.Children.Add(new System.Windows.Controls.ScrollViewer
        { Content = list, MaxHeight = 320, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
        column.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = Theme.Brush(Theme.GlassLine, 1) });

        var targetRow = new System.Windows.Controls.DockPanel { Margin = new Thickness(16, 8, 10, 10) };
        targetRow.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = PillViewModel.TargetLabel,
            FontSize = 12.5,
            Foreground = Theme.Brush(Theme.TextSecondary, 1),
            VerticalAlignment = WinVertical.Center,
        });
        // Not focusable, so a click does not move keyboard focus; the Tag carries a CornerRadius
        // alongside the QuietButton template.
        var targetButton = new System.Windows.Controls.Button
        {
            Template = Controls.QuietButton,
            Background = System.Windows.Media.Brushes.Transparent,
            Tag = new CornerRadius(6),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = WinHorizontalAlignment.Right,
            Focusable = false,
        };
        var targetLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        targetLine.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = _vm.TargetName,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Brush(Theme.Text, 1),
        });
        targetLine.Children.Add(Icons.ChevronDown(10, Theme.TextSecondary).Also(c => c.Margin = new Thickness(6, 1, 0, 0)));
        targetButton.Content = targetLine;
        AutomationProperties.SetAutomationId(targetButton, "PillTarget");
        AutomationProperties.SetName(targetButton, "Translate into " + _vm.TargetName);
        // Toggling changes IsChoosingLanguage, and OnPropertyChanged then rebuilds the panel with
        // or without the options.
        targetButton.Click += (_, _) => _vm.ToggleLanguageList();
        targetRow.Children.Add(targetButton);
        column.Children.Add(targetRow);

        // Language buttons exist only while the list is open.
        if (_vm.IsChoosingLanguage)
        {
            var options = new System.Windows.Controls.WrapPanel { Margin = new Thickness(12, 0, 12, 12) };
            foreach (Core.Logic.LanguageOption option in _vm.TargetOptions)
            {
                // The current target gets a tinted background so it can be seen among the options.
                bool chosen = _vm.IsTarget(option);
                var entry = new System.Windows.Controls.Button
                {
                    Template = Controls.QuietButton,
                    Background = chosen ? Theme.Brush(Theme.Blue, 0.35) : System.Windows.Media.Brushes.Transparent,
                    Tag = new CornerRadius(6),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(2),
                    Focusable = false,
                    Content = new System.Windows.Controls.TextBlock
                    {
                        Text = option.Name,
                        FontSize = 12.5,
                        Foreground = Theme.Brush(Theme.Text, 1),
                    },
                };
                AutomationProperties.SetAutomationId(entry, "PillLanguage_" + option.Language);
                // The foreach variable is fresh on each iteration, so each button's handler
                // chooses its own option.
                entry.Click += (_, _) => _vm.ChooseTarget(option);
                options.Children.Add(entry);
            }
            column.Children.Add(new System.Windows.Controls.ScrollViewer
            { Content = options, MaxHeight = 200, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
        }

        _glass.Child = column;

        // Joins lines with single spaces and drops empty ones, e.g. "a\r\n\r\nb" becomes "a b".
        static string Flat(string text) => string.Join(" ", text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
    }
}
