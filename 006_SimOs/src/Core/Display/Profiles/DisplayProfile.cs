namespace SimOs.Core.Display.Profiles;

/// <summary>A named reusable display configuration.</summary>
public sealed record DisplayProfile(
    Guid Id,
    string Name,
    bool IsDefault,
    DisplaySettingsSnapshot Settings);
