namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// How a pod is drawn at design time relative to the current selection.
/// </summary>
internal enum DesignPodTreatment
{
    /// <summary>
    /// None draws the pod normally.
    /// </summary>
    None,
    Dimmed,
    Ghosted,
}

/// <summary>
/// Classification mode for dirty-rendering overlay diagnostics.
/// </summary>
public enum DirtyOverlayMode
{
    /// <summary>
    /// Off disables the dirty-rendering overlay diagnostics.
    /// </summary>
    Off = 0,

    User = 1,

    Real = 2,
}
