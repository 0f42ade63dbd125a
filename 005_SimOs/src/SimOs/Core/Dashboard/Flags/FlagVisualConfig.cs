using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Dashboard.Flags;

/// <summary>
/// Configuration for a flag type's LED visual appearance.
/// </summary>
public sealed record FlagVisualConfig(
    FlagType Type,
    string Name,
    string TelemetryProperty,
    RgbColor PrimaryColor,
    RgbColor SecondaryColor,
    FlagPattern Pattern,
    bool PersistsAsState = false);
