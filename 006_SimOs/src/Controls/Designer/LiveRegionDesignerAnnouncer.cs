using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace SimOs.Controls.Designer;

/// <summary>
/// Default announcer: raises an AutomationEvents.LiveRegionChanged event
/// on the target so UIA-based hosts (Narrator, NVDA) announce the change
/// without requiring focus.
/// </summary>
internal sealed class LiveRegionDesignerAnnouncer : IDesignerAnnouncer
{
    public static LiveRegionDesignerAnnouncer Instance { get; } = new();

    /// <summary>
    /// If no automation peer can be created for the target, the ?. skips the event and nothing is
    /// announced.
    /// </summary>
    public void Announce(TextBlock target)
    {
        // The string itself is already set by the caller. Here we just
        // push the UIA notification.
        UIElementAutomationPeer.CreatePeerForElement(target)?
            .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
