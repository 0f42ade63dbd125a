using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Exceptions;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.ViewModels;

namespace SimOs.Core;

/// <summary>
/// Owns the post-flash verification phase: confirm a freshly flashed wheel comes back, running
/// the firmware that was just written.
/// </summary>
/// <remarks>
/// <para>
/// A wheel that comes back in recovery mode, does not come back at all, reports no firmware
/// version, or reports a version other than the one written is treated as a failed flash.
/// </para>
/// <para>
/// The comparison is made on the release part - <see cref="ReleasePart"/> - the MAJOR.MINOR.BUILD
/// triple; the revision is not compared.
/// </para>
/// </remarks>
internal sealed class PostFlashWheelVerifier
{
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly ILoggerAdapter _logger;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// How long to wait for the wheel to re-enumerate.
    /// </summary>
    public TimeSpan ReconnectBudget { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long to keep asking a re-enumerated wheel for its firmware version before deciding the
    /// version cannot be confirmed.
    /// </summary>
    public TimeSpan VersionReadbackBudget { get; set; } = TimeSpan.FromSeconds(10);

    public PostFlashWheelVerifier(IDeviceManagerService deviceManagerService, ILoggerAdapter logger, TimeProvider timeProvider)
    {
        _deviceManagerService = deviceManagerService ?? throw new ArgumentNullException(nameof(deviceManagerService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Waits for the wheel that was just flashed to re-enumerate, then confirms it is running the
    /// firmware that was written.
    /// </summary>
    /// <remarks>
    /// Returns the firmware version the re-enumerated wheel reports. Throws
    /// <see cref="WheelReconnectNotObservedException"/> when the wheel does not come back within
    /// <see cref="ReconnectBudget"/>. Throws <see cref="FirmwareUpdateException"/> when the wheel is
    /// stuck in recovery, does not run the new firmware, or does not report one at all.
    /// </remarks>
    public async Task<Version?> WaitForWheelAsync(
        FlashedWheel flashedWheel,
        Version? writtenVersion,
        IProgress<ProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(flashedWheel);

        // The id and serial are read once for logging; matching re-reads them from flashedWheel on
        // every poll.
        var wheelId = flashedWheel.PersistentId;
        var serialNumber = flashedWheel.ShortSerial;
        // Timestamps come from the injected TimeProvider so tests can advance time without real
        // waiting.
        var waitStart = _timeProvider.GetTimestamp();

        while (true)
        {
            // A device that matches but is neither a recovery adapter nor a connected SimOs
            // adapter is not an error; polling goes on until the budget runs out.
            var device = FindReturnedWheel(_deviceManagerService, flashedWheel);
            if (device != null)
            {
                var wheel = _deviceManagerService.GetUsbDeviceAdapterById(device.AdapterId);

                // Recovery mode is checked before the connected-adapter case so a wheel stuck in
                // recovery fails at once instead of waiting out the budget.
                if (wheel is RecoveryUsbDeviceAdapter)
                {
                    _logger.LogError(
                        "Post-flash: wheel {PersistentId} (serial {Serial}) restarted in recovery mode.",
                        device.PersistentId, serialNumber ?? string.Empty);
                    throw Fail(progress, DeviceFirmwareStrings.Update_FailedWheelInRecovery,
                        DeviceFirmwareStrings.FlashFailure_WheelReturnedInRecovery);
                }

                if (wheel is SimOsUsbDeviceAdapter { IsConnected: true })
                {
                    // Re-request the version from the wheel before reading it. A failure here is logged
                    // and the read proceeds against whatever the wheel carries.
                    await RequestReturnedWheelVersionAsync(wheel).ConfigureAwait(false);
                    return await VerifyReturnedWheelVersionAsync(
                        wheel, serialNumber, writtenVersion, progress, cancellationToken).ConfigureAwait(false);
                }
            }

            // The budget is checked only after a lookup, so even a zero budget gets one look for
            // the wheel before giving up.
            if (_timeProvider.GetElapsedTime(waitStart) >= ReconnectBudget)
            {
                _logger.LogWarning(
                    "Post-flash: wheel {PersistentId} (serial {Serial}) did not reconnect within {Budget}.",
                    wheelId, serialNumber ?? string.Empty, ReconnectBudget);
                // The final progress frame is written before throwing so the UI shows the
                // reconnect warning rather than a frame left mid-progress.
                progress?.Report(new ProgressReport(1D, 1D, DeviceFirmwareStrings.FlashWarning_ReconnectWheel, string.Empty));
                throw new WheelReconnectNotObservedException(string.Format(
                    DeviceFirmwareStrings.FlashFailure_WheelDidNotReturn_Format,
                    ReconnectBudget.TotalSeconds));
            }

            // Polls every 500 ms; with the default 30 s budget that is about 60 lookups.
            // Cancellation surfaces as an exception from the delay.
            await Task.Delay(TimeSpan.FromMilliseconds(500), _timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Confirms the re-enumerated wheel is running the firmware that was written, by reading back
    /// the version it reports.
    /// </summary>
    /// <remarks>
    /// A wheel that reports no version, or a version other than the one written, is a failed flash.
    /// When no written version is known, the reported version is returned unchecked.
    /// </remarks>
    public async Task<Version?> VerifyReturnedWheelVersionAsync(
        IUsbDeviceAdapter wheel,
        string? serialNumber,
        Version? writtenVersion,
        IProgress<ProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(wheel);

        // The revision is left out of the comparison; only the release part is compared.
        var expected = writtenVersion is null ? null : ReleasePart(writtenVersion);
        var reported = await ReadReturnedWheelVersionAsync(wheel, expected, cancellationToken)
            .ConfigureAwait(false);

        // A missing version fails the flash even when no written version is known, so an
        // unreadable wheel never passes.
        if (reported is null)
        {
            _logger.LogError(
                "Post-flash: wheel (serial {Serial}) reported no firmware version within {Budget}; the written firmware is unverified.",
                serialNumber ?? string.Empty, VersionReadbackBudget);
            throw Fail(progress, DeviceFirmwareStrings.Update_FailedVersionUnverified,
                DeviceFirmwareStrings.FlashFailure_VersionUnverified);
        }

        if (expected is null)
        {
            _logger.LogWarning(
                "Post-flash: wheel (serial {Serial}) reports firmware {Reported}; no written version was available to check it against.",
                serialNumber ?? string.Empty, reported);
            return reported;
        }

        // Version's inequality operator compares by value, not by reference, so equal triples
        // pass.
        if (reported != expected)
        {
            _logger.LogError(
                "Post-flash: wheel (serial {Serial}) reports firmware {Reported} after a write of {Written}.",
                serialNumber ?? string.Empty, reported, expected);
            throw Fail(progress, DeviceFirmwareStrings.Update_FailedNotRunningNewFirmware,
                string.Format(DeviceFirmwareStrings.FlashFailure_VersionMismatch_Format, reported, expected));
        }

        _logger.LogInformation(
            "Post-flash: wheel (serial {Serial}) reports firmware {Reported}, matching the version written.",
            serialNumber ?? string.Empty, reported);
        return reported;
    }

    private static Version? ReportedVersion(IUsbDeviceAdapter wheel)
    {
        // An unparsable or null version string counts as no report, so the read-back loop keeps
        // polling.
        return Version.TryParse(wheel.FirmwareVersion, out var version) ? ReleasePart(version) : null;
    }

    /// <summary>
    /// Keeps the MAJOR.MINOR.BUILD part of a version; a missing build field is read as 0.
    /// </summary>
    private static Version ReleasePart(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0));

    /// <summary>
    /// Reports a flash failure: writes the final progress frame and returns the exception to throw.
    /// </summary>
    private static FirmwareUpdateException Fail(IProgress<ProgressReport>? progress, string progressText, string reason)
    {
        progress?.Report(new ProgressReport(1D, 1D, progressText, string.Empty));
        return new FirmwareUpdateException(reason);
    }

    /// <summary>
    /// Finds the connected device that corresponds to the wheel we just flashed, matched by persistent id,
    /// by serial number, or by its USB identity.
    /// </summary>
    internal static DeviceViewModel? FindReturnedWheel(IDeviceManagerService deviceManagerService, FlashedWheel flashedWheel)
    {
        ArgumentNullException.ThrowIfNull(deviceManagerService);
        ArgumentNullException.ThrowIfNull(flashedWheel);

        var wheelId = flashedWheel.PersistentId;
        var serialNumber = flashedWheel.ShortSerial;

        // DFU-mode entries are skipped so the bootloader left over from flashing is not mistaken
        // for the returned wheel.
        return deviceManagerService.Devices.FirstOrDefault(d =>
            d.Connected && d.Name != "Device in DFU Mode" &&
            ((wheelId.HasValue && d.PersistentId == wheelId) ||
             (!string.IsNullOrEmpty(serialNumber) && (d.DeviceId?.Contains(serialNumber, StringComparison.OrdinalIgnoreCase) ?? false)) ||
             IsSameUsbDevice(deviceManagerService, d, flashedWheel)));
    }

    private static bool IsSameUsbDevice(IDeviceManagerService deviceManagerService, DeviceViewModel device, FlashedWheel flashedWheel)
    {
        // An identical USB tree path means the same port and device, the strongest match.
        if (!string.IsNullOrEmpty(flashedWheel.UsbTreePath) &&
            string.Equals(device.UsbTreePath, flashedWheel.UsbTreePath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // With no USB serial, or when the flash ran through the bootloader (whose identity differs
        // from the running wheel), the only clue left is the hub port.
        if (string.IsNullOrEmpty(flashedWheel.UsbSerial) || IsBootloaderPath(flashedWheel.UsbTreePath))
        {
            return IsOnSameHubPort(device.UsbTreePath, flashedWheel.UsbTreePath);
        }

        // Otherwise both serials must be present and equal, ignoring case; a device whose adapter
        // cannot be found or has no serial does not match.
        return string.Equals(deviceManagerService.GetUsbDeviceAdapterById(device.AdapterId)?.Device?.SerialNumber,
            flashedWheel.UsbSerial, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBootloaderPath(string? treePath)
    {
        if (string.IsNullOrEmpty(treePath))
        {
            return false;
        }

        var separator = treePath.LastIndexOf(" > ", StringComparison.Ordinal);
        // Only the last " > " segment is tested, so a hub higher up whose name holds PID_DF11 is
        // ignored. For "Hub > Port2 PID_DF11" the segment is "Port2 PID_DF11".
        var deviceSegment = separator < 0 ? treePath : treePath[(separator + 3)..];
        return deviceSegment.Contains("PID_DF11", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOnSameHubPort(string? devicePath, string? flashedPath)
    {
        if (string.IsNullOrEmpty(devicePath) || string.IsNullOrEmpty(flashedPath))
        {
            return false;
        }

        var separator = flashedPath.LastIndexOf(" > ", StringComparison.Ordinal);
        if (separator < 0)
        {
            return false;
        }

        // The hub prefix keeps its trailing " > ": for "Root > Hub1 > Dev" it is "Root > Hub1 > ".
        var hubPath = flashedPath[..(separator + " > ".Length)];
        // The length check demands a device segment after the prefix, so the hub entry itself
        // never counts as the device.
        return devicePath.Length > hubPath.Length &&
               devicePath.StartsWith(hubPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Asks the returned wheel to refresh its firmware version; the caller then reads it back via
    /// <see cref="ReadReturnedWheelVersionAsync"/>. A failure is logged, not thrown.
    /// </summary>
    private async Task RequestReturnedWheelVersionAsync(IUsbDeviceAdapter wheel)
    {
        // Refresh errors are swallowed so a flaky read does not end verification; a version that
        // stays missing is caught later as unverified.
        try
        {
            await wheel.RefreshFirmwareVersionAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError("Post-flash: RefreshFirmwareVersionAsync failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Waits up to <see cref="VersionReadbackBudget"/> for the re-enumerated wheel to report a
    /// firmware version:
    /// until one appears when none was expected, or until it equals the version written. A wheel
    /// that stays silent through the whole budget leaves the written firmware unconfirmed.
    /// </summary>
    private async Task<Version?> ReadReturnedWheelVersionAsync(
        IUsbDeviceAdapter wheel,
        Version? expected,
        CancellationToken cancellationToken)
    {
        var waitStart = _timeProvider.GetTimestamp();
        var reported = ReportedVersion(wheel);

        // With no expected version any parsed version ends the wait; otherwise a stale pre-flash
        // version keeps it going until the new one appears or the budget ends.
        while (reported is null || (expected is not null && reported != expected))
        {
            if (_timeProvider.GetElapsedTime(waitStart) >= VersionReadbackBudget)
            {
                break;
            }

            // Delay, then re-request, then re-read, so each read follows a fresh refresh request.
            await Task.Delay(TimeSpan.FromMilliseconds(500), _timeProvider, cancellationToken).ConfigureAwait(false);
            await RequestReturnedWheelVersionAsync(wheel).ConfigureAwait(false);
            reported = ReportedVersion(wheel);
        }

        // May return a version that is still not the expected one; the caller treats that as a
        // mismatch.
        return reported;
    }
}
