using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

/// <summary>
/// Undoable removal of a pod that remembers a caller-supplied index for reinsertion.
/// </summary>
public sealed class RemovePodAction : IDesignerAction
{
    private readonly EditablePodPlacement _pod;
    private readonly ObservableCollection<EditablePodPlacement> _pods;
    private readonly int _index;
    private bool _wasRemoved;

    public RemovePodAction(EditablePodPlacement pod, ObservableCollection<EditablePodPlacement> pods, int index)
    {
        _pod = pod;
        _pods = pods;
        _index = index;
    }

    public string Label => "Remove Pod";

    public void Do()
    {
        _wasRemoved = _pods.Remove(_pod);
    }

    public void Undo()
    {
        // If Remove returned false in Do, there is nothing to restore.
        if (!_wasRemoved) return;
        // Any index in 0..Count is valid for Insert. For example, index 4 with only 2 pods left is
        // out of range, so the pod is appended instead.
        if (_index >= 0 && _index <= _pods.Count)
            _pods.Insert(_index, _pod);
        else
            _pods.Add(_pod);
    }
}
