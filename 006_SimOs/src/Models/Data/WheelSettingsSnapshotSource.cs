/*
 * Byte codes for what produced a wheel settings snapshot, from a solicited get to a conflict.
 */
namespace SimOs.Models.Data;

public enum WheelSettingsSnapshotSource : byte
{
    SolicitedGet = 0,
    MutationVerified = 1,
    DeviceChange = 2,
    Conflict = 3
}
