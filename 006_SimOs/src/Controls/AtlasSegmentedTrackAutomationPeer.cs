/*
 * Reports the segmented track to UI Automation as a Group control whose class name is the track's
 * type name.
 */
using System.Windows.Automation.Peers;

namespace SimOs.Controls;

public sealed class AtlasSegmentedTrackAutomationPeer(AtlasSegmentedTrack owner) : FrameworkElementAutomationPeer(owner)
{
    protected override AutomationControlType GetAutomationControlTypeCore()
        => AutomationControlType.Group;

    protected override string GetClassNameCore() => nameof(AtlasSegmentedTrack);
}
