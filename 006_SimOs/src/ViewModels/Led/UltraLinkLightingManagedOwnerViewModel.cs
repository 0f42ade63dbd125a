/*
 * Keeps an on/off toggle and error text for one device's global lighting owner in step with a
 * shared preference service. The constructor shows the service's cached or default snapshot at
 * once. Activate then subscribes to the service's Changed event and starts a fresh load; until
 * that load ends IsBusy stays true, so the toggle stays disabled if Activate is never called.
 * Saves, loads and change events all pass through ApplySnapshot, which uses two revision counters
 * to drop stale snapshots. Dispose unsubscribes and disables further toggling.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Led.Encoders;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Led;

/// <summary>
/// Editable, active projection of one cached UltraLink global lighting owner.
/// </summary>
public sealed class UltraLinkLightingManagedOwnerViewModel : ObservableObject, IDisposable
{
    public const string OwnerId = "ultralink-lighting";

    private readonly Guid _deviceId;
    private readonly UltraLinkLightingPreferenceService _preferences;
    private readonly Dispatcher? _dispatcher;
    private ICommand? _configureCommand;
    private bool _isEnabled = true;
    private bool _isLoading = true;
    private bool _isSaving;
    private bool _disposed;
    private string? _errorMessage;
    /// <summary>
    /// Highest revisions accepted so far; a snapshot older in either counter is ignored.
    /// </summary>
    private long _enabledRevision;
    private long _appearanceRevision;
    private IReadOnlySet<string> _drivenGroupIds =
        new HashSet<string>(StringComparer.Ordinal);

    public UltraLinkLightingManagedOwnerViewModel(
        Guid deviceId,
        UltraLinkLightingPreferenceService preferences,
        IReadOnlyList<string> drivenGroupIds,
        ICommand? configureCommand = null)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(drivenGroupIds);

        _deviceId = deviceId;
        _preferences = preferences;
        // Captured once so change events raised on other threads can be marshalled back; with no
        // running application it is null and snapshots apply on the calling thread.
        _dispatcher = Application.Current?.Dispatcher;
        UpdateContext(drivenGroupIds, configureCommand);
        ApplySnapshot(preferences.GetCachedOrDefault(deviceId));
        LoadTask = Task.CompletedTask;
    }

    internal void Activate()
    {
        _preferences.Changed += OnPreferenceChanged;
        LoadTask = LoadAsync();
    }

    public Guid DeviceId => _deviceId;

    public UltraLinkLightingPreferenceService Preferences => _preferences;

    public bool IsEnabled
    {
        get => _isEnabled;
        private set => SetProperty(ref _isEnabled, value);
    }

    public bool IsBusy => _isLoading || _isSaving;
    public bool CanToggle => !IsBusy && !_disposed;

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public ICommand? ConfigureCommand
    {
        get => _configureCommand;
        private set
        {
            if (SetProperty(ref _configureCommand, value))
                OnPropertyChanged(nameof(HasConfigureCommand));
        }
    }

    public bool HasConfigureCommand => ConfigureCommand is not null;

    public IReadOnlySet<string> DrivenGroupIds => _drivenGroupIds;

    public Task LoadTask { get; private set; }

    public static bool OwnsRuleId(string? ruleId)
    {
        // Matches the exact owner id or either encoder prefix, ordinally; for example
        // "ultralink-encoder-3" matches, while null and differently cased ids do not.
        return string.Equals(ruleId, OwnerId, StringComparison.Ordinal) ||
               ruleId?.StartsWith("ultralink-lighting-encoder-", StringComparison.Ordinal) == true ||
               ruleId?.StartsWith("ultralink-encoder-", StringComparison.Ordinal) == true;
    }

    public void UpdateContext(
        IReadOnlyList<string> drivenGroupIds,
        ICommand? configureCommand)
    {
        ArgumentNullException.ThrowIfNull(drivenGroupIds);

        // Copied into a new ordinal set, so later changes to the caller's list are not seen and
        // duplicate ids collapse.
        _drivenGroupIds = drivenGroupIds.ToHashSet(StringComparer.Ordinal);
        OnPropertyChanged(nameof(DrivenGroupIds));
        ConfigureCommand = configureCommand;
    }

    public async Task SetEnabledAsync(bool enabled)
    {
        // Ignored while loading, saving or disposed, and when the value would not change, so no
        // redundant save is issued.
        if (!CanToggle || enabled == IsEnabled) return;

        _isSaving = true;
        OnBusyChanged();
        ErrorMessage = null;
        try
        {
            var saved = await _preferences.SetEnabledAsync(_deviceId, enabled);
            ApplySnapshot(saved);
        }
        catch (Exception)
        {
            // The stored value was not changed, so announcing IsEnabled again lets a two-way bound
            // toggle snap back to it.
            ErrorMessage = LedWorkspaceStrings.UltraLinkLighting_SaveFailed;
            OnPropertyChanged(nameof(IsEnabled));
        }
        finally
        {
            _isSaving = false;
            OnBusyChanged();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _preferences.Changed -= OnPreferenceChanged;
        OnPropertyChanged(nameof(CanToggle));
    }

    private async Task LoadAsync()
    {
        try
        {
            var loaded = await _preferences.LoadAsync(_deviceId);
            ApplySnapshot(loaded);
        }
        catch (Exception)
        {
            // A failure that lands after Dispose is not reported.
            if (!_disposed)
                ErrorMessage = LedWorkspaceStrings.UltraLinkLighting_LoadFailed;
        }
        finally
        {
            // Clearing the loading flag here, even on failure, is what first makes CanToggle true.
            _isLoading = false;
            OnBusyChanged();
        }
    }

    private void OnPreferenceChanged(UltraLinkLightingSnapshot snapshot)
    {
        if (snapshot.DeviceId != _deviceId || _disposed) return;

        var dispatcher = _dispatcher;
        // Events from a background thread are posted to the captured dispatcher; if it is shutting
        // down, the snapshot is dropped.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                _ = dispatcher.InvokeAsync(() => ApplySnapshot(snapshot));
            return;
        }

        ApplySnapshot(snapshot);
    }

    private void ApplySnapshot(UltraLinkLightingSnapshot snapshot)
    {
        // Rejects a snapshot older than the held one in either counter: with held revisions 3 and
        // 5, a snapshot of 3 and 6 is applied while one of 2 and 7 is dropped.
        if (_disposed ||
            snapshot.EnabledRevision < _enabledRevision ||
            snapshot.AppearanceRevision < _appearanceRevision)
        {
            return;
        }

        // A snapshot that advances a revision or flips the state counts as new information and
        // clears any earlier error; applying an identical snapshot again keeps the error shown.
        var external = snapshot.EnabledRevision > _enabledRevision ||
                       snapshot.AppearanceRevision > _appearanceRevision ||
                       snapshot.Enabled != IsEnabled;
        _enabledRevision = snapshot.EnabledRevision;
        _appearanceRevision = snapshot.AppearanceRevision;
        IsEnabled = snapshot.Enabled;
        if (external)
            ErrorMessage = null;
    }

    /// <summary>
    /// IsBusy and CanToggle are computed from the flags, so they must be announced by hand whenever
    /// a flag changes.
    /// </summary>
    private void OnBusyChanged()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanToggle));
    }
}
