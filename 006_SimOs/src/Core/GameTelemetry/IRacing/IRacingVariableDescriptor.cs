/*
 * Describes one telemetry variable read from a fixed 0x90-byte header record, and decodes that
 * variable's value from a row of telemetry bytes. TryRead parses the record. ReadValue then uses
 * the stored type, offset and count to slice the row. It returns a boxed scalar when the count is
 * one and a typed array otherwise.
 */
using System;
using System.Buffers.Binary;

namespace SimOs.Core.GameTelemetry.IRacing
{
    public readonly record struct IRacingVariableDescriptor(
        IRacingVariableType Type,
        int Offset,
        int Count,
        bool CountAsTime,
        string Name,
        string Description,
        string Unit)
    {
        /// <summary>
        /// This is the variable's total byte span in a row: the per-element size for its type times
        /// the element count.
        /// </summary>
        public int LengthInBytes => IRacingSharedMemory.GetVariableTypeBytes(Type) * Count;

        public static bool TryRead(ReadOnlySpan<byte> source, out IRacingVariableDescriptor descriptor)
        {
            // Records shorter than 0x90 bytes are rejected before any field is read.
            if (source.Length < 0x90)
            {
                descriptor = default;
                return false;
            }

            var type = (IRacingVariableType)BinaryPrimitives.ReadInt32LittleEndian(source);
            var offset = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(4));
            var count = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(8));
            // Only byte 12 holds the flag, and bytes 13 to 15 are skipped. The three strings fill
            // bytes 16-47, 48-111 and 112-143, which ends exactly at 0x90.
            var countAsTime = source[12] != 0;
            var name = IRacingSharedMemory.ReadFixedString(source.Slice(16, 32));
            var description = IRacingSharedMemory.ReadFixedString(source.Slice(48, 64));
            var unit = IRacingSharedMemory.ReadFixedString(source.Slice(112, 32));

            descriptor = new IRacingVariableDescriptor(type, offset, count, countAsTime, name, description, unit);
            return true;
        }

        public object? ReadValue(ReadOnlySpan<byte> row)
        {
            var elementSize = IRacingSharedMemory.GetVariableTypeBytes(Type);
            // Null marks a variable that cannot be decoded, and the sample's TryGetValue treats it
            // as not found.
            if (elementSize == 0 || Count <= 0 || Offset < 0)
            {
                return null;
            }

            // The end is computed in long so that a large offset plus length cannot wrap around.
            // For example, offset 100, element size 4 and count 3 give an end of 112, so the row
            // needs at least 112 bytes.
            var end = Offset + ((long)elementSize * Count);
            if (end > row.Length)
            {
                return null;
            }

            var data = row.Slice(Offset, (int)(end - Offset));
            return Count == 1 ? ReadScalar(data) : ReadArray(data, elementSize);
        }

        private object? ReadScalar(ReadOnlySpan<byte> data) =>
            Type switch
            {
                IRacingVariableType.Char => (char)data[0],
                IRacingVariableType.Bool => data[0] != 0,
                IRacingVariableType.Int or IRacingVariableType.BitField => BinaryPrimitives.ReadInt32LittleEndian(data),
                IRacingVariableType.Float => BinaryPrimitives.ReadSingleLittleEndian(data),
                _ => BinaryPrimitives.ReadDoubleLittleEndian(data)
            };

        private object ReadArray(ReadOnlySpan<byte> data, int elementSize)
        {
            switch (Type)
            {
                // Char and bool elements are read one byte each at index i, while the numeric
                // cases below step by elementSize.
                case IRacingVariableType.Char:
                    var chars = new char[Count];
                    for (var i = 0; i < chars.Length; i++)
                    {
                        chars[i] = (char)data[i];
                    }
                    return chars;

                case IRacingVariableType.Bool:
                    var bools = new bool[Count];
                    for (var i = 0; i < bools.Length; i++)
                    {
                        bools[i] = data[i] != 0;
                    }
                    return bools;

                case IRacingVariableType.Int or IRacingVariableType.BitField:
                    var ints = new int[Count];
                    for (var i = 0; i < ints.Length; i++)
                    {
                        ints[i] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(i * elementSize));
                    }
                    return ints;

                case IRacingVariableType.Float:
                    var floats = new float[Count];
                    for (var i = 0; i < floats.Length; i++)
                    {
                        floats[i] = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(i * elementSize));
                    }
                    return floats;

                default:
                    var doubles = new double[Count];
                    for (var i = 0; i < doubles.Length; i++)
                    {
                        doubles[i] = BinaryPrimitives.ReadDoubleLittleEndian(data.Slice(i * elementSize));
                    }
                    return doubles;
            }
        }
    }
}
