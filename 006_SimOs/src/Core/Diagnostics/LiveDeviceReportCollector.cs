using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Diagnostics.Models;
using SimOs.Services;
using SimOs.ViewModels;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Reads one snapshot of the live session: the device list, what is remembered on disk, and — for
/// a firmware-recovery wheel — its report.
/// </summary>
[ServiceRegistration(
    Lifetime.Singleton,
    ServiceType = typeof(ILiveDeviceReportCollector)
)]
public sealed class LiveDeviceReportCollector : ILiveDeviceReportCollector
{
    private readonly IDeviceManagerService _deviceManager;
    private readonly IDevicePersistence _devicePersistence;
    private readonly IRemapperBridgePresence? _bridgePresence;

    public LiveDeviceReportCollector(
        IDeviceManagerService deviceManager,
        IDevicePersistence devicePersistence,
        IRemapperBridgePresence? bridgePresence = null
    )
    {
        _deviceManager = deviceManager;
        _devicePersistence = devicePersistence;
        _bridgePresence = bridgePresence;
    }

    public async Task<LiveDeviceReport> CaptureAsync(
        CancellationToken cancellationToken = default
    )
    {
        // The device list is copied before the first await, so the records describe one moment
        // even if the list changes while the remembered store loads.
        var devices = SnapshotDevices();
        var remembered = await LoadRememberedAsync(cancellationToken)
            .ConfigureAwait(false);

        // Bridges are appended after the wheels, so capacity covers only the wheels; the list
        // grows if any bridge is found.
        var records = new List<LiveDeviceRecord>(devices.Count);
        foreach (var device in devices)
        {
            var adapter = _deviceManager.GetUsbDeviceAdapterById(
                device.AdapterId
            );
            records.Add(Describe(device, adapter, remembered));
        }

        // Bridge lookup never throws except on cancellation, so a report always ends with whatever
        // wheels were read.
        foreach (var bridge in await FindBridgesAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            records.Add(DescribeBridge(bridge));
        }

        // Local time, not UTC, because the report is read by a person beside local log timestamps.
        return new LiveDeviceReport(DateTime.Now, records);
    }

    /// <summary>
    /// One SimHub Control Remapper bridge as the device section shows it. No adapter, persisted
    /// identity or screen belongs to it.
    /// </summary>
    internal static LiveDeviceRecord DescribeBridge(
        RemapperBridgeDevice bridge
    ) => new(
        Name: bridge.ProductName ?? "SimHub Control Remapper Bridge",
        UserAssignedName: null,
        ConnectionState: "Present (not managed)",
        Connected: true,
        AdapterType: "none",
        DeviceId: null,
        SerialNumber: bridge.SerialNumber,
        PersistentId: null,
        RememberedSerialNumber: null,
        RememberedWheelType: null,
        UsbTreePath: null,
        FirmwareVersion: null,
        WheelName: null,
        LastSeen: null,
        Correlation: new DeviceCorrelation(
            "none",
            "The app lists this device and does not manage it.",
            []
        ),
        Recovery: null,
        IoHealth: null,
        Managed: false,
        UsbIds: FormattableString.Invariant($"VID {bridge.VendorId:X4} PID {bridge.ProductId:X4}")
    );

    /// <summary>
    /// The bridge enumeration is its own capability, not part of <see cref="IDeviceManagerService"/>
    /// — injecters are not wheels, and nothing a wheel needs knows about them. Optional so a
    /// session that never starts one still produces a report.
    /// </summary>
    private async Task<IReadOnlyList<RemapperBridgeDevice>> FindBridgesAsync(
        CancellationToken cancellationToken
    )
    {
        if (_bridgePresence is null) return [];
        try
        {
            return await _bridgePresence.FindAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A HID enumeration failure on one machine means no bridge line, not no report.
            return [];
        }
    }

    /// <summary>
    /// One live device as the session sees it. Pure over its inputs, so the diagnostics card and a
    /// test describe a device by the same code.
    /// </summary>
    internal static LiveDeviceRecord Describe(
        DeviceViewModel device,
        IUsbDeviceAdapter? adapter,
        IReadOnlyList<DeviceIdentity> remembered
    )
    {
        // The adapter's descriptor is the truth for a wheel that is answering. The instance-path
        // fallback keeps the serial when the adapter has none.
        string? serial = adapter?.Device?.SerialNumber;
        // An empty descriptor serial counts as missing too, so a blank from the adapter still
        // falls back to the instance path.
        if (string.IsNullOrEmpty(serial))
        {
            serial = SerialFromInstancePath(device.DeviceId);
        }

        var persistentId = device.PersistentId;
        // Without a persistent id no remembered record is looked up, and the correlation below
        // reports no match.
        var identity = persistentId is { } id
            ? remembered.FirstOrDefault(candidate => candidate.PersistentId == id)
            : null;

        return new LiveDeviceRecord(
            Name: device.Name,
            UserAssignedName: device.UserAssignedName,
            ConnectionState: device.ConnectionState.ToString(),
            Connected: device.Connected,
            AdapterType: adapter?.GetType().Name ?? "none",
            DeviceId: device.DeviceId,
            SerialNumber: serial,
            PersistentId: device.PersistentId,
            RememberedSerialNumber: identity?.SerialNumber,
            RememberedWheelType: identity?.WheelType?.ToDisplay(),
            UsbTreePath: device.UsbTreePath,
            FirmwareVersion: adapter?.FirmwareVersion,
            WheelName: adapter?.Wheel?.Name,
            LastSeen: device.LastSeen,
            Correlation: DescribeCorrelation(device, serial, identity, remembered),
            Recovery: (adapter as RecoveryUsbDeviceAdapter)?.Report,
            IoHealth: (adapter as SimOsUsbDeviceAdapter)?.IoHealth,
            Managed: true,
            UsbIds: null,
            BodySerial: (adapter as SimOsUsbDeviceAdapter)?.BodySerial,
            // The exact firmware and the verdict on what it can draw; null when the device has no
            // display bundle.
            ScreenFirmware: DescribeScreenFirmware(
                adapter?.DisplayBundle?.FrameProducer.VoCoreFeatures),
            LedDiagnostics: (adapter as SimOsUsbDeviceAdapter)?.LastLedDiagnostics
        );
    }

    /// <summary>One line a person can act on: the firmware and which screen modes it accepted.
    /// null when the wheel has not been asked — an unverified capability is not a refused one.</summary>
    internal static string? DescribeScreenFirmware(
        SimOs.Display.Contracts.VoCoreDisplayFeatures? features
    ) => features is { } value
        ? FormattableString.Invariant(
                $"{value.Firmware?.ToString(2) ?? "unknown"} (partial updates {value.PartialUpdates}, MJPEG {value.Mjpeg})")
        : null;

    /// <summary>
    /// Why this device is, or is not, the wheel it shares a serial with.
    /// </summary>
    /// <remarks>
    /// A match on USB tree path reads as a fallback, not as a second proof of identity, and a
    /// serial that matches another remembered wheel's serial is noted.
    /// </remarks>
    internal static DeviceCorrelation DescribeCorrelation(
        DeviceViewModel device,
        string? serialNumber,
        DeviceIdentity? identity,
        IReadOnlyList<DeviceIdentity> remembered
    )
    {
        var notes = new List<string>();

        // A remembered serial that is not the one being reported is only remarkable when the
        // reported one looks derived from it — otherwise two wheels simply do not overlap.
        if (!string.IsNullOrEmpty(serialNumber))
        {
            foreach (var other in remembered)
            {
                // The device's own record is skipped so its serial is never flagged as overlapping
                // itself; with no identity every remembered wheel is checked.
                if (identity is not null && other.PersistentId == identity.PersistentId) continue;

                if (DerivedSerialMatches(other.SerialNumber, serialNumber))
                {
                    notes.Add(
                        $"Serial {serialNumber} is the derived short serial of remembered wheel " +
                        $"{other.PersistentId} ({DescribeWheel(other)})."
                    );
                }
            }
        }

        // A DFU device that cannot be identified is reported as unmatched even when an identity
        // was found, since its serial and path prove nothing about which wheel it is.
        if (device.IsUnidentifiedDfuDevice || identity is null)
        {
            return new DeviceCorrelation(
                "none",
                "No remembered wheel matched this device by serial or USB tree path.",
                notes
            );
        }

        // Positional matching is checked before the serial case; a device matched by port must not
        // read as a serial match even if the serials agree.
        if (device.IsPositionalMatch)
        {
            // Name the wheel that owned the port before: a port-swapped wheel and a genuine one
            // coming back at the port read identically at this point, so the note is what tells
            // them apart afterwards.
            foreach (var other in remembered)
            {
                if (other.PersistentId == identity.PersistentId) continue;
                // With no tree path, no other wheel can have shared it, so a blank path adds no
                // notes.
                if (string.IsNullOrEmpty(device.UsbTreePath)) continue;

                if (string.Equals(
                        other.LastKnownUsbTreePath,
                        device.UsbTreePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add(
                        $"Remembered wheel {other.PersistentId} ({DescribeWheel(other)}) was " +
                        "last seen at the same USB tree path."
                    );
                }
            }

            // The serial is compared against the matched record only to explain the match; a
            // mismatch here is reported, not rejected.
            var serialNote = DerivedSerialMatches(identity.SerialNumber, serialNumber)
                ? $"Serial {serialNumber} is the derived short serial of that record."
                : $"Serial '{serialNumber}' is not derived from that record's serial '{identity.SerialNumber}'.";

            return new DeviceCorrelation(
                "usb-tree-path",
                $"Matched remembered wheel {identity.PersistentId} ({DescribeWheel(identity)}) " +
                $"by USB tree path '{device.UsbTreePath}'. {serialNote}",
                notes
            );
        }

        return new DeviceCorrelation(
            "serial",
            $"Serial {serialNumber} matches remembered wheel {identity.PersistentId} " +
            $"({DescribeWheel(identity)}).",
            notes
        );
    }

    /// <summary>
    /// The trailing serial from a <c>USB\VID_&lt;vid&gt;&amp;PID_&lt;pid&gt;\&lt;serial&gt;</c>
    /// instance path, or null when the device has none — a composite device shows
    /// <c>...\&lt;serial&gt;&amp;0000</c>, which is a location, not a serial, and a windows-service
    /// id (<c>USB-&lt;pid&gt;-&lt;busnum&gt;-&lt;devnum&gt;</c>) carries no serial at all.
    /// </summary>
    internal static string? SerialFromInstancePath(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)
            || !deviceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var separator = deviceId.LastIndexOf('\\');
        // A path ending in a backslash has an empty trailing segment, which is treated as no
        // serial.
        if (separator < 0 || separator == deviceId.Length - 1) return null;

        var serial = deviceId[(separator + 1)..];
        // For example "USB\VID_1234&PID_5678\ABC123" yields "ABC123", while
        // "USB\VID_1234&PID_5678\6&1a2b&0&0000" yields null because of the '&'.
        return serial.Contains('&') ? null : serial;
    }

    /// <summary>
    /// True when <paramref name="reportedSerial"/> is what
    /// <see cref="SimOsDeviceInteractionService.GetShortSerialFromUsb"/> derives from
    /// <paramref name="rememberedSerial"/>, or equals it outright.
    /// </summary>
    private static bool DerivedSerialMatches(
        string? rememberedSerial,
        string? reportedSerial
    )
    {
        // An empty serial on either side never matches, so two wheels that both lack a serial are
        // not reported as sharing one.
        if (string.IsNullOrEmpty(rememberedSerial) || string.IsNullOrEmpty(reportedSerial))
        {
            return false;
        }

        string derived;
        try
        {
            // Only format and overflow failures are absorbed here; any other exception from the
            // derivation escapes to the caller.
            derived = SimOsDeviceInteractionService.GetShortSerialFromUsb(rememberedSerial);
        }
        catch (FormatException)
        {
            // Not a serial a short serial can be derived from.
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }

        // The derived short serial and the full serial are both accepted, so a device reporting
        // either form matches the same record.
        return string.Equals(
                derived,
                reportedSerial,
                StringComparison.OrdinalIgnoreCase
            )
            || string.Equals(
                rememberedSerial,
                reportedSerial,
                StringComparison.OrdinalIgnoreCase
            );
    }

    private static string DescribeWheel(DeviceIdentity identity)
    {
        var wheel = identity.WheelType?.ToDisplay() ?? "unknown wheel type";
        return string.IsNullOrEmpty(identity.UserAssignedName)
            ? wheel
            : $"{wheel}, '{identity.UserAssignedName}'";
    }

    /// <summary>
    /// The device list copy can throw if a recovery refresh mutates the underlying relay collection
    /// mid-read; an empty list fails closed.
    /// </summary>
    private List<DeviceViewModel> SnapshotDevices()
    {
        try
        {
            // The collection expression copies the list, so later enumeration here is over a
            // private copy.
            return [.. _deviceManager.Devices];
        }
        catch (InvalidOperationException)
        {
            return [];
        }
    }

    private async Task<IReadOnlyList<DeviceIdentity>> LoadRememberedAsync(
        CancellationToken cancellationToken
    )
    {
        try
        {
            // Cancellation is rethrown so a cancelled capture stops instead of reporting an empty
            // store.
            return await _devicePersistence.LoadDeviceIdentitiesAsync(
                cancellationToken
            ).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A corrupt store is part of what the report diagnoses; it must not fail the report.
            return [];
        }
    }
}
