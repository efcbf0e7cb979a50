/*
 * Draws two overlay elements driven by a SelectionViewModel. ScanBeamView sweeps a translucent
 * blue band down inside the hole rectangle. PointerCompanionView follows the pointer, cross-fading
 * between an arrow glyph and a bubble of dots while working, and pulses a ring when work
 * completes. Each view exposes Update(vm), which is meant to be called repeatedly, and remembers
 * the last state it applied so that unchanged updates don't restart running animations. When
 * Controls.Animate is false, fixed positions and opacities take the place of animations.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Belvoto.Core.Models;
using Belvoto.Core.ViewModels;
using Belvoto.Windows.Features.Translation;
using Belvoto.Windows.Shared;

namespace Belvoto.Windows.Features.Run;

internal sealed class ScanBeamView : Canvas
{
    private DipRect? _hole;
    private readonly Rectangle _band = new() { IsHitTestVisible = false };
    private readonly TranslateTransform _move = new();

    public ScanBeamView()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
        var blue = Theme.BlueLight;
        // The vertical gradient is transparent at both ends and densest near the bottom, so the
        // leading edge of the downward sweep is the brightest part.
        _band.Fill = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(Colors.Transparent, 0),
                new GradientStop(Color.FromArgb(71, blue.R, blue.G, blue.B), 0.6),
                new GradientStop(Color.FromArgb(153, blue.R, blue.G, blue.B), 0.96),
                new GradientStop(Colors.Transparent, 1),
            },
        };
        _band.RenderTransform = _move;
        Children.Add(_band);
        AutomationProperties.SetAutomationId(this, "ScanBeam");
    }

    public void Update(SelectionViewModel vm)
    {
        // Hiding stops the sweep and forgets the last hole, so a later show with the same
        // rectangle still lays out and restarts the animation.
        if (!vm.ShowsScanBeam || vm.HoleRect is not { } hole)
        {
            Visibility = Visibility.Collapsed;
            _move.BeginAnimation(TranslateTransform.YProperty, null);
            _hole = null;
            return;
        }
        Visibility = Visibility.Visible;
        // Layout and animation are skipped when the rectangle equals the last one applied, so
        // per-update calls don't reset the sweep to its start.
        if (_hole == hole) return;
        _hole = hole;
        SetLeft(this, hole.X);
        SetTop(this, hole.Y);
        Width = hole.Width;
        Height = hole.Height;
        // The band is 22% of the hole's height with a 24 DIP floor: a 200-high hole gives 44,
        // while an 80-high hole gives 17.6, which is raised to 24.
        var bandHeight = Math.Max(hole.Height * 0.22, 24.0);
        _band.Width = hole.Width;
        _band.Height = bandHeight;
        if (Controls.Animate)
        {
            // The band runs from -bandHeight (fully above the top) to hole.Height (fully below the
            // bottom), so ClipToBounds hides it at both ends of each 1.1 s pass.
            _move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-bandHeight, hole.Height, TimeSpan.FromSeconds(1.1))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            });
        }
        else
        {
            // Without animation the band sits centred: for a hole 200 high with a 44 band, Y is
            // 78.
            _move.Y = (hole.Height - bandHeight) / 2;
        }
    }
}

internal sealed class PointerCompanionView : Canvas
{
    /// <summary>
    /// Shifts the companion 4 left and 5 down from the pointer location.
    /// </summary>
    private static readonly Vector Offset = new(-4, 5);
    private readonly Path _pointer;
    private readonly Border _bubble;
    private readonly Ellipse _ring;
    private readonly DropShadowEffect _glow;
    /// <summary>
    /// Starts as null so the first Update always applies the fades, whichever value
    /// CompanionIsWorking has.
    /// </summary>
    private bool? _working;
    private bool _done;

    public PointerCompanionView()
    {
        _ring = new Ellipse { Width = 30, Height = 30, Stroke = Theme.Brush(Theme.Done), StrokeThickness = 2, Opacity = 0 };
        _glow = new DropShadowEffect { Color = Theme.Blue, BlurRadius = 5, ShadowDepth = 0, Opacity = 0.55 };
        IsHitTestVisible = false;
        AutomationProperties.SetAutomationId(this, "PointerCompanion");
        _pointer = new Path
        {
            Data = Geometry.Parse("M 1,4 Q 0,0 4,1 L 20,7 Q 23,8.5 20,10.5 L 12,13 L 9.5,20.5 Q 8,23 6.5,20 Z"),
            Fill = new LinearGradientBrush(Color.FromRgb(154, 188, 255), Theme.Blue, new Point(0, 0), new Point(1, 1)),
            Stroke = Theme.Brush(Colors.White, 0.9),
            StrokeThickness = 1.25,
            Effect = _glow,
            RenderTransformOrigin = new Point(0, 0),
        };
        _bubble = new Border
        {
            Width = 34, Height = 22,
            CornerRadius = new CornerRadius(2, 11, 11, 11),
            Background = new LinearGradientBrush(Theme.BlueLight, Theme.Blue, 90),
            BorderBrush = Theme.Brush(Colors.White, 0.9), BorderThickness = new Thickness(1.25),
            Child = Controls.Dots(Colors.White),
            Effect = new DropShadowEffect { Color = Theme.Blue, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.55 },
            Opacity = 0,
        };
        ((FrameworkElement)_bubble.Child).HorizontalAlignment = HorizontalAlignment.Right;
        SetLeft(_ring, -4); SetTop(_ring, -4); _ring.RenderTransformOrigin = new Point(0.5, 0.5);
        Children.Add(_ring); Children.Add(_pointer); Children.Add(_bubble);
        if (Controls.Animate)
        {
            // The glow's blur breathes between 5 and 10 and back, indefinitely.
            _glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(5, 10, TimeSpan.FromSeconds(1.2))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
        }
    }

    public void Update(SelectionViewModel vm)
    {
        if (vm.PointerLocation is not { } p) { Visibility = Visibility.Collapsed; return; }
        Visibility = Visibility.Visible;
        SetLeft(this, p.X + Offset.X);
        SetTop(this, p.Y + Offset.Y);
        if (_working != vm.CompanionIsWorking)
        {
            _working = vm.CompanionIsWorking;
            Fade(_pointer, _working.Value ? 0 : 1);
            Fade(_bubble, _working.Value ? 1 : 0);
        }
        // The ring pulse fires only on a false-to-true change of CompanionIsDone. A fresh
        // ScaleTransform each time makes the grow from 0.6 to 1.5 and the fade from 0.9 to 0 start
        // over.
        if (vm.CompanionIsDone && !_done && Controls.Animate)
        {
            var transform = new ScaleTransform(0.6, 0.6);
            _ring.RenderTransform = transform;
            var duration = TimeSpan.FromMilliseconds(600);
            var eased = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.6, 1.5, duration) { EasingFunction = eased });
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.6, 1.5, duration) { EasingFunction = eased });
            _ring.BeginAnimation(OpacityProperty, new DoubleAnimation(0.9, 0, duration) { EasingFunction = eased });
        }
        _done = vm.CompanionIsDone;
    }

    private static void Fade(UIElement element, double to)
    {
        // Animating from the current opacity avoids jumps. The non-animated branch first removes
        // any held animation, because that animation would otherwise override the local Opacity
        // value.
        if (Controls.Animate) element.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(250)));
        else { element.BeginAnimation(OpacityProperty, null); element.Opacity = to; }
    }
}
