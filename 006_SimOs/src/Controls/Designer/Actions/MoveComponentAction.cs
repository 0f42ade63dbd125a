/*
 * Records a grid move as the component's old and new column/row pairs. Do writes the new cell and
 * Undo writes the old one. The values are fixed at construction and never read back from the
 * component.
 */
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class MoveComponentAction : IDesignerAction
{
    private readonly EditableComponentDefinition _component;
    private readonly int _oldColumn;
    private readonly int _oldRow;
    private readonly int _newColumn;
    private readonly int _newRow;

    public MoveComponentAction(EditableComponentDefinition component, int oldColumn, int oldRow, int newColumn, int newRow)
    {
        _component = component;
        _oldColumn = oldColumn;
        _oldRow = oldRow;
        _newColumn = newColumn;
        _newRow = newRow;
    }

    public string Label => "Move Component";

    public void Do()
    {
        _component.Column = _newColumn;
        _component.Row = _newRow;
    }

    public void Undo()
    {
        _component.Column = _oldColumn;
        _component.Row = _oldRow;
    }
}
