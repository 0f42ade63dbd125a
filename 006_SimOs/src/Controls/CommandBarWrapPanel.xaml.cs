/*
 * Hides command bar separators that land at a row edge after wrapping: once the base panel has
 * arranged its children, each visible separator stays opaque only if the visible children on both
 * sides share its row.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SimOs.Controls;

public class CommandBarWrapPanel : WrapPanel
{
    protected override Size ArrangeOverride(Size finalSize)
    {
        var arrangedSize = base.ArrangeOverride(finalSize);

        if (TryFindResource("CommandBarSeparatorStyle") is not Style separatorStyle)
        {
            return arrangedSize;
        }

        var visibleChildren = InternalChildren
            .OfType<FrameworkElement>()
            .Where(child => child.Visibility == Visibility.Visible)
            .ToList();

        for (var index = 0; index < visibleChildren.Count; index++)
        {
            var child = visibleChildren[index];
            // Matched by reference to the resource instance, so children with any other style are
            // skipped.
            if (!ReferenceEquals(child.Style, separatorStyle))
            {
                continue;
            }

            var rowY = LayoutInformation.GetLayoutSlot(child).Y;
            var hasSiblingBefore = index > 0 && LayoutInformation.GetLayoutSlot(visibleChildren[index - 1]).Y == rowY;
            var hasSiblingAfter = index < visibleChildren.Count - 1 &&
                                  LayoutInformation.GetLayoutSlot(visibleChildren[index + 1]).Y == rowY;

            // Opacity keeps the separator's slot, so hiding it cannot change the wrapping. For A,
            // separator, B with B wrapped to the next row, the separator gets opacity 0.
            child.SetCurrentValue(OpacityProperty, hasSiblingBefore && hasSiblingAfter ? 1d : 0d);
        }

        return arrangedSize;
    }
}
