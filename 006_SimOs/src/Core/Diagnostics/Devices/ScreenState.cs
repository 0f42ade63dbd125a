using SimOs.Core.Display;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// A point-in-time reading of the screen path. Having no materialised screen, and a materialised
/// screen that will not show, are both answers about the screen path and are kept apart.
/// <see cref="DisplayUnavailableReason"/> refines the materialised case with why it will not paint.
/// </summary>
public sealed record ScreenState(
    bool HasScreen,
    bool IsEnabled,
    bool HasPipeline,
    bool IsParked,
    DisplayUnavailableReason UnavailableReason,
    long? FramesDropped,
    double? AverageWriteMilliseconds,
    IReadOnlyList<DiagnosticSample> WriteTimes,
    IReadOnlyList<bool> LossPolls);
