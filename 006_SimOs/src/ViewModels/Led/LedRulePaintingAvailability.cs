namespace SimOs.ViewModels.Led;

/// <summary>
/// Whether per-LED painting is offered in the LED workspace.
/// </summary>
public static class LedRulePaintingAvailability
{
    public static bool IsAvailable => true;
}
