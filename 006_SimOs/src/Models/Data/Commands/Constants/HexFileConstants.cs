namespace SimOs.Models.Data.Commands.Constants;

/// <summary>
/// Constants for hex file parsing and record types
/// </summary>
public static class HexFileConstants
{
    /// <summary>
    /// Bytes per hex file line
    /// </summary>
    public const int BytesPerLine = 16;
}
