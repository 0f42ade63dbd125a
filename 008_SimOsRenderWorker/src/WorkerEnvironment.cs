using System.Globalization;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Fonts;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

namespace SimOs.RenderWorker;

/// <summary>The process-wide renderer state, wired from the host's Hello as the app wires its own at start.</summary>
internal sealed class WorkerEnvironment : IWorkerEnvironment {
  public void Apply(HelloMessage hello, InMemoryDashboardImageSource images, BrokeredSystemFontSet systemFonts) {
    // Numbers are formatted exactly as in the host, whatever this process's own culture data says.
    var culture = new CultureInfo(hello.CultureName ?? string.Empty);
    hello.NumberFormat?.ApplyTo(culture.NumberFormat);
    CultureInfo.DefaultThreadCurrentCulture = culture;
    CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(hello.UiCultureName ?? string.Empty);

    var fonts = new InMemoryDashboardFontSource(hello.FontFileNames ?? [], hello.FontFiles ?? []);
    SkiaRenderCache.SetFontSource(fonts);
    TextComponentRenderer.SvgFontRegistry = SvgFontRegistry.FromFontSource(fonts);
    SkiaRenderCache.SetSystemFonts(systemFonts);
    DashboardImages.Source = images;
  }

  public void ForgetTypefaces() => SkiaRenderCache.ForgetTypefaces();

  public void ClearImageCaches() => DashboardImages.ClearCaches();
}
