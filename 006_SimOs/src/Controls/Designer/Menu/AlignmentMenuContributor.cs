/*
 * Builds an "_Align" submenu of six registry-backed commands when at least two items are selected,
 * and supplies the static check and geometry step those commands use. Align first checks CanAlign,
 * then passes ApplyAlignment to the designer's ApplyItemMove along with a label built from the
 * edge name. The first selected item is the fixed reference. Every later unlocked item is shifted
 * by the distance between its own edge or center and the matching edge or center of the reference.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes alignment commands (Align Left, Right, Center H, Top, Bottom, Center V)
/// to the context menu when two or more items are selected.
/// </summary>
internal sealed class AlignmentMenuContributor : IContextMenuContributor
{
    /// <summary>
    /// Passed to each command adapter so the submenu items resolve their command ids against this
    /// designer.
    /// </summary>
    private readonly VisualDesignerControl _designer;

    public AlignmentMenuContributor(VisualDesignerControl designer)
    {
        _designer = designer;
    }

    /// <summary>
    /// Order value compared with the other contributors; it sits between locking (400) and
    /// distribution (600).
    /// </summary>
    public int Order => 500;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        // Alignment needs a reference plus at least one other item, so a single selection adds
        // nothing.
        if (context.SelectedItems.Count < 2)
            return;

        var alignMenu = new MenuItem { Header = "_Align" };
        // Each item holds only a command id; what runs on click is decided by the designer's
        // command registry through the adapter.
        AddAlignItem(alignMenu, "Align _Left", "designer.align.left");
        AddAlignItem(alignMenu, "Align _Right", "designer.align.right");
        AddAlignItem(alignMenu, "Align Center _Horizontally", "designer.align.centerHorizontal");
        alignMenu.Items.Add(new Separator());
        AddAlignItem(alignMenu, "Align _Top", "designer.align.top");
        AddAlignItem(alignMenu, "Align _Bottom", "designer.align.bottom");
        AddAlignItem(alignMenu, "Align Center _Vertically", "designer.align.centerVertical");

        items.Add(alignMenu);
    }

    /// <summary>
    /// The first item is the reference and never moves, so its lock state is ignored; e.g. [locked,
    /// unlocked] gives true and [unlocked, locked, locked] gives false.
    /// </summary>
    internal static bool CanAlign(IReadOnlyList<IDesignerItem> selectedItems)
    {
        return selectedItems.Count >= 2
            && selectedItems.Skip(1).Any(item => !item.IsLocked);
    }

    internal static void Align(
        VisualDesignerControl designer,
        IReadOnlyList<IDesignerItem> selectedItems,
        AlignmentEdge edge)
    {
        // Returning early skips ApplyItemMove entirely when no item could move.
        if (!CanAlign(selectedItems))
            return;

        // The alignment runs inside a lambda, so the designer decides when the positions actually
        // change.
        designer.ApplyItemMove(
            selectedItems,
            $"Align {edge}",
            () => ApplyAlignment(selectedItems, edge));
    }

    private void AddAlignItem(MenuItem parent, string header, string commandId)
    {
        var item = new MenuItem
        {
            Header = header,
            Command = new DesignerMenuBuilder.DesignerRegistryCommandAdapter(_designer, commandId),
        };
        parent.Items.Add(item);
    }

    internal static void ApplyAlignment(IReadOnlyList<IDesignerItem> selectedItems, AlignmentEdge edge)
    {
        // Index 0 is the reference, so the caller's ordering of selectedItems decides which item
        // stays put.
        var reference = selectedItems[0];
        double refLeft = GetLeft(reference);
        double refRight = GetRight(reference);
        // Centers are midpoints of opposite edges, e.g. left 10 and right 30 give a center of 20.
        double refCenterX = (refLeft + refRight) / 2;
        double refTop = GetTop(reference);
        double refBottom = GetBottom(reference);
        double refCenterY = (refTop + refBottom) / 2;

        foreach (var item in selectedItems.Skip(1))
        {
            // Locked items keep their position.
            if (item.IsLocked)
                continue;

            // No default branch, so an edge value not listed leaves the item unmoved.
            switch (edge)
            {
                case AlignmentEdge.Left:
                    // Adds the edge gap to the coordinate rather than assigning it; e.g. a
                    // reference left of 10 and an item left of 40 adds -30 to NormalizedX.
                    item.NormalizedX += refLeft - GetLeft(item);
                    break;
                case AlignmentEdge.Right:
                    item.NormalizedX += refRight - GetRight(item);
                    break;
                case AlignmentEdge.CenterH:
                    // Moves the item's midpoint onto the reference midpoint; e.g. reference center
                    // 20, item spanning 50..70 (center 60) adds -40.
                    item.NormalizedX += refCenterX - (GetLeft(item) + GetRight(item)) / 2;
                    break;
                case AlignmentEdge.Top:
                    item.NormalizedY += refTop - GetTop(item);
                    break;
                case AlignmentEdge.Bottom:
                    item.NormalizedY += refBottom - GetBottom(item);
                    break;
                case AlignmentEdge.CenterV:
                    item.NormalizedY += refCenterY - (GetTop(item) + GetBottom(item)) / 2;
                    break;
            }
        }
    }

    private static double GetLeft(IDesignerItem item) => DesignerItemGeometry.Left(item);
    private static double GetRight(IDesignerItem item) => DesignerItemGeometry.Right(item);
    private static double GetTop(IDesignerItem item) => DesignerItemGeometry.Top(item);
    private static double GetBottom(IDesignerItem item) => DesignerItemGeometry.Bottom(item);

    /// <summary>
    /// The name of the chosen value is interpolated into the move label, e.g. "Align CenterH".
    /// </summary>
    internal enum AlignmentEdge
    {
        Left,
        Right,
        CenterH,
        Top,
        Bottom,
        CenterV,
    }
}
