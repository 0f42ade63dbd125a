using SimOs.Core.Logging;
using SimOs.Core.Network;
using SimOs.Models.Interfaces;
using SimOs.Services;

namespace SimOs.Core;

/// <summary>
/// Firmware updates for wheels on the unified-controller firmware: the same release check, download
/// and DFU flash as <see cref="SimOsFirmwareUpdateManager"/>, with the wheel asked into DFU mode through
/// <see cref="UnifiedControllerDeviceInteractionService"/>.
/// </summary>
public class UnifiedControllerFirmwareUpdateManager(
    ILoggerAdapter<SimOsFirmwareUpdateManager> logger,
    IDeviceManagerService deviceManagerService,
    IThreadContextAwareSnackbarService snackbarService,
    ApplicationCore applicationCore,
    IxtadorApiClient ixtadorApiClient,
    AsyncDownloader asyncDownloader,
    TimeProvider? timeProvider = null)
    : SimOsFirmwareUpdateManager(logger, deviceManagerService, snackbarService, applicationCore, ixtadorApiClient, asyncDownloader, timeProvider)
{
    /// <summary>
    /// The bound service is replaced, not merged, and the next flash targets this service's device.
    /// </summary>
    public void SetDeviceInteractionService(UnifiedControllerDeviceInteractionService deviceInteractionService)
    {
        SetFlashTarget(new FlashTarget(deviceInteractionService.SerialNumber, deviceInteractionService.DeviceAdapter, deviceInteractionService.RequestEnterFirmwareUpdateModeAsync));
    }
}
