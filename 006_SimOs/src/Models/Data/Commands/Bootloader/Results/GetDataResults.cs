using System.Runtime.InteropServices;
using SimOs.Models.Data.Commands.Constants;

namespace SimOs.Models.Data.Commands.Bootloader.Results;

/// <summary>
/// Result structure for get data command
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct GetDataResults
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
    /// Address read from
    /// </summary>
    public uint Address;
    
    /// <summary>
    /// Number of bytes read
    /// </summary>
    public byte BytesPerPacket;
    
    /// <summary>
    /// Read data
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = CommandConstants.CommandPacketBodySize - 5)]
    public byte[] Data;
}
