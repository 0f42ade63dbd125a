#pragma warning disable CA1031
namespace SimOs.Core.Display.RenderWorker;
using Assets = SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Factory for creating RenderWorkerHostOptions.
/// </summary>
public static class RenderWorkerHostFactory {
    /// <summary>
    /// Creates render worker host options with render worker using same base directory as main application
    /// and assets folder for fonts.
    /// </summary>
    public static RenderWorkerHostOptions CreateOptions(string appBaseDirectory, string documentsDirectory) {
        // Every path is built from the two given folders, so a relative base directory gives
        // relative paths. The profile name, profile deletion and clock keep their defaults here,
        // so callers set them with a with-expression.
        return new RenderWorkerHostOptions {
            WorkerPath = Path.Combine(appBaseDirectory, RenderProtocol.WorkerFolderName, RenderProtocol.WorkerFileName),
            FontDirectory = Path.Combine(appBaseDirectory, "Assets", "Fonts"),
            AppBaseDirectory = appBaseDirectory,
            DocumentsDashboardsDirectory = Assets.DashboardsFolder.Under(documentsDirectory)
        };
    }
}
