/*
 * Adds an Edit Components item only when the right-clicked item is an EditablePodPlacement.
 * Clicking it hands that pod to the callback supplied at construction.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes "Edit Components" to the context menu when the user right-clicks a pod.
/// </summary>
internal sealed class EditComponentsContributor : IContextMenuContributor
{
    private readonly Action<EditablePodPlacement> _onEditComponents;

    public EditComponentsContributor(Action<EditablePodPlacement> onEditComponents)
    {
        _onEditComponents = onEditComponents;
    }

    /// <summary>
    /// Lowest Order value among the contributors here.
    /// </summary>
    public int Order => 50;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        var hitItem = context.HitItem;
        if (hitItem is not EditablePodPlacement pod)
        {
            return;
        }

        var editMenu = new MenuItem { Header = "Edit _Components" };
        // The pod is captured when the menu is built, so the click acts on the item that was hit,
        // whatever is selected later.
        editMenu.Click += (_, _) => _onEditComponents(pod);
        items.Add(editMenu);
    }
}
