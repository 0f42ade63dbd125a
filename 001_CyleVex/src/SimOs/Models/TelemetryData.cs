using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Models;

/// <summary>
/// Telemetry data source used for manual overrides and loop playback capture.
/// </summary>
public sealed partial class TelemetryData : ObservableObject
{
    // Bundle property for clean GaugeContext initialization
    public ConsumableSet Consumables => new(
        fuel: FuelConsumable,
        energy: EnergyConsumable,
        tire: TireConsumable,
        virtualEnergy: VirtualEnergyConsumable);

    [ObservableProperty]
    public partial ConsumableState? FuelConsumable { get; set; }

    [ObservableProperty]
    public partial ConsumableState? EnergyConsumable { get; set; }

    [ObservableProperty]
    public partial ConsumableState? TireConsumable { get; set; }

    [ObservableProperty]
    public partial ConsumableState? VirtualEnergyConsumable { get; set; }
}
