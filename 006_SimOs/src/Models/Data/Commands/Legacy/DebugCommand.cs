/*
 * Lays out a debug log packet as 65 bytes with one-byte packing: reserved byte, command, log
 * level, source, then the message.
 */
using SimOs.Models.Data.Commands.Constants;
using System.Runtime.InteropServices;

namespace SimOs.Models.Data.Commands.Legacy;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct DebugCommand
{
    public byte WindowsReserved;
    public byte Command;
    public byte LogLevel;
    public byte Source;
    /// <summary>
    /// 61 message bytes fill the packet after the four one-byte fields: 4 + 61 = 65, matching
    /// CommandPacketSize.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 61, ArraySubType = UnmanagedType.U1)]
    public byte[] Message;
}
