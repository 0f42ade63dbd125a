/*
 * Keeps a bounded, lock-guarded ring of timestamped samples for one analog capture source and
 * turns any time range of it into a window with loss gaps and press edges. Append feeds batches
 * in, converting wrapping 32-bit device timestamps into a running 64-bit clock and tagging each
 * sample with a gap marker and a button state. CopyWindow copies the matching ring range into an
 * AnalogWindowBuffer while holding the lock, then scans that copy outside the lock for gaps and
 * presses. Window and All wrap this in exact-size arrays, and ToCsv renders the whole history.
 * Changed fires and Version increments after each append that stored samples.
 */
using SimOs.Core.Devices.Protocol;
using SimOs.ViewModels;

namespace SimOs.Core.Devices.Analog;

/// <summary>
/// Index points into the window's own arrays, not into the ring; IsDouble marks a press that came
/// within the bounce window after the previous release.
/// </summary>
public readonly record struct AnalogEdge(int Index, long Time, bool IsDouble);

/// <summary>
/// From and To are the times of the samples on either side of the loss; DroppedSamples is 0 when
/// the count is unknown.
/// </summary>
public readonly record struct AnalogGap(long From, long To, int DroppedSamples);

public sealed class AnalogHistoryWindow
{
    public IReadOnlyList<long> Times { get; init; } = Array.Empty<long>();
    public IReadOnlyList<AnalogSlot> Slots { get; init; } = Array.Empty<AnalogSlot>();
    public IReadOnlyList<AnalogEdge> Edges { get; init; } = Array.Empty<AnalogEdge>();
    public IReadOnlyList<AnalogGap> Gaps { get; init; } = Array.Empty<AnalogGap>();
    public long? TriggerTime { get; init; }
    public int DoubleCount => Edges.Count(edge => edge.IsDouble);
}

/// <summary>
/// Reusable target for CopyWindow; the arrays may be longer than Count, so only the first Count
/// entries hold current data.
/// </summary>
public sealed class AnalogWindowBuffer
{
    public int Count { get; private set; }
    public ReadOnlySpan<long> Times => TimeArray.AsSpan(0, Count);
    public ReadOnlySpan<AnalogSlot> Slots => SlotArray.AsSpan(0, Count);
    public IReadOnlyList<AnalogEdge> Edges => EdgeList;
    public IReadOnlyList<AnalogGap> Gaps => GapList;
    public long? TriggerTime { get; internal set; }

    internal long[] TimeArray { get; private set; } = Array.Empty<long>();
    internal AnalogSlot[] SlotArray { get; private set; } = Array.Empty<AnalogSlot>();
    internal int[] GapBeforeArray { get; private set; } = Array.Empty<int>();
    internal byte[] ButtonArray { get; private set; } = Array.Empty<byte>();
    internal List<AnalogEdge> EdgeList { get; } = new();
    internal List<AnalogGap> GapList { get; } = new();

    /// <summary>
    /// With exactSize the arrays are reallocated whenever their length differs, so they can be
    /// exposed directly as lists; otherwise they only grow, to the next power of two (count 100
    /// gives 128).
    /// </summary>
    internal void Reset(int count, bool exactSize)
    {
        if (exactSize ? TimeArray.Length != count : TimeArray.Length < count)
        {
            var capacity = exactSize
                ? (uint)count
                : System.Numerics.BitOperations.RoundUpToPowerOf2((uint)count);
            TimeArray = new long[capacity];
            SlotArray = new AnalogSlot[capacity];
            GapBeforeArray = new int[capacity];
            ButtonArray = new byte[capacity];
        }
        Count = count;
        EdgeList.Clear();
        GapList.Clear();
        TriggerTime = null;
    }
}

/// <summary>Bounded per-slot sample history plus encoder edge analysis.</summary>
public sealed class AnalogSampleHistory
{
    public const int DefaultCapacity = 65_536;

    /// <summary>
    /// Parallel rings sharing one layout: logical position p is stored at (_start + p) % Capacity.
    /// </summary>
    private readonly long[] _times;
    private readonly AnalogSlot[] _slots;
    private readonly int[] _gapBefore;
    private readonly byte[] _button;
    /// <summary>
    /// Gap markers: 0 means no loss, -1 means loss of unknown size, and a positive value is the
    /// exact dropped count.
    /// </summary>
    private const int NoGap = 0;
    private const int UnknownGap = -1;
    private const byte ButtonUnknown = 0, ButtonUp = 1, ButtonDown = 2;
    private int _start,_count;
    /// <summary>
    /// Elapsed time since the first sample of the current timeline, built from device timestamp
    /// deltas.
    /// </summary>
    private long _clock;
    private uint _lastTimestamp;
    private bool _hasLast;
    private long? _triggerTime;
    private long _version;
    private readonly object _gate = new();

    public event EventHandler? Changed;

    public AnalogSampleHistory(AnalogCaptureSources source, int capacity = DefaultCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 2);
        Source = source; Capacity = capacity;
        _times = new long[capacity]; _slots = new AnalogSlot[capacity];
        _gapBefore = new int[capacity];
        _button = new byte[capacity];
    }

    public AnalogCaptureSources Source { get; }
    public bool IsClutch => AnalogCaptureProtocol.IsClutch(Source);
    public int Capacity { get; }
    public long Version => Interlocked.Read(ref _version);
    public long? LatestTime { get { lock (_gate) return _count == 0 ? null : _times[(_start + _count - 1) % Capacity]; } }
    public long? OldestTime { get { lock (_gate) return _count == 0 ? null : _times[_start]; } }

    public void Append(AnalogSampleBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // The position of Source among the batch's split sources selects which slot of each sample
        // belongs here; batches without this source are ignored.
        var components = AnalogCaptureProtocol.Split(batch.Sources).ToList();
        var index = components.IndexOf(Source);
        if (index < 0 || batch.Samples.Count == 0) return;

        // The button bit is the lowest set bit of Source, so a source value of 4 reads bit 2; -1
        // means every sample gets ButtonUnknown.
        var buttonBit = batch.HasButtonStates && !IsClutch
            ? System.Numerics.BitOperations.TrailingZeroCount((int)Source)
            : -1;

        lock (_gate)
        {
            // A new timeline discards all stored samples and restarts the clock at 0.
            if (batch.IsNewTimeline)
            {
                _start = 0; _count = 0; _hasLast = false; _clock = 0; _triggerTime = null;
            }

            for (var i = 0; i < batch.Samples.Count; i++)
            {
                var sample = batch.Samples[i];
                // The uint subtraction wraps, so a timestamp rolling from 4294967290 to 5 still
                // adds 11.
                _clock = _hasLast ? _clock + unchecked(sample.Timestamp - _lastTimestamp) : 0;
                _lastTimestamp = sample.Timestamp;
                // Only the first sample of a batch can carry a gap, and only when an earlier
                // sample exists to measure from.
                var gap = i == 0 && _hasLast && batch.HasGap
                    ? batch.DroppedSamples > 0 ? batch.DroppedSamples : UnknownGap
                    : NoGap;
                _hasLast = true;
                Push(
                    _clock,
                    sample.Slots[index],
                    gap,
                    buttonBit < 0 ? ButtonUnknown
                        : (sample.ButtonStates >> buttonBit & 1) != 0 ? ButtonDown
                        : ButtonUp
                );
                // A later batch with a trigger replaces the stored trigger time.
                if (batch.TriggerIndex == i) _triggerTime = _clock;
            }
            _version++;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public AnalogHistoryWindow All() => Window(long.MinValue, long.MaxValue);

    public AnalogHistoryWindow Window(long from, long to)
    {
        var buffer = new AnalogWindowBuffer();
        CopyWindow(from, to, buffer, exactSize: true);
        return new AnalogHistoryWindow {
            Times = buffer.TimeArray,
            Slots = buffer.SlotArray,
            Edges = buffer.EdgeList,
            Gaps = buffer.GapList,
            TriggerTime = buffer.TriggerTime
        };
    }

    public void CopyWindow(long from, long to, AnalogWindowBuffer buffer)
        => CopyWindow(from, to, buffer, exactSize: false);

    private void CopyWindow(
        long from,
        long to,
        AnalogWindowBuffer buffer,
        bool exactSize)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // Serves both as the double-press threshold and as how far before from samples are copied,
        // so a release just before the window can still mark a press inside it as double.
        var lookback = (long)InputDoublePressDetector.BounceWindow.TotalMicroseconds;
        var extendedFrom = from == long.MinValue ? long.MinValue : from - lookback;

        ReadOnlySpan<long> times;
        ReadOnlySpan<AnalogSlot> slots;
        ReadOnlySpan<int> gapBefore;
        ReadOnlySpan<byte> button;
        List<AnalogEdge> edges;
        List<AnalogGap> gaps;
        long? lastFromGap;
        lock (_gate)
        {
            // One extra sample on each side is kept. With times 0,10,20,30, zero lookback, from 15
            // and to 25: first is 1 and last is 3, so 10,20,30 are copied.
            var first = Math.Max(0, LowerBound(extendedFrom) - 1);
            var last = Math.Min(_count - 1, LastAtOrBefore(to) + 1);
            // An empty history gives last -1 and first 0, hence a count of 0.
            var visibleCount = Math.Max(0, last - first + 1);
            var firstRingIndex = (_start + first) % Capacity;

            buffer.Reset(visibleCount, exactSize);
            CopyRange(_times, firstRingIndex, buffer.TimeArray, visibleCount);
            CopyRange(_slots, firstRingIndex, buffer.SlotArray, visibleCount);
            CopyRange(_gapBefore, firstRingIndex, buffer.GapBeforeArray, visibleCount);
            CopyRange(_button, firstRingIndex, buffer.ButtonArray, visibleCount);
            buffer.TriggerTime = _triggerTime;
        }

        // The scan below runs on the copy only, after the lock is released.
        times = buffer.Times;
        slots = buffer.Slots;
        gapBefore = buffer.GapBeforeArray.AsSpan(0, times.Length);
        button = buffer.ButtonArray.AsSpan(0, times.Length);
        edges = buffer.EdgeList;
        gaps = buffer.GapList;
        lastFromGap = null;
        // Starts at 1 because each step compares a sample with its predecessor.
        for (var i = 1; i < times.Length; i++)
        {
            if (gapBefore[i] != NoGap)
            {
                // Unknown loss is valid transparent data. Never connect across it.
                gaps.Add(new AnalogGap(
                    times[i - 1],
                    times[i],
                    Math.Max(0, gapBefore[i])
                ));
                // Cleared so a release before a gap never makes a press after it count as double.
                lastFromGap = null;
            }

            // Firmware's double-press state is shared by both encoders. HID clutch mode
            // has no such button input, so it must never invent stop/rearm transitions.
            if (IsClutch) continue;

            var down = IsDown(slots[i], button[i]);
            var wasDown = IsDown(slots[i - 1], button[i - 1]);
            // Presses outside from..to are not reported; lookback samples only feed the release
            // time.
            if (down && !wasDown && times[i] >= from && times[i] <= to)
            {
                edges.Add(new AnalogEdge(
                    i,
                    times[i],
                    lastFromGap is { } previous && times[i] - previous <= lookback
                ));
            }
            else if (!down && wasDown)
            {
                // Holds the time of the most recent release, which the next press checks against
                // lookback.
                lastFromGap = times[i];
            }
        }
    }

    public string ToCsv()
    {
        var snapshot = All();
        var sb = new System.Text.StringBuilder(IsClutch
            ? "elapsed_us,raw,filtered,output,released_stop,pressed_stop,flags,flags2,dropped_before"
            : "elapsed_us,raw,neutral,press,release,rearm,flags,flags2,dropped_before");
        sb.AppendLine();
        // Gaps are keyed by the time of the sample after the loss, which is the row the count is
        // printed on.
        var gaps = snapshot.Gaps.ToDictionary(gap => gap.To, gap => gap.DroppedSamples);
        for (var i = 0; i < snapshot.Times.Count; i++)
        {
            var s=snapshot.Slots[i];
            // Empty means "this sample did not follow a host-side gap". A positive value is
            // always exact; identity jumps with unknown loss have no reliable count.
            var dropped = gaps.TryGetValue(snapshot.Times[i], out var count)
                ? count>0 ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?"
                : string.Empty;
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
                $"{snapshot.Times[i]},{s.Raw},{s.Value1},{s.Value2},{s.Value3},{s.Value4},0x{s.Flags:X2},0x{s.Flags2:X2},{dropped}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Without a known button state, the slot's own pressed flag decides.
    /// </summary>
    private static bool IsDown(AnalogSlot slot, byte button) =>
        button == ButtonUnknown ? slot.IsPressed : button == ButtonDown;

    /// <summary>
    /// Copies in at most two pieces: ring length 8, start 6 and length 4 copy ring[6..7], then
    /// ring[0..1].
    /// </summary>
    private static void CopyRange<T>(T[] ring, int start, T[] target, int length)
    {
        var first = Math.Min(length, ring.Length - start);
        Array.Copy(ring, start, target, 0, first);
        Array.Copy(ring, 0, target, first, length - first);
    }

    private void Push(long time, AnalogSlot slot, int gap, byte button)
    {
        int index;
        // When full, the oldest entry is overwritten and _start moves forward one place.
        if (_count < Capacity) { index=(_start+_count)%Capacity; _count++; }
        else { index=_start; _start=(_start+1)%Capacity; }
        _times[index]=time; _slots[index]=slot; _gapBefore[index]=gap; _button[index]=button;
    }

    /// <summary>
    /// Binary search in logical order; it relies on times never decreasing, which holds because
    /// deltas are unsigned and a new timeline empties the ring. For times 0,10,20,30,
    /// LowerBound(15) is 2.
    /// </summary>
    private int LowerBound(long time)
    {
        var lo=0; var hi=_count;
        while(lo<hi){ var mid=(lo+hi)/2; if(_times[(_start+mid)%Capacity]<time) lo=mid+1; else hi=mid; }
        return lo;
    }

    /// <summary>
    /// For times 0,10,20,30 this returns 1 for 15 and 2 for 20, and -1 when every time is later.
    /// </summary>
    private int LastAtOrBefore(long time)
    {
        var lo=LowerBound(time);
        return lo<_count && _times[(_start+lo)%Capacity]==time ? lo : lo-1;
    }
}

/// <summary>
/// Pairs a sample history with the wheel, serial and input name strings it is listed under.
/// </summary>
public sealed record AnalogSampleStoreEntry(
    string WheelName,
    string Serial,
    string InputName,
    AnalogSampleHistory History
);

public sealed record AnalogSampleBundleFile(string EntryName, byte[] Content);
