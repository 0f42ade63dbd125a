/*
 * Declares device connection states, per-section data readiness, and a tracker contract that
 * records disconnects, matches a device back to a persistent id by serial and USB tree path, and
 * drops expired entries.
 */
namespace SimOs.Core.Devices.State;

public enum DeviceConnectionState
{
    Disconnected,
    ConnectedAppMode,
    ConnectedDfuMode,
    ConnectedBootloaderMode,
    Transitioning,
    Reconnecting,
    ConnectedRecoveryMode,
    /// <summary>Not seen yet in this run, unlike Disconnected, which follows a connection.</summary>
    NotConnected,
    ConnectedFirmwareDfuMode,
}

public enum DeviceSectionDataState
{
    Ready,
    Waiting,
    Failed,
    NotApplicable,
}

public interface IDeviceStateTracker
{
    void OnDeviceDisconnected(string serialNumber, string usbTreePath, Guid persistentId, bool wasTransitioning);

    Guid? TryCorrelateDevice(string serialNumber, string usbTreePath, bool isDfuDevice);

    void CleanupExpiredEntries();
}
