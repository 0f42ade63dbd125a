/*
 * Holds one logged input event: fixed text and a start timestamp, plus three observable fields
 * that change afterwards as the hold is tracked. IsHolding starts true, so a new entry reads as
 * still held until something clears it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels;

public sealed partial class InputTestLogEntryViewModel : ObservableObject
{
    public InputTestLogEntryViewModel(
        string input,
        string eventText,
        string timeText,
        long startTimestamp,
        string? compactInput = null,
        int? buttonNumber = null)
    {
        ButtonNumber = buttonNumber;
        Input = input;
        // When no short form is given, the compact label is the full input text.
        CompactInput = compactInput ?? input;
        EventText = eventText;
        TimeText = timeText;
        StartTimestamp = startTimestamp;
    }

    public int? ButtonNumber { get; }

    public string Input { get; }

    public string CompactInput { get; }

    public string EventText { get; }

    public string TimeText { get; }

    public long StartTimestamp { get; }

    [ObservablePropertyAttribute] public partial bool IsHolding { get; set; } = true;
    /// <summary>
    /// Defaults to false, so an entry is marked as a double engagement only when it is set
    /// explicitly.
    /// </summary>
    [ObservablePropertyAttribute] public partial bool IsDoubleEngagement { get; set; }

    [ObservablePropertyAttribute]
    public partial string HoldText { get; set; } = string.Empty;
}
