/*
 * Lists wheels connected in app mode whose adapter is a SimOsUsbDeviceAdapter, pairing each parsed
 * firmware version with the FirmwareGate minimum. It also flashes a chosen candidate from a
 * firmware file found by an injectable resolver. FlashAsync resolves the file first, then finds
 * the adapter again by id, falling back to serial, so a candidate can still be matched when its id
 * no longer resolves. Progress is handed to the adapter's update manager before the update starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Exceptions;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.Core.Expo;

/// <summary>
/// Resolves the bundled firmware image and drives the running wheel's firmware update.
/// </summary>
[ServiceRegistration(Lifetime.Transient, false, ServiceType = typeof(IExpoFirmwareFlasher))]
public sealed class DeviceExpoFirmwareFlasher : IExpoFirmwareFlasher
{
    private readonly IDeviceManagerService _deviceManager;
    private readonly ILoggerAdapter<DeviceExpoFirmwareFlasher> _logger;
    /// <summary>
    /// Returns the firmware file path, or null when there is none; the public constructor uses the
    /// bundled-file lookup.
    /// </summary>
    private readonly Func<string?> _resolveFirmwareFile;

    /// <summary>
    /// Initializes a new instance resolving the firmware from the application folder.
    /// </summary>
    /// <param name="deviceManager">The device manager that holds the running wheel.</param>
    /// <param name="logger">The logger for this service.</param>
    public DeviceExpoFirmwareFlasher(IDeviceManagerService deviceManager, ILoggerAdapter<DeviceExpoFirmwareFlasher> logger)
        : this(deviceManager, logger, ResolveBundledFirmwarePath)
    {
    }

    /// <summary>
    /// Lets a caller supply its own firmware resolver in place of the bundled-file lookup; every
    /// argument is null-checked.
    /// </summary>
    internal DeviceExpoFirmwareFlasher(
        IDeviceManagerService deviceManager,
        ILoggerAdapter<DeviceExpoFirmwareFlasher> logger,
        Func<string?> resolveFirmwareFile)
    {
        _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _resolveFirmwareFile = resolveFirmwareFile ?? throw new ArgumentNullException(nameof(resolveFirmwareFile));
    }

    /// <inheritdoc />
    public IReadOnlyList<ExpoFirmwareCandidate> Survey()
    {
        var required = Devices.FirmwareGate.FirmwareGate.MinimumFirmware;
        var result = new List<ExpoFirmwareCandidate>();

        // Iterates a copied array, so the loop walks a fixed set of devices.
        foreach (var device in _deviceManager.Devices.ToArray())
        {
            if (device.ConnectionState != DeviceConnectionState.ConnectedAppMode)
            {
                continue;
            }

            // Devices whose adapter is missing or of another type are left out of the survey.
            if (_deviceManager.GetUsbDeviceAdapterById(device.AdapterId) is not SimOsUsbDeviceAdapter adapter)
            {
                continue;
            }

            // A null or unparseable version string gives a null current version, which StateOf
            // reports as Unknown instead of failing.
            var current = System.Version.TryParse(adapter.FirmwareVersion, out var parsed) ? parsed : null;
            result.Add(new ExpoFirmwareCandidate(
                device.AdapterId,
                adapter.Device?.SerialNumber ?? string.Empty,
                adapter.Wheel?.Name ?? device.DisplayName,
                current,
                required,
                StateOf(current, required)));
        }

        return result;
    }

    /// <inheritdoc />
    public async Task FlashAsync(ExpoFirmwareCandidate candidate, IProgress<ProgressReport> progress)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(progress);

        // The file is checked before the wheel, so a missing file reports Failure_NoFirmwareFile
        // even when the wheel is also gone.
        var firmwareFile = _resolveFirmwareFile();
        if (string.IsNullOrEmpty(firmwareFile))
        {
            throw new FirmwareUpdateException(ExpoFirmwareStrings.Failure_NoFirmwareFile);
        }

        var adapter = Resolve(candidate);
        // A missing adapter and an adapter without an update manager both end in
        // Failure_WheelUnavailable.
        if (adapter?.SimOsFirmwareUpdateManager is not { } manager)
        {
            throw new FirmwareUpdateException(ExpoFirmwareStrings.Failure_WheelUnavailable);
        }

        _logger.LogInformation(
            "Expo firmware update starting on '{0}' (serial '{1}') from {2}.",
            candidate.Model, candidate.Serial, firmwareFile);

        // Progress is set before the update starts, so the caller receives reports from its
        // beginning.
        manager.SetProgress(progress);
        // No cancellation token is passed, so the update cannot be cancelled through this method.
        await manager.StartBundledUpdateAsync(adapter, firmwareFile, System.Threading.CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// For example, current 1.2.0 against required 1.3.0 gives Outdated, while 1.3.0 against 1.3.0
    /// gives UpToDate.
    /// </summary>
    internal static ExpoFirmwareState StateOf(System.Version? current, System.Version required)
    {
        ArgumentNullException.ThrowIfNull(required);

        if (current is null)
        {
            return ExpoFirmwareState.Unknown;
        }

        return current < required ? ExpoFirmwareState.Outdated : ExpoFirmwareState.UpToDate;
    }

    private static string? ResolveBundledFirmwarePath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "firmware", "simOS_alpha.hex");
        // Null when the file is absent, which makes FlashAsync throw Failure_NoFirmwareFile.
        return File.Exists(path) ? path : null;
    }

    private SimOsUsbDeviceAdapter? Resolve(ExpoFirmwareCandidate candidate)
    {
        if (_deviceManager.GetUsbDeviceAdapterById(candidate.AdapterId) is SimOsUsbDeviceAdapter byId)
        {
            return byId;
        }

        // Without a serial there is nothing to fall back on, so the scan is skipped.
        if (string.IsNullOrEmpty(candidate.Serial))
        {
            return null;
        }

        foreach (var device in _deviceManager.Devices.ToArray())
        {
            if (_deviceManager.GetUsbDeviceAdapterById(device.AdapterId) is not SimOsUsbDeviceAdapter adapter)
            {
                continue;
            }

            // Serials match case-insensitively, and the first matching adapter wins.
            if (string.Equals(adapter.Device?.SerialNumber, candidate.Serial, StringComparison.OrdinalIgnoreCase))
            {
                return adapter;
            }
        }

        return null;
    }
}
