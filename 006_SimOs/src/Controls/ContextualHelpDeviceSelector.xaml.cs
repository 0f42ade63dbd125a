/*
 * Wraps a device combo box and shifts its drop-down horizontally each time the combo loads or
 * resizes, using a menu width taken from resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SimOs.Controls;

public partial class ContextualHelpDeviceSelector : UserControl
{
    private const double MenuShadowInset = 24;

    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(
            nameof(IsCompact),
            typeof(bool),
            typeof(ContextualHelpDeviceSelector),
            new PropertyMetadata(false));

    public ContextualHelpDeviceSelector()
    {
        InitializeComponent();

        Selector.SizeChanged += (_, _) => AlignMenu();
        Selector.Loaded += (_, _) => AlignMenu();
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    internal ComboBox DeviceList => Selector;

    private void AlignMenu()
    {
        // Applying the template first makes PART_Popup findable. With a 200-wide selector and a
        // menu width of 280, the offset is 200 - 280 - 24 = -104. Nothing changes if the part or a
        // double resource is missing.
        Selector.ApplyTemplate();

        if (Selector.Template?.FindName("PART_Popup", Selector) is Popup popup
            && TryFindResource("ContextualHelpMenuWidth") is double menuWidth)
        {
            popup.HorizontalOffset = Selector.ActualWidth - menuWidth - MenuShadowInset;
        }
    }
}
