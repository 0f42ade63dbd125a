/*
 * Makes appending a component reversible: Do adds the stored component to the end of the
 * collection, and Undo takes it out again by reference.
 */
using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class AddComponentAction : IDesignerAction
{
    private readonly EditableComponentDefinition _component;
    private readonly ObservableCollection<EditableComponentDefinition> _components;

    public AddComponentAction(EditableComponentDefinition component, ObservableCollection<EditableComponentDefinition> components)
    {
        _component = component;
        _components = components;
    }

    public string Label => "Add Component";

    public void Do()
    {
        _components.Add(_component);
    }

    public void Undo()
    {
        // Collection.Remove drops the first matching element, and it leaves the collection
        // unchanged if the component is already gone.
        _components.Remove(_component);
    }
}
