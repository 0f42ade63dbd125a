/*
 * Converts wheelbase button settings to and from packed bytes. TryParseResponse checks the header
 * and count, then decodes one byte per button through TryDecode. BuildSetPacket writes a header
 * and one Encode result per setting, and Encode and TryDecode invert each other for valid values.
 */
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Models.Data;

/// <summary>
/// Wheelbase secondary-button behaviour (report IDs 154 / 155). Each button
/// has a mode and a hold threshold.
///
/// Packed byte per button: bits 0-1 mode, bits 2-4 hold step minus one
/// (1 step ⇒ 0.5 s … 8 steps ⇒ 4 s), bits 5-7 reserved.
/// </summary>
public static class ButtonModesProtocol
{
    public const byte MinimumHoldSteps = 1;
    public const byte MaximumHoldSteps = 8;

    /// <summary>
    /// Logical button of the top secondary button.
    /// </summary>
    public const int TopSecondaryButton = 128;

    public static bool TryParseResponse(ReadOnlySpan<byte> report,
        [NotNullWhen(true)] out IReadOnlyList<ButtonModeSetting>? settings)
    {
        settings = null;
        // Byte 0 is not checked; byte 1 must be one of the two response IDs.
        if (report.Length < 3
            || report[1] is not 154 and not 155)
        {
            return false;
        }

        var count = report[2];
        // Byte 2 is the button count, and it must fit after the three header bytes; a 10-byte
        // report allows at most 7.
        if (count > report.Length - 3)
        {
            return false;
        }

        var result = new List<ButtonModeSetting>(count);
        for (var i = 0; i < count; i++)
        {
            // One bad byte rejects the whole report and settings stays null.
            if (!TryDecode(report[3 + i], out var setting))
            {
                return false;
            }
            result.Add(setting);
        }

        settings = result;
        return true;
    }

    /// <summary>Build a complete 65-byte Set report.</summary>
    public static byte[] BuildSetPacket(IReadOnlyList<ButtonModeSetting> settings)
    {
        // Indices 0-3 form the header, so positions 4-64 leave room for 61 buttons.
        if (settings.Count > 61)
        {
            throw new ArgumentOutOfRangeException(nameof(settings));
        }

        var packet = new byte[65];
        packet[1] = 2;
        packet[2] = 155;
        packet[3] = (byte)settings.Count;
        for (var i = 0; i < settings.Count; i++)
        {
            packet[4 + i] = Encode(settings[i]);
        }

        return packet;
    }

    public static byte Encode(ButtonModeSetting setting)
    {
        if (!Enum.IsDefined(setting.Mode) || setting.HoldSteps is < MinimumHoldSteps or > MaximumHoldSteps)
        {
            throw new ArgumentOutOfRangeException(nameof(setting));
        }

        // Example: mode value 1 with 3 steps gives 1 | (2 << 2) = 9.
        return (byte)((byte)setting.Mode | ((setting.HoldSteps - 1) << 2));
    }

    private static bool TryDecode(byte packed, [NotNullWhen(true)] out ButtonModeSetting? setting)
    {
        var mode = (ButtonMode)(packed & 0b11);
        // Adding one maps the stored 0-7 back to 1-8, so only the mode or reserved bits can fail.
        var holdSteps = (byte)(((packed >> 2) & 0b111) + 1);
        if (!Enum.IsDefined(mode) || (packed & 0b1110_0000) != 0)
        {
            setting = null;
            return false;
        }

        setting = new ButtonModeSetting(mode, holdSteps);
        return true;
    }
}
