using System;
using System.Collections.Generic;

namespace SimOs.Controls.Designer.Services;

/// <summary>
/// Undo and redo stack of designer actions, with support for batching several pushes into one
/// entry.
/// </summary>
public interface IDesignerHistoryService
{

    /// <summary>True when a batch is open and pushes are being accumulated.</summary>
    bool IsBatchInProgress { get; }

    /// <summary>True when Undo() can be called.</summary>
    bool CanUndo { get; }

    /// <summary>True when Redo() can be called.</summary>
    bool CanRedo { get; }

    /// <summary>Index of the current state in the history stack.</summary>
    int CurrentIndex { get; }

    /// <summary>True if the service is currently restoring state.</summary>
    bool IsReplaying { get; }

    /// <summary>
    /// Labels of all entries in the history stack.
    /// </summary>
    IReadOnlyList<string> EntryLabels { get; }

    /// <summary>Raised when the history state changes.</summary>
    event EventHandler HistoryChanged;

    /// <summary>
    /// Begin a batch of operations that should be recorded as one history entry.
    /// Subsequent calls push into the same batch until <see cref="EndBatch"/> is called.
    /// </summary>
    void BeginBatch(string label);

    /// <summary>
    /// End the current batch and commit it as a single history entry.
    /// If no batch is open, this is a no-op.
    /// </summary>
    void EndBatch();

    /// <summary>Add a pre-built action to the history stack without executing it.</summary>

    void Record(IDesignerAction action);

    /// <summary>
    /// Add an already executed action to the history. Used for
    /// batch operations where the state changed before the action object
    /// was created.
    /// </summary>
    void RecordExecuted(IDesignerAction action);

    /// <summary>
    /// Undo the most recent action.
    /// </summary>
    void Undo();

    /// <summary>
    /// Redo a previously undone action.
    /// </summary>
    void Redo();

    /// <summary>
    /// Jump to a specific index in the history stack.
    /// </summary>
    void JumpTo(int index);

    /// <summary>
    /// Clear all history entries.
    /// </summary>
    void Clear();
}
