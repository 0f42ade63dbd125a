/*
 * Decodes three little-endian 32-bit integers at byte offsets 0, 4 and 8 into a tick count, a
 * buffer offset and a begin tick count. The source must hold at least 12 bytes.
 */
using System;

namespace SimOs.Core.GameTelemetry.IRacing
{
    public readonly record struct IRacingVariableBuffer(int TickCount, int BufferOffset, int TickCountBegin)
    {
        public static IRacingVariableBuffer Read(ReadOnlySpan<byte> source)
        {
            var tickCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(source);
            var bufferOffset = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(source.Slice(4));
            var tickCountBegin = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(source.Slice(8));

            return new IRacingVariableBuffer(tickCount, bufferOffset, tickCountBegin);
        }
    }
}
