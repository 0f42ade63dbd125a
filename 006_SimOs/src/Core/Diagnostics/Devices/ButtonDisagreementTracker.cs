namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// One logical button whose wheel and Windows states are not currently the same.
/// </summary>
public sealed record ButtonDisagreement(
    int Button,
    bool WheelPressed,
    TimeSpan Duration);

/// <summary>
/// Tracks whether the wheel report and Windows' independent HID view of each
/// logical button have stayed different for a display-worthy interval.
/// </summary>
public sealed class ButtonAgreementTracker
{
    public const int MaximumButtons = 128;

    /// <summary>
    /// Index 0 is never used: button numbers run from 1 to MaximumButtons, so each array holds one
    /// extra slot and is indexed directly by button number.
    /// </summary>
    private readonly bool[] _wheel = new bool[MaximumButtons + 1];
    private readonly bool[] _windows = new bool[MaximumButtons + 1];
    private readonly bool[] _changed = new bool[MaximumButtons + 1];
    private readonly TimeSpan?[] _differentSince = new TimeSpan?[MaximumButtons + 1];

    public bool HasWheelFrame { get; private set; }

    /// <summary>Records the wheel's live bitmap and ignores Windows held state.</summary>
    public void OnWheelFrame(IReadOnlyList<byte> logicalButtons, TimeSpan now)
    {
        ArgumentNullException.ThrowIfNull(logicalButtons);
        // The first frame only seeds the wheel state; comparing it against the all-false defaults
        // would mark every held button as changed.
        var wasUnknown = !HasWheelFrame;
        HasWheelFrame = true;

        for (var button = 1; button <= MaximumButtons; button++)
        {
            // Buttons are packed eight per byte, least significant bit first; button 10 is bit 1
            // of byte 1. Bytes missing from a short report read as released.
            var ordinal = (button - 1) / 8;
            var pressed = ordinal < logicalButtons.Count &&
                (logicalButtons[ordinal] & 1 << ((button - 1) % 8)) != 0;
            if (!wasUnknown && pressed != _wheel[button])
            {
                // A disagreement is reported only after either side has actually changed, so a
                // button that has never been touched is not flagged.
                _changed[button] = true;
            }

            _wheel[button] = pressed;
            Update(button, now);
        }
    }

    /// <summary>Records Windows' independent HID report.</summary>
    public void OnWindowsButton(int button, bool pressed, TimeSpan now)
    {
        // Out-of-range button numbers are dropped silently rather than thrown, so a Windows report
        // with more buttons than tracked is tolerated.
        if (button is < 1 or > MaximumButtons)
        {
            return;
        }

        if (pressed != _windows[button])
        {
            _changed[button] = true;
        }

        _windows[button] = pressed;
        Update(button, now);
    }

    /// <summary>Returns only disagreements that have persisted for the whole threshold.</summary>
    public IReadOnlyList<ButtonDisagreement> Read(int buttonCount, TimeSpan minimumDuration, TimeSpan now)
    {
        var result = new List<ButtonDisagreement>();
        // Counts above 128 are capped and negative counts produce an empty list.
        var count = Math.Clamp(buttonCount, 0, MaximumButtons);
        for (var button = 1; button <= count; button++)
        {
            if (_changed[button] &&
                _differentSince[button] is { } since &&
                now - since >= minimumDuration)
            {
                result.Add(new ButtonDisagreement(button, _wheel[button], now - since));
            }
        }
        return result;
    }

    private void Update(int button, TimeSpan now)
    {
        // Before the first wheel frame there is nothing to compare, so no disagreement timer runs.
        if (!HasWheelFrame || _wheel[button] == _windows[button])
        {
            _differentSince[button] = null;
        }
        else if (_differentSince[button] is null)
        {
            // The start time is kept across repeated mismatching updates, so the duration measures
            // the whole disagreement, not the time since the last report.
            _differentSince[button] = now;
        }
    }
}
