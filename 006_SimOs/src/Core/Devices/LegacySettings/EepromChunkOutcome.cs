namespace SimOs.Core.Devices.LegacySettings;

/// <summary>
/// What one EEPROM chunk read answered with.
/// </summary>
public enum EepromChunkOutcome
{
    /// <summary>
    /// Only Read carries usable data.
    /// </summary>
    Read,
    /// <summary>Silence past the timeout — the controller never answered.</summary>
    NoReply,
    /// <summary>Controller status byte: not ready, not the settings layout.</summary>
    Refused,
    /// <summary>The reply does not echo the request.</summary>
    WrongEcho
}
