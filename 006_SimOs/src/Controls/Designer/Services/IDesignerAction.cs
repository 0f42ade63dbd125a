namespace SimOs.Controls.Designer.Services;

/// <summary>
/// Command pattern for designer operations. Each action must be reversible.
/// </summary>
public interface IDesignerAction
{
    /// <summary>Apply this action to the designer state.</summary>
    void Do();

    /// <summary>Reverse this action, restoring previous state.</summary>
    void Undo();

    /// <summary>Human-readable label for debugging and history display.</summary>
    string Label { get; }
}
