/*
 * Entries are added one at a time through Track and read back as a read-only list.
 */
using System.Collections.Generic;

namespace SimOs.Core.Devices.Analog;

/// <summary>Tracks capture files.</summary>
public interface IAnalogSampleStore
{
    IReadOnlyList<AnalogSampleStoreEntry> Entries { get; }
    void Track(AnalogSampleStoreEntry entry);
}
