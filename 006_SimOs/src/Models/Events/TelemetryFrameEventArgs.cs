namespace SimOs.Models.Events;

/// <summary>
/// Notification payload for a received telemetry frame.
/// </summary>
/// <param name="frame">The telemetry data for the received frame.</param>
public class TelemetryFrameEventArgs(TelemetryData frame) : System.EventArgs
{
    /// <summary>
    /// The telemetry data for the received frame.
    /// </summary>
    public TelemetryData Frame { get; } = frame;
}
