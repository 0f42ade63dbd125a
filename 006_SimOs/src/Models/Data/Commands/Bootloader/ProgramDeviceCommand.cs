using SimOs.Models.Data.Commands.Constants;
using System.Runtime.InteropServices;

namespace SimOs.Models.Data.Commands.Bootloader;

/// <summary>
/// Command to program device memory
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct ProgramDeviceCommand
{
    /// <summary>
    /// Windows reserved byte
    /// </summary>
    public byte WindowsReserved;
    
    /// <summary>
    /// Command byte
    /// </summary>
    public byte Command;
    
    /// <summary>
    /// Target address
    /// </summary>
    public uint Address;
    
    /// <summary>
    /// Bytes per packet
    /// </summary>
    public byte BytesPerPacket;
    
    /// <summary>
    /// Programming data
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = CommandConstants.BootLoader.ProgramPacketDataSize)]
    public byte[] Data;
}
