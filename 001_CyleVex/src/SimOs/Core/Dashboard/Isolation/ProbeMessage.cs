using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

// Native metadata probes, run inside the slot so a native crash kills the slot
// rather than the host. The host cannot ask for these in-process - that is the
// whole reason they are out of process, see NativeMediaMetadataProbe.

[MessagePackObject]
public sealed record ProbeMessage(
    [property: Key(0)] string FilePath,
    [property: Key(1)] string DevicePath) : ControlMessage
{
}

/// <summary>
/// Reply to a ProbeMessage, one error code for the file probe and one for the device probe.
/// </summary>
[MessagePackObject]
public sealed record ProbeResultMessage(
    [property: Key(0)] int FileError,
    [property: Key(1)] int DeviceError) : ControlMessage
{
}
