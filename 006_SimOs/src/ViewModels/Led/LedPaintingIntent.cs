namespace SimOs.ViewModels.Led;

/// <summary>What a paint stroke puts on the LEDs.</summary>
public enum LedPaintingIntent
{
    Color,
    EffectColor,
    Black,
    Transparent,
    Remove,
}
