/*
 * Holds a pod's span before and after a resize and writes one pair or the other onto the pod.
 */
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class ResizePodAction : IDesignerAction
{
    private readonly EditablePodPlacement _pod;
    private readonly int _oldColumnSpan;
    private readonly int _oldRowSpan;
    private readonly int _newColumnSpan;
    private readonly int _newRowSpan;

    public ResizePodAction(EditablePodPlacement pod, int oldColumnSpan, int oldRowSpan, int newColumnSpan, int newRowSpan)
    {
        _pod = pod;
        _oldColumnSpan = oldColumnSpan;
        _oldRowSpan = oldRowSpan;
        _newColumnSpan = newColumnSpan;
        _newRowSpan = newRowSpan;
    }

    public string Label => "Resize Pod";

    public void Do()
    {
        // ColumnSpan is set before RowSpan, and both take the stored values as given without
        // checking their range.
        _pod.ColumnSpan = _newColumnSpan;
        _pod.RowSpan = _newRowSpan;
    }

    public void Undo()
    {
        _pod.ColumnSpan = _oldColumnSpan;
        _pod.RowSpan = _oldRowSpan;
    }
}
