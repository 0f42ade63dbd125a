namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Where a game's install path was found.
/// </summary>
public enum DetectionSource
{
    /// <summary>
    /// NotFound is the outcome when no source yields a path.
    /// </summary>
    Steam,
    Registry,
    Manual,
    NotFound
}
