using System.Globalization;
using SimOs.Core.Installer;
using SimOs.Core.Logging;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.ViewModels;
using SimOs.Views.Windows;
using Wpf.Ui.Controls;

namespace SimOs.Core.DevTools;

/// <summary>
/// Opens the developer tools the program holds a window or service for; a tool without one is
/// logged and left closed.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDevToolLauncher))]
public sealed class DevToolLauncher(
    IComponentUpdateService componentUpdateService,
    ApplicationCore applicationCore,
    IThreadContextAwareSnackbarService snackbarService,
    ILoggerAdapter<DevToolLauncher> logger) : IDevToolLauncher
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
                case DevToolId.LedProfileStudio:
                    LedProfileStudioWindow.ShowInstance(() => App.GetService<LedProfileStudioViewModel>()!);
                    break;
                case DevToolId.FirmwareGateBypass:
                    // The bypass lives only in memory, so it is off again at the next start.
                    var configuration = applicationCore.AppConfiguration;
                    configuration.FirmwareGateDevBypass = !configuration.FirmwareGateDevBypass;
                    snackbarService.Show(
                        DevToolsStrings.FirmwareGateBypass_Title,
                        configuration.FirmwareGateDevBypass ? DevToolsStrings.FirmwareGateBypass_Active : DevToolsStrings.FirmwareGateBypass_Inactive,
                        configuration.FirmwareGateDevBypass ? ControlAppearance.Caution : ControlAppearance.Info,
                        null,
                        TimeSpan.FromSeconds(3));
                    break;
                case DevToolId.ShortcutList:
                    // The main window keeps the registrar that holds its Ctrl+Shift shortcuts.
                    var mainWindow = System.Windows.Application.Current!.Windows.OfType<MainWindow>().FirstOrDefault();
                    var lines = (mainWindow?.DevToolsShortcuts?.Shortcuts ?? [])
                        .Select(entry => string.Format(CultureInfo.CurrentCulture, DevToolsStrings.Shortcuts_GestureFormat, entry.Key, entry.Label));
                    System.Windows.MessageBox.Show(
                        DevToolsStrings.ShortcutList_Description + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, lines),
                        DevToolsStrings.ShortcutList_Title);
                    break;
                default:
                    logger.LogInformation("Dev tool {0} has no window in this build", tool);
                    break;
            }
        });
    }
}
