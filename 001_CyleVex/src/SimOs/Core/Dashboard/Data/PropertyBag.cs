using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace SimOs.Core.Dashboard.Data;

/// <summary>
/// Holds resolved per-frame values in slot-indexed arrays.
/// Numeric and string values are stored in separate parallel arrays — no boxing, no union.
/// Immutable slot layout (count and slot mapping never change after construction).
/// </summary>
public sealed class PropertyBag
{
    /// <summary>
    /// Every array is indexed by the same slot number, so a slot has both a numeric and a string
    /// cell and only the one matching its type is normally written.
    /// </summary>
    private readonly double[] _numericValues;
    private readonly string[] _stringValues;
    private readonly double[] _previousNumericValues;
    private readonly string[] _previousStringValues;
    /// <summary>
    /// One bit per slot, packed 64 per word; for example, 130 slots need (130 + 63) / 64 = 3 words.
    /// </summary>
    private readonly ulong[] _changed; // bit per slot: 1 = value changed this frame
    /// <summary>
    /// Set by any write and moved into _hasPreviousFrame at BeginFrame, so a frame in which nothing
    /// was written leaves no previous frame to compare against.
    /// </summary>
    private bool _hasCurrentFrameValues;
    private bool _hasPreviousFrame;

    public PropertyBag(int slotCount)
    {
        _numericValues = new double[slotCount];
        _stringValues = new string[slotCount];
        _previousNumericValues = new double[slotCount];
        _previousStringValues = new string[slotCount];
        // Rounds up so that the last partial word still has room for the trailing slots.
        _changed = new ulong[(slotCount + 63) / 64];
    }

    public int SlotCount => _numericValues.Length;

    /// <summary>
    /// Takes an isolated history snapshot without allocating a <see cref="PropertyRegistry"/>.
    /// Copies both current and previous arrays to preserve diff-tracking state.
    /// </summary>
    public PropertyBag Snapshot()
    {
        // The clone gets its own arrays, so later writes to either bag do not show in the other;
        // the strings themselves are shared, which is harmless because strings are immutable.
        var clone = new PropertyBag(SlotCount);
        Array.Copy(_numericValues, clone._numericValues, SlotCount);
        Array.Copy(_stringValues, clone._stringValues, SlotCount);
        Array.Copy(_previousNumericValues, clone._previousNumericValues, SlotCount);
        Array.Copy(_previousStringValues, clone._previousStringValues, SlotCount);
        Array.Copy(_changed, clone._changed, _changed.Length);
        clone._hasCurrentFrameValues = _hasCurrentFrameValues;
        clone._hasPreviousFrame = _hasPreviousFrame;
        return clone;
    }

    internal bool HasPreviousFrame => _hasPreviousFrame;

    /// <summary>
    /// Gets the current numeric value for a slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double GetNumeric(int slot) => _numericValues[slot];

    /// <summary>
    /// Gets the current string value for a slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public string GetString(int slot) => _stringValues[slot];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal double GetPreviousNumeric(int slot) => _previousNumericValues[slot];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal string GetPreviousString(int slot) => _previousStringValues[slot];

    /// <summary>
    /// Sets a numeric value for a slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetNumeric(int slot, double value)
    {
        _numericValues[slot] = value;
        _hasCurrentFrameValues = true;
    }

    /// <summary>
    /// Sets a string value for a slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetString(int slot, string value)
    {
        _stringValues[slot] = value;
        _hasCurrentFrameValues = true;
    }

    /// <summary>
    /// Returns true if the value at this slot changed since the last ComputeChanges call.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool HasChanged(int slot)
    {
        // slot >> 6 picks the 64-bit word and slot & 63 the bit inside it; for example, slot 70 is
        // bit 6 of word 1.
        int wordIndex = slot >> 6;
        int bitIndex = slot & 63;
        return (_changed[wordIndex] & ((ulong)1 << bitIndex)) != 0;
    }

    /// <summary>
    /// Returns true if ANY slot in the range [start, start+count) changed.
    /// Used for layout-cache invalidation.
    /// </summary>
    public bool HasAnyChangedInRange(int start, int count)
    {
        // No bounds check is made here; a range running past SlotCount throws from the array
        // access in HasChanged.
        for (int i = start; i < start + count; i++)
        {
            if (HasChanged(i)) return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true if ANY slot in the mask changed this frame.
    /// Early exit via 64-bit chunk AND-test.
    /// </summary>
    public bool HasAnyChangedInMask(ReadOnlySpan<ulong> mask)
    {
        // A mask shorter than the bag checks only its own words, and a longer one ignores the
        // extra words.
        int chunks = Math.Min(mask.Length, _changed.Length);
        for (int i = 0; i < chunks; i++)
        {
            if ((_changed[i] & mask[i]) != 0) return true;
        }

        return false;
    }

    /// <summary>
    /// Begins a new frame: copies current values to previous, clears changed bits.
    /// </summary>
    public void BeginFrame()
    {
        // Must run before this frame's Set calls; otherwise the previous arrays would take in the
        // new values and ComputeChanges would report nothing.
        Array.Copy(_numericValues, _previousNumericValues, _numericValues.Length);
        Array.Copy(_stringValues, _previousStringValues, _stringValues.Length);
        // Bits are cleared here so that reading them between BeginFrame and ComputeChanges shows
        // no stale changes.
        Array.Clear(_changed);
        _hasPreviousFrame = _hasCurrentFrameValues;
        _hasCurrentFrameValues = false;
    }

    /// <summary>
    /// Compares current values against previous frame using SIMD-vectorized comparison.
    /// Sets changed bits where current ≠ previous.
    /// </summary>
    public void ComputeChanges()
    {
        // Recomputes from nothing each time, so calling this twice in one frame gives the same
        // result.
        Array.Clear(_changed);

        int i = 0;
        if (Vector256.IsHardwareAccelerated && _numericValues.Length >= 4)
        {
            ref var curr = ref MemoryMarshal.GetArrayDataReference(_numericValues);
            ref var prev = ref MemoryMarshal.GetArrayDataReference(_previousNumericValues);

            // Rounds down to a multiple of 4; for example, 10 slots give vecCount 8, and slots 8
            // and 9 go to the scalar loop below.
            int vecCount = _numericValues.Length - (_numericValues.Length % 4);
            for (; i < vecCount; i += 4)
            {
                var vc = Vector256.LoadUnsafe(ref Unsafe.Add(ref curr, i));
                var vp = Vector256.LoadUnsafe(ref Unsafe.Add(ref prev, i));
                // Equals yields all-ones lanes where the values match, so the complement is
                // non-zero exactly where a value differs; a NaN never equals itself, so a NaN slot
                // counts as changed every frame.
                var ne = ~Vector256.Equals(vc, vp);

                if (ne != Vector256<double>.Zero)
                {
                    // At least one element changed — set corresponding bits
                    for (int lane = 0; lane < 4; lane++)
                    {
                        // Any non-zero lane bits, read back as a double, compare unequal to 0, so
                        // this picks out exactly the lanes that differ.
                        if (Vector256.GetElement(ne, lane) != 0)
                        {
                            int slot = i + lane;
                            _changed[slot >> 6] |= (ulong)1 << (slot & 63);
                        }
                    }
                }

                // String fallback: always compare per element
                for (int lane = 0; lane < 4 && i + lane < _stringValues.Length; lane++)
                {
                    // Strings share the slot numbering with the numeric values, so they are
                    // compared in the same blocks of 4 slots to cover the same range.
                    int slot = i + lane;
                    if (!string.Equals(_stringValues[slot], _previousStringValues[slot], StringComparison.Ordinal))
                        _changed[slot >> 6] |= (ulong)1 << (slot & 63);
                }
            }
        }

        // Scalar remainder
        for (; i < _numericValues.Length; i++)
        {
            // Slots skipped by the vector loop, or every slot when Vector256 is not accelerated,
            // compare both arrays here; as with the vector path, a NaN counts as changed.
            if (_numericValues[i] != _previousNumericValues[i] ||
                !string.Equals(_stringValues[i], _previousStringValues[i], StringComparison.Ordinal))
            {
                _changed[i >> 6] |= (ulong)1 << (i & 63);
            }
        }
    }

    /// <summary>
    /// Returns the number of numeric slots (useful for serialization size calculation).
    /// </summary>
    public int NumericSlotCount => _numericValues.Length;

    /// <summary>
    /// Copies numeric values to a destination span (for serialization).
    /// </summary>
    public void CopyNumericTo(Span<double> destination) => _numericValues.AsSpan().CopyTo(destination);

    /// <summary>
    /// Restores numeric values from a source span (for deserialization).
    /// </summary>
    public void RestoreNumericFrom(ReadOnlySpan<double> source)
    {
        // Throws if source is longer than the slot count; a shorter source overwrites only the
        // leading slots.
        source.CopyTo(_numericValues);
        _hasCurrentFrameValues = true;
    }

    /// <summary>
    /// Copies string values to a destination span (for serialization).
    /// </summary>
    public void CopyStringTo(Span<string> destination) => _stringValues.AsSpan().CopyTo(destination);

    /// <summary>
    /// Restores string values from a source span (for deserialization).
    /// </summary>
    public void RestoreStringFrom(ReadOnlySpan<string> source)
    {
        source.CopyTo(_stringValues);
        _hasCurrentFrameValues = true;
    }

    /// <summary>
    /// Clears all values (for reuse).
    /// </summary>
    public void Clear()
    {
        // Also forgets the previous frame, so the first ComputeChanges after this compares against
        // zeros and nulls.
        Array.Clear(_numericValues);
        Array.Clear(_stringValues);
        Array.Clear(_previousNumericValues);
        Array.Clear(_previousStringValues);
        Array.Clear(_changed);
        _hasCurrentFrameValues = false;
        _hasPreviousFrame = false;
    }
}
