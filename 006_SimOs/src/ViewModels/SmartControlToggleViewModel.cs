/*
 * Holds one labelled on/off toggle for an encoder and mode index pair, with a hint and an effect
 * flag set separately through ApplyRole. Changing IsEnabled raises its notification and then calls
 * the supplied callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels;

public sealed class SmartControlToggleViewModel : ObservableObject
{
    private readonly Action _changed;
    private bool _isEnabled;

    public string Hint { get; private set; } = string.Empty;

    public bool HasEffect { get; private set; } = true;

    public SmartControlToggleViewModel(
        string label,
        int encoderIndex,
        int modeIndex,
        bool isEnabled,
        Action changed)
    {
        ArgumentNullException.ThrowIfNull(changed);

        Label = label;
        EncoderIndex = encoderIndex;
        ModeIndex = modeIndex;
        // The field is set directly, so the initial state raises no notification and does not call
        // the callback.
        _isEnabled = isEnabled;
        _changed = changed;
    }

    public string Label { get; }

    public int EncoderIndex { get; }

    public int ModeIndex { get; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Assigning the current value returns here, so the callback runs only on a real
            // change.
            if (_isEnabled == value)
            {
                return;
            }

            _isEnabled = value;
            OnPropertyChanged();
            _changed();
        }
    }

    /// <summary>
    /// Each property notifies only when its value differs.
    /// </summary>
    internal void ApplyRole(string hint, bool hasEffect)
    {
        if (Hint != hint)
        {
            Hint = hint;
            OnPropertyChanged(nameof(Hint));
        }

        if (HasEffect != hasEffect)
        {
            HasEffect = hasEffect;
            OnPropertyChanged(nameof(HasEffect));
        }
    }
}
