/*
 * PointerDeviceClassifier reduces a WPF stylus or tablet device to a PointerDeviceKind, falling
 * back to Mouse. HistoryThrottle turns property edits into PropertyChangeAction records on an
 * IDesignerHistoryService. It holds throttled edits in a dictionary keyed "modelId:propertyName",
 * each with its own DispatcherTimer on the dispatcher captured at construction. A later change to
 * the same key keeps the first old value, takes the newest value, and restarts the timer. The edit
 * is recorded as one action when the timer ticks, or earlier through CommitAll, CommitModel, a
 * zero-throttle change to the same key, or Dispose; DropPending discards edits without recording.
 * The dictionary is only touched under the lock, while timer work and history calls happen outside
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SimOs.Controls.Designer.Actions;

namespace SimOs.Controls.Designer.Services
{
    /// <summary>
    /// Maps WPF stylus and tablet devices to a <see cref="PointerDeviceKind"/>.
    /// </summary>
    internal static class PointerDeviceClassifier
    {
        /// <summary>
        /// A null stylus device means the input did not come from a stylus, so it is classed as
        /// Mouse. A device with no TabletDevice passes null on and also ends up as Mouse.
        /// </summary>
        public static PointerDeviceKind FromStylusDevice(StylusDevice? stylusDevice)
        {
            if (stylusDevice == null)
            {
                return PointerDeviceKind.Mouse;
            }

            try
            {
                return FromTabletDeviceType(stylusDevice.TabletDevice?.Type);
            }
            catch (COMException)
            {
                // TabletDevice.Type can throw when the platform cannot identify the device —
                // treat it as a mouse.
                return PointerDeviceKind.Mouse;
            }
        }

        /// <summary>
        /// Stylus becomes Pen and Touch stays Touch. Any other value, including null, becomes
        /// Mouse.
        /// </summary>
        public static PointerDeviceKind FromTabletDeviceType(TabletDeviceType? tabletDeviceType)
        {
            return tabletDeviceType switch
            {
                TabletDeviceType.Stylus => PointerDeviceKind.Pen,
                TabletDeviceType.Touch => PointerDeviceKind.Touch,
                _ => PointerDeviceKind.Mouse
            };
        }
    }
    /// <summary>
    /// Throttling controller for per-property history edits. Coalesces rapid changes
    /// (spin-box arrow holds, slider drags) into a single undoable action.
    /// Thread-affine to the UI thread.
    /// </summary>
    public sealed class HistoryThrottle : IDisposable
    {
        private readonly IDesignerHistoryService _history;
        private readonly Action? _onCommitted;
        private readonly Dispatcher _dispatcher;
        private readonly Dictionary<string, PendingEdit> _pending = new(StringComparer.Ordinal);
        private readonly Lock _lock = new();
        private bool _disposed;

        public HistoryThrottle(IDesignerHistoryService history, Action? onCommitted = null)
        {
            _history = history ?? throw new ArgumentNullException(nameof(history));
            _onCommitted = onCommitted;
            // Timers for pending edits tick on this dispatcher: the application's when one exists,
            // otherwise the constructing thread's.
            _dispatcher = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        public bool IsReplaying => _history.IsReplaying;

        /// <summary>
        /// Observe a property change. If a throttle is specified, the change is held
        /// pending until either (a) another change arrives for the same (model, property)
        /// pair — which resets the timer — or (b) the timer expires, committing the final value.
        /// </summary>
        public void OnPropertyChanged<T>(
            string modelId,
            string propertyName,
            T oldValue,
            T newValue,
            TimeSpan throttle,
            Action<T> setter,
            string label)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // A zero throttle records immediately. Committing any pending edit for the same key
            // first keeps its action, which carries the original old value, ahead of this one in
            // history.
            if (throttle == TimeSpan.Zero)
            {
                // Non-throttled: if there is any pending edit for this field, commit it first
                // so the undo stack preserves the original pre-throttle value.
                string key = MakeKey(modelId, propertyName);
                CommitKey(key);
                CommitDirectly(oldValue, newValue, setter, label);
                return;
            }

            // Coalescing example: a slider moving 10→11, 11→12 and 12→13 within the throttle
            // window yields one action from 10 to 13.
            string editKey = MakeKey(modelId, propertyName);
            lock (_lock)
            {
                // Coalesce: reset timer and update target value, keep original oldValue
                if (_pending.TryGetValue(editKey, out PendingEdit? existing))
                {
                    // If the setter's type differs from the pending edit's T, the stored value is
                    // left as it was, but the timer is still restarted.
                    existing.UpdateNewValue(newValue, setter, label);
                    existing.ResetTimer(throttle);
                    return;
                }

                // The timer callback goes through FlushKey, so a tick and an explicit commit that
                // race can record the edit at most once.
                PendingEdit record = new PendingEdit<T>(
                    oldValue: oldValue,
                    newValue: newValue,
                    setter: setter,
                    label: label,
                    onFire: () => FlushKey(editKey));
                _pending[editKey] = record;
                record.StartTimer(throttle, _dispatcher);
            }
        }

        /// <summary>
        /// Commit all pending edits immediately. Safe to call multiple times.
        /// </summary>
        public void CommitAll()
        {
            // Entries are taken out under the lock but committed after it is released, so history
            // recording and the onCommitted callback never run while the lock is held.
            List<PendingEdit> toCommit;
            lock (_lock)
            {
                toCommit = _pending.Values.ToList();
                _pending.Clear();
            }

            foreach (PendingEdit record in toCommit)
            {
                record.CancelTimer();
                record.Commit(this);
            }
        }

        /// <summary>
        /// Commit pending edits whose model matches the given id.
        /// </summary>
        public void CommitModel(string modelId)
        {
            // Matches the keys MakeKey builds for this model, that is, the model id followed by a
            // colon.
            string prefix = modelId + ":";
            List<PendingEdit> toCommit = new();
            lock (_lock)
            {
                List<string> keys = new();
                foreach (string k in _pending.Keys)
                {
                    if (k.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(k);
                }
                foreach (string k in keys)
                {
                    toCommit.Add(_pending[k]);
                    _pending.Remove(k);
                }
            }

            foreach (PendingEdit record in toCommit)
            {
                record.CancelTimer();
                record.Commit(this);
            }
        }

        /// <summary>
        /// Drop any pending edits without committing or recording.
        /// </summary>
        public void DropPending()
        {
            // Timers are stopped and the edits are forgotten; nothing is passed to the history
            // service.
            List<PendingEdit> toDrop;
            lock (_lock)
            {
                toDrop = _pending.Values.ToList();
                _pending.Clear();
            }

            foreach (PendingEdit record in toDrop)
            {
                record.CancelTimer();
            }
        }

        /// <summary>
        /// Remaining edits are committed rather than dropped. After disposal, OnPropertyChanged
        /// throws, while the commit and drop methods stay callable.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            CommitAll();
        }

        private static string MakeKey(string modelId, string propertyName) => modelId + ":" + propertyName;

        /// <summary>
        /// Used for explicit commits, which must stop the timer themselves. Removing the entry
        /// under the lock means only one caller gets the record.
        /// </summary>
        private void CommitKey(string key)
        {
            PendingEdit? record;
            lock (_lock)
            {
                if (!_pending.Remove(key, out record)) return;
            }
            record.CancelTimer();
            record.Commit(this);
        }

        /// <summary>
        /// Reached only from a timer tick, where OnTick has already cancelled the timer.
        /// </summary>
        private void FlushKey(string key)
        {
            PendingEdit? record;
            lock (_lock)
            {
                if (!_pending.Remove(key, out record)) return;
            }
            record.Commit(this);
        }

        private void CommitDirectly<T>(T oldValue, T newValue, Action<T> setter, string label)
        {
            IDesignerAction action = new PropertyChangeAction<T>(setter, oldValue, newValue, label);
            RecordToHistory(action);
        }

        private void RecordToHistory(IDesignerAction action)
        {
            _history.RecordExecuted(action);
            _onCommitted?.Invoke();
        }

        /// <summary>
        /// The non-generic base lets one dictionary hold edits of differing value types. Each
        /// instance owns its timer, from StartTimer until CancelTimer.
        /// </summary>
        private abstract class PendingEdit : IDisposable
        {
            private readonly Action _onFire;
            private DispatcherTimer? _timer;

            protected PendingEdit(Action onFire)
            {
                _onFire = onFire;
            }

            internal abstract void UpdateNewValue<TValue>(TValue newValue, Action<TValue> setter, string label);

            internal void StartTimer(TimeSpan delay, Dispatcher dispatcher)
            {
                _timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
                {
                    Interval = delay
                };
                _timer.Tick += OnTick;
                _timer.Start();
            }

            /// <summary>
            /// Restarts the countdown from zero, and the delay passed on the latest change replaces
            /// the earlier one.
            /// </summary>
            internal void ResetTimer(TimeSpan delay)
            {
                if (_timer == null) return;
                _timer.Stop();
                _timer.Interval = delay;
                _timer.Start();
            }

            internal void CancelTimer()
            {
                if (_timer == null) return;
                _timer.Stop();
                _timer.Tick -= OnTick;
                _timer = null;
            }

            internal abstract void Commit(HistoryThrottle owner);

            public void Dispose()
            {
                CancelTimer();
            }

            /// <summary>
            /// The timer is cancelled before firing, so each pending edit fires at most once.
            /// </summary>
            private void OnTick(object? sender, EventArgs e)
            {
                CancelTimer();
                _onFire();
            }
        }

        private sealed class PendingEdit<T> : PendingEdit
        {
            private readonly T _oldValue;
            private T _newValue;
            private Action<T> _setter;
            private string _label;

            internal PendingEdit(
                T oldValue,
                T newValue,
                Action<T> setter,
                string label,
                Action onFire) : base(onFire)
            {
                _oldValue = oldValue;
                _newValue = newValue;
                _setter = setter;
                _label = label;
            }

            internal override void UpdateNewValue<TValue>(TValue newValue, Action<TValue> setter, string label)
            {
                if (setter is not Action<T> typedSetter) return;
                _newValue = (T)(object)newValue!;
                _setter = typedSetter;
                _label = label;
            }

            /// <summary>
            /// Builds the action from the old value captured at the first change, together with the
            /// latest value, setter and label.
            /// </summary>
            internal override void Commit(HistoryThrottle owner)
            {
                IDesignerAction action = new PropertyChangeAction<T>(_setter, _oldValue, _newValue, _label);
                owner.RecordToHistory(action);
            }
        }
    }
}
