using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace SimOs.Controls;

/// <summary>
/// A segmented visual chrome with unnamed mutually-exclusive choices. The
/// visible legends own the option names; the group owns the one result name.
/// </summary>
public sealed class AtlasSegmentedTrack : Border
{
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new AtlasSegmentedTrackAutomationPeer(this);

    /// <summary>
    /// Numbering happens after initialization so the choices declared in XAML are already in the
    /// panel.
    /// </summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        NumberSegments();
    }

    private void NumberSegments()
    {
        // Only a Panel child is numbered; any other child leaves the choices without position
        // data.
        if (Child is not Panel host)
        {
            return;
        }

        var choices = host.Children.OfType<RadioButton>().ToList();
        for (var index = 0; index < choices.Count; index++)
        {
            // PositionInSet is one-based: with three choices they get 1, 2 and 3, each with
            // SizeOfSet 3.
            choices[index].SetCurrentValue(AutomationProperties.PositionInSetProperty, index + 1);
            // SetCurrentValue leaves any value a binding or style supplies in place.
            choices[index].SetCurrentValue(AutomationProperties.SizeOfSetProperty, choices.Count);
        }
    }
}
