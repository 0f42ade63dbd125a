/*
 * Reads device state over the VNext command client and reconciles a corrected wheel type with
 * persisted data. Each read method takes Device once, checks that it is connected along with the
 * relevant capability flags, sends a command with an empty payload, and parses the reply with a
 * protocol-specific TryParse. A refusal, a parse failure or any exception yields null instead of
 * throwing. The smart controls and UltraLink reads also store a successful result in a property,
 * while the desktop input read only returns it. SyncObservedWheelTypeAsync updates the stored
 * identity and then passes the resolved persistent id to HealSelectedLedProfileAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter : UsbDeviceAdapterBase, IUltraLinkStateSource, IInputModeStateSource, IRuntimeClutchSettingsAdapter, ILaunchGuardDevice, IOnWheelConfigurationWatch, IWheelTypeSwitchTarget, IEepromReadTransport, IEncoderPulseSource, IAnalogTransport
{
    private sealed partial record PendingSettingWrite;

    private async Task SyncObservedWheelTypeAsync(WheelType previousWheelType, WheelType correctedWheelType, IDevicePersistence devicePersistence, IProfileManager? profileManager)
    {
        if (previousWheelType == correctedWheelType)
        {
            return;
        }

        // The identity is looked up by adapter Id first. The serial number is tried only when that
        // lookup misses and a non-empty serial is known, so an unknown Id with a known serial
        // leads to a second lookup.
        var identity = await devicePersistence.FindByIdAsync(Id).ConfigureAwait(false);
        var serialNumber = Device?.SerialNumber;
        if (identity is null && !string.IsNullOrEmpty(serialNumber))
        {
            identity = await devicePersistence.FindBySerialNumberAsync(serialNumber).ConfigureAwait(false);
        }

        // When no identity is found, the adapter Id is used as the persistent id, so the profile
        // healing below still runs with a key.
        var persistentId = identity?.PersistentId ?? Id;
        if (identity is not null && identity.WheelType != correctedWheelType)
        {
            await devicePersistence.SaveDeviceIdentityAsync(identity with
            {
                WheelType = correctedWheelType,
            }).ConfigureAwait(false);
            // The with expression leaves identity itself unchanged, so identity.WheelType here
            // logs the value that was persisted before the save.
            Logger.LogInformation("Updated persisted wheel type for adapter {AdapterId} from {PreviousWheelType} to {CorrectedWheelType}", persistentId, identity.WheelType, correctedWheelType);
        }

        // Profile healing runs whenever the two types differ and a manager is given, even if no
        // identity was found or saved.
        if (profileManager is not null)
        {
            await HealSelectedLedProfileAsync(
                devicePersistence,
                profileManager,
                persistentId,
                previousWheelType,
                correctedWheelType).ConfigureAwait(false);
        }
    }

    public async Task<SimOs.Shared.Devices.DesktopInputInventory?> ReadDesktopInputInventoryAsync(CancellationToken cancellationToken = default)
    {
        // Device is read once into a local, so all the checks use the same instance even if the
        // property changes during the await.
        var device = Device;
        if (device is null || !device.IsConnected || !SettingsCarryDesktopInput)
        {
            return null;
        }

        try
        {
            var result = await _vnextClient.ExecuteAsync(165, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
            if (result is null || result.Status != VNextStatus.Ok || !DesktopInputProtocol.TryParseInventory(result.Payload.AsSpan(), out var inventory))
            {
                Logger.LogDebug("Desktop input read was refused ({0})", result?.Status);
                return null;
            }

            return inventory;
        }
        catch (Exception ex)
        {
            // This catch also takes OperationCanceledException, so a cancelled token ends in null
            // rather than a thrown cancellation.
            Logger.LogDebug(ex, "Desktop input transport was unavailable");
            return null;
        }
    }

    public async Task<SmartControlsSnapshot?> ReadSmartControlsAsync(CancellationToken cancellationToken = default)
    {
        var device = Device;
        if (device is null || !device.IsConnected || !UsesVNextProtocol || !SupportsSmartControls)
        {
            return null;
        }

        try
        {
            var result = await _vnextClient.ExecuteAsync(174, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
            if (result is null || result.Status != VNextStatus.Ok || !SmartControlsProtocol.TryParseReport(result.Payload.AsSpan(), out var snapshot))
            {
                Logger.LogDebug("Smart controls read was refused ({0})", result?.Status);
                return null;
            }

            // SmartControls is overwritten only on a successful parse, so a refused or failed read
            // leaves the previous value in place.
            SmartControls = snapshot;
            return snapshot;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Smart controls transport was unavailable");
            return null;
        }
    }

    public async Task<UltraLinkNumbering?> ReadUltraLinkNumberingAsync(CancellationToken cancellationToken = default)
    {
        var device = Device;
        if (device is null || !device.IsConnected || !UsesVNextProtocol)
        {
            return null;
        }

        try
        {
            var result = await _vnextClient.ExecuteAsync(156, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
            if (result is null || result.Status != VNextStatus.Ok || !UltraLinkNumberingProtocol.TryParse(result.Payload.AsSpan(), out var numbering))
            {
                Logger.LogDebug("UltraLink numbering read was refused ({0})", result?.Status);
                return null;
            }

            // As with smart controls, UltraLinkNumbering is updated only on success, and failures
            // keep the earlier numbering.
            UltraLinkNumbering = numbering;
            return numbering;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "UltraLink numbering transport was unavailable");
            return null;
        }
    }
}
