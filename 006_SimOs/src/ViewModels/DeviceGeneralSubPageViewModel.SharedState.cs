using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Installer;
using SimOs.Models.Enums;

namespace SimOs.ViewModels;

/// <summary>
/// State the other pieces of the General tab read and write: the raw clutch ranges, the wheel type
/// being switched to, the device UUID and the companion plugin presence.
/// </summary>
public partial class DeviceGeneralSubPageViewModel
{
    [ObservableProperty]
    public partial double Clutch1Min { get; set; }

    [ObservableProperty]
    public partial double Clutch1Max { get; set; }

    [ObservableProperty]
    public partial double Clutch2Min { get; set; }

    [ObservableProperty]
    public partial double Clutch2Max { get; set; }

    [ObservableProperty]
    public partial WheelType SelectedWheelType { get; set; }

    /// <summary>True from a wheel-type change until the wheel has reconnected with it.</summary>
    [ObservableProperty]
    public partial bool IsWheelTypeChangePending { get; set; }

    [ObservableProperty]
    public partial string DeviceUuid { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInstallCompanionPluginButton))]
    [NotifyPropertyChangedFor(nameof(CompanionPluginStatusText))]
    public partial AtsrPluginPresence CompanionPluginPresence { get; set; }

    /// <summary>The clutch modes offered in the mode selector.</summary>
    public IReadOnlyList<ClutchMode> AvailableClutchModes { get; } =
        Enum.GetValues<ClutchMode>().Where(mode => mode != ClutchMode.Unknown).ToArray();
}
