/*
 * Gives the Dashboard Designer its structural editing, undo/redo and preview plumbing: pods are
 * built from or dissolved into freeform components, and each structural edit is bracketed by
 * PushSnapshotUndo and CommitSnapshotUndo. That bracket captures whole-layout domain copies before
 * and after the edit and records them in the active history. Undo and redo replay those snapshots
 * through RestoreLayoutFromSnapshot, which swaps in a fresh editable graph and rebuilds inspector
 * tracking; ReconcileAfterHistoryNavigation then re-points selection. Inspector edits flow through
 * a HistoryThrottle wrapped by an InspectorHistoryBridge, and SchedulePreviewCommit debounces a
 * commit onto the UI dispatcher. MarkDirty is the shared refresh point, and it discards any
 * snapshot a caller left uncommitted.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Services;
using SimOs.Core;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Display;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Services.Sharing;
using SimOs.Models;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Resources;
using SimOs.Resources.Strings;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Application = System.Windows.Application;

namespace SimOs.ViewModels
{
    /// <summary>
    /// ViewModel for the Dashboard Designer.
    /// </summary>
    public partial class DashboardDesignerViewModel : ObservableObject, IDesignerCommands, IDisposable
    {
        #region Commands

        /// <summary>
        /// Replaces the selected freeform components with a new pod snapped to the active grid, and
        /// gives the pod an inner component grid whose tracks come from the children's own edges.
        /// The whole change is one undo entry.
        /// </summary>
        [RelayCommand]
        private void GroupIntoPod()
        {
            // Nothing happens without a layout or while IsLevel2 is set; PushSnapshotUndo would
            // refuse to capture in that mode anyway.
            if (CurrentLayout == null || IsLevel2) return;

            var selectedFreeform = CurrentLayout.FreeformComponents
                .Where(c => c.IsSelected)
                .ToList();

            if (selectedFreeform.Count == 0) return;

            // The Before snapshot is taken before any mutation so that undo brings back the
            // removed freeform components exactly.
            PushSnapshotUndo("Group into pod");

            // Find bounding box of selection in normalized coordinates
            double minX = selectedFreeform.Min(c => c.NormalizedX - c.NormalizedWidth * c.OriginX);
            // Edges account for each component's origin: NormalizedX 0.5, width 0.2 and OriginX
            // 0.5 give a left of 0.4 and a right of 0.6.
            double minY = selectedFreeform.Min(c => c.NormalizedY - c.NormalizedHeight * c.OriginY);
            double maxX = selectedFreeform.Max(c => c.NormalizedX + c.NormalizedWidth * (1 - c.OriginX));
            double maxY = selectedFreeform.Max(c => c.NormalizedY + c.NormalizedHeight * (1 - c.OriginY));

            // Snap to grid
            int gridCols = ActiveGrid.Columns;
            int gridRows = ActiveGrid.Rows;

            // Floor picks the cell containing the edge, e.g. minX 0.37 with 8 columns gives
            // floor(2.96) = 2; the clamp keeps the index inside the grid even when a component
            // hangs off the canvas.
            int gridCol = Math.Clamp((int)Math.Floor(minX * gridCols), 0, gridCols - 1);
            int gridRow = Math.Clamp((int)Math.Floor(minY * gridRows), 0, gridRows - 1);

            // Span counts every cell the bounding box covers, including a partially covered
            // edge cell; an edge landing exactly on a cell boundary does not count the next cell.
            int gridColSpan = Math.Clamp(CountSpannedCells(maxX, gridCols, gridCol), 1, gridCols - gridCol);
            int gridRowSpan = Math.Clamp(CountSpannedCells(maxY, gridRows, gridRow), 1, gridRows - gridRow);

            // Define pod normalized rect in the parent's coordinate space
            double podLeft = (double)gridCol / gridCols;
            double podTop = (double)gridRow / gridRows;
            double podWidth = (double)gridColSpan / gridCols;
            double podHeight = (double)gridRowSpan / gridRows;

            // Each pod gets a fresh version-7 GUID as 32 hex digits without hyphens, starts with
            // an Empty configuration, and references the same ActiveGrid object.
            var pod = new EditablePodPlacement
            {
                PodId = Guid.CreateVersion7().ToString("N"),
                Column = gridCol,
                Row = gridRow,
                ColumnSpan = gridColSpan,
                RowSpan = gridRowSpan,
                GridColumns = gridCols,
                GridRows = gridRows,
                Grid = ActiveGrid,
                Configuration = new EditablePodConfiguration { Type = PodType.Empty }
            };

            // Convert selected freeform components into the pod's inner coordinate space
            var childBounds = selectedFreeform.Select(c =>
            {
                // Child rectangles are re-expressed relative to the pod: a left edge of 0.4 with
                // podLeft 0.25 and podWidth 0.375 becomes 0.15 / 0.375 = 0.4. The zero-size guards
                // avoid division by zero.
                double normLeft = podWidth > 0 ? (c.NormalizedX - podLeft - c.NormalizedWidth * c.OriginX) / podWidth : 0;
                double normTop = podHeight > 0 ? (c.NormalizedY - podTop - c.NormalizedHeight * c.OriginY) / podHeight : 0;
                double normWidth = podWidth > 0 ? c.NormalizedWidth / podWidth : c.NormalizedWidth;
                double normHeight = podHeight > 0 ? c.NormalizedHeight / podHeight : c.NormalizedHeight;
                return (Left: normLeft, Top: normTop, Right: normLeft + normWidth, Bottom: normTop + normHeight);
            }).ToList();

            // Derive grid boundaries from child components (pod bounds + all children edges)
            var xEdges = childBounds.Select(b => b.Left).Concat(childBounds.Select(b => b.Right));
            var yEdges = childBounds.Select(b => b.Top).Concat(childBounds.Select(b => b.Bottom));

            var colBoundaries = BuildGridBoundaries(xEdges);
            var rowBoundaries = BuildGridBoundaries(yEdges);

            // There is one track between each pair of neighbouring boundaries, so boundaries [0,
            // 0.4, 0.93, 1] give three columns of 0.4, 0.53 and 0.07. Sizes are fractions of the
            // pod and sum to 1.
            pod.ComponentGrid = new EditableComponentGrid
            {
                Columns = colBoundaries.Count - 1,
                Rows = rowBoundaries.Count - 1,
                ColumnWidths = new ObservableCollection<double>(BuildTrackSizes(colBoundaries)),
                RowHeights = new ObservableCollection<double>(BuildTrackSizes(rowBoundaries))
            };

            var newComponents = new ObservableCollection<EditableComponentDefinition>();
            for (int i = 0; i < selectedFreeform.Count; i++)
            {
                var origComp = selectedFreeform[i];
                // A domain round-trip creates a separate instance with a new ID, so the pod never
                // shares component objects with the freeform list they are removed from.
                var copy = EditableComponentDefinition.FromDomain(origComp.ToDomain());
                copy.ComponentId = Guid.CreateVersion7().ToString("N");

                var b = childBounds[i];
                // Find the boundary indices for this child's edges
                int childColStart = FindBoundaryIndex(colBoundaries, b.Left);
                int childColEnd = FindBoundaryIndex(colBoundaries, b.Right);
                int childRowStart = FindBoundaryIndex(rowBoundaries, b.Top);
                int childRowEnd = FindBoundaryIndex(rowBoundaries, b.Bottom);

                copy.Column = childColStart;
                copy.Row = childRowStart;
                // The minimum of 1 keeps a zero-width or zero-height child occupying at least one
                // track.
                copy.ColumnSpan = Math.Max(1, childColEnd - childColStart);
                copy.RowSpan = Math.Max(1, childRowEnd - childRowStart);

                newComponents.Add(copy);
            }
            pod.Components = newComponents;

            // Add pod and remove selected freeform components
            ActivePods.Add(pod);
            foreach (var comp in selectedFreeform)
            {
                CurrentLayout.FreeformComponents.Remove(comp);
            }

            SelectedPod = pod;
            // The commit has to come before MarkDirty, because MarkDirty drops any snapshot that
            // is still pending.
            CommitSnapshotUndo();
            MarkDirty();
        }

        /// <summary>
        /// Number of fixed-width grid cells a normalized-coordinate extent spans, starting
        /// from a given cell.
        /// </summary>
        /// <remarks>
        /// An extent ending exactly on a cell boundary does not count the following cell,
        /// while a partial overlap of a cell counts that cell.
        /// </remarks>
        private static int CountSpannedCells(double end, int cellCount, int startCell)
        {
            // Subtracting 1e-6 keeps an end exactly on a boundary from counting the next cell.
            // With 8 cells, an end of 0.5 gives ceil(4 - 1e-6) - 1 = 3, so a span of 2 from cell
            // 2, while 0.51 gives ceil(4.08) - 1 = 4, a span of 3. The Max guarantees at least 1
            // when the end lies at or before the start.
            int endCell = (int)Math.Ceiling(end * cellCount - 1e-6) - 1;
            return Math.Max(1, endCell - startCell + 1);
        }

        /// <summary>
        /// Collects sorted, deduplicated grid boundary positions spanning [0, 1].
        /// </summary>
        private static List<double> BuildGridBoundaries(IEnumerable<double> edges)
        {
            // Appending 0 and 1 guarantees the outer edges. Distinct removes exact repeats, and
            // the loop below keeps only values more than 1e-6 above the last kept one, so edges
            // 0.4, 0.4000001 and 0.6 give [0, 0.4, 0.6, 1].
            var all = edges.Append(0.0).Append(1.0).Distinct().OrderBy(v => v).ToList();
            var result = new List<double>();
            foreach (double val in all)
            {
                if (result.Count == 0 || (val - result[^1]) > 1e-6)
                    result.Add(val);
            }
            return result;
        }

        /// <summary>
        /// Finds the index of a boundary value in a sorted boundary list (within tolerance).
        /// </summary>
        private static int FindBoundaryIndex(IReadOnlyList<double> boundaries, double value)
        {
            // A linear scan returns the first boundary within tolerance. When nothing matches, the
            // last index is used, which places the edge at the far side.
            for (int i = 0; i < boundaries.Count; i++)
            {
                if (Math.Abs(boundaries[i] - value) <= 1e-6)
                    return i;
            }
            // Fallback: return the last index (edge of boundaries)
            return boundaries.Count - 1;
        }

        /// <summary>
        /// Converts sorted boundary values into track sizes (differences between consecutive boundaries).
        /// </summary>
        private static List<double> BuildTrackSizes(IReadOnlyList<double> boundaries)
        {
            // The lists built by BuildGridBoundaries always contain the distinct values 0 and 1,
            // so there is always at least one track here.
            var sizes = new List<double>(boundaries.Count - 1);
            for (int i = 0; i < boundaries.Count - 1; i++)
                sizes.Add(boundaries[i + 1] - boundaries[i]);
            return sizes;
        }

        /// <summary>
        /// This is the inverse of GroupIntoPod: each child of the selected pod is copied back into
        /// freeform space and the pod is removed, all as one undo entry.
        /// </summary>
        [RelayCommand]
        private void UngroupPod()
        {
            if (CurrentLayout == null || SelectedPod == null || IsLevel2) return;
            // The property pattern rejects both a null and an empty Components collection.
            if (SelectedPod.Components is not { Count: > 0 }) return;

            PushSnapshotUndo("Ungroup pod");

            var pod = SelectedPod;
            // Pixel sizes are needed because the pod's position comes from GetBounds in pixels
            // rather than from grid fractions.
            double layoutWidth = CurrentLayout.TargetWidth;
            double layoutHeight = CurrentLayout.TargetHeight;

            // Compute pod pixel rect using GetBounds
            var podBounds = pod.GetBounds(layoutWidth, layoutHeight);

            // Convert each child back into parent (layout) normalized coordinate space
            foreach (var comp in pod.Components)
            {
                var copy = EditableComponentDefinition.FromDomain(comp.ToDomain());
                copy.ComponentId = Guid.CreateVersion7().ToString("N");

                // Child pixel position within the pod content area
                double childPixelLeft = (comp.NormalizedX - comp.NormalizedWidth * comp.OriginX) * podBounds.Width;
                double childPixelTop = (comp.NormalizedY - comp.NormalizedHeight * comp.OriginY) * podBounds.Height;
                double childPixelWidth = comp.NormalizedWidth * podBounds.Width;
                double childPixelHeight = comp.NormalizedHeight * podBounds.Height;

                // Add pod offset and convert to layout normalized space
                double newNormX = (podBounds.X + childPixelLeft) / layoutWidth;
                double newNormY = (podBounds.Y + childPixelTop) / layoutHeight;
                double newNormW = layoutWidth > 0 ? childPixelWidth / layoutWidth : comp.NormalizedWidth;
                double newNormH = layoutHeight > 0 ? childPixelHeight / layoutHeight : comp.NormalizedHeight;

                // Set origin to center for consistent positioning
                copy.OriginX = 0.5;
                copy.OriginY = 0.5;
                copy.NormalizedX = Math.Clamp(newNormX + newNormW * 0.5, 0, 1);
                copy.NormalizedY = Math.Clamp(newNormY + newNormH * 0.5, 0, 1);
                copy.SetDesignerSize(
                    Math.Clamp(newNormW, 0.001, 1),
                    Math.Clamp(newNormH, 0.001, 1));

                CurrentLayout.FreeformComponents.Add(copy);
            }

            // The pod is removed and the selection cleared before the commit, so the After
            // snapshot no longer contains the pod.
            ActivePods.Remove(pod);
            SelectedPod = null;
            CommitSnapshotUndo();

            MarkDirty();
        }

        /// <summary>
        /// CanExecute binds the command to CanUndo, and the inner check also covers direct calls.
        /// The pod selection is cleared because a restored snapshot contains new objects.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUndo))]
        private void Undo()
        {
            if (!_activeHistory.CanUndo) return;
            _activeHistory.Undo();
            SelectedPod = null;
            MarkDirty();
            ReconcileAfterHistoryNavigation();
        }

        [RelayCommand(CanExecute = nameof(CanRedo))]
        private void Redo()
        {
            if (!_activeHistory.CanRedo) return;
            _activeHistory.Redo();
            SelectedPod = null;
            MarkDirty();
            ReconcileAfterHistoryNavigation();
        }

        /// <summary>
        /// Undo/redo applies an action via <see cref="SimOs.Controls.Designer.Actions.DashboardLayoutSnapshotAction"/>,
        /// which replaces the entire <see cref="DashboardLayout"/> object graph. Any
        /// view-model state still pointing into the old graph -- selected screen, selected
        /// layer, cached popup/overlay ghost lists, the rendered canvas -- is
        /// therefore stale the instant a snapshot is restored; this reconciles all of it
        /// against the freshly restored graph.
        /// </summary>
        private void ReconcileAfterHistoryNavigation()
        {
            // Without a layout there is nothing to reconcile against.
            if (CurrentLayout == null) return;

            int screenCount = CurrentLayout.Screens.Count;
            if (screenCount > 0)
            {
                // This handles undo removing a screen: an index of 3 with 3 screens left becomes
                // 2. The index is left alone when there are no screens.
                ActiveScreenIndex = Math.Clamp(ActiveScreenIndex, 0, screenCount - 1);
            }

            // Re-resolve SelectedLayer against the restored layer collection rather than
            // leaving a reference to an EditableScreenLayer instance the layout no longer
            // contains.
            if (SelectedLayer != null && ActiveScreen?.Layers.Contains(SelectedLayer) != true)
            {
                // Falls back to the first layer of the active screen, or null when the screen has
                // none.
                var layers = ActiveScreen?.Layers;
                SelectedLayer = layers is { Count: > 0 } ? layers[0] : null;
            }

            RebuildOverlayGhosts();
            RebuildPopupGhosts();

            RefreshCanvas();
        }

        /// <summary>
        /// While the suppress flag is set, OnLevel2HistoryChanged skips its MarkDirty, so a
        /// recorded action marks the document dirty exactly once, below. The finally block clears
        /// the flag even if recording throws.
        /// </summary>
        public void RecordExecutedAction(IDesignerAction action)
        {
            _suppressLevel2HistoryMarkDirty = true;
            try
            {
                _activeHistory.RecordExecuted(action);
            }
            finally
            {
                _suppressLevel2HistoryMarkDirty = false;
            }
            MarkDirty();
        }

        public void RecordAction(IDesignerAction action)
        {
            // No suppress flag is set on this path; the action goes through Record rather than
            // RecordExecuted, then the document is marked dirty.
            _activeHistory.Record(action);
            MarkDirty();
        }

        /// <summary>
        /// Opens a snapshot bracket by storing a domain copy of the layout as the Before state;
        /// nothing is recorded until CommitSnapshotUndo runs. Calling it again before a commit
        /// replaces the pending action. It does nothing without a layout or while IsLevel2 is set.
        /// </summary>
        public void PushSnapshotUndo(string label)
        {
            if (CurrentLayout == null || IsLevel2)
                return;

            // Flush any in-flight throttled Inspector edits before capturing this drag's
            // Before state, so a merged Inspector action can't slip into the bundle as a
            // separate, stale history entry.
            _inspectorThrottle?.CommitAll();

            _pendingSnapshotAction = new DashboardLayoutSnapshotAction(
                label,
                CurrentLayout.ToDomain(),
                RestoreLayoutFromSnapshot);
        }

        /// <summary>
        /// Stores the After state and records the action as already executed, since its changes are
        /// in place. Without a pending action, for example after a refused push, this does nothing.
        /// </summary>
        public void CommitSnapshotUndo()
        {
            if (_pendingSnapshotAction == null || CurrentLayout == null)
                return;

            _pendingSnapshotAction.SetAfterLayout(CurrentLayout.ToDomain());
            _activeHistory.RecordExecuted(_pendingSnapshotAction);
            _pendingSnapshotAction = null;
        }

        public void CancelSnapshotUndo()
        {
            // Closes a bracket without recording anything; changes made since the push stay in the
            // layout.
            _pendingSnapshotAction = null;
        }

        public void PushUndo(string label)
        {
            PushSnapshotUndo(label);
        }

        /// <summary>
        /// Called by <see cref="SimOs.Controls.Designer.Actions.DashboardLayoutSnapshotAction"/>
        /// on undo or redo to swap in the restored layout and rebuild inspector and contrast
        /// tracking for it.
        /// </summary>
        private void RestoreLayoutFromSnapshot(DashboardLayout layout)
        {
            // The flag makes SchedulePreviewCommit return early during the swap, so rebuilding the
            // layout cannot schedule a new history entry. It is reset in finally.
            _isLoadingLayout = true;
            try
            {
                CurrentLayout = EditableDashboardLayout.FromDomain(layout);
                SelectedPod = null;

                // The old throttle and bridge are bound to the discarded graph, so they are
                // rebuilt before the new layout, its theme (with the continuous-edit profile),
                // theme contrast and the active grid are tracked.
                RebuildInspectorBridge();
                if (CurrentLayout != null)
                {
                    _inspectorBridge?.Track(CurrentLayout);
                    _inspectorBridge?.Track(CurrentLayout.Theme, new ThrottleProfile { Default = EditThrottles.ContinuousEdit });
                    TrackThemeForContrast(CurrentLayout.Theme);
                    RetrackActiveGrid();
                }
            }
            finally
            {
                _isLoadingLayout = false;
            }
        }

        [RelayCommand]
        private void SendToDisplay()
        {
            if (CurrentLayout == null) return;

            // Sends a domain copy of the layout to the device. The flag lets
            // RestoreDeviceLayoutIfAbandoned put back the last known good layout later.
            _dashboardManager.ReloadCurrentLayout(CurrentLayout.ToDomain());
            _hasSentUnsavedLayout = true;
        }

        [RelayCommand]
        private void StartAnimation()
        {
            // The animator may be null; IsAnimating is updated either way.
            _animator?.StartLapSimulation();
            IsAnimating = true;
        }

        [RelayCommand]
        private void StopAnimation()
        {
            _animator?.StopAnimation();
            IsAnimating = false;
        }

        [RelayCommand]
        private void ApplyThemePreset(ThemePresetItem? preset)
        {
            if (CurrentLayout == null || preset == null) return;

            // The old theme is captured as a domain copy before the preset replaces it, and the
            // change becomes one EditThemeAction. The preview commit afterwards is debounced.
            var oldTheme = CurrentLayout.Theme.ToDomain();
            _activeHistory.Record(new EditThemeAction(CurrentLayout.Theme, oldTheme, preset.Theme));
            MarkDirty();
            SchedulePreviewCommit("Apply theme preset");
        }

        #endregion
        #region IDesignerCommands Implementation

        internal bool HasPendingPreviewCommit => _isCommitPending;

        /// <summary>
        /// This is a one-shot debounce. Every call restarts the 150 ms timer with no period, and
        /// the last label wins, so three calls 50 ms apart produce a single commit about 150 ms
        /// after the last. It is ignored while a layout is loading.
        /// </summary>
        public void SchedulePreviewCommit(string label)
        {
            if (_isLoadingLayout)
                return;

            _pendingCommitLabel = label;
            _isCommitPending = true;
            _commitTimer.Change(TimeSpan.FromMilliseconds(150), Timeout.InfiniteTimeSpan);
        }

        internal void StopPendingPreviewCommit()
        {
            _isCommitPending = false;
            // Setting both due time and period to infinite disarms the timer.
            _commitTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        #endregion

        #region Component Editor Component Changed Observer

        /// <summary>
        /// Moves every subscription from the previously selected Level 2 component to the new one.
        /// The old component is unhooked from PropertyChanged, bridge tracking and style contrast
        /// before the new one is hooked up, so a component never keeps stale handlers. Afterwards
        /// all inspector-facing properties are re-raised.
        /// </summary>
        private void OnCompositionEditorViewModelSelectedComponentChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ICompositionEditor.SelectedComponent)) return;

            if (_trackedLevel2Component != null)
            {
                _trackedLevel2Component.PropertyChanged -= OnSelectedComponentPropertyChanged;
                UntrackComponent(_trackedLevel2Component);
                TrackSelectedComponentStyleForContrast(null);
            }

            _trackedLevel2Component = CompositionEditor?.SelectedComponent;
            if (_trackedLevel2Component != null)
            {
                _trackedLevel2Component.PropertyChanged += OnSelectedComponentPropertyChanged;
                TrackComponent(_trackedLevel2Component);
                TrackSelectedComponentStyleForContrast(_trackedLevel2Component);
            }

            OnPropertyChanged(nameof(SelectedComponentForInspector));
            OnPropertyChanged(nameof(HasSelectedComponent));
            OnPropertyChanged(nameof(ResolvedBindingPreview));
            NotifyBindingAdvisoriesChanged();
            NotifySelectedComponentContrastChanged();
        }

        /// <summary>
        /// Returns a descriptive advisory (never a blocking rule) when a binding entry cannot
        /// currently resolve against the selected vehicle's registry -- see
        /// <see cref="SimOs.Core.Dashboard.Data.BindingPathResolution"/>.
        /// </summary>
        private string BindingAdvisory(string entry)
        {
            // An empty string means no advisory. Any entry that fails to resolve against the
            // active registry gets the same localized message.
            if (BindingPathResolution.Resolves(ActivePropertyRegistryForRules, entry))
                return string.Empty;

            return ValidationStrings.Advisory_UnknownTelemetryPath;
        }

        private void NotifyBindingAdvisoriesChanged()
        {
            // All six advisories are raised together because they share the same selected
            // component and registry.
            OnPropertyChanged(nameof(DataBindingAdvisory));
            OnPropertyChanged(nameof(VisibilityBindingAdvisory));
            OnPropertyChanged(nameof(MinBindingAdvisory));
            OnPropertyChanged(nameof(MaxBindingAdvisory));
            OnPropertyChanged(nameof(ValueBindingAdvisory));
            OnPropertyChanged(nameof(MarkerBindingAdvisory));
        }

        private void OnSelectedComponentPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a DataBinding change affects the resolved preview, while any of the six
            // bindings can change an advisory.
            if (e.PropertyName == nameof(EditableComponentDefinition.DataBinding))
            {
                OnPropertyChanged(nameof(ResolvedBindingPreview));
            }

            if (e.PropertyName is nameof(EditableComponentDefinition.DataBinding)
                or nameof(EditableComponentDefinition.VisibilityBinding)
                or nameof(EditableComponentDefinition.MinBinding)
                or nameof(EditableComponentDefinition.MaxBinding)
                or nameof(EditableComponentDefinition.ValueBinding)
                or nameof(EditableComponentDefinition.MarkerBinding))
            {
                NotifyBindingAdvisoriesChanged();
            }

            // When the Style object is replaced, the contrast subscription moves to the new style
            // instance.
            if (e.PropertyName == nameof(EditableComponentDefinition.Style))
            {
                TrackSelectedComponentStyleForContrast(SelectedComponentForInspector);
            }

            NotifySelectedComponentContrastChanged();

            // Every property change on the selected component triggers a redraw, whichever branch
            // above ran.
            ForceRenderFrame();
        }

        /// <summary>
        /// Re-resolves the selected Level 2 component's and the dashboard theme's
        /// <c>Contrast</c> entries whenever either side changes.
        /// </summary>
        private void TrackThemeForContrast(EditableDashboardTheme? theme)
        {
            // The handler is removed from the old theme before replacing it; passing null simply
            // stops tracking.
            if (_themeForContrast != null)
            {
                _themeForContrast.PropertyChanged -= OnThemeContrastPropertyChanged;
            }

            _themeForContrast = theme;

            if (_themeForContrast != null)
            {
                _themeForContrast.PropertyChanged += OnThemeContrastPropertyChanged;
            }

            NotifyThemeContrastChanged();
        }

        private void OnThemeContrastPropertyChanged(object? sender, PropertyChangedEventArgs e)
            => NotifyThemeContrastChanged();

        /// <summary>
        /// Subscribes to the component's Style object rather than the component itself; a null
        /// component clears the subscription.
        /// </summary>
        private void TrackSelectedComponentStyleForContrast(EditableComponentDefinition? component)
        {
            if (_selectedComponentStyleForContrast != null)
            {
                _selectedComponentStyleForContrast.PropertyChanged -= OnSelectedComponentStyleContrastPropertyChanged;
            }

            _selectedComponentStyleForContrast = component?.Style;

            if (_selectedComponentStyleForContrast != null)
            {
                _selectedComponentStyleForContrast.PropertyChanged += OnSelectedComponentStyleContrastPropertyChanged;
            }

            NotifySelectedComponentContrastChanged();
        }

        private void OnSelectedComponentStyleContrastPropertyChanged(object? sender, PropertyChangedEventArgs e)
            => NotifySelectedComponentContrastChanged();

        private void NotifyThemeContrastChanged()
        {
            OnPropertyChanged(nameof(ThemeContrastIssues));
            OnPropertyChanged(nameof(HasThemeContrastIssues));
            // A changed theme can alter the selected component's contrast issues as well,
            // so the selected component's issue set is recomputed here too.
            NotifySelectedComponentContrastChanged();
        }

        private void NotifySelectedComponentContrastChanged()
        {
            OnPropertyChanged(nameof(SelectedComponentContrastIssues));
            OnPropertyChanged(nameof(HasSelectedComponentContrastIssues));
        }

        #endregion

        #region Preview Service Delegation

        private void OnPreviewServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The live frame is updated only for CurrentFrame changes while live preview is on,
            // and only when real telemetry is present; otherwise LivePreviewFrame keeps its last
            // value.
            if (e.PropertyName != nameof(DashboardPreviewService.CurrentFrame))
                return;

            if (!IsLivePreviewEnabled)
                return;

            // Skip frames produced without real telemetry.
            var telemetry = _previewService?.LatestTelemetry;
            if (telemetry == null || telemetry.IsNull)
                return;

            LivePreviewFrame = _previewService.CurrentFrame;
        }

        #endregion

        #region History

        /// <summary>
        /// History events can be raised off the UI thread, so the handler re-enters itself on the
        /// dispatcher with a synchronous Invoke. Without an Application it runs inline. It
        /// refreshes CanUndo and CanRedo, both commands' CanExecute, and the history panel.
        /// </summary>
        private void OnHistoryChanged(object? sender, EventArgs e)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => OnHistoryChanged(sender, e));
                return;
            }
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
            UndoCommand.NotifyCanExecuteChanged();
            RedoCommand.NotifyCanExecuteChanged();

            RebuildHistoryPanel();
        }

        private void OnLevel2HistoryChanged(object? sender, EventArgs e)
        {
            // The flag is read on the raising thread and passed along, so the dispatcher-side
            // handler acts on its value at the moment the event was raised.
            bool suppress = _suppressLevel2HistoryMarkDirty;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => OnLevel2HistoryChangedOnDispatcher(suppress));
                return;
            }

            OnLevel2HistoryChangedOnDispatcher(suppress);
        }

        private void OnLevel2HistoryChangedOnDispatcher(bool suppress)
        {
            // RecordExecutedAction marks the document dirty itself once recording is done.
            if (suppress)
                return;

            MarkDirty();
        }

        private void RebuildInspectorBridge()
        {
            // The bridge is disposed before the throttle it feeds.
            _inspectorBridge?.Dispose();
            _inspectorThrottle?.Dispose();

            // The release-barrier callback that marks the document dirty is wired only when the
            // active history is the Level 1 history.
            Action? onInspectorReleaseBarrier = ReferenceEquals(_activeHistory, _level1History)
                ? () => MarkDirty()
                : null;

            _inspectorThrottle = new HistoryThrottle(_activeHistory, onInspectorReleaseBarrier);
            // The bridge receives a predicate for whether a snapshot bracket is open, and the
            // tracked grid is reset because the new bridge has not tracked it yet.
            _inspectorBridge = new InspectorHistoryBridge(
                _inspectorThrottle,
                () => _pendingSnapshotAction is not null);
            _trackedActiveGrid = null;
        }

        private void TrackPod(EditablePodPlacement pod)
        {
            // The placement uses the bridge's default profile, and its configuration uses the
            // InputCommit throttle; UntrackPod removes both.
            _inspectorBridge?.Track(pod);
            _inspectorBridge?.Track(pod.Configuration, new ThrottleProfile { Default = EditThrottles.InputCommit });
        }

        private void UntrackPod(EditablePodPlacement pod)
        {
            _inspectorBridge?.Untrack(pod);
            _inspectorBridge?.Untrack(pod.Configuration);
        }

        private void TrackComponent(EditableComponentDefinition component)
        {
            // The component, its style and, when present, its grid are tracked; UntrackComponent
            // removes the same set.
            _inspectorBridge?.Track(component);
            _inspectorBridge?.Track(component.Style, new ThrottleProfile { Default = EditThrottles.InputCommit });
            if (component.Grid != null)
                _inspectorBridge?.Track(component.Grid, new ThrottleProfile { Default = EditThrottles.InputCommit });
        }

        private void UntrackComponent(EditableComponentDefinition component)
        {
            _inspectorBridge?.Untrack(component);
            _inspectorBridge?.Untrack(component.Style);
            if (component.Grid != null)
                _inspectorBridge?.Untrack(component.Grid);
        }

        private void RetrackActiveGrid()
        {
            // The previous grid is untracked first so that switching grids never leaves two grids
            // feeding history.
            if (_trackedActiveGrid != null)
                _inspectorBridge?.Untrack(_trackedActiveGrid);

            _trackedActiveGrid = ActiveGrid;
            _inspectorBridge?.Track(_trackedActiveGrid, new ThrottleProfile { Default = EditThrottles.InputCommit });
        }

        private void RebuildHistoryPanel()
        {
            // The panel is rebuilt from scratch; each entry carries its index, its label and
            // whether it sits at the history cursor.
            HistoryEntries.Clear();
            var labels = _activeHistory.EntryLabels;
            for (int i = 0; i < labels.Count; i++)
                HistoryEntries.Add(new HistoryPanelEntry(i, labels[i], i == _activeHistory.CurrentIndex));
            OnPropertyChanged(nameof(HistoryCursorIndex));
        }

        #endregion

        #region Preview Throttling

        private void OnCommitTimerFired(object? state)
        {
            // The timer callback runs on a pool thread, so the commit is queued asynchronously on
            // the UI dispatcher at Background priority.
            _commitDispatcher.BeginInvoke(DispatcherPriority.Background, RunPendingPreviewCommit);
        }

        private void RunPendingPreviewCommit()
        {
            // The pending flag is cleared first, so the commit counts as done even when no layout
            // is present.
            _isCommitPending = false;

            if (CurrentLayout == null)
                return;

            // Safety flush: push any pending shadow changes into the layout before
            // an undo snapshot is captured.
            CompositionEditor?.Commit();

            CommitSnapshotUndo();
            MarkDirty();

            ForceRenderFrame();
        }

        private void MarkDirty()
        {
            // Any snapshot still pending here was neither committed nor cancelled; it is reported
            // as a Sentry warning and dropped, which is why snapshot brackets must commit before
            // calling this. The canvas copy, the structure tree and the frame event are then
            // refreshed.
            IsDirty = true;
            if (_pendingSnapshotAction != null)
            {
                Sentry.SentrySdk.CaptureMessage(
                    "MarkDirty found a pending snapshot-undo action that its caller did not commit or cancel. " +
                    "Dropping it instead of recording a stale entry.",
                    Sentry.SentryLevel.Warning);
                _pendingSnapshotAction = null;
            }

            CanvasLayout = CurrentLayout?.ToDomain();
            RebuildStructureTree();
            FrameInvalidated?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Device Failsafe

        /// <summary>
        /// Restores the device to the last known good layout if a layout was sent with
        /// SendToDisplay and the designer is left without that being resolved.
        /// </summary>
        public void RestoreDeviceLayoutIfAbandoned()
        {
            // The flag is cleared before reloading, so repeated calls after the first do nothing
            // until the next SendToDisplay.
            if (!_hasSentUnsavedLayout)
                return;

            _hasSentUnsavedLayout = false;
            _dashboardManager.ReloadCurrentLayout(_lastKnownGoodDeviceLayout);
        }

        #endregion

        #region Preview Thumbnail

        private void GeneratePreviewThumbnail(DashboardLayout layout)
        {
            // Rendering only produces this preview -- nothing is actually enabled onto the device
            // by it -- so it's skipped for a layout this user hasn't explicitly enabled, rather
            // than treated as trusted.
            if (_dashboardTrust?.MayRenderInApp(layout) == false)
                return;

            try
            {
                var skiaDashboardRenderService = _previewService?.SkiaRenderService;
                if (skiaDashboardRenderService == null) return;

                // Writes a 240×136 PNG named after the layout ID into ThumbnailFolder, or into the
                // current user's dashboards folder when ThumbnailFolder is null.
                var path = Path.Combine(
                    ThumbnailFolder ?? DashboardsFolder.ForCurrentUser(),
                    $"{layout.Id}.preview.png");

                DashboardThumbnailGenerator.GenerateThumbnail(
                    layout,
                    skiaDashboardRenderService.Compositor,
                    path,
                    240,
                    136);
            }
            catch
            {
                // Silently ignore thumbnail generation failures
            }
        }

        #endregion

        [RelayCommand]
        private async Task EnableEditingAsync()
        {
            // Requires both a trust service and a layout under protected review. A refused enable
            // sets a flag and keeps the protected view; a successful one loads the layout
            // normally.
            if (_dashboardTrust == null || ProtectedLayout is not { } layout)
                return;

            bool enabled = await _dashboardTrust.EnableAsync(layout);
            if (!enabled)
            {
                ProtectedEnableFailed = true;
                return;
            }

            LoadLayout(layout);
        }

        /// <summary>
        /// Whether <paramref name="layout"/> may be opened in the editor itself. Anything this
        /// user hasn't enabled yet gets the protected review surface instead of a live, loadable
        /// editor for it.
        /// </summary>
        private bool MayOpenInEditor(DashboardLayout layout)
        {
            var trust = _dashboardTrust;
            // Opening is allowed when there is no trust service, when the layout was not imported,
            // or when the trust service permits in-app rendering.
            return trust is null || !trust.IsImported(layout) || trust.MayRenderInApp(layout);
        }

        /// <summary>
        /// Shows the protected review surface for <paramref name="layout"/> instead of rendering or
        /// loading it into the editor. See <see cref="LeaveProtectedView"/> for the reverse.
        /// </summary>
        private void EnterProtectedView(DashboardLayout layout)
        {
            // The current layout is unloaded under the loading flag, so the teardown cannot
            // schedule history commits.
            _isLoadingLayout = true;
            try
            {
                UnloadCurrentLayout();
                CurrentLayout = null;
                SelectedLayer = null;
                IsDirty = false;
                IsLivePreviewEnabled = false;
            }
            finally
            {
                _isLoadingLayout = false;
            }

            // Clears any previous protected state and cancels its render before a fresh token
            // starts a new fire-and-forget snapshot render.
            LeaveProtectedView();
            ProtectedLayout = layout;
            _protectedSnapshotCancellation = new CancellationTokenSource();
            _ = RenderProtectedSnapshotAsync(layout, _protectedSnapshotCancellation.Token);
        }

        private void LeaveProtectedView()
        {
            // Cancelling before disposing stops a running snapshot render from continuing after
            // the view has been left.
            _protectedSnapshotCancellation?.Cancel();
            _protectedSnapshotCancellation?.Dispose();
            _protectedSnapshotCancellation = null;

            ProtectedLayout = null;
            ProtectedSnapshot = null;
            IsProtectedSnapshotUnavailable = false;
            ProtectedEnableFailed = false;
        }

    }
}
