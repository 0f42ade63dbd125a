namespace SimOs.Core.Devices.DeviceApis;

/// <summary>
/// Tracks USB/DFU connect attempts and the errors recorded during each of them. Every call to
/// <see cref="BeginAttempt"/> starts a new numbered attempt. Errors reported while no attempt
/// is active are ignored.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDfuConnectAttemptTracker))]
public sealed class DfuConnectAttemptTracker : IDfuConnectAttemptTracker
{
    private readonly Lock _gate = new();
    private Attempt? _current;
    private int _started;

    public int CurrentAttempt
    {
        get { using (_gate.EnterScope()) return _current?.Number ?? 0; }
    }

    public IDfuConnectAttempt BeginAttempt()
    {
        using (_gate.EnterScope())
        {
            // Numbers start at 1 and are never reused, which keeps 0 free to mean "no attempt".
            _started++;
            var attempt = new Attempt(this, _started);
            _current = attempt;
            return attempt;
        }
    }

    public int RecordUsbError(string error)
    {
        using (_gate.EnterScope())
        {
            var attempt = _current;
            // Errors arriving between attempts are dropped, and 0 tells the caller that no attempt
            // took them.
            if (attempt == null) return 0;
            attempt.Record(error);
            return attempt.Number;
        }
    }

    private void End(Attempt attempt)
    {
        using (_gate.EnterScope())
        {
            // Ignore late disconnect notifications from an older attempt.
            if (ReferenceEquals(_current, attempt)) _current = null;
        }
    }

    private sealed class Attempt : IDfuConnectAttempt
    {
        private readonly DfuConnectAttemptTracker _tracker;
        public Attempt(DfuConnectAttemptTracker tracker, int number) { _tracker = tracker; Number = number; }
        public int Number { get; }
        public int ErrorCount { get; private set; }
        public string? LastError { get; private set; }
        /// <summary>
        /// Disposing twice, or after a newer attempt began, leaves the current attempt untouched.
        /// </summary>
        public void Dispose() { _tracker.End(this); }
        /// <summary>
        /// Called only while the tracker's lock is held, so the count and last message of one
        /// attempt stay consistent with each other.
        /// </summary>
        internal void Record(string error) { ErrorCount++; LastError = error; }
    }
}
