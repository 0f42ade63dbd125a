namespace SimOs.ViewModels.Led;

/// <summary>Which LEDs a palette is applied to.</summary>
public enum PaletteApplyTarget
{
    CurrentSelection,
    Group,
    Cluster,
    WholeDevice,
}
