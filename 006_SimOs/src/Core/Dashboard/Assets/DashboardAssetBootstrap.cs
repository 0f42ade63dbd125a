/*
 * Wires the dashboard's asset sources into static renderer and image hooks at startup. These are
 * bundled fonts from the app's Assets/Fonts folder, installed system fonts, an SVG font registry
 * built from the same bundled folder, and a file-based image source backed by an id-keyed asset
 * store in the dashboards directory.
 */
using SimOs.Core.Dashboard.Fonts;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;
using SimOs.Core.IO;
using SimOs.Core.Logging;

namespace SimOs.Core.Dashboard.Assets;

// Which dashboard assets exist, and where: the one place each source is wired in.
public static class DashboardAssetBootstrap
{
    public static void Apply(string appBaseDirectory, string documentsDashboardsDirectory, ILoggerAdapter logger)
    {
        var simOs = new DirectoryDashboardFontSource(Path.Combine(appBaseDirectory, "Assets", "Fonts"));
        // An empty bundled font folder is published as no font source; the SVG registry below
        // still gets the directory source either way.
        SkiaRenderCache.SetFontSource(simOs.FileNames.Count > 0 ? simOs : null);

        SkiaRenderCache.SetSystemFonts(new BrokeredSystemFontSet(SystemFontResolver.Installed));

        TextComponentRenderer.SvgFontRegistry = SvgFontRegistry.FromFontSource(simOs);

        DashboardImages.Source = new FileDashboardImageSource(
            appBaseDirectory,
            documentsDashboardsDirectory,
            logger,
            new DashboardAssetStore(documentsDashboardsDirectory, SafeFile.WriteAllBytesAtomicAsync, logger),
            null);
    }
}
