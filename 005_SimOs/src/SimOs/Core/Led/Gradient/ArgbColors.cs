/*
 * Shared named colors, created once when the class is first used and exposed as get-only static
 * properties; all are fully opaque except Transparent.
 */
namespace SimOs.Core.Led.Gradient;

public static class ArgbColors
{
    /// <summary>
    /// Alpha is 0 but the color channels are white, so this packs to 0x00FFFFFF rather than 0 and
    /// is not equal to default(ArgbColor).
    /// </summary>
    public static ArgbColor Transparent { get; } = new(0, 255, 255, 255);
    public static ArgbColor Black { get; } = new(255, 0, 0, 0);
    public static ArgbColor White { get; } = new(255, 255, 255, 255);
    public static ArgbColor Gray { get; } = new(255, 128, 128, 128);
    public static ArgbColor Lime { get; } = new(255, 0, 255, 0);
    public static ArgbColor Magenta { get; } = new(255, 255, 0, 255);
    public static ArgbColor Orange { get; } = new(255, 255, 165, 0);
    public static ArgbColor Red { get; } = new(255, 255, 0, 0);
    public static ArgbColor Yellow { get; } = new(255, 255, 255, 0);
    public static ArgbColor DodgerBlue { get; } = new(255, 30, 144, 255);
}
