namespace SimOs.Controls.Designer;

/// <summary>Display mode for the designer dimension overlay.</summary>
public enum DimensionDisplayMode
{
    /// <summary>Inline label only (minimal, low contrast).</summary>
    Minimal,

    /// <summary>Inline label + leader lines + arrowhead (blueprint style).</summary>
    Blueprint,
}
