/*
 * A single POV indicator tile tied to one joystick offset, using its own PovIndicatorViewModel as
 * its data context. The grid finds the tile through UpdateTarget and pushes direction changes into
 * ViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using SimOs.ViewModels;
using Vortice.DirectInput;

namespace SimOs.Controls;

/// <summary>
/// ButtonTesterPovUserControl.xaml
/// </summary>
public partial class ButtonTesterPovUserControl : UserControl
{
    public static readonly DependencyProperty UpdateTargetProperty = DependencyProperty.Register(nameof(UpdateTarget), typeof(JoystickOffset), typeof(ButtonTesterPovUserControl), new PropertyMetadata(default(JoystickOffset)));

    public static readonly DependencyProperty PovNameProperty = DependencyProperty.Register(nameof(PovName), typeof(string), typeof(ButtonTesterPovUserControl), new PropertyMetadata(null));

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(PovIndicatorViewModel), typeof(ButtonTesterPovUserControl), new PropertyMetadata(null));

    /// <summary>
    /// DataContext is set before InitializeComponent so that XAML bindings resolve against the view
    /// model from the start. Reset is called last, after the XAML has loaded.
    /// </summary>
    public ButtonTesterPovUserControl(JoystickOffset joystickOffset)
    {
        ViewModel = new PovIndicatorViewModel(joystickOffset);
        UpdateTarget = joystickOffset;
        DataContext = ViewModel;
        InitializeComponent();
        ViewModel.Reset();
    }

    public JoystickOffset UpdateTarget
    {
        get => (JoystickOffset)GetValue(UpdateTargetProperty);
        set => SetValue(UpdateTargetProperty, value);
    }

    public string PovName
    {
        get => (string)GetValue(PovNameProperty);
        set => SetValue(PovNameProperty, value);
    }

    public PovIndicatorViewModel ViewModel
    {
        get => (PovIndicatorViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
