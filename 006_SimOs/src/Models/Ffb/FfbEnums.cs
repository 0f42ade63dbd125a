namespace SimOs.Models.Ffb;

/// <summary>
/// Where force-feedback effects come from.
/// </summary>
public enum FfbSource
{
    /// <summary>No FFB driving.</summary>
    None,
    /// <summary>Direct game FFB via UDP/shared memory.</summary>
    Game,
    /// <summary>Racing controller input.</summary>
    Controller,
    /// <summary>Blended game + controller FFB.</summary>
    Blended,
    /// <summary>SimOS-generated effects from telemetry.</summary>
    Reconstructed
}

/// <summary>
/// Types of road surfaces for road feel effects.
/// </summary>
public enum SurfaceType
{
    /// <summary>
    /// Unknown comes first so that a default value means no surface was identified, rather than
    /// tarmac.
    /// </summary>
    Unknown,
    Tarmac,
    Concrete,
    Curb,
    Grass,
    Gravel,
    Sand,
    WetTarmac,
    RumbleStrip,
    Wall
}
