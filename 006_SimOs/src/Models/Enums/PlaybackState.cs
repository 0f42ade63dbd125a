namespace SimOs.Models.Enums;

/// <summary>
/// Playback state for telemetry recording and playback
/// </summary>
public enum PlaybackState
{
    /// <summary>
    /// Stopped:
    /// </summary>
    Stopped,

    /// <summary>
    /// Playing:
    /// </summary>
    Playing,

    /// <summary>
    /// Paused:
    /// </summary>
    Paused,

    /// <summary>
    /// Live:
    /// </summary>
    Live
}
