/*
 * Holds one LED's number and color as observable properties so bound views see edits, and converts
 * the color to and from hex text, with ToHex always writing alpha first so its output parses back
 * to the same color.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>
/// A single editable LED color entry: the LED number and its color.
/// </summary>
public partial class EditableLedColor : ObservableObject
{
    [ObservableProperty]
    private int number;

    [ObservableProperty]
    private System.Windows.Media.Color color = System.Windows.Media.Colors.White;

    public EditableLedColor()
    {
    }

    public EditableLedColor(int number, System.Windows.Media.Color color)
    {
        Number = number;
        Color = color;
    }

    /// <summary>Formats as #AARRGGBB.</summary>
    public string ToHex() => $"#{Color.A:X2}{Color.R:X2}{Color.G:X2}{Color.B:X2}";

    /// <summary>Parses #RRGGBB or #AARRGGBB; anything else yields white.</summary>
    public static System.Windows.Media.Color ParseHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return System.Windows.Media.Colors.White;
        // TrimStart strips every leading '#', so "##FF0000" is read the same as "#FF0000".
        string digits = hex.TrimStart('#');
        if (digits.Length == 8 && uint.TryParse(digits, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint argb))
        {
            // The shifts and byte casts split the value, so "80FF0000" gives A=0x80, R=0xFF, G=0,
            // B=0.
            return System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
        if (digits.Length == 6 && uint.TryParse(digits, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint rgb))
        {
            // Six digits get full alpha, so "#00FF00" comes back from ToHex as "#FF00FF00".
            return System.Windows.Media.Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
        return System.Windows.Media.Colors.White;
    }
}
