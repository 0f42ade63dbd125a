using SimOs.Models.Data.Commands.Constants;
using System.Runtime.InteropServices;

namespace SimOs.Models.Data.Commands.Bootloader;

/// <summary>
/// Command to mark programming as complete
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = CommandConstants.CommandPacketSize)]
public struct ProgramCompleteCommand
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
