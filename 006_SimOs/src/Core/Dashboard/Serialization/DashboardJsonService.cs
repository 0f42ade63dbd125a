/*
 * Loads, saves, lists and hot-reloads dashboard layout JSON files kept in a dashboards folder,
 * which the constructor creates if it is missing. Loading reads the target file plus every other
 * non-settings JSON file beside it, passes them together to the deserializer, and logs retired or
 * unknown values without failing. StartWatching attaches a FileSystemWatcher to one file. Its
 * events funnel into OnFileChanged, which restarts a 500 ms debounce timer; when the timer fires,
 * the latest path is reloaded through LoadAsync and published via LayoutReloaded. A generation
 * counter guarded by one lock lets StopWatching invalidate queued events and the pending timer.
 */
using System.IO;

using Microsoft.Extensions.Logging;

using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Validation;
using SimOs.Core.IO;

namespace SimOs.Core.Dashboard.Serialization;

[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDashboardJsonService))]
public sealed class DashboardJsonService : IDashboardJsonService, IDisposable
{
    /// <summary>
    /// This is the quiet period after the last watcher event before reloading, so a burst of events
    /// 200 ms apart yields one reload 500 ms after the final event.
    /// </summary>
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(500);

    private readonly ILogger<DashboardJsonService> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _debounceLock = new();

    private bool _disposed;
    private ITimer? _debounceTimer;
    private string? _pendingReloadPath;
    /// <summary>
    /// StopWatching increments this value. Watcher and timer callbacks carry the value that was
    /// current when they were set up, and do nothing once it has moved on.
    /// </summary>
    private int _watchGeneration;
    private FileSystemWatcher? _watcher;

    public DashboardJsonService(
        ILogger<DashboardJsonService> logger)
        : this(logger, dashboardsFolder: null)
    {
    }

    internal DashboardJsonService(
        ILogger<DashboardJsonService> logger,
        string? dashboardsFolder,
        TimeProvider? timeProvider = null)
    {
        _logger = logger;
        // The clock is injectable so the debounce timer can run on a substitute time provider; the
        // public constructor always ends up with the system clock.
        _timeProvider = timeProvider ?? TimeProvider.System;

        var userDocumentsPath = UserDocuments.Folder;
        DashboardsFolder = dashboardsFolder
            ?? Assets.DashboardsFolder.Under(userDocumentsPath);

        // This runs at construction outside any try, so a failure to create the folder surfaces
        // from the constructor.
        if (!Directory.Exists(DashboardsFolder))
        {
            Directory.CreateDirectory(DashboardsFolder);
            _logger.LogInformation("Created dashboards folder: {Path}", DashboardsFolder);
        }
    }

    public event Action<DashboardLayout>? LayoutReloaded;

    public event Action<string>? LoadError;

    public bool IsWatching => _watcher is not null;

    public string? WatchedFilePath { get; private set; }

    public string DashboardsFolder { get; }

    public async Task<DashboardLayout?> LoadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                _logger.LogWarning("Dashboard file not found: {Path}", filePath);
                return null;
            }

            var json = await File.ReadAllTextAsync(filePath, cancellationToken);

            // Detect retired format-string keys and warn.
            foreach (var issue in DashboardDocumentLinter.Lint(json))
            {
                // Linter issues other than retired format-string keys are ignored. The raw text is
                // linted before deserializing, so these warnings are logged even if
                // deserialization later fails.
                if (DashboardDocumentLinter.IsRetiredFormatStringKey(issue.Key))
                {
                    _logger.LogWarning(
                        "Dashboard component {ComponentId} uses retired style property {StyleProperty}",
                        issue.ComponentId,
                        issue.Key);
                }
            }

            // Every other *.json file in the same folder, except the settings file, is read and
            // handed to the deserializer along with this file's text.
            var relatedDocuments = await ReadRelatedDocumentsAsync(filePath, cancellationToken);

            // Wrapping the deserialize call lets any unknown enum values found during it be
            // reported through the callback, tagged with this file's path.
            var layout = DashboardModelConverter.ReportUnknownValues(
                () => DashboardLayoutJson.Deserialize(json, relatedDocuments),
                (enumName, value) => _logger.LogWarning(
                    "Dashboard file {Path} has an unknown {EnumType} value {Value}; the default is used",
                    filePath,
                    enumName,
                    value));

            // A null result is a soft failure: it is logged as a warning, but unlike an exception
            // it does not raise LoadError.
            if (layout is null)
            {
                _logger.LogWarning("Failed to deserialize dashboard: {Path}", filePath);
                return null;
            }

            _logger.LogInformation("Loaded dashboard: {Name} from {Path}", layout.Name, filePath);
            return layout;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading dashboard from {Path}", filePath);
            // Any exception, including cancellation, becomes a null result plus a LoadError
            // message, so LoadAsync itself does not throw.
            LoadError?.Invoke($"Error loading: {ex.Message}");
            return null;
        }
    }

    public async Task SaveAsync(DashboardLayout layout, string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            var json = DashboardLayoutJson.Serialize(layout);

            // Ensure directory exists
            var directory = Path.GetDirectoryName(filePath);
            // A bare file name gives an empty directory; nothing is created then, and the write
            // goes relative to the working directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await SafeFile.WriteAllTextAtomicAsync(filePath, json, cancellationToken);
            _logger.LogInformation("Saved dashboard: {Name} to {Path}", layout.Name, filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving dashboard to {Path}", filePath);
            // Unlike LoadAsync, save failures are logged and then rethrown to the caller.
            throw;
        }
    }

    public async Task ExportBuiltInLayoutAsync(DashboardLayout layout, CancellationToken cancellationToken = default)
    {
        // Built-in layouts save under their id as the file name.
        if (!DashboardLayoutFilePath.TryGet(DashboardsFolder, layout.Id, out var filePath))
        {
            // TryGet fails for a blank id or for one that maps to the settings file name, and both
            // cases become this ArgumentException.
            throw new ArgumentException(null, nameof(layout));
        }

        await SaveAsync(layout, filePath, cancellationToken);
    }

    public void StartWatching(string filePath)
    {
        // Stop any existing watcher first
        StopWatching();

        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Cannot watch non-existent file: {Path}", filePath);
            return;
        }

        var directory = Path.GetDirectoryName(filePath);
        var fileName = Path.GetFileName(filePath);

        // Returning here leaves WatchedFilePath unset and IsWatching false.
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
        {
            return;
        }

        WatchedFilePath = filePath;

        // The filter is the exact file name, so other files in the directory raise no events. Size
        // and LastWrite catch content edits, and FileName catches saves that replace the file.
        _watcher = new FileSystemWatcher(directory, fileName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };

        // The generation is read once under the lock, so every handler of this watcher compares
        // against the value in force when watching started.
        int watcherGeneration;
        using (_debounceLock.EnterScope())
        {
            watcherGeneration = _watchGeneration;
        }

        // Changed, Created and Renamed all feed the same debounce, so however a save reaches the
        // disk it produces one reload.
        _watcher.Changed += (_, e) => OnFileChanged(watcherGeneration, e.FullPath);
        _watcher.Created += (_, e) => OnFileChanged(watcherGeneration, e.FullPath);
        _watcher.Renamed += (_, e) => OnFileChanged(watcherGeneration, e.FullPath);
        _logger.LogInformation("Started watching dashboard file: {Path}", filePath);
    }

    public void StopWatching()
    {
        if (_watcher is not null)
        {
            _watcher.Dispose();
            _watcher = null;
            _logger.LogInformation("Stopped watching dashboard file: {Path}", WatchedFilePath);
            WatchedFilePath = null;
        }

        // Invalidate any in-flight watcher events and cancel the pending debounce.
        using (_debounceLock.EnterScope())
        {
            // After this increment, any OnFileChanged or OnDebounceElapsed call still queued for
            // the old generation exits without touching state.
            _watchGeneration++;
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            _pendingReloadPath = null;
        }
    }

    public async Task<IReadOnlyList<DashboardManifest>> ListDashboardsAsync(
        CancellationToken cancellationToken = default)
    {
        var manifests = new List<DashboardManifest>();

        // An absent folder yields an empty list rather than an exception.
        if (!Directory.Exists(DashboardsFolder))
        {
            return manifests;
        }

        var jsonFiles = Directory.GetFiles(DashboardsFolder, "*.json");

        foreach (var filePath in jsonFiles)
        {
            // This check sits outside the try, so cancellation here escapes as an exception. A
            // cancellation raised inside the reads below is instead caught and logged as a skipped
            // file.
            cancellationToken.ThrowIfCancellationRequested();

            if (DashboardLayoutFilePath.IsSettingsFile(filePath))
            {
                continue;
            }

            try
            {
                var json = await File.ReadAllTextAsync(filePath, cancellationToken);
                var relatedDocuments = await ReadRelatedDocumentsAsync(filePath, cancellationToken);
                // Unlike LoadAsync, unknown enum values are not reported here, and a null result
                // is skipped without logging.
                var layout = DashboardLayoutJson.Deserialize(json, relatedDocuments);

                if (layout is null)
                {
                    continue;
                }

                // ModifiedAt comes from the file's last write time in UTC, not from anything
                // stored in the JSON.
                var fileInfo = new FileInfo(filePath);

                manifests.Add(new DashboardManifest
                {
                    Id = layout.Id,
                    Name = layout.Name,
                    FilePath = filePath,
                    Description = layout.Description,
                    ModifiedAt = fileInfo.LastWriteTimeUtc
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Skipping invalid dashboard file: {Path}", filePath);
            }
        }

        return manifests;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopWatching();
        // _debounceTimer is disposed inside StopWatching under the lock.
    }

    private static async Task<IReadOnlyList<string>> ReadRelatedDocumentsAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        // When the folder cannot be determined or does not exist, an empty list is returned;
        // otherwise files are read one at a time in enumeration order.
        var directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return Array.Empty<string>();

        var documents = new List<string>();
        foreach (var relatedPath in Directory.EnumerateFiles(directory, "*.json"))
        {
            // The dashboard file itself is excluded by a case-insensitive path comparison, as is
            // the settings file.
            if (string.Equals(relatedPath, filePath, StringComparison.OrdinalIgnoreCase)
                || DashboardLayoutFilePath.IsSettingsFile(relatedPath))
            {
                continue;
            }

            try
            {
                documents.Add(await File.ReadAllTextAsync(relatedPath, cancellationToken));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A reference document that cannot be read must not prevent loading
                // the dashboard being watched.
            }
        }

        return documents;
    }

    private void OnFileChanged(int watcherGeneration, string fullPath)
    {
        using (_debounceLock.EnterScope())
        {
            // Events from a watcher that StopWatching has since retired are dropped here.
            if (watcherGeneration != _watchGeneration)
            {
                return;
            }

            // Only the latest path is kept; earlier paths from the same burst are overwritten.
            _pendingReloadPath = fullPath;

            if (_debounceTimer is null)
            {
                // The timer is created disarmed, with an infinite due time, and reused for the
                // whole watch session. Its callback carries this session's generation, and the
                // Change call below arms it.
                _debounceTimer = _timeProvider.CreateTimer(
                    _ => OnDebounceElapsed(watcherGeneration),
                    state: null,
                    Timeout.InfiniteTimeSpan,
                    Timeout.InfiniteTimeSpan);
            }

            // Each event restarts the countdown, so with events at 0, 300 and 600 ms the reload
            // runs at about 1100 ms.
            _debounceTimer.Change(DebounceInterval, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnDebounceElapsed(int scheduledGeneration)
    {
        string? path;

        using (_debounceLock.EnterScope())
        {
            // A timer that fires just as StopWatching runs finds a newer generation and exits.
            if (scheduledGeneration != _watchGeneration)
            {
                return;
            }

            // The path is taken and cleared under the lock, and the reload then runs outside it,
            // so file reads never hold the lock.
            path = _pendingReloadPath;
            _pendingReloadPath = null;
        }

        // The path is null when an earlier firing has already consumed it.
        if (path is not null)
        {
            // Fire-and-forget with error handling
            _ = ReloadFromPathAsync(path);
        }
    }

    private async Task ReloadFromPathAsync(string path)
    {
        try
        {
            // LoadAsync catches its own errors and returns null, so this catch mainly guards
            // exceptions thrown by LayoutReloaded handlers.
            var layout = await LoadAsync(path);

            if (layout is not null)
            {
                _logger.LogInformation("Hot-reloaded dashboard: {Name}", layout.Name);
                LayoutReloaded?.Invoke(layout);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error hot-reloading dashboard");
            LoadError?.Invoke($"Hot-reload error: {ex.Message}");
        }
    }

}
