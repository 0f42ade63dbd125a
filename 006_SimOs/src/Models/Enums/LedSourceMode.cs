namespace SimOs.Models.Enums;

/// <summary>
/// Decides who answers the USB detender poll for a wheel with SimOS's own LEDs installed, where it
/// otherwise passes the traffic through. It changes no firmware setting and no LED configuration.
/// </summary>
public enum LedSourceMode : byte
{
    /// <summary>
    /// Decides from the device's identity. SimOS takes the poll over only once this install has
    /// controlled LEDs on the device before, so nothing changes on an install that never asked.
    /// </summary>
    Auto,
    /// <summary>SimHub drives the LEDs and SimOS passes the poll through. No override is recorded.</summary>
    ForceSimHub,
    /// <summary>SimOS drives the LEDs and answers the poll itself.</summary>
    ForceSimOs,
}
