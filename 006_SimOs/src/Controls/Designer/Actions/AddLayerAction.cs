/*
 * Layer-level designer edits, each packaged as a Do/Undo pair with a label. Structural changes
 * (add, remove, reorder, moving a pod between layers) work on ObservableCollections passed in by
 * the caller. Property changes (name, visibility, z-order) are made inside the layer's
 * SuppressRecording scope. Remove and move-to-layer re-read the item's position each time Do runs,
 * so Undo puts it back where it actually was.
 */
using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class AddLayerAction : IDesignerAction
{
    private readonly EditableScreenLayer _layer;
    private readonly ObservableCollection<EditableScreenLayer> _layers;

    public AddLayerAction(EditableScreenLayer layer, ObservableCollection<EditableScreenLayer> layers)
    {
        _layer = layer;
        _layers = layers;
    }

    /// <summary>
    /// The label reads the layer's current Name each time it is requested, so a later rename
    /// changes how this action is labelled.
    /// </summary>
    public string Label => $"Add Layer \"{_layer.Name}\"";

    public void Do()
    {
        _layers.Add(_layer);
    }

    public void Undo()
    {
        _layers.Remove(_layer);
    }
}

public sealed class RemoveLayerAction : IDesignerAction
{
    private readonly EditableScreenLayer _layer;
    private readonly ObservableCollection<EditableScreenLayer> _layers;
    /// <summary>
    /// Not readonly: every Do replaces the constructor's lookup, and Undo reinserts at that latest
    /// value.
    /// </summary>
    private int _index;

    public RemoveLayerAction(EditableScreenLayer layer, ObservableCollection<EditableScreenLayer> layers)
    {
        _layer = layer;
        _layers = layers;
        _index = layers.IndexOf(layer);
    }

    public string Label => $"Remove Layer \"{_layer.Name}\"";

    public void Do()
    {
        _index = _layers.IndexOf(_layer);
        // A layer that is no longer in the collection yields -1, so both Do and the following Undo
        // do nothing.
        if (_index >= 0)
            _layers.RemoveAt(_index);
    }

    public void Undo()
    {
        if (_index >= 0)
            _layers.Insert(_index, _layer);
    }
}

public sealed class RenameLayerAction : IDesignerAction
{
    private readonly EditableScreenLayer _layer;
    private readonly string _oldName;
    private readonly string _newName;

    public RenameLayerAction(EditableScreenLayer layer, string oldName, string newName)
    {
        _layer = layer;
        _oldName = oldName;
        _newName = newName;
    }

    public string Label => $"Rename Layer \"{_oldName}\" → \"{_newName}\"";

    public void Do()
    {
        // The new name is assigned inside the scope returned by SuppressRecording, which is
        // disposed as soon as the assignment finishes.
        using (_layer.SuppressRecording())
            _layer.Name = _newName;
    }

    public void Undo()
    {
        using (_layer.SuppressRecording())
            _layer.Name = _oldName;
    }
}

public sealed class ToggleLayerVisibilityAction : IDesignerAction
{
    private readonly EditableScreenLayer _layer;
    private readonly bool _oldValue;
    private readonly bool _newValue;

    public ToggleLayerVisibilityAction(EditableScreenLayer layer, bool oldValue, bool newValue)
    {
        _layer = layer;
        _oldValue = oldValue;
        _newValue = newValue;
    }

    /// <summary>
    /// For example, newValue true gives Show Layer "Name" and false gives Hide Layer "Name".
    /// </summary>
    public string Label => (_newValue ? "Show" : "Hide") + $" Layer \"{_layer.Name}\"";

    public void Do()
    {
        using (_layer.SuppressRecording())
            _layer.IsVisible = _newValue;
    }

    public void Undo()
    {
        using (_layer.SuppressRecording())
            _layer.IsVisible = _oldValue;
    }
}

public sealed class ReorderLayerAction : IDesignerAction
{
    private readonly ObservableCollection<EditableScreenLayer> _layers;
    private readonly int _oldIndex;
    private readonly int _newIndex;

    public ReorderLayerAction(ObservableCollection<EditableScreenLayer> layers, int oldIndex, int newIndex)
    {
        _layers = layers;
        _oldIndex = oldIndex;
        _newIndex = newIndex;
    }

    public string Label => "Reorder Layer";

    public void Do()
    {
        // For example, layers [A, B, C] with old 0 and new 2 become [B, C, A]; Undo moves index 2
        // back to 0, giving [A, B, C].
        _layers.Move(_oldIndex, _newIndex);
        SyncZOrders();
    }

    public void Undo()
    {
        _layers.Move(_newIndex, _oldIndex);
        SyncZOrders();
    }

    /// <summary>
    /// Sets each layer's ZOrder to its list position, so [B, C, A] becomes 0, 1, 2; after either
    /// direction, z-order matches collection order.
    /// </summary>
    private void SyncZOrders()
    {
        for (var i = 0; i < _layers.Count; i++)
        {
            var layer = _layers[i];
            using (layer.SuppressRecording())
                layer.ZOrder = i;
        }
    }
}

public sealed class MovePodToLayerAction : IDesignerAction
{
    private readonly EditablePodPlacement _pod;
    private readonly EditableScreenLayer _sourceLayer;
    private readonly EditableScreenLayer _targetLayer;
    private int _sourceIndex;
    /// <summary>
    /// Do sets this from the result of Remove. If the pod was not in the source layer, nothing is
    /// added to the target and Undo returns early.
    /// </summary>
    private bool _wasMoved;

    public MovePodToLayerAction(
        EditablePodPlacement pod,
        EditableScreenLayer sourceLayer,
        EditableScreenLayer targetLayer)
    {
        _pod = pod;
        _sourceLayer = sourceLayer;
        _targetLayer = targetLayer;
        _sourceIndex = sourceLayer.Pods.IndexOf(pod);
    }

    public string Label => $"Move \"{((IDesignerItem)_pod).DisplayName}\" to \"{_targetLayer.Name}\"";

    public void Do()
    {
        _sourceIndex = _sourceLayer.Pods.IndexOf(_pod);
        _wasMoved = _sourceLayer.Pods.Remove(_pod);
        if (_wasMoved)
            _targetLayer.Pods.Add(_pod);
    }

    public void Undo()
    {
        if (!_wasMoved)
            return;
        _targetLayer.Pods.Remove(_pod);
        // Reinsertion uses the index captured just before removal, so the pod returns to its
        // original slot rather than the end.
        if (_sourceIndex >= 0)
            _sourceLayer.Pods.Insert(_sourceIndex, _pod);
    }
}
