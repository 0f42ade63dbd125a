using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace SimOs.Core.Devices.State;

/// <summary>
/// Correlates device identities across re-enumerations caused by firmware mode transitions.
///
/// The problem: when a wheel transitions modes (e.g., SimPro firmware → static base),
/// it disconnects and reconnects with a different USB PID and potentially a different
/// serial number. Without correlation, the UI loses track of which tile is "the same" wheel.
///
/// Solution: maintain a recently-disconnected buffer keyed by the last known serial number
/// plus USB tree path. When a new device arrives, check if it matches
/// a recently disconnected device by serial number OR USB tree path. If yes, assign the
/// old PersistentId to the new device.
///
/// Lifetime rules:
/// - Entries survive 10 seconds after disconnect (covers reboot-bootloader cycle + detection delay).
/// - If no match within the window, the new device gets a fresh identity.
/// - This handles actual unplug-replug correctly because the old entry expires.
/// </summary>
[ServiceRegistration(ServiceType = typeof(IDeviceStateTracker))]
public sealed class DeviceStateTracker : IDeviceStateTracker
{
    private readonly object _lock = new();
    private readonly List<DisconnectedDeviceEntry> _recentlyDisconnected = [];
    private readonly TimeProvider _timeProvider;

    public DeviceStateTracker()
        : this(TimeProvider.System)
    {
    }

    internal DeviceStateTracker(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    /// <summary>Ten seconds - covers bootloader reboot cycle + detection delay.</summary>
    private static readonly TimeSpan CorrelationWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Call when a device disconnects. Records identity so reconnect can correlate.
    /// wasTransitioning indicates whether the disconnect was part of a known mode transition.
    /// </summary>
    public void OnDeviceDisconnected(string serialNumber, string usbTreePath, Guid persistentId, bool wasTransitioning)
    {
        // An entry with neither a serial nor a path could never be matched, so it is not stored.
        if (string.IsNullOrEmpty(serialNumber) && string.IsNullOrEmpty(usbTreePath))
        {
            return;
        }

        lock (_lock)
        {
            // Remove any stale entry for the same persistent ID (shouldn't happen normally).
            _recentlyDisconnected.RemoveAll(e => e.PersistentId == persistentId);

            _recentlyDisconnected.Add(new DisconnectedDeviceEntry
            {
                SerialNumber = serialNumber,
                UsbTreePath = usbTreePath,
                PersistentId = persistentId,
                DisconnectedAtTimestamp = _timeProvider.GetTimestamp(),
                WasTransitioning = wasTransitioning
            });
        }
    }

    /// <summary>
    /// Tries to match a newly arrived device to a recently disconnected one, by serial
    /// number first and by USB tree path second.
    /// Returns the matched PersistentId, or null if no match.
    /// </summary>
    public Guid? TryCorrelateDevice(string serialNumber, string usbTreePath, bool isDfuDevice)
    {
        lock (_lock)
        {
            // Expired entries are removed before matching, so a device that reappears after 10
            // seconds gets no old identity.
            CleanupExpiredEntriesInternal();

            // Priority 1: Exact serial number match (most reliable).
            if (!string.IsNullOrEmpty(serialNumber))
            {
                var serialMatch = _recentlyDisconnected
                    .FirstOrDefault(e => string.Equals(e.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase));
                if (serialMatch != null)
                {
                    // A matched entry is consumed, so one disconnect can give its identity to only
                    // one arriving device.
                    _recentlyDisconnected.Remove(serialMatch);
                    return serialMatch.PersistentId;
                }
            }

            // Priority 2: USB tree path match (for app-mode → DFU transitions where serial is empty).
            // Only entries recorded during a known mode transition are matched by path,
            // which keeps false positives unlikely.
            if (!string.IsNullOrEmpty(usbTreePath))
            {
                // The first matching entry in insertion order wins, which picks the oldest when
                // several transitioning entries share an ancestor.
                var pathMatch = _recentlyDisconnected
                    .FirstOrDefault(e => e.WasTransitioning
                                         && !string.IsNullOrEmpty(e.UsbTreePath)
                                         && UsbPathsShareCommonAncestor(e.UsbTreePath, usbTreePath));
                if (pathMatch != null)
                {
                    _recentlyDisconnected.Remove(pathMatch);
                    return pathMatch.PersistentId;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Remove entries older than the correlation window. Called periodically or before lookups.
    /// </summary>
    public void CleanupExpiredEntries()
    {
        lock (_lock)
        {
            CleanupExpiredEntriesInternal();
        }
    }

    private void CleanupExpiredEntriesInternal()
    {
        var now = _timeProvider.GetTimestamp();
        // An entry exactly 10 seconds old still counts; only elapsed time strictly beyond the
        // window removes it.
        _recentlyDisconnected.RemoveAll(e => _timeProvider.GetElapsedTime(e.DisconnectedAtTimestamp, now) > CorrelationWindow);
    }

    private static bool UsbPathsShareCommonAncestor(string path1, string path2)
    {
        if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
        {
            return false;
        }

        // Paths are split on " > ", with the device itself as the last segment. For example, "Root
        // > Hub1 > Port3" has the ancestors Root and Hub1.
        var parts1 = path1.Split(" > ", StringSplitOptions.RemoveEmptyEntries);
        var parts2 = path2.Split(" > ", StringSplitOptions.RemoveEmptyEntries);
        // A path with a single segment has no ancestors, so it can never match.
        if (parts1.Length < 2 || parts2.Length < 2)
        {
            return false;
        }

        // The final segment is dropped so that two paths match when their whole chain of ancestors
        // is the same, even when the device's own node changed when it re-enumerated.
        var ancestors1 = parts1[..^1];
        var ancestors2 = parts2[..^1];
        if (ancestors1.Length != ancestors2.Length)
        {
            return false;
        }

        for (var i = 0; i < ancestors1.Length; i++)
        {
            if (!string.Equals(ancestors1[i], ancestors2[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private sealed class DisconnectedDeviceEntry
    {
        public string SerialNumber { get; init; } = null!;
        public string UsbTreePath { get; init; } = null!;
        public required Guid PersistentId { get; init; }
        public required long DisconnectedAtTimestamp { get; init; }
        public bool WasTransitioning { get; init; }
    }
}
