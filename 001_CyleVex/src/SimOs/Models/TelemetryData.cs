using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Models;

/// <summary>
/// Telemetry data source used for manual overrides and loop playback capture.
/// </summary>
public sealed partial class TelemetryData : ObservableObject
{
    // Bundle property for clean GaugeContext initialization
    public ConsumableSet Consumables => new(
        FuelConsumable: FuelConsumable,
        EnergyConsumable: EnergyConsumable,
        TireConsumable: TireConsumable,
        VirtualEnergyConsumable: VirtualEnergyConsumable);
}
