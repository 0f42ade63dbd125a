using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SimOs.Resources.Strings;

namespace SimOs.Controls;

/// <summary>
/// Title-bar badge, visible while the window's view model runs in manufacturing mode.
/// </summary>
public class ManufacturingBadge : Border
{
    public ManufacturingBadge()
    {
        Child = new TextBlock { Text = ShellStrings.TitleBar_ManufacturingBadge, VerticalAlignment = VerticalAlignment.Center };
        SetBinding(VisibilityProperty, new Binding("ViewModel.IsManufacturingMode")
        {
            Converter = new BooleanToVisibilityConverter(),
            FallbackValue = Visibility.Collapsed,
        });
    }
}
