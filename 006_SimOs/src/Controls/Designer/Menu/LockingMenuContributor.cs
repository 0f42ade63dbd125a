/*
 * Adds Lock when any selected item is unlocked and Unlock when any is locked, so a mixed selection
 * shows both. Each click sets IsLocked on every item of the captured selection, including items
 * already in that state.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes Lock/Unlock actions to the context menu.
/// </summary>
internal sealed class LockingMenuContributor : IContextMenuContributor
{
    public int Order => 400;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        // With nothing selected, neither item is added.
        if (context.SelectedItems.Count == 0)
            return;

        // After the loop, e.g. one locked and one unlocked item set both flags.
        var anyUnlocked = false;
        var anyLocked = false;
        foreach (var item in context.SelectedItems)
        {
            if (item.IsLocked)
                anyLocked = true;
            else
                anyUnlocked = true;
        }

        if (anyUnlocked)
        {
            var lockItem = new MenuItem { Header = "_Lock" };
            // The click applies to the selection held by the context when the menu was built.
            var captured = context.SelectedItems;
            lockItem.Click += (_, _) =>
            {
                foreach (var item in captured)
                {
                    item.IsLocked = true;
                }
            };
            items.Add(lockItem);
        }

        if (anyLocked)
        {
            var unlockItem = new MenuItem { Header = "_Unlock" };
            var captured = context.SelectedItems;
            unlockItem.Click += (_, _) =>
            {
                foreach (var item in captured)
                {
                    item.IsLocked = false;
                }
            };
            items.Add(unlockItem);
        }
    }
}
