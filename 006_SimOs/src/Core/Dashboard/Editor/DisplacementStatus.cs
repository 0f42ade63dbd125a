namespace SimOs.Core.Dashboard.Editor;

/// <summary>Whether a component may be displaced by an edit.</summary>
public enum DisplacementStatus
{
    /// <summary>
    /// Blocked components stay put when an edit would otherwise move them.
    /// </summary>
    Displaceable,
    Blocked
}
