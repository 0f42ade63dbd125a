/*
 * Holds one POV direction's live pressed state plus a flag recording whether it has been pressed
 * since the last Reset.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using SimOs.Models.Enums;

namespace SimOs.ViewModels;

public partial class PovButtonIndicatorViewModel : ObservableObject
{
    public PovButtonIndicatorViewModel(PovDirection povDirection)
    {
        Name = povDirection.ToDisplay(true);
        PovDirection = povDirection;
    }

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private PovDirection povDirection;

    [ObservableProperty]
    private bool hasBeenPressed;

    [ObservableProperty]
    private bool isPressed;

    /// <summary>
    /// Only a change to pressed sets the flag; releasing leaves it set until Reset clears it.
    /// </summary>
    partial void OnIsPressedChanged(bool value)
    {
        if (value && !HasBeenPressed)
        {
            HasBeenPressed = true;
        }
    }

    public void Reset()
    {
        HasBeenPressed = false;
    }
}
