namespace SimOs.Core.Devices.Protocol;

/// <summary>What a capture records, as the arm command carries it.</summary>
public sealed record AnalogCaptureRequest(
    AnalogCaptureSources Sources,
    byte Every,
    ushort Samples,
    AnalogCaptureTrigger Trigger,
    byte TriggerButton,
    ushort PreTrigger);

/// <summary>The three percents the status reply gives for one analog button.</summary>
public sealed record AnalogCapturePercents(byte Position, byte PressThreshold, byte ReleaseThreshold);
