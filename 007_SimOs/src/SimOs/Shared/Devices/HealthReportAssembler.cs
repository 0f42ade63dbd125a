using System.Runtime.InteropServices;

namespace SimOs.Shared.Devices;

/// <summary>
/// Pure assembler for native passive health fragments; Desktop owns HID transport, lifecycle, and
/// displayable health state while this type never learns a transport or UI type.
/// </summary>
public sealed class HealthReportAssembler
{
    private readonly Dictionary<byte, byte[]> _fragments = [];
    private ushort _sequence;
    private uint _sampledAtMilliseconds;
    private bool _hasGroup;

    /// <summary>
    /// Folds one validated fragment into the current sequence batch and assembles a coherent snapshot
    /// only after all six native fragments are present. A report with a different sequence or
    /// timestamp replaces the partial group, and a superseded incomplete group is reported as
    /// dropped. Malformed or unavailable packets are ignored without affecting the assembled state.
    /// </summary>
    public HealthSnapshot? Accept(byte[] report, out bool droppedIncomplete)
    {
        droppedIncomplete = false;
        if (!HealthReportProtocol.TryParseFrame(report, out var frame))
            return null;

        // A fragment with a new sequence or a new timestamp starts a fresh group, since either
        // mismatch means a different sample.
        if (!_hasGroup || frame.Sequence != _sequence || frame.SampledAtMilliseconds != _sampledAtMilliseconds)
        {
            // A group is reported dropped only if it existed and had fewer than six fragments when
            // replaced.
            droppedIncomplete = _hasGroup && _fragments.Count < HealthReportProtocol.FragmentCount;
            _fragments.Clear();
            _sequence = frame.Sequence;
            _sampledAtMilliseconds = frame.SampledAtMilliseconds;
            _hasGroup = true;
        }
        // A repeated fragment index overwrites the earlier payload, so duplicates never count
        // toward completion.
        _fragments[frame.FragmentIndex] = report;
        if (_fragments.Count < HealthReportProtocol.FragmentCount) return null;
        var snapshot = Assemble();
        // The group is cleared after any complete attempt, even when assembly fails and returns
        // null.
        _fragments.Clear();
        _hasGroup = false;
        return snapshot;
    }

    public void Reset()
    {
        _fragments.Clear();
        _hasGroup = false;
    }

    private HealthSnapshot? Assemble()
    {
        // Invalid fragments are rejected before insertion, so all six retained payloads describe this
        // accepted group. Any section parse failure still returns null defensively.
        if (!HealthReportProtocol.TryParseTaskReport(_fragments[HealthReportProtocol.TaskSection], out var tasks)
            || !HealthReportProtocol.TryParseAcquisitionReport(_fragments[HealthReportProtocol.AcquisitionSection], out var acquisition)
            || !HealthReportProtocol.TryParseI2cReport(_fragments[HealthReportProtocol.I2cSection], out var i2c)
            || !HealthReportProtocol.TryParseLedTransportReport(_fragments[HealthReportProtocol.LedTransportSection], out var ledTransport)
            || !HealthReportProtocol.TryParseExpanderPairReport(_fragments[HealthReportProtocol.FirstExpanderPairSection], HealthReportProtocol.FirstExpanderPairSection, out var first)
            || !HealthReportProtocol.TryParseExpanderPairReport(_fragments[HealthReportProtocol.SecondExpanderPairSection], HealthReportProtocol.SecondExpanderPairSection, out var second)) return null;
        var firstPair = first;
        var secondPair = second;
        int firstCount = firstPair.Count;
        int secondCount = secondPair.Count;
        int count = firstCount + secondCount;
        // Setting the count first lets the span be filled in place; the two expander pairs are
        // concatenated first then second.
        var mergedPairs = new List<HealthExpanderReport>(count);
        CollectionsMarshal.SetCount(mergedPairs, count);
        var output = CollectionsMarshal.AsSpan(mergedPairs);
        int written = 0;
        foreach (var report in firstPair) output[written++] = report;
        foreach (var report in secondPair) output[written++] = report;
        return new HealthSnapshot(_sequence, _sampledAtMilliseconds, tasks, acquisition, i2c, ledTransport, mergedPairs);
    }
}
