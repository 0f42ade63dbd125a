using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

namespace SimOs.Core.Dashboard.Assets;

/// <summary>
/// Process-wide image source for the dashboard renderer. Installing a new source
/// drops the renderers' decoded-image caches, so no previous source's decodes remain.
/// </summary>
public static class DashboardImages
{
    public static IDashboardImageSource Source
    {
        get => _source;
        // Caches are cleared after the swap, so any decode that refills them comes from the new
        // source.
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _source = value;
            ClearCaches();
        }
    }

    /// <summary>
    /// Drops the decoded-image caches of <see cref="ImageComponentRenderer"/> and
    /// <see cref="SkiaBackgroundRenderer"/>.
    /// </summary>
    public static void ClearCaches()
    {
        ImageComponentRenderer.ClearCache();
        SkiaBackgroundRenderer.ClearCache();
    }

    /// <summary>
    /// Starts with the no-assets source, so reads return null until a host installs one.
    /// </summary>
    private static IDashboardImageSource _source = NoDashboardImages.Instance;
}
