using SimOs.Core.Installer;
using SimOs.Core.Logging;
using SimOs.Services;
using SimOs.ViewModels;
using SimOs.Views.Windows;

namespace SimOs.Core.DevTools;

/// <summary>
/// Opens the developer tools the program holds a window or service for; a tool without one is
/// logged and left closed.
/// </summary>
public sealed class DevToolLauncher(IComponentUpdateService componentUpdateService, ILoggerAdapter<DevToolLauncher> logger) : IDevToolLauncher
{
    public void OpenDevTool(DevToolId tool)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        dispatcher.Invoke(() =>
        {
            switch (tool)
            {
                case DevToolId.Diagnostics:
                    DiagnosticsWindow.ShowInstance(() => App.GetService<DiagnosticsViewModel>()!);
                    break;
                case DevToolId.DeviceLog:
                    DeviceLogWindow.ShowInstance(() => App.GetService<DeviceLogViewModel>()!);
                    break;
                case DevToolId.DashboardPreview:
                    DashboardPreviewWindow.ShowInstance(() => App.GetService<DashboardPreviewViewModel>()!);
                    break;
                case DevToolId.DashboardDesigner:
                    DashboardDesignerWindow.ShowInstance(() => App.GetService<DashboardDesignerViewModel>()!);
                    break;
                case DevToolId.ExpoControl:
                    ExpoControlWindow.ShowInstance(() => App.GetService<ExpoControlViewModel>()!);
                    break;
                case DevToolId.ComponentUpdate:
                    // Every component, each one checked and offered in the selection first.
                    var all = Enum.GetValues<InstallerComponentFlags>().Aggregate(InstallerComponentFlags.None, (a, f) => a | f);
                    _ = componentUpdateService.RunBlockingAsync(all, forceAll: false, allowBackground: true, showSelection: true);
                    break;
                default:
                    logger.LogInformation("Dev tool {0} has no window in this build", tool);
                    break;
            }
        });
    }
}
