/*
 * Holds the clutch stop readings, output range, ADC channel and two learned-state flags as one
 * immutable record.
 */
namespace SimOs.Shared.Devices;

public sealed record ClutchStopHealth(
    int Released,
    int Pressed,
    int OutputStart,
    int OutputFull,
    int AdcChannel,
    bool Learned,
    bool DirectionKnown);
