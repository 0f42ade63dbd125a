/*
 * Exception carrying the encoder index and mode position whose UltraLink appearance changed after
 * it was loaded.
 */
namespace SimOs.Core.Led.Encoders;

public sealed class UltraLinkAppearanceConflictException : Exception
{
    public UltraLinkAppearanceConflictException() { }
    public UltraLinkAppearanceConflictException(string message) : base(message) { }
    public UltraLinkAppearanceConflictException(string message, Exception innerException)
        : base(message, innerException) { }
    public UltraLinkAppearanceConflictException(int encoderIndex, int modePosition)
        : base($"UltraLink appearance for encoder {encoderIndex} mode {modePosition} changed since it was loaded.")
    {
        EncoderIndex = encoderIndex;
        ModePosition = modePosition;
    }

    /// <summary>
    /// Both values stay -1 unless the constructor taking an encoder and a mode is used.
    /// </summary>
    public int EncoderIndex { get; } = -1;
    public int ModePosition { get; } = -1;
}
