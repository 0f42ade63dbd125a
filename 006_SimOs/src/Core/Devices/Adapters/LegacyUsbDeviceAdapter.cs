/*
 * Talks to a legacy USB wheel through request/response commands. Each Get method sends a
 * BasicCommand that selects one value, awaits the reply from WriteAndReadAsync, and copies reply
 * bytes into properties, usually clamped to a fixed range. Set methods send a dedicated command
 * and store the value the device echoes back, not the value that was requested. ContinueInitAsync
 * connects and then reads identity, firmware and every clutch setting in a fixed order;
 * PopulateDeviceViewModel later uses the stored Wheel and WheelVersion for the device tile. Device
 * calls return without changing anything when the device is disconnected or the reply is
 * unsuccessful or too short.
 */
namespace SimOs.Core.Devices.Adapters;

using SimOs.Core.Devices.Core;
using SimOs.Core.Led;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Data.Commands.Legacy;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Values;

using System;
using System.Threading.Tasks;
using SimOs.Models.Data;

[DeviceAdapterFor(
    "IXTADOR GXL Pro",
    "IXTADOR Formula Pro Elite",
    "IXTADOR Formula Pro Elite - Vocore",
    "IXTADOR Formula Pro Elite - OEM LED",
    "IXTADOR PIC based wheel"
    )]
public class LegacyUsbDeviceAdapter : UsbDeviceAdapterBase
{
    /// <summary>
    /// Upper bound for dead-zone bytes read from the device; each of the four dead-zone values is
    /// clamped to 0..49, so a reply byte of 60 is stored as 49.
    /// </summary>
    private const int MaxDzInputValue = 49;
    /// <summary>
    /// Raw calibration bytes stored as doubles with no clamping; GetClutchMinMax fills all four
    /// from one reply.
    /// </summary>
    private double clutch1Min, clutch1Max, clutch2Min, clutch2Max;
    /// <summary>
    /// Dead-zone values kept within 0..MaxDzInputValue; GetClutchDeadZones fills all four, and
    /// SetDeadzonesAsync fills one clutch's pair.
    /// </summary>
    private double clutch1DzMin, clutch1DzMax, clutch2DzMin, clutch2DzMax;

    public LegacyUsbDeviceAdapter(ILoggerAdapter<LegacyUsbDeviceAdapter> logger,
        IThreadContextAwareSnackbarService snackbarService,
        ApplicationCore applicationCore,
        LegacyFirmwareUpdateManager firmwareUpdateManager,
        LedMapRegistry? ledMaps = null)
        : base(logger, snackbarService, applicationCore, ledMaps)
    {
        // Only stored and exposed through the property below; nothing in this class calls it.
        this.FirmwareUpdateManager = firmwareUpdateManager;
    }

    public LegacyFirmwareUpdateManager FirmwareUpdateManager { get; }

    /// <summary>
    /// Each clutch property writes through the base class's SetProperty rather than assigning its
    /// field directly, so any change handling that SetProperty provides applies to these values.
    /// </summary>
    public double Clutch1Min
    {
        get => this.clutch1Min;
        set => this.SetProperty(ref this.clutch1Min, value);
    }

    public double Clutch1Max
    {
        get => this.clutch1Max;
        set => this.SetProperty(ref this.clutch1Max, value);
    }

    public double Clutch2Min
    {
        get => this.clutch2Min;
        set => this.SetProperty(ref this.clutch2Min, value);
    }

    public double Clutch2Max
    {
        get => this.clutch2Max;
        set => this.SetProperty(ref this.clutch2Max, value);
    }

    public double Clutch1DzMin
    {
        get => this.clutch1DzMin;
        set => this.SetProperty(ref this.clutch1DzMin, value);
    }

    public double Clutch1DzMax
    {
        get => this.clutch1DzMax;
        set => this.SetProperty(ref this.clutch1DzMax, value);
    }

    public double Clutch2DzMin
    {
        get => this.clutch2DzMin;
        set => this.SetProperty(ref this.clutch2DzMin, value);
    }

    public double Clutch2DzMax
    {
        get => this.clutch2DzMax;
        set => this.SetProperty(ref this.clutch2DzMax, value);
    }


    /// <summary>
    /// Reply byte 0 is skipped, and bytes 1 to 3 become a dotted version: a reply [x, 2, 5, 11]
    /// gives "2.5.11". A reply shorter than 4 bytes leaves FirmwareVersion unchanged.
    /// </summary>
    public async Task GetFwVersion()
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug("Getting FWVersion from wheel");
        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new BasicCommand(BasicCommand.Operation.FwVersionIndex)));

        if (result is not { Success: true, Data.Length: >= 4 })
        {
            return;
        }

        System.Text.StringBuilder firmware = new System.Text.StringBuilder();

        firmware.Append(result.Data[1]).Append('.').Append(result.Data[2]).Append('.').Append(result.Data[3]);

        this.FirmwareVersion = firmware.ToString();
        this.Logger.LogInformation("Device firmware version {0}", this.FirmwareVersion);
    }

    /// <summary>
    /// Base-class callers refresh the firmware version through GetFwVersion; the cancellation token
    /// is not used on this path.
    /// </summary>
    public override Task RefreshFirmwareVersionAsync(System.Threading.CancellationToken cancellationToken = default) =>
        this.GetFwVersion();

    /// <summary>
    /// Reply byte 1 is a wheel id that is looked up with Constants.FindWheelById. An unknown id
    /// sets WheelVersion to "Unknown" and leaves Wheel as it was, so PopulateDeviceViewModel keeps
    /// any image chosen earlier.
    /// </summary>
    public async Task GetWheelVersion()
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug("Getting Wheel Version from wheel");
        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new BasicCommand(BasicCommand.Operation.WheelVersionIndex)));

        if (result is not { Success: true, Data.Length: >= 2 })
        {
            return;
        }

        Wheel? wheel = Constants.FindWheelById(result.Data[1]);
        if (wheel is null)
        {
            this.WheelVersion = "Unknown";
            this.Logger.LogInformation("Device hardware version {0}", this.WheelVersion);
            return;
        }

        this.Wheel = wheel;
        this.WheelVersion = wheel.Value.Name;
        this.Logger.LogInformation("Device hardware version {0}", this.WheelVersion);
    }

    /// <summary>
    /// The reply byte is clamped to 0..2 before the cast to ClutchMode, so a byte of 7 becomes 2.
    /// When the mode changes to Separate from a different mode, the min/max calibration is read
    /// again at once.
    /// </summary>
    public async Task GetClutchMode()
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug("Getting Clutch Mode from wheel");
        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new BasicCommand(BasicCommand.Operation.ClutchModeIndex)));

        if (result is not { Success: true, Data.Length: >= 2 })
        {
            return;
        }
        // Has to run before the assignment below, because the Separate check compares the new mode
        // against this snapshot.
        this.PreviousClutchMode = this.CurrentClutchMode;
        this.CurrentClutchMode = (ClutchMode)Math.Clamp((int)result.Data[1], 0, 2);
        this.Logger.LogDebug("Rec Clutch Mode from wheel - Clutch Mode - {0}", this.CurrentClutchMode);

        if (this.CurrentClutchMode == ClutchMode.Separate && this.PreviousClutchMode != this.CurrentClutchMode)
        {
            await this.GetClutchMinMax();
        }
    }

    public async Task GetClutchBitePoint()
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug("Getting Bite point from wheel");
        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new BasicCommand(BasicCommand.Operation.BitePointIndex)));

        if (result is not { Success: true, Data.Length: >= 2 })
        {
            return;
        }

        // The bite point is clamped to 1..99, so a byte of 0 reads as 1 and a byte of 150 reads as
        // 99.
        this.BitePoint = Math.Clamp((double)result.Data[1], 1, 99);
        this.Logger.LogDebug("Rec Bite point from wheel - Bite Point - {0}", this.BitePoint);
    }

    /// <summary>
    /// Reply bytes 1 to 4 map in order to clutch 1 min, clutch 1 max, clutch 2 min and clutch 2
    /// max.
    /// </summary>
    public async Task GetClutchMinMax()
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug("Getting All Clutch Min/Max from wheel");
        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new BasicCommand(BasicCommand.Operation.ReadAllMinMax)));

        if (result is not { Success: true, Data.Length: >= 5 })
        {
            return;
        }

        this.Clutch1Min = result.Data[1];
        this.Clutch1Max = result.Data[2];
        this.Clutch2Min = result.Data[3];
        this.Clutch2Max = result.Data[4];
        this.Logger.LogDebug(
            $"Rec All Clutch Min/Max from wheel - C1 Min/Max - {this.Clutch1Min} / {this.Clutch1Max} - C2 Min/Max -  {this.Clutch2Min} / {this.Clutch2Max}",
            this.BitePoint);
    }

    public async Task GetClutchDeadZones()
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug("Getting Clutch DZ Min/Max from wheel");
        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new BasicCommand(BasicCommand.Operation.ReadAllDz)));

        if (result is not { Success: true, Data.Length: >= 5 })
        {
            return;
        }

        // The pair order here is the reverse of GetClutchMinMax: bytes 1 and 2 belong to clutch 2,
        // and bytes 3 and 4 belong to clutch 1.
        this.Clutch2DzMin = Math.Clamp(result.Data[1], (byte)0, (byte)MaxDzInputValue);
        this.Clutch2DzMax = Math.Clamp(result.Data[2], (byte)0, (byte)MaxDzInputValue);
        this.Clutch1DzMin = Math.Clamp(result.Data[3], (byte)0, (byte)MaxDzInputValue);
        this.Clutch1DzMax = Math.Clamp(result.Data[4], (byte)0, (byte)MaxDzInputValue);
        this.Logger.LogDebug(
            $"Rec All Clutch DZ from wheel - C1 Dz - {this.Clutch1DzMin} / {this.Clutch1DzMax} - C2 Dz -  {this.Clutch2DzMin} / {this.Clutch2DzMax}",
            this.BitePoint);
    }

    public async Task GetMasterClutch()
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug("Getting Master Clutch from wheel");
        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new BasicCommand(BasicCommand.Operation.MasterClutchIndex)));

        if (result is not { Success: true, Data.Length: >= 2 }) return;

        // Clamped to 1..2 before the cast to Clutch, so a byte of 0 becomes 1 and a byte of 5
        // becomes 2.
        this.MasterClutch = (Clutch)Math.Clamp((int)result.Data[1], 1, 2);
        this.Logger.LogDebug("Rec Master Clutch from wheel - Master Clutch - {0}", this.MasterClutch);
    }


    /// <summary>
    /// Marks the joystick as a Legacy OS type and sets a default front image through the
    /// Dispatcher; PopulateDeviceViewModel can later replace that image with the image of the
    /// detected wheel.
    /// </summary>
    public override Task InitEarlyAsync(IUsbDeviceApi deviceApi, IJoystickDevice? joystickDevice = null)
    {
        base.InitEarlyAsync(deviceApi, joystickDevice);
        if (this.Joystick != null)
        {
            this.Joystick.OsType = DeviceOsType.Legacy;
        }

        if (this.DeviceViewModel is not null)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.DeviceViewModel.Source = ApplicationCore.GetImageResource("fpe-gxl-front.png");
            });
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The device and the joystick, if there is one, are connected before any command is sent,
    /// because every read returns early while the device is disconnected. Each read still runs when
    /// an earlier one fails, since a failure only leaves properties unchanged. The wheel version is
    /// read first so that Wheel is known for the view model. The min/max values are read
    /// unconditionally here, even if GetClutchMode has already read them for Separate mode.
    /// </summary>
    public override async Task ContinueInitAsync()
    {
        await base.ContinueInitAsync().ConfigureAwait(false);
        this.SetConnectingStatus();
        await this.ConnectAsync().ConfigureAwait(false);
        if (this.Joystick is not null)
        {
            await this.Joystick.ConnectAsync().ConfigureAwait(false);
        }

        await this.GetWheelVersion().ConfigureAwait(false);
        await this.GetFwVersion().ConfigureAwait(false);
        await this.GetClutchMode().ConfigureAwait(false);
        await this.GetMasterClutch().ConfigureAwait(false);
        await this.GetClutchBitePoint().ConfigureAwait(false);
        await this.GetClutchMinMax().ConfigureAwait(false);
        await this.GetClutchDeadZones().ConfigureAwait(false);
        // LED source ownership is applied last, after all device reads have finished.
        await this.ApplyPersistedLedSourceOwnershipAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Copies connection state and identity into the device tile. Name takes whatever
    /// GetWheelVersion last stored, and the image changes only when a known wheel has been matched.
    /// </summary>
    public override void PopulateDeviceViewModel()
    {
        base.PopulateDeviceViewModel();

        if (this.DeviceViewModel is null)
        {
            return;
        }

        this.DeviceViewModel.DeviceId = this.Device.DeviceId;
        // Link is a string key; the other adapter sets a different one.
        this.DeviceViewModel.Link = "LegacyDeviceControls";
        this.DeviceViewModel.Connected = this.Device.IsConnected;
        this.DeviceViewModel.Name = this.WheelVersion;
        if (this.Wheel.HasValue)
        {
            this.DeviceViewModel.Source = ApplicationCore.GetImageResource(this.Wheel.Value.ImageSource);
        }
    }

    /// <summary>
    /// MasterClutch takes the device's echoed byte, clamped to 1..2, not the clutch argument.
    /// </summary>
    public override async Task SetMasterClutchAsync(Clutch clutch)
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug($"Setting Master Clutch to {clutch}");
        UsbCommandResult result = await this.WriteAndReadAsync(StructHelper.GetBytes(new SetMasterClutchCommand(clutch)));

        if (result is not { Success: true, Data.Length: >= 2 })
        {
            return;
        }

        this.MasterClutch = (Clutch)Math.Clamp((int)result.Data[1], 1, 2);
        this.Logger.LogDebug("Rec Master Clutch from wheel - Master Clutch - {0}", this.MasterClutch);
    }

    /// <summary>
    /// Stores the mode the device echoes back, clamped to 0..2. The Separate check compares it
    /// against PreviousClutchMode, which only GetClutchMode assigns.
    /// </summary>
    public override async Task SetClutchModeAsync(ClutchMode clutchMode)
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug("Setting Clutch Mode to {0}", clutchMode.ToDisplay());

        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new SetClutchModeCommand(clutchMode)));

        if (result is not { Success: true, Data.Length: >= 2 })
        {
            return;
        }

        this.CurrentClutchMode = (ClutchMode)Math.Clamp((int)result.Data[1], 0, 2);
        this.Logger.LogDebug("Rec Clutch Mode from wheel - Clutch Mode - {0}", this.CurrentClutchMode.Value.ToDisplay());
        if (this.CurrentClutchMode == ClutchMode.Separate && this.PreviousClutchMode != this.CurrentClutchMode)
        {
            await this.GetClutchMinMax();
        }
    }

    /// <summary>
    /// A null bite point sends 50, and fractional values are floored before the byte conversion, so
    /// 37.8 sends 37. BitePoint then holds the device's echo, clamped to 1..99.
    /// </summary>
    public override async Task SetBitePointAsync(double? bitePoint)
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        byte value = (byte)Convert.ToInt32(Math.Floor(bitePoint ?? 50d));
        this.Logger.LogDebug("Setting Bite point to {0}", value);
        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new SetClutchBitePointCommand(value)));

        if (result is not { Success: true, Data.Length: >= 2 })
        {
            return;
        }

        this.BitePoint = Math.Clamp((double)result.Data[1], 1, 99);
        this.Logger.LogDebug("Rec Bite point from wheel - Bite Point - {0}", this.BitePoint);
    }

    /// <summary>
    /// The reply carries only one dead-zone pair, in bytes 1 and 2, which is why a 3-byte reply is
    /// enough.
    /// </summary>
    public override async Task SetDeadzonesAsync(Clutch clutch, int min, int max)
    {
        if (this.Device is not { IsConnected: true })
        {
            return;
        }
        this.Logger.LogDebug("Setting {0} Clutch DZ Min/Max to {1}/{2}", clutch, min, max);
        UsbCommandResult result = await this.WriteAndReadAsync(
            StructHelper.GetBytes(new SetClutchDeadZoneCommand(clutch, min, max)));

        if (result is not { Success: true, Data.Length: >= 3 })
        {
            return;
        }

        // The clutch argument decides where the pair goes: Right writes the clutch 2 fields and
        // Left writes the clutch 1 fields, each clamped to 0..49. Any other value leaves all
        // dead-zone fields unchanged.
        switch (clutch)
        {
            case Clutch.Right:
                this.Clutch2DzMin = Math.Clamp(result.Data[1], (byte)0, (byte)MaxDzInputValue);
                this.Clutch2DzMax = Math.Clamp(result.Data[2], (byte)0, (byte)MaxDzInputValue);
                this.Logger.LogDebug("Rec {0} Clutch DZ from wheel Min/Max {1}/{2}", clutch, this.Clutch2DzMin, this.Clutch2DzMax);
                break;
            case Clutch.Left:
                this.Clutch1DzMin = Math.Clamp(result.Data[1], (byte)0, (byte)MaxDzInputValue);
                this.Clutch1DzMax = Math.Clamp(result.Data[2], (byte)0, (byte)MaxDzInputValue);
                this.Logger.LogDebug("Rec {0} Clutch DZ from wheel Min/Max {1}/{2}", clutch, this.Clutch1DzMin, this.Clutch1DzMax);
                break;
        }
    }
}
