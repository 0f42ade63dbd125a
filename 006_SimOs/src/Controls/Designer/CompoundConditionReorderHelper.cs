/*
 * Decides whether a dragged condition can be reordered onto a target inside one compound
 * condition, returning both positions in the compound's Conditions list. A drop is refused, with
 * both indices -1, when any argument is null, when the item is dropped on itself, or when either
 * item is missing from that list.
 */
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer;

/// <summary>
/// Pure logic for compound-condition reordering.
/// </summary>
public static class CompoundConditionReorderHelper
{
    /// <summary>
    /// Resolves a drag-reorder so only condition members within the compound reorder.
    /// </summary>
    public readonly record struct ReorderResult(bool CanReorder, int SourceIndex, int TargetIndex);

    public static ReorderResult GetReorderAction(
        EditableConditionExpression draggedItem,
        EditableConditionExpression targetItem,
        EditableCompoundCondition condition)
    {
        if (condition == null || draggedItem == null || targetItem == null || draggedItem == targetItem)
        {
            return new ReorderResult(false, -1, -1);
        }

        var sourceIndex = condition.Conditions.IndexOf(draggedItem);
        var targetIndex = condition.Conditions.IndexOf(targetItem);

        // IndexOf gives -1 for an item from another compound, so a drag between compounds is
        // refused rather than treated as a move.
        if (sourceIndex < 0 || targetIndex < 0)
        {
            return new ReorderResult(false, -1, -1);
        }

        return new ReorderResult(true, sourceIndex, targetIndex);
    }
}
