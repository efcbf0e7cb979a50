namespace Belvoto.Windows.Features.Onboarding;

using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

/// <summary>The row of step dots at the bottom of a window, with the framework's matching
/// automation peer attached.</summary>
internal sealed class StepDots : StackPanel
{
    /// <summary>
    /// Panels get no automation peer of their own by default, so this one lets accessibility tools
    /// find the row of dots.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
