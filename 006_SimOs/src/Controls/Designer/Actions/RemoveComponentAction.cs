/*
 * Removes a component from its collection reversibly and reinserts it on Undo at the position the
 * caller passed in.
 */
using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class RemoveComponentAction : IDesignerAction
{
    private readonly EditableComponentDefinition _component;
    private readonly ObservableCollection<EditableComponentDefinition> _components;
    private readonly int _index;
    private bool _wasRemoved;

    public RemoveComponentAction(EditableComponentDefinition component, ObservableCollection<EditableComponentDefinition> components, int index)
    {
        _component = component;
        _components = components;
        _index = index;
    }

    public string Label => "Remove Component";

    public void Do()
    {
        _wasRemoved = _components.Remove(_component);
    }

    public void Undo()
    {
        // _wasRemoved keeps Undo from inserting a component that Do did not find.
        if (!_wasRemoved) return;
        // An index equal to Count is allowed because Insert at Count appends. An index outside
        // 0..Count, such as 5 with 3 items, falls back to Add at the end.
        if (_index >= 0 && _index <= _components.Count)
            _components.Insert(_index, _component);
        else
            _components.Add(_component);
    }
}
