/*
 * Holds one logged input-test event. TimeText, Kind, Input, StartTimestamp and SignalSource are
 * fixed at creation. Chip, IsChipWarning, DeltaText and Description can change later and raise
 * PropertyChanged, which a row view model forwards. The two small types pair a timestamp with a
 * count, and mark a held interval.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices;
namespace SimOs.ViewModels;
public readonly record struct InputTestHallSample(long Timestamp, int Counts);
public sealed class InputTestHeldSpan(long start)
{
    public long Start { get; } = start;
    /// <summary>
    /// Stays null until a caller sets it.
    /// </summary>
    public long? End { get; set; }
}
public sealed partial class InputTestEventViewModel : ObservableObject
{
    public InputTestEventViewModel(
        string timeText,
        InputTestEventKind kind,
        string input,
        string description,
        string chip,
        long startTimestamp)
    {
        TimeText = timeText;
        Kind = kind;
        Input = input;
        Description = description;
        Chip = chip;
        StartTimestamp = startTimestamp;
    }
    public string TimeText { get; }
    public InputTestEventKind Kind { get; }
    public string Input { get; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChip))]
    public partial string Chip { get; set; }
    /// <summary>
    /// True for any non-empty text; a null Chip would throw here because Length is read directly.
    /// </summary>
    public bool HasChip => Chip.Length > 0;
    [ObservableProperty]
    public partial bool IsChipWarning { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDelta))]
    public partial string DeltaText { get; set; } = string.Empty;
    public bool HasDelta => DeltaText.Length > 0;
    public long StartTimestamp { get; }
    /// <summary>
    /// Init-only and not observable, so a row reads it only when it copies the entry in Show.
    /// </summary>
    public Core.Devices.Protocol.AnalogCaptureSources? SignalSource { get; init; }
    [ObservableProperty]
    public partial string Description { get; set; }
}
