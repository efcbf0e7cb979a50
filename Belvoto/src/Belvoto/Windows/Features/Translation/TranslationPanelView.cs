/*
 * Builds a floating translation callout entirely in code and keeps it in step with a
 * TranslationPanelViewModel. Construction assembles a header (title plus close button), a divider
 * and a content slot, subscribes to the view model, then runs Update once. Update swaps the
 * content for the current panel state and calls Relayout. Relayout measures the body at its
 * natural height, has the view model turn that height and the current scale into a frame, then
 * positions and sizes the Grid and redraws the outline. The owner must call Detach when it
 * discards the view, because the constructor's subscription is removed nowhere else.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.ViewModels;
using Belvoto.Windows.Shared;
using Brush = System.Windows.Media.Brush;
using Geometry = System.Windows.Media.Geometry;
using TextBlock = System.Windows.Controls.TextBlock;
using Brushes = System.Windows.Media.Brushes;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace Belvoto.Windows.Features.Translation;

/// <summary>
/// Grid that draws a callout outline behind a fixed-width body and places itself on a parent Canvas
/// through Canvas.SetLeft and Canvas.SetTop. It rebuilds its content whenever the view model's
/// Content or Action changes; ShowsCopied changes only the header's title.
/// </summary>
internal sealed class TranslationPanelView : Grid
{
    /// <summary>
    /// Supplies the title, content, action, frame and arrow placement; its PropertyChanged events
    /// drive every rebuild.
    /// </summary>
    private readonly TranslationPanelViewModel _vm;
    /// <summary>
    /// Called on every Relayout rather than read once, so each layout uses the scale current at
    /// that moment.
    /// </summary>
    private readonly Func<double> _scale;
    /// <summary>
    /// First child of the Grid, so it is drawn behind the body; its Data is replaced on each
    /// Relayout.
    /// </summary>
    private readonly Path _shape;
    /// <summary>
    /// The body is always measured at BodyWidth, so text wraps at this width before the view model
    /// sizes the frame.
    /// </summary>
    private readonly DockPanel _body = new() { Width = BodyWidth, LastChildFill = true };
    private readonly TextBlock _title = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush(Theme.Text), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _content = new() { Focusable = false };

    private const double BodyWidth = TranslationPanelViewModel.Width;

    public TranslationPanelView(TranslationPanelViewModel vm, Func<double> scale)
    {
        // The 1-unit stroke is why Callout insets the body rectangle by half a unit and places the
        // arrow tip 0.5 from the outer edge.
        _shape = new Path { Fill = Theme.Brush(Theme.GlassTint), Stroke = Theme.Brush(Theme.GlassLine), StrokeThickness = 1 };

        _vm = vm;
        _scale = scale;

        AutomationProperties.SetAutomationId(this, "TranslationPanel");
        AutomationProperties.SetName(this, "Translation panel");
        TextElement.SetFontFamily(this, Theme.Font);
        Cursor = System.Windows.Input.Cursors.Arrow;

        // Swallow clicks so they don't reach what lies beneath the panel.
        MouseLeftButtonDown += static (_, e) => e.Handled = true;
        MouseLeftButtonUp += static (_, e) => e.Handled = true;
        MouseRightButtonDown += static (_, e) => e.Handled = true;

        // Clicking only asks the view model to close; the view does not remove itself from the
        // Canvas.
        var close = new Button
        {
            Template = Controls.QuietButton,
            Background = Theme.Brush(Colors.White, 0.1),
            Tag = new CornerRadius(11),
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            Focusable = true,
            ToolTip = TranslationPanelViewModel.CloseButtonLabel,
            Content = Icons.Close(10, Theme.TextSecondary),
        };
        AutomationProperties.SetAutomationId(close, "PanelClose");
        AutomationProperties.SetName(close, TranslationPanelViewModel.CloseButtonLabel);
        close.Click += (_, _) => _vm.Close();

        AutomationProperties.SetAutomationId(_title, "PanelTitle");

        // The close button is added first and docked right, so the title, as the last child, fills
        // the remaining width and trims with an ellipsis.
        var header = new DockPanel { Margin = new Thickness(14, 8, 10, 8) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(_title);
        DockPanel.SetDock(header, Dock.Top);

        var divider = new Border { Height = 1, Background = Theme.Brush(Theme.GlassLine) };
        DockPanel.SetDock(divider, Dock.Top);

        // Header and divider dock to the top, and because LastChildFill is set, the content added
        // last takes whatever height is left.
        _body.Children.Add(header);
        _body.Children.Add(divider);
        _body.Children.Add(_content);

        // Shape goes in before the body so the outline renders underneath the text.
        Children.Add(_shape);
        Children.Add(_body);

        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        // Detach is the only place this handler is removed; a view that is not detached stays
        // reachable from the view model and keeps relaying out.
        vm.PropertyChanged += OnViewModelChanged;
        Update();
    }

    public void Detach() => _vm.PropertyChanged -= OnViewModelChanged;

    /// <summary>
    /// Exposes the panel to UI Automation as a Pane with its own class name instead of the default
    /// Grid peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new PanelPeer(this);

    private sealed class PanelPeer(TranslationPanelView owner)
        : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;

        protected override string GetClassNameCore() => "TranslationPanel";
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Action is included because MessageContent builds the action button from it, so a change
        // there needs a full rebuild.
        if (e.PropertyName is nameof(TranslationPanelViewModel.Content) or nameof(TranslationPanelViewModel.Action))
        {
            Update();
        }
        else if (e.PropertyName is nameof(TranslationPanelViewModel.ShowsCopied))
        {
            // Only the title changes, so the list keeps its scroll position and selection.
            _title.Text = Title;
        }
    }

    private string Title => _vm.ShowsCopied ? "Copied" : _vm.HeaderTitle;

    // MARK: Layout

    private void Update()
    {
        // Relayout runs once immediately and again at Loaded priority, after the new content has
        // been templated, so the second pass measures its real height.
        _title.Text = Title;
        _content.Content = _vm.Content switch
        {
            TranslationPanelViewModel.PanelContent.Progress p => ProgressContent(p.Label),
            TranslationPanelViewModel.PanelContent.Items i => ItemsContent(i.List),
            TranslationPanelViewModel.PanelContent.Message m => MessageContent(m.Detail),
            _ => null,
        };

        Relayout();
        Dispatcher.BeginInvoke(Relayout, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void Relayout()
    {
        // Clearing the fixed Height and the arrow margin from the previous pass makes the
        // measurement report the content's natural height; otherwise the previous frame's height
        // would feed back into the new one.
        _body.Height = double.NaN;
        _body.Margin = new Thickness(0);
        _body.Measure(new Size(BodyWidth, double.PositiveInfinity));

        var scale = _scale();
        // ArrowEdge and ArrowOffset are read only after Layout has run, and the frame it returns
        // gives both position and size.
        var frame = _vm.Layout(_body.DesiredSize.Height, scale);
        Canvas.SetLeft(this, frame.X);
        Canvas.SetTop(this, frame.Y);
        Width = frame.Width;
        Height = frame.Height;

        const double arrow = TranslationPanelViewModel.ArrowDepth;
        var edge = _vm.ArrowEdge;
        // Shifts the body off the side that carries the arrow, so the text stays inside the
        // rectangular part; with no edge the body fills the frame.
        _body.Margin = edge switch
        {
            PanelLayout.ArrowEdge.Left => new Thickness(arrow, 0, 0, 0),
            PanelLayout.ArrowEdge.Right => new Thickness(0, 0, arrow, 0),
            PanelLayout.ArrowEdge.Top => new Thickness(0, arrow, 0, 0),
            PanelLayout.ArrowEdge.Bottom => new Thickness(0, 0, 0, arrow),
            _ => new Thickness(0),
        };
        // The body takes the frame height minus the vertical arrow margin; with a Top edge, a
        // 200-high frame and ArrowDepth a, the body gets 200 − a.
        _body.Height = frame.Height - _body.Margin.Top - _body.Margin.Bottom;

        _shape.Data = Callout(frame, edge, _vm.ArrowOffset);
    }

    private static Geometry Callout(DipRect frame, PanelLayout.ArrowEdge? edge, double offset)
    {
        var width = frame.Width;
        var height = frame.Height;
        const double arrow = TranslationPanelViewModel.ArrowDepth;
        const double half = TranslationPanelViewModel.ArrowHalfWidth;

        // The rectangle gives up ArrowDepth on the side facing the arrow, matching the margin
        // Relayout sets on the body.
        var bodyRect = edge switch
        {
            PanelLayout.ArrowEdge.Left => new Rect(arrow, 0, width - arrow, height),
            PanelLayout.ArrowEdge.Right => new Rect(0, 0, width - arrow, height),
            PanelLayout.ArrowEdge.Top => new Rect(0, arrow, width, height - arrow),
            PanelLayout.ArrowEdge.Bottom => new Rect(0, 0, width, height - arrow),
            _ => new Rect(0, 0, width, height),
        };
        bodyRect.Inflate(-0.5, -0.5); // Match the 1pt stroke inset.

        var body = new RectangleGeometry(bodyRect, TranslationPanelViewModel.CornerRadius, TranslationPanelViewModel.CornerRadius);
        if (edge is null)
        {
            return body;
        }

        // Base points sit one unit inside the rectangle so the union leaves no seam, and the tip
        // sits at offset along the edge, spanning offset ± ArrowHalfWidth. The default branch is
        // the Bottom edge, since a null edge has already returned.
        Point[] points = edge switch
        {
            PanelLayout.ArrowEdge.Left => [new(arrow + 1, offset - half), new(0.5, offset), new(arrow + 1, offset + half)],
            PanelLayout.ArrowEdge.Right => [new(width - arrow - 1, offset - half), new(width - 0.5, offset), new(width - arrow - 1, offset + half)],
            PanelLayout.ArrowEdge.Top => [new(offset - half, arrow + 1), new(offset, 0.5), new(offset + half, arrow + 1)],
            _ => [new(offset - half, height - arrow - 1), new(offset, height - 0.5), new(offset + half, height - arrow - 1)],
        };

        // The union merges rectangle and triangle into one contour, so the stroke runs around the
        // arrow with no line across its base.
        var figure = new PathFigure { StartPoint = points[0], IsClosed = true };
        figure.Segments.Add(new PolyLineSegment(points[1..], isStroked: true));
        return new CombinedGeometry(GeometryCombineMode.Union, body,
            new PathGeometry([figure]));
    }

    // MARK: Content

    private static FrameworkElement ProgressContent(string label)
    {
        var stack = new StackPanel { Margin = new Thickness(14) };

        var progress = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        progress.Children.Add(Controls.Dots(Theme.BlueLight));
        var labelBlock = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Theme.Brush(Theme.TextSecondary), Margin = new Thickness(8, 0, 0, 0) };
        AutomationProperties.SetAutomationId(labelBlock, "PanelProgress");
        progress.Children.Add(labelBlock);
        stack.Children.Add(progress);

        // Three placeholder lines of decreasing length: 352, 299.2 and 211.2 units wide.
        foreach (var fraction in new double[] { 1.0, 0.85, 0.6 })
        {
            var line = Controls.ShimmerLine(352 * fraction);
            line.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(line);
        }

        return stack;
    }

    private static FrameworkElement ItemsContent(IReadOnlyList<TranslationPanelViewModel.Item> items)
    {
        var stack = new StackPanel { Margin = new Thickness(14) };

        foreach (var item in items)
        {
            // Only the item with Id 0 gets no top gap, so the spacing assumes the first item
            // carries Id 0.
            var row = new StackPanel { Margin = new Thickness(0, item.Id == 0 ? 0 : 10, 0, 0) };

            var translation = Selectable(item.Text, 13.5, Theme.Text);
            AutomationProperties.SetAutomationId(translation, $"Translation{item.Id}");
            row.Children.Add(translation);
            // The original text appears under a translation only when the item carries one.
            if (item.Original is { } original)
            {
                var originalBlock = Selectable(original, 11.5, Theme.TextSecondary);
                originalBlock.Margin = new Thickness(0, 2, 0, 0);
                AutomationProperties.SetAutomationId(originalBlock, $"Original{item.Id}");
                row.Children.Add(originalBlock);
            }

            stack.Children.Add(row);
        }

        // Auto scrolling lets a long list scroll inside the fixed body height Relayout assigns,
        // instead of overflowing the frame.
        return new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
        };
    }

    // Read-only, selectable TextBlock look-alike; right-to-left text flows right to left.
    private static TextBox Selectable(string text, double size, Color color) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Theme.Brush(color),
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(0),
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        IsTabStop = false,
        Cursor = System.Windows.Input.Cursors.IBeam,
        CaretBrush = Brushes.Transparent,
        SelectionBrush = Theme.Brush(Theme.Blue),
        FlowDirection = IsRightToLeft(text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        TextAlignment = TextAlignment.Left,
    };

    // Counts right-to-left characters against other letters.
    private static bool IsRightToLeft(string text)
    {
        // Characters in the Hebrew through Arabic-extended blocks and the Arabic/Hebrew
        // presentation forms count as right-to-left; any other letter counts against them, and
        // digits, spaces and punctuation are ignored. A tie or an empty string gives
        // left-to-right; for example, four Hebrew letters and three Latin letters give
        // right-to-left.
        var rtl = 0;
        var ltr = 0;
        foreach (var ch in text)
        {
            if (ch is (>= '\u0590' and <= '\u08FF') or (>= '\uFB1D' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF'))
            {
                rtl++;
            }
            else if (char.IsLetter(ch))
            {
                ltr++;
            }
        }
        return rtl > ltr;
    }

    private FrameworkElement MessageContent(string detail)
    {
        var stack = new StackPanel { Margin = new Thickness(14) };

        var body = new TextBlock
        {
            Text = detail,
            FontSize = 13,
            Foreground = Theme.Brush(Theme.TextSecondary),
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetAutomationId(body, "PanelMessage");
        stack.Children.Add(body);

        // The button appears only when the view model has an action. While the action is working
        // it shows a spinner and WorkingTitle and is disabled, and its automation name tracks the
        // visible text. Because Action changes rebuild the content, the button is recreated rather
        // than updated.
        if (_vm.Action is { } action)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            if (action.IsWorking)
            {
                var spinner = Controls.Dots(Colors.White);
                spinner.Margin = new Thickness(0, 0, 8, 0);
                label.Children.Add(spinner);
            }
            label.Children.Add(new TextBlock { Text = action.IsWorking ? action.WorkingTitle : action.Title, FontSize = 13 });

            var button = new Button
            {
                Template = Controls.PrimaryButton,
                Content = label,
                IsEnabled = !action.IsWorking,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, 0),
            };
            AutomationProperties.SetAutomationId(button, "PanelAction");
            AutomationProperties.SetName(button, action.IsWorking ? action.WorkingTitle : action.Title);
            // The click only forwards to the view model; the resulting Action or Content change is
            // what redraws the panel.
            button.Click += (_, _) => _vm.PerformMessageAction();
            stack.Children.Add(button);
        }

        return stack;
    }
}
