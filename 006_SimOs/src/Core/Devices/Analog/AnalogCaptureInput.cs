namespace SimOs.Core.Devices.Analog;

using System.Buffers.Binary;
using SimOs.Core.Devices.Protocol;

/// <summary>
/// Which inputs a capture reads and which button fires it.
/// </summary>
public sealed record AnalogCaptureInput(string Name, AnalogCaptureSources Source, int TriggerButton)
{
    /// <summary>Whether the input is a clutch.</summary>
    public bool IsClutch => AnalogCaptureProtocol.IsClutch(Source);
}

/// <summary>The wheel refused or could not answer an analog-diagnostics request.</summary>
public sealed class AnalogTransportException : Exception
{
    public AnalogTransportException()
    {
    }

    public AnalogTransportException(string message)
        : base(message)
    {
    }

    public AnalogTransportException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Carries the wheel's parsed status, when there is one, so callers can see why a request was
    /// refused.
    /// </summary>
    public AnalogTransportException(string message, WireStatus? status)
        : base(message)
    {
        Status = status;
    }

    /// <summary>
    /// Null when the wheel gave no status or the reply could not be parsed.
    /// </summary>
    public WireStatus? Status { get; }
}
