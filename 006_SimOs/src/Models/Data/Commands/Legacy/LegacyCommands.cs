using System.Runtime.InteropServices;
using SimOs.Models.Data.Commands.Constants;
using SimOs.Models.Enums;

namespace SimOs.Models.Data.Commands.Legacy;

/// <summary>
/// A 65-byte command packet of the legacy and unified-controller wheels: the Windows report-id
/// prefix, the command and up to three payload bytes (the rest of the packet stays zero). The command
/// numbers are the ones in <see cref="Enums.Commands"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct BasicCommand
{
    public byte WindowsReserved;
    public byte Command;
    public byte Data0;
    public byte Data1;
    public byte Data2;

    public BasicCommand(byte command, byte data0 = 0, byte data1 = 0, byte data2 = 0)
    {
        Command = command;
        Data0 = data0;
        Data1 = data1;
        Data2 = data2;
    }

    public BasicCommand(Operation operation)
        : this((byte)operation)
    {
    }

    /// <summary>The read commands the legacy adapter sends by name.</summary>
    public enum Operation : byte
    {
        WheelVersionIndex = Enums.Commands.GetWheelVersion,
        FwVersionIndex = Enums.Commands.GetFirmwareVersion,
        BitePointIndex = Enums.Commands.GetClutchBitePoint,
        ClutchModeIndex = Enums.Commands.GetClutchMode,
        MasterClutchIndex = Enums.Commands.GetMasterClutch,
        ReadAllMinMax = 0x8E,
        ReadAllDz = Enums.Commands.GetAllClutchDeadzones,
    }
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetMasterClutchCommand(Clutch clutch)
{
    public BasicCommand Packet = new(Enums.Commands.SetMasterClutch, (byte)clutch);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetClutchModeCommand(ClutchMode mode)
{
    public BasicCommand Packet = new(Enums.Commands.SetClutchMode, (byte)mode);
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetClutchBitePointCommand(byte value)
{
    public BasicCommand Packet = new(Enums.Commands.SetClutchBitePoint, value);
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

/// <summary>Clutch 0 is the right clutch and clutch 1 the left, as in the settings snapshot.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetClutchDeadZoneCommand(Clutch clutch, int min, int max)
{
    public BasicCommand Packet = new(
        clutch == Clutch.Right ? Enums.Commands.SetClutch0Deadzone : Enums.Commands.SetClutch1Deadzone,
        (byte)min,
        (byte)max);
}
