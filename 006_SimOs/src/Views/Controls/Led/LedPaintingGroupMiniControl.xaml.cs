using System.Windows;
using System.Windows.Controls;

namespace SimOs.Views.Controls.Led;

/// <summary>
/// Compact LED painting group entry: a mini LED matrix for the group. A click on any dot
/// reveals that LED in the list.
/// </summary>
[SimOs.Core.Localization.SpatialSurface]
public partial class LedPaintingGroupMiniControl : UserControl
{
    /// <summary>
    /// Loads the XAML, including the dot template wired to OnMiniDotClick.
    /// </summary>
    public LedPaintingGroupMiniControl()
    {
        InitializeComponent();
    }

    private void OnMiniDotClick(object sender, RoutedEventArgs e)
    {
        // Clicks on elements whose DataContext is not an LED presentation are ignored.
        if (sender is FrameworkElement fe && fe.DataContext is LedPaintingLedPresentation led)
        {
            led.RevealInList();
        }
    }
}
