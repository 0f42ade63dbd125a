/*
 * Keeps a linear undo/redo history of designer actions, capped at MaxDepth entries, with a cursor
 * on the last applied entry. Record runs an action and then stores it, while RecordExecuted stores
 * an action that has already run; both drop any redo tail through RecordInternal. Between
 * BeginBatch and EndBatch, actions collect on a stack of batches, and the outermost EndBatch
 * stores them as one composite entry. Undo, Redo and JumpTo move the cursor, set IsReplaying while
 * actions run, and raise HistoryChanged afterwards.
 */
using System;
using System.Collections.Generic;

namespace SimOs.Controls.Designer.Services
{
    public sealed class DesignerActionHistoryService : IDesignerHistoryService, IDisposable
    {
        private readonly List<IDesignerAction> _entries = [];
        private readonly Stack<BatchState> _batchStack = [];
        /// <summary>
        /// Index of the last applied entry; -1 means nothing is applied, so CanUndo is false and
        /// entry 0 is the next redo.
        /// </summary>
        private int _cursor = -1;
        /// <summary>
        /// Label snapshot built lazily on first read; each mutating method sets it to null so the
        /// next read rebuilds it.
        /// </summary>
        private IReadOnlyList<string>? _cachedLabels;

        public const int MaxDepth = 100;

        public bool IsBatchInProgress => _batchStack.Count > 0;

        public bool CanUndo => _cursor >= 0;
        public bool CanRedo => _cursor < _entries.Count - 1;

        public int CurrentIndex => _cursor;

        public bool IsReplaying { get; private set; }

        public IReadOnlyList<string> EntryLabels =>
            _cachedLabels ??= _entries.ConvertAll(static a => a.Label).AsReadOnly();

        public event EventHandler? HistoryChanged;

        /// <summary>
        /// Batches nest; only the outermost EndBatch produces a history entry.
        /// </summary>
        public void BeginBatch(string label)
        {
            _batchStack.Push(new BatchState(label, []));
        }

        public void EndBatch()
        {
            if (_batchStack.Count == 0) return;
            var batch = _batchStack.Pop();
            // An empty batch is dropped without adding an entry or raising HistoryChanged.
            if (batch.Actions.Count == 0) return;

            // An inner batch hands its actions to the enclosing batch in order, so they end up in
            // the outer composite.
            if (_batchStack.Count > 0)
            {
                _batchStack.Peek().Actions.AddRange(batch.Actions);
                return;
            }

            var composite = new CompositeAction(batch.Label, batch.Actions);
            // The batched actions already ran when they were recorded, so the composite is stored
            // without being executed again.
            RecordInternal(composite, execute: false);
            _cachedLabels = null;
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Record(IDesignerAction action)
        {
            if (_batchStack.Count > 0)
            {
                // During a batch, execute the action directly and collect it for the composite.
                action.Do();
                _batchStack.Peek().Actions.Add(action);
                return;
            }

            action.Do();
            RecordInternal(action, execute: false);
            _cachedLabels = null;
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RecordExecuted(IDesignerAction action)
        {
            if (_batchStack.Count > 0)
            {
                _batchStack.Peek().Actions.Add(action);
                return;
            }

            RecordInternal(action, execute: false);
            _cachedLabels = null;
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Undo()
        {
            // The entry is undone before the cursor moves, so if Undo throws, the cursor stays put
            // and no event is raised.
            if (!CanUndo) return;

            IsReplaying = true;
            try
            {
                _entries[_cursor].Undo();
                _cursor--;
            }
            finally
            {
                IsReplaying = false;
            }

            _cachedLabels = null;
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Redo()
        {
            if (!CanRedo) return;

            IsReplaying = true;
            try
            {
                _entries[_cursor + 1].Do();
                _cursor++;
            }
            finally
            {
                IsReplaying = false;
            }

            _cachedLabels = null;
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        public void JumpTo(int index)
        {
            // Index -1 is valid and means undo everything.
            if (index < -1 || index >= _entries.Count) return;

            var changed = _cursor == index;

            IsReplaying = true;
            try
            {
                // Example: cursor 4, index 1 undoes entries 4, 3 and 2 in that order, and then the
                // loop below does nothing.
                while (_cursor > index)
                {
                    _entries[_cursor].Undo();
                    _cursor--;
                    changed = true;
                }

                while (_cursor < index)
                {
                    _entries[_cursor + 1].Do();
                    _cursor++;
                    changed = true;
                }
            }
            catch
            {
                // Ensure IsReplaying is cleared even on a partial-failure mid-walk.
                IsReplaying = false;
                // The cursor reflects the steps that finished, so listeners are told about a
                // partial walk before the exception is rethrown.
                if (changed)
                {
                    _cachedLabels = null;
                    HistoryChanged?.Invoke(this, EventArgs.Empty);
                }
                throw;
            }
            finally
            {
                IsReplaying = false;
            }

            if (changed)
            {
                _cachedLabels = null;
                HistoryChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Clear()
        {
            _entries.Clear();
            _batchStack.Clear();
            _cursor = -1;
            _cachedLabels = null;
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            _entries.Clear();
            _batchStack.Clear();
            _cursor = -1;
            // Don't fire HistoryChanged — the object may already be disposed.
            HistoryChanged = null;
        }

        private void RecordInternal(IDesignerAction action, bool execute)
        {
            // Truncate any redo tail.
            if (_cursor < _entries.Count - 1)
            {
                // Example: 5 entries with cursor 2 removes entries 3 and 4, and the new action
                // becomes entry 3.
                _entries.RemoveRange(_cursor + 1, _entries.Count - _cursor - 1);
            }

            _entries.Add(action);
            _cursor = _entries.Count - 1;

            if (execute)
                action.Do();

            // Enforce depth cap by evicting the oldest entries (cursor shifts down by one each).
            while (_entries.Count > MaxDepth)
            {
                // Example: with 100 entries and cursor 99, a new record gives 101 entries and
                // cursor 100, and one eviction brings them back to 100 and 99.
                _entries.RemoveAt(0);
                _cursor--;
            }
        }

        private sealed record BatchState(string Label, List<IDesignerAction> Actions);

        private sealed class CompositeAction(string label, List<IDesignerAction> actions) : IDesignerAction
        {
            private readonly List<IDesignerAction> _actions = actions;

            public string Label { get; } = label;

            public void Do()
            {
                for (var i = 0; i < _actions.Count; i++)
                    _actions[i].Do();
            }

            public void Undo()
            {
                // Undo runs in reverse order so each action is reverted against the state it left
                // behind.
                for (var i = _actions.Count - 1; i >= 0; i--)
                    _actions[i].Undo();
            }
        }
    }
}
