using SimOs.Models.Data.Commands.Constants;
using System.Runtime.InteropServices;

namespace SimOs.Models.Data.Commands.Bootloader;

/// <summary>
/// Command to erase device memory
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = CommandConstants.CommandPacketSize)]
public struct EraseDeviceCommand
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
