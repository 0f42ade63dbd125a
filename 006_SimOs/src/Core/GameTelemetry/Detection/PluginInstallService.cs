using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.IO;
using SimOs.Core.Logging;
using SimOs.Services;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Installs shared memory plugins for supported games.
/// Tries direct copy first, falls back to Helper process for elevation.
/// </summary>
[ServiceRegistration]
public class PluginInstallService
{
    private readonly ILoggerAdapter<PluginInstallService> _logger;
    private readonly HelperProcessClient _helperClient;
    private readonly IGameDetectionService _gameDetectionService;

    /// <summary>
    /// Gets or sets the directory containing bundled plugin files.
    /// Internal for testing purposes.
    /// </summary>
    internal string BundledPluginsDirectory { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "Resources", "Plugins");

    /// <summary>
    /// Initializes a new instance of the <see cref="PluginInstallService"/> class.
    /// </summary>
    /// <param name="logger">Logger for diagnostic messages.</param>
    /// <param name="helperClient">Client for communicating with the Helper process.</param>
    /// <param name="gameDetectionService">Service for refreshing game detection after installation.</param>
    public PluginInstallService(
        ILoggerAdapter<PluginInstallService> logger,
        HelperProcessClient helperClient,
        IGameDetectionService gameDetectionService)
    {
        _logger = logger;
        _helperClient = helperClient;
        _gameDetectionService = gameDetectionService;
    }

    /// <summary>
    /// Installs the shared memory plugin for the specified game.
    /// Tries direct copy first, falls back to Helper process if access denied.
    /// </summary>
    /// <param name="gameInfo">Information about the game to install the plugin for.</param>
    /// <param name="progress">Optional progress reporter for UI updates.</param>
    /// <param name="cancellationToken">Cancellation token for operation cancellation.</param>
    /// <returns>Result indicating success or failure with details.</returns>
    public async Task<PluginInstallResult> InstallPluginAsync(
        GameInstallInfo gameInfo,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Each early return here happens before anything touches the disk, so a failed
        // precondition leaves the game folder unchanged.
        if (gameInfo.PluginPath == null)
        {
            return new PluginInstallResult(false, "No plugin path available. Is the game installed?");
        }

        var definition = GameDefinition.GetByKey(gameInfo.GameKey);
        if (definition?.PluginFilename == null)
        {
            return new PluginInstallResult(false, "Unknown game. Cannot determine plugin filename.");
        }

        var sourceDll = Path.Combine(BundledPluginsDirectory, definition.PluginFilename);
        if (!File.Exists(sourceDll))
        {
            return new PluginInstallResult(
                false,
                $"Plugin DLL not found at {sourceDll}. Ensure the DLL is bundled with the app.");
        }

        // The target keeps the bundled file name, so an existing plugin of the same name, ours or
        // not, is overwritten.
        var targetPath = Path.Combine(gameInfo.PluginPath, definition.PluginFilename);

        // Try direct copy first (faster, no UAC prompt)
        progress?.Report("Installing shared memory plugin...");

        try
        {
            // The folder is created first because File.Copy won't create missing directories.
            Directory.CreateDirectory(gameInfo.PluginPath);
            File.Copy(sourceDll, targetPath, overwrite: true);
            _logger.LogInformation("Plugin installed directly to {Path}", targetPath);

            // The config is enabled and detection refreshed only after the DLL copy succeeds. A
            // config failure only adds a caveat and still counts as success.
            var caveat = EnablePluginInConfig(gameInfo, definition);
            await _gameDetectionService.DetectAsync(gameInfo.GameKey);
            return new PluginInstallResult(true, $"Plugin installed successfully.{caveat}");
        }
        catch (UnauthorizedAccessException)
        {
            // Fall through to Helper approach
            _logger.LogWarning("Direct copy failed (access denied), falling back to Helper process");
        }
        catch (IOException ex) when (ex.HResult == unchecked((int)0x80070020))
        {
            // ERROR_SHARING_VIOLATION - file is locked (game running)
            return new PluginInstallResult(
                false,
                "The plugin DLL is locked. The game may be running. Close the game and try again.");
        }

        // Fall back to Helper for elevation
        progress?.Report("Requesting elevated permissions...");

        // This point is reached only after an access-denied copy. Any other IOException from the
        // direct copy propagates to the caller.
        try
        {
            // The Helper copies just the DLL. The config edit below still runs in this process, so
            // it may fail for the same lack of rights and produce the caveat.
            var command = new CopyFileCommand(sourceDll, targetPath);
            var result = await _helperClient.ExecuteAsync(command, cancellationToken: cancellationToken);

            if (result.Success)
            {
                _logger.LogInformation("Plugin installed via Helper to {Path}", targetPath);
                var caveat = EnablePluginInConfig(gameInfo, definition);
                await _gameDetectionService.DetectAsync(gameInfo.GameKey);
                return new PluginInstallResult(true, $"Plugin installed successfully (elevated).{caveat}");
            }

            // A failed Helper result without its own message falls back to a generic text.
            return new PluginInstallResult(
                false,
                result.Message ?? "Helper process failed to copy the plugin.");
        }
        catch (OperationCanceledException)
        {
            return new PluginInstallResult(false, "Installation was cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to install plugin via Helper: {Error}", ex.Message);
            return new PluginInstallResult(
                false,
                $"Failed to install plugin: {ex.Message}\n\n" +
                $"You can manually copy the plugin from:\n{sourceDll}\n\n" +
                $"To:\n{targetPath}");
        }
    }

    /// <summary>
    /// Flips the plugin's <c>Enabled</c> flag to 1 in the game's plugin variables config.
    ///
    /// Copying the DLL alone doesn't make the game load it when the config
    /// leaves <c>Enabled</c> off.
    /// </summary>
    /// <returns>
    /// Empty string on success, or a user-facing caveat clause appended to the
    /// install success message if the config couldn't be written (still
    /// installed, but the config edit failed).
    /// </returns>
    private string EnablePluginInConfig(GameInstallInfo gameInfo, GameDefinition definition)
    {
        // A game with no config sub-path, or an unknown install path, needs no edit. It returns an
        // empty caveat so the success message is unchanged.
        if (definition.PluginConfigSubPath == null
            || gameInfo.InstallPath == null
            || definition.PluginFilename == null)
        {
            return string.Empty;
        }

        var configPath = Path.Combine(gameInfo.InstallPath, definition.PluginConfigSubPath);
        try
        {
            // A missing config passes null to the editor, which is expected to build a fresh file
            // containing the entry.
            var existing = File.Exists(configPath) ? File.ReadAllText(configPath) : null;
            var updated = CustomPluginVariablesEditor.EnablePlugin(existing, definition.PluginFilename);

            Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
            // A backup is made only when a prior config exists. Each run overwrites the same
            // backup, keeping just the latest pre-edit copy.
            if (File.Exists(configPath))
            {
                File.Copy(configPath, configPath + ".ixtador-backup", overwrite: true);
            }

            SafeFile.WriteAllTextAtomic(configPath, updated);
            _logger.LogInformation("Enabled plugin in {Path}", configPath);
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not enable plugin in config {Path}: {Error}", configPath, ex.Message);
            return $" (DLL copied, but couldn't update {definition.PluginConfigSubPath} " +
                   $"automatically. Set \"Enabled\":1 for {definition.PluginFilename} there.)";
        }
    }
}

/// <summary>
/// Result of a plugin installation operation.
/// </summary>
/// <param name="Success">True if installation completed successfully.</param>
/// <param name="Message">Human-readable result message.</param>
public record PluginInstallResult(
    bool Success,
    string Message);
