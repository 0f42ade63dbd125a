using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels;

/// <summary>
/// One telemetry source in the settings dropdown; the display name can change while the option
/// stays selected.
/// </summary>
public sealed partial class TelemetryApiOption(string key, string displayName) : ObservableObject
{
    public string Key { get; } = key;

    [ObservableProperty]
    public partial string DisplayName { get; set; } = displayName;
}
