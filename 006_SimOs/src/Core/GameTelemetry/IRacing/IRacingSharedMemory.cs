using System.Buffers.Binary;
using System.Text;

// iRacing exchanges live telemetry through the memory-mapped file
// "Local\IRSDKMemMapFileName", signalled by "Local\IRSDKDataValidEvent";
// the session YAML sits at sessionInfoOffset inside the mapping.
//
// Header layout (irsdk_header, 112 bytes):
//   0  int32  ver              memory layout version
//   4  int32  status           nonzero while a session is live
//   8  int32  tickRate         samples per second
//   12 int32  sessionInfoUpdate
//   16 int32  sessionInfoLength
//   20 int32  sessionInfoOffset
//   24 int32  numVars          channel count
//   28 int32  varHeaderOffset  start of the channel descriptor array
//   32 int32  numBuf           sample-buffer count
//   36 int32  bufLen           sample-buffer stride in bytes
//   40 int32  pad1[2]
//   48 int32  varBuf[4][4]     {tickCount, bufOffset, pad1[2]} per buffer
namespace SimOs.Core.GameTelemetry.IRacing;

public static class IRacingSharedMemory
{
    public const string MemoryMappedFileName = @"Local\IRSDKMemMapFileName";
    public const string DataValidEventName = @"Local\IRSDKDataValidEvent";

    public const int MaxBuffers = 4;
    public const int MaxStringLength = 32;
    public const int MaxDescriptionLength = 64;
    public const int HeaderSize = 112;

    /// <summary>
    /// 16 bytes of fixed fields, then name and unit strings of MaxStringLength each, then a
    /// MaxDescriptionLength description: 16 + 64 + 64 = 144.
    /// </summary>
    public const int VariableHeaderSize = 16 + 2 * 32 + 64;
    /// <summary>
    /// Four int32 fields per varBuf entry, so varBuf[2] starts at 48 + 2 * 16 = 80.
    /// </summary>
    public const int VariableBufferSize = 4 * 4;
    public const int VariableBufferArrayOffset = 48;

    public const int StatusConnected = 0x0001;

    // irsdk_VarType: the fixed stride in bytes per array element, so a value
    // occupies Stride * Count bytes.
    public static int GetVariableTypeBytes(IRacingVariableType type) => type switch
    {
        IRacingVariableType.Char or IRacingVariableType.Bool => 1,
        IRacingVariableType.Int or IRacingVariableType.BitField or IRacingVariableType.Float => 4,
        IRacingVariableType.Double => 8,
        _ => 0,
    };

    /// <summary>
    /// Reads up to the first NUL, or the whole field when none is present.
    /// </summary>
    public static string ReadFixedString(ReadOnlySpan<byte> field)
    {
        int length = field.IndexOf((byte)0);
        if (length < 0)
        {
            length = field.Length;
        }

        return length == 0 ? string.Empty : Encoding.UTF8.GetString(field[..length]);
    }
}

// irsdk_header (112 bytes).
public readonly record struct IRacingTelemetryHeader(
    int Version,
    int Status,
    int TickRate,
    int SessionInfoUpdate,
    int SessionInfoLength,
    int SessionInfoOffset,
    int VariableCount,
    int VariableHeaderOffset,
    int BufferCount,
    int BufferLength,
    int CurrentBufferTickCount,
    int CurrentBuffer)
{
    public bool IsConnected => (Status & IRacingSharedMemory.StatusConnected) != 0;

    /// <summary>
    /// Returns false only when fewer than 112 bytes are given; field values are not range-checked.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> source, out IRacingTelemetryHeader header)
    {
        if (source.Length < IRacingSharedMemory.HeaderSize)
        {
            header = default;
            return false;
        }

        int latest = FindLatestBuffer(source, BinaryPrimitives.ReadInt32LittleEndian(source[32..]));
        header = new IRacingTelemetryHeader(
            BinaryPrimitives.ReadInt32LittleEndian(source),              // 0  ver
            BinaryPrimitives.ReadInt32LittleEndian(source[4..]),         // 4  status
            BinaryPrimitives.ReadInt32LittleEndian(source[8..]),         // 8  tickRate
            BinaryPrimitives.ReadInt32LittleEndian(source[12..]),        // 12 sessionInfoUpdate
            BinaryPrimitives.ReadInt32LittleEndian(source[16..]),        // 16 sessionInfoLength
            BinaryPrimitives.ReadInt32LittleEndian(source[20..]),        // 20 sessionInfoOffset
            BinaryPrimitives.ReadInt32LittleEndian(source[24..]),        // 24 numVars
            BinaryPrimitives.ReadInt32LittleEndian(source[28..]),        // 28 varHeaderOffset
            BinaryPrimitives.ReadInt32LittleEndian(source[32..]),        // 32 numBuf
            BinaryPrimitives.ReadInt32LittleEndian(source[36..]),        // 36 bufLen
            BinaryPrimitives.ReadInt32LittleEndian(source[GetBufferDescriptorOffset(latest)..]), // varBuf[latest].tickCount
            latest);                                                     // index of the newest varBuf

        return true;
    }

    // Index of the varBuf entry with the highest tickCount among the first numBuf entries.
    private static int FindLatestBuffer(ReadOnlySpan<byte> source, int bufferCount)
    {
        int latest = 0;
        for (int i = 1; i < Math.Min(bufferCount, IRacingSharedMemory.MaxBuffers); i++)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(source[GetBufferDescriptorOffset(i)..])
                > BinaryPrimitives.ReadInt32LittleEndian(source[GetBufferDescriptorOffset(latest)..]))
            {
                latest = i;
            }
        }

        return latest;
    }

    // Byte offset of varBuf[index] inside the mapping.
    public static int GetBufferDescriptorOffset(int index) =>
        IRacingSharedMemory.VariableBufferArrayOffset
        + index * IRacingSharedMemory.VariableBufferSize;

    public static IRacingVariableBuffer ReadBuffer(ReadOnlySpan<byte> mapping, int index)
    {
        // Out-of-range indices and a mapping too short for the 16-byte descriptor both return
        // default rather than throwing.
        if (index is < 0 or >= IRacingSharedMemory.MaxBuffers)
        {
            return default;
        }

        int offset = GetBufferDescriptorOffset(index);
        return offset + IRacingSharedMemory.VariableBufferSize > mapping.Length
               ? default
               : IRacingVariableBuffer.Read(mapping[offset..]);
    }
}
