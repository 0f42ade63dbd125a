/*
 * Carries one analog button's neutral value, maximum travel, capture flag and pressed state.
 */
namespace SimOs.Shared.Devices;

public sealed record AnalogButtonHealth(
    int Neutral,
    int MaximumTravel,
    bool NeutralCaptured,
    bool Pressed);
