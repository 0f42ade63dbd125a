namespace SimOs.Core.Dashboard.Flags;

/// <summary>
/// Manages the current active flag indicator with thread-safe synchronization.
/// Single source of truth for which flag should be displayed on dashboard.
/// </summary>
public sealed class FlagIndicatorManager : IFlagIndicatorManager
{
    private readonly System.TimeProvider _timeProvider;
    private FlagType _activeFlag;
    private System.Nullable<System.DateTimeOffset> _flagActivatedAt;
    private System.Nullable<long> _flagActivatedTimestamp;

    /// <summary>
    /// Gets the currently active flag indicator.
    /// </summary>
    public FlagType ActiveFlag
    {
        // All fields are read and written under the same lock so a reader never sees a flag paired
        // with another flag's timestamps.
        get { lock (_lock) { return _activeFlag; } }
    }

    /// <summary>
    /// Gets whether any flag is currently active.
    /// </summary>
    public bool HasActiveFlag => ActiveFlag != FlagType.None;

    /// <summary>
    /// Gets when the current flag was activated, or null if no flag is active.
    /// </summary>
    public System.DateTimeOffset? FlagActivatedAt
    {
        get { lock (_lock) { return _flagActivatedAt; } }
    }

    /// <summary>
    /// Gets the monotonic timestamp when the current flag was activated, or null if no flag
    /// is active. Use with <see cref="System.Diagnostics.Stopwatch.GetElapsedTime(long, long)"/>
    /// for jitter-resistant elapsed-time measurement not affected by wall-clock adjustments.
    /// </summary>
    public long? FlagActivatedTimestamp
    {
        get { lock (_lock) { return _flagActivatedTimestamp; } }
    }

    /// <summary>
    /// Returns the current <see cref="ActiveFlag"/> and <see cref="FlagActivatedAt"/> as an
    /// atomic pair under a single lock acquisition, so the activation time always corresponds
    /// to the flag it is returned with even if <see cref="ShowFlag"/> runs concurrently.
    /// </summary>
    public (FlagType Flag, System.DateTimeOffset? ActivatedAt) GetSnapshot()
    {
        lock (_lock) { return (_activeFlag, _flagActivatedAt); }
    }

    private readonly object _lock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="FlagIndicatorManager"/> class.
    /// </summary>
    public FlagIndicatorManager()
        : this(System.TimeProvider.System) { }

    internal FlagIndicatorManager(System.TimeProvider timeProvider) => _timeProvider = timeProvider;

    /// <summary>
    /// Occurs when the active flag indicator changes.
    /// </summary>
    public event System.Action<FlagType>? FlagChanged;

    /// <summary>
    /// Shows a flag indicator (sets as active flag).
    /// The event fires only when the flag has changed.
    /// </summary>
    public void ShowFlag(FlagType flag)
    {
        var changed = false;
        lock (_lock)
        {
            if (_activeFlag != flag)
            {
                _activeFlag = flag;
                // Both timestamps are set only on a real change, so re-showing the same flag keeps
                // its original activation time.
                _flagActivatedAt = flag == FlagType.None ? (System.DateTimeOffset?)null : _timeProvider.GetUtcNow();
                // The monotonic timestamp is taken from the same provider so tests with a fake
                // provider control both clocks.
                _flagActivatedTimestamp = flag == FlagType.None ? (long?)null : _timeProvider.GetTimestamp();
                changed = true;
            }
        }
        // The event is raised outside the lock so handlers may read the manager or call ShowFlag
        // without deadlocking.
        if (changed)
        {
            FlagChanged?.Invoke(flag);
        }
    }

    /// <summary>
    /// Clears the current flag indicator (sets to None).
    /// </summary>
    public void ClearFlag() => ShowFlag(FlagType.None);
}
