/*
 * Tracks each Ultralink encoder's mode across successive status snapshots so a host can report
 * mode switches with a display name. ResolveModeName and TryGetModeIndex are stateless helpers
 * that are also used by the button pair mapping. TryTakeChange compares each snapshot with the
 * last modes stored per encoder index, so it expects consecutive snapshots from one device.
 */
using System.Globalization;
using System.Linq;
using SimOs.Shared.Devices;

namespace SimOs.Core.Dashboard.Data;

public readonly record struct UltraLinkModeState(
    int EncoderIndex,
    int ModeIndex,
    int ModeCount,
    string ModeName);

public sealed class UltraLinkModeTracker
{
    /// <summary>
    /// This holds the raw 1-based CurrentMode for each encoder index. An entry exists only for
    /// encoders that had a valid mode in the last snapshot.
    /// </summary>
    private readonly Dictionary<int, byte> _lastModeByEncoder = new();
    private int _lastEncoderCount;

    /// <summary>
    /// Returns the configured name of a mode, trimmed, or its 1-based number when no
    /// name is set.
    /// </summary>
    public static string ResolveModeName(
        IReadOnlyList<IReadOnlyList<string>>? modeNames, int encoderIndex, int modeIndex)
    {
        if (modeNames is not null && (uint)encoderIndex < (uint)modeNames.Count)
        {
            var names = modeNames[encoderIndex];
            if ((uint)modeIndex < (uint)names.Count && !string.IsNullOrWhiteSpace(names[modeIndex]))
            {
                return names[modeIndex].Trim();
            }
        }

        // The fallback name is 1-based, so an unnamed mode index 2 shows as "3".
        return (modeIndex + 1).ToString(CultureInfo.CurrentCulture);
    }

    internal static bool TryGetModeIndex(UltralinkEncoderStatus encoder, out int modeIndex)
    {
        modeIndex = -1;
        // CurrentMode is 1-based with 0 meaning no mode. A disabled encoder, or a mode above
        // ModeCount, yields no index.
        if (!encoder.IsEnabled || encoder.CurrentMode == 0 || encoder.CurrentMode > encoder.ModeCount)
        {
            return false;
        }

        modeIndex = encoder.CurrentMode - 1;
        return true;
    }

    public void Reset()
    {
        _lastModeByEncoder.Clear();
        _lastEncoderCount = 0;
    }

    /// <summary>
    /// Reports the first encoder whose mode changed since the previous call; the current
    /// mode of every encoder is recorded.
    /// </summary>
    public bool TryTakeChange(
        UltralinkStatus? status, IReadOnlyList<IReadOnlyList<string>>? modeNames,
        out UltraLinkModeState change)
    {
        change = default;
        var encoders = status?.Encoders;
        if (encoders is null || encoders.Count <= 0)
        {
            // An empty snapshot clears all history, so the next non-empty snapshot only sets
            // baselines and reports nothing.
            Reset();
            return false;
        }

        // Drops records for encoders that disappeared: a count falling from 4 to 2 removes entries
        // 2 and 3.
        for (var encoder = encoders.Count; encoder < _lastEncoderCount; encoder++)
        {
            _lastModeByEncoder.Remove(encoder);
        }
        _lastEncoderCount = encoders.Count;

        var changeEmitted = false;
        for (var index = 0; index < encoders.Count; index++)
        {
            var encoder = encoders[index];
            if (!TryGetModeIndex(encoder, out var modeIndex))
            {
                // An encoder without a valid mode forgets its last mode, so its next valid mode is
                // taken as a baseline rather than a change.
                _lastModeByEncoder.Remove(index);
                continue;
            }

            var hadLast = _lastModeByEncoder.TryGetValue(index, out var lastMode);
            _lastModeByEncoder[index] = encoder.CurrentMode;
            // Only the first changed encoder is reported. Later changed encoders in the same call
            // still update their record, so the next call does not report them either.
            if (hadLast && lastMode != encoder.CurrentMode && !changeEmitted)
            {
                changeEmitted = true;
                change = new UltraLinkModeState(
                    index,
                    modeIndex,
                    encoder.ModeCount,
                    ResolveModeName(modeNames, index, modeIndex));
            }
        }

        return changeEmitted;
    }
}
