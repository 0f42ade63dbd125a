/*
 * Keeps a pod's previous and target grid cell as integers captured by the caller. Do assigns the
 * target column and row and Undo assigns the previous pair, with no check on either value.
 */
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class MovePodAction : IDesignerAction
{
    private readonly EditablePodPlacement _pod;
    private readonly int _oldColumn;
    private readonly int _oldRow;
    private readonly int _newColumn;
    private readonly int _newRow;

    public MovePodAction(EditablePodPlacement pod, int oldColumn, int oldRow, int newColumn, int newRow)
    {
        _pod = pod;
        _oldColumn = oldColumn;
        _oldRow = oldRow;
        _newColumn = newColumn;
        _newRow = newRow;
    }

    public string Label => "Move Pod";

    public void Do()
    {
        _pod.Column = _newColumn;
        _pod.Row = _newRow;
    }

    public void Undo()
    {
        _pod.Column = _oldColumn;
        _pod.Row = _oldRow;
    }
}
