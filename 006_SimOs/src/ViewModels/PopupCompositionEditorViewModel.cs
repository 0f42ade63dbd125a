/*
 * Backs an editor for one popup's component grid. The constructor loads the popup's grid and
 * components into working state, and commands add, delete, undo and redo components.
 * CommitToSourcePopup writes the working grid and a new component collection back to the popup.
 * Add and delete go through the history service once SetHistoryService has set one, and otherwise
 * change Components directly. Capacity comes from scanning the grid for a cell no component
 * covers, and it is re-announced on every component or grid change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.ViewModels;

public partial class PopupCompositionEditorViewModel : ObservableObject, ICompositionEditor
{
    /// <summary>
    /// Null until SetHistoryService is called; while null, CanUndo and CanRedo report false and
    /// edits skip history.
    /// </summary>
    private IDesignerHistoryService? _historyService;

    public ObservableCollection<EditableComponentDefinition> Components { get; }
        = new ObservableCollection<EditableComponentDefinition>();

    public PopupCompositionEditorViewModel(EditablePopupDefinition popup)
    {
        Popup = popup;
        Title = $"Editing: {popup.Name}";
        // Built from the domain form of the popup's grid; CommitToSourcePopup converts it back the
        // same way.
        Grid = EditableComponentGrid.FromDomain(popup.Grid.ToDomain());

        // The pattern skips a null or empty list; components go into this editor's own collection,
        // so adds and removes here leave the popup's list alone until commit.
        if (popup.Components is { Count: > 0 })
        {
            foreach (var component in popup.Components)
                Components.Add(component);
        }

        // Subscribed after the initial fill, so later adds and removes refresh
        // HasComponentCapacity and the add command.
        Components.CollectionChanged += (_, _) => NotifyCapacityChanged();
        PaletteGroups = BuildComponentPalette();
    }

    public EditablePopupDefinition Popup { get; }

    [ObservableProperty]
    private EditableComponentGrid grid;

    /// <summary>
    /// A new grid changes how many cells exist, so capacity must be re-evaluated.
    /// </summary>
    partial void OnGridChanged(EditableComponentGrid value) => NotifyCapacityChanged();

    [ObservableProperty]
    private EditableComponentDefinition? selectedComponent;

    public string Title { get; }

    public IReadOnlyList<EditorPaletteGroup> PaletteGroups { get; }

    public bool CanGoBack => true;

    public bool CanUndo => _historyService?.CanUndo ?? false;

    public bool CanRedo => _historyService?.CanRedo ?? false;

    public event Action? ExitRequested;

    /// <summary>
    /// Unsubscribes from the previous service first, so its events stop reaching this editor.
    /// </summary>
    public void SetHistoryService(IDesignerHistoryService historyService)
    {
        if (_historyService != null)
        {
            _historyService.HistoryChanged -= OnHistoryChanged;
        }

        _historyService = historyService;

        if (_historyService != null)
        {
            _historyService.HistoryChanged += OnHistoryChanged;
        }

        NotifyUndoRedo();
    }

    private void OnHistoryChanged(object? sender, EventArgs e)
    {
        // If the event arrives off the dispatcher thread, the handler re-posts itself so
        // notifications run on that thread; without an application dispatcher it notifies in
        // place.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => OnHistoryChanged(sender, e));
            return;
        }

        NotifyUndoRedo();
    }

    [RelayCommand]
    private void GoBack()
    {
        ExitRequested?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanAddComponent))]
    private void AddComponent(ComponentType type)
    {
        // New components are 1x1 in the first free cell; for a 2x2 grid with one component at
        // column 0, row 0, the new one lands at column 1, row 0.
        var cell = FindFirstEmptyCell();
        if (!cell.HasValue)
            return;

        var newComponent = new EditableComponentDefinition
        {
            ComponentId = Guid.CreateVersion7().ToString("N"),
            Type = type,
            Column = cell.Value.Column,
            Row = cell.Value.Row,
            ColumnSpan = 1,
            RowSpan = 1,
        };

        if (_historyService != null)
        {
            // Only the action receives the collection here; the direct add is used just when no
            // history service is set.
            _historyService.Record(new AddComponentAction(newComponent, Components));
        }
        else
        {
            Components.Add(newComponent);
        }

        SelectedComponent = newComponent;
    }

    private bool CanAddComponent(ComponentType type)
    {
        return HasComponentCapacity;
    }

    [RelayCommand]
    private void DeleteSelectedComponent()
    {
        if (SelectedComponent == null)
            return;

        // The position is taken before anything is removed and handed to the remove action with
        // the component.
        var index = Components.IndexOf(SelectedComponent);
        var component = SelectedComponent;

        if (_historyService != null)
        {
            _historyService.Record(new RemoveComponentAction(component, Components, index));
        }
        else
        {
            Components.Remove(component);
        }

        // Keeps the selection from pointing at a component no longer in Components.
        SelectedComponent = null;
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        _historyService?.Undo();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        _historyService?.Redo();
    }

    public void CommitToSourcePopup()
    {
        var gridDomain = Grid.ToDomain();
        Popup.Grid = EditableGridDefinition.FromDomain(gridDomain);
        // Copies the items into a new collection, so edits made here after commit do not change
        // the popup's list.
        Popup.Components = new ObservableCollection<EditableComponentDefinition>(Components);
    }

    void ICompositionEditor.Commit()
    {
        CommitToSourcePopup();
    }

    public void RecordExecutedAction(IDesignerAction action)
    {
        _historyService?.RecordExecuted(action);
    }

    /// <summary>
    /// CanUndo and CanRedo are computed from the history service, so they must be re-announced and
    /// the commands re-queried.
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
    /// Row-major scan testing each cell against every component's span; a component at column 1,
    /// row 0 with ColumnSpan 2 covers columns 1 and 2 of row 0. HasComponentCapacity repeats this
    /// scan on every read.
    /// </summary>
    private (int Column, int Row)? FindFirstEmptyCell()
    {
        for (int row = 0; row < Grid.Rows; row++)
        {
            for (int col = 0; col < Grid.Columns; col++)
            {
                bool occupied = Components.Any(comp =>
                    col >= comp.Column && col < comp.Column + comp.ColumnSpan &&
                    row >= comp.Row && row < comp.Row + comp.RowSpan);

                if (!occupied)
                    return (col, row);
            }
        }

        return null;
    }

    private static IReadOnlyList<EditorPaletteGroup> BuildComponentPalette()
    {
        return new[]
        {
            new EditorPaletteGroup("Display", new[]
            {
                new EditorPaletteItem("Text", "Text", "Label, value, or formatted text", "Component.Type"),
                new EditorPaletteItem("StackedText", "Stacked Text", "Multiple text lines stacked vertically", "Component.Type"),
                new EditorPaletteItem("Icon", "Icon", "SVG path icon", "Component.Type"),
                new EditorPaletteItem("Image", "Image", "Dashboard asset image", "Component.Type"),
                new EditorPaletteItem("Separator", "Separator", "Horizontal or vertical line", "Component.Type"),
            }),
            new EditorPaletteGroup("Data", new[]
            {
                new EditorPaletteItem("Bar", "Bar", "Horizontal bar with optional marker", "Component.Type"),
                new EditorPaletteItem("Gauge", "Gauge", "Arc gauge display", "Component.Type"),
                new EditorPaletteItem("RadialBar", "Radial Bar", "Circular progress bar", "Component.Type"),
                new EditorPaletteItem("ProgressRing", "Progress Ring", "Ring progress indicator", "Component.Type"),
            }),
            new EditorPaletteGroup("Interactive", new[]
            {
                new EditorPaletteItem("Button", "Button", "Touch-interactive button", "Component.Type"),
                new EditorPaletteItem("Slider", "Slider", "Touch-interactive slider", "Component.Type"),
            }),
            new EditorPaletteGroup("Layout", new[]
            {
                new EditorPaletteItem("Container", "Container", "Nested grid container", "Component.Type"),
                new EditorPaletteItem("Shape", "Shape", "SVG shape element", "Component.Type"),
            }),
        };
    }
}
