/*
 * Wraps one RPM threshold as an observable value and reports each change to the optional callback,
 * except changes made through SetRpmSilently; the constructor uses it so the initial value raises
 * no callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels;

public partial class EditableThresholdValue : ObservableObject
{
    private readonly Action<EditableThresholdValue>? _onEdited;
    private bool _suppressCallback;

    public EditableThresholdValue(
        int number,
        int index,
        int rpm,
        Action<EditableThresholdValue>? onEdited = null)
    {
        Number = number;
        Index = index;
        _onEdited = onEdited;
        SetRpmSilently(rpm);
    }

    public int Number { get; }

    public int Index { get; }

    [ObservableProperty]
    public partial int Rpm { get; set; }

    public void SetRpmSilently(int rpm)
    {
        _suppressCallback = true;
        try
        {
            Rpm = rpm;
        }
        finally
        {
            // Resetting in finally keeps a throwing change handler from leaving later edits
            // silenced.
            _suppressCallback = false;
        }
    }

    partial void OnRpmChanged(int value)
    {
        if (!_suppressCallback)
        {
            _onEdited?.Invoke(this);
        }
    }
}
