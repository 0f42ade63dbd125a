using SimOs.Core.Devices.Protocol;

namespace SimOs.Core.Devices.Analog;

/// <summary>Holds recording files until the diagnostics page asks for a support bundle.</summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IAnalogSampleStore))]
public sealed class AnalogSampleStore : IAnalogSampleStore
{
    private const string EntryPrefix = "devices/analog-signal-";

    private readonly object _gate = new();
    private readonly List<AnalogSampleStoreEntry> _entries = new();

    public IReadOnlyList<AnalogSampleStoreEntry> Entries
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy taken under the lock, so callers can enumerate while Track keeps
                // changing the list.
                return [.. _entries];
            }
        }
    }

    /// <summary>Builds the byte files for a set of recordings that were read off their wheels.</summary>
    /// <remarks>
    /// Takes no clock and touches no wheel, so the bundle can always be assembled. The caller must
    /// have read every stream already; this method never waits on a report.
    /// </remarks>
    public static (IReadOnlyList<AnalogSampleBundleFile> Files, IReadOnlyList<string> Lines) BuildBundle(
        IEnumerable<AnalogSampleStoreEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var files = new List<AnalogSampleBundleFile>();
        var lines = new List<string>();
        var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var history = entry.History.All();
            // Recordings with no samples get neither a file nor a summary line.
            if (history.Times.Count == 0)
            {
                continue;
            }

            var safeSerial = SafeName(entry.Serial);
            var fileName = safeSerial;
            var number = 2;
            // Names compare case-insensitively, so a second "ABC" or "abc" becomes "ABC-2", then
            // "ABC-3"; suffixes use invariant digits.
            while (!fileNames.Add(fileName))
            {
                fileName = string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"{safeSerial}-{number++}");
            }

            // Times are in microseconds, so a first sample at 0 and a last at 2_500_000 reports
            // 2.500 s.
            var seconds = (history.Times[^1] - history.Times[0]) / 1_000_000d;
            var line = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{entry.WheelName} ({entry.Serial ?? "no serial"}), {entry.InputName}: {history.Times.Count} samples over {seconds:0.000} s, {history.Edges.Count} " +
                $"presses, {history.DoubleCount} doubles, {history.Gaps.Count} gaps");
            // The summary line is written as a "#" header above the CSV so the file describes
            // itself inside the bundle.
            files.Add(new AnalogSampleBundleFile(
                EntryPrefix + fileName + ".csv",
                System.Text.Encoding.UTF8.GetBytes(
                    "# " + line + Environment.NewLine +
                    entry.History.ToCsv())));
            lines.Add(line);
        }

        return (files, lines);
    }

    /// <summary>Remembers a recording, replacing the earlier one from the same wheel.</summary>
    public void Track(AnalogSampleStoreEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        lock (_gate)
        {
            // One entry per wheel name and serial pair; a null serial matches only another null
            // serial.
            _entries.RemoveAll(existing =>
                existing.WheelName == entry.WheelName && existing.Serial == entry.Serial);
            _entries.Add(entry);
        }
    }

    private static string SafeName(string serial)
    {
        // Null, empty or blank serials all share the name "unknown", and the duplicate suffixing
        // in BuildBundle keeps them apart.
        if (string.IsNullOrWhiteSpace(serial))
        {
            return "unknown";
        }

        var invalid = Path.GetInvalidFileNameChars();
        // Trimmed first, then each character not allowed in a file name becomes '_'.
        return new string(serial.Trim().Select(character =>
            invalid.Contains(character) ? '_' : character).ToArray());
    }
}
