namespace SimOs.Core.Diagnostics.Devices;

/// <summary>One value from a check's recent window: a gauge's current counts, a device's
/// IMU magnitudes, a flag. The chart treats every series the same way, without caring what a
/// value measures.</summary>
/// <param name="Value">The reading: counts, or a vector magnitude.</param>
/// <param name="IsFlagged">The sample carries the watched state, so the chart can mark it
/// as a fault rather than as quiet traffic.</param>
public readonly record struct DiagnosticSample(double Value, bool IsFlagged = false);
