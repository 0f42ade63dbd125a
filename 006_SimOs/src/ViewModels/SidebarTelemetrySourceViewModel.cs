using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core;
using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Detection;
using SimOs.Models;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.ViewModels;

/// <summary>
/// One telemetry-source choice in the sidebar dropdown — a game key (or "Auto"/"None")
/// plus display text.
/// </summary>
public sealed partial class SidebarTelemetrySourceOption : ObservableObject
{
    public string Key { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    /// <summary>True on the currently selected choice.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}

/// <summary>
/// Sidebar telemetry-source card: where the app gets sim telemetry from — off, none,
/// auto or a specific game. Shows the turned-off state, lets you turn it on, and offers
/// the full choice list.
/// </summary>
public sealed partial class SidebarTelemetrySourceViewModel : ObservableObject, IDisposable
{
    private readonly ApplicationCore _applicationCore;
    private readonly IGameTelemetryManager _gameTelemetryManager;
    private readonly ITelemetryProcessingService _telemetryProcessing;
    private AppConfiguration? _configuration;

    public SidebarTelemetrySourceViewModel(
        ApplicationCore applicationCore,
        IGameTelemetryManager gameTelemetryManager,
        ITelemetryProcessingService telemetryProcessing)
    {
        _applicationCore = applicationCore;
        _gameTelemetryManager = gameTelemetryManager;
        _telemetryProcessing = telemetryProcessing;

        List<SidebarTelemetrySourceOption> choices =
        [
            new() { Key = "Auto", Text = ShellStrings.Sidebar_TelemetrySource_Auto_Label },
        ];
        // Game choices follow GameDefinition.All order, between Auto first and None last.
        choices.AddRange(GameDefinition.All.Select(game => new SidebarTelemetrySourceOption
        {
            Key = game.GameKey,
            Text = game.DisplayName,
        }));
        choices.Add(new() { Key = "None", Text = ShellStrings.Sidebar_TelemetrySource_None_Label });
        Options = choices;

        // Auto's detected game and the connection state live on the manager, so its
        // changes keep the card current too.
        if (_gameTelemetryManager is INotifyPropertyChanged manager)
        {
            manager.PropertyChanged += OnGameTelemetryManagerChanged;
        }

        Refresh();
    }

    /// <summary>All selectable choices, in display order: Auto, each shipped game, None.</summary>
    public IReadOnlyList<SidebarTelemetrySourceOption> Options { get; }

    [ObservableProperty]
    public partial string Label { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string Detail { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string ShortLabel { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial SidebarTelemetryStatus Status { get; private set; } = SidebarTelemetryStatus.Idle;

    [ObservableProperty]
    public partial bool IsTelemetryEnabled { get; private set; }

    /// <summary>
    /// Picks a source from the in-sidebar dropdown. The selection is always remembered
    /// and only activated when telemetry is already on — a selection made while it is
    /// off is just saved.
    /// </summary>
    [RelayCommand]
    public async Task SelectSourceAsync(string? key)
    {
        // Before a configuration has been bound there is nowhere to store the choice, so the pick
        // is ignored.
        if (string.IsNullOrEmpty(key) || _configuration is null)
        {
            return;
        }

        // Saved first so that turning telemetry on later uses this choice; the card refreshes
        // through the configuration's PropertyChanged.
        _configuration.SelectedTelemetryApi = key;

        if (!_configuration.TelemetryEnabled)
        {
            return;
        }

        try
        {
            // "None" clears the active API instead of switching to a game key.
            if (key == "None")
            {
                await _gameTelemetryManager.ClearCurrentApiAsync();
            }
            else
            {
                await _gameTelemetryManager.SwitchApiAsync(key);
            }
        }
        catch (Exception)
        {
            // Best effort; the card follows the manager's state.
        }
    }

    /// <summary>Turns telemetry on with whatever source is selected.</summary>
    [RelayCommand]
    public Task TurnOnAsync() => _telemetryProcessing.SetEnabledAsync(true);

    /// <summary>
    /// Re-reads the configuration and derives the card. Binds to the configuration
    /// instance once it is available so later config writes keep the card current.
    /// </summary>
    public void Refresh()
    {
        var configuration = _applicationCore.AppConfiguration;
        // Only swaps subscriptions when a new configuration instance appears; a null configuration
        // keeps the old binding.
        if (configuration is not null && !ReferenceEquals(configuration, _configuration))
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= OnConfigurationChanged;
            }

            _configuration = configuration;
            _configuration.PropertyChanged += OnConfigurationChanged;
        }

        Recompute();
    }

    public void Dispose()
    {
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= OnConfigurationChanged;
        }

        if (_gameTelemetryManager is INotifyPropertyChanged manager)
        {
            manager.PropertyChanged -= OnGameTelemetryManagerChanged;
        }
    }

    /// <summary>
    /// Per-game abbreviations for the short label; other keys are shown as they are.
    /// </summary>
    private static string ShortName(string key) => key switch
    {
        "IRacing" => "iR",
        "rFactor2" => "rF2",
        "lmu" => "LMU",
        "ac1" => "AC",
        "acc" => "ACC",
        "acevo" => "ACE",
        "acrally" => "ACR",
        "ams2" => "AMS2",
        _ => key,
    };

    private void OnConfigurationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AppConfiguration.SelectedTelemetryApi) or nameof(AppConfiguration.TelemetryEnabled))
        {
            Recompute();
        }
    }

    /// <summary>
    /// Recomputes on any manager property, since the auto-detected game and connection state both
    /// feed the card.
    /// </summary>
    private void OnGameTelemetryManagerChanged(object? sender, PropertyChangedEventArgs e) => Recompute();

    private void Recompute()
    {
        var configuration = _configuration;
        bool enabled = configuration?.TelemetryEnabled ?? false;
        // A missing or empty selection is treated as "None".
        string selection = string.IsNullOrEmpty(configuration?.SelectedTelemetryApi)
            ? "None"
            : configuration.SelectedTelemetryApi!;

        // The game the manager connects to for this selection.
        var effectiveKey = AutoTelemetrySource.ResolveGameKey(selection, _gameTelemetryManager.AutoGameKey);

        IsTelemetryEnabled = enabled;
        foreach (var option in Options)
        {
            // Marks exactly the option whose key equals the selection; an unknown key leaves none
            // selected.
            option.IsSelected = option.Key == selection;
        }

        // Off wins over any selection: the card shows off even when a game is chosen.
        if (!enabled)
        {
            Apply(
                ShellStrings.Sidebar_TelemetrySource_Off_Label,
                ShellStrings.Sidebar_TelemetrySource_Off_Detail,
                ShellStrings.Sidebar_TelemetrySource_Off_Short,
                SidebarTelemetryStatus.Off);
            return;
        }

        if (selection == "None")
        {
            Apply(
                ShellStrings.Sidebar_TelemetrySource_None_Label,
                ShellStrings.Sidebar_TelemetrySource_None_Detail,
                ShellStrings.Sidebar_TelemetrySource_None_Short,
                SidebarTelemetryStatus.Idle);
            return;
        }

        if (effectiveKey is null)
        {
            Apply(
                ShellStrings.Sidebar_TelemetrySource_Auto_Label,
                ShellStrings.Sidebar_TelemetrySource_Auto_NoGame,
                ShellStrings.Sidebar_TelemetrySource_Auto_Short,
                SidebarTelemetryStatus.Idle);
            return;
        }

        // Falls back to the raw key when the game has no definition.
        string gameName = GameDefinition.GetByKey(effectiveKey)?.DisplayName ?? effectiveKey;
        string label = selection == "Auto"
            ? string.Format(CultureInfo.CurrentCulture, ShellStrings.Sidebar_TelemetrySource_AutoGame_Format, gameName)
            : gameName;

        // Any state other than Connected or Error shows as waiting.
        var (detail, status) = _gameTelemetryManager.ConnectionState switch
        {
            TelemetryConnectionState.Connected => (ShellStrings.Sidebar_TelemetrySource_Status_Connected, SidebarTelemetryStatus.Connected),
            TelemetryConnectionState.Error => (ShellStrings.Sidebar_TelemetrySource_Status_Error, SidebarTelemetryStatus.Error),
            _ => (ShellStrings.Sidebar_TelemetrySource_Status_Waiting, SidebarTelemetryStatus.Waiting),
        };

        Apply(label, detail, ShortName(effectiveKey), status);
    }

    private void Apply(string label, string detail, string shortLabel, SidebarTelemetryStatus status)
    {
        Label = label;
        Detail = detail;
        ShortLabel = shortLabel;
        Status = status;
    }
}
