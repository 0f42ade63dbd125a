using System.Runtime.InteropServices;
using SimOs.Models.Data.Commands.Constants;

namespace SimOs.Models.Data.Commands.Bootloader;

/// <summary>
/// Command to reset the device and exit bootloader mode
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = CommandConstants.CommandPacketSize)]
public struct ResetDeviceCommand
{
    /// <summary>
    /// Windows reserved byte
    /// </summary>
    public byte WindowsReserved;
    
    /// <summary>
    /// Command byte
    /// </summary>
    public byte Command;
}
