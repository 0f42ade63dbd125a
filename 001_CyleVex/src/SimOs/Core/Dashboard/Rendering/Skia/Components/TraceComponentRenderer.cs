/*
 * Keeps a rolling history of one numeric binding and reduces it to per-column extrema for drawing.
 * TraceHistoryBuffer is a ring over a fixed 2048-slot array; each Observe call first applies the
 * binding and window settings, clearing the history when any of them change, then stores the
 * sample and drops samples outside the window. The window is either a sample count or, when no
 * count is given, a span of seconds. Version rises on every change so a reader can compare it to
 * detect updates. TraceHistoryDecimator walks the buffer in order and gathers first, minimum,
 * maximum and last values per column.
 */
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

internal sealed class TraceHistoryBuffer : IReadOnlyList<TraceSample>
{
    internal const double DefaultWindowSeconds = 4;
    internal const int MaximumPointCount = 2048;
    private readonly TraceSample[] _samples = new TraceSample[MaximumPointCount];
    private string? _binding;
    private int _start;
    /// <summary>
    /// Null means a time window; otherwise this is the number of samples kept.
    /// </summary>
    private int? _windowSamples;
    /// <summary>
    /// Can be smaller than the array; PhysicalIndex still wraps over the whole array, and only
    /// Count is limited by this.
    /// </summary>
    private int _capacity = MaximumPointCount;

    public int Count { get; private set; }
    public double WindowSeconds { get; private set; } = DefaultWindowSeconds;
    public bool IsTimeWindow => _windowSamples is null;
    public int Version { get; private set; }
    public TraceSample this[int index] =>
        (uint)index < (uint)Count ? _samples[PhysicalIndex(index)] : throw new ArgumentOutOfRangeException(nameof(index));

    public bool Observe(string binding, double value, TimeSpan timestamp, int? historySamples, double? historySeconds)
    {
        Configure(binding, historySamples, historySeconds);
        // Non-finite values are never stored, but in a time window they still expire old samples,
        // and the call reports a change only if something was dropped.
        if (!double.IsFinite(value))
        {
            if (!IsTimeWindow || !TrimBefore(timestamp - TimeSpan.FromSeconds(WindowSeconds)))
            {
                return false;
            }
            Version++;
            return true;
        }
        if (Count > 0)
        {
            TraceSample last = this[Count - 1];
            // A timestamp earlier than the newest sample discards the whole history before the new
            // sample is appended.
            if (timestamp < last.Timestamp)
            {
                Clear();
            }
            else if (timestamp == last.Timestamp)
            {
                // A repeat of the newest timestamp overwrites its value instead of adding a
                // sample, and an identical value reports no change.
                if (last.Value == value)
                {
                    return false;
                }
                _samples[PhysicalIndex(Count - 1)] = new TraceSample(timestamp, value);
                Version++;
                return true;
            }
        }
        Append(new TraceSample(timestamp, value));
        if (IsTimeWindow)
        {
            TrimBefore(timestamp - TimeSpan.FromSeconds(WindowSeconds));
        }
        Version++;
        return true;
    }

    public IEnumerator<TraceSample> GetEnumerator()
    {
        for (int i = 0; i < Count; i++)
        {
            yield return this[i];
        }
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private void Configure(string binding, int? historySamples, double? historySeconds)
    {
        // A sample count is clamped to 2..2048 and becomes the capacity; the seconds setting is
        // then ignored and WindowSeconds stays at the default.
        int? windowSamples = historySamples is null ? null : Math.Clamp(historySamples.Value, 2, MaximumPointCount);
        double seconds = windowSamples is null ? NormalizeSeconds(historySeconds) : DefaultWindowSeconds;
        int capacity = windowSamples ?? MaximumPointCount;
        // Unchanged settings keep the history; any change clears it.
        if (string.Equals(_binding, binding, StringComparison.Ordinal) &&
            _windowSamples == windowSamples && WindowSeconds == seconds && _capacity == capacity)
        {
            return;
        }
        _binding = binding;
        _windowSamples = windowSamples;
        WindowSeconds = seconds;
        _capacity = capacity;
        Clear();
    }
    /// <summary>
    /// Null, non-finite, or values outside (0, 3600] fall back to 4 seconds.
    /// </summary>
    private static double NormalizeSeconds(double? seconds) =>
        seconds is > 0 and <= 3600 && double.IsFinite(seconds.Value) ? seconds.Value : DefaultWindowSeconds;
    private void Append(TraceSample sample)
    {
        // A full buffer drops its oldest sample by advancing the start: with capacity 3 and
        // samples in slots 0..2, a fourth moves the start to 1 and is written to slot 3.
        if (Count == _capacity)
        {
            _start = (_start + 1) % _samples.Length;
            Count--;
        }
        _samples[PhysicalIndex(Count)] = sample;
        Count++;
    }
    private bool TrimBefore(TimeSpan cutoff)
    {
        int removed = Count;
        // Samples are kept in timestamp order, so trimming from the front stops at the first
        // sample inside the window.
        while (Count > 0 && this[0].Timestamp < cutoff)
        {
            _start = (_start + 1) % _samples.Length;
            Count--;
        }
        return Count != removed;
    }
    private void Clear()
    {
        _start = 0;
        Count = 0;
        Version++;
    }
    private int PhysicalIndex(int logicalIndex) => (_start + logicalIndex) % _samples.Length;
}

internal readonly record struct TraceSample(TimeSpan Timestamp, double Value);
internal struct TraceColumnExtrema
{
    public int Column { get; private set; }
    public double First { get; private set; }
    public double Minimum { get; private set; }
    public double Maximum { get; private set; }
    public double Last { get; private set; }
    public bool HasValue { get; private set; }
    /// <summary>
    /// Column is fixed by the first value; later values only widen the range and update Last.
    /// </summary>
    public void Include(int column, double value)
    {
        if (!HasValue)
        {
            Column = column; First = Minimum = Maximum = Last = value; HasValue = true; return;
        }
        Minimum = Math.Min(Minimum, value);
        Maximum = Math.Max(Maximum, value);
        Last = value;
    }
}
internal static class TraceHistoryDecimator
{
    public static int Decimate(TraceHistoryBuffer history, Span<TraceColumnExtrema> columns, TimeSpan currentTime)
    {
        // Clearing resets HasValue on every slot, so extrema from an earlier call don't carry
        // over.
        columns.Clear();
        if (columns.IsEmpty || history.Count == 0) return 0;
        for (int i = 0; i < history.Count; i++)
        {
            TraceSample sample = history[i];
            int column = history.IsTimeWindow
                ? TimeColumn(sample.Timestamp, currentTime, history.WindowSeconds, columns.Length)
                : SampleColumn(i, history.Count, columns.Length);
            columns[column].Include(column, sample.Value);
        }
        int count = 0;
        // Compacts the filled columns to the front in order; only the first returned count of
        // entries is meaningful.
        for (int i = 0; i < columns.Length; i++)
        {
            if (!columns[i].HasValue) continue;
            columns[count++] = columns[i];
        }
        return count;
    }
    /// <summary>
    /// Spreads samples evenly: index 5 of 10 into 4 columns gives 20 / 10 = 2.
    /// </summary>
    private static int SampleColumn(int index, int count, int columnCount) =>
        Math.Min(columnCount - 1, index * columnCount / count);
    private static int TimeColumn(TimeSpan timestamp, TimeSpan currentTime, double seconds, int columnCount)
    {
        // Age is measured from the start of the window: with a 4-second window at time 10, a
        // sample at 9 has age 3 and fraction 0.75, landing in column 75 of 100. Older samples
        // clamp into column 0 and the newest into the last column.
        double age = (timestamp - (currentTime - TimeSpan.FromSeconds(seconds))).TotalSeconds;
        double fraction = Math.Clamp(age / seconds, 0, 1);
        return Math.Min(columnCount - 1, (int)(fraction * columnCount));
    }
}
