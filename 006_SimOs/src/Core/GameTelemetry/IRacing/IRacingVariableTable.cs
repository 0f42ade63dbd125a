/*
 * Builds a name-to-descriptor lookup from the variable header records in a telemetry mapping, so
 * that samples can find where each named value sits in a row. TryRead checks the header, then
 * reads VariableCount records of 0x90 bytes starting at VariableHeaderOffset. It keeps the
 * header's BufferLength as RowLength.
 */
using System;
using System.Collections.Generic;

namespace SimOs.Core.GameTelemetry.IRacing
{
    public sealed class IRacingVariableTable
    {
        private readonly Dictionary<string, IRacingVariableDescriptor> _descriptors;

        private IRacingVariableTable(
            Dictionary<string, IRacingVariableDescriptor> descriptors,
            int rowLength)
        {
            _descriptors = descriptors;
            RowLength = rowLength;
        }

        public int RowLength { get; }
        public int Count => _descriptors.Count;
        public IEnumerable<string> Names => _descriptors.Keys;

        public static bool TryRead(
            ReadOnlySpan<byte> mapping,
            in IRacingTelemetryHeader header,
            out IRacingVariableTable? table)
        {
            table = null;

            // A non-positive count or buffer length, or a negative header offset, fails and leaves
            // the table null.
            if (header.VariableCount <= 0 ||
                header.VariableHeaderOffset < 0 ||
                header.BufferLength <= 0)
            {
                return false;
            }

            const int descriptorLength = 0x90;
            // The end of all records is computed in long and must lie within the mapping. For
            // example, 3 records at offset 48 end at 48 + 3 × 144 = 480.
            var headerEnd = (long)header.VariableHeaderOffset + ((long)header.VariableCount * descriptorLength);
            if (headerEnd > mapping.Length)
            {
                return false;
            }

            var descriptors = new Dictionary<string, IRacingVariableDescriptor>(
                header.VariableCount,
                StringComparer.Ordinal);

            for (var index = 0; index < header.VariableCount; index++)
            {
                var offset = header.VariableHeaderOffset + (index * descriptorLength);
                if (!IRacingVariableDescriptor.TryRead(mapping.Slice(offset), out var descriptor))
                {
                    // One unreadable record fails the whole table rather than producing a partial
                    // one.
                    return false;
                }

                // Records with empty names are skipped, and a repeated name keeps the last record
                // read.
                if (descriptor.Name.Length > 0)
                {
                    descriptors[descriptor.Name] = descriptor;
                }
            }

            table = new IRacingVariableTable(descriptors, header.BufferLength);
            return true;
        }

        public bool Contains(string name) => _descriptors.ContainsKey(name);

        public bool TryGetDescriptor(string name, out IRacingVariableDescriptor descriptor)
        {
            return _descriptors.TryGetValue(name, out descriptor);
        }
    }
}
