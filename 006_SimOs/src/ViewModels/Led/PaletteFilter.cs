namespace SimOs.ViewModels.Led;

/// <summary>Which palettes the palette manager lists.</summary>
public enum PaletteFilter
{
    All,
    BuiltIn,
    Mine,
}
