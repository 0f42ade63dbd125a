using SimOs.Models.Data.Commands.Constants;
using System.Runtime.InteropServices;

namespace SimOs.Models.Data.Commands.Bootloader;

/// <summary>
/// Command to query device information
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct QueryDeviceCommand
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
