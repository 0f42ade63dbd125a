/*
 * Makes adding a pod reversible: Do appends it to the given collection, and Undo removes it again,
 * leaving the collection as it is if the pod is not found.
 */
using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class AddPodAction : IDesignerAction
{
    private readonly EditablePodPlacement _pod;
    private readonly ObservableCollection<EditablePodPlacement> _pods;

    public AddPodAction(EditablePodPlacement pod, ObservableCollection<EditablePodPlacement> pods)
    {
        _pod = pod;
        _pods = pods;
    }

    public string Label => "Add Pod";

    public void Do()
    {
        _pods.Add(_pod);
    }

    public void Undo()
    {
        _pods.Remove(_pod);
    }
}
