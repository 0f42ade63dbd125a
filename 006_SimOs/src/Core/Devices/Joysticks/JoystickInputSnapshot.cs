/*
 * Immutable record of one joystick read. It holds a sequence number and timestamp, four axes each
 * kept as a raw value plus a percent, a 128-bit button mask and four POV values. Helpers read
 * single buttons or POVs by index, and ToString prints every member in a fixed order.
 */
using System.Numerics;
using System.Text;

namespace SimOs.Core.Devices.Joysticks;

public readonly record struct JoystickInputSnapshot(
    long Sequence,
    long ReadTimestamp,
    int Clutch1,
    int Clutch1Percent,
    int Clutch2,
    int Clutch2Percent,
    int RotZ,
    int RotZPercent,
    int Z,
    int ZPercent,
    System.UInt128 Buttons,
    int Pov0,
    int Pov1,
    int Pov2,
    int Pov3)
{
    public const int ButtonCapacity = 128;

    /// <summary>
    /// The uint cast turns negative indices into large values, so one comparison rejects anything
    /// below 0 or at or above 128 and returns false. For example, index 3 shifts bit 3 down to bit
    /// 0, where it is masked with One.
    /// </summary>
    public bool IsButtonPressed(int index) =>
        (uint)index < ButtonCapacity &&
        (Buttons >> index & System.UInt128.One) != System.UInt128.Zero;

    /// <summary>
    /// Any index outside 0 to 3 yields -1 instead of throwing.
    /// </summary>
    public int GetPov(int index)
    {
        return index switch
        {
            0 => Pov0,
            1 => Pov1,
            2 => Pov2,
            3 => Pov3,
            _ => -1,
        };
    }

    /// <summary>
    /// Produces text such as "JoystickInputSnapshot { Sequence = 1, ... Pov3 = -1 }". The space
    /// before the closing brace depends on PrintMembers returning true, which it does
    /// unconditionally.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        _ = builder.Append(nameof(JoystickInputSnapshot));
        _ = builder.Append(" { ");
        if (PrintMembers(builder))
        {
            _ = builder.Append(' ');
        }

        _ = builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        _ = builder.Append("Sequence = ");
        _ = builder.Append(Sequence.ToString());
        _ = builder.Append(", ReadTimestamp = ");
        _ = builder.Append(ReadTimestamp.ToString());
        _ = builder.Append(", Clutch1 = ");
        _ = builder.Append(Clutch1.ToString());
        _ = builder.Append(", Clutch1Percent = ");
        _ = builder.Append(Clutch1Percent.ToString());
        _ = builder.Append(", Clutch2 = ");
        _ = builder.Append(Clutch2.ToString());
        _ = builder.Append(", Clutch2Percent = ");
        _ = builder.Append(Clutch2Percent.ToString());
        _ = builder.Append(", RotZ = ");
        _ = builder.Append(RotZ.ToString());
        _ = builder.Append(", RotZPercent = ");
        _ = builder.Append(RotZPercent.ToString());
        _ = builder.Append(", Z = ");
        _ = builder.Append(Z.ToString());
        _ = builder.Append(", ZPercent = ");
        _ = builder.Append(ZPercent.ToString());
        _ = builder.Append(", Buttons = ");
        // The mask prints as one decimal UInt128, so individual pressed buttons are not listed.
        _ = builder.Append(Buttons.ToString());
        _ = builder.Append(", Pov0 = ");
        _ = builder.Append(Pov0.ToString());
        _ = builder.Append(", Pov1 = ");
        _ = builder.Append(Pov1.ToString());
        _ = builder.Append(", Pov2 = ");
        _ = builder.Append(Pov2.ToString());
        _ = builder.Append(", Pov3 = ");
        _ = builder.Append(Pov3.ToString());
        return true;
    }
}
