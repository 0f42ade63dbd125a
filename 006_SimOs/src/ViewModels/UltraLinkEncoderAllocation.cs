/*
 * Immutable value bundling whether an encoder is enabled with its mode and row counts.
 */
namespace SimOs.ViewModels
{
    internal readonly record struct UltraLinkEncoderAllocation(
        bool IsEnabled,
        int ModeCount,
        int RowCount);
}
