using SimOs.Models.Data.Commands.Constants;
using System.Runtime.InteropServices;

namespace SimOs.Models.Data.Commands.Bootloader;

/// <summary>
/// Packet data command containing raw bytes
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct PacketDataCommand
{
    /// <summary>
    /// Windows reserved byte
    /// </summary>
    public byte WindowsReserved;
    
    /// <summary>
    /// Data bytes
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = CommandConstants.CommandPacketSize - 1)]
    public byte[] Data;
}
