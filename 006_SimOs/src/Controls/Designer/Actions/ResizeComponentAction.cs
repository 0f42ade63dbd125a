/*
 * Undoable change of a component's column and row span. The caller supplies both the old and new
 * spans; Do writes the new pair and Undo the old pair.
 */
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class ResizeComponentAction : IDesignerAction
{
    private readonly EditableComponentDefinition _component;
    private readonly int _oldColumnSpan;
    private readonly int _oldRowSpan;
    private readonly int _newColumnSpan;
    private readonly int _newRowSpan;

    public ResizeComponentAction(EditableComponentDefinition component, int oldColumnSpan, int oldRowSpan, int newColumnSpan, int newRowSpan)
    {
        _component = component;
        _oldColumnSpan = oldColumnSpan;
        _oldRowSpan = oldRowSpan;
        _newColumnSpan = newColumnSpan;
        _newRowSpan = newRowSpan;
    }

    public string Label => "Resize Component";

    public void Do()
    {
        // Spans are assigned as given: nothing here clamps them to the grid or requires them to be
        // at least one.
        _component.ColumnSpan = _newColumnSpan;
        _component.RowSpan = _newRowSpan;
    }

    public void Undo()
    {
        _component.ColumnSpan = _oldColumnSpan;
        _component.RowSpan = _oldRowSpan;
    }
}
