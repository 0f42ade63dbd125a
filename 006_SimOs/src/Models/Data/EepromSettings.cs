using System.Runtime.InteropServices;

namespace SimOs.Models.Data;

/// <summary>
/// The wheel's settings image as the bulk settings response (0xC0) carries it: the same byte
/// layout as the EEPROM image the legacy settings decoder reads (version, magic 0xA5, wheel type,
/// clutch, encoder and LED fields, start-animation colour).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct EepromSettings
{
    public const byte ExpectedMagic = 0xA5;

    public byte Version;
    public byte Magic;
    public byte WheelType;
    public byte Reserved;
    public byte BitePointI;
    public byte BitePointD;
    public byte Master;
    public byte ClutchMode;
    public byte Clutch0Min;
    public byte Clutch0Max;
    public byte Clutch1Min;
    public byte Clutch1Max;
    public byte Clutch0DeadzoneMin;
    public byte Clutch0DeadzoneMax;
    public byte Clutch1DeadzoneMin;
    public byte Clutch1DeadzoneMax;
    public byte EncMode;
    public byte EncPw;
    public byte LedBoost;
    public byte EncoderLockBits;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[]? StartAnimRGB;

    public byte StartAnimEnabled;

    public readonly bool IsValid => Magic == ExpectedMagic;
}
