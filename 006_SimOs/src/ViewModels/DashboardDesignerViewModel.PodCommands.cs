/*
 * Drives the designer's Level 1 commands for overlay and popup ghosts, pods, freeform components
 * and the clipboard, and moves editing into and out of a Level 2 composition editor. The state
 * these methods share is CurrentLayout, the selection properties, CompositionEditor and
 * _activeHistory. _activeHistory points at _level1History until an Enter*Composition method swaps
 * it to _level2History, and ReleaseCompositionEditor swaps it back. Edits are recorded in one of
 * two ways: as history actions (Record), or as a snapshot bracket of PushSnapshotUndo, then the
 * mutation, then CommitSnapshotUndo or CancelSnapshotUndo. Ghost collections are rebuilt wholesale
 * after popup edits and on exit from composition, not patched item by item.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using SimOs.Core.Dashboard.Templates;
using System.Text.Json.Serialization;
using System.Windows;

namespace SimOs.ViewModels
{
    public partial class DashboardDesignerViewModel : ObservableObject, IDesignerCommands, IDisposable
    {
        // ===== Overlay app-wrapper configuration =====

        public void RebuildOverlayGhosts()
        {
            // Clearing first disposes the old ghosts and drops the selection, so a null layout
            // still leaves an empty, consistent ghost list.
            ClearOverlayGhosts();
            if (CurrentLayout?.Overlays == null) return;
            // The layout's target resolution is read once and handed to every ghost, so all ghosts
            // from one rebuild share the same base size.
            double baseW = CurrentLayout.TargetWidth;
            double baseH = CurrentLayout.TargetHeight;
            foreach (EditableOverlayDefinition overlay in CurrentLayout.Overlays)
            {
                OverlayGhosts.Add(new EditableOverlayGhost(overlay, baseW, baseH));
            }
        }

        private void ClearOverlayGhosts()
        {
            // The selection is nulled before disposal so SelectedOverlayGhost never refers to a
            // disposed ghost that has left the collection.
            SelectedOverlayGhost = null;
            foreach (EditableOverlayGhost ghost in OverlayGhosts)
            {
                ghost.Dispose();
            }
            OverlayGhosts.Clear();
        }

        [RelayCommand]
        private void TogglePopupLayer()
        {
            // Ghosts are built lazily, only when the layer becomes visible and none exist yet.
            // Hiding the layer leaves existing ghosts in place.
            IsPopupLayerVisible = !IsPopupLayerVisible;
            if (IsPopupLayerVisible && PopupGhosts.Count == 0)
            {
                // With a null CurrentLayout the lifted comparison is false, so nothing is built.
                if (CurrentLayout?.Popups.Count > 0)
                {
                    RebuildPopupGhosts();
                }
            }
        }

        [RelayCommand]
        private void AddPopup(PopupTemplateItem? template)
        {
            if (CurrentLayout == null) return;
            // CreateVersion7 produces a time-ordered GUID. It is formatted in the default
            // hyphenated form, unlike pasted component ids further down.
            string newId = System.Guid.CreateVersion7().ToString();
            // The fallback name counts existing popups, so with two popups it starts as "Popup 3"
            // before MakeUniqueName sees the existing names.
            string uniqueName = MakeUniqueName(
                template?.DisplayName ?? $"Popup {CurrentLayout.Popups.Count + 1}",
                CurrentLayout.Popups.Select(existing => existing.Name));

            // Templates are authoritative when present. Without a template, or
            // for a custom template, the bare-shell definition below is used.
            PopupDefinition? definition = template?.Definition;
            // A template that has no definition and is not Custom falls back to the built-in
            // builder. A null template or a Custom one gets the 200x80 fixed-position shell below.
            if (definition == null && template != null && template.PopupType != PopupType.Custom)
            {
                // No definition on the template — build from the type's
                // built-in C# builder.
                definition = BuiltInPopupDefinitions.CreateDefinition(
                    id: newId,
                    name: uniqueName,
                    type: template.PopupType,
                    isAlertBanner: false);
            }

            // The record `with` expression copies the template's definition with the new Id and
            // Name, leaving the template's own definition unchanged. Without a definition, the
            // result is a 200x80 Custom shell with manual positioning.
            EditablePopupDefinition fresh = definition != null
                ? EditablePopupDefinition.FromDomain(definition with { Id = newId, Name = uniqueName })
                : new EditablePopupDefinition
                {
                    Id = newId,
                    Name = uniqueName,
                    PopupType = PopupType.Custom,
                    Width = 200d,
                    Height = 80d,
                    PositionMode = OverlayPositionMode.Manual,
                };
            // The new popup is handed to an AddPopupAction on the layout's popup list through
            // whichever history is currently active.
            _activeHistory!.Record(new AddPopupAction(fresh, CurrentLayout.Popups));
            MarkDirty();
            // The rebuild runs after recording so the ghost list follows the popup list. It also
            // clears the popup selection.
            RebuildPopupGhosts();
        }

        [RelayCommand]
        private void RemovePopup()
        {
            // The command form needs a selected ghost. DeletePopup itself can be called with any
            // popup.
            if (CurrentLayout == null || SelectedPopupGhost == null) return;
            DeletePopup(SelectedPopupGhost.Popup);
        }

        /// <summary>
        /// Deletes <paramref name="popup"/> via history so Ctrl+Z restores it.
        /// </summary>
        public void DeletePopup(EditablePopupDefinition popup)
        {
            if (CurrentLayout == null) return;
            // This is a reference comparison, so only the exact popup being removed drops the
            // selection.
            if (SelectedPopupGhost?.Popup == popup)
            {
                SelectedPopupGhost = null;
            }
            _activeHistory!.Record(new RemovePopupAction(popup, CurrentLayout.Popups));
            MarkDirty();
            RebuildPopupGhosts();
        }

        /// <summary>
        /// Clones <paramref name="popup"/> by round-tripping it through the domain
        /// model so the duplicate carries over every child definition (visibility,
        /// logic, components) rather than just the scalar properties.
        /// </summary>
        public void DuplicatePopup(EditablePopupDefinition popup)
        {
            if (CurrentLayout == null) return;
            EditablePopupDefinition copy = EditablePopupDefinition.FromDomain(popup.ToDomain());
            // A fresh id keeps the copy distinct. The name only gets a suffix, so "Speed" becomes
            // "Speed Copy".
            copy.Id = System.Guid.CreateVersion7().ToString();
            copy.Name = popup.Name + " Copy";
            // Reuse add action — the new popup lands in the same list.
            _activeHistory!.Record(new AddPopupAction(copy, CurrentLayout.Popups));
            MarkDirty();
            RebuildPopupGhosts();
        }

        /// <summary>
        /// Flips <paramref name="popup"/>.IsEnabled via a PropertyChangeAction<bool>
        /// so Ctrl+Z undoes the flip along with any other property-panel edit.
        /// </summary>
        public void TogglePopupEnabled(EditablePopupDefinition popup)
        {
            // The old value is captured before recording. The action gets oldValue and !oldValue,
            // and its setter assigns inside the popup's SuppressRecording scope, so the action's
            // own assignment is not tracked as a second edit.
            bool oldValue = popup.IsEnabled;
            _activeHistory!.Record(new PropertyChangeAction<bool>(
                value =>
                {
                    using (popup.SuppressRecording())
                    {
                        popup.IsEnabled = value;
                    }
                },
                oldValue,
                !oldValue,
                $"Toggle Popup \"{popup.Name}\""));
            MarkDirty();
            // The popup list itself is unchanged, so the canvas is refreshed instead of rebuilding
            // the ghosts.
            RefreshCanvas();
        }

        public void RebuildPopupGhosts()
        {
            // This mirrors RebuildOverlayGhosts: it clears, returns on no layout, then creates one
            // ghost per popup at the layout's target size.
            ClearPopupGhosts();
            if (CurrentLayout?.Popups == null) return;
            double baseW = CurrentLayout.TargetWidth;
            double baseH = CurrentLayout.TargetHeight;
            foreach (EditablePopupDefinition popup in CurrentLayout.Popups)
            {
                PopupGhosts.Add(new EditablePopupGhost(popup, baseW, baseH));
            }
        }

        private void ClearPopupGhosts()
        {
            // The selection is cleared before disposal for the same reason as in
            // ClearOverlayGhosts.
            SelectedPopupGhost = null;
            foreach (EditablePopupGhost ghost in PopupGhosts)
            {
                ghost.Dispose();
            }
            PopupGhosts.Clear();
        }

        [RelayCommand]
        private void CalculatePreviewSize()
        {
            if (CurrentLayout == null) return;

            // With a pod editor open, the simulated spans are written into the pod's designed
            // spans. This is a plain assignment with no history action.
            if (PodCompositionEditor != null)
            {
                PodCompositionEditor.Pod.DesignedColumnSpan = SimulateGridCols;
                PodCompositionEditor.Pod.DesignedRowSpan = SimulateGridRows;
            }

            // With no pod editor the origin is cell (0,0). For example, SimulateGridCols 2 and
            // SimulateGridRows 1 size the preview to a 2x1 block at the top-left.
            int pcCol = PodCompositionEditor?.Pod.Column ?? 0;
            int pcRow = PodCompositionEditor?.Pod.Row ?? 0;
            ApplyPodPreviewSize(pcCol, pcRow, SimulateGridCols, SimulateGridRows);
        }

        /// <summary>
        /// Sizes the preview to the edited pod's authored grid cell.
        /// </summary>
        [RelayCommand]
        private void MatchPodPreviewSize()
        {
            if (CurrentLayout == null || PodCompositionEditor == null) return;
            // This uses the pod's authored ColumnSpan and RowSpan rather than the simulated spans.
            ApplyPodPreviewSize(PodCompositionEditor.Pod);
        }

        /// <summary>
        /// Pod-source overload — uses the pod's authored Column/Row/ColumnSpan/
        /// RowSpan.
        /// </summary>
        private void ApplyPodPreviewSize(EditablePodPlacement pod)
        {
            ApplyPodPreviewSize(pod.Column, pod.Row, pod.ColumnSpan, pod.RowSpan);
        }

        /// <summary>
        /// Internal helper shared by both the pod-source and sim-source overloads.
        /// Clamps all inputs to valid grid bounds before computing the cell rect.
        /// Size-only: no undo action and no dirty flag.
        /// </summary>
        private void ApplyPodPreviewSize(int column, int row, int columnSpan, int rowSpan)
        {
            if (CurrentLayout == null) return;
            var grid = ActiveGrid;
            // A grid with no columns or rows returns early and leaves the previous preview size
            // untouched.
            if (grid.Columns <= 0 || grid.Rows <= 0) return;

            // Clamp col/row and span to valid bounds.
            int col = Math.Clamp(column, 0, grid.Columns - 1);
            int row2 = Math.Clamp(row, 0, grid.Rows - 1);
            // Math.Max keeps the upper bound at least 1, so Math.Clamp is never given a max below
            // its min of 1.
            int spanX = Math.Clamp(columnSpan, 1, Math.Max(1, grid.Columns - col));
            int spanY = Math.Clamp(rowSpan, 1, Math.Max(1, grid.Rows - row2));

            Rect cell = GridCellCalculator.GetCellBounds(
                col, row2, spanX, spanY, grid,
                CurrentLayout.TargetWidth, CurrentLayout.TargetHeight);
            // Math.Round uses banker's rounding, so 2.5 becomes 2. The Max floor turns a sub-pixel
            // cell such as 0.4 into 1.
            Level2PreviewWidth = Math.Max(1, (int)Math.Round(cell.Width));
            Level2PreviewHeight = Math.Max(1, (int)Math.Round(cell.Height));
        }

        public void EnterPodComposition(EditablePodPlacement pod)
        {
            // Only one composition editor may be open, so a second entry request is ignored.
            if (CompositionEditor != null) return;

            // Migrate and persist inside the same using block: the setters fire
            // PropertyChanged, and the suppress scope must close before any
            // subsequent history reads.
            PodPlacement domain = pod.ToDomain();
            // The migration counts as a no-op only when it returns the very same instance. Any new
            // instance is copied back onto the editable pod.
            PodPlacement migrated = LegacyPodMigration.MigratePod(domain);
            if (!ReferenceEquals(migrated, domain))
            {
                using (pod.SuppressRecording())
                {
                    pod.PrimaryBinding = migrated.PrimaryBinding;
                    pod.CycleBindings = migrated.CycleBindings;
                    // An empty migrated Bindings list is stored as null rather than as an empty
                    // collection.
                    pod.Bindings = migrated.Bindings?.Count > 0
                        ? new System.Collections.ObjectModel.ObservableCollection<string>(migrated.Bindings)
                        : null;
                    pod.ComponentStyle = migrated.ComponentStyle;
                    pod.Rules = migrated.Rules;
                    pod.Bands = migrated.Bands;
                    pod.Triggers = migrated.Triggers;
                    // Migrated components are applied only when the pod has none, so authored
                    // components are never replaced. ComponentGrid is set only together with them.
                    if (pod.Components == null || pod.Components.Count == 0)
                    {
                        if (migrated.Components != null && migrated.Components.Count > 0)
                        {
                            pod.ComponentGrid = migrated.ComponentGrid is not null
                                ? EditableComponentGrid.FromDomain(migrated.ComponentGrid)
                                : null;
                            pod.Components = new System.Collections.ObjectModel.ObservableCollection<EditableComponentDefinition>();
                            foreach (ComponentDefinition component in migrated.Components)
                            {
                                EditableComponentDefinition editableComponent = EditableComponentDefinition.FromDomain(component);
                                pod.Components.Add(editableComponent);
                            }
                        }
                    }
                }
            }

            // The editor's exit request is wired to ExitComposition, which
            // ReleaseCompositionEditor later unwires.
            PodCompositionEditorViewModel vm = new(pod);
            vm.ExitRequested += ExitComposition;
            // Seed simulate-spans and tentative preview size from the pod's
            // authored cell so Calculate Preview Size reproduces the live render
            // when the user hasn't dragged a resize yet.
            SimulateGridCols = pod.ColumnSpan;
            SimulateGridRows = pod.RowSpan;
            ApplyPodPreviewSize(pod);

            // Level 2 gets its own clean history — Level 1 stays untouched
            PrepareLevel2History(pod);
            // The active history is switched before the editor receives it, so records made during
            // the rest of entry land in Level 2.
            _activeHistory = _level2History;
            vm.SetHistoryService(_level2History);

            // Clear Level 1 inspector tracking, wire Level 2's
            _inspectorBridge?.UntrackAll();
            RebuildInspectorBridge();

            // CompositionEditor is assigned only after history and inspector wiring. The history
            // panel and structure tree are then rebuilt so they read the new editor.
            CompositionEditor = vm;
            RebuildHistoryPanel();
            RebuildStructureTree();
        }

        [RelayCommand]
        private void EnterSelectedPodComposition()
        {
            if (SelectedPod != null)
                EnterPodComposition(SelectedPod);
        }

        /// <summary>
        /// Clears the active composition editor: commits pending edits, detaches
        /// the exit wire, and restores Level 1's history.
        /// No-op when no editor is active.
        /// </summary>
        private bool ReleaseCompositionEditor()
        {
            if (CompositionEditor == null) return false;

            // The editor is held in a local because the property is nulled below. Commit runs
            // first, while the editor still owns its history.
            ICompositionEditor ed = CompositionEditor;
            ed.Commit();
            // Unsubscribing stops a later ExitRequested from the released editor from calling
            // ExitComposition again.
            ed.ExitRequested -= ExitComposition;
            ed.SetHistoryService(null);
            CompositionEditor = null;

            // Restore Level 1 as the active history target
            _activeHistory = _level1History;

            return true;
        }

        [RelayCommand]
        private void ExitComposition()
        {
            // This is read before release swaps the active history. Any Level 2 entries make the
            // layout dirty on exit.
            bool hadLevel2History = _level2History.EntryLabels.Count > 0;

            // When no editor is active, the whole exit sequence is skipped.
            if (!ReleaseCompositionEditor()) return;

            // Rewire Level 1 inspector targets
            RebuildInspectorBridge();
            if (CurrentLayout != null)
            {
                _inspectorBridge?.Track(CurrentLayout, null);
                // The theme is tracked with the continuous-edit throttle profile, while the layout
                // itself is tracked with none.
                _inspectorBridge?.Track(CurrentLayout.Theme, new ThrottleProfile { Default = EditThrottles.ContinuousEdit });
                TrackThemeForContrast(CurrentLayout.Theme);
                RetrackActiveGrid();
            }
            // Each Level 1 selection that is still set is re-tracked in the rebuilt inspector
            // bridge.
            if (SelectedPod != null)
                TrackPod(SelectedPod);
            if (SelectedFreeformComponent != null)
                TrackComponent(SelectedFreeformComponent);
            if (SelectedLayer != null)
                _inspectorBridge?.Track(SelectedLayer, null);
            if (SelectedOverlayGhost != null)
                _inspectorBridge?.Track(SelectedOverlayGhost.Overlay, null);
            if (SelectedPopupGhost != null)
                _inspectorBridge?.Track(SelectedPopupGhost.Popup, null);

            // Rebuilding replaces every ghost from the current lists and also clears both ghost
            // selections.
            RebuildOverlayGhosts();
            RebuildPopupGhosts();

            if (hadLevel2History)
                MarkDirty();

            // Refresh history panel and structure tree for Level 1. Both would
            // otherwise keep showing the closed Level 2 editor because their
            // ExitRequested subscriptions to the editor fire before the editor
            // is nulled out here.
            RebuildHistoryPanel();
            RebuildStructureTree();
        }

        private void PrepareLevel2History(object target)
        {
            // The Level 2 history is kept when the same target is entered again and replaced when
            // the target changes. For example, leaving pod A and re-entering A keeps its undo
            // stack, while entering pod B starts fresh.
            if (_lastLevel2Target != target)
            {
                // Both handlers are detached before Dispose and attached to the new instance, so
                // the old service stops notifying the view model.
                _level2History.HistoryChanged -= OnHistoryChanged;
                _level2History.HistoryChanged -= OnLevel2HistoryChanged;
                _level2History.Dispose();
                _level2History = new DesignerActionHistoryService();
                _level2History.HistoryChanged += OnHistoryChanged;
                _level2History.HistoryChanged += OnLevel2HistoryChanged;
            }
            // The target is updated on every call, including when the history is reused.
            _lastLevel2Target = target;
        }

        public void EnterOverlayComposition(EditableOverlayDefinition overlay)
        {
            // This follows the same order as EnterPodComposition, without the migration and
            // preview sizing steps.
            if (CompositionEditor != null) return;
            OverlayCompositionEditorViewModel vm = new(overlay);
            vm.ExitRequested += ExitComposition;
            PrepareLevel2History(overlay);
            _activeHistory = _level2History;
            vm.SetHistoryService(_level2History);
            _inspectorBridge?.UntrackAll();
            RebuildInspectorBridge();
            CompositionEditor = vm;
            RebuildHistoryPanel();
            RebuildStructureTree();
        }

        /// <summary>
        /// Opens composition on a popup — same shape as EnterPodComposition.
        /// </summary>
        public void EnterPopupComposition(EditablePopupDefinition popup)
        {
            if (CompositionEditor != null) return;
            PopupCompositionEditorViewModel vm = new(popup);
            vm.ExitRequested += ExitComposition;
            PrepareLevel2History(popup);
            _activeHistory = _level2History;
            vm.SetHistoryService(_level2History);
            _inspectorBridge?.UntrackAll();
            RebuildInspectorBridge();
            CompositionEditor = vm;
            RebuildHistoryPanel();
            RebuildStructureTree();
        }

        [RelayCommand]
        private void AddPod(PodType type)
        {
            if (CurrentLayout == null) return;
            (int col, int row) = FindFirstEmptyCell();
            // FindFirstEmptyCell signals a full grid with a negative column, and then no pod is
            // created.
            if (col < 0) return; // grid full

            // Each pod type starts with its own default binding.
            string defaultBinding = GetDefaultBinding(type);
            EditablePodPlacement newPod = CurrentLayout.CreatePod(type, defaultBinding, col, row);
            // The pod is recorded against TargetPodCollection, not directly against the layout's
            // root pod list.
            _activeHistory!.Record(new AddPodAction(newPod, TargetPodCollection!));
            MarkDirty();
        }

        // Returns null when no layout is loaded.
        public EditablePodPlacement? AddPodAt(PodType type, int column, int row, int colSpan = 1, int rowSpan = 1)
        {
            if (CurrentLayout == null) return null;
            string defaultBinding = GetDefaultBinding(type);
            // Unlike AddPod, this passes explicit spans and the active grid to CreatePod.
            EditablePodPlacement newPod = CurrentLayout.CreatePod(type, defaultBinding, column, row, colSpan, rowSpan, ActiveGrid);
            _activeHistory!.Record(new AddPodAction(newPod, TargetPodCollection!));
            MarkDirty();
            return newPod;
        }

        /// <summary>
        /// Same as AddPodAt but no history record — Level 1 drag-create already
        /// captures a snapshot that owns the undo. Recording both would
        /// double-step Ctrl+Z.
        /// </summary>
        public EditablePodPlacement? AddPodToActiveLayerWithoutHistory(PodType type, int column, int row, int colSpan = 1, int rowSpan = 1)
        {
            if (CurrentLayout == null) return null;
            string defaultBinding = GetDefaultBinding(type);
            EditablePodPlacement newPod = CurrentLayout.CreatePod(type, defaultBinding, column, row, colSpan, rowSpan, ActiveGrid);
            // The pod is added directly with no MarkDirty call. The caller's snapshot owns both
            // the undo step and the dirty state.
            TargetPodCollection!.Add(newPod);
            return newPod;
        }

        [RelayCommand]
        private void DeleteSelectedPod()
        {
            if (CurrentLayout == null || SelectedPod == null)
            {
                return;
            }

            EditablePodPlacement pod = SelectedPod;
            // When no collection holds the pod, nothing is recorded and the selection is kept.
            ObservableCollection<EditablePodPlacement>? owningCollection = FindOwningPodCollection(pod);
            if (owningCollection is not null)
            {
                // The original index is passed to the action together with the collection that
                // held the pod.
                int originalIndex = owningCollection.IndexOf(pod);
                _activeHistory!.Record(new RemovePodAction(pod, owningCollection, originalIndex));
                // The selection is cleared only after the removal has been recorded.
                SelectedPod = null;
                MarkDirty();
            }
        }

        private ObservableCollection<EditablePodPlacement>? FindOwningPodCollection(EditablePodPlacement pod)
        {
            if (CurrentLayout == null)
            {
                return null;
            }

            // The search order is the active pods, then each screen's layers in order, then the
            // layout's root Pods. The first match wins.
            if (ActivePods.Contains(pod))
            {
                return ActivePods;
            }

            foreach (EditableDashboardScreen screen in CurrentLayout.Screens)
            {
                foreach (EditableScreenLayer layer in screen.Layers)
                {
                    if (layer.Pods.Contains(pod))
                    {
                        return layer.Pods;
                    }
                }
            }

            return CurrentLayout.Pods.Contains(pod) ? CurrentLayout.Pods : null;
        }

        [RelayCommand]
        private void DeleteSelected()
        {
            // At Level 2 only a selected component can be deleted. At Level 1 the priority is
            // overlay, then popup, then pod, then freeform components.
            if (IsLevel2 && CompositionEditor?.SelectedComponent != null)
            {
                CompositionEditor.DeleteSelectedComponentCommand.Execute(null);
            }
            else if (!IsLevel2 && SelectedOverlayGhost != null)
            {
                RemoveOverlay();
            }
            else if (!IsLevel2 && SelectedPopupGhost != null)
            {
                RemovePopup();
            }
            else if (!IsLevel2 && SelectedPod != null)
            {
                DeleteSelectedPod();
            }
            else if (!IsLevel2)
            {
                // Freeform component(s) selected — may be multiple
                DeleteSelectedFreeformComponents();
            }
        }

        private void DeleteSelectedFreeformComponents()
        {
            if (CurrentLayout == null) return;
            // ToList materialises the selection, so removing from FreeformComponents does not
            // alter the sequence being enumerated.
            List<EditableComponentDefinition> toDelete = FreeformComponents.Where(c => c.IsSelected).ToList();
            // With nothing selected, no snapshot is pushed.
            if (toDelete.Count == 0) return;

            // The snapshot brackets every removal, so deleting several components undoes as one
            // step.
            PushSnapshotUndo("Delete freeform component");
            SelectedFreeformComponent = null;
            foreach (EditableComponentDefinition component in toDelete)
            {
                FreeformComponents.Remove(component);
            }
            CommitSnapshotUndo();
            MarkDirty();
        }

        [RelayCommand]
        private void DuplicateSelectedPod()
        {
            if (CurrentLayout == null || SelectedPod == null) return;

            PushSnapshotUndo("Duplicate pod");
            // The selection moves to the duplicate only when DuplicatePod returns one.
            var duplicate = CurrentLayout.DuplicatePod(SelectedPod, ActivePods, ActiveGrid);
            if (duplicate != null)
            {
                SelectedPod = duplicate;
            }
            CommitSnapshotUndo();
            MarkDirty();
        }

        [RelayCommand]
        private void CopySelected()
        {
            // The copy priority is a Level 2 component, then a pod, then a freeform component.
            // Overlay and popup ghosts are not copied.
            if (IsLevel2 && CompositionEditor?.SelectedComponent != null)
            {
                _clipboard.CopyComponent(CompositionEditor.SelectedComponent.ToDomain());
            }
            else if (SelectedPod != null)
            {
                _clipboard.CopyPod(SelectedPod.ToDomain());
            }
            else if (SelectedFreeformComponent != null)
            {
                _clipboard.CopyComponent(SelectedFreeformComponent.ToDomain());
            }
        }

        [RelayCommand]
        private void CutSelected()
        {
            // The delete goes through DeleteSelected, so its priority order decides which item is
            // removed.
            CopySelected();
            DeleteSelectedCommand.Execute(null);
        }

        [RelayCommand]
        private void PasteItem()
        {
            // Pods paste only at Level 1. At Level 2 a clipboard pod is ignored and the component
            // branch is tried instead.
            if (_clipboard.CanPastePod && !IsLevel2 && CurrentLayout != null)
            {
                PushSnapshotUndo("Paste pod");
                // Row and column 0,0 are passed as the placement starting point within the active
                // pods and grid.
                var pasted = _clipboard.PastePod(ActivePods, ActiveGrid, 0, 0);
                if (pasted != null)
                {
                    SelectedPod = pasted;
                    CommitSnapshotUndo();
                    MarkDirty();
                }
                else
                {
                    // A failed pod paste cancels the snapshot, so no empty undo step is left
                    // behind.
                    CancelSnapshotUndo();
                }
            }
            else if (_clipboard.CanPasteComponent)
            {
                ComponentDefinition? domain = _clipboard.PasteComponent();
                if (domain != null)
                {
                    // Domain → Editable. The clone gets a brand-new ComponentId so the
                    // designer sees it as independent of the source on subsequent ops.
                    EditableComponentDefinition editable = EditableComponentDefinition.FromDomain(domain);
                    // The "N" format gives 32 hex digits without hyphens.
                    editable.ComponentId = System.Guid.CreateVersion7().ToString("N");

                    if (IsLevel2 && CompositionEditor != null)
                    {
                        // At Level 2 the paste is recorded as an action with no MarkDirty call.
                        // Exiting composition marks the layout dirty when Level 2 history has
                        // entries.
                        _activeHistory!.Record(new AddComponentAction(
                            editable, CompositionEditor.Components));
                        CompositionEditor.SelectedComponent = editable;
                    }
                    else if (CurrentLayout != null)
                    {
                        PushSnapshotUndo("Paste freeform component");
                        // The paste is offset by 0.02 of the normalised canvas and capped at 1.0,
                        // so 0.5 becomes 0.52 and 0.99 becomes 1.0.
                        editable.NormalizedX = Math.Min(1.0, editable.NormalizedX + 0.02);
                        editable.NormalizedY = Math.Min(1.0, editable.NormalizedY + 0.02);
                        CurrentLayout.FreeformComponents.Add(editable);
                        SelectedFreeformComponent = editable;
                        CommitSnapshotUndo();
                        MarkDirty();
                    }
                }
            }
        }
    }
}
