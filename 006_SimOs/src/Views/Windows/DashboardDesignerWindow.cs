/*
 * Builds the context menus for the structure tree and the design canvas, and handles layer
 * inspector edits and z-order changes in the dashboard designer. A right-click on a tree row first
 * sets the tree selection, then picks a menu by the item's kind. Pods and components use the same
 * element menu the canvas builds through DesignerSurface. Overlay and popup definitions get their
 * own menus, and layers, the root and the section headers get add, show/hide and reorder entries.
 * Almost every menu action forwards to a ViewModel command or method. Element menus may hold back
 * a pending canvas frame until they close.
 */
using System;
using System.Linq;
using SimOs.Services;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SimOs.Controls;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Design;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Core.Dashboard.Validation;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Localization;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using ContextMenu = System.Windows.Controls.ContextMenu;

namespace SimOs.Views.Windows
{
    public partial class DashboardDesignerWindow : FluentWindow, IExitParticipant
    {
        /// <summary>
        /// Searches depth-first for the item whose Pod or Component is the element, and returns the
        /// chain from the top-level ancestor down to that item, or null if nothing matches. The
        /// chain is built as the recursion unwinds: a match P under layer L under root R returns
        /// [P], then L is inserted to give [L, P], then R to give [R, L, P]. Siblings are tried in
        /// order, so the first match wins.
        /// </summary>
        private static List<StructureItem>? FindStructurePath(IEnumerable<StructureItem> items, IDesignerItem element)
        {
            foreach (var item in items)
            {
                if (item.Pod == element || item.Component == element)
                {
                    return new List<StructureItem> { item };
                }
                var path = FindStructurePath(item.Children, element);
                if (path != null)
                {
                    path.Insert(0, item);
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// The shortcut only sets InputGestureText, which WPF shows beside the header; it binds no
        /// key, so the gesture itself must be handled elsewhere.
        /// </summary>
        private static MenuItem CreateMenuItem(string header, string? shortcut, Action action)
        {
            var item = new MenuItem { Header = header };
            if (shortcut != null)
            {
                item.InputGestureText = shortcut;
            }
            item.Click += (_, _) => action();
            return item;
        }

        /// <summary>
        /// Right-click on a single tree row: the tree selection is replaced by just the clicked
        /// item before its menu is built.
        /// </summary>
        private void OnStructureTreeItemRightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not StructureItem item)
                return;

            ApplyStructureTreeSelection([item]);

            // The menu is opened only if it has entries, because BuildStructureTreeContextMenu can
            // return an empty menu for items it has no actions for.
            var menu = BuildStructureTreeContextMenu(item);
            if (menu != null && menu.Items is { Count: > 0 })
            {
                // Assign to the element's own ContextMenu so the system handles placement.
                if (sender is FrameworkElement target)
                {
                    target.ContextMenu = menu;
                    menu.IsOpen = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Multi-select aware: if the clicked item is already in the selection, the selection is
        /// kept; otherwise it is replaced by the clicked item alone. The menu is still built for
        /// the clicked item only.
        /// </summary>
        private void OnStructureTreeContextMenuRequested(object sender, TreeItemContextMenuEventArgs e)
        {
            if (e.Item is not StructureItem item) return;

            var selected = e.SelectedItems.OfType<StructureItem>().ToList();
            if (!selected.Contains(item))
                selected = [item];
            ApplyStructureTreeSelection(selected);

            var menu = BuildStructureTreeContextMenu(item);
            if (menu != null && menu.Items is { Count: > 0 })
            {
                // Unlike the row handler, the menu is attached to the whole StructureTree and
                // placed relative to it.
                menu.PlacementTarget = StructureTree;
                StructureTree.ContextMenu = menu;
                menu.IsOpen = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Chooses the menu by item kind in a fixed order: a pod (IsPod with a Pod), then any
        /// Component, then root, overlay definition, popup definition, layer and section. Overlay
        /// and popup definitions return their own menus early. A section with an unrecognised Id,
        /// or an item that matches no branch, falls through to an empty menu, which callers treat
        /// as "nothing to show".
        /// </summary>
        private ContextMenu? BuildStructureTreeContextMenu(StructureItem item)
        {
            if (item.IsPod && item.Pod != null)
            {
                return BuildSharedElementContextMenu(item.Pod);
            }

            if (item.Component != null)
            {
                return BuildSharedElementContextMenu(item.Component);
            }

            var menu = new ContextMenu();

            if (item.IsRoot)
            {
                menu.Items.Add(BuildAddPodMenu("Add Pod", ViewModel, (p) => AddPodFromMenu(p, null)));
            }
            else if (item.OverlayDefinition != null)
            {
                return BuildOverlayDefinitionContextMenu(item.OverlayDefinition);
            }
            else if (item.PopupDefinition != null)
            {
                return BuildPopupDefinitionContextMenu(item.PopupDefinition);
            }
            else if (item.Layer != null)
            {
                var layer = item.Layer;
                // Add Pod on this layer
                menu.Items.Add(BuildAddPodMenu("Add Pod", ViewModel, (p) => AddPodFromMenu(p, layer)));
                menu.Items.Add(new Separator());
                menu.Items.Add(CreateMenuItem("Rename Layer", null, () =>
                {
                    var name = ShowInlineRenameDialog(layer.Name, "Rename Layer");
                    if (name != null) ViewModel.RenameLayer(layer, name);
                }));
                menu.Items.Add(new Separator());
                var moveUpItem = CreateMenuItem("Move Up", null, () => ViewModel.MoveLayerUpCommand.Execute(layer));
                // Move Up is enabled unless the layer is last in the list. With three layers,
                // index 2 cannot move up and index 0 cannot move down. A layer not found in the
                // list gives IndexOf -1, which leaves Move Up enabled and Move Down disabled.
                moveUpItem.IsEnabled = ViewModel.ActiveScreen?.Layers is { } layersUp && layersUp.IndexOf(layer) < layersUp.Count - 1;
                menu.Items.Add(moveUpItem);
                var moveDownItem = CreateMenuItem("Move Down", null, () => ViewModel.MoveLayerDownCommand.Execute(layer));
                moveDownItem.IsEnabled = ViewModel.ActiveScreen?.Layers is { } layersDown && layersDown.IndexOf(layer) > 0;
                menu.Items.Add(moveDownItem);
                menu.Items.Add(new Separator());
                var deleteLayerItem = CreateMenuItem("Delete Layer", null, () => ViewModel.RemoveLayerCommand.Execute(layer));
                // Delete needs at least two layers and an index above 0, so the layer at index 0
                // can never be deleted from this menu, and a layer not in the list gives -1 and
                // stays disabled.
                deleteLayerItem.IsEnabled = ViewModel.ActiveScreen?.Layers is { } layersDel && layersDel.Count > 1 && layersDel.IndexOf(layer) > 0;
                menu.Items.Add(deleteLayerItem);
            }
            else if (item.IsSection)
            {
                if (item.Id == "overlays-section")
                {
                    menu.Items.Add(CreateMenuItem("Show All on Canvas", null, () =>
                    {
                        if (ViewModel.CurrentLayout == null) return;
                        foreach (var overlayDef in ViewModel.CurrentLayout.Overlays)
                            overlayDef.IsGhostVisible = true;
                    }));
                    menu.Items.Add(CreateMenuItem("Hide All from Canvas", null, () =>
                    {
                        if (ViewModel.CurrentLayout == null) return;
                        foreach (var overlayDef in ViewModel.CurrentLayout.Overlays)
                            overlayDef.IsGhostVisible = false;
                    }));
                    menu.Items.Add(new Separator());
                    menu.Items.Add(CreateMenuItem("Add Overlay", null, () => ViewModel.AddOverlayCommand.Execute(null)));
                    menu.Items.Add(BuildAddOverlayTemplateMenu("Add Overlay From"));
                }
                else if (item.Id == "popups-section")
                {
                    menu.Items.Add(CreateMenuItem("Show All on Canvas", null, () =>
                    {
                        if (ViewModel.CurrentLayout == null) return;
                        foreach (var popupDef in ViewModel.CurrentLayout.Popups)
                            popupDef.IsGhostVisible = true;
                    }));
                    menu.Items.Add(CreateMenuItem("Hide All from Canvas", null, () =>
                    {
                        if (ViewModel.CurrentLayout == null) return;
                        foreach (var popupDef in ViewModel.CurrentLayout.Popups)
                            popupDef.IsGhostVisible = false;
                    }));
                    menu.Items.Add(new Separator());
                    menu.Items.Add(CreateMenuItem("Add Popup", null, () => ViewModel.AddPopupCommand.Execute(null)));
                    menu.Items.Add(BuildAddFromTemplateMenu("Add Popup From", asAlertBanner: false));
                }
                else if (item.Id == "alerts-section")
                {
                    menu.Items.Add(CreateMenuItem("Show All on Canvas", null, () =>
                    {
                        if (ViewModel.CurrentLayout == null) return;
                        // The alerts section covers only popups flagged IsAlertBanner, so
                        // Show/Hide All here leaves ordinary popups unchanged.
                        foreach (var popupDef in ViewModel.CurrentLayout.Popups.Where(p => p.IsAlertBanner))
                            popupDef.IsGhostVisible = true;
                    }));
                    menu.Items.Add(CreateMenuItem("Hide All from Canvas", null, () =>
                    {
                        if (ViewModel.CurrentLayout == null) return;
                        foreach (var popupDef in ViewModel.CurrentLayout.Popups.Where(p => p.IsAlertBanner))
                            popupDef.IsGhostVisible = false;
                    }));
                    menu.Items.Add(new Separator());
                    menu.Items.Add(CreateMenuItem("Add Alert", null, () =>
                    {
                        // An alert is made by running the ordinary add-popup command, then taking
                        // the last popup in the list and flagging it as a banner.
                        ViewModel.AddPopupCommand.Execute(null);
                        if (ViewModel.CurrentLayout?.Popups.Count > 0)
                        {
                            var alert = ViewModel.CurrentLayout.Popups[ViewModel.CurrentLayout.Popups.Count - 1];
                            alert.IsAlertBanner = true;
                            // The count includes the popup just flagged, so with two existing
                            // alerts the new one is named "Alert 3".
                            alert.Name = $"Alert {ViewModel.CurrentLayout.Popups.Count(p => p.IsAlertBanner)}";
                            // The tree is rebuilt so the new flag and name show up in the
                            // structure tree.
                            ViewModel.RebuildStructureTree();
                        }
                    }));
                    menu.Items.Add(BuildAddFromTemplateMenu("Add Alert From", asAlertBanner: true));
                }
            }
            return menu;
        }

        private ContextMenu BuildOverlayDefinitionContextMenu(EditableOverlayDefinition overlayDef)
        {
            var menu = new ContextMenu();

            // The label is fixed when the menu is built, but the action flips whatever the
            // visibility is at click time.
            bool isVis = overlayDef.IsGhostVisible;
            menu.Items.Add(CreateMenuItem(isVis ? "Hide from Canvas" : "Show on Canvas", null, () => overlayDef.IsGhostVisible = !overlayDef.IsGhostVisible));
            menu.Items.Add(new Separator());

            // Adds one "Preview Overlay" entry, each followed by a separator, for every trigger
            // the catalog returns for this overlay; if it returns none, no preview entry appears.
            foreach (var trigger in DesignerTriggerCatalog.BuildOverlayTriggers([overlayDef]))
            {
                var captured = trigger;
                menu.Items.Add(CreateMenuItem("Preview Overlay", null, () => ViewModel.ShowPreviewOverlayCommand.Execute(captured)));
                menu.Items.Add(new Separator());
            }

            menu.Items.Add(CreateMenuItem("Edit Components", null, () => ViewModel.EnterOverlayComposition(overlayDef)));
            menu.Items.Add(CreateMenuItem("Duplicate", null, () => ViewModel.DuplicateOverlay(overlayDef)));
            menu.Items.Add(new Separator());

            menu.Items.Add(CreateMenuItem("Configure Trigger...", null, () =>
            {
                ConfigureOverlayTrigger(overlayDef);
            }));

            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Delete", "Delete", () => ViewModel.DeleteOverlay(overlayDef)));

            return menu;
        }

        private ContextMenu BuildPopupDefinitionContextMenu(EditablePopupDefinition popupDef)
        {
            var menu = new ContextMenu();

            bool isVis = popupDef.IsGhostVisible;
            menu.Items.Add(CreateMenuItem(isVis ? "Hide from Canvas" : "Show on Canvas", null, () => popupDef.IsGhostVisible = !popupDef.IsGhostVisible));
            menu.Items.Add(new Separator());

            var popupTriggers = DesignerTriggerCatalog.BuildPopupTriggers([popupDef]);
            // One trigger gives a direct Preview Popup entry; several give a submenu with one
            // entry per trigger, labelled by DisplayName. With none, no preview entry is added,
            // but the separator after it still is.
            if (popupTriggers.Count == 1)
            {
                var trigger = popupTriggers[0];
                menu.Items.Add(CreateMenuItem("Preview Popup", null, () => ViewModel.ShowPreviewPopupCommand.Execute(trigger)));
            }
            else if (popupTriggers.Count > 1)
            {
                var previewItem = new MenuItem { Header = "Preview Popup" };
                foreach (var trigger in popupTriggers)
                {
                    var captured = trigger;
                    previewItem.Items.Add(CreateMenuItem(captured.DisplayName, null, () => ViewModel.ShowPreviewPopupCommand.Execute(captured)));
                }
                menu.Items.Add(previewItem);
            }
            menu.Items.Add(new Separator());

            menu.Items.Add(CreateMenuItem("Edit Components", null, () => ViewModel.EnterPopupComposition(popupDef)));
            menu.Items.Add(CreateMenuItem("Duplicate", null, () => ViewModel.DuplicatePopup(popupDef)));
            menu.Items.Add(new Separator());

            menu.Items.Add(CreateMenuItem("Configure Trigger...", null, () =>
            {
                ConfigurePopupTrigger(popupDef);
            }));

            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Delete", "Delete", () => ViewModel.DeletePopup(popupDef)));

            return menu;
        }

        private void ConfigureOverlayTrigger(EditableOverlayDefinition overlayDef)
        {
            // The ghost for the definition may not exist yet, so ghosts are rebuilt once and the
            // lookup repeated. If it is still missing, SelectedOverlayGhost is set to null.
            var overlayGhost = ViewModel.OverlayGhosts.FirstOrDefault(candidate => candidate.Overlay == overlayDef);
            if (overlayGhost == null)
            {
                ViewModel.RebuildOverlayGhosts();
                overlayGhost = ViewModel.OverlayGhosts.FirstOrDefault(candidate => candidate.Overlay == overlayDef);
            }

            ViewModel.SelectedOverlayGhost = overlayGhost;
            // The search filter is set to "trigger" so that whatever view is bound to SearchFilter
            // is narrowed to trigger entries.
            ViewModel.SearchFilter = "trigger";
        }

        private void ConfigurePopupTrigger(EditablePopupDefinition popupDef)
        {
            // Same lookup-then-rebuild pattern as the overlay case, using the popup ghost
            // collection.
            var popupGhost = ViewModel.PopupGhosts.FirstOrDefault(candidate => candidate.Popup == popupDef);
            if (popupGhost == null)
            {
                ViewModel.RebuildPopupGhosts();
                popupGhost = ViewModel.PopupGhosts.FirstOrDefault(candidate => candidate.Popup == popupDef);
            }

            ViewModel.SelectedPopupGhost = popupGhost;
            ViewModel.SearchFilter = "trigger";
        }

        /// <summary>
        /// Overlay and popup ghosts are sent to their definition menus. Any other item is selected
        /// first if it is selectable and not yet selected, so the menu's actions include it.
        /// </summary>
        private ContextMenu? BuildSharedElementContextMenu(IDesignerItem hitItem)
        {
            if (hitItem is EditableOverlayGhost overlayGhost)
            {
                return BuildOverlayDefinitionContextMenu(overlayGhost.Overlay);
            }

            if (hitItem is EditablePopupGhost popupGhost)
            {
                return BuildPopupDefinitionContextMenu(popupGhost.Popup);
            }

            if (hitItem.IsSelectable && !hitItem.IsSelected)
            {
                DesignerSurface.Select(hitItem, false);
            }

            // The context point is the item's own normalized position, not the pointer position.
            // The current selection is copied into an array at this moment.
            var context = new ContextMenuContext(
                hitItem,
                new Point(hitItem.NormalizedX, hitItem.NormalizedY),
                [.. DesignerSurface.SelectedItems],
                DesignerSurface.Services);
            var menu = DesignerSurface.BuildContextMenu(context);
            if (menu != null)
            {
                DelayCanvasFrameUntilContextMenuCloses(menu);
            }
            return menu;
        }

        // MARK: - Designer context menu (canvas / shared element)

        private void OnDesignerContextMenuRequested(object sender, DesignerContextMenuEventArgs e)
        {
            // A handler that already ran has handled the request, so no second menu is opened.
            if (e.Handled) return;

            var services = DesignerSurface.Services;
            if (services == null) return;

            // The canvas hit point is converted to normalized coordinates, the same space the
            // shared element menu uses for its point.
            var normalized = DesignerSurface.CanvasToNormalized(e.CanvasPosition);
            var context = new ContextMenuContext(
                e.HitItem,
                normalized,
                [.. DesignerSurface.SelectedItems],
                services);

            var menu = DesignerSurface.BuildContextMenu(context);
            if (menu == null) return;

            DelayCanvasFrameUntilContextMenuCloses(menu);
            // PlaceContextMenu positions the menu from the event before it is opened; the frame
            // delay is set up first so the Closed handler exists before the menu can close.
            DesignerSurface.PlaceContextMenu(menu, e);
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void DelayCanvasFrameUntilContextMenuCloses(ContextMenu menu)
        {
            // Only when a pending canvas frame was actually cancelled is a Closed handler
            // attached; it requests the frame again. The handler unsubscribes itself on the first
            // close, so reopening the same menu does not stack handlers.
            if (_frameCoordinator?.CancelPendingFrame() != true)
            {
                return;
            }

            // The handler variable is declared as null first so the lambda can refer to itself
            // when unsubscribing.
            RoutedEventHandler? closedHandler = null;
            closedHandler = (_, _) =>
            {
                menu.Closed -= closedHandler;
                _frameCoordinator?.Invalidate();
            };
            menu.Closed += closedHandler;
        }

        // MARK: - Layer inspector handlers

        private void OnLayerVisibilityToggled(object sender, RoutedEventArgs e)
        {
            // The toggle button carries its layer in Tag; clicks on elements without a layer Tag
            // are ignored.
            if (sender is FrameworkElement fe && fe.Tag is EditableScreenLayer layer)
                ViewModel.ToggleLayerVisibility(layer);
        }

        private void OnLayerInspectorNameLostFocus(object sender, RoutedEventArgs e)
        {
            // The rename targets the currently selected layer, not a layer bound to the text box,
            // and runs on every focus loss even if the text is unchanged.
            if (ViewModel.SelectedLayer is not { } layer) return;
            if (sender is TextBox tb)
                ViewModel.RenameLayer(layer, tb.Text);
        }

        // MARK: - Z-Index

        private void AdjustZIndex(ZIndexOperation operation)
        {
            // With nothing selected, no z-order change is made and the layout is not marked dirty.
            if (DesignerSurface.SelectedItems.Count == 0) return;

            var allItems = DesignerSurface.GetRegisteredItems().Select(pair => pair.Item1).ToList();

            if (operation == ZIndexOperation.SendToBack)
            {
                // Send to Back is handled separately, as recorded history actions, and returns
                // before the direct z-index changes below and before IsDirty is set.
                SendSelectionToBack();
                return;
            }

            // The maximum is taken over every registered item, not just the selection; with no
            // items it falls back to 0.
            int maxZ = allItems.Count > 0 ? allItems.Max(i => i.ZIndex) : 0;

            foreach (var item in DesignerSurface.SelectedItems)
            {
                switch (operation)
                {
                    case ZIndexOperation.BringToFront:
                        // Every selected item gets the same value: if the highest z-index is 5,
                        // all selected items become 6 and keep no order among themselves.
                        SetItemZIndex(item, maxZ + 1);
                        break;
                    case ZIndexOperation.BringForward:
                        SetItemZIndex(item, item.ZIndex + 1);
                        break;
                    case ZIndexOperation.SendBackward:
                        // Clamped at 0, so an item already at 0 stays there.
                        SetItemZIndex(item, Math.Max(0, item.ZIndex - 1));
                        break;
                }
            }

            ViewModel.IsDirty = true;
        }

        private void SendSelectionToBack()
        {
            // Outside composition (level 2) the pods and freeform components are processed; at
            // level 2 only the composition editor's components are. A null collection is passed
            // for the others.
            var actions = new List<IDesignerAction>();
            AddSendToBackAction(ViewModel.IsLevel2 ? null : ViewModel.ActivePods, actions);
            AddSendToBackAction(ViewModel.IsLevel2 ? null : ViewModel.FreeformComponents, actions);
            AddSendToBackAction(ViewModel.IsLevel2 ? ViewModel.CompositionEditor?.Components : null, actions);

            // A single action is recorded on its own; several are wrapped in one "Send to Back"
            // batch so they are grouped together in the active history. No actions means nothing
            // is recorded.
            if (actions.Count == 1)
            {
                ViewModel.RecordAction(actions[0]);
                return;
            }

            if (actions.Count > 1)
            {
                ViewModel.ActiveHistory.BeginBatch("Send to Back");
                foreach (var action in actions)
                    ViewModel.RecordAction(action);
                ViewModel.ActiveHistory.EndBatch();
            }
        }
    }
}
