namespace SimOs.Models.Data;

/// <summary>
/// A secondary-button behaviour. <see cref="HoldSteps"/> is the temporal
/// resolution: one step = 0.5 s of continuous hold.
/// </summary>
public sealed record ButtonModeSetting(ButtonMode Mode, byte HoldSteps)
{
    /// <summary>
    /// Duration in seconds that the button must be held continuously.
    /// </summary>
    public double HoldThresholdSeconds => HoldSteps * 0.5;
}
