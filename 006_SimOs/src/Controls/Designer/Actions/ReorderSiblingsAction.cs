using System.Collections.ObjectModel;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

/// <summary>
/// Undoable bring-to-front / send-to-back / step reorder for an editor item model.
///
/// This snapshots the full order and every item's z-index before and after the reorder,
/// then restores both wholesale on undo/redo — the same shape <c>EditThemeAction</c>
/// takes with its theme snapshot.
/// </summary>
public sealed class ReorderSiblingsAction<T> : IDesignerAction
{
    private readonly ObservableCollection<T> _items;
    private readonly T[] _orderBefore;
    private readonly int[] _zBefore;
    private readonly T[] _orderAfter;
    private readonly int[] _zAfter;
    private readonly Action<T, int> _setZIndex;
    private readonly Action? _applied;

    /// <summary>applied: invoked after each restore; may be null.</summary>
    public ReorderSiblingsAction(
        ObservableCollection<T> items,
        T[] orderBefore,
        int[] zBefore,
        T[] orderAfter,
        int[] zAfter,
        Action<T, int> setZIndex,
        Action? applied,
        string label)
    {
        _items = items;
        _orderBefore = orderBefore;
        _zBefore = zBefore;
        _orderAfter = orderAfter;
        _zAfter = zAfter;
        _setZIndex = setZIndex;
        _applied = applied;
        Label = label;
    }

    public string Label { get; }

    public void Do() => Apply(_orderAfter, _zAfter);

    public void Undo() => Apply(_orderBefore, _zBefore);

    /// <summary>
    /// Walking target positions in order means each Move puts order[i] at slot i. For order [C,A,B]
    /// over [A,B,C], C moves from 2 to 0, then A and B are already in place.
    /// </summary>
    private void Apply(T[] order, int[] zIndexes)
    {
        for (var i = 0; i < order.Length; i++)
        {
            var currentIndex = _items.IndexOf(order[i]);
            // Items no longer in the collection are skipped for moving but still get their z-index
            // set.
            if (currentIndex >= 0 && currentIndex != i)
                _items.Move(currentIndex, i);
            // zIndexes must be at least as long as order, or this throws.
            _setZIndex(order[i], zIndexes[i]);
        }

        // Runs once after the whole pass, not per item.
        _applied?.Invoke();
    }
}
