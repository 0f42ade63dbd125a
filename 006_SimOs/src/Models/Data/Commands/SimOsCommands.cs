using System.Runtime.InteropServices;
using SimOs.Models.Data.Commands.Constants;
using SimOs.Models.Enums;

namespace SimOs.Models.Data.Commands;

/// <summary>
/// Command bytes the SimOs wheel reports use, under the names the adapters use.
/// </summary>
internal static class ReportTemplate
{
    public const byte INTERNAL_REQUEST_DFU_MODE = Enums.Commands.SetEnterBootloader;
    public const byte INTERNAL_REQUEST_SERIAL = Enums.Commands.GetBodySerial;
    public const byte GET_BODY_SERIAL = Enums.Commands.GetBodySerial;
    public const byte SET_BODY_SERIAL = Enums.Commands.SetBodySerial;
    public const byte INTERNAL_REQUEST_RESTART = Enums.Commands.Reboot;
    public const byte INTERNAL_REQUEST_RESTART_INTO_RECOVERY = 0xE2;
    public const byte INTERNAL_INITIALIZE_WHEEL_TYPE = 0xE3;
    public const byte GET_CLUTCH_BITE_POINT = Enums.Commands.GetClutchBitePoint;
    public const byte SET_CLUTCH_BITE_POINT = Enums.Commands.SetClutchBitePoint;
    public const byte GET_CLUTCH_MODE = Enums.Commands.GetClutchMode;
    public const byte SET_CLUTCH_BITE_POINT_RUNTIME = Enums.Commands.SetClutchBitePointRuntime;
    public const byte SET_CLUTCH_MODE_RUNTIME = Enums.Commands.SetClutchModeRuntime;
    public const byte GET_ENCODER_MODE = Enums.Commands.GetEncoderMode;
    public const byte SET_ENCODER_MODE = Enums.Commands.SetEncoderMode;
    public const byte GET_PULSE_WIDTH = Enums.Commands.GetEncoderPulseWidth;
    public const byte SET_PULSE_WIDTH = Enums.Commands.SetEncoderPulseWidth;
    public const byte GET_LED_BRIGHTNESS = Enums.Commands.GetLedBrightness;
    public const byte SET_LED_BRIGHTNESS = Enums.Commands.SetLedBrightness;
}

/// <summary>
/// A 65-byte command packet: the Windows report-id prefix, the host report id, the command and up
/// to five payload bytes (the rest of the packet stays zero).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct BasicCommand
{
    public byte WindowsReserved;
    public byte ReportId;
    public byte Command;
    public byte Data0;
    public byte Data1;
    public byte Data2;
    public byte Data3;
    public byte Data4;

    public BasicCommand(byte command, byte data0 = 0, byte data1 = 0, byte data2 = 0)
    {
        ReportId = CommandConstants.SimOsInId;
        Command = command;
        Data0 = data0;
        Data1 = data1;
        Data2 = data2;
    }
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetClutchBitePointCommand(byte whole, byte tenths)
{
    public BasicCommand Packet = new(Enums.Commands.SetClutchBitePoint, whole, tenths);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetClutchBitePointRuntimeCommand(byte whole, byte tenths)
{
    public BasicCommand Packet = new(Enums.Commands.SetClutchBitePointRuntime, whole, tenths);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetClutchModeRuntimeCommand(ClutchMode mode)
{
    public BasicCommand Packet = new(Enums.Commands.SetClutchModeRuntime, (byte)mode);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetClutchModeCommand(ClutchMode mode)
{
    public BasicCommand Packet = new(Enums.Commands.SetClutchMode, (byte)mode);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetMasterClutchCommand(Clutch clutch)
{
    public BasicCommand Packet = new(Enums.Commands.SetMasterClutch, (byte)clutch);
}

/// <summary>A firmware idle-animation request (get, set or preview): payload [effect, colorTheme, brightness].</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct FirmwareIdleAnimationCommand(byte command, FirmwareIdleEffect effect, FirmwareIdleColorTheme colorTheme, byte brightnessStep)
{
    public BasicCommand Packet = new(command, (byte)effect, (byte)colorTheme, brightnessStep);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetClutch0DeadzoneCommand(byte min, byte max)
{
    public BasicCommand Packet = new(Enums.Commands.SetClutch0Deadzone, min, max);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetClutch1DeadzoneCommand(byte min, byte max)
{
    public BasicCommand Packet = new(Enums.Commands.SetClutch1Deadzone, min, max);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetCurrentProfileCommand(WheelType wheelType)
{
    public BasicCommand Packet = new(Enums.Commands.SetCurrentProfile, (byte)wheelType);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetWheelTypeCommand(WheelType wheelType)
{
    public BasicCommand Packet = new(Enums.Commands.SetWheelType, (byte)wheelType);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetPulseWidthCommand(double milliseconds)
{
    public BasicCommand Packet = new(Enums.Commands.SetEncoderPulseWidth, (byte)milliseconds);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetEncoderModeCommand(byte mode)
{
    public BasicCommand Packet = new(Enums.Commands.SetEncoderMode, mode);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetLedBrightnessCommand(LedBrightness brightness)
{
    public BasicCommand Packet = new(Enums.Commands.SetLedBrightness, (byte)brightness);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetLedAnimationColorCommand(byte red, byte green, byte blue)
{
    public BasicCommand Packet = new(Enums.Commands.SetLedAnimationColor, red, green, blue);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetLedAnimationEnabledCommand(bool enabled)
{
    public BasicCommand Packet = new(Enums.Commands.SetLedAnimationEnabled, enabled ? (byte)1 : (byte)0);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetLedSourceModeCommand(LedSourceMode mode)
{
    public BasicCommand Packet = new(Enums.Commands.SetLedSourceMode, (byte)mode);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetUltralinkConfigCommand(byte globalOn, byte enabledMask, byte invertedMask)
{
    public BasicCommand Packet = new(Enums.Commands.SetUltralinkConfig, globalOn, enabledMask, invertedMask);
}

/// <summary>One mode count per UltraLink slot, five slots.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetUltralinkModesCommand
{
    public BasicCommand Packet;

    public SetUltralinkModesCommand(ReadOnlySpan<byte> modeCounts)
    {
        Packet = new BasicCommand(Enums.Commands.SetUltralinkModes);
        Span<byte> counts = stackalloc byte[5];
        modeCounts[..Math.Min(modeCounts.Length, 5)].CopyTo(counts);
        (Packet.Data0, Packet.Data1, Packet.Data2, Packet.Data3, Packet.Data4) = (counts[0], counts[1], counts[2], counts[3], counts[4]);
    }
}
