namespace SimOs.Models.Data;

/// <summary>
/// The firmware-reported control layout: which button
/// each physical control triggers.
/// </summary>
public sealed record FunkySwitchLayout(int RotateButton, int PushButton);
