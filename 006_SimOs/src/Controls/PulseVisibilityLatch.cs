using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SimOs.Controls;

/// <summary>
/// Applies a press immediately and delays the release by a hold period so
/// short pulses stay visible. A newer signal for the same key supersedes a
/// pending release.
/// </summary>
internal sealed class PulseVisibilityLatch
{
    /// <summary>
    /// How long a release is held back after the signal that asked for it.
    /// </summary>
    private readonly TimeSpan _holdDuration;
    private readonly Action<int, bool> _apply;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Latest generation per key; every signal bumps it, so a pending release can tell it was
    /// superseded.
    /// </summary>
    private readonly Dictionary<int, int> _generations = [];
    private readonly object _gate = new();

    public PulseVisibilityLatch(TimeSpan holdDuration, Action<int, bool> apply, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(apply);
        _holdDuration = holdDuration;
        _apply = apply;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Presses apply at once, while releases apply after the hold. Both bump the generation, so a
    /// press during a hold cancels the pending release.
    /// </summary>
    public void Signal(int key, bool isPressed)
    {
        int generation;
        lock (_gate)
        {
            // A missing key reads as 0, so a key's first signal gets generation 1.
            _generations.TryGetValue(key, out var current);
            generation = current + 1;
            _generations[key] = generation;
        }

        if (isPressed)
            _apply(key, true);
        else
            _ = ReleaseAfterHoldAsync(key, generation);
    }

    private async Task ReleaseAfterHoldAsync(int key, int generation)
    {
        // Taking the time provider makes the hold controllable through TimeProvider, for example
        // with a fake clock.
        await Task.Delay(_holdDuration, _timeProvider);

        lock (_gate)
        {
            // Release only if no newer signal came for this key during the hold. For example,
            // release(1), press(2), release(3): only generation 3 applies false.
            if (_generations.TryGetValue(key, out var current) && current != generation)
                return;
        }

        // Called outside the lock so a slow or re-entrant callback cannot block Signal.
        _apply(key, false);
    }
}
