namespace SimOs.Core.Dashboard.Assets;

/// <summary>
/// The no-assets source: every read is a missing file.
/// </summary>
public sealed class NoDashboardImages : IDashboardImageSource
{
    /// <summary>
    /// The shared instance; this type is stateless.
    /// </summary>
    public static NoDashboardImages Instance { get; } = new();

    /// <summary>
    /// Stateless, so the shared instance can be used from any thread.
    /// </summary>
    public byte[]? ReadComponentImage(string? imageKey) => null;

    public byte[]? ReadBackgroundImage(string? backgroundImagePath) => null;
}
