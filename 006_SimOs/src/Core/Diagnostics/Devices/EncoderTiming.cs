namespace SimOs.Core.Diagnostics.Devices;

/// <summary>The buttons an encoder reports its turns on.</summary>
/// <param name="Clockwise">The clockwise button.</param>
/// <param name="CounterClockwise">The counter-clockwise button.</param>
/// <param name="AlsoClockwise">A second clockwise button, if any.</param>
/// <param name="AlsoCounterClockwise">A second counter-clockwise button, if any.</param>
public sealed record EncoderButtons(
    int Clockwise,
    int CounterClockwise,
    int AlsoClockwise = 0,
    int AlsoCounterClockwise = 0);

/// <summary>One encoder's turns in the recent window, with the intervals its chart shows -
/// one value per detent gap.</summary>
/// <param name="Encoder">The buttons this encoder's two directions live on.</param>
/// <param name="Detents">Detents in the window.</param>
/// <param name="Reversals">Turns that backed straight out inside the bounce threshold.</param>
/// <param name="Intervals">The recorded value per detent gap, older first.</param>
public sealed record EncoderTiming(
    EncoderButtons Encoder,
    int Detents,
    int Reversals,
    IReadOnlyList<DiagnosticSample> Intervals);
