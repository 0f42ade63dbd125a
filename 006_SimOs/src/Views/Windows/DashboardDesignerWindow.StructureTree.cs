/*
 * Keeps the Structure tree and the designer surface showing the same selection, registers the
 * designer's group, ungroup and z-order commands, wires Alt+drag cloning into undo, and builds the
 * preview and add menus. Selection moves both ways: tree events go through
 * ApplyStructureTreeSelection into the view model and the surface, and surface changes go through
 * SyncStructureTreeSelectionFromSurface back into the tree rows. Both paths set the shared
 * _syncingTreeSelection flag while they work, so the echo from the other side returns early. Tree
 * rows are mapped to designer items by ResolveStructureDesignerItem. Trigger submenus are refilled
 * from view model lists each time a flyout opens.
 */
using Microsoft.Win32;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Localization;
using SimOs.Services;
using SimOs.ViewModels;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SimOs.Views.Windows;

public partial class DashboardDesignerWindow : Wpf.Ui.Controls.FluentWindow, IExitParticipant
{
	// ----------------------------------------------------------
	// Sub-B: Designer command registry (group / ungroup / z-order)
	// ----------------------------------------------------------
	private void RegisterEditorCommands()
	{
		// Each registration pairs an id, a label, a category and a key gesture with execute and
		// canExecute delegates.
		var registry = DesignerSurface.CommandRegistry;

		// Group and ungroup are unavailable while ViewModel.IsLevel2 is true, even when the view
		// model command itself could run.
		registry.Register(new DashboardDesignerCommand(
			"dashboard.group",
			"Group into Pod",
			"Edit",
			new KeyGesture(Key.G, ModifierKeys.Control),
			execute: () => ViewModel.GroupIntoPodCommand.Execute(null),
			canExecute: () => !ViewModel.IsLevel2
				&& ViewModel.GroupIntoPodCommand.CanExecute(null)));

		registry.Register(new DashboardDesignerCommand(
			"dashboard.ungroup",
			"Ungroup Pod",
			"Edit",
			new KeyGesture(Key.G, ModifierKeys.Control | ModifierKeys.Shift),
			execute: () => ViewModel.UngroupPodCommand.Execute(null),
			canExecute: () => !ViewModel.IsLevel2
				&& ViewModel.UngroupPodCommand.CanExecute(null)));

		// Z-order (Ctrl+Shift+]/[ and Ctrl+]/[).
		registry.Register(new DashboardDesignerCommand(
			"dashboard.zorder.front",
			"Bring to Front",
			"ZOrder",
			new KeyGesture(Key.OemCloseBrackets, ModifierKeys.Control | ModifierKeys.Shift),
			execute: () => AdjustZIndex(ZIndexOperation.BringToFront),
			canExecute: () => DesignerSurface.SelectedItems.Count > 0));

		// Plain Ctrl with a bracket moves the selection one step, and Ctrl+Shift jumps it to the
		// front or the back. All four z-order commands need only a non-empty surface selection.
		registry.Register(new DashboardDesignerCommand(
			"dashboard.zorder.forward",
			"Bring Forward",
			"ZOrder",
			new KeyGesture(Key.OemCloseBrackets, ModifierKeys.Control),
			execute: () => AdjustZIndex(ZIndexOperation.BringForward),
			canExecute: () => DesignerSurface.SelectedItems.Count > 0));

		registry.Register(new DashboardDesignerCommand(
			"dashboard.zorder.backward",
			"Send Backward",
			"ZOrder",
			new KeyGesture(Key.OemOpenBrackets, ModifierKeys.Control),
			execute: () => AdjustZIndex(ZIndexOperation.SendBackward),
			canExecute: () => DesignerSurface.SelectedItems.Count > 0));

		registry.Register(new DashboardDesignerCommand(
			"dashboard.zorder.back",
			"Send to Back",
			"ZOrder",
			new KeyGesture(Key.OemOpenBrackets, ModifierKeys.Control | ModifierKeys.Shift),
			execute: () => AdjustZIndex(ZIndexOperation.SendToBack),
			canExecute: () => DesignerSurface.SelectedItems.Count > 0));
	}

	private void WireItemCloneFactory()
	{
		// Only pods are cloned, and only while a layout is loaded. Any other item, such as a
		// freeform component, gets null.
		DesignerSurface.ItemCloneFactory = item =>
			item is EditablePodPlacement pod && ViewModel.CurrentLayout != null
				? ViewModel.CurrentLayout.DuplicatePod(pod, ViewModel.ActivePods, ViewModel.ActiveGrid)
				: null;

		// Alt+drag clone cancel: remove the clone from the active pods.
		DesignerSurface.ItemCloneRemoved = clone =>
		{
			// A cancelled clone that is not a pod is ignored here.
			if (clone is EditablePodPlacement pod)
			{
				ViewModel.ActivePods.Remove(pod);
			}
		};
	}

	/// <summary>
	/// Sub-B: a drag with the copy intent completed. Alt+drag-to-grid already
	/// cloned the pod via the clone factory; register the resulting add with
	/// the undo stack as an executed operation.
	/// </summary>
	private void OnCopyDragCompleted(object? sender, DesignerCopyDragCompletedEventArgs e)
	{
		// Each pod clone is recorded as an already executed AddPodAction so undo can take it out
		// of ActivePods. Clones of other kinds are not recorded.
		foreach (IDesignerItem clone in e.Clones)
		{
			if (clone is EditablePodPlacement pod)
			{
				ViewModel.RecordExecutedAction(
					new AddPodAction(pod, ViewModel.ActivePods));
			}
		}
	}

	private void OnStructureTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
	{
		// A null or non-StructureItem NewValue also returns here, so a cleared single selection
		// leaves the current state as it is.
		if (_syncingTreeSelection || e.NewValue is not StructureItem structureItem)
		{
			return;
		}

		ApplyStructureTreeSelection([structureItem]);
	}

	private void OnStructureTreeMultiSelectionChanged(object? sender, EventArgs e)
	{
		if (_syncingTreeSelection)
		{
			return;
		}

		// The list may be empty, and an empty list clears every selection in
		// ApplyStructureTreeSelection.
		ApplyStructureTreeSelection(StructureTree.SelectedTreeItems.OfType<StructureItem>().ToList());
	}

	/// <summary>
	/// Sub-B: select every structure item's target designer item (pods / nested
	/// components / root components) so multi-selections work from the tree.
	/// </summary>
	private void ApplyStructureTreeSelection(IReadOnlyList<StructureItem> selectedItems)
	{
		if (_syncingTreeSelection)
		{
			return;
		}

		// Set before the surface is touched, so a call to SyncStructureTreeSelectionFromSurface
		// made while the surface selection changes returns early instead of rewriting the tree.
		_syncingTreeSelection = true;
		try
		{
			if (selectedItems.Count == 0)
			{
				ViewModel.SelectedPod = null;
				ViewModel.SelectedFreeformComponent = null;
				DesignerSurface.ClearSelection();
				SetStructureSelectionFlags(Array.Empty<StructureItem>());
				return;
			}

			// Rows that resolve to nothing or to an item that is not selectable are dropped. For
			// example, a pod row plus a section header gives one designer item, but both rows are
			// still flagged as selected below.
			List<IDesignerItem> designerItems = selectedItems
				.Select(ResolveStructureDesignerItem)
				.OfType<IDesignerItem>()
				.Where(i => i.IsSelectable)
				.ToList();

			if (designerItems.Count > 0)
			{
				// The first resolved item becomes the view model's primary selection.
				// ClearSelection before SelectRange replaces the surface selection rather than
				// adding to it.
				ApplyPrimaryDesignerSelection(designerItems[0]);
				DesignerSurface.ClearSelection();
				DesignerSurface.SelectRange(designerItems);
				SetStructureSelectionFlags(selectedItems);
				return;
			}

			// Non-designer items (root element, layer, add-action, section header,
			// overlay / popup definitions): single selection only.
			StructureItem item = selectedItems[^1];
			if (item.IsRoot)
			{
				ViewModel.SelectedPod = null;
				ViewModel.SelectedFreeformComponent = null;
				DesignerSurface.ClearSelection();
			}
			else if (item.Pod != null)
			{
				ViewModel.SelectedPod = item.Pod;
				ViewModel.SelectedFreeformComponent = null;
				SyncSelectionFromViewModel();
			}
			else if (item.Component != null)
			{
				// At level 2 a component goes to the composition editor. If CompositionEditor is
				// null, nothing is selected.
				if (ViewModel.IsLevel2)
				{
					if (ViewModel.CompositionEditor != null)
					{
						ViewModel.CompositionEditor.SelectedComponent = item.Component;
						DesignerSurface.Select(item.Component);
					}
				}
				else
				{
					ViewModel.SelectedPod = null;
					ViewModel.SelectedFreeformComponent = item.Component;
					DesignerSurface.Select(item.Component);
				}
			}
			else if (item.Layer != null)
			{
				// Selecting a layer clears the pod and component selection. The layer stays as
				// ViewModel.SelectedLayer.
				ViewModel.SelectedLayer = item.Layer;
				ViewModel.SelectedPod = null;
				ViewModel.SelectedFreeformComponent = null;
				DesignerSurface.ClearSelection();
			}
			else if (item.IsAddAction)
			{
				// An add row runs its add command and then leaves nothing selected.
				HandleAddActionClick(item);
				ViewModel.SelectedPod = null;
				ViewModel.SelectedFreeformComponent = null;
				DesignerSurface.ClearSelection();
			}
			else if (item.IsSection || item.OverlayDefinition != null || item.PopupDefinition != null)
			{
				ViewModel.SelectedPod = null;
				ViewModel.SelectedFreeformComponent = null;
				DesignerSurface.ClearSelection();
			}

			// Every row passed in gets flagged, including rows that matched no branch above.
			SetStructureSelectionFlags(selectedItems);
		}
		finally
		{
			// The flag is reset even if a selection step throws, so later tree events are not
			// ignored for good.
			_syncingTreeSelection = false;
		}
	}

	/// <summary>
	/// Sub-B: set the ViewModel's current selection from the primary designer item.
	/// </summary>
	private void ApplyPrimaryDesignerSelection(IDesignerItem item)
	{
		// At level 2 only the composition editor's selection changes, and the dashboard-level
		// selections are left alone. A level-2 item that is not a component falls through to the
		// checks below.
		if (ViewModel.IsLevel2 && item is EditableComponentDefinition composition)
		{
			if (ViewModel.CompositionEditor != null)
			{
				ViewModel.CompositionEditor.SelectedComponent = composition;
			}
			return;
		}

		// Each branch sets one of the four selection properties and clears the other three, so
		// only one kind is selected at a time. An item of any other type changes nothing.
		if (item is EditablePodPlacement pod)
		{
			ViewModel.SelectedPod = pod;
			ViewModel.SelectedFreeformComponent = null;
			ViewModel.SelectedOverlayGhost = null;
			ViewModel.SelectedPopupGhost = null;
		}
		else if (item is EditableComponentDefinition component)
		{
			ViewModel.SelectedPod = null;
			ViewModel.SelectedFreeformComponent = component;
			ViewModel.SelectedOverlayGhost = null;
			ViewModel.SelectedPopupGhost = null;
		}
		else if (item is EditableOverlayGhost overlayGhost)
		{
			ViewModel.SelectedPod = null;
			ViewModel.SelectedFreeformComponent = null;
			ViewModel.SelectedOverlayGhost = overlayGhost;
			ViewModel.SelectedPopupGhost = null;
		}
		else if (item is EditablePopupGhost popupGhost)
		{
			ViewModel.SelectedPod = null;
			ViewModel.SelectedFreeformComponent = null;
			ViewModel.SelectedOverlayGhost = null;
			ViewModel.SelectedPopupGhost = popupGhost;
		}
	}

	/// <summary>
	/// Sub-B: when the designer surface's own selection changes (rubber band,
	/// ctrl-click, etc.), reflect it in the Structure tree rows.
	/// </summary>
	private void SyncStructureTreeSelectionFromSurface()
	{
		if (_syncingTreeSelection)
		{
			return;
		}

		// Rows are matched to surface items by Id, not by reference.
		var selectedIds = DesignerSurface.SelectedItems.Select(i => i.Id).ToHashSet();
		// The whole tree is walked, nested rows included. If two rows resolve to the same item,
		// both are selected.
		List<StructureItem> matching = EnumerateStructureItems(ViewModel.StructureItems)
			.Where(i =>
			{
				IDesignerItem? di = ResolveStructureDesignerItem(i);
				return di != null && selectedIds.Contains(di.Id);
			})
			.ToList();

		_syncingTreeSelection = true;
		try
		{
			// The flag is raised so that tree selection events fired by this call return early in
			// the handlers above.
			StructureTree.SetSelectedTreeItems(matching);
			SetStructureSelectionFlags(matching);
		}
		finally
		{
			_syncingTreeSelection = false;
		}
	}

	/// <summary>
	/// Sub-B: resolve the backing IDesignerItem for a structure item. Overlay
	/// and popup definitions resolve through their ghost instances.
	/// </summary>
	private IDesignerItem? ResolveStructureDesignerItem(StructureItem item)
	{
		// The order is a direct designer item first, then the overlay ghost, then the popup ghost.
		// If no ghost matches, the result is null.
		if (item.DesignerItem != null)
		{
			return item.DesignerItem;
		}

		if (item.OverlayDefinition is { } overlay)
		{
			return ViewModel.OverlayGhosts.FirstOrDefault(ghost => ghost.Overlay == overlay);
		}

		if (item.PopupDefinition is { } popup)
		{
			return ViewModel.PopupGhosts.FirstOrDefault(ghost => ghost.Popup == popup);
		}

		return null;
	}

	private void SetStructureSelectionFlags(
		IReadOnlyList<StructureItem> structureSelection)
	{
		// Matching by Id also flags rows in a rebuilt tree whose instances differ from the ones
		// passed in. The second loop marks the passed instances themselves, even when the walk
		// does not reach them.
		var selectedIds = structureSelection.Select(i => i.Id).ToHashSet();
		foreach (StructureItem item in EnumerateStructureItems(ViewModel.StructureItems))
		{
			item.IsSelected = selectedIds.Contains(item.Id);
		}

		foreach (StructureItem item in structureSelection)
		{
			item.IsSelected = true;
		}
	}

	/// <summary>
	/// Depth-first pre-order, so parents come before their children. For Root{A{A1},B} the output
	/// is Root, A, A1, B.
	/// </summary>
	private static IEnumerable<StructureItem> EnumerateStructureItems(IEnumerable<StructureItem> items)
	{
		foreach (StructureItem item in items)
		{
			yield return item;

			foreach (StructureItem child in EnumerateStructureItems(item.Children))
			{
				yield return child;
			}
		}
	}

	private void OnStructureTreeItemMouseDown(object sender, MouseButtonEventArgs e)
	{
		// Add actions activate on click.
		if (sender is FrameworkElement fe && fe.DataContext is StructureItem item && item.IsAddAction)
		{
			HandleAddActionClick(item);
			e.Handled = true;
			return;
		}

		// Double-click enters the item's composition.
		if (e.ClickCount == 2 && sender is FrameworkElement feDbl && feDbl.DataContext is StructureItem itemDbl)
		{
			if (ActivateStructureTreeItem(itemDbl))
			{
				e.Handled = true;
			}
		}
	}

	/// <summary>
	/// Tree item double-click enters composition,
	/// MultiSelectTreeView's TreeItemDoubleClicked path.
	/// </summary>
	private void OnStructureTreeItemDoubleClicked(object? sender, TreeItemDoubleClickedEventArgs e)
	{
		// A second double-click route. Its result is ignored because there is no event to mark
		// handled.
		if (e.Item is StructureItem item)
		{
			ActivateStructureTreeItem(item);
		}
	}

	private bool ActivateStructureTreeItem(StructureItem item)
	{
		// Checked in this order: pod, overlay, popup. Any other row returns false.
		if (item.IsPod && item.Pod != null)
		{
			ViewModel.EnterPodComposition(item.Pod);
			return true;
		}

		if (item.OverlayDefinition != null)
		{
			ViewModel.EnterOverlayComposition(item.OverlayDefinition);
			return true;
		}

		if (item.PopupDefinition != null)
		{
			ViewModel.EnterPopupComposition(item.PopupDefinition);
			return true;
		}

		return false;
	}

	private void HandleAddActionClick(StructureItem item)
	{
		// Rows are dispatched on fixed Id strings. Any Id starting with "add-layer-" adds a layer,
		// and unknown Ids do nothing.
		switch (item.Id)
		{
			case "add-screen":
				ViewModel.AddScreenCommand.Execute(null);
				break;
			case "add-overlay":
				ViewModel.AddOverlayCommand.Execute(null);
				break;
			case "add-popup":
				ViewModel.AddPopupCommand.Execute(null);
				break;
			// Adds a popup and then marks the last popup as an alert banner. This relies on the
			// new popup being appended at the end. With two alerts already present, the new one is
			// named "Alert 3". The tree is rebuilt so the row shows the new name.
			case "add-alert":
				ViewModel.AddPopupCommand.Execute(null);
				if (ViewModel.CurrentLayout?.Popups.Count > 0)
				{
					var last = ViewModel.CurrentLayout.Popups[^1];
					last.IsAlertBanner = true;
					last.Name = $"Alert {ViewModel.CurrentLayout.Popups.Count(p => p.IsAlertBanner)}";
					ViewModel.RebuildStructureTree();
				}
				break;
			default:
				if (item.Id.StartsWith("add-layer-"))
				{
					ViewModel.AddLayerCommand.Execute(null);
					break;
				}
				break;
		}
	}

	/// <summary>
	/// Shared handler for the per-item visibility toggles in the Structure tree.
	/// </summary>
	private void OnStructureItemCanvasVisibilityClick(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement element || element.DataContext is not StructureItem item)
		{
			return;
		}

		// Flips the row's canvas visibility. The event is marked handled so it is not routed on to
		// other handlers.
		item.IsGhostVisible = !item.IsGhostVisible;
		e.Handled = true;
	}

	private void OnSelectedDefinitionEnabledClick(object sender, RoutedEventArgs e)
	{
		// Toggles whichever definition type is currently selected.
		if (ViewModel.SelectedOverlayGhost is { } overlayGhost)
		{
			ViewModel.ToggleOverlayEnabled(overlayGhost.Overlay);
		}
		else if (ViewModel.SelectedPopupGhost is { } popupGhost)
		{
			ViewModel.TogglePopupEnabled(popupGhost.Popup);
		}

		e.Handled = true;
	}

	private void OnTriggerListsChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		RebuildTriggerMenus();
	}

	// XAML style setters can't create per-item Click handlers directly, so the
	// (Preview) flyouts get their submenus populated programmatically: before
	// each flyout opens, rebuild its list of triggerable popups/overlays.
	private void WireTriggerFlyouts()
	{
		// Either resource may be missing. A null flyout gets no handler, and its submenus are
		// later skipped.
		_popupPreviewFlyout = TryFindResource("PopupPreviewFlyout") as ContextMenu;
		_overlayPreviewFlyout = TryFindResource("OverlayPreviewFlyout") as ContextMenu;
		if (_popupPreviewFlyout != null)
		{
			_popupPreviewFlyout.Opened += OnPreviewFlyoutOpened;
		}
		if (_overlayPreviewFlyout != null)
		{
			_overlayPreviewFlyout.Opened += OnPreviewFlyoutOpened;
		}
	}

	private void OnPreviewFlyoutOpened(object sender, RoutedEventArgs e)
	{
		// The view model lists are refreshed first so the menus list the current popups and
		// overlays.
		ViewModel.RebuildTriggerLists();
		RebuildTriggerMenus();
	}

	private void RebuildTriggerMenus()
	{
		// The preset menu and the trigger menu are both filled from AvailablePopups and differ
		// only in the command they run.
		MenuItem? popupMenu = FindMenuItemByTag(_popupPreviewFlyout, "PopupTriggerMenu");
		FillTriggerMenu(popupMenu, ViewModel.AvailablePopups, item => ViewModel.ShowPreviewPopupCommand.Execute(item));

		MenuItem? presetMenu = FindMenuItemByTag(_popupPreviewFlyout, "PopupPresetMenu");
		FillTriggerMenu(presetMenu, ViewModel.AvailablePopups, item => ViewModel.LoadPopupPresetCommand.Execute(item));

		MenuItem? overlayMenu = FindMenuItemByTag(_overlayPreviewFlyout, "OverlayTriggerMenu");
		FillTriggerMenu(overlayMenu, ViewModel.AvailableOverlays, item => ViewModel.ShowPreviewOverlayCommand.Execute(item));
	}

	private static MenuItem? FindMenuItemByTag(ContextMenu? menu, string tag)
	{
		if (menu == null)
		{
			return null;
		}

		// Only the direct items of the context menu are searched, not nested submenus.
		return menu.Items.OfType<MenuItem>().FirstOrDefault(item => item.Tag as string == tag);
	}

	private static void FillTriggerMenu<T>(MenuItem? menu, IEnumerable<T> items, Action<T> onInvoke)
	{
		if (menu == null)
		{
			return;
		}

		// The menu is emptied and refilled on every call, so items never pile up. The loop copy
		// gives each click delegate its own item.
		menu.Items.Clear();
		foreach (var item in items)
		{
			var captured = item;
			menu.Items.Add(CreateMenuItem(DescribeTriggerItem(captured!), null, () => onInvoke(captured)));
		}

		// An empty list leaves the submenu disabled rather than opening an empty one.
		menu.IsEnabled = menu.Items.Count > 0;
	}

	private static string DescribeTriggerItem(object item)
	{
		// Unknown types fall back to ToString, or to an empty string when that returns null.
		return item switch
		{
			PopupTriggerItem popup => popup.DisplayName,
			OverlayTriggerItem overlay => overlay.DisplayName,
			_ => item.ToString() ?? string.Empty
		};
	}

	private MenuItem BuildAddFromTemplateMenu(string header, bool asAlertBanner)
	{
		// One child item per popup template. Each one adds a popup from that template, marked as
		// an alert banner when asAlertBanner is true.
		var parent = new MenuItem { Header = header };
		foreach (PopupTemplateItem template in ViewModel.AvailablePopupTemplates)
		{
			var captured = template;
			parent.Items.Add(CreateMenuItem(captured.DisplayName, null, () => AddPopupFromTemplate(captured, asAlertBanner)));
		}
		return parent;
	}

	private void AddPopupFromTemplate(PopupTemplateItem template, bool asAlertBanner)
	{
		ViewModel.AddPopupCommand.Execute(template);

		// Mark the newly added popup as an alert banner.
		if (asAlertBanner && ViewModel.CurrentLayout is { Popups.Count: > 0 } layout)
		{
			layout.Popups[^1].IsAlertBanner = true;
			ViewModel.RebuildStructureTree();
		}
	}

	private MenuItem BuildAddOverlayTemplateMenu(string header)
	{
		var parent = new MenuItem { Header = header };
		foreach (OverlayTemplateItem template in ViewModel.AvailableOverlayTemplates)
		{
			var captured = template;
			parent.Items.Add(CreateMenuItem(captured.DisplayName, null, () => ViewModel.AddOverlayCommand.Execute(captured)));
		}
		return parent;
	}

	/// <summary>
	/// Palette groups are flattened into one submenu. The method is static, so the view model and
	/// the add callback are passed in.
	/// </summary>
	private static MenuItem BuildAddPodMenu(string header, DashboardDesignerViewModel viewModel, Action<PodPaletteItem> addPod)
	{
		var parent = new MenuItem { Header = header };
		foreach (PodPaletteGroup group in viewModel.PaletteItems)
		{
			foreach (PodPaletteItem podItem in group.Items)
			{
				var capturedPod = podItem;
				parent.Items.Add(CreateMenuItem(podItem.DisplayName, null, () => addPod(capturedPod)));
			}
		}
		return parent;
	}

	private EditablePodPlacement? AddPodFromMenu(PodPaletteItem paletteItem, EditableScreenLayer? layer)
	{
		if (layer != null)
		{
			ViewModel.SelectedLayer = layer;
		}

		// The pod is placed at column 0, row 0 with the palette item's default spans. A null
		// result means nothing was added, and nothing else happens.
		EditablePodPlacement? podPlacement = ViewModel.AddPodAt(paletteItem.Type, 0, 0, paletteItem.DefaultColumnSpan, paletteItem.DefaultRowSpan);
		if (podPlacement != null)
		{
			// The new pod gets its visuals, becomes the selection on both the surface and the view
			// model, and is shown in the tree.
			RebuildPodVisuals(podPlacement.PodId);
			DesignerSurface.Select(podPlacement);
			ViewModel.SelectedPod = podPlacement;
			RevealInStructureTree(podPlacement);
		}

		return podPlacement;
	}

	/// <summary>
	/// Sub-B: select the added item in the Structure tree.
	/// RebuildStructureTree produces fresh StructureItem instances across the
	/// whole tree, so the item is located by walking the rebuilt tree rather
	/// than holding a reference to a stale one.
	/// </summary>
	private void RevealInStructureTree(IDesignerItem element)
	{
		// The path runs from a top-level row down to the row for this element.
		List<StructureItem>? path = FindStructurePath(ViewModel.StructureItems, element);
		if (path == null)
		{
			// Structure tree hasn't caught up — rebuild and retry once.
			ViewModel.RebuildStructureTree();
			path = FindStructurePath(ViewModel.StructureItems, element);
		}
		if (path == null)
		{
			return;
		}

		// Every ancestor is expanded, but not the target row itself.
		for (int i = 0; i < path.Count - 1; i++)
		{
			path[i].IsExpanded = true;
		}

		StructureItem target = path[^1];
		// The previous flag value is restored rather than cleared, so a call made while another
		// sync is running keeps that guard up.
		bool wasSyncing = _syncingTreeSelection;
		_syncingTreeSelection = true;
		try
		{
			StructureTree.SetSelectedTreeItems(new[] { target });
			SetStructureSelectionFlags([target]);
		}
		finally
		{
			_syncingTreeSelection = wasSyncing;
		}

		// Brings the selected row into view after its ancestors were expanded.
		StructureTree.RevealItem(target);
	}
}
