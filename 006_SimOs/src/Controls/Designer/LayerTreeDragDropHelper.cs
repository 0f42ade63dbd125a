using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer;

/// <summary>
/// Helper class that encapsulates drag-drop logic for the Layer Tree TreeView.
/// </summary>
public static class LayerTreeDragDropHelper
{
    /// <summary>
    /// Represents the type of drop action that should be executed.
    /// </summary>
    public enum DropAction
    {
        /// <summary>No drop action allowed.</summary>
        None,

        /// <summary>Reorder a layer (move it within or between levels).</summary>
        ReorderLayer,

        /// <summary>Move a pod from one layer to another.</summary>
        MovePodToLayer
    }

    /// <summary>
    /// Result of a drop evaluation containing the action and indices (if applicable).
    /// </summary>
    public record DropResult(DropAction Action, int SourceIndex = -1, int TargetIndex = -1);

    /// <summary>
    /// Determines what drop action should occur when dragging an item to a target.
    /// </summary>
    /// <param name="draggedItem">The item being dragged (EditableScreenLayer or EditablePodPlacement).</param>
    /// <param name="targetItem">The item being hovered over (EditableScreenLayer or EditablePodPlacement).</param>
    /// <param name="layers">The collection of all layers for index calculation.</param>
    /// <returns>A DropResult with the appropriate action and indices.</returns>
    public static DropResult GetDropAction(
        object? draggedItem,
        object? targetItem,
        ObservableCollection<EditableScreenLayer>? layers)
    {
        // Any missing input means no drop, which also covers drags whose data was not placed under
        // the typeof(object) key.
        if (draggedItem == null || targetItem == null || layers == null)
        {
            return new DropResult(DropAction.None);
        }

        // Dragging a layer TO a layer = reorder
        if (draggedItem is EditableScreenLayer draggedLayer)
        {
            if (targetItem is EditableScreenLayer targetLayer)
            {
                if (ReferenceEquals(draggedLayer, targetLayer))
                {
                    return new DropResult(DropAction.None);
                }

                // Both indices come from the top-level Layers collection only; a layer that is not
                // a direct member returns -1 and the drop is refused.
                var sourceIndex = layers.IndexOf(draggedLayer);
                var targetIndex = layers.IndexOf(targetLayer);

                if (sourceIndex < 0 || targetIndex < 0)
                {
                    return new DropResult(DropAction.None);
                }

                return new DropResult(DropAction.ReorderLayer, sourceIndex, targetIndex);
            }
        }

        // Dragging a pod TO a layer = move pod to different layer
        if (draggedItem is EditablePodPlacement draggedPod)
        {
            if (targetItem is EditableScreenLayer targetLayer)
            {
                // Find the source layer that contains this pod
                EditableScreenLayer? sourceLayer = null;
                // The first layer whose Pods contains the pod is taken as its source layer; a pod
                // not found in any layer cannot be moved.
                foreach (var layer in layers)
                {
                    if (layer.Pods.Contains(draggedPod))
                    {
                        sourceLayer = layer;
                        break;
                    }
                }

                // Dropping a pod on its own layer is refused, so MovePodToLayer always means a
                // real change of layer.
                if (sourceLayer == null || ReferenceEquals(sourceLayer, targetLayer))
                {
                    return new DropResult(DropAction.None);
                }

                // No indices apply to a pod move; the behavior passes the pod and the target layer
                // to the command instead.
                return new DropResult(DropAction.MovePodToLayer, -1, -1);
            }
        }

        // Every other pairing gives None, including dropping onto a pod or dragging a layer onto a
        // pod.
        return new DropResult(DropAction.None);
    }
}
