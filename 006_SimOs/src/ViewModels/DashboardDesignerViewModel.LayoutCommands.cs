/*
 * Drives the dashboard designer's layout lifecycle and its structural edits: loading, creating,
 * saving, duplicating and deleting layouts, plus adding, removing, renaming and reordering
 * screens, layers and overlays. Nearly every edit is wrapped in an action object and passed to a
 * history service's Record, then followed by MarkDirty and whichever property-change, canvas or
 * ghost refresh the view needs. Screen edits always use the Level 1 history, while layer and
 * overlay edits use whichever history is active. LoadLayout tears the previous layout down through
 * UnloadCurrentLayout, replaces both histories, and re-attaches the inspector bridge, history
 * panel and structure tree to the new layout. The structure tree is rebuilt from whichever editing
 * level is active, keeping each node's expansion state by Id.
 */
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Templates;
using SimOs.Core.Dashboard.Triggers;
using SimOs.Models.Interfaces;
using SimOs.Services.Sharing;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels
{
    public partial class DashboardDesignerViewModel : ObservableObject, SimOs.Controls.Designer.IDesignerCommands
    {
        /// <summary>
        /// Each advisory reads the matching binding of the component open in the inspector; with
        /// nothing selected, BindingAdvisory receives null.
        /// </summary>
        public string DataBindingAdvisory => BindingAdvisory(SelectedComponentForInspector?.DataBinding);
        public string VisibilityBindingAdvisory => BindingAdvisory(SelectedComponentForInspector?.VisibilityBinding);
        public string MinBindingAdvisory => BindingAdvisory(SelectedComponentForInspector?.MinBinding);
        public string MaxBindingAdvisory => BindingAdvisory(SelectedComponentForInspector?.MaxBinding);
        public string ValueBindingAdvisory => BindingAdvisory(SelectedComponentForInspector?.ValueBinding);
        public string MarkerBindingAdvisory => BindingAdvisory(SelectedComponentForInspector?.MarkerBinding);
        /// <summary>
        /// Undo and redo availability follow whichever history is active, and LoadLayout resets
        /// that to the Level 1 history.
        /// </summary>
        public bool CanUndo => _activeHistory.CanUndo;
        public bool CanRedo => _activeHistory.CanRedo;

        /// <summary>
        /// Shared designer command slots are mapped onto this view model's own selection commands.
        /// </summary>
        IRelayCommand SimOs.Controls.Designer.IDesignerCommands.DeleteCommand => DeleteSelectedCommand;
        IRelayCommand SimOs.Controls.Designer.IDesignerCommands.SelectAllCommand => null;
        IRelayCommand SimOs.Controls.Designer.IDesignerCommands.CutCommand => CutSelectedCommand;
        IRelayCommand SimOs.Controls.Designer.IDesignerCommands.CopyCommand => CopySelectedCommand;
        IRelayCommand SimOs.Controls.Designer.IDesignerCommands.PasteCommand => PasteItemCommand;
        IRelayCommand SimOs.Controls.Designer.IDesignerCommands.DuplicateCommand => DuplicateSelectedPodCommand;

        public SimOs.Controls.Designer.Services.DesignerActionHistoryService ActiveHistory => _activeHistory;
        public SimOs.Controls.Designer.Services.DesignerActionHistoryService Level1History => _level1History;
        public SimOs.Controls.Designer.Services.DesignerActionHistoryService Level2History => _level2History;

        /// <summary>
        /// Position of the active history's cursor, so it reads a different history when the active
        /// level changes.
        /// </summary>
        public int HistoryCursorIndex => _activeHistory.CurrentIndex;

        /// <summary>
        /// Resets all per-layout editor state so nothing from the old layout survives into the next
        /// one. Pending preview commits, snapshot undo and throttled inspector edits are dropped
        /// before the composition editor is released, contrast tracking is detached, and previews
        /// and ghosts are cleared. Selection is emptied, the first screen becomes active, and WPF
        /// is told to re-query CanExecute so command buttons reflect the empty selection.
        /// </summary>
        private void UnloadCurrentLayout()
        {
            StopPendingPreviewCommit();
            CancelSnapshotUndo();
            _inspectorThrottle?.DropPending();
            ReleaseCompositionEditor();
            TrackThemeForContrast(null);
            TrackSelectedComponentStyleForContrast(null);
            DismissPopupPreview();
            DismissOverlayPreview();
            ClearOverlayGhosts();
            ClearPopupGhosts();
            SelectedPod = null;
            SelectedFreeformComponent = null;
            ActiveScreenIndex = 0;
            CommandManager.InvalidateRequerySuggested();
        }

        [RelayCommand]
        private void LoadLayout(DashboardLayout layout)
        {
            // Layouts that may not open in the editor are shown in protected view instead, and no
            // editor state is touched.
            if (!MayOpenInEditor(layout))
            {
                EnterProtectedView(layout);
                return;
            }

            LeaveProtectedView();
            // The loading flag stays set for the whole swap and is cleared in the finally block,
            // so an exception part-way through cannot leave it stuck on.
            _isLoadingLayout = true;
            try
            {
                UnloadCurrentLayout();
                CurrentLayout = EditableDashboardLayout.FromDomain(layout);
                // Records the layout as last known good before any edits, so NewLayout and later
                // saves have a device layout to fall back on.
                _lastKnownGoodDeviceLayout = layout;
                // The first layer of the active screen becomes the selected layer; a screen with
                // no layers leaves the selection null.
                SelectedLayer = ActiveScreen?.Layers is { Count: > 0 } loadedLayers ? loadedLayers[0] : null;
                IsDirty = false;
                // Handlers are detached before the old histories are disposed and attached to
                // fresh instances, so undo never reaches back into the previous layout and no
                // event arrives from a disposed history. Level 2 carries an extra handler beyond
                // the shared one.
                _level1History.HistoryChanged -= OnHistoryChanged;
                _level2History.HistoryChanged -= OnHistoryChanged;
                _level2History.HistoryChanged -= OnLevel2HistoryChanged;
                _level1History.Dispose();
                _level2History.Dispose();
                _level1History = new DesignerActionHistoryService();
                _level2History = new DesignerActionHistoryService();
                _level1History.HistoryChanged += OnHistoryChanged;
                _level2History.HistoryChanged += OnHistoryChanged;
                _level2History.HistoryChanged += OnLevel2HistoryChanged;
                _activeHistory = _level1History;
                _lastLevel2Target = null;
                // The inspector bridge is rebuilt before tracking, so it watches the layout and
                // its theme, with the theme throttled as a continuous edit, plus the selected
                // layer.
                RebuildInspectorBridge();
                if (CurrentLayout is not null)
                {
                    _inspectorBridge?.Track(CurrentLayout);
                    _inspectorBridge?.Track(CurrentLayout.Theme, new ThrottleProfile { Default = EditThrottles.ContinuousEdit });
                    TrackThemeForContrast(CurrentLayout.Theme);
                    RetrackActiveGrid();
                }
                if (SelectedLayer is not null) _inspectorBridge?.Track(SelectedLayer);
                RebuildHistoryPanel();
                RebuildStructureTree();
            }
            finally
            {
                _isLoadingLayout = false;
            }
        }

        [RelayCommand]
        private void NewLayout()
        {
            // LoadLayout overwrites the last known good layout with the empty one, so the real
            // device layout is saved here and put back afterwards.
            var currentDeviceLayout = _lastKnownGoodDeviceLayout;
            LoadLayout(DashboardLayout.CreateEmpty("New Dashboard"));
            _lastKnownGoodDeviceLayout = currentDeviceLayout;
            // The new layout has never been saved, so it is marked dirty after LoadLayout's reset
            // to clean.
            IsDirty = true;
        }

        /// <summary>
        /// Guides are written straight onto the layout without a history entry or MarkDirty, and
        /// are ignored when no layout is loaded.
        /// </summary>
        public void SetGuides(IReadOnlyList<GuideDefinition> guides)
        {
            if (CurrentLayout is null)
                return;

            CurrentLayout.Guides = guides;
        }

        [RelayCommand]
        private async Task SaveLayoutAsync()
        {
            if (CurrentLayout is null)
                return;

            CompositionEditor?.Commit();
            var domain = CurrentLayout.ToDomain() with { ModifiedAt = DateTimeOffset.UtcNow };
            var saved = await _dashboardManager.SaveLayoutAsync(domain);
            // On a failed save the layout stays dirty and the last known good layout is unchanged;
            // only an error snackbar is shown.
            if (!saved)
            {
                await ShowErrorSnackbarAsync("Save Failed",
                    $"Could not save '{domain.Name}'. The layout may have failed validation.");
                return;
            }

            // After a successful save, a layout the trust service reports as imported is enabled
            // as well.
            var trust = _dashboardTrust;
            if (trust is not null && trust.IsImported(domain))
                await trust.EnableAsync(domain);

            GeneratePreviewThumbnail(domain);
            IsDirty = false;
            // A successful save becomes the new last known good layout and clears the
            // unsent-layout flag.
            _lastKnownGoodDeviceLayout = domain;
            _hasSentUnsavedLayout = false;
            RefreshAvailableLayouts();
        }

        /// <summary>
        /// Shows a five-second danger snackbar on the UI dispatcher. Without a snackbar service or
        /// an application dispatcher it does nothing, and an InvalidOperationException from the
        /// dispatch is swallowed so the awaiting command does not fail.
        /// </summary>
        private static async Task ShowErrorSnackbarAsync(string title, string message)
        {
            var snackbarService = App.GetService<IThreadContextAwareSnackbarService>();
            var dispatcher = Application.Current?.Dispatcher;
            if (snackbarService == null || dispatcher == null) return;

            try
            {
                await dispatcher.InvokeAsync(() => snackbarService.Show(
                    title,
                    message,
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(5)));
            }
            catch (InvalidOperationException)
            {
            }
        }

        [RelayCommand(CanExecute = nameof(AreScreenCommandsEnabled))]
        private void AddScreen()
        {
            // Screens belong to Level 1 only, so the command does nothing while Level 2 editing is
            // active.
            if (CurrentLayout is null || IsLevel2)
                return;

            // The default name counts from the current total, so a layout with two screens gets
            // "Screen 3".
            var screen = new EditableDashboardScreen
            {
                Id = Guid.CreateVersion7().ToString(),
                Name = $"Screen {CurrentLayout.Screens.Count + 1}",
            };
            // Every new screen starts with one "Default" layer, so pods always have a layer to
            // land in.
            screen.Layers.Add(new EditableScreenLayer { Id = Guid.CreateVersion7().ToString(), Name = "Default" });
            _level1History.Record(new AddScreenAction(screen, CurrentLayout.Screens));
            // Count - 1 is taken after Record, relying on the recorded action having appended the
            // screen to the end.
            ActiveScreenIndex = CurrentLayout.Screens.Count - 1;
            MarkDirty();
        }

        [RelayCommand(CanExecute = nameof(AreScreenCommandsEnabled))]
        private void RemoveScreen(EditableDashboardScreen screen)
        {
            if (CurrentLayout is null || screen is null || IsLevel2)
                return;

            // The last remaining screen is never removed.
            if (CurrentLayout.Screens.Count <= 1)
                return;

            var removedIndex = CurrentLayout.Screens.IndexOf(screen);
            _level1History.Record(new RemoveScreenAction(screen, CurrentLayout.Screens));
            // The active index is fixed after removal. With screens A, B, C and C active (2),
            // removing any screen leaves two, so 2 >= 2 moves it to 1. With B active (1), removing
            // A shifts it to 0. Removing the active screen itself keeps the index while a
            // different screen now sits there.
            if (ActiveScreenIndex >= CurrentLayout.Screens.Count)
                ActiveScreenIndex = CurrentLayout.Screens.Count - 1;
            else if (removedIndex < ActiveScreenIndex)
                ActiveScreenIndex--;
            else if (removedIndex == ActiveScreenIndex)
            {
                // The index value did not change here, so ActiveScreen and its dependents are
                // re-announced by hand. The selected layer is moved to the new screen's first
                // layer when it belonged to the removed screen.
                OnPropertyChanged(nameof(ActiveScreen));
                if (SelectedLayer is not null && ActiveScreen?.Layers.Contains(SelectedLayer) != true)
                    SelectedLayer = ActiveScreen?.Layers is { Count: > 0 } remainingLayers ? remainingLayers[0] : null;
                RetrackActiveGrid();
                OnPropertyChanged(nameof(ActiveLayer));
                OnPropertyChanged(nameof(ActivePods));
                OnPropertyChanged(nameof(ActiveGrid));
            }
            MarkDirty();
        }

        public void RenameScreen(EditableDashboardScreen screen, string newName)
        {
            if (CurrentLayout is null || IsLevel2)
                return;

            var previous = screen.Name;
            // A blank or unchanged name is ignored and leaves no history entry.
            if (string.IsNullOrWhiteSpace(newName) || newName == previous)
                return;
            _level1History.Record(new RenameScreenAction(screen, previous, newName));
            MarkDirty();
        }

        public void DuplicateScreen(EditableDashboardScreen screen)
        {
            if (CurrentLayout is null || IsLevel2)
                return;

            // The copy is built from the domain form with a fresh screen Id, fresh layer Ids and
            // pods passed through WithRegeneratedIds, so no Id repeats the source screen's. The
            // name gets a " Copy" suffix.
            var domain = screen.ToDomain();
            var duplicatedScreen = EditableDashboardScreen.FromDomain(domain with
            {
                Id = Guid.CreateVersion7().ToString(),
                Name = $"{domain.Name} Copy",
                Layers = domain.Layers.Select(layer => layer with
                {
                    Id = Guid.CreateVersion7().ToString(),
                    Pods = layer.Pods.Select(EditableDashboardLayout.WithRegeneratedIds).ToList(),
                }).ToList(),
            });
            _level1History.Record(new AddScreenAction(duplicatedScreen, CurrentLayout.Screens));
            ActiveScreenIndex = CurrentLayout.Screens.Count - 1;
            MarkDirty();
        }

        /// <summary>
        /// Returns false without changing anything in Level 2, with no screens, for an out-of-range
        /// index, or when that screen is already active.
        /// </summary>
        public bool SelectScreen(int index)
        {
            if (IsLevel2 || CurrentLayout?.Screens is not { Count: > 0 } screens || index < 0 || index >= screens.Count || index == ActiveScreenIndex)
                return false;

            ActiveScreenIndex = index;
            return true;
        }

        /// <summary>
        /// Wraps from the first screen to the last: with three screens and index 0 active, it
        /// selects 2.
        /// </summary>
        public bool SelectPreviousScreen()
            => CurrentLayout?.Screens is { Count: > 0 } screens && SelectScreen(ActiveScreenIndex > 0 ? ActiveScreenIndex - 1 : screens.Count - 1);

        /// <summary>
        /// Wraps from the last screen to the first: with three screens and index 2 active, (2 + 1)
        /// % 3 selects 0. With one screen the target equals the active index, so it returns false.
        /// </summary>
        public bool SelectNextScreen()
            => CurrentLayout?.Screens is { Count: > 0 } screens && SelectScreen((ActiveScreenIndex + 1) % screens.Count);

        /// <summary>
        /// New pods go to the selected layer only when that layer belongs to the active screen;
        /// otherwise they fall back to ActivePods.
        /// </summary>
        private ObservableCollection<EditablePodPlacement> TargetPodCollection =>
            SelectedLayer is not null && (ActiveScreen?.Layers.Contains(SelectedLayer) ?? false)
                ? SelectedLayer.Pods
                : ActivePods;

        [RelayCommand]
        private void AddLayer()
        {
            if (ActiveScreen is null)
                return;

            // ZOrder is the count before insertion, so with two layers the new one gets ZOrder 2,
            // one past the existing layers.
            var layer = new EditableScreenLayer
            {
                Id = Guid.CreateVersion7().ToString(),
                Name = $"Layer {ActiveScreen.Layers.Count + 1}",
                ZOrder = ActiveScreen.Layers.Count,
            };
            _activeHistory.Record(new AddLayerAction(layer, ActiveScreen.Layers));
            SelectedLayer = layer;
            NotifyLayerDependents();
            MarkDirty();
        }

        [RelayCommand]
        private void RemoveLayer(EditableScreenLayer layer)
        {
            if (ActiveScreen is null || layer is null)
                return;

            // The layer at index 0 and a layer not found (-1) are never removed. The only
            // remaining layer is kept as well.
            if (ActiveScreen.Layers.IndexOf(layer) is var index && index <= 0 || ActiveScreen.Layers.Count <= 1)
                return;

            _activeHistory.Record(new RemoveLayerAction(layer, ActiveScreen.Layers));
            // If the removed layer was selected, selection falls back to the screen's first layer.
            if (SelectedLayer == layer)
                SelectedLayer = ActiveScreen.Layers.Count > 0 ? ActiveScreen.Layers[0] : null;
            NotifyLayerDependents();
            MarkDirty();
        }

        public void RenameLayer(EditableScreenLayer layer, string newName)
        {
            if (ActiveScreen is null)
                return;

            var previous = layer.Name;
            if (string.IsNullOrWhiteSpace(newName) || newName == previous)
                return;
            _activeHistory.Record(new RenameLayerAction(layer, previous, newName));
            MarkDirty();
        }

        public void ToggleLayerVisibility(EditableScreenLayer layer)
        {
            if (ActiveScreen is null)
                return;

            var before = layer.IsVisible;
            _activeHistory.Record(new ToggleLayerVisibilityAction(layer, before, !before));
            MarkDirty();
            // A visibility change affects rendering, so the canvas is refreshed in addition to
            // marking the layout dirty.
            RefreshCanvas();
        }

        [RelayCommand]
        private void MoveLayerUp(EditableScreenLayer layer)
        {
            if (ActiveScreen is null || layer is null)
                return;

            var index = ActiveScreen.Layers.IndexOf(layer);
            // Moving up means moving to a higher index, so the last layer, or a layer not on this
            // screen, is left alone.
            if (index < 0 || index >= ActiveScreen.Layers.Count - 1)
                return;

            var target = index + 1;
            _activeHistory.Record(new ReorderLayerAction(ActiveScreen.Layers, index, target));
            NotifyLayerDependents();
            MarkDirty();
        }

        [RelayCommand]
        private void MoveLayerDown(EditableScreenLayer layer)
        {
            if (ActiveScreen is null || layer is null)
                return;

            var index = ActiveScreen.Layers.IndexOf(layer);
            // Moving down means moving to a lower index, so index 0 and an unknown layer (-1) are
            // left alone.
            if (index <= 0)
                return;

            var target = index - 1;
            _activeHistory.Record(new ReorderLayerAction(ActiveScreen.Layers, index, target));
            NotifyLayerDependents();
            MarkDirty();
        }

        [RelayCommand]
        private void ReorderLayer((int From, int To) args)
        {
            if (ActiveScreen is null)
                return;

            var count = ActiveScreen.Layers.Count;
            // Both indices must fall within the layer list and differ; for example, From 3 with
            // only three layers is rejected.
            if (args.From < 0 || args.From >= count || args.To < 0 || args.To >= count || args.From == args.To)
                return;

            _activeHistory.Record(new ReorderLayerAction(ActiveScreen.Layers, args.From, args.To));
            NotifyLayerDependents();
            MarkDirty();
        }

        [RelayCommand]
        private void MovePodToLayer((EditablePodPlacement Pod, EditableScreenLayer Target) args)
        {
            if (ActiveScreen is null || args.Pod is null || args.Target is null)
                return;

            // The source is the active screen's layer that contains the pod. A pod outside this
            // screen, or one already on the target layer, is left where it is.
            var sourceLayer = ActiveScreen.Layers.FirstOrDefault(l => l.Pods.Contains(args.Pod));
            if (sourceLayer is null || sourceLayer == args.Target)
                return;

            _activeHistory.Record(new MovePodToLayerAction(args.Pod, sourceLayer, args.Target));
            NotifyLayerDependents();
            MarkDirty();
        }

        /// <summary>
        /// Layer edits change which layer and pods are active, so bindings to both are refreshed
        /// together.
        /// </summary>
        private void NotifyLayerDependents()
        {
            OnPropertyChanged(nameof(ActiveLayer));
            OnPropertyChanged(nameof(ActivePods));
        }

        [RelayCommand]
        private async Task DuplicateLayoutAsync(DashboardLayout? layout)
        {
            if (layout is null) return;
            // The copy gets a new Id in "N" format (32 hex digits without hyphens), a " (Copy)"
            // name and fresh timestamps. It is never marked built-in, so a copy of a built-in
            // layout can be edited and deleted.
            var duplicate = layout with
            {
                Id = Guid.CreateVersion7().ToString("N"),
                Name = layout.Name + " (Copy)",
                IsBuiltIn = false,
                CreatedAt = DateTimeOffset.UtcNow,
                ModifiedAt = DateTimeOffset.UtcNow,
            };
            await _dashboardManager.SaveLayoutAsync(duplicate);
            RefreshAvailableLayouts();
            // The duplicate is saved and the layout list refreshed before the copy is opened in
            // the editor.
            LoadLayout(duplicate);
        }

        [RelayCommand]
        private async Task DeleteLayoutAsync(DashboardLayout? layout)
        {
            if (layout is null) return;
            // Built-in layouts are never deleted.
            if (layout.IsBuiltIn) return;
            await _dashboardManager.DeleteLayoutAsync(layout.Id);
            RefreshAvailableLayouts();
            // Deleting the layout that is open also tears down its editor state and leaves the
            // designer with no layout.
            if (CurrentLayout?.Id == layout.Id)
            {
                UnloadCurrentLayout();
                CurrentLayout = null;
            }
        }

        [RelayCommand]
        private void ToggleLeftPanel() => IsLeftPanelVisible = !IsLeftPanelVisible;

        /// <summary>
        /// True shows the structure tree and false shows the palette, as the ShowPalette and
        /// ShowStructure commands set it.
        /// </summary>
        [ObservableProperty]
        public partial bool IsStructureView { get; set; }

        [RelayCommand]
        private void ToggleStructureView() => IsStructureView = !IsStructureView;

        [RelayCommand]
        private void ShowPalette() => IsStructureView = false;

        [RelayCommand]
        private void ShowStructure() => IsStructureView = true;

        /// <summary>
        /// Rebuilds <see cref="StructureItems"/> from the currently selected level's domain-equivalent model. Safe to call
        /// repeatedly — builds a fresh tree, snapshots prior per-item expansion state (keyed by Id) before swapping it out,
        /// and restores each survivor's expansion afterwards so a routine edit doesn't visibly reset the tree.
        /// </summary>
        public void RebuildStructureTree()
        {
            var expansionById = new Dictionary<string, bool>();
            CaptureExpansionState(StructureItems, expansionById);
            StructureItems.Clear();
            // In Level 2 with a composition editor the tree lists that editor's components;
            // otherwise it lists the current layout. With neither, the tree stays empty.
            if (IsLevel2 && CompositionEditor is { } compositionEditor)
            {
                foreach (var item in StructureTreeBuilder.BuildLevel2(compositionEditor.Components))
                    StructureItems.Add(item);
            }
            else if (CurrentLayout is not null)
            {
                foreach (var item in StructureTreeBuilder.BuildLevel1(CurrentLayout))
                    StructureItems.Add(item);
            }
            RestoreExpansionState(StructureItems, expansionById);
            SyncStructureSelection();
        }

        /// <summary>
        /// Walks the whole tree depth first, recording each node's expansion state by Id. Nodes
        /// without an Id are skipped, though their children are still visited.
        /// </summary>
        private static void CaptureExpansionState(IEnumerable<StructureItem> items, Dictionary<string, bool> expansionById)
        {
            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(item.Id))
                    expansionById[item.Id] = item.IsExpanded;
                CaptureExpansionState(item.Children, expansionById);
            }
        }

        /// <summary>
        /// Only nodes whose Id was seen before get their old expansion state back; new nodes keep
        /// whatever the builder gave them.
        /// </summary>
        private static void RestoreExpansionState(IEnumerable<StructureItem> items, Dictionary<string, bool> expansionById)
        {
            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(item.Id) && expansionById.TryGetValue(item.Id, out var wasExpanded))
                    item.IsExpanded = wasExpanded;
                RestoreExpansionState(item.Children, expansionById);
            }
        }

        /// <summary>
        /// Marks the <see cref="StructureItem"/> that represents the currently selected pod/component as
        /// <see cref="StructureItem.IsSelected"/>. Called at the end of <see cref="RebuildStructureTree"/> and skipped
        /// while structure sync is suppressed.
        /// </summary>
        private void SyncStructureSelection()
        {
            // While sync is suppressed, the current IsSelected flags are left as they are.
            if (_suppressStructureSync)
                return;

            var targetPod = SelectedPod;
            var targetComp = SelectedFreeformComponent;
            foreach (var item in StructureItems)
                SyncStructureItemRecursive(item, targetPod, targetComp);
        }

        /// <summary>
        /// Matches by reference against the selected pod or component and returns true at the first
        /// match, which stops the walk. Section and add-action rows are compared themselves, but
        /// their children are not searched. IsSelected is assigned only when it differs.
        /// </summary>
        private static bool SyncStructureItemRecursive(StructureItem item, EditablePodPlacement? targetPod, EditableComponentDefinition? targetComp)
        {
            var matches = (targetPod is not null && ReferenceEquals(item.Pod, targetPod))
                || (targetComp is not null && ReferenceEquals(item.Component, targetComp));
            if (item.IsSelected != matches)
                item.IsSelected = matches;
            if (matches)
                return true;
            if (item.IsSection || item.IsAddAction)
                return false;
            foreach (var child in item.Children)
            {
                if (SyncStructureItemRecursive(child, targetPod, targetComp))
                    return true;
            }
            return false;
        }
        [RelayCommand]
        private void ToggleOverlayLayer()
        {
            IsOverlayLayerVisible = !IsOverlayLayerVisible;
            // Ghosts are built lazily when the overlay layer is shown, there are none yet, and the
            // layout has overlays.
            if (IsOverlayLayerVisible && OverlayGhosts.Count == 0 && CurrentLayout?.Overlays.Count > 0)
                RebuildOverlayGhosts();
        }

        [RelayCommand]
        private void AddOverlay(OverlayTemplateItem? template)
        {
            if (CurrentLayout is null)
                return;

            var id = Guid.CreateVersion7().ToString();
            // The name starts from the template's display name, or "Overlay N" counting from the
            // existing total, and is made unique against existing overlay names.
            var uniqueName = MakeUniqueName(
                template?.DisplayName ?? $"Overlay {CurrentLayout.Overlays.Count + 1}",
                CurrentLayout.Overlays.Select(existing => existing.Name));
            // A template's own definition is preferred. A non-Custom template with no definition
            // gets a built-in definition for its type. Custom, or no template at all, falls through
            // to a plain 200x100 Custom overlay at the top left.
            var definition = template?.Definition ?? (template is { OverlayType: not OverlayType.Custom }
                ? BuiltInOverlayDefinitions.CreateDefinition(
                    id,
                    uniqueName,
                    template.OverlayType)
                : null);
            // Whatever definition was chosen, the new Id and unique name replace its own, so a
            // template can be added more than once without clashes.
            var overlay = definition is null
                ? new EditableOverlayDefinition
                {
                    Id = id,
                    Name = uniqueName,
                    OverlayType = OverlayType.Custom,
                    Width = 200,
                    Height = 100,
                    PositionMode = OverlayPositionMode.Manual,
                }
                : EditableOverlayDefinition.FromDomain(definition with
                {
                    Id = id,
                    Name = uniqueName,
                });
            _activeHistory.Record(new AddOverlayAction(overlay, CurrentLayout.Overlays));
            MarkDirty();
            RebuildOverlayGhosts();
        }

        [RelayCommand]
        private void RemoveOverlay()
        {
            if (CurrentLayout is null || SelectedOverlayGhost is null)
                return;

            DeleteOverlay(SelectedOverlayGhost.Overlay);
        }

        public void DeleteOverlay(EditableOverlayDefinition overlay)
        {
            if (CurrentLayout is null)
                return;

            // Selection is cleared first when it points at this overlay, so it never refers to a
            // removed overlay.
            if (ReferenceEquals(SelectedOverlayGhost?.Overlay, overlay))
                SelectedOverlayGhost = null;

            _activeHistory.Record(new RemoveOverlayAction(overlay, CurrentLayout.Overlays));
            MarkDirty();
            // Ghosts are rebuilt after every overlay add or remove so the canvas matches the
            // overlay list.
            RebuildOverlayGhosts();
        }

        public void DuplicateOverlay(EditableOverlayDefinition overlay)
        {
            if (CurrentLayout is null)
                return;

            // A new editable instance is built from the overlay's domain form, then given a fresh
            // Id and a " Copy" name before being recorded as an add.
            var duplicate = EditableOverlayDefinition.FromDomain(overlay.ToDomain());
            duplicate.Id = Guid.CreateVersion7().ToString();
            duplicate.Name = overlay.Name + " Copy";
            _activeHistory.Record(new AddOverlayAction(duplicate, CurrentLayout.Overlays));
            MarkDirty();
            RebuildOverlayGhosts();
        }

        public void ToggleOverlayEnabled(EditableOverlayDefinition overlay)
        {
            var before = overlay.IsEnabled;
            // The action holds a setter that is applied with the before or after value, with
            // recording suppressed on the overlay while IsEnabled is set. Its label names the
            // overlay, for example Toggle Overlay "Fuel".
            _activeHistory.Record(new PropertyChangeAction<bool>(value =>
            {
                using var _ = overlay.SuppressRecording();
                overlay.IsEnabled = value;
            }, before, !before, "Toggle Overlay \"" + overlay.Name + "\""));
            MarkDirty();
            RefreshCanvas();
        }
    }
}
