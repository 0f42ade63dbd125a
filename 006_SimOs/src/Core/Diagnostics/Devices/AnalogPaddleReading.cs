using SimOs.Models.Data;
using SimOs.Shared.Devices;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// One analogue paddle: its role, the button and analogue channel it is wired to, the Hall
/// sensor's reading, and the health of that button.
/// </summary>
public sealed record AnalogPaddleReading(
    AnalogButtonRole Role,
    int Button,
    int AdcChannel,
    StillnessReading Hall,
    AnalogButtonHealth? Wheel = null);
