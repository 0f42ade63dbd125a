using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Core.Led;

/// <summary>
/// What a group of a device's native LED layout drives.
/// Each channel has its own drive current and so its own cap.
/// </summary>
public enum LedBrightnessChannel
{
  /// <summary>
  /// Shift, digits, flags, pneumatic and the Buttons role all map here.
  /// </summary>
  Telemetry,

  /// <summary>
  /// Any role Classify does not list lands here.
  /// </summary>
  Button,

  /// <summary>The pit-mode matrix.</summary>
  Matrix,
}
