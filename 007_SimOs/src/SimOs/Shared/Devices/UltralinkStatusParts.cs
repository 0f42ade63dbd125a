namespace SimOs.Shared.Devices;

/// <summary>CurrentMode is 1-based; 0 means no mode.</summary>
public sealed record UltralinkEncoderStatus(bool IsEnabled, byte CurrentMode, byte ModeCount);

public sealed record UltralinkLedState(
    bool MasterEnabled,
    byte SlotCount,
    IReadOnlyList<UltralinkLedSlot> Slots);

public sealed record UltralinkLedSlot(
    int PhysicalIndex,
    bool IsEnabled,
    bool IsPhysicallyPresent,
    byte AppliedModes);

/// <summary>The wheel's config mode: staged clutch mode and bite point while it is active.</summary>
public sealed record UltralinkConfigModeStatus(
    bool IsActive,
    bool IsEditPending,
    byte StagedClutchMode,
    double StagedBitePoint)
{
    public static UltralinkConfigModeStatus Inactive { get; } = new(false, false, 0, 0);
}
