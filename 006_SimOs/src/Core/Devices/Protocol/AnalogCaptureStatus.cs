namespace SimOs.Core.Devices.Protocol;

/// <summary>What the capture is doing, taken from the board's answer to the status command.</summary>
public sealed record AnalogCaptureStatus(
    AnalogCaptureState State,
    AnalogCaptureSources Sources,
    byte Every,
    ushort Samples,
    ushort Recorded,
    ushort TriggerIndex,
    ushort Capacity,
    byte SampleSize,
    ushort SamplePeriodMicroseconds,
    IReadOnlyList<AnalogCapturePercents> AnalogPercents)
{
    /// <summary>How many bytes the whole capture occupies, which is how much the reads bring back.</summary>
    public int ReadBackLength => Recorded * SampleSize;
}
