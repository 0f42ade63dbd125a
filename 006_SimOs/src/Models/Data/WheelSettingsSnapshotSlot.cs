/*
 * One decoded UltraLink slot, holding its index, four flag bits and three mode bytes.
 */
namespace SimOs.Models.Data;

public sealed record WheelSettingsSnapshotSlot(
    int PhysicalIndex,
    bool IsEnabled,
    bool HasBudgetConflict,
    bool IsPhysicallyPresent,
    bool RolesInverted,
    byte RequestedModes,
    byte AppliedModes,
    byte CurrentMode);
