namespace SimOs.ViewModels.Led;

/// <summary>How an UltraLink segment looks while its encoder mode is shown.</summary>
public enum UltraLinkAppearanceKind
{
    Unavailable,
    Transparent,
    Black,
    Solid,
    Flash,
    Pulse,
}
