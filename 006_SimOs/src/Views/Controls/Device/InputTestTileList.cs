/*
 * Presents the tile list to UI Automation as a List whose children are the automation peers of the
 * InputTestTile elements sitting as the first visual child of each generated item container.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace SimOs.Views.Controls.Device;

/// <summary>
/// Items control for Advanced input tiles that exposes its tile views to automation as a list.
/// </summary>
public sealed class InputTestTileList : ItemsControl
{
    /// <summary>
    /// Reports the control type as List and the class name as InputTestTileList.
    /// </summary>
    sealed class InputTestTileListAutomationPeer(InputTestTileList owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;
        protected override string GetClassNameCore() => nameof(InputTestTileList);

        protected override List<AutomationPeer> GetChildrenCore()
        {
            InputTestTileList owner = (InputTestTileList)Owner;
            List<AutomationPeer> peers = new(owner.Items.Count);
            // Walks items by index. An item is skipped when it has no generated container, its
            // container has no visual children, or its first child is not an InputTestTile, so the
            // result can be shorter than Items.
            for (int i = 0; i < owner.Items.Count; i++)
            {
                DependencyObject? container = owner.ItemContainerGenerator.ContainerFromIndex(i);
                if (container is null || VisualTreeHelper.GetChildrenCount(container) <= 0)
                {
                    continue;
                }
                if (VisualTreeHelper.GetChild(container, 0) is not InputTestTile tile)
                {
                    continue;
                }
                // Elements whose peer creation returns null are left out.
                AutomationPeer? peer = UIElementAutomationPeer.CreatePeerForElement(tile);
                if (peer is not null)
                {
                    peers.Add(peer);
                }
            }
            return peers;
        }
    }

    /// <inheritdoc />
    protected override AutomationPeer OnCreateAutomationPeer() => new InputTestTileListAutomationPeer(this);
}
