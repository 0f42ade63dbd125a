/*
 * Holds one encoder's push-button activation choice as a selected index with a display name, and
 * turns each change of that index into a bubbling ValueChanged routed event. The index's
 * property-changed callback is the only path to the event, so a change made in code, such as by
 * SetCurrentValue, raises it as well.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace SimOs.Controls;

/// <summary>
/// Interaction logic for EncoderPushButtonActivationModeUserControl.xaml
/// </summary>
public partial class EncoderPushButtonActivationModeUserControl : UserControl
{
    public static readonly DependencyProperty EncoderNameProperty = DependencyProperty.Register(nameof(EncoderName), typeof(string), typeof(EncoderPushButtonActivationModeUserControl), new PropertyMetadata(null));

    /// <summary>
    /// The default is 0, and WPF calls OnSelectedIndexChanged only when the stored value actually
    /// changes, so writing the same index again raises no ValueChanged.
    /// </summary>
    public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(nameof(SelectedIndex), typeof(int), typeof(EncoderPushButtonActivationModeUserControl), new PropertyMetadata(0, OnSelectedIndexChanged));

    /// <summary>
    /// Bubble routing lets handlers on ancestor elements receive the event as well as direct
    /// subscribers.
    /// </summary>
    public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EncoderPushButtonActivationModeUserControl));

    public EncoderPushButtonActivationModeUserControl()
    {
        InitializeComponent();
    }

    public string EncoderName
    {
        get => (string)GetValue(EncoderNameProperty);
        set => SetValue(EncoderNameProperty, value);
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not EncoderPushButtonActivationModeUserControl control)
        {
            return;
        }

        control.OnValueChanged();
    }

    public event RoutedEventHandler ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    private void OnValueChanged()
    {
        RaiseEvent(new RoutedEventArgs(ValueChangedEvent));
    }
}
