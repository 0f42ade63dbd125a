// The LED header of this command stands in for the wheel firmware's: the order of the first LED,
// the count and the last-window flag within the header, and the flag's value 1, are not in the
// repository. The 'L' command byte (007's LedDiagnostics), the 65-byte packet and the windows of
// up to 20 colours (CommandConstants, the LED-off sender) are the repository's.
using SimOs.Models.Data.Commands.Constants;
using System.Runtime.InteropServices;

namespace SimOs.Models.Data.Commands.Led;

/// <summary>
/// One window of LED colours in one command packet: the Windows reserved byte, the 4-byte LED
/// header (the 'L' command, the first LED, the LED count and the last-window flag), then up to
/// 20 colours of three bytes, red, green, blue: 1 + 4 + 60 = 65 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = CommandConstants.CommandPacketSize)]
public struct SetLedCommand
{
    public byte WindowsReserved;
    /// <summary>
    /// 'L': 007's LedDiagnostics counts refused LED packets as "'L' payloads".
    /// </summary>
    public byte Command;
    public byte Index;
    public byte Count;
    public byte LastMod;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = CommandConstants.MaxColors * 3, ArraySubType = UnmanagedType.U1)]
    public byte[] Colors;

    public SetLedCommand(byte index, byte count, ReadOnlySpan<RgbColor> colors, bool lastMod)
    {
        Command = (byte)'L';
        Index = index;
        Count = count;
        LastMod = lastMod ? (byte)1 : (byte)0;
        Colors = new byte[CommandConstants.MaxColors * 3];
        for (var i = 0; i < colors.Length; i++)
        {
            Colors[i * 3] = colors[i].R;
            Colors[i * 3 + 1] = colors[i].G;
            Colors[i * 3 + 2] = colors[i].B;
        }
    }
}
