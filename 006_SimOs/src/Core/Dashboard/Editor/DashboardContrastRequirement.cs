namespace SimOs.Core.Dashboard.Editor;

/// <summary>The contrast requirement a dashboard color pairing is checked against.</summary>
public enum DashboardContrastRequirement
{
    /// <summary>
    /// Text pairings are checked against the text requirement, everything else against the non-text
    /// one.
    /// </summary>
    Text,
    NonText
}
