namespace SimOs.Core.Dashboard.Flags;

/// <summary>
/// Manages a single active flag indicator with activation tracking.
/// </summary>
public interface IFlagIndicatorManager
{
    /// <summary>
    /// Gets the currently active flag.
    /// </summary>
    FlagType ActiveFlag { get; }

    /// <summary>
    /// Gets whether any flag is currently active.
    /// </summary>
    bool HasActiveFlag { get; }

    /// <summary>
    /// Gets the timestamp when the current flag was activated.
    /// </summary>
    DateTimeOffset? FlagActivatedAt { get; }

    /// <summary>
    /// Gets the tick count when the flag was activated.
    /// </summary>
    long? FlagActivatedTimestamp { get; }

    /// <summary>
    /// Gets a consistent snapshot of the flag state (flag + activation timestamp).
    /// </summary>
    (FlagType Flag, DateTimeOffset? ActivatedAt) GetSnapshot();

    /// <summary>
    /// Show a flag indicator.
    /// </summary>
    void ShowFlag(FlagType flag);

    /// <summary>
    /// Clear the current flag.
    /// </summary>
    void ClearFlag();

    /// <summary>
    /// Event fired when the flag changes.
    /// </summary>
    event Action<FlagType>? FlagChanged;
}
