/*
 * Classifies the profile behind a wheel settings snapshot, with an Unrecognized value beside the
 * known kinds.
 */
namespace SimOs.Models.Data;

public enum WheelSettingsSnapshotProfileKind
{
    KnownWheel = 0,
    GenericWheel = 1,
    Display = 2,
    Unrecognized = 3
}
