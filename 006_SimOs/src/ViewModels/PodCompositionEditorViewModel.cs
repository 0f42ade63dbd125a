/*
 * Edits a pod's component grid and writes the result back to the pod only when committed. The
 * constructor takes the pod's grid, or a new 1-column, 3-row grid, and fills a separate working
 * list with the pod's components. The add and delete commands change that list directly, or pass
 * an add or remove action to the history service once one is assigned. Any change to the list or
 * the grid re-scans the cells for a free one, which enables or disables the add command.
 * HistoryChanged events refresh the undo and redo state on the UI thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.ViewModels;

/// <summary>
/// Editor view model for composing a pod's internal component grid.
/// Participates in the shared undo/redo history when a history service is assigned.
/// </summary>
public partial class PodCompositionEditorViewModel : ObservableObject, ICompositionEditor
{
    private readonly EditablePodPlacement _pod;
    /// <summary>
    /// Working list. Adding or removing items here does not change the pod's own collection until
    /// CommitToSourcePod replaces it.
    /// </summary>
    private readonly ObservableCollection<EditableComponentDefinition> _components = new();
    /// <summary>
    /// Stays null until SetHistoryService is called. While it is null, add and delete change
    /// _components directly, and CanUndo and CanRedo report false.
    /// </summary>
    private IDesignerHistoryService? _historyService;

    public PodCompositionEditorViewModel(EditablePodPlacement pod)
    {
        _pod = pod;
        Title = $"Editing: {pod.DisplayLabel}";

        if (pod.ComponentGrid is not null)
        {
            Grid = pod.ComponentGrid;
        }
        else
        {
            // With no stored grid, the default 1x3 grid has room for three 1x1 components.
            Grid = new EditableComponentGrid
            {
                Columns = 1,
                Rows = 3
            };
        }

        if (pod.Components is not null && pod.Components.Count > 0)
        {
            foreach (var component in pod.Components)
            {
                _components.Add(component);
            }
        }

        // The handler is attached after the initial fill, so each later add or remove raises
        // capacity change notifications and refreshes the add command.
        _components.CollectionChanged += (_, _) => NotifyCapacityChanged();
        PaletteGroups = BuildComponentPalette();
    }

    public ObservableCollection<EditableComponentDefinition> Components => _components;

    public EditablePodPlacement Pod => _pod;

    [ObservableProperty]
    private EditableComponentGrid _grid;

    /// <summary>The component under edit focus on the canvas, if any.</summary>
    [ObservableProperty]
    private EditableComponentDefinition? _selectedComponent;

    public string Title { get; }

    public IReadOnlyList<EditorPaletteGroup> PaletteGroups { get; }

    public bool CanGoBack => true;

    public bool CanUndo => _historyService?.CanUndo ?? false;

    public bool CanRedo => _historyService?.CanRedo ?? false;

    public event Action? ExitRequested;

    /// <summary>
    /// Unsubscribes from the previous service before subscribing to the new one, so only the
    /// current history drives the undo and redo state.
    /// </summary>
    public void SetHistoryService(IDesignerHistoryService historyService)
    {
        if (_historyService is not null)
        {
            _historyService.HistoryChanged -= OnHistoryChanged;
        }

        _historyService = historyService;

        if (_historyService is not null)
        {
            _historyService.HistoryChanged += OnHistoryChanged;
        }

        NotifyUndoRedo();
    }

    /// <summary>
    /// The history can raise this event off the UI thread. In that case the handler re-posts itself
    /// to the dispatcher so the notifications run there. When there is no Application or
    /// dispatcher, it runs inline.
    /// </summary>
    private void OnHistoryChanged(object? sender, EventArgs e)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => OnHistoryChanged(sender, e));
            return;
        }

        NotifyUndoRedo();
    }

    /// <summary>
    /// Runs when the Grid property is assigned, because a new grid changes the number of cells that
    /// are free. Changes made to the existing grid object do not trigger it.
    /// </summary>
    partial void OnGridChanged(EditableComponentGrid value)
    {
        NotifyCapacityChanged();
    }

    [RelayCommand]
    private void GoBack()
    {
        ExitRequested?.Invoke();
    }

    /// <summary>
    /// The command takes a type parameter, but the CanExecute check ignores the type and depends
    /// only on whether a cell is free.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddComponent))]
    private void AddComponent(ComponentType type)
    {
        // Find first empty cell in grid
        var firstEmpty = FindFirstEmptyCell();
        // Guards a direct call even though CanExecute should already have disabled the command
        // when the grid is full.
        if (!firstEmpty.HasValue)
        {
            return;
        }

        var (col, row) = firstEmpty.Value;

        // The new component is a 1x1 cell at the free position. Version-7 Guid in "N" format gives
        // 32 hex digits with no hyphens.
        var component = new EditableComponentDefinition
        {
            ComponentId = Guid.CreateVersion7().ToString("N"),
            Type = type,
            Column = col,
            Row = row,
            ColumnSpan = 1,
            RowSpan = 1
        };

        // With a history, the component and the list are wrapped in an AddComponentAction and
        // passed to Record. Without a history, the component is added straight to the list.
        if (_historyService is not null)
        {
            _historyService.Record(new AddComponentAction(component, _components));
        }
        else
        {
            _components.Add(component);
        }

        // Auto-select the added component for property editing
        SelectedComponent = component;
    }

    private bool CanAddComponent(ComponentType type)
    {
        return HasComponentCapacity;
    }

    [RelayCommand]
    private void DeleteSelectedComponent()
    {
        if (SelectedComponent is null)
        {
            return;
        }

        // The index is taken while the component is still in the list and passed to the remove
        // action with it. IndexOf returns -1 if the component is absent.
        var index = _components.IndexOf(SelectedComponent);
        var component = SelectedComponent;

        if (_historyService is not null)
        {
            _historyService.Record(new RemoveComponentAction(component, _components, index));
        }
        else
        {
            _components.Remove(component);
        }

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

    /// <summary>
    /// Builds a new collection from the working list, so later edits in the editor leave the pod's
    /// collection alone. The component objects themselves are shared with the pod.
    /// </summary>
    public void CommitToSourcePod()
    {
        _pod.ComponentGrid = Grid;
        _pod.Components = new ObservableCollection<EditableComponentDefinition>(_components);
    }

    void ICompositionEditor.Commit()
    {
        CommitToSourcePod();
    }

    /// <summary>
    /// Records actions that were already applied elsewhere. When no history service is set, the
    /// action is dropped.
    /// </summary>
    public void RecordExecutedAction(IDesignerAction action)
    {
        _historyService?.RecordExecuted(action);
    }

    /// <summary>
    /// Both the properties and the commands are refreshed, because the commands' CanExecute reads
    /// CanUndo and CanRedo.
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

    /// <summary>
    /// HasComponentCapacity is recomputed on every read, so this only raises the notifications that
    /// cause bound controls to read it again.
    /// </summary>
    private void NotifyCapacityChanged()
    {
        OnPropertyChanged(nameof(HasComponentCapacity));
        AddComponentCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Scans row by row, left to right, and tests every component's span against each cell. For
    /// example, in a 1x3 grid a component at row 0 with RowSpan 2 covers rows 0 and 1, so the scan
    /// returns (0, 2).
    /// </summary>
    private (int col, int row)? FindFirstEmptyCell()
    {
        for (var r = 0; r < Grid.Rows; r++)
        {
            for (var c = 0; c < Grid.Columns; c++)
            {
                var occupied = _components.Any(comp =>
                    c >= comp.Column && c < comp.Column + comp.ColumnSpan &&
                    r >= comp.Row && r < comp.Row + comp.RowSpan);

                if (!occupied)
                {
                    return (c, r);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Fixed palette of four groups and 13 items, each with "Component.Type" as its last argument.
    /// </summary>
    private static IReadOnlyList<EditorPaletteGroup> BuildComponentPalette()
    {
        return new EditorPaletteGroup[]
        {
            new EditorPaletteGroup("Display", new EditorPaletteItem[]
            {
                new EditorPaletteItem("Text", "Text", "Label, value, or formatted text", "Component.Type"),
                new EditorPaletteItem("StackedText", "Stacked Text", "Multiple text lines stacked vertically", "Component.Type"),
                new EditorPaletteItem("Icon", "Icon", "SVG path icon", "Component.Type"),
                new EditorPaletteItem("Image", "Image", "Dashboard asset image", "Component.Type"),
                new EditorPaletteItem("Separator", "Separator", "Horizontal or vertical line", "Component.Type")
            }),
            new EditorPaletteGroup("Data", new EditorPaletteItem[]
            {
                new EditorPaletteItem("Bar", "Bar", "Horizontal bar with optional marker", "Component.Type"),
                new EditorPaletteItem("Gauge", "Gauge", "Arc gauge display", "Component.Type"),
                new EditorPaletteItem("RadialBar", "Radial Bar", "Circular progress bar", "Component.Type"),
                new EditorPaletteItem("ProgressRing", "Progress Ring", "Ring progress indicator", "Component.Type")
            }),
            new EditorPaletteGroup("Interactive", new EditorPaletteItem[]
            {
                new EditorPaletteItem("Button", "Button", "Touch-interactive button", "Component.Type"),
                new EditorPaletteItem("Slider", "Slider", "Touch-interactive slider", "Component.Type")
            }),
            new EditorPaletteGroup("Layout", new EditorPaletteItem[]
            {
                new EditorPaletteItem("Container", "Container", "Nested grid container", "Component.Type"),
                new EditorPaletteItem("Shape", "Shape", "SVG shape element", "Component.Type")
            })
        };
    }
}
