namespace SimOs.Core.Dashboard.Assets;

/// <summary>
/// A source of image bytes for components and backgrounds; null means a missing file.
/// </summary>
public interface IDashboardImageSource
{
    /// <summary>
    /// Null means missing for both kinds; keys may be null.
    /// </summary>
    byte[]? ReadComponentImage(string? imageKey);

    byte[]? ReadBackgroundImage(string? backgroundImagePath);
}
