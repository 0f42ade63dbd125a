namespace SimOs.Core.Dashboard.Assets;

/// <summary>
/// A source of font files by name.
/// </summary>
public interface IDashboardFontSource
{
    IReadOnlyList<string> FileNames { get; }

    /// <summary>
    /// Null means the named file is unavailable.
    /// </summary>
    byte[]? Read(string fileName);
}
