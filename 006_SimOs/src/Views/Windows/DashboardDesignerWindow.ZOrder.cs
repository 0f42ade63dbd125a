/*
 * Builds a reversible "Send to Back" reorder for the designer's selected items, moving them to the
 * front of their sibling collection and shifting z-indexes so every selected item sits below every
 * unselected one. The queued action carries the original order and z-indexes together with the
 * targets, writes z-indexes through SetItemZIndex, and then rebuilds the structure tree and
 * refreshes the canvas. A separate recursive visual-tree search finds an element by its string
 * tag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Editor;
using SimOs.Services;
using Wpf.Ui.Controls;

namespace SimOs.Views.Windows
{
    public partial class DashboardDesignerWindow : FluentWindow, IExitParticipant
    {
        private void AddSendToBackAction<T>(ObservableCollection<T> siblings, List<IDesignerAction> actions) where T : class, IDesignerItem
        {
            if (siblings == null)
            {
                return;
            }

            T[] original = siblings.ToArray();
            T[] selected = original.Where((T item) => DesignerSurface.SelectedItems.Contains(item)).ToArray();
            T[] others = original.Where((T item) => !selected.Contains(item)).ToArray();
            // Nothing is queued when no sibling is selected or when every sibling is selected.
            if (selected.Length == 0 || others.Length == 0)
            {
                return;
            }

            int[] before = original.Select((T item) => item.ZIndex).ToArray();
            int selectedMin = selected.Min((T item) => item.ZIndex);
            int selectedMax = selected.Max((T item) => item.ZIndex);
            int othersMin = others.Min((T item) => item.ZIndex);
            bool overlaps = selectedMax >= othersMin;
            // When ranges overlap, selected items shift down so their minimum becomes 0, and the
            // others rise just enough to start above them. Example: selected z 3 and 5, others 1
            // and 4 give selected 0 and 2, and others raised by max(0, 5-3+1-1)=2 to 3 and 6.
            int raiseOthersBy = (overlaps ? Math.Max(0, selectedMax - selectedMin + 1 - othersMin) : 0);
            int lowerSelectedBy = (overlaps ? selectedMin : 0);
            T[] target = selected.Concat(others).ToArray();
            int[] after = target.Select((T item) => selected.Contains<T>(item) ? (item.ZIndex - lowerSelectedBy) : (item.ZIndex + raiseOthersBy)).ToArray();
            // No action is added when both the order and the z-indexes would stay the same.
            if (target.SequenceEqual(original) && after.SequenceEqual(target.Select((T item) => item.ZIndex)))
            {
                return;
            }

            actions.Add(new ReorderSiblingsAction<T>(siblings, original, before, target, after, SetItemZIndex, delegate
            {
                ViewModel.RebuildStructureTree();
                ViewModel.RefreshCanvas();
            }, "Send to Back"));
        }

        private static void SetItemZIndex(IDesignerItem item, int zIndex)
        {
            // Item types other than these two keep their z-index unchanged.
            switch (item)
            {
                case EditablePodPlacement podPlacement:
                    podPlacement.ZIndex = zIndex;
                    break;
                case EditableComponentDefinition componentDefinition:
                    componentDefinition.ZIndex = zIndex;
                    break;
            }
        }

        /// <summary>
        /// Searches depth-first in pre-order, so a matching element is returned before any of its
        /// own descendants, and null is returned when no element matches.
        /// </summary>
        private static T? FindDescendantByTag<T>(DependencyObject parent, string tag) where T : FrameworkElement
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T val && val.Tag is string elementTag && elementTag == tag)
                {
                    return val;
                }

                T? val2 = FindDescendantByTag<T>(child, tag);
                if (val2 != null)
                {
                    return val2;
                }
            }

            return null;
        }
    }
}
