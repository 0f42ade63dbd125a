/*
 * Builds a "_Distribute" submenu with horizontal and vertical registry commands when three or more
 * items are selected, and supplies the check and spacing step those commands use. Items are sorted
 * by left or top edge. The first and last items stay fixed, and the inner items are placed so that
 * every pair of neighbours has the same gap. Distribute checks CanDistribute first, then passes
 * ApplyDistribution to the designer's ApplyItemMove with a label for the direction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes distribution commands (Distribute Horizontally / Vertically) to the
/// context menu when three or more items are selected.
/// </summary>
internal sealed class DistributionMenuContributor : IContextMenuContributor
{
    private readonly VisualDesignerControl _designer;

    public DistributionMenuContributor(VisualDesignerControl designer)
    {
        _designer = designer;
    }

    public int Order => 600;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        // With two items there is no inner item to move, so three is the minimum.
        if (context.SelectedItems.Count < 3)
            return;

        var distributeMenu = new MenuItem { Header = "_Distribute" };

        var distributeH = new MenuItem
        {
            Header = "Distribute _Horizontally",
            Command = new DesignerMenuBuilder.DesignerRegistryCommandAdapter(
                _designer, "designer.distribute.horizontal"),
        };
        distributeMenu.Items.Add(distributeH);

        var distributeV = new MenuItem
        {
            Header = "Distribute _Vertically",
            Command = new DesignerMenuBuilder.DesignerRegistryCommandAdapter(
                _designer, "designer.distribute.vertical"),
        };
        distributeMenu.Items.Add(distributeV);

        items.Add(distributeMenu);
    }

    /// <summary>
    /// Sorts the same way ApplyDistribution does, so the two end items excluded here are the ones
    /// that stay fixed there. For example, lefts 0, 50 and 100 with the middle item locked give
    /// false.
    /// </summary>
    internal static bool CanDistribute(IReadOnlyList<IDesignerItem> selectedItems, bool isHorizontal)
    {
        if (selectedItems.Count < 3)
            return false;

        var orderedItems = isHorizontal
            ? selectedItems.OrderBy(GetLeft).ToList()
            : selectedItems.OrderBy(GetTop).ToList();
        // Skip(1).Take(Count - 2) keeps only the inner items, dropping the first and last of the
        // sorted order.
        return orderedItems.Skip(1).Take(orderedItems.Count - 2).Any(item => !item.IsLocked);
    }

    internal static void Distribute(
        VisualDesignerControl designer,
        IReadOnlyList<IDesignerItem> selectedItems,
        bool isHorizontal)
    {
        if (!CanDistribute(selectedItems, isHorizontal))
            return;

        var label = isHorizontal ? "Distribute Horizontally" : "Distribute Vertically";
        designer.ApplyItemMove(selectedItems, label, () => ApplyDistribution(selectedItems, isHorizontal));
    }

    internal static void ApplyDistribution(IReadOnlyList<IDesignerItem> selectedItems, bool isHorizontal)
    {
        var orderedItems = isHorizontal
            ? selectedItems.OrderBy(GetLeft).ToList()
            : selectedItems.OrderBy(GetTop).ToList();
        var lastIndex = orderedItems.Count - 1;
        // The free span runs from the first item's far edge to the last item's near edge.
        var firstEdge = isHorizontal ? GetRight(orderedItems[0]) : GetBottom(orderedItems[0]);
        var lastEdge = isHorizontal ? GetLeft(orderedItems[lastIndex]) : GetTop(orderedItems[lastIndex]);
        var sizeSum = 0.0;
        for (var index = 1; index < lastIndex; index++)
        {
            sizeSum += isHorizontal ? GetWidth(orderedItems[index]) : GetHeight(orderedItems[index]);
        }

        // n items have n-1 gaps, which is lastIndex. Example: first right at 20, last left at 100,
        // inner widths 10 and 10 give (100-20-20)/3 = 20, so the inner lefts become 40 and 70. If
        // the inner sizes exceed the span, the spacing is negative and the items overlap.
        var spacing = (lastEdge - firstEdge - sizeSum) / lastIndex;
        var cursor = firstEdge;
        for (var index = 1; index < lastIndex; index++)
        {
            var item = orderedItems[index];
            var size = isHorizontal ? GetWidth(item) : GetHeight(item);
            var targetStart = cursor + spacing;

            // A locked inner item does not move, but the cursor below still advances from its
            // target start. Later items are therefore spaced as if the locked item had moved.
            if (!item.IsLocked)
            {
                if (isHorizontal)
                {
                    // Shifts by the difference so the item's width is kept.
                    item.NormalizedX += targetStart - GetLeft(item);
                }
                else
                {
                    item.NormalizedY += targetStart - GetTop(item);
                }
            }

            cursor = targetStart + size;
        }
    }

    private static double GetWidth(IDesignerItem item) => DesignerItemGeometry.Width(item);
    private static double GetHeight(IDesignerItem item) => DesignerItemGeometry.Height(item);
    private static double GetLeft(IDesignerItem item) => DesignerItemGeometry.Left(item);
    private static double GetTop(IDesignerItem item) => DesignerItemGeometry.Top(item);
    private static double GetRight(IDesignerItem item) => DesignerItemGeometry.Right(item);
    private static double GetBottom(IDesignerItem item) => DesignerItemGeometry.Bottom(item);
}
