/*
 * Builds a WPF storyboard that repeats forever, with a cycle length fixed at construction. Each
 * Track or Colour call adds a keyframe animation for one property of a target, placing frames by
 * percentage of the cycle. Opacity, X, Y and Scale only fix the property path, and Scale adds two
 * animations that share one frame list. Callers chain additions, then call Start and Stop with the
 * same owner element.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Belvoto.Windows.Features.Onboarding;

internal sealed class Loop
{
    public static readonly IEasingFunction Ease = new SineEase { EasingMode = EasingMode.EaseInOut };
    public static readonly IEasingFunction Overshoot = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 };

    private readonly Storyboard _board;
    private readonly TimeSpan _cycle;

    public Loop(double seconds)
    {
        _board = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        _cycle = TimeSpan.FromSeconds(seconds);
        // The board shares the cycle length with every child, so each repeat restarts all tracks
        // together.
        _board.Duration = _cycle;
    }

    /// <summary>
    /// The percentage is clamped to 0–100 and scaled by the cycle's ticks. For example, 25 on a
    /// 4-second cycle gives 40,000,000 × 25 / 100 = 10,000,000 ticks, or 1 s.
    /// </summary>
    private KeyTime At(double percent) => KeyTime.FromTimeSpan(
        TimeSpan.FromTicks((long)(_cycle.Ticks * Math.Clamp(percent, 0, 100) / 100)));

    public Loop Track(DependencyObject target, string path, IEasingFunction ease, params (double percent, double value)[] frames)
    {
        // Spanning the full cycle makes the last frame's value hold until the board repeats, even
        // when that frame comes before 100%.
        var animation = new DoubleAnimationUsingKeyFrames { Duration = _cycle };
        foreach (var (percent, value) in frames)
        {
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(value, At(percent), ease));
        }

        Add(animation, target, path);
        return this;
    }

    public Loop Colour(DependencyObject target, string path, params (double percent, Color value)[] frames)
    {
        var animation = new ColorAnimationUsingKeyFrames { Duration = _cycle };
        foreach (var (percent, value) in frames)
        {
            animation.KeyFrames.Add(new LinearColorKeyFrame(value, At(percent)));
        }

        Add(animation, target, path);
        return this;
    }

    public Loop Opacity(UIElement target, IEasingFunction ease, params (double percent, double value)[] frames)
        => Track(target, nameof(UIElement.Opacity), ease, frames);

    public Loop X(UIElement target, IEasingFunction ease, params (double percent, double value)[] frames)
        => Track(target, "(UIElement.RenderTransform).(TranslateTransform.X)", ease, frames);

    public Loop Y(UIElement target, IEasingFunction ease, params (double percent, double value)[] frames)
        => Track(target, "(UIElement.RenderTransform).(TranslateTransform.Y)", ease, frames);

    public Loop Scale(UIElement target, IEasingFunction ease, params (double percent, double value)[] frames)
    {
        Track(target, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)", ease, frames);
        return Track(target, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)", ease, frames);
    }

    private void Add(Timeline animation, DependencyObject target, string path)
    {
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, new PropertyPath(path));
        _board.Children.Add(animation);
    }

    /// <summary>
    /// Beginning it as controllable lets Stop act on this begun instance for the same owner.
    /// </summary>
    public void Start(FrameworkElement owner) => _board.Begin(owner, isControllable: true);
    public void Stop(FrameworkElement owner) => _board.Stop(owner);
}
