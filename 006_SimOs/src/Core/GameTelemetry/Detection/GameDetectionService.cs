/*
 * Finds where each supported game is installed and what state its plugin is in. It tries a
 * configured manual path first, then Steam libraries, then registry keys, and otherwise returns a
 * not-found record. DetectAllAsync rebuilds the whole in-memory cache on a thread-pool thread,
 * while DetectAsync re-detects one game on the caller's thread and patches its entry. Both raise
 * GameDetected only for games that have an install path, and every cache access goes through one
 * lock. SetManualPath only changes configuration, so its effect shows on the next detection call.
 */
using SimOs;
using SimOs.Core;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Three-stage game detection: manual override, Steam library scan, Windows registry.
/// Caches the last detection results in memory. Thread-safe.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IGameDetectionService))]
public class GameDetectionService : IGameDetectionService
{
    private readonly ILoggerAdapter<GameDetectionService> _logger;
    private readonly ApplicationCore _applicationCore;
    private readonly object _cacheLock = new();
    /// <summary>
    /// DetectAllAsync replaces this list as a whole and DetectAsync edits it in place. It is only
    /// touched under _cacheLock, and readers get copies, so they never see it change.
    /// </summary>
    private List<GameInstallInfo> _cachedResults = [];

    public GameDetectionService(ILoggerAdapter<GameDetectionService> logger, ApplicationCore applicationCore)
    {
        _logger = logger;
        _applicationCore = applicationCore;
    }

    /// <summary>
    /// Read through ApplicationCore on every access, so detection uses whatever configuration
    /// object is current at that moment.
    /// </summary>
    private AppConfiguration AppConfiguration => _applicationCore.AppConfiguration;

    public IReadOnlyList<GameInstallInfo> CachedResults
    {
        get
        {
            // Copying under the lock gives callers a snapshot that later detections cannot alter.
            lock (_cacheLock)
                return [.. _cachedResults];
        }
    }

    /// <summary>
    /// Raised without holding _cacheLock. During DetectAllAsync it fires per game before the cache
    /// is swapped, so a handler reading CachedResults then still sees the previous run.
    /// </summary>
    public event Action<GameInstallInfo>? GameDetected;

    public Task<IReadOnlyList<GameInstallInfo>> DetectAllAsync()
    {
        return Task.Run<IReadOnlyList<GameInstallInfo>>(() =>
        {
            var results = new List<GameInstallInfo>();
            foreach (var game in GameDefinition.All)
            {
                var info = DetectGame(game);
                results.Add(info);
                if (info.IsInstalled)
                    GameDetected?.Invoke(info);
            }

            // The reference is swapped only after the loop, so an exception from one detection or
            // event handler leaves the old cache untouched.
            lock (_cacheLock)
                _cachedResults = results;

            return results;
        });
    }

    public Task<GameInstallInfo?> DetectAsync(string gameKey)
    {
        // An unknown key yields null and touches neither the cache nor the event.
        var game = GameDefinition.GetByKey(gameKey);
        if (game == null)
            return Task.FromResult<GameInstallInfo?>(null);

        // Detection runs synchronously here despite the Task return type, so Steam and registry
        // lookups block the caller.
        var info = DetectGame(game);

        lock (_cacheLock)
        {
            // Replacing by key keeps one entry per game; a key absent from the cache, for example
            // before any DetectAllAsync, is appended.
            var index = _cachedResults.FindIndex(r => r.GameKey == gameKey);
            if (index >= 0)
                _cachedResults[index] = info;
            else
                _cachedResults.Add(info);
        }

        if (info.IsInstalled)
            GameDetected?.Invoke(info);

        return Task.FromResult<GameInstallInfo?>(info);
    }

    public void SetManualPath(string gameKey, string path)
    {
        // Only records the override and runs no detection. DetectGame then uses the path only if
        // the directory exists when it checks.
        AppConfiguration.GameInstallPaths[gameKey] = path;
    }

    private GameInstallInfo DetectGame(GameDefinition game)
    {
        // 1. Check manual override
        if (AppConfiguration.GameInstallPaths.TryGetValue(game.GameKey, out var manualPath)
            && manualPath != null && Directory.Exists(manualPath))
        {
            return BuildInstallInfo(game, manualPath, DetectionSource.Manual);
        }

        // 2. Check Steam libraries
        if (game.SteamAppId.HasValue)
        {
            // Reached only when there is no manual path or its directory is missing; a non-null
            // path from the scanner wins over the registry.
            var steamPath = SteamLibraryScanner.FindGameAcrossLibraries(game.SteamAppId.Value);
            if (steamPath != null)
                return BuildInstallInfo(game, steamPath, DetectionSource.Steam);
        }

        // 3. Check registry
        if (game.RegistryKeys != null)
        {
            var registryPath = FindViaRegistry(game.RegistryKeys);
            if (registryPath != null)
                return BuildInstallInfo(game, registryPath, DetectionSource.Registry);
        }

        // Not found
        return new GameInstallInfo
        {
            GameKey = game.GameKey,
            DisplayName = game.DisplayName,
            InstallPath = null,
            PluginPath = null,
            PluginStatus = game.RequiresPlugin ? PluginStatus.NotInstalled : PluginStatus.NotApplicable,
            Source = DetectionSource.NotFound,
        };
    }

    private static GameInstallInfo BuildInstallInfo(
        GameDefinition game, string installPath, DetectionSource source)
    {
        string? pluginPath = null;
        // Stays NotApplicable when a plugin is required but its sub path or filename is missing.
        // The not-found record instead reports NotInstalled for any game that requires a plugin.
        var pluginStatus = PluginStatus.NotApplicable;
        string? installedVersion = null;
        string? bundledVersion = null;
        string? installedHash = null;
        string? bundledHash = null;

        if (game.RequiresPlugin && game.PluginSubPath != null && game.PluginFilename != null)
        {
            // The plugin folder is resolved under the detected install path, for example
            // C:\Games\X with sub path plugins gives C:\Games\X\plugins.
            pluginPath = Path.Combine(installPath, game.PluginSubPath);
            pluginStatus = PluginStatusChecker.CheckPluginStatus(pluginPath, game.PluginFilename);
            installedVersion = PluginStatusChecker.GetInstalledVersion(pluginPath, game.PluginFilename);
            bundledVersion = PluginStatusChecker.GetBundledVersion(game.PluginFilename);
            installedHash = PluginStatusChecker.GetInstalledHash(pluginPath, game.PluginFilename);
            bundledHash = PluginStatusChecker.GetBundledHash(game.PluginFilename);
        }

        return new GameInstallInfo
        {
            GameKey = game.GameKey,
            DisplayName = game.DisplayName,
            InstallPath = installPath,
            PluginPath = pluginPath,
            PluginStatus = pluginStatus,
            InstalledPluginVersion = installedVersion,
            BundledPluginVersion = bundledVersion,
            InstalledPluginHash = installedHash,
            BundledPluginHash = bundledHash,
            Source = source,
        };
    }

    private static string? FindViaRegistry(string[] registryKeys)
    {
        foreach (var keyPath in registryKeys)
        {
            // Any exception while opening or reading one key skips to the next key rather than
            // failing detection.
            try
            {
                // Splits at the first backslash only, for example HKLM\SOFTWARE\Vendor\Game
                // becomes root HKLM and subkey SOFTWARE\Vendor\Game; a key with no backslash is
                // skipped.
                var parts = keyPath.Split('\\', 2);
                if (parts.Length < 2)
                    continue;

                // Only these two hive abbreviations are accepted, in any case; any other prefix
                // skips the key.
                var root = parts[0].ToUpperInvariant() switch
                {
                    "HKCU" => Microsoft.Win32.Registry.CurrentUser,
                    "HKLM" => Microsoft.Win32.Registry.LocalMachine,
                    _ => null,
                };

                if (root == null)
                    continue;

                using var subKey = root.OpenSubKey(parts[1]);
                // Tries InstallDir, then InstallPath, then the key's default value. A missing
                // subkey or a non-string value falls through to null.
                var installDir = subKey?.GetValue("InstallDir") as string
                                 ?? subKey?.GetValue("InstallPath") as string
                                 ?? subKey?.GetValue("") as string;

                // The first key whose value names an existing directory wins, so the order of
                // RegistryKeys sets precedence.
                if (installDir != null && Directory.Exists(installDir))
                    return installDir;
            }
            catch (Exception)
            {
                // Registry read failure is non-fatal
            }
        }

        return null;
    }
}
