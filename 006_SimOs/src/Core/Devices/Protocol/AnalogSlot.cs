using System.Buffers.Binary;

namespace SimOs.Core.Devices.Protocol;

/// <summary>
/// One source's reading within an <see cref="AnalogSample"/>.
/// </summary>
public readonly record struct AnalogSlot(ushort Raw, ushort Value1, ushort Value2, ushort Value3, ushort Value4,
    byte Flags, byte Flags2)
{
    /// <summary>The first value, read as the neutral point.</summary>
    public ushort Neutral => Value1;

    /// <summary>The second value, read as the press point; see <see cref="HasThresholds"/>.</summary>
    public ushort PressPoint => Value2;

    /// <summary>The third value, read as the release point; see <see cref="HasThresholds"/>.</summary>
    public ushort ReleasePoint => Value3;

    /// <summary>The fourth value, read as the rearm point; see <see cref="HasThresholds"/>.</summary>
    public ushort RearmPoint => Value4;

    /// <summary>The first value, read as the filtered reading.</summary>
    public ushort Filtered => Value1;

    /// <summary>The second value, read as the output.</summary>
    public ushort Output => Value2;

    /// <summary>The third value, read as the released stop.</summary>
    public ushort ReleasedStop => Value3;

    /// <summary>The fourth value, read as the pressed stop.</summary>
    public ushort PressedStop => Value4;

    /// <summary>The flags a Hall clutch reads through.</summary>
    public AnalogCaptureHallFlags HallFlags => (AnalogCaptureHallFlags)Flags;

    /// <summary>The flags a clutch reads through.</summary>
    public AnalogCaptureClutchFlags ClutchFlags => (AnalogCaptureClutchFlags)Flags;

    /// <summary>Whether the source was pressed at this moment.</summary>
    public bool IsPressed => (Flags & 0x01) != 0;

    /// <summary>Whether the second flag byte marks the values as threshold points.</summary>
    public bool HasThresholds => (Flags2 & 0x01) != 0;
}
