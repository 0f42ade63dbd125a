/*
 * Adapts a USB device that offers only LED, identity and declared-display capabilities.
 * InitEarlyAsync registers the capabilities after the base early init, and ContinueInitAsync then
 * connects. The view model receives the device id, serial number and a fixed name. Every clutch
 * and firmware override completes at once without any device traffic, and SendLedFrameAsync pushes
 * one color frame through the shared LED sender.
 */
namespace SimOs.Core.Devices.Adapters;

using System.Threading;
using System.Threading.Tasks;

using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Led;
using SimOs.Core.Logging;
using SimOs.Models.Data;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;

[DeviceAdapterFor(DeviceIdentifier)]
public sealed class RensaRixUsbDeviceAdapter : UsbDeviceAdapterBase
{
    public const string DeviceIdentifier = "IXTADOR device";

    public RensaRixUsbDeviceAdapter(ILoggerAdapter<RensaRixUsbDeviceAdapter> logger,
        IThreadContextAwareSnackbarService snackbarService,
        ApplicationCore applicationCore)
        : base(logger, snackbarService, applicationCore)
    {
    }

    /// <summary>
    /// Returning true makes the base class take its UsesIxtadorCcTransport path for this device.
    /// </summary>
    protected override bool UsesIxtadorCcTransport => true;

    public override bool AcceptsDeclaredDisplay => true;

    public override async Task InitEarlyAsync(IUsbDeviceApi deviceApi, IJoystickDevice? joystickDevice = null)
    {
        await base.InitEarlyAsync(deviceApi, joystickDevice);
        this.RegisterCapabilities();
    }

    public override async Task ContinueInitAsync()
    {
        await base.ContinueInitAsync();
        await this.ConnectAsync();
    }

    public override void PopulateDeviceViewModel()
    {
        base.PopulateDeviceViewModel();

        // Device is checked as well, since the id and serial number below are read from it.
        if (this.DeviceViewModel is null || this.Device is null)
        {
            return;
        }

        this.DeviceViewModel.DeviceId = this.Device.DeviceId;
        this.DeviceViewModel.Link = "SimOsDeviceControls";
        this.DeviceViewModel.Connected = this.Device.IsConnected;
        this.DeviceViewModel.DeviceUuid = this.Device.SerialNumber;
        this.DeviceViewModel.Name = DeviceIdentifier;
    }

    /// <summary>
    /// The frame is sent with the Startup role whatever role the sender would otherwise choose.
    /// </summary>
    public Task SendLedFrameAsync(RgbColor[] colors)
    {
        return LedMessageSender.SendLedDataAsync(this, colors, roleOverride: LedWriteRole.Startup);
    }

    public override Task SetMasterClutchAsync(Clutch clutch)
    {
        return Task.CompletedTask;
    }

    public override Task SetClutchModeAsync(ClutchMode clutchMode)
    {
        return Task.CompletedTask;
    }

    public override Task SetBitePointAsync(double? bitePoint)
    {
        return Task.CompletedTask;
    }

    public override Task SetDeadzonesAsync(Clutch clutch, int min, int max)
    {
        return Task.CompletedTask;
    }

    public override Task RefreshFirmwareVersionAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Capabilities are cleared first, so a repeated call starts from an empty set. The LED
    /// capability reports no brightness support.
    /// </summary>
    protected override void RegisterCapabilities()
    {
        this.ClearCapabilities();
        this.RegisterCapability(new LedCapability { SupportsBrightness = false });
        this.RegisterCapability(new IdentityCapability());
        this.RegisterDeclaredDisplayCapability();
    }
}
