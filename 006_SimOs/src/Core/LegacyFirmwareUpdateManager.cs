using SimOs.Core.Logging;
using SimOs.Core.Network;
using SimOs.Models.Interfaces;
using SimOs.Services;

namespace SimOs.Core;

/// <summary>
/// Firmware release checks for legacy (bootloader) wheels. The check is the one
/// <see cref="SimOsFirmwareUpdateManager"/> runs, against the firmware folder the caller names;
/// the image itself is written through the bootloader page.
/// </summary>
public class LegacyFirmwareUpdateManager(
    ILoggerAdapter<SimOsFirmwareUpdateManager> logger,
    IDeviceManagerService deviceManagerService,
    IThreadContextAwareSnackbarService snackbarService,
    ApplicationCore applicationCore,
    IxtadorApiClient ixtadorApiClient,
    AsyncDownloader asyncDownloader,
    TimeProvider? timeProvider = null)
    : SimOsFirmwareUpdateManager(logger, deviceManagerService, snackbarService, applicationCore, ixtadorApiClient, asyncDownloader, timeProvider);
