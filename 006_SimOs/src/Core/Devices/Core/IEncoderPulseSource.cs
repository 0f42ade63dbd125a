namespace SimOs.Core.Devices.Core;

/// <summary>
/// Current encoder pulse width in milliseconds, or null when none is active.
/// </summary>
public interface IEncoderPulseSource
{
    /// <summary>
    /// Null means no pulse is active, not a zero-width pulse.
    /// </summary>
    double? PulseWidth { get; }
}
