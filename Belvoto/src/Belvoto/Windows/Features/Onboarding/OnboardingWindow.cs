/*
 * Runs a fixed-size first-run window that shows one page at a time from the view model and
 * rebuilds it whenever the view model's CurrentPage changes. Each page builder creates its
 * controls, registers ambient animation loops through NewLoop and adds closures to _refresh that
 * copy view-model state into those controls. Every view-model change runs all refresh closures
 * while _syncing is raised, so selection and toggle handlers can tell the window's own writes from
 * user input. Build tears down the old page's loops and closures, builds the new page and footer,
 * runs one refresh, then animates the page in and starts its loops. Closing the window reports to
 * the view model unless CloseByAction or an app quit caused it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Belvoto.Core.ViewModels;
using Belvoto.Windows.App;
using Belvoto.Windows.Shared;

namespace Belvoto.Windows.Features.Onboarding;

using Run = System.Windows.Documents.Run;

/// First-run window.
internal sealed class OnboardingWindow : Window
{
    private readonly OnboardingViewModel _vm;
    private readonly Belvoto.Core.Services.IAppLog _log;
    /// <summary>
    /// Holds only the current page. Loops are started and stopped against this grid.
    /// </summary>
    private readonly Grid _page = new();
    /// <summary>
    /// Holds the step dots and the action buttons. Because LastChildFill is false, the last button
    /// keeps its own width and is not stretched.
    /// </summary>
    private readonly DockPanel _footer = new() { LastChildFill = false, Margin = new Thickness(28, 0, 28, 22) };
    /// <summary>Ambient loops on the current page, each with its start delay; stopped before the next page.</summary>
    private readonly List<(Loop Loop, TimeSpan Delay)> _loops = [];
    /// <summary>Re-flows each page's conditional parts on a state change.</summary>
    private readonly List<Action> _refresh = [];
    private static ResourceDictionary Styles => Application.Current.Resources;
    /// <summary>
    /// Set by CloseByAction so that the Closing handler can tell a programmatic close from the user
    /// closing the window.
    /// </summary>
    private bool _closedByAction;
    /// <summary>Non-zero while a control's value is being set from the ViewModel. Absorbs WPF's
    /// echo of those changes.</summary>
    private int _syncing;
    /// <summary>
    /// The language page's status text, which pops when the download becomes ready. Build resets it
    /// to null, so other pages never pop it.
    /// </summary>
    private TextBlock? _readyStatus;

    public OnboardingWindow(OnboardingViewModel vm, Belvoto.Core.Services.IAppLog log)
    {
        _vm = vm;
        _log = log;

        AutomationProperties.SetAutomationId(this, "OnboardingWindow");
        // The content grid has a fixed size, so sizing to content makes the window exactly 640 by
        // 486 plus its chrome. Resizing is off, so that size holds.
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        TextElement.SetFontFamily(this, Theme.Font);
        Background = OnboardingArt.Ground.Brush(1);

        Content = new Grid
        {
            Width = 640,
            Height = 486,
            RowDefinitions =
            {
                new RowDefinition(),                                  // scene + text
                new RowDefinition { Height = GridLength.Auto },       // footer panel
            },
            Children = { _page, _footer },
        };
        // The footer goes in the auto-height row, and the page takes whatever height is left.
        Grid.SetRow(_footer, 1);
        DarkWindow.Apply(this);

        // Unsubscribed in Closed. Otherwise the view model would go on calling Build and the
        // refreshes on a closed window.
        _vm.PropertyChanged += OnChanged;
        Closing += (_, _) =>
        {
            // Notifies the view model only for a close that neither CloseByAction nor the app's
            // quit caused, such as the user closing the window.
            if (!_closedByAction && !AppNavigator.IsQuitting) _vm.WindowClosed();
        };
        Closed += (_, _) =>
        {
            _vm.PropertyChanged -= OnChanged;
            StopLoops();
        };

        // Runs after the subscription, so the first page reflects the view model's current state.
        Build();
    }

    public OnboardingViewModel ViewModel => _vm;

    public void CloseByAction()
    {
        // Must be set before Close, because Closing runs synchronously inside it.
        _closedByAction = true;
        Close();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Change notifications from another thread are re-posted to the UI thread. The handler
        // then runs again later with the same arguments.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnChanged(sender, e)); return; }
        switch (e.PropertyName)
        {
            case nameof(OnboardingViewModel.CurrentPage):
                // Build runs every refresh itself, so this returns to avoid running them twice.
                Build(); return;
            case nameof(OnboardingViewModel.SecondaryButtonTitle):
                // The button titles are captured when the footer is built, so a new secondary
                // title needs a fresh footer. The refreshes still run afterwards.
                BuildFooter(); break;
            case nameof(OnboardingViewModel.DownloadState):
                // _readyStatus is non-null only while the language page is showing, so the pop
                // happens only there.
                if (_vm.DownloadState == OnboardingViewModel.DownloadPhase.Ready && _readyStatus is not null)
                    OnboardingArt.Pop(_readyStatus);
                break;
        }
        // Refresh writes to combo boxes and toggles raise their change events synchronously. The
        // raised counter makes those handlers ignore them.
        _syncing++;
        try { foreach (var refresh in _refresh) refresh(); }
        finally { _syncing--; }
    }

    // MARK: - Pages

    private void Build()
    {
        // The old loops must stop while _loops still lists them. After Clear nothing could reach
        // them, and they would keep running on _page.
        StopLoops();
        _loops.Clear();
        _refresh.Clear();
        _readyStatus = null;
        Title = OnboardingViewModel.WindowTitle;

        // Any page other than Welcome, Language or TryIt gets the Done page.
        FrameworkElement page = _vm.CurrentPage switch
        {
            OnboardingViewModel.Page.Welcome => WelcomePage(),
            OnboardingViewModel.Page.Language => LanguagePage(),
            OnboardingViewModel.Page.TryIt => TryItPage(),
            _ => DonePage(),
        };
        _page.Children.Clear();
        _page.Children.Add(page);
        // This first refresh runs before layout, so the progress track's ActualWidth is still 0
        // here. The track's SizeChanged handler sets the fill width once the track is measured.
        _syncing++;
        try { foreach (var refresh in _refresh) refresh(); }
        finally { _syncing--; }

        BuildFooter();
        // With animation off, the page appears at once and its loops are never started. They stay
        // registered, so StopLoops still reaches them.
        if (!Belvoto.Windows.Features.Translation.Controls.Animate) return;
        // The new page rises into place, and its ambient loops start.
        var rise = new TranslateTransform(0, 8);
        page.RenderTransform = rise;
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
        rise.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(250)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        // Loops start only after the page is in the tree, because each one is started against
        // _page.
        foreach (var (loop, delay) in _loops) StartLoop(loop, delay);
    }

    /// <summary>
    /// Starts a loop after its delay, unless the page it belongs to has been replaced in the meantime.
    /// </summary>
    private void StartLoop(Loop loop, TimeSpan delay)
    {
        // A zero or negative delay starts the loop immediately, without a timer.
        if (delay <= TimeSpan.Zero) { TryStart(loop); return; }
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Build clears _loops when the page changes, so a loop from a replaced page is no
            // longer found here and never starts. The match is by reference, so an equal but
            // different loop does not count.
            if (_loops.Any(l => ReferenceEquals(l.Loop, loop))) TryStart(loop);
        };
        timer.Start();
    }

    /// <summary>
    /// Starts one loop, letting it stay stopped rather than letting it end the page.
    /// Every loop is still stopped by <see cref="StopLoops"/>.
    /// </summary>
    private void TryStart(Loop loop)
    {
        // Only these two exception types are logged and swallowed. The page is still shown with
        // that loop idle. Any other exception propagates.
        try { loop.Start(_page); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            _log.Error("onboarding", $"a {_vm.CurrentPage} animation could not start; showing it still", e);
        }
    }

    private void StopLoops()
    {
        // Also stops loops whose delayed start has not fired yet. Their timers then find them gone
        // from _loops once Build has cleared the list.
        foreach (var (loop, _) in _loops) loop.Stop(_page);
    }

    /// <summary>Registers an ambient loop and returns it. <paramref name="delaySeconds"/> is its start delay.</summary>
    private Loop NewLoop(double seconds, double delaySeconds = 0)
    {
        // Only registers the loop. Build decides whether and when it starts.
        var loop = new Loop(seconds);
        _loops.Add((loop, TimeSpan.FromSeconds(delaySeconds)));
        return loop;
    }

    private void BuildFooter()
    {
        // Rebuilt from scratch each time, so the button handlers always capture the view model's
        // current actions and titles.
        _footer.Children.Clear();

        var steps = new StepDots { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(steps, "OnboardingSteps");
        AutomationProperties.SetName(steps, $"Step {_vm.PageNumberText}");
        // One dot per counted page: the current one 22 wide in blue, earlier ones light blue,
        // later ones dim white. With PageNumber 2 of 3, the dots are light, wide blue, then dim. A
        // PageNumber outside 1 to CountedPages widens no dot.
        for (var n = 1; n <= OnboardingViewModel.CountedPages; n++)
            steps.Children.Add(new Border
            {
                Width = n == _vm.PageNumber ? 22 : 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 6, 0),
                Background = n == _vm.PageNumber
                    ? Theme.Blue.Brush()
                    : n < _vm.PageNumber
                        ? Theme.BlueLight.Brush()
                        : Colors.White.Brush(0.2),
            });
        // Buttons docked Right stack leftward in the order they are added. The primary therefore
        // sits at the far right and the secondary to its left.
        DockPanel.SetDock(steps, Dock.Left);
        _footer.Children.Add(steps);

        // Primary is the default button: Return activates it,
        // unless focus sits in a control that uses Return itself.
        Button? primary = null;
        if (_vm.HasPrimaryButton)
        {
            primary = MakeButton(_vm.PrimaryButtonTitle, "OnboardingPrimary", _vm.PrimaryAction, "PrimaryButton");
            primary.IsDefault = true;
            _footer.Children.Add(primary);
        }
        // Matches only a non-null title. Without one, there is no secondary button.
        if (_vm.SecondaryButtonTitle is { } titled)
        {
            var secondary = MakeButton(titled, "OnboardingSecondary", _vm.SecondaryAction, "SecondaryButton");
            _footer.Children.Add(secondary);
            // Focus goes to the secondary button only when there is no primary button. Otherwise
            // the primary's Focus below wins.
            if (primary is null) secondary.Focus();   // the Done page's single Close button
        }
        primary?.Focus();
    }

    private static Button MakeButton(string title, string id, Action action, string style)
    {
        var button = new Button
        {
            Content = title,
            Style = (Style)Styles[style],
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 34,
            FontSize = 14,
        };
        DockPanel.SetDock(button, Dock.Right);
        AutomationProperties.SetAutomationId(button, id);
        AutomationProperties.SetName(button, title);
        // The action is the delegate read when the footer was built. A change of action needs a
        // footer rebuild.
        button.Click += (_, _) => action();
        return button;
    }

    // MARK: - Welcome : a desktop, a pointer, then the window

    private static TextBlock PageTitle(string text, double size = 28)
    {
        // Every page's title shares one automation id, so UI tests find it the same way on each
        // page.
        var title = OnboardingArt.Text(text, size, Theme.Text, FontWeights.SemiBold);
        AutomationProperties.SetAutomationId(title, "OnboardingTitle");
        return title;
    }

    private static TextBlock PageBody(string text, double top)
    {
        var body = OnboardingArt.Text(text, 15, Theme.TextSecondary);
        body.LineHeight = 23;
        body.Margin = new Thickness(0, top, 0, 0);
        AutomationProperties.SetAutomationId(body, "OnboardingBody");
        return body;
    }

    /// <summary>A one-line status that says nothing while it has nothing to say.</summary>
    private TextBlock Message(string id, Func<string?> text, Func<Color> color, double size = 13)
    {
        // Starts empty. The registered refresh fills it in, so it shows nothing until the first
        // refresh runs.
        var block = OnboardingArt.Text("", size, Theme.TextSecondary);
        AutomationProperties.SetAutomationId(block, id);
        _refresh.Add(() =>
        {
            var message = text();
            block.Text = message ?? "";
            block.Foreground = color().Brush();
            // A null message collapses the block so that it takes no space. An empty string would
            // stay visible but blank.
            block.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        });
        return block;
    }

    private FrameworkElement WelcomePage()
    {
        var page = new StackPanel();

        // A shortcut such as "Ctrl+Shift+T" becomes three key names for the demo. With no
        // shortcut, the demo gets an empty key list.
        var keys = _vm.RegionShortcut?.Split('+') ?? [];
        page.Children.Add(OnboardingArt.WelcomeDemo(keys, NewLoop(7)).Also(h => h.Margin = new Thickness(0, 4, 0, 0)));

        var text = new StackPanel { Margin = new Thickness(40, 22, 40, 0) };
        text.Children.Add(PageTitle(_vm.Title, 30));
        text.Children.Add(PageBody(_vm.Body, 10));
        var note = OnboardingArt.Text(
            OnboardingViewModel.AnalyticsNote,
            13, OnboardingArt.Muted);
        note.LineHeight = 19.5;
        note.Margin = new Thickness(0, 12, 0, 0);
        AutomationProperties.SetAutomationId(note, "AnalyticsNote");
        text.Children.Add(note);
        page.Children.Add(text);

        return page;
    }

    // MARK: - Languages : pick a pair, fetch its model

    private FrameworkElement LanguagePage()
    {
        var page = new StackPanel { Margin = new Thickness(40, 8, 40, 0) };
        page.Children.Add(PageTitle(_vm.Title));
        page.Children.Add(PageBody(_vm.Body, 8));

        // Two equal columns with a 12 px gap between them. The Into picker goes in column 2.
        var pair = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        pair.ColumnDefinitions.Add(new ColumnDefinition());
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        pair.ColumnDefinitions.Add(new ColumnDefinition());
        pair.Children.Add(Picker(OnboardingViewModel.FromLabel, "LanguageFrom",
            () => _vm.FromOptions, () => _vm.From, v => _vm.From = v));
        pair.Children.Add(Picker(OnboardingViewModel.IntoLabel, "LanguageInto",
            () => _vm.IntoOptions, () => _vm.Into, v => _vm.Into = v)
            .Also(p => Grid.SetColumn(p, 2)));
        page.Children.Add(pair);

        // Three loops of 1.2 s each, starting 0, 0.4 and 0.8 s apart, so the drops are staggered
        // across one cycle.
        var (icon, arrow, drops) = OnboardingArt.DownloadIcon([NewLoop(1.2), NewLoop(1.2, 0.4), NewLoop(1.2, 0.8)]);
        icon.Margin = new Thickness(0, 0, 16, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(icon, Dock.Left);

        var download = new Button
        {
            Content = OnboardingViewModel.DownloadButtonTitle,
            Style = (Style)Styles["SecondaryButton"],
            FontSize = 14,
            MinHeight = 34,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(download, "LanguageDownload");
        AutomationProperties.SetName(download, OnboardingViewModel.DownloadButtonTitle);
        // Starts the download without blocking the UI. The view model's property changes drive the
        // progress display through the refresh below.
        download.Click += async (_, _) => await _vm.DownloadAsync();
        DockPanel.SetDock(download, Dock.Right);

        var pairName = OnboardingArt.Text("", 14, Theme.Text, FontWeights.SemiBold);

        const double tickSize = 16;
        var tick = Icons.Check(tickSize, OnboardingArt.Mint);
        tick.Margin = new Thickness(0, 0, 6, 0);
        var status = OnboardingArt.Text("", 14, Theme.TextSecondary)
            .Also(t => t.TextWrapping = TextWrapping.Wrap);   // a long status wraps rather than widening the window
        AutomationProperties.SetAutomationId(status, "LanguageStatus");
        var ready = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        ready.Children.Add(tick);
        ready.Children.Add(status);
        _readyStatus = status;

        // Labels and status above the bar.
        var labels = new DockPanel();
        // The ready status docks right, and pairName, added last, fills the remaining width.
        DockPanel.SetDock(ready, Dock.Right);
        labels.Children.Add(ready);
        labels.Children.Add(pairName);

        var track = new PeerBorder
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = Colors.White.Brush(0.08),
            ClipToBounds = true,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Width is the download fraction of the track's width, so it starts at 0 and grows from
        // the left.
        var fill = new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = Theme.Blue.Brush(),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0,
            ClipToBounds = true,
        };
        var sweep = NewLoop(1.3);
        var gleam = new System.Windows.Shapes.Rectangle
        {
            Width = 90,
            Fill = new LinearGradientBrush(new GradientStopCollection
            {
                new(Color.FromArgb(0, 255, 255, 255), 0),
                new(Color.FromArgb(89, 255, 255, 255), 0.5),
                new(Color.FromArgb(0, 255, 255, 255), 1),
            }, 0),
            RenderTransform = new TranslateTransform(-90, 0),
        };
        sweep.X(gleam, null, (0, -90), (100, 400));
        fill.Child = new Canvas { Children = { gleam } };
        // The gleam sits on a Canvas, which does not size its children, so its height matches the
        // 8 px track explicitly.
        gleam.Height = 8;

        track.Child = fill;
        // Keeps the fill in proportion when the track is laid out or resized. For example, a 300
        // px track at progress 0.4 gives a 120 px fill. Null progress gives 0.
        track.SizeChanged += (_, _) => fill.Width = track.ActualWidth * (_vm.DownloadProgress ?? 0);
        AutomationProperties.SetAutomationId(track, "LanguageProgress");

        // Returns null, which collapses the message, unless the view model asks for help. It then
        // shows the download error, or the default help when there is none. Errors are drawn in
        // amber and help in muted colour.
        var help = Message("LanguageHelp", () =>
            !_vm.ShowsDownloadHelp ? null : _vm.DownloadError ?? OnboardingViewModel.DownloadHelp,
            () => _vm.DownloadError is null ? OnboardingArt.Muted : OnboardingArt.Amber, size: 12.5);
        help.Margin = new Thickness(0, 8, 0, 0);

        var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(labels);
        actions.Children.Add(track);
        actions.Children.Add(help);

        var model = new DockPanel();
        model.Children.Add(icon);
        model.Children.Add(download);
        model.Children.Add(actions);

        // The three children share one cell, so the card, the glow and the content are drawn on
        // top of each other in that order.
        var row = new Grid { Margin = new Thickness(0, 14, 0, 0), MinHeight = 78 };
        // The surface card, its glow and its white stroke.
        row.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = OnboardingArt.Brush(0x131722, 1),
        });
        row.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = new RadialGradientBrush
            {
                Center = new Point(0, 0),
                GradientOrigin = new Point(0, 0),
                RadiusX = 0.6,
                RadiusY = 1.4,
                GradientStops =
                {
                    new GradientStop(OnboardingArt.Rgb(0x3D7BFF, 0.18), 0),
                    new GradientStop(OnboardingArt.Rgb(0x3D7BFF, 0), 1),
                },
            },
            BorderBrush = Colors.White.Brush(0.08),
            BorderThickness = new Thickness(1),
        });
        row.Children.Add(new Border { Padding = new Thickness(16, 14, 16, 14), Child = model });
        page.Children.Add(row);

        // Re-run on every view-model change. The tick, the mint status and the mint arrow all
        // appear together only in the Ready phase.
        _refresh.Add(() =>
        {
            var loading = _vm.DownloadState == OnboardingViewModel.DownloadPhase.Downloading;
            pairName.Text = _vm.PairTitle;
            status.Text = _vm.DownloadStatusText;
            status.Foreground = (_vm.DownloadState == OnboardingViewModel.DownloadPhase.Ready ? OnboardingArt.Mint : Theme.TextSecondary).Brush();
            status.FontWeight = _vm.DownloadState == OnboardingViewModel.DownloadPhase.Ready ? FontWeights.SemiBold : FontWeights.Normal;
            tick.Visibility = _vm.DownloadState == OnboardingViewModel.DownloadPhase.Ready ? Visibility.Visible : Visibility.Collapsed;
            // The bar shows only while downloading. It is collapsed before and after.
            track.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            fill.Width = track.ActualWidth * (_vm.DownloadProgress ?? 0);
            download.Visibility = _vm.CanDownload ? Visibility.Visible : Visibility.Collapsed;
            // Without animation, the fixed arrow stands in for the drops.
            var showDrops = loading && Translation.Controls.Animate;
            drops.Visibility = showDrops ? Visibility.Visible : Visibility.Collapsed;
            arrow.Visibility = showDrops ? Visibility.Collapsed : Visibility.Visible;
            arrow.Stroke = (_vm.DownloadState == OnboardingViewModel.DownloadPhase.Ready ? OnboardingArt.Mint : Theme.BlueLight).Brush();
        });

        return page;
    }

    /// <summary>
    /// The getters are re-read on each refresh, so the picker follows the view model's current
    /// options and value rather than those present at build time.
    /// </summary>
    private FrameworkElement Picker(string label, string id,
        Func<IReadOnlyList<Belvoto.Core.Logic.LanguageOption>> options, Func<string?> current, Action<string> choose)
    {
        var stack = new StackPanel();
        stack.Children.Add(OnboardingArt.Text(label, 13, Theme.TextSecondary));

        var itemText = new FrameworkElementFactory(typeof(TextBlock));
        // Items show their Name. SelectedValuePath makes SelectedValue the option's Language
        // string, which is what choose receives.
        itemText.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        var combo = new ComboBox
        {
            Style = (Style)Styles["DarkCombo"],
            Height = 40,
            FontSize = 15,
            Margin = new Thickness(0, 6, 0, 0),
            MinWidth = 0,
            SelectedValuePath = "Language",
            ItemTemplate = new DataTemplate { VisualTree = itemText },
        };

        AutomationProperties.SetAutomationId(combo, id);
        AutomationProperties.SetName(combo, label);
        combo.SelectionChanged += (_, _) =>
        {
            // A programmatic change (a refresh, or the other selector's swap) is not a user
            // choice; acting on it would feed the ViewModel its own value back.
            if (_syncing > 0 || combo.SelectedValue is not string language || language == current()) return;
            choose(language);
        };

        _refresh.Add(() =>
        {
            // ItemsSource is replaced only when the view model hands back a different list
            // instance, so an unchanged list keeps its selection. The selected value is set after
            // the source, so it applies to the new items.
            if (!ReferenceEquals(combo.ItemsSource, options())) combo.ItemsSource = options();
            combo.SelectedValue = current();
            combo.IsEnabled = _vm.CanChangePair;
        });

        stack.Children.Add(combo);
        return stack;
    }

    // MARK: - Try it : palette + an open example menu

    private FrameworkElement TryItPage()
    {
        var page = new StackPanel { Margin = new Thickness(40, 4, 40, 0) };
        page.Children.Add(PageTitle(_vm.Title));

        var hints = new PeerWrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        AutomationProperties.SetAutomationId(hints, "TryItHints");
        // Hints are numbered from 1 in the order the view model lists them.
        var step = 0;
        foreach (var hint in _vm.TryItHints)
        {
            step++;
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 4) };
            item.Children.Add(new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = Theme.Blue.Brush(0.18),
                Margin = new Thickness(0, 0, 8, 0),
                Child = OnboardingArt.Text(step.ToString(CultureInfo.InvariantCulture), 12, Theme.BlueLight, FontWeights.SemiBold)
                    .Also(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }),
            });
            var text = OnboardingArt.Text("", 14, OnboardingArt.Soft)
                .Also(t => { t.TextWrapping = TextWrapping.Wrap; t.VerticalAlignment = VerticalAlignment.Center; });
            // The shortcut after "Press " is drawn heavier and brighter than the words
            // around it, as a second run.
            if (hint.StartsWith("Press ", StringComparison.Ordinal))
            {
                text.Inlines.Add(new Run("Press "));
                text.Inlines.Add(new Run(hint["Press ".Length..]) { FontWeight = FontWeights.SemiBold, Foreground = Theme.Text.Brush() });
            }
            else
            {
                text.Text = hint;
            }
            item.Children.Add(text);
            hints.Children.Add(item);
        }
        page.Children.Add(hints);

        // Its single loop is registered on this page, so it stops when the page is replaced.
        page.Children.Add(OnboardingArt.SampleMenu(NewLoop(2.2)));

        // The hint names the shortcut that opens it; the body names what to do with it.
        var body = OnboardingArt.Text(_vm.Body, 13, OnboardingArt.Muted);
        body.Margin = new Thickness(0, 14, 0, 0);
        AutomationProperties.SetAutomationId(body, "OnboardingBody");
        page.Children.Add(body);
        return page;
    }

    // MARK: - Done : the live shortcut list + launch at login

    private FrameworkElement DonePage()
    {
        var page = new StackPanel();

        // The staged scene is the page's ornament, so it takes the width.
        page.Children.Add(OnboardingArt.TrayScene(
            OnboardingViewModel.TrayTitle,
            OnboardingViewModel.TrayHint,
            NewLoop(1.8),
            NewLoop(4.5)).Also(h => h.Margin = new Thickness(0, 4, 0, 0)));

        var text = new StackPanel { Margin = new Thickness(40, 18, 40, 0) };
        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        var tick = OnboardingArt.DoneTick();
        heading.Children.Add(tick);
        heading.Children.Add(PageTitle(_vm.Title).Also(t => { t.Margin = new Thickness(12, 0, 0, 0); t.VerticalAlignment = VerticalAlignment.Center; }));
        text.Children.Add(heading);
        // The tick pops as soon as the Done page is built, independent of the loops and of
        // Controls.Animate.
        OnboardingArt.Pop(tick);

        // The shortcut rows: a keycap beside each caption.
        var rows = new PeerGrid { Margin = new Thickness(0, 12, 0, 0) };
        AutomationProperties.SetAutomationId(rows, "DoneShortcuts");
        rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rows.ColumnDefinitions.Add(new ColumnDefinition());
        // Pairs each row with its index, so the keycap and its caption land in the same grid row.
        foreach (var (row, y) in _vm.ShortcutRows.Select((r, i) => (r, i)))
        {
            rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var badge = OnboardingArt.Keycap(row.Keys);
            // The same 7 px bottom margin on the keycap and the caption keeps the row spacing even
            // in both columns.
            badge.Margin = new Thickness(0, 0, 16, 7);
            Grid.SetRow(badge, y);
            rows.Children.Add(badge);

            var caption = OnboardingArt.Text(row.Text, 14, OnboardingArt.Soft)
                .Also(t => { t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(0, 0, 0, 7); });
            Grid.SetRow(caption, y);
            Grid.SetColumn(caption, 1);
            rows.Children.Add(caption);
        }
        text.Children.Add(rows);

        var loginRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var toggle = new CheckBox { Style = (Style)Styles["Switch"], VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(toggle, "DoneLaunchAtLogin");
        AutomationProperties.SetName(toggle, OnboardingViewModel.LaunchAtLoginLabel);
        // Synced by event rather than binding: the VM's effectful setter must not run twice.
        toggle.Checked += (_, _) => SetLogin(toggle);
        // Both events go through SetLogin, which ignores refresh-driven changes and writes only a
        // real difference.
        toggle.Unchecked += (_, _) => SetLogin(toggle);
        DockPanel.SetDock(toggle, Dock.Right);
        loginRow.Children.Add(toggle);
        loginRow.Children.Add(OnboardingArt.Text(OnboardingViewModel.LaunchAtLoginLabel, 14, Theme.Text)
            .Also(t => t.VerticalAlignment = VerticalAlignment.Center));
        _refresh.Add(() =>
        {
            // Setting IsChecked here raises Checked or Unchecked while _syncing is raised, so
            // SetLogin returns without writing.
            toggle.IsChecked = _vm.LaunchAtLogin;
            toggle.IsEnabled = _vm.CanChangeLaunchAtLogin;
        });
        text.Children.Add(loginRow);

        // A failure in amber, or else the login item's note in the secondary colour;
        // collapsed when there is neither.
        text.Children.Add(Message("DoneLoginNote", () => _vm.LoginItemError ?? _vm.LoginItemNote,
            () => _vm.LoginItemError is null ? Theme.TextSecondary : OnboardingArt.Amber, size: 12)
            .Also(m => m.Margin = new Thickness(0, 4, 0, 0)));
        page.Children.Add(text);

        return page;
    }

    /// <summary>Guards against echo and no-op writes: a toggle state already in agreement writes nothing.</summary>
    private void SetLogin(CheckBox toggle)
    {
        // A change made by a refresh, or by this method's own resync, is not a user action.
        if (_syncing > 0) return;
        // Writes only when the toggle and the view model disagree, so a repeated event does not
        // call the effectful setter twice.
        if ((toggle.IsChecked == true) != _vm.LaunchAtLogin) _vm.SetLaunchAtLogin(toggle.IsChecked == true);
        _syncing++;
        // Snaps the toggle back to the view model's value. If the setter refused or failed, the
        // switch returns to the stored state. The raised counter stops the snap from re-entering
        // this method.
        toggle.IsChecked = _vm.LaunchAtLogin;
        _syncing--;
    }
}
