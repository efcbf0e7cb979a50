using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Belvoto.Windows.Shared;

namespace Belvoto.Windows.Features.Translation;

/// <summary>
/// The small pieces the overlay, the pill and the welcome window share: the working dots, the
/// skeleton line, and the two button looks, all in Theme's colours.
/// </summary>
internal static class Controls
{
    /// <summary>
    /// The reduced-motion switch: Windows' "Animation effects" setting. When it is off, every
    /// animated piece is drawn still.
    /// </summary>
    public static bool Animate => SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// Three dots that pulse one after another while work is running; without animation they rest
    /// at full strength.
    /// </summary>
    public static FrameworkElement Dots(Color color)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        for (var i = 0; i < 3; i++)
        {
            var dot = new Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = Theme.Brush(color),
                Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0),
            };
            if (Animate)
            {
                // Each dot starts 0.15 s after the one before, so the pulse runs left to right;
                // until its start a dot rests at the faint base opacity.
                dot.Opacity = 0.3;
                dot.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.3, 1, TimeSpan.FromSeconds(0.45))
                {
                    BeginTime = TimeSpan.FromSeconds(0.15 * i),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase(),
                });
            }
            row.Children.Add(dot);
        }
        return row;
    }

    /// <summary>
    /// A transparent button that lights up under the pointer. Its corner radius is read from
    /// <c>Tag</c> (a <see cref="CornerRadius"/>); <c>Background</c>, <c>Padding</c> and
    /// <c>Content</c> are the button's own, and the highlight lies over the background so a tinted
    /// button keeps its tint.
    /// </summary>
    public static ControlTemplate QuietButton { get; } = MakeQuietButton();

    /// <summary>A filled blue button with white content; dimmed while disabled.</summary>
    public static ControlTemplate PrimaryButton { get; } = MakePrimaryButton();

    /// <summary>
    /// A rounded skeleton bar standing in for a line of text that is on its way; a light band
    /// sweeps across it when animation is on.
    /// </summary>
    public static FrameworkElement ShimmerLine(double width)
    {
        var line = new Border
        {
            Width = width,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
            Background = Theme.Brush(Colors.White, 0.08),
        };
        if (!Animate) return line;

        // The band is a gradient in the line's own coordinates, moved from one width off the left
        // edge to one width off the right; the brush is animated, so it cannot be frozen.
        var move = new TranslateTransform();
        line.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            RelativeTransform = move,
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF), 0.3),
                new GradientStop(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF), 0.5),
                new GradientStop(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF), 0.7),
            },
        };
        move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-1, 1, TimeSpan.FromSeconds(1.4))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        });
        return line;
    }

    private static ControlTemplate MakeQuietButton()
    {
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        face.SetBinding(Border.CornerRadiusProperty, new System.Windows.Data.Binding(nameof(FrameworkElement.Tag))
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });

        var hover = new FrameworkElementFactory(typeof(Border), "Hover");
        hover.SetValue(Border.BackgroundProperty, Theme.Brush(Colors.White, 0.1));
        hover.SetValue(UIElement.OpacityProperty, 0.0);
        hover.SetBinding(Border.CornerRadiusProperty, new System.Windows.Data.Binding(nameof(FrameworkElement.Tag))
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var root = new FrameworkElementFactory(typeof(Grid));
        root.AppendChild(face);
        root.AppendChild(hover);
        root.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true,
            Setters = { new Setter(UIElement.OpacityProperty, 1.0, "Hover") },
        });
        template.Triggers.Add(new Trigger
        {
            Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty,
            Value = true,
            Setters = { new Setter(Border.BackgroundProperty, Theme.Brush(Colors.White, 0.16), "Hover") },
        });
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsEnabledProperty,
            Value = false,
            Setters = { new Setter(UIElement.OpacityProperty, 0.5) },
        });
        template.Seal();
        return template;
    }

    private static ControlTemplate MakePrimaryButton()
    {
        var face = new FrameworkElementFactory(typeof(Border), "Face");
        face.SetValue(Border.BackgroundProperty, Theme.Brush(Theme.Blue));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        face.SetValue(Border.PaddingProperty, new Thickness(14, 7, 14, 7));
        face.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, Theme.Brush(Colors.White));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        face.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = face };
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true,
            Setters = { new Setter(Border.BackgroundProperty, Theme.Brush(Theme.BlueLight), "Face") },
        });
        // Disabled: the fill turns grey-blue and the content fades, so the button reads as not
        // pressable while its spinner runs.
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsEnabledProperty,
            Value = false,
            Setters =
            {
                new Setter(Border.BackgroundProperty, Theme.Brush(Theme.Blue, 0.45), "Face"),
                new Setter(UIElement.OpacityProperty, 0.8, "Face"),
            },
        });
        template.Seal();
        return template;
    }
}
