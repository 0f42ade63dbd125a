using System.Buffers.Binary;

namespace SimOs.Core.Devices.Protocol;

/// <summary>One captured sample: the device time, the trigger signal, and one reading per
/// captured source in the order the capture returns them.</summary>
public readonly record struct AnalogSample(uint Timestamp, bool TriggerLevel, AnalogSlot[] Slots)
{
    /// <summary>The button states from the sample header, filled in only when the decoder was
    /// asked for them.</summary>
    public byte ButtonStates { get; init; }
}

/// <summary>
/// Decodes the samples that <see cref="AnalogCaptureProtocol"/> reads back.
///
/// The shape of a sample is six bytes of header and then twelve for each source that was asked
/// for, which is why the decoder needs the source set as well as the data: the same bytes mean
/// something different according to which sources were captured. An encoder produces the same
/// shape, for tests that need a recording made up in the test.
/// </summary>
public static class AnalogSampleDecoder
{
    /// <summary>Splits the captured data into samples.</summary>
    public static AnalogSample[] Decode(ReadOnlySpan<byte> bytes, AnalogCaptureSources sources, bool buttonStates = false)
    {
        // Slot count and sample size both come from the set, so data must be decoded with the same
        // set that was armed, or the bytes are split in the wrong places.
        int slotCount = AnalogCaptureProtocol.SourceTotal(sources);
        int sampleSize = AnalogCaptureProtocol.SampleSize(sources);
        // Trailing bytes that do not make a whole sample are dropped; with no source there are no
        // samples, whatever the data.
        AnalogSample[] samples = new AnalogSample[slotCount == 0 ? 0 : bytes.Length / sampleSize];
        for (int index = 0; index < samples.Length; index++)
        {
            ReadOnlySpan<byte> sample = bytes.Slice(index * sampleSize, sampleSize);
            AnalogSlot[] slots = new AnalogSlot[slotCount];
            for (int source = 0; source < slotCount; source++)
            {
                ReadOnlySpan<byte> slot = sample.Slice(
                    AnalogCaptureProtocol.SampleHeaderSize + (source * AnalogCaptureProtocol.SlotSize),
                    AnalogCaptureProtocol.SlotSize);
                slots[source] = new AnalogSlot(
                    BinaryPrimitives.ReadUInt16LittleEndian(slot),
                    BinaryPrimitives.ReadUInt16LittleEndian(slot[2..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(slot[4..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(slot[6..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(slot[8..]),
                    slot[10],
                    slot[11]);
            }

            samples[index] = new AnalogSample(
                BinaryPrimitives.ReadUInt32LittleEndian(sample),
                !buttonStates && (sample[4] & 0x01) != 0,
                slots)
            {
                ButtonStates = buttonStates ? (byte)(sample[4] & 0x0F) : (byte)0,
            };
        }

        return samples;
    }

    /// <summary>Writes samples back into the buffer's format - for tests that need a recording
    /// made up in the test, and to prove the decoder reads what it would be given.</summary>
    public static byte[] Encode(IReadOnlyList<AnalogSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // An empty list has no first sample to take a size from, so it gives an empty buffer.
        if (samples.Count == 0)
            return Array.Empty<byte>();
        // The size comes from the first sample, so every sample must have as many slots; a sample
        // with more runs past its slice.
        int sampleSize = AnalogCaptureProtocol.SampleHeaderSize +
            (AnalogCaptureProtocol.SlotSize * samples[0].Slots.Length);
        byte[] buffer = new byte[sampleSize * samples.Count];
        for (int index = 0; index < samples.Count; index++)
        {
            Span<byte> sample = buffer.AsSpan(index * sampleSize, sampleSize);
            BinaryPrimitives.WriteUInt32LittleEndian(sample, samples[index].Timestamp);
            // Button states and the trigger level are ORed into one byte, so a set trigger level
            // shows as button bit 0 when read back with button states.
            sample[4] = (byte)(samples[index].ButtonStates | (samples[index].TriggerLevel ? 0x01 : 0x00));
            for (int source = 0; source < samples[index].Slots.Length; source++)
            {
                AnalogSlot slot = samples[index].Slots[source];
                Span<byte> target = sample.Slice(
                    AnalogCaptureProtocol.SampleHeaderSize + (source * AnalogCaptureProtocol.SlotSize),
                    AnalogCaptureProtocol.SlotSize);
                // Fields go back in the order and widths the decoder reads them: five 16-bit
                // values, then the two flag bytes.
                BinaryPrimitives.WriteUInt16LittleEndian(target, slot.Raw);
                BinaryPrimitives.WriteUInt16LittleEndian(target[2..], slot.Value1);
                BinaryPrimitives.WriteUInt16LittleEndian(target[4..], slot.Value2);
                BinaryPrimitives.WriteUInt16LittleEndian(target[6..], slot.Value3);
                BinaryPrimitives.WriteUInt16LittleEndian(target[8..], slot.Value4);
                target[10] = slot.Flags;
                target[11] = slot.Flags2;
            }
        }

        return buffer;
    }
}
