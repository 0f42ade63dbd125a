using System.Globalization;
using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// The host's number format, so the worker formats values exactly as the app does even where the
/// user customised separators away from the culture's defaults.
/// </summary>
[MessagePackObject]
public sealed record NumberFormatSnapshot(
    [property: Key(0)] string NumberDecimalSeparator,
    [property: Key(1)] string NumberGroupSeparator,
    [property: Key(2)] int[] NumberGroupSizes,
    [property: Key(3)] string NegativeSign,
    [property: Key(4)] string PositiveSign,
    [property: Key(5)] string PercentSymbol,
    [property: Key(6)] string PercentDecimalSeparator,
    [property: Key(7)] string PercentGroupSeparator,
    [property: Key(8)] int[] PercentGroupSizes)
{
    public static NumberFormatSnapshot From(NumberFormatInfo format) => new(
        format.NumberDecimalSeparator,
        format.NumberGroupSeparator,
        format.NumberGroupSizes,
        format.NegativeSign,
        format.PositiveSign,
        format.PercentSymbol,
        format.PercentDecimalSeparator,
        format.PercentGroupSeparator,
        format.PercentGroupSizes);

    /// <summary>Writes the snapshot into a writable <paramref name="format"/>.</summary>
    public void ApplyTo(NumberFormatInfo format)
    {
        format.NumberDecimalSeparator = NumberDecimalSeparator;
        format.NumberGroupSeparator = NumberGroupSeparator;
        format.NumberGroupSizes = NumberGroupSizes;
        format.NegativeSign = NegativeSign;
        format.PositiveSign = PositiveSign;
        format.PercentSymbol = PercentSymbol;
        format.PercentDecimalSeparator = PercentDecimalSeparator;
        format.PercentGroupSeparator = PercentGroupSeparator;
        format.PercentGroupSizes = PercentGroupSizes;
    }
}
