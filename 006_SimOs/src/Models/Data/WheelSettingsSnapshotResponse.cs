/*
 * Holds either a decoded snapshot or a device status code, as produced by TryParseResponse.
 */
namespace SimOs.Models.Data;

public sealed record WheelSettingsSnapshotResponse(WheelSettingsSnapshot Snapshot, byte? StatusCode);
