namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Outcome of an <c>irsdkLog360Hz</c> change: whether it succeeded, and a message.
/// </summary>
public record IRacingLog360HzResult(bool Success, string Message);
