namespace SimOs.ViewModels.Led;

/// <summary>Whether painting changes only the shown phase or every phase of a rule.</summary>
public enum LedPaintingPhaseScope
{
    ThisPhase,
    AllPhases,
    SelectedPhase,
}
