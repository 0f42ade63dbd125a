using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using Vortice.DirectInput;

namespace SimOs.ViewModels;

/// <summary>
/// Simple container object representing the button indicator view model.
/// </summary>
public partial class ButtonIndicatorViewModel : ViewModelBase
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="joystickOffset">Joystick offset.</param>
    public ButtonIndicatorViewModel(JoystickOffset joystickOffset)
    {
        // Kept so incoming input state can be matched to this indicator.
        UpdateTarget = joystickOffset;
        Name = Translate.ToDisplay(joystickOffset);
    }

    /// <summary>
    /// Name of the button.
    /// </summary>
    [ObservableProperty]
    public partial string Name { get; set; }

    /// <summary>
    /// Update target of the button.
    /// </summary>
    [ObservableProperty]
    public partial JoystickOffset UpdateTarget { get; set; }

    /// <summary>
    /// Whether the button has been pressed.
    /// </summary>
    [ObservableProperty]
    public partial bool HasBeenPressed { get; set; }

    /// <summary>
    /// Whether the button is pressed.
    /// </summary>
    [ObservableProperty]
    public partial bool IsPressed { get; set; }

    /// <summary>
    /// Resets the button state.
    /// </summary>
    public void Reset()
    {
        // Clears only the latched flag; IsPressed keeps following live input, so a held button
        // latches again on its next press.
        HasBeenPressed = false;
    }

    partial void OnIsPressedChanged(bool value)
    {
        // Latches the first press so the indicator still shows the button as tested after release.
        if (value && !HasBeenPressed) HasBeenPressed = true;
    }
}
