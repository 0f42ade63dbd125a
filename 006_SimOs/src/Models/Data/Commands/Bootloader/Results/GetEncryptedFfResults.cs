using System.Runtime.InteropServices;
using SimOs.Models.Data.Commands.Constants;

namespace SimOs.Models.Data.Commands.Bootloader.Results;

/// <summary>
/// Result structure for get encrypted firmware file command
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct GetEncryptedFfResults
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
    /// Block size
    /// </summary>
    public byte BlockSize;
    
    /// <summary>
    /// Encrypted data
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = CommandConstants.CommandPacketSize - 3)]
    public byte[] Data;
}
