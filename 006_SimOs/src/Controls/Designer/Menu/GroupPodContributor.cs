/*
 * Adds Group into Pod and Ungroup Pod items, each shown only when its predicate returns true while
 * the menu is being built. Clicks call the matching action. Neither predicate receives the
 * context, so the choice depends only on state the caller's delegates read.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes Group into Pod / Ungroup Pod actions to the context menu.
/// </summary>
internal sealed class GroupPodContributor : IContextMenuContributor
{
    private readonly Action _onGroup;
    private readonly Action _onUngroup;
    private readonly Func<bool> _canGroup;
    private readonly Func<bool> _canUngroup;

    public GroupPodContributor(
        Action onGroup,
        Action onUngroup,
        Func<bool> canGroup,
        Func<bool> canUngroup)
    {
        _onGroup = onGroup;
        _onUngroup = onUngroup;
        _canGroup = canGroup;
        _canUngroup = canUngroup;
    }

    public int Order => 55;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        // Each predicate is evaluated once per menu build; nothing re-checks it when the item is
        // clicked.
        if (_canGroup.Invoke())
        {
            var groupItem = new MenuItem
            {
                Header = "_Group into Pod",
                InputGestureText = "Ctrl+G",
            };
            groupItem.Click += (_, _) => _onGroup.Invoke();
            items.Add(groupItem);
        }

        if (!_canUngroup.Invoke())
        {
            return;
        }

        var ungroupItem = new MenuItem
        {
            Header = "U_ngroup Pod",
            InputGestureText = "Ctrl+Shift+G",
        };
        ungroupItem.Click += (_, _) => _onUngroup.Invoke();
        items.Add(ungroupItem);
    }
}
