/*
 * Handles the designer's selection hooks and its toolbar and menu commands. Selection is kept
 * exclusive: picking a freeform component, overlay ghost or popup ghost clears the others while
 * _suppressStructureSync is set, then calls SyncStructureSelection once at the end. When the
 * composition editor is replaced, the old editor's subscriptions and inspector tracking are
 * removed first and the new ones are added after. Most commands forward to CompositionEditor
 * through null-conditional calls, so they do nothing while no editor exists. Overlay and popup
 * commands run only when the editor is itself an EditableDashboardLayout, and they call
 * ForceRenderFrame afterwards. Library commands save or delete through _dashboardConfigService and
 * then reload the library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Http;
using SimOs.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Services;
using SimOs.Content;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Display;
using SimOs.Display.Contracts;
using Wpf.Ui.Controls;
using Wpf.Ui.Appearance;
using WpfColor = System.Windows.Media.Color;

namespace SimOs.ViewModels;

public partial class DashboardDesignerViewModel
{
    /// <summary>
    /// Backing field for the generated SelectedFreeformComponent property; every assignment,
    /// including null, runs OnSelectedFreeformComponentChanged.
    /// </summary>
    [ObservableProperty]
    private SimOs.Core.Dashboard.Editor.EditableComponentDefinition? _selectedFreeformComponent;

    partial void OnSelectedFreeformComponentChanged(SimOs.Core.Dashboard.Editor.EditableComponentDefinition? value)
    {
        // The flag stays true while other selections are cleared and notifications are raised, and
        // the finally resets it before the single SyncStructureSelection call at the end, even if
        // a handler throws.
        _suppressStructureSync = true;
        try
        {
            if (value is not null)
            {
                // Clearing both ghosts keeps one canvas selection at a time; SelectedPod is left
                // alone here, unlike in the ghost handlers.
                SelectedOverlayGhost = null;
                SelectedPopupGhost = null;
                // Subscribes so that edits to the chosen component reach
                // OnSelectedComponentPropertyChanged.
                value.PropertyChanged += OnSelectedComponentPropertyChanged;
                TrackComponent(value);
                TrackSelectedComponentStyleForContrast(value);
            }

            // These notifications are also raised when value is null, so the inspector and binding
            // panels empty out when the selection is cleared.
            OnPropertyChanged(nameof(SelectedComponentForInspector));
            OnPropertyChanged(nameof(HasSelectedComponent));
            OnPropertyChanged(nameof(ResolvedBindingPreview));
            NotifyBindingAdvisoriesChanged();
            NotifySelectedComponentContrastChanged();
        }
        finally
        {
            _suppressStructureSync = false;
        }

        SyncStructureSelection();
    }

    /// <summary>
    /// The Changing hook runs while CompositionEditor still holds the old editor, so it can
    /// unsubscribe from that editor and untrack its grid before the new one arrives.
    /// </summary>
    partial void OnCompositionEditorChanging(SimOs.Core.Dashboard.Editor.ICompositionEditor? value)
    {
        TrackSelectedComponentStyleForContrast(null);
        if (CompositionEditor is not null)
        {
            CompositionEditor.PropertyChanged -= OnCompositionEditorViewModelSelectedComponentChanged;
            _inspectorBridge?.Untrack(CompositionEditor.Grid);
        }

        // Drops the handler and tracking for _trackedLevel2Component and nulls the field, so edits
        // to that component stop reaching this view model once the editor changes.
        if (_trackedLevel2Component is not null)
        {
            _trackedLevel2Component.PropertyChanged -= OnSelectedComponentPropertyChanged;
            UntrackComponent(_trackedLevel2Component);
            _trackedLevel2Component = null;
        }
    }

    partial void OnCompositionEditorChanged(SimOs.Core.Dashboard.Editor.ICompositionEditor? value)
    {
        if (value is not null)
        {
            value.PropertyChanged += OnCompositionEditorViewModelSelectedComponentChanged;
            // The grid is tracked with a throttle profile whose default is
            // EditThrottles.InputCommit; overlays and popups are tracked with a null profile
            // instead.
            _inspectorBridge?.Track(value.Grid, new ThrottleProfile { Default = EditThrottles.InputCommit });
        }

        OnPropertyChanged(nameof(SelectedComponentForInspector));
        OnPropertyChanged(nameof(HasSelectedComponent));
        OnPropertyChanged(nameof(ResolvedBindingPreview));
        NotifyBindingAdvisoriesChanged();
        // Contrast tracking moves to the new editor's selected component, or to null when the
        // editor was cleared.
        TrackSelectedComponentStyleForContrast(value?.SelectedComponent);
    }

    partial void OnIsLivePreviewEnabledChanged(bool value)
    {
        // Protected view refuses live preview. Example: setting true there sets the flag back to
        // false, which re-enters this handler with false, releases the preview service and clears
        // LivePreviewFrame; the outer call then returns.
        if (value && IsProtectedView)
        {
            IsLivePreviewEnabled = false;
            return;
        }

        // Without a preview service the flag still changes, but no preview is requested or
        // released.
        if (_previewService is null)
        {
            return;
        }

        if (value)
        {
            _previewService.RequestEnabled(this);
        }
        else
        {
            _previewService.ReleaseEnabled(this);
            LivePreviewFrame = null;
        }
    }

    partial void OnDirtyOverlayChanged(DirtyOverlayMode value)
    {
        // The dirty-overlay mode changes what the frame shows, so a render is forced at once.
        ForceRenderFrame();
    }

    partial void OnSelectedScreenConfigChanged(SimOs.Core.Display.ScreenConfiguration? value)
    {
        // The resolution text is derived from the screen configuration, so it is refreshed
        // together with a new frame.
        OnPropertyChanged(nameof(PreviewResolutionText));
        ForceRenderFrame();
    }

    partial void OnSelectedOverlayGhostChanging(EditableOverlayGhost? value)
    {
        // The old ghost is still selected during Changing, so its overlay is untracked before the
        // Changed hook tracks the new one.
        if (SelectedOverlayGhost is not null)
        {
            _inspectorBridge?.Untrack(SelectedOverlayGhost.Overlay);
        }
    }

    partial void OnSelectedOverlayGhostChanged(EditableOverlayGhost? value)
    {
        _suppressStructureSync = true;
        try
        {
            if (value is not null)
            {
                SelectedPod = null;
                // Setting SelectedFreeformComponent to null runs that property's handler, which
                // only raises inspector notifications because its value is null.
                SelectedFreeformComponent = null;
                SelectedPopupGhost = null;
                // Selecting an overlay also switches the inspector to its overlay page.
                InspectorMode = InspectorMode.Overlay;
                _inspectorBridge?.Track(value.Overlay, null);
            }
        }
        finally
        {
            _suppressStructureSync = false;
        }
        SyncStructureSelection();
    }

    partial void OnSelectedPopupGhostChanging(EditablePopupGhost? value)
    {
        // As with overlays, the previous popup is untracked before the new selection is tracked.
        if (SelectedPopupGhost is not null)
        {
            _inspectorBridge?.Untrack(SelectedPopupGhost.Popup);
        }
    }

    partial void OnSelectedPopupGhostChanged(EditablePopupGhost? value)
    {
        _suppressStructureSync = true;
        try
        {
            // Mirrors the overlay handler: pod, component and overlay selections are cleared and
            // the inspector switches to popup mode.
            if (value is not null)
            {
                SelectedPod = null;
                SelectedFreeformComponent = null;
                SelectedOverlayGhost = null;
                InspectorMode = InspectorMode.Popup;
                _inspectorBridge?.Track(value.Popup, null);
            }
        }
        finally
        {
            _suppressStructureSync = false;
        }
        SyncStructureSelection();
    }

    partial void OnPaletteFilterChanged(string value)
    {
        ApplyPaletteFilter();
    }

    partial void OnStructureFilterChanged(string value)
    {
        ApplyStructureFilter(value);
    }

    partial void OnIsStructureViewChanged(bool value)
    {
    }

    [RelayCommand]
    private void LoadLayout(DashboardLayout layout)
    {
        // The stored layout is converted to an editable copy and replaces the editor's whole
        // state; nothing happens when no editor exists.
        CompositionEditor?.ResetToLayout(EditableDashboardLayout.FromLayout(layout));
    }

    [RelayCommand]
    private void NewLayout()
    {
        var screen = new DashboardScreen();
        // A new layout starts with one screen that holds a single primary flight display pod at
        // row 0, column 0.
        screen.Pods.Add(new PodPlacement { Row = 0, Column = 0, PodType = PodType.PrimaryFlightDisplay });

        var layout = new DashboardLayout
        {
            Name = "Untitled Layout",
            Description = "New dashboard layout",
            CreatedAt = DateTimeOffset.UtcNow,
            ModifiedAt = DateTimeOffset.UtcNow
        };

        layout.Screens.Add(screen);
        CompositionEditor?.ResetToLayout(EditableDashboardLayout.FromLayout(layout));
    }

    [RelayCommand(CanExecute = nameof(AreScreenCommandsEnabled))]
    private void AddScreen()
    {
        // The pattern match needs a non-null editor with an EditableDashboardLayout, so
        // CompositionEditor can be used below without a null check.
        if (CompositionEditor?.EditableLayout is not EditableDashboardLayout layout)
        {
            return;
        }

        // The label counts from the current screen count, so with 2 screens the new one is "Screen
        // 3"; after a removal, labels can repeat.
        var screen = new DashboardScreen
        {
            Description = $"Screen {layout.Screens.Count + 1}"
        };
        screen.Pods.Add(new PodPlacement { Row = 0, Column = 0, PodType = PodType.PrimaryFlightDisplay });

        layout.Screens.Add(EditableDashboardScreen.FromScreen(screen));
        // The new screen, appended last, becomes the selected screen.
        CompositionEditor.SelectedEditableScreen = layout.Screens.Last();
    }

    [RelayCommand(CanExecute = nameof(AreScreenCommandsEnabled))]
    private void RemoveScreen(EditableDashboardScreen? screen)
    {
        // The last remaining screen is never removed; at least two screens must exist.
        if (screen is null || CompositionEditor?.EditableLayout is not EditableDashboardLayout layout || layout.Screens.Count <= 1)
        {
            return;
        }

        layout.Screens.Remove(screen);
        // Selection falls back to the first remaining screen.
        CompositionEditor.SelectedEditableScreen = layout.Screens.FirstOrDefault();
    }

    [RelayCommand]
    private void AddLayer()
    {
        CompositionEditor?.AddLayer();
    }

    [RelayCommand]
    private void RemoveLayer(EditableScreenLayer? layer)
    {
        CompositionEditor?.RemoveLayer(layer);
    }

    [RelayCommand]
    private void MoveLayerUp(EditableScreenLayer? layer)
    {
        CompositionEditor?.MoveLayerUp(layer);
    }

    [RelayCommand]
    private void MoveLayerDown(EditableScreenLayer? layer)
    {
        CompositionEditor?.MoveLayerDown(layer);
    }

    [RelayCommand]
    private void ReorderLayer((int From, int To) move)
    {
        // The tuple carries source and target indices from the view's drag-reorder.
        CompositionEditor?.MoveLayer(move.From, move.To);
    }

    [RelayCommand]
    private void MovePodToLayer((EditablePodPlacement Pod, EditableScreenLayer Layer) move)
    {
        CompositionEditor?.MovePod(move.Pod, move.Layer);
    }

    [RelayCommand]
    private async Task DuplicateLayoutAsync(DashboardLayout? layout)
    {
        if (layout is null)
        {
            return;
        }

        // The clone gets a new hyphen-free 32-digit GUID id and fresh timestamps, and its name is
        // suffixed, for example "Cockpit" becomes "Cockpit Copy"; the library is reloaded after
        // the save so the copy appears.
        var clone = layout.Clone();
        clone.Name = $"{layout.Name} Copy";
        clone.Id = Guid.NewGuid().ToString("N");
        clone.CreatedAt = DateTimeOffset.UtcNow;
        clone.ModifiedAt = DateTimeOffset.UtcNow;

        await _dashboardConfigService.SaveAsync(clone);
        await LoadLibraryAsync();
    }

    [RelayCommand]
    private async Task DeleteLayoutAsync(DashboardLayout? layout)
    {
        // A blank id means the layout was never stored, so there is nothing to delete.
        if (layout is null || string.IsNullOrWhiteSpace(layout.Id))
        {
            return;
        }

        await _dashboardConfigService.DeleteAsync(layout.Id);
        await LoadLibraryAsync();
    }

    [RelayCommand]
    private void ToggleLeftPanel()
    {
        IsLeftPanelVisible = !IsLeftPanelVisible;
    }

    [RelayCommand]
    private void ToggleStructureView()
    {
        IsStructureView = !IsStructureView;
    }

    [RelayCommand]
    private void ShowPalette()
    {
        InspectorMode = InspectorMode.Widget;
        // The palette lives on left tab index 1 and the structure tree on index 0.
        ActiveLeftTabIndex = 1;
    }

    [RelayCommand]
    private void ShowStructure()
    {
        InspectorMode = InspectorMode.Structure;
        ActiveLeftTabIndex = 0;
        IsStructureView = true;
        // Opening the structure view syncs the tree highlight with the current selection.
        SyncStructureSelection();
    }

    [RelayCommand]
    private void ToggleOverlayLayer()
    {
        // This command needs the editor object itself to be an EditableDashboardLayout, not merely
        // one that exposes such a layout.
        if (CompositionEditor is not EditableDashboardLayout editableLayout)
        {
            return;
        }

        // This forces the flag to true when OverlayLayer is null; if a layer exists, the flag
        // is flipped.
        editableLayout.OverlaysEnabled = editableLayout.OverlayLayer != null ? !editableLayout.OverlaysEnabled : true;
        // A render is forced so the overlay visibility change shows without waiting for the next
        // frame.
        ForceRenderFrame();
    }

    [RelayCommand]
    private void AddOverlay(OverlayTemplateItem? template)
    {
        if (CompositionEditor is not EditableDashboardLayout editableLayout || template == null)
        {
            return;
        }
        var overlay = template.FactoryFunc();
        // Each added overlay gets its own id, even when several come from the same template.
        overlay.Id = Guid.NewGuid().ToString("N");
        editableLayout.OverlayLayer.Overlays.Add(overlay);
        // Selecting the new ghost runs its handler, which clears other selections and opens the
        // overlay inspector.
        SelectedOverlayGhost = new EditableOverlayGhost(overlay);
        ForceRenderFrame();
    }

    [RelayCommand]
    private void RemoveOverlay()
    {
        if (CompositionEditor is not EditableDashboardLayout editableLayout ||
            SelectedOverlayGhost == null)
        {
            return;
        }
        editableLayout.OverlayLayer.Overlays.Remove(SelectedOverlayGhost.Overlay);
        // Clearing the selection untracks the removed overlay through the Changing hook.
        SelectedOverlayGhost = null;
        ForceRenderFrame();
    }

    [RelayCommand]
    private void TogglePopupLayer()
    {
        if (CompositionEditor is not EditableDashboardLayout editableLayout)
        {
            return;
        }

        // As with overlays, the flag becomes true when there is no PopupLayer and is flipped otherwise.
        editableLayout.PopupsEnabled = editableLayout.PopupLayer != null ? !editableLayout.PopupsEnabled : true;
        ForceRenderFrame();
    }

    [RelayCommand]
    private void AddPopup(PopupTemplateItem? template)
    {
        if (CompositionEditor is not EditableDashboardLayout editableLayout || template == null)
        {
            return;
        }
        var popup = template.FactoryFunc();
        // Like overlays, each added popup gets a fresh id and becomes the selection.
        popup.Id = Guid.NewGuid().ToString("N");
        editableLayout.PopupLayer.Popups.Add(popup);
        SelectedPopupGhost = new EditablePopupGhost(popup);
        ForceRenderFrame();
    }

    [RelayCommand]
    private void RemovePopup()
    {
        if (CompositionEditor is not EditableDashboardLayout editableLayout ||
            SelectedPopupGhost == null)
        {
            return;
        }
        editableLayout.PopupLayer.Popups.Remove(SelectedPopupGhost.Popup);
        SelectedPopupGhost = null;
        ForceRenderFrame();
    }


    [RelayCommand]
    private void CalculatePreviewSize()
    {
        if (CompositionEditor?.SelectedPod is null)
        {
            return;
        }

        // Math.Round uses banker's rounding here, so a resolved width of 240.5 becomes 240 and
        // 241.5 becomes 242.
        UsePodSnippetPreviewCodec();
        var size = LivePreviewFrameRenderer.ResolvePreviewSize(CompositionEditor.SelectedPod, FreeformComponentPreviewSize);
        PreviewBitmapWidth = (int)Math.Round(size.Width);
        PreviewBitmapHeight = (int)Math.Round(size.Height);
        TrackComponentPixelSize(CompositionEditor.SelectedPod, PreviewBitmapWidth, PreviewBitmapHeight);
    }

    [RelayCommand]
    private void MatchPodPreviewSize()
    {
        if (CompositionEditor?.SelectedPod is null)
        {
            return;
        }

        // The preview takes the pod's own size, clamped to at least 1 pixel, so a pod with width 0
        // gives a width of 1.
        PreviewBitmapWidth = Math.Max(1, CompositionEditor.SelectedPod.Width);
        PreviewBitmapHeight = Math.Max(1, CompositionEditor.SelectedPod.Height);
        TrackComponentPixelSize(CompositionEditor.SelectedPod, PreviewBitmapWidth, PreviewBitmapHeight);
    }

    [RelayCommand]
    private void EnterSelectedPodComposition()
    {
        // Entering composition needs both an EditableDashboardLayout editor and a selected pod.
        if (CompositionEditor is EditableDashboardLayout layout && layout.SelectedPod is not null)
        {
            EnterPodComposition(layout.SelectedPod);
        }
    }

    [RelayCommand]
    private void ExitComposition()
    {
        if (CompositionEditor is EditableDashboardLayout layout)
        {
            layout.ExitComposition();
        }
    }

    [RelayCommand]
    private void AddPod(PodType podType)
    {
        CompositionEditor?.AddPod(podType);
    }

    [RelayCommand]
    private void DeleteSelectedPod()
    {
        CompositionEditor?.DeleteSelectedPod();
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        // A selected pod takes priority: when a pod and a freeform component are both selected,
        // only the pod is deleted.
        if (CompositionEditor?.SelectedPod is not null)
        {
            CompositionEditor.DeleteSelectedPod();
            return;
        }

        if (SelectedFreeformComponent is not null)
        {
            RemoveFreeformComponent();
        }
    }

    [RelayCommand]
    private void DuplicateSelectedPod()
    {
        CompositionEditor?.DuplicateSelectedPod();
    }

    [RelayCommand]
    private void CopySelected()
    {
        if (CompositionEditor?.SelectedPod is not null)
        {
            CompositionEditor.CopySelectedPod();
            return;
        }

        if (SelectedFreeformComponent is not null)
        {
            // Components are copied as a definition snapshot into a separate clipboard field, not
            // into the editor's pod clipboard.
            _canvasClipboardComponent = SelectedFreeformComponent.ToDefinition();
        }
    }

    [RelayCommand]
    private void CutSelected()
    {
        if (CompositionEditor?.SelectedPod is not null)
        {
            // Cut is a copy followed by a delete, so the pod stays pasteable from the editor
            // clipboard.
            CompositionEditor.CopySelectedPod();
            CompositionEditor.DeleteSelectedPod();
            return;
        }

        if (SelectedFreeformComponent is not null)
        {
            _canvasClipboardComponent = SelectedFreeformComponent.ToDefinition();
            RemoveFreeformComponent();
        }
    }

    [RelayCommand]
    private void PasteItem()
    {
        // The canvas clipboard takes priority, and this method never clears it, so repeated pastes
        // reuse the same definition and the pod clipboard is skipped while it is set.
        if (_canvasClipboardComponent is not null)
        {
            // Paste to freeform canvas at offset position
            PasteToCanvasAtOffset(SimOs.Interface.Styling.CompositionClipboard.OffsetDelta);
        }
        else if (CompositionEditor?.ClipboardPod is not null)
        {
            // Falls back to the editor's pod clipboard only when no component definition is held.
            CompositionEditor.PasteClipboardPod();
        }
    }

    [RelayCommand]
    private void GroupIntoPod()
    {
        CompositionEditor?.GroupSelectedIntoPod();
    }

    [RelayCommand]
    private void UngroupPod()
    {
        CompositionEditor?.UngroupSelectedPod();
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // Runs only while CanUndo allows it; Redo is gated by CanRedo in the same way.
        CompositionEditor?.Undo();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        CompositionEditor?.Redo();
    }

    [RelayCommand]
    private void SendToDisplay()
    {
        // Only the status footer is updated, with connected set to true; this method sends no
        // scene data.
        UpdateStatusFooter("Scene send to display requested", connected: true);
    }
}
