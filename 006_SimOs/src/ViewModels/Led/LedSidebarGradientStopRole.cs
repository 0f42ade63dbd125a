namespace SimOs.ViewModels.Led;

/// <summary>Where a stop sits in the sidebar's three-stop gradient.</summary>
public enum LedSidebarGradientStopRole
{
    Start,
    Middle,
    End,
}
