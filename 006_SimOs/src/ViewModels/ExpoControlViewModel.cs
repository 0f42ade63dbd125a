using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Expo;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// The expo control surface: one row per wheel the expo drives (kept when it is unplugged),
/// the recent wheel events, and the booth folder, configuration and exit actions.
/// </summary>
public sealed partial class ExpoControlViewModel : ObservableObject, IDisposable
{
    private const int RecentEventCount = 20;
    private const int ThumbnailWidth = 160;
    private const int ThumbnailHeight = 96;
    private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromMilliseconds(500);

    private readonly IExpoWheelDirectory _directory;
    private readonly IDeviceLedProfileSelector _ledProfileSelector;
    private readonly IExpoDashboardThumbnailSource _thumbnails;
    private readonly IDashboardManager _dashboardManager;
    private readonly TimeProvider _timeProvider;
    private readonly Action<Action> _post;
    private readonly Func<Task> _exitApplication;
    private readonly ILoggerAdapter<ExpoControlViewModel>? _logger;
    private readonly TimeSpan _refreshInterval;
    private readonly Action<string> _openFolder;
    private readonly Action<string> _openFile;
    private readonly IDeviceLedControl _ledControl;
    private ITimer? _refreshTimer;
    private bool _started;
    private bool _disposed;

    public ExpoControlViewModel(
        IExpoWheelDirectory directory,
        IDeviceLedProfileSelector ledProfileSelector,
        IExpoDashboardThumbnailSource thumbnails,
        IDashboardManager dashboardManager,
        TimeProvider timeProvider,
        Action<Action> post,
        Func<Task> exitApplication,
        ILoggerAdapter<ExpoControlViewModel>? logger,
        TimeSpan? refreshInterval,
        Action<string> openFolder,
        Action<string> openFile,
        IDeviceLedControl ledControl)
    {
        _directory = directory;
        _ledProfileSelector = ledProfileSelector;
        _thumbnails = thumbnails;
        _dashboardManager = dashboardManager;
        _timeProvider = timeProvider;
        _post = post;
        _exitApplication = exitApplication;
        _logger = logger;
        _refreshInterval = refreshInterval ?? DefaultRefreshInterval;
        _openFolder = openFolder;
        _openFile = openFile;
        _ledControl = ledControl;
    }

    /// <summary>Asked before the app exits; the window shows the confirmation.</summary>
    public Func<Task<bool>>? ConfirmExit { get; set; }

    /// <summary>Opens the booth configuration; the window shows the dialog.</summary>
    public Func<Task>? ConfigureExpo { get; set; }

    public ObservableCollection<ExpoWheelViewModel> Wheels { get; } = [];

    public ObservableCollection<string> RecentEvents { get; } = [];

    [ObservableProperty] private string _folderText = string.Empty;
    [ObservableProperty] private string _drivingWheelsText = string.Empty;
    [ObservableProperty] private string _unpluggedWheelsText = string.Empty;
    [ObservableProperty] private bool _isRunning;

    /// <summary>The exit confirmation names how many wheels stop being driven.</summary>
    public string ExitConfirmationBody
    {
        get
        {
            var driving = Wheels.Count(w => w.IsConnected);
            return driving == 1
                ? DevToolsStrings.ExpoControl_Exit_Confirm_Body_One
                : string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoControl_Exit_Confirm_Body_Many, driving);
        }
    }

    /// <summary>Follows the wheel directory and starts the position refresh.</summary>
    public void Start()
    {
        if (_started || _disposed) return;
        _started = true;
        _directory.Changed += OnDirectoryChanged;
        Sync();
        _refreshTimer = _timeProvider.CreateTimer(_ => _post(RefreshPositions), null, _refreshInterval, _refreshInterval);
    }

    /// <summary>Builds the editor for the booth's expo.json, as read now.</summary>
    public ExpoConfigViewModel CreateConfigurationEditor(Func<string, string?> browseForRecordings)
    {
        var folder = _directory.Folder ?? string.Empty;
        var read = ExpoConfigReader.Read(folder);
        var config = read.Config ?? new ExpoConfig();
        var connectedModels = Wheels.Where(w => w.IsConnected).Select(w => w.Model).ToList();
        return new ExpoConfigViewModel(folder, config, _directory.Control?.Layouts ?? [], connectedModels, browseForRecordings, _openFile);
    }

    [RelayCommand]
    private void OpenBoothFolder()
    {
        if (!string.IsNullOrWhiteSpace(_directory.Folder))
            _openFolder(_directory.Folder);
    }

    [RelayCommand]
    private async Task ConfigureExpoAsync()
    {
        if (ConfigureExpo is { } configure)
            await configure();
    }

    [RelayCommand]
    private async Task ExitApplicationAsync()
    {
        if (ConfirmExit is { } confirm && !await confirm())
            return;
        await _exitApplication();
    }

    private void OnDirectoryChanged(object? sender, EventArgs e) => _post(Sync);

    /// <summary>Matches the directory's wheels to the rows: known wheels rebind, new ones get a row, missing ones show unplugged.</summary>
    private void Sync()
    {
        if (_disposed) return;
        var now = _timeProvider.GetLocalNow().ToString("t", CultureInfo.CurrentCulture);
        var seen = new HashSet<ExpoWheelViewModel>();
        foreach (var wheel in _directory.Wheels)
        {
            var row = Wheels.FirstOrDefault(r => r.Names(wheel) || r.WasListedAs(wheel.Key));
            if (row is null)
            {
                row = new ExpoWheelViewModel(wheel, _ledProfileSelector, _thumbnails, _directory.Control, _ledControl);
                Wheels.Add(row);
                row.SetStatus(true, DevToolsStrings.ExpoControl_Connected, now);
            }
            else
            {
                row.Attach(wheel);
                if (!row.IsConnected)
                    row.SetStatus(true, DevToolsStrings.ExpoControl_Status_Reconnected, now);
            }
            seen.Add(row);
        }

        foreach (var row in Wheels.Where(r => !seen.Contains(r) && r.IsConnected))
            row.SetStatus(false, DevToolsStrings.ExpoControl_Status_Unplugged, now);

        RecentEvents.Clear();
        foreach (var entry in _directory.Events.TakeLast(RecentEventCount).Reverse())
            RecentEvents.Add(Describe(entry));

        FolderText = string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoControl_Folder_Format, _directory.Folder ?? string.Empty);
        IsRunning = _directory.IsActive;
        UpdateCounts();
        RefreshPositions();
    }

    private void RefreshPositions()
    {
        if (_disposed) return;
        var layouts = _directory.Control?.Layouts ?? [];
        foreach (var row in Wheels.Where(r => r.IsConnected))
        {
            var layoutName = layouts.FirstOrDefault(l => string.Equals(l.Id, row.LayoutId, StringComparison.OrdinalIgnoreCase))?.Name
                             ?? row.LayoutId ?? string.Empty;
            row.RefreshFromFeed(layoutName);
            row.RefreshThumbnail(ThumbnailWidth, ThumbnailHeight);
        }
    }

    private void UpdateCounts()
    {
        var driving = Wheels.Count(w => w.IsConnected);
        var unplugged = Wheels.Count - driving;
        DrivingWheelsText = driving == 1
            ? DevToolsStrings.ExpoControl_Status_Driving_One
            : string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoControl_Status_Driving_Many, driving);
        UnpluggedWheelsText = unplugged == 0 ? string.Empty
            : unplugged == 1 ? DevToolsStrings.ExpoControl_Status_Unplugged_One
            : string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoControl_Status_Unplugged_Many, unplugged);
        OnPropertyChanged(nameof(ExitConfirmationBody));
    }

    private static string Describe(ExpoWheelEvent entry)
    {
        var what = entry.Kind switch
        {
            ExpoWheelEventKind.Connected => DevToolsStrings.ExpoControl_Connected,
            ExpoWheelEventKind.Identified => DevToolsStrings.ExpoControl_Identified,
            ExpoWheelEventKind.Disconnected => DevToolsStrings.ExpoControl_Disconnected,
            _ => DevToolsStrings.ExpoControl_ClipSwitched,
        };
        var clip = string.IsNullOrEmpty(entry.ClipName) ? string.Empty : " " + entry.ClipName;
        return string.Create(CultureInfo.CurrentCulture, $"{entry.At.ToLocalTime():T}  {what}  {entry.Model} {entry.Serial}{clip}");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _directory.Changed -= OnDirectoryChanged;
        _refreshTimer?.Dispose();
        _refreshTimer = null;
    }
}
