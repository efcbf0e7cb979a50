namespace Belvoto.Windows.Features.Onboarding;

using System.Windows.Automation.Peers;
using System.Windows.Controls;

/// <summary>A decorative panel with the framework's matching automation peer attached.</summary>
internal sealed class PeerBorder : Border
{
    /// <summary>
    /// Without this override a Border exposes no peer, and accessibility tools cannot reach the
    /// panel.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
