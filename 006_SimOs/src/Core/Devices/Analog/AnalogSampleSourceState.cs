namespace SimOs.Core.Devices.Analog;

/// <summary>The lifecycle state of an analog sample source.</summary>
public enum AnalogSampleSourceState
{
    /// <summary>
    /// Failed is the state reached when a start or capture cannot continue.
    /// </summary>
    Idle,
    Starting,
    WaitingForTrigger,
    Recording,
    Reading,
    Streaming,
    Failed
}
