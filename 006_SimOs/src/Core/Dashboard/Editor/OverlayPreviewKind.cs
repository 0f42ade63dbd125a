namespace SimOs.Core.Dashboard.Editor;

/// <summary>The kind of overlay shown in the editor preview.</summary>
public enum OverlayPreviewKind
{
    /// <summary>
    /// Selects which overlay layout the editor preview draws.
    /// </summary>
    SimpleValue,
    BitePoint,
    ClutchMode
}
