using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// What the composition design surface promises the chrome — grid geometry, the component set, palette
/// insert, selection, delete, undo/redo, and the shared history store. The page owns the test and exit
/// flows once, against this surface.
/// </summary>
public interface ICompositionEditor : IDesignerEditorContext, INotifyPropertyChanged
{
    /// <summary>
    /// The grid is settable so the page can swap the whole geometry; listeners see the change
    /// through PropertyChanged.
    /// </summary>
    EditableComponentGrid Grid { get; set; }
    ObservableCollection<EditableComponentDefinition> Components { get; }
    /// <summary>
    /// Null means nothing is selected, which leaves DeleteSelectedComponentCommand with nothing to
    /// act on.
    /// </summary>
    EditableComponentDefinition? SelectedComponent { get; set; }
    /// <summary>
    /// CanUndo and CanRedo reflect whichever history store SetHistoryService last bound.
    /// </summary>
    bool CanUndo { get; }
    bool CanRedo { get; }
    /// <summary>
    /// The argument names the palette entry to insert as a new component.
    /// </summary>
    IRelayCommand<ComponentType> AddComponentCommand { get; }
    IRelayCommand DeleteSelectedComponentCommand { get; }
    IRelayCommand UndoCommand { get; }
    IRelayCommand RedoCommand { get; }
    IRelayCommand GoBackCommand { get; }

    /// <summary>Raised when the designer requests to exit; the page delegates its exit control here.</summary>
    event System.Action? ExitRequested;

    /// <summary>Rebinds undo and redo to the shared editor history store.</summary>
    void SetHistoryService(IDesignerHistoryService historyService);

    /// <summary>Records a state-changing action after it has executed.</summary>
    void RecordExecutedAction(IDesignerAction action);

    /// <summary>Applies the working component list to the view that renders it.</summary>
    void Commit();
}
