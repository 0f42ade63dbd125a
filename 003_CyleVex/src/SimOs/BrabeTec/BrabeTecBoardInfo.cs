/*
 * Immutable description of one board, including its optional LED count.
 */
namespace SimOs.BrabeTec;

public sealed record BrabeTecBoardInfo(
    string PortName,
    string FirmwareVersion,
    int? LedCount);
