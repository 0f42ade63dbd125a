namespace SimOs.Core.Dashboard.Editor;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// Base class for every model classes
/// provides all notifications and validation logic that our view models need, without being tied to a particular UI technology.
/// </summary>
public abstract class TrackableObject : ObservableValidator
{
    /// <summary>
    /// Raised with the sender, property name, old value and new value of a
    /// property change that is meant for the undo history.
    /// </summary>
    public event Action<object, string, object?, object?>? PropertyChangeForHistory;

    /// <summary>
    /// Number of active <see cref="SuppressToken"/>s. While greater than zero,
    /// <see cref="RaisePropertyChangeForHistory"/> silently skips its event so
    /// bulk code paths can mutate models without polluting the undo stack.
    /// </summary>
    private int _suppressionDepth;

    /// <summary>
    /// A depth counter rather than a flag, so nested suppressions keep recording off until the
    /// outermost token is disposed.
    /// </summary>
    public bool IsRecordingSuppressed => _suppressionDepth > 0;

    /// <summary>
    /// Each call must be paired with disposing the returned token; a token never disposed leaves
    /// recording off for this object for good.
    /// </summary>
    public SuppressToken SuppressRecording()
    {
        _suppressionDepth++;
        return new SuppressToken(this);
    }

    protected void RaisePropertyChangeForHistory(string propertyName, object? oldValue, object? newValue)
    {
        // Only the event for the undo history is skipped; normal property-change notifications are
        // not affected.
        if (!IsRecordingSuppressed)
        {
            PropertyChangeForHistory?.Invoke(this, propertyName, oldValue, newValue);
        }
    }

    /// <summary>
    /// Returned by <see cref="SuppressRecording"/>. Dispose to re-enable recording.
    /// Idempotent — subsequent Disposes are no-ops via the <see cref="_disposed"/> guard.
    /// </summary>
    public sealed class SuppressToken : IDisposable
    {
        private readonly TrackableObject _owner;
        private bool _disposed;

        internal SuppressToken(TrackableObject owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                // The _disposed guard keeps a repeated Dispose from decrementing twice, which
                // would end an outer suppression early or push the depth below zero.
                _owner._suppressionDepth--;
            }
        }
    }
}
