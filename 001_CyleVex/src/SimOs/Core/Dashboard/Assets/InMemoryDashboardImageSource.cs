/*
 * Serves component and background image bytes from a table keyed by image kind plus key, so one
 * key can hold different bytes for each kind. Every write, clear and read takes the same lock.
 */
namespace SimOs.Core.Dashboard.Assets;

/// <summary>
/// In-memory image source: a (kind, key) → bytes table. A missing key reads as a
/// missing file (null).
/// </summary>
public sealed class InMemoryDashboardImageSource : IDashboardImageSource
{
    private readonly Lock _gate = new();

    /// <summary>
    /// A null bytes value is stored as given and reads back the same as a missing key.
    /// </summary>
    private readonly Dictionary<(DashboardImageKind Kind, string? Key), byte[]?> _images = [];

    public void Set(DashboardImageKind kind, string? key, byte[]? bytes)
    {
        using (_gate.EnterScope())
        {
            _images[(kind, key)] = bytes;
        }
    }

    public void Clear()
    {
        using (_gate.EnterScope())
        {
            _images.Clear();
        }
    }

    public byte[]? ReadComponentImage(string? imageKey) => Get(DashboardImageKind.ComponentImage, imageKey);

    public byte[]? ReadBackgroundImage(string? backgroundImagePath) =>
        Get(DashboardImageKind.BackgroundImage, backgroundImagePath);

    private byte[]? Get(DashboardImageKind kind, string? key)
    {
        using (_gate.EnterScope())
        {
            return _images.GetValueOrDefault((kind, key));
        }
    }
}
