/*
 * A clickable card. Releasing the left mouse button runs Command with CommandParameter when
 * CanExecute allows it, and IsSelected switches the CardBorder background between a theme brush
 * and transparent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SimOs.Controls;

public partial class DeviceNavCard : UserControl
{
    public DeviceNavCard()
    {
        InitializeComponent();
        MouseLeftButtonUp += OnMouseLeftButtonUp;
    }

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register("Command", typeof(ICommand), typeof(DeviceNavCard), new PropertyMetadata(null));
    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register("CommandParameter", typeof(object), typeof(DeviceNavCard), new PropertyMetadata(null));
    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }
    
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(
            nameof(IsSelected),
            typeof(bool),
            typeof(DeviceNavCard),
            new PropertyMetadata(false, OnIsSelectedChanged));

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }
    /// <summary>
    /// The callback runs only when the value changes, so the default false never fires it.
    /// CardBorder keeps its initial background until IsSelected first changes.
    /// </summary>
    private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DeviceNavCard control)
            control.UpdateSelectedVisualState();
    }
    private void UpdateSelectedVisualState()
    {
        if (IsSelected)
        {
            // Set a color or effect when the card is selected
            CardBorder.SetCurrentValue(Border.BackgroundProperty, (Brush)this.FindResource("NavigationViewItemBackgroundSelected")); // highlight color
        }
        else
        {
            // Reset to the default color
            CardBorder.SetCurrentValue(Border.BackgroundProperty, Brushes.Transparent); // default background
        }
    }
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The comparison with true covers a null Command, so nothing runs when no command is set.
        if (Command?.CanExecute(CommandParameter) == true)
            Command.Execute(CommandParameter);
    }
}
