/*
 * Coordinates closing and relaunching the app around plugin installs. Process work is delegated to
 * `ISimHubProcessHost`, and the install directory comes from a registry-reading delegate.
 * `BeginRunAsync` and `EndRunAsync` bracket a run. Begin asks once to close the app; if the user
 * declines during the run, later `RequestCloseAsync` calls return false without asking again.
 * Restart is refused while a run is active. `EndRunAsync` clears the run flags and relaunches from
 * the executable path captured when the app was closed. Prompts try the task-dialog service first
 * and fall back to a confirmation dialog when it gives no answer.
 */
using System.IO;
using Microsoft.Win32;
using SimOs.Core.Logging;
using SimOs.Core.TaskDialog;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.Core.Installer.Services;

[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ISimHubProcessCoordinator))]
public sealed class SimHubProcessCoordinator : ISimHubProcessCoordinator
{
    private const string SimHubExecutableName = "SimHubWPF.exe";
    private const string SimHubRegistryPath = @"SOFTWARE\SimHub";
    private const string SimHubInstallDirectoryValue = "InstallDirectory";

    private readonly IConfirmationDialogService _confirmationDialogService;
    private readonly ILoggerAdapter<SimHubProcessCoordinator> _logger;
    private readonly ISimHubProcessHost _processHost;
    private readonly ITaskDialogPromptService _promptService;
    private readonly Func<string?> _installDirectory;
    /// <summary>
    /// Path of the closed executable. It is held until the next restart attempt consumes it.
    /// </summary>
    private string? _closedExePath;
    /// <summary>
    /// Flags read and written without locks. `_runDeclined` only becomes true while `_runActive` is
    /// true.
    /// </summary>
    private volatile bool _runActive;
    private volatile bool _runDeclined;

    public SimHubProcessCoordinator(
        ILoggerAdapter<SimHubProcessCoordinator> logger,
        IConfirmationDialogService confirmationDialogService,
        ITaskDialogPromptService promptService)
        : this(logger, confirmationDialogService, promptService, new SimHubProcessHost(logger), ReadInstallDirectory)
    {
    }

    internal SimHubProcessCoordinator(
        ILoggerAdapter<SimHubProcessCoordinator> logger,
        IConfirmationDialogService confirmationDialogService,
        ITaskDialogPromptService promptService,
        ISimHubProcessHost processHost,
        Func<string?>? installDirectory = null)
    {
        _logger = logger;
        _confirmationDialogService = confirmationDialogService;
        _promptService = promptService;
        _processHost = processHost;
        // A null delegate falls back to the per-user registry read.
        _installDirectory = installDirectory ?? ReadInstallDirectory;
    }

    public bool IsSimHubRunning()
    {
        return _processHost.IsRunning();
    }

    public async Task<bool> RequestCloseAsync()
    {
        // Nothing running counts as success, and no prompt is shown.
        if (!IsSimHubRunning())
        {
            return true;
        }

        if (_runDeclined)
        {
            _logger.LogInformation("SimHub was left running at the start of this run; skipping without asking again.");
            return false;
        }

        var approved = await _promptService.TryPromptAsync(new TaskDialogPrompt(
                InstallerStrings.TaskDialog_SimHubRunningStatus,
                InstallerStrings.TaskDialog_SimHubCloseButton,
                DeclineText: InstallerStrings.TaskDialog_SimHubSkipButton))
            .ConfigureAwait(false);

        // A null result from `TryPromptAsync` means the task dialog gave no answer. Only then does
        // the modal confirmation ask. A true or false answer from the task dialog is used
        // directly.
        var approved_result = approved ?? await _confirmationDialogService.ConfirmAsync(
            "Close SimHub?",
            "SimHub is running and must be closed to install or update the plugin. Do not close it while driving.",
            InstallerStrings.TaskDialog_SimHubCloseButton).ConfigureAwait(false);

        if (!approved_result)
        {
            // Outside a run the decline is not remembered, so the next call prompts again.
            _runDeclined = _runActive;
            _logger.LogInformation("User declined to close SimHub; aborting plugin installation.");
            return false;
        }

        // The result is what `CloseAll` reports, which is false if any process failed to exit.
        return CloseSimHub();
    }

    public async Task BeginRunAsync()
    {
        _runActive = true;
        _runDeclined = false;
        // The result is discarded. Later `RequestCloseAsync` calls get true if the app is now
        // closed, or false at once if the user declined.
        await RequestCloseAsync().ConfigureAwait(false);
    }

    public Task<bool> EndRunAsync()
    {
        _runActive = false;
        _runDeclined = false;
        // The flags are cleared first because `TryRestartAsync` does nothing while `_runActive` is
        // set.
        return TryRestartAsync();
    }

    public Task<bool> TryRestartAsync()
    {
        // During a run, the captured path is left untouched so `EndRunAsync` can use it.
        if (_runActive)
        {
            return Task.FromResult(false);
        }

        var executablePath = _closedExePath;
        // The path is consumed before the running check, so each close allows one restart attempt.
        // If the app is already running again, the path is simply dropped.
        _closedExePath = null;

        if (IsSimHubRunning())
        {
            return Task.FromResult(true);
        }

        // Null when this coordinator closed nothing or the executable path could not be read.
        if (executablePath is null)
        {
            return Task.FromResult(false);
        }

        try
        {
            var started = _processHost.Start(executablePath);
            if (started)
            {
                _logger.LogInformation("Restarted SimHub from {0}.", executablePath);
            }

            return Task.FromResult(started);
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Failed to restart SimHub from {0}: {1}", executablePath, exception.Message);
            return Task.FromResult(false);
        }
    }

    public Task<bool> TryStartAsync()
    {
        if (IsSimHubRunning())
        {
            return Task.FromResult(true);
        }

        // Unlike restart, this ignores the run state and the captured path. It builds
        // `<InstallDirectory>\SimHubWPF.exe` from the registry.
        var installDirectory = _installDirectory();
        if (string.IsNullOrEmpty(installDirectory))
        {
            return Task.FromResult(false);
        }

        var executablePath = Path.Combine(installDirectory, SimHubExecutableName);

        try
        {
            var started = _processHost.Start(executablePath);
            if (started)
            {
                _logger.LogInformation("Started SimHub from {0}.", executablePath);
            }

            return Task.FromResult(started);
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Failed to start SimHub from {0}: {1}", executablePath, exception.Message);
            return Task.FromResult(false);
        }
    }

    private bool CloseSimHub()
    {
        var closed = _processHost.CloseAll(out var executablePath);

        // `??=` keeps the earliest captured path across repeated closes until a restart attempt
        // consumes it.
        _closedExePath ??= executablePath;

        return closed;
    }

    private static string? ReadInstallDirectory()
    {
        return RegistryHelper.GetValue(RegistryHive.CurrentUser, SimHubRegistryPath, SimHubInstallDirectoryValue,
            null) as string;
    }
}
