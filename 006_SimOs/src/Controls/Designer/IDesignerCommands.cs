using System.Windows;
using CommunityToolkit.Mvvm.Input;

namespace SimOs.Controls.Designer;

/// <summary>
/// Provides access to designer commands for undo/redo operations.
/// </summary>
public interface IDesignerCommands
{
    /// <summary>
    /// Gets the undo command.
    /// </summary>
    IRelayCommand UndoCommand { get; }

    /// <summary>
    /// Gets the redo command.
    /// </summary>
    IRelayCommand RedoCommand { get; }

    /// <summary>
    /// Gets the delete selected items command.
    /// </summary>
    IRelayCommand DeleteCommand { get; }

    /// <summary>
    /// Gets the select all items command.
    /// </summary>
    IRelayCommand SelectAllCommand { get; }

    /// <summary>
    /// Gets the cut command (copy + delete).
    /// </summary>
    IRelayCommand CutCommand { get; }

    /// <summary>
    /// Gets the copy selected items command.
    /// </summary>
    IRelayCommand CopyCommand { get; }

    /// <summary>
    /// Gets the paste items command.
    /// </summary>
    IRelayCommand PasteCommand { get; }

    /// <summary>
    /// Gets the paste at position command.
    /// </summary>
    IRelayCommand<Point>? PasteAtPositionCommand => null;

    /// <summary>
    /// Gets the duplicate command.
    /// </summary>
    IRelayCommand DuplicateCommand { get; }

    /// <summary>
    /// Gets a value indicating whether the undo command can execute.
    /// </summary>
    bool CanUndo { get; }

    /// <summary>
    /// Gets a value indicating whether the redo command can execute.
    /// </summary>
    bool CanRedo { get; }
}
