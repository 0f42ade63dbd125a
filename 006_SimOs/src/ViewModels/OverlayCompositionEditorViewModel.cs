/*
 * Edits an overlay's grid and component list on a working copy that is written back only on
 * commit. The constructor converts the overlay's grid and copies its component references into its
 * own observable collection, so adding or removing components leaves the overlay's list untouched
 * until CommitToSourceOverlay runs. Add and delete go through the history service when one is set,
 * and edit the collection directly otherwise. Whether a component can be added is recomputed
 * whenever the grid or the collection changes. Undo and redo state is refreshed on the UI
 * dispatcher whenever the history reports a change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;

namespace SimOs.ViewModels
{
    public partial class OverlayCompositionEditorViewModel : ObservableObject, ICompositionEditor, IDesignerEditorContext
    {
        /// <summary>
        /// While null, add and delete change Components directly, and undo and redo stay disabled.
        /// </summary>
        private IDesignerHistoryService? _historyService;

        public ObservableCollection<EditableComponentDefinition> Components { get; } = new();

        public OverlayCompositionEditorViewModel(EditableOverlayDefinition overlay)
        {
            Overlay = overlay;
            Title = $"Editing: {overlay.Name}";
            // Converts the overlay's grid into the editor's grid type through the domain model;
            // the commit converts it back the same way.
            Grid = EditableComponentGrid.FromDomain(overlay.Grid.ToDomain());

            // A null or empty component list leaves Components empty.
            if (overlay.Components is { Count: > 0 })
                foreach (var comp in overlay.Components)
                    Components.Add(comp);

            // Subscribed after the initial fill, so the copy itself raises no capacity
            // notifications; every later add or remove refreshes capacity.
            Components.CollectionChanged += (_, _) => NotifyCapacityChanged();
            PaletteGroups = BuildComponentPalette();
        }

        public EditableOverlayDefinition Overlay { get; }

        [ObservableProperty]
        private EditableComponentGrid _grid = null!;

        [ObservableProperty]
        private EditableComponentDefinition? _selectedComponent;

        public string Title { get; }

        public IReadOnlyList<EditorPaletteGroup> PaletteGroups { get; }

        public bool CanGoBack => true;

        public bool CanUndo => _historyService?.CanUndo ?? false;
        public bool CanRedo => _historyService?.CanRedo ?? false;

        public event Action? ExitRequested;

        /// <summary>
        /// The generated hook runs when Grid is replaced, because a new grid size changes which
        /// cells are free.
        /// </summary>
        partial void OnGridChanged(EditableComponentGrid value) => NotifyCapacityChanged();

        /// <summary>
        /// Unsubscribes from the previous service before swapping, so a replaced service no longer
        /// triggers refreshes.
        /// </summary>
        public void SetHistoryService(IDesignerHistoryService historyService)
        {
            if (_historyService != null)
                _historyService.HistoryChanged -= OnHistoryChanged;

            _historyService = historyService;

            if (_historyService != null)
                _historyService.HistoryChanged += OnHistoryChanged;

            NotifyUndoRedo();
        }

        private void OnHistoryChanged(object? sender, EventArgs e)
        {
            // HistoryChanged may fire off the UI thread, so the handler re-posts itself to the
            // dispatcher. With no running application, it notifies inline.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.InvokeAsync(() => OnHistoryChanged(sender, e));
                return;
            }

            NotifyUndoRedo();
        }

        [RelayCommand]
        private void GoBack() => ExitRequested?.Invoke();

        [RelayCommand(CanExecute = nameof(CanAddComponent))]
        private void AddComponent(ComponentType type)
        {
            // A new component always lands in the first free cell in row-major order as a 1x1
            // cell. When no cell is free, nothing is added and the selection is unchanged.
            var emptyCell = FindFirstEmptyCell();
            if (emptyCell == null) return;

            var (col, row) = emptyCell.Value;
            // CreateVersion7 gives time-ordered GUIDs, and "N" formats them as 32 hex digits
            // without hyphens.
            var component = new EditableComponentDefinition
            {
                ComponentId = Guid.CreateVersion7().ToString("N"),
                Type = type,
                Column = col,
                Row = row,
                ColumnSpan = 1,
                RowSpan = 1,
            };

            // With history, the add is recorded as an action over Components so it can be undone;
            // without history, it is added directly.
            if (_historyService != null)
                _historyService.Record(new AddComponentAction(component, Components));
            else
                Components.Add(component);

            SelectedComponent = component;
        }

        private bool CanAddComponent(ComponentType type) => HasComponentCapacity;

        [RelayCommand]
        private void DeleteSelectedComponent()
        {
            if (SelectedComponent == null) return;
            // The index is read before removal and passed to the action, so the component's
            // original position is kept.
            var index = Components.IndexOf(SelectedComponent);
            var comp = SelectedComponent;

            if (_historyService != null)
                _historyService.Record(new RemoveComponentAction(comp, Components, index));
            else
                Components.Remove(comp);

            SelectedComponent = null;
        }

        [RelayCommand(CanExecute = nameof(CanUndo))]
        private void Undo() => _historyService?.Undo();

        [RelayCommand(CanExecute = nameof(CanRedo))]
        private void Redo() => _historyService?.Redo();

        /// <summary>
        /// Replaces the overlay's grid and gives it a new collection holding the current
        /// components, so later edits to Components do not change what was committed.
        /// </summary>
        public void CommitToSourceOverlay()
        {
            var domainGrid = Grid.ToDomain();
            Overlay.Grid = EditableGridDefinition.FromDomain(domainGrid);
            Overlay.Components = new ObservableCollection<EditableComponentDefinition>(Components);
        }

        void ICompositionEditor.Commit() => CommitToSourceOverlay();

        /// <summary>
        /// Hands an already-applied action to the history. This does nothing when no history
        /// service is set.
        /// </summary>
        public void RecordExecutedAction(IDesignerAction action)
        {
            _historyService?.RecordExecuted(action);
        }

        /// <summary>
        /// Raises both property notifications and command CanExecute refreshes, because bound
        /// controls read each separately.
        /// </summary>
        private void NotifyUndoRedo()
        {
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
            UndoCommand.NotifyCanExecuteChanged();
            RedoCommand.NotifyCanExecuteChanged();
        }

        /// <summary>Whether the grid still has a free cell for a new component.</summary>
        public bool HasComponentCapacity => FindFirstEmptyCell().HasValue;

        private void NotifyCapacityChanged()
        {
            OnPropertyChanged(nameof(HasComponentCapacity));
            AddComponentCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Scans rows top to bottom and columns left to right, testing each cell against every
        /// component's span rectangle. For example, a 2x2 grid with one component at (0,0) spanning
        /// 2 columns covers (0,0) and (1,0), so the scan returns column 0, row 1. It returns null
        /// when every cell is covered or the grid has zero rows or columns.
        /// </summary>
        private (int Column, int Row)? FindFirstEmptyCell()
        {
            for (var r = 0; r < Grid.Rows; r++)
            for (var c = 0; c < Grid.Columns; c++)
            {
                var occupied = Components.Any(comp =>
                    c >= comp.Column && c < comp.Column + comp.ColumnSpan &&
                    r >= comp.Row && r < comp.Row + comp.RowSpan);
                if (!occupied) return (c, r);
            }
            return null;
        }

        /// <summary>
        /// Builds a fixed palette once in the constructor; every entry passes the same
        /// "Component.Type" as its last argument.
        /// </summary>
        private static IReadOnlyList<EditorPaletteGroup> BuildComponentPalette() =>
        [
            new EditorPaletteGroup("Display",
            [
                new("Text", "Text", "Label, value, or formatted text", "Component.Type"),
                new("StackedText", "Stacked Text", "Multiple text lines stacked vertically", "Component.Type"),
                new("Icon", "Icon", "SVG path icon", "Component.Type"),
                new("Image", "Image", "Dashboard asset image", "Component.Type"),
                new("Separator", "Separator", "Horizontal or vertical line", "Component.Type")
            ]),
            new EditorPaletteGroup("Data",
            [
                new("Bar", "Bar", "Horizontal bar with optional marker", "Component.Type"),
                new("Gauge", "Gauge", "Arc gauge display", "Component.Type"),
                new("RadialBar", "Radial Bar", "Circular progress bar", "Component.Type"),
                new("ProgressRing", "Progress Ring", "Ring progress indicator", "Component.Type")
            ]),
            new EditorPaletteGroup("Interactive",
            [
                new("Button", "Button", "Touch-interactive button", "Component.Type"),
                new("Slider", "Slider", "Touch-interactive slider", "Component.Type")
            ]),
            new EditorPaletteGroup("Layout",
            [
                new("Container", "Container", "Nested grid container", "Component.Type"),
                new("Shape", "Shape", "SVG shape element", "Component.Type")
            ]),
        ];
    }
}
