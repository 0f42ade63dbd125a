namespace SimOs.Controls;

/// <summary>
/// Width band of the responsive shell layout.
/// </summary>
public enum ShellWidthBand
{
    /// <summary>
    /// The members run from the widest to the narrowest layout.
    /// </summary>
    Wide,
    Compact,
    Narrow,
}
