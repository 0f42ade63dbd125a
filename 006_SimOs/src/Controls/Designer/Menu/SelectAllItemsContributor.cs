/*
 * Builds a Select submenu listing the registered designer items, nested into submenus by each
 * item's slash-separated group path. Clicking a leaf selects that item alone. At most fifty leaves
 * are added; after that a disabled More... entry ends the list. A click looks its item up again by
 * id instead of using the object captured when the menu was built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SimOs.Controls.Designer;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes a "Select" submenu populated with all registered designer items.
/// Each leaf item, when clicked, selects that item on the canvas.
/// Shows at most <see cref="MaxItems"/> leaf items; if more exist, a disabled "More..." leaf is added at the end.
/// </summary>
internal sealed class SelectAllItemsContributor : IContextMenuContributor
{
    /// <summary>
    /// Limit on leaves only; the group submenus created along the way are not counted.
    /// </summary>
    private const int MaxItems = 50;

    private readonly VisualDesignerControl _designer;

    public SelectAllItemsContributor(VisualDesignerControl designer)
    {
        _designer = designer;
    }

    public int Order => 200;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        // Item1 of each registered pair is the designer item. With nothing registered, no submenu
        // is added.
        var allItems = _designer.GetRegisteredItems().Select(p => p.Item1).ToList();
        if (allItems.Count == 0)
            return;

        var selectSubmenu = new MenuItem { Header = "_Select" };

        var leafCount = 0;
        foreach (var designerItem in allItems)
        {
            // The check runs before a leaf is added, so More... appears only when a 51st item
            // exists; exactly 50 items give no More entry. It is added to the top Select submenu,
            // not inside a group.
            if (leafCount >= MaxItems)
            {
                selectSubmenu.Items.Add(new MenuItem
                {
                    Header = "More...",
                    IsEnabled = false,
                });
                break;
            }

            var parentMenu = GetOrCreateGroup(selectSubmenu, designerItem.GroupPath);
            var leaf = new MenuItem
            {
                Header = designerItem.DisplayName,
            };
            // Only the id is captured for the lookup at click time.
            var capturedId = designerItem.Id;
            leaf.Click += (_, _) =>
            {
                // Looking the item up again means a leaf for an item unregistered since the menu
                // opened does nothing. With duplicate ids, the first match wins.
                var target = _designer.GetRegisteredItems().Select(p => p.Item1).FirstOrDefault(i => i.Id == capturedId);
                if (target is not null)
                    _designer.Select(target, additive: false);
            };
            parentMenu.Items.Add(leaf);
            leafCount++;
        }

        items.Add(selectSubmenu);
    }

    /// <summary>
    /// Walks the path one segment at a time, reusing a child whose string Header matches exactly
    /// (ordinal, so case-sensitive) and creating one otherwise. A null or empty path returns the
    /// root. Leading, trailing and doubled slashes produce empty segments that are dropped, so
    /// "A//B/" yields A then B.
    /// </summary>
    private static MenuItem GetOrCreateGroup(MenuItem root, string groupPath)
    {
        if (string.IsNullOrEmpty(groupPath))
            return root;

        var segments = groupPath.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
        var current = root;

        foreach (var segment in segments)
        {
            MenuItem? child = null;
            foreach (var obj in current.Items)
            {
                // Non-MenuItem entries such as separators are skipped during the search.
                if (obj is not MenuItem mi)
                    continue;
                if (string.Equals(mi.Header as string, segment, System.StringComparison.Ordinal))
                {
                    child = mi;
                    break;
                }
            }

            if (child is null)
            {
                child = new MenuItem { Header = segment };
                current.Items.Add(child);
            }

            current = child;
        }

        return current;
    }
}
