/*
 * Immutable diagnostic snapshots of a live device: its identity, connection state, remembered
 * details and optional reports, plus a correlation record of how it was matched and on what
 * evidence.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Devices.Adapters;
using SimOs.Shared.Devices;

namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// The trailing parameters are optional: omitted reports and identifiers are null, and Managed is
/// true.
/// </summary>
public sealed record LiveDeviceRecord(
    string Name,
    string UserAssignedName,
    string ConnectionState,
    bool Connected,
    string AdapterType,
    string DeviceId,
    string SerialNumber,
    Guid? PersistentId,
    string? RememberedSerialNumber,
    string? RememberedWheelType,
    string? UsbTreePath,
    string? FirmwareVersion,
    string WheelName,
    DateTime? LastSeen,
    DeviceCorrelation Correlation,
    RecoveryWheelReport? Recovery = null,
    IoHealthReport? IoHealth = null,
    bool Managed = true,
    string? UsbIds = null,
    string? BodySerial = null,
    string? ScreenFirmware = null,
    LedDiagnostics? LedDiagnostics = null);

/// <summary>
/// Method is a plain string, so nothing limits it to the constants below.
/// </summary>
public sealed record DeviceCorrelation(
    string Method,
    string Evidence,
    IReadOnlyList<string> Alternatives)
{
    public const string BySerial = "serial";
    public const string ByUsbTreePath = "usb-tree-path";
    public const string None = "none";
}
