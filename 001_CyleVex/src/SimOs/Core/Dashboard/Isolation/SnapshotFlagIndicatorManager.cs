/*
 * Mirrors the flag state carried by committed scene snapshots: Apply copies the flag and its
 * activation times into the properties, and raises FlagChanged only when the snapshot's flag
 * version differs from the last one seen.
 */
using System;
using SimOs.Core.Dashboard.Flags;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Read-only flag projection over committed form snapshots.
/// </summary>
public sealed class SnapshotFlagIndicatorManager : IFlagIndicatorManager
{
    /// <summary>
    /// Last flag version seen; it starts at 0, so a first snapshot with FlagVersion 0 updates the
    /// properties without raising FlagChanged.
    /// </summary>
    private int _version;

    /// <inheritdoc />
    public event Action<FlagType>? FlagChanged;

    /// <inheritdoc />
    public FlagType ActiveFlag { get; private set; }

    /// <inheritdoc />
    public bool HasActiveFlag => ActiveFlag != FlagType.None;

    /// <inheritdoc />
    public DateTimeOffset? FlagActivatedAt { get; private set; }

    /// <inheritdoc />
    public long? FlagActivatedTimestamp { get; private set; }

    /// <summary>Applies one consistent scene snapshot.</summary>
    public void Apply(SceneSnapshot scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ActiveFlag = scene.Flag;
        FlagActivatedAt = scene.FlagActivatedAt;
        FlagActivatedTimestamp = scene.FlagActivatedTimestamp;
        // The properties are refreshed before this check, so a snapshot with an unchanged version
        // still copies its values but skips the event.
        if (scene.FlagVersion == _version)
        {
            return;
        }

        _version = scene.FlagVersion;
        FlagChanged?.Invoke(ActiveFlag);
    }

    /// <inheritdoc />
    public (FlagType Flag, DateTimeOffset? ActivatedAt) GetSnapshot() => (ActiveFlag, FlagActivatedAt);

    /// <inheritdoc />
    public void ShowFlag(FlagType flag)
    {
    }

    /// <inheritdoc />
    public void ClearFlag()
    {
    }
}
