using System.Collections.Generic;
using SimOs.Models.Enums;

namespace SimOs.Core.Installer.Services;

/// <summary>
/// SimHub device packages (<c>.shdp</c>), installed under SimHub's
/// <c>DevicesPackages</c> folder.
/// </summary>
public sealed record SimHubDevicePackage(
    WheelType WheelType,
    string FileName,
    string Sha256)
{
    /// <summary>Artemis wheel package.</summary>
    public static SimHubDevicePackage Artemis { get; } = new(
        WheelType.Artemis,
        "Artemis_20261113b.shdp",
        "6ABBA8DD44C55F4875E4B2D7BB7DBB5E64DA1A87F5D5E4912621B44C0674E3F1");

    /// <summary>
    /// Only packages listed here are synced; a new package needs adding to this list.
    /// </summary>
    public static IReadOnlyList<SimHubDevicePackage> All { get; } = new[] { Artemis };
}

/// <summary>Per-package outcome of a device-package sync.</summary>
public sealed record SimHubDevicePackageResult(
    WheelType WheelType,
    SimHubDevicePackageState State);
