/*
 * Holds a fixed, read-only table from WheelType to a SimHub device GUID and type name. Both lookup
 * methods query the same table and return one field each. A wheel type missing from the table
 * returns false with Guid.Empty or an empty string.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Services;
using SimOs.Services.Helper;

namespace SimOs.Core.Installer.Services;

// Maps each wheel type onto its SimHub device identity: the DeviceGuid
// and the DeviceTypeName. The GT-MAX32 is reported as two wheel types,
// Audi R8 and Porsche 911 GT3 Cup, which share one entry.
internal static class SimHubWheelDeviceMap
{
    /// <summary>
    /// Built once when the type initializes. Because it uses indexer-style initialization, a
    /// repeated key silently replaces the earlier entry instead of throwing. GtMax32 and
    /// GtMax32RevB hold identical values, so both resolve to the same device.
    /// </summary>
    private static readonly IReadOnlyDictionary<WheelType, SimHubDeviceIdentity> IdentitiesByWheelType =
        new Dictionary<WheelType, SimHubDeviceIdentity>
        {
            [WheelType.GtMax32] = new(
                Guid.Parse("F3D8503D-9234-4A44-B842-802C9A8552ED"),
                "IXTADOR GT-MAX32"),
            [WheelType.GtMax32RevB] = new(
                Guid.Parse("F3D8503D-9234-4A44-B842-802C9A8552ED"),
                "IXTADOR GT-MAX32"),
            [WheelType.HyperP1] = new(
                Guid.Parse("8562E400-8AC8-4A35-98B2-AD05B17339DD"),
                "IXTADOR Hyper P1"),
            [WheelType.Fpe] = new(
                Guid.Parse("7DDA28D7-70B8-4AD5-9A62-ED4F7E011EBA"),
                "IXTADOR Formula Pro Elite"),
            [WheelType.FpeV2] = new(
                Guid.Parse("EFC17674-559A-44DB-8D24-C6CFD203384D"),
                "IXTADOR Formula Pro Elite V2"),
            [WheelType.FpeV1Usbd480] = new(
                Guid.Parse("416312A1-7E0C-4286-A9F5-DCDB790926EE"),
                "IXTADOR Formula Pro Elite (USBD480)"),
            [WheelType.GxlV2] = new(
                Guid.Parse("DEC2C70A-4AA1-4E78-A022-2EEFE13C8A9A"),
                "IXTADOR GXL V2"),
            [WheelType.HyperSl] = new(
                Guid.Parse("9BFB0C71-BAC9-4442-95E0-A2B3C9914401"),
                "IXTADOR Hyper SL"),
            [WheelType.X29] = new(
                Guid.Parse("C9AC6C57-151A-4DFE-AB20-8CED12F48D63"),
                "IXTADOR X-29"),
            [WheelType.Interlock] = new(
                Guid.Parse("E059A683-A907-49FE-9F10-9D9D0E62149D"),
                "IXTADOR Interlock"),
        };

    /// <summary>
    /// Returns true and the GUID for a known wheel type.
    /// </summary>
    internal static bool TryGetDeviceGuid(WheelType wheelType, out Guid deviceGuid)
    {
        if (IdentitiesByWheelType.TryGetValue(wheelType, out var identity))
        {
            deviceGuid = identity.DeviceGuid;
            return true;
        }

        // On a miss the out value is Guid.Empty, so callers should check the returned bool rather
        // than the GUID.
        deviceGuid = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Same lookup as TryGetDeviceGuid, returning the display type name instead.
    /// </summary>
    internal static bool TryGetDeviceTypeName(WheelType wheelType, out string deviceTypeName)
    {
        if (IdentitiesByWheelType.TryGetValue(wheelType, out var identity))
        {
            deviceTypeName = identity.DeviceTypeName;
            return true;
        }

        // On a miss the name is an empty string and the method returns false.
        deviceTypeName = string.Empty;
        return false;
    }
}
