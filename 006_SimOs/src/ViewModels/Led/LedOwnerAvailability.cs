namespace SimOs.ViewModels.Led;

/// <summary>Whether a rule can own painted LEDs, and if not, why.</summary>
public enum LedOwnerAvailability
{
    Available,
    NoOwner,
    Managed,
    Unsupported,
    IncompatibleState,
    MapUnavailable,
    NotIndividualLeds,
}
