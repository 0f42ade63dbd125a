namespace SimOs.ViewModels.Led;

/// <summary>Whether the per-LED grid paints every LED of a group at once or one LED at a time.</summary>
public enum PerLedMode
{
    All,
    Individual,
}
