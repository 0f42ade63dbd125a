/*
 * Shows one joystick button as a tile in a tester grid, tracking its live pressed state and
 * latching whether it was ever pressed. The constructor builds a 1-based number label from the
 * button's offset relative to Buttons0 and uses it as the starting name. UpdateButtonState moves
 * press changes onto the UI thread, where the IsPressed change callback sets HasBeenPressed; no
 * shown code clears it again. SetUltraLinkAssignment marks the tile as encoder-bound or headroom
 * and, for encoder buttons, resizes the tile and appends role and turn direction to its name.
 */
using SimOs.Models;
using SimOs.Resources.Strings;
using SimOs.Shared.Devices;
using System.Windows;
using System.Windows.Controls;
using Vortice.DirectInput;

namespace SimOs.Controls;

/// <summary>
/// Interaction logic for ButtonTesterGridButtonUserControl.xaml
/// </summary>
public partial class ButtonTesterGridButtonUserControl : UserControl
{
    public static readonly DependencyProperty ButtonNameProperty =
        DependencyProperty.Register(nameof(ButtonName), typeof(string), typeof(ButtonTesterGridButtonUserControl), new PropertyMetadata(null));

    public static readonly DependencyProperty ButtonNumberProperty =
        DependencyProperty.Register(nameof(ButtonNumber), typeof(string), typeof(ButtonTesterGridButtonUserControl), new PropertyMetadata(null));

    public static readonly DependencyProperty UpdateTargetProperty =
        DependencyProperty.Register(nameof(UpdateTarget), typeof(JoystickOffset), typeof(ButtonTesterGridButtonUserControl), new PropertyMetadata(JoystickOffset.X));

    public static readonly DependencyProperty IsPressedProperty =
        DependencyProperty.Register(nameof(IsPressed), typeof(bool), typeof(ButtonTesterGridButtonUserControl),
            new PropertyMetadata(false, OnIsPressedChanged));

    public static readonly DependencyProperty HasBeenPressedProperty =
        DependencyProperty.Register(nameof(HasBeenPressed), typeof(bool), typeof(ButtonTesterGridButtonUserControl), new PropertyMetadata(false));

    public static readonly DependencyProperty IsUltraLinkAllocatedProperty =
        DependencyProperty.Register(nameof(IsUltraLinkAllocated), typeof(bool), typeof(ButtonTesterGridButtonUserControl), new PropertyMetadata(false));

    public static readonly DependencyProperty IsUltraLinkHeadroomProperty =
        DependencyProperty.Register(nameof(IsUltraLinkHeadroom), typeof(bool), typeof(ButtonTesterGridButtonUserControl), new PropertyMetadata(false));

    /// <summary>
    /// UltraLinkRole and UltraLinkDirection have private setters and are filled only by
    /// SetUltraLinkAssignment.
    /// </summary>
    public static readonly DependencyProperty UltraLinkRoleProperty =
        DependencyProperty.Register(nameof(UltraLinkRole), typeof(string), typeof(ButtonTesterGridButtonUserControl), new PropertyMetadata(null));

    public static readonly DependencyProperty UltraLinkDirectionProperty =
        DependencyProperty.Register(nameof(UltraLinkDirection), typeof(string), typeof(ButtonTesterGridButtonUserControl), new PropertyMetadata(null));

    /// <summary>
    /// Lets the control be created without an offset, defaulting to the first button.
    /// </summary>
    public ButtonTesterGridButtonUserControl() : this(JoystickOffset.Buttons0)
    {
    }

    public ButtonTesterGridButtonUserControl(JoystickOffset joystickOffset)
    {
        InitializeComponent();

        Margin = new Thickness(5);
        UpdateTarget = joystickOffset;
        // Subtracting Buttons0 gives a zero-based index and adding one makes it 1-based; for
        // example, an offset four above Buttons0 gives 4 + 1 = 5 in Button_RawIndexFormat.
        ButtonNumber = string.Format(DeviceInputTestStrings.Button_RawIndexFormat, (int)UpdateTarget - (int)JoystickOffset.Buttons0 + 1);
        // The name starts as the plain number label, and SetUltraLinkAssignment may later extend
        // it.
        ButtonName = ButtonNumber;
    }

    public string ButtonName
    {
        get => (string)GetValue(ButtonNameProperty);
        set => SetValue(ButtonNameProperty, value);
    }

    public JoystickOffset UpdateTarget
    {
        get => (JoystickOffset)GetValue(UpdateTargetProperty);
        set => SetValue(UpdateTargetProperty, value);
    }

    public bool IsPressed
    {
        get => (bool)GetValue(IsPressedProperty);
        set => SetValue(IsPressedProperty, value);
    }

    public bool HasBeenPressed
    {
        get => (bool)GetValue(HasBeenPressedProperty);
        set => SetValue(HasBeenPressedProperty, value);
    }

    public bool IsUltraLinkAllocated
    {
        get => (bool)GetValue(IsUltraLinkAllocatedProperty);
        set => SetValue(IsUltraLinkAllocatedProperty, value);
    }

    public bool IsUltraLinkHeadroom
    {
        get => (bool)GetValue(IsUltraLinkHeadroomProperty);
        set => SetValue(IsUltraLinkHeadroomProperty, value);
    }

    public string ButtonNumber
    {
        get => (string)GetValue(ButtonNumberProperty);
        set => SetValue(ButtonNumberProperty, value);
    }

    public string UltraLinkRole
    {
        get => (string)GetValue(UltraLinkRoleProperty);
        private set => SetValue(UltraLinkRoleProperty, value);
    }

    public string UltraLinkDirection
    {
        get => (string)GetValue(UltraLinkDirectionProperty);
        private set => SetValue(UltraLinkDirectionProperty, value);
    }

    /// <summary>
    /// May be called from any thread; Dispatcher.Invoke blocks the caller until the UI thread has
    /// set IsPressed.
    /// </summary>
    public void UpdateButtonState(bool isPressed)
    {
        // Ensure thread safety when invoking the UI thread
        Dispatcher.Invoke(() => 
        {
            IsPressed = isPressed;
        });
    }

    public void SetUltraLinkAssignment(
        UltralinkButtonAssignment assignment,
        string? modeLabel,
        Wheel? wheel = null)
    {
        // The two flags are always opposite, so each tile is either encoder-allocated or headroom.
        IsUltraLinkAllocated = assignment.IsEncoderButton;
        IsUltraLinkHeadroom = !assignment.IsEncoderButton;
        // Headroom buttons keep their raw label, default size and empty role and direction.
        if (!assignment.IsEncoderButton)
        {
            return;
        }

        // Without a usable mode label, a default role is built from the encoder's display number
        // and the 1-based mode; for example, ModeIndex 0 is shown as mode 1.
        var role = string.IsNullOrWhiteSpace(modeLabel)
            ? string.Format(
                DeviceInputTestStrings.UltraLink_DefaultModeFormat,
                Wheel.EncoderDisplayNumberOf(wheel, assignment.EncoderSlot),
                assignment.ModeIndex + 1)
            : modeLabel;
        var direction = assignment.IsTurnRight
            ? DeviceInputTestStrings.UltraLink_TurnRight
            : DeviceInputTestStrings.UltraLink_TurnLeft;
        UltraLinkRole = role;
        UltraLinkDirection = direction;
        Width = 140;
        Height = 76;
        // The current ButtonName is combined with the role and direction text, so the number label
        // set by the constructor stays at the front.
        ButtonName = string.Format(
            DeviceInputTestStrings.Button_SemanticFormat,
            ButtonName,
            string.Format(DeviceInputTestStrings.UltraLink_RoleDirectionFormat, role, direction));
    }

    /// <summary>
    /// Only a change to true sets the HasBeenPressed latch; a release leaves it as it was.
    /// </summary>
    private static void OnIsPressedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (!(bool)e.NewValue)
        {
            return;
        }

        d.SetValue(HasBeenPressedProperty, true);
    }
}
