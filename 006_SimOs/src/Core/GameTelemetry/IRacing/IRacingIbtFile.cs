/*
 * Opens a recorded telemetry file and replays its fixed-length sample rows as the same sample
 * types the live feed produces. TryOpen reads a 144-byte prefix holding the telemetry header and,
 * at offset 112, the 32-byte disk header. It then rereads everything before the first row as
 * metadata to build the variable table and parse session info. The open FileStream is then owned
 * by IRacingIbtFile: TryReadSample seeks to a row and copies it into a fresh buffer, and
 * ReadSamples walks the rows in order until a read fails.
 */
using System.Buffers.Binary;
using System.IO;

namespace SimOs.Core.GameTelemetry.IRacing;

public readonly record struct IRacingIbtDiskHeader(
    long SessionStartDate,
    double SessionStartTime,
    double SessionEndTime,
    int SessionLapCount,
    int SessionRecordCount)
{
    public const int Size = 32;
    public const int Offset = 112;

    /// <summary>
    /// Fields are little-endian at fixed offsets 0, 8, 16, 24 and 28, filling exactly Size bytes.
    /// Shorter input fails rather than reading past the span.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> source, out IRacingIbtDiskHeader header)
    {
        if (source.Length < Size)
        {
            header = default;
            return false;
        }

        header = new IRacingIbtDiskHeader(
            BinaryPrimitives.ReadInt64LittleEndian(source),
            BinaryPrimitives.ReadDoubleLittleEndian(source[8..]),
            BinaryPrimitives.ReadDoubleLittleEndian(source[16..]),
            BinaryPrimitives.ReadInt32LittleEndian(source[24..]),
            BinaryPrimitives.ReadInt32LittleEndian(source[28..]));
        return true;
    }
}

public sealed class IRacingIbtFile : IDisposable
{
    private readonly FileStream _stream;
    /// <summary>
    /// File position of row 0, taken from the first buffer descriptor. Row n starts at
    /// _sampleOrigin + n × BufferLength.
    /// </summary>
    private readonly long _sampleOrigin;
    private bool _disposed;

    private IRacingIbtFile(
        FileStream stream,
        IRacingTelemetryHeader header,
        IRacingIbtDiskHeader diskHeader,
        IRacingVariableTable variables,
        IRacingSessionData sessionData,
        long sampleOrigin,
        int sampleCount)
    {
        _stream = stream;
        _sampleOrigin = sampleOrigin;
        Header = header;
        DiskHeader = diskHeader;
        Variables = variables;
        SessionData = sessionData;
        SampleCount = sampleCount;
    }

    public IRacingTelemetryHeader Header { get; }
    public IRacingIbtDiskHeader DiskHeader { get; }
    public IRacingVariableTable Variables { get; }
    public IRacingSessionData SessionData { get; }
    public int SampleCount { get; }
    public int TickRate => Header.TickRate;
    public TimeSpan SampleInterval => TickRate > 0
        ? TimeSpan.FromSeconds(1.0 / TickRate)
        : TimeSpan.Zero;

    /// <summary>
    /// For example, 3600 samples at a tick rate of 60 give 60 s. A zero or negative rate yields
    /// zero instead of dividing by it.
    /// </summary>
    public TimeSpan Duration => TickRate > 0
        ? TimeSpan.FromSeconds(SampleCount / (double)TickRate)
        : TimeSpan.Zero;

    public static bool TryOpen(string path, out IRacingIbtFile? file)
    {
        file = null;
        FileStream? stream = null;

        try
        {
            // ReadWrite sharing lets the file be opened while another process still has it open
            // for writing.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // 144 is Offset 112 plus Size 32, which is enough for both headers in one read.
            var prefix = new byte[144];
            if (stream.ReadAtLeast(prefix, prefix.Length, throwOnEndOfStream: false) < prefix.Length)
            {
                stream.Dispose();
                return false;
            }

            if (!IRacingTelemetryHeader.TryRead(prefix, out var header) ||
                !IRacingIbtDiskHeader.TryRead(prefix.AsSpan(IRacingIbtDiskHeader.Offset), out var diskHeader))
            {
                stream.Dispose();
                return false;
            }

            var buffer = IRacingTelemetryHeader.ReadBuffer(prefix, 0);
            var sampleOrigin = buffer.BufferOffset;
            // Rejects a zero row length, which would divide by zero below, and an origin that lies
            // inside the headers or past the end of the file.
            if (header.BufferLength <= 0 || sampleOrigin < prefix.Length || sampleOrigin > stream.Length)
            {
                stream.Dispose();
                return false;
            }

            // Everything before the first row is loaded, because the variable table and the
            // session info block are both addressed by offsets into this region.
            var metadata = new byte[sampleOrigin];
            stream.Position = 0;
            stream.ReadExactly(metadata);
            if (!IRacingVariableTable.TryRead(metadata, header, out var variables) || variables is null)
            {
                stream.Dispose();
                return false;
            }

            // For example, a 1,000,144-byte file with origin 144 and 1000-byte rows holds 1000
            // whole rows. Integer division drops any trailing partial row.
            var rowsOnDisk = (stream.Length - sampleOrigin) / header.BufferLength;
            // A positive record count from the disk header is trusted only up to the rows actually
            // present, so a truncated file never leads to reads past its end.
            var claimedRows = diskHeader.SessionRecordCount > 0
                ? diskHeader.SessionRecordCount
                : rowsOnDisk;
            file = new IRacingIbtFile(
                stream,
                header,
                diskHeader,
                variables,
                ReadSessionData(metadata, header),
                sampleOrigin,
                (int)Math.Min(Math.Min(claimedRows, rowsOnDisk), int.MaxValue));
            return true;
        }
        catch (Exception ex) when (
            ex is IOException ||
            ex is UnauthorizedAccessException ||
            ex is ArgumentException ||
            ex is NotSupportedException)
        {
            stream?.Dispose();
            return false;
        }
    }

    public bool TryReadSample(int index, out IRacingTelemetrySample? sample)
    {
        sample = null;
        if (_disposed || index < 0 || index >= SampleCount)
        {
            return false;
        }

        var row = new byte[Header.BufferLength];
        try
        {
            // The long cast keeps index × BufferLength from overflowing int in large files.
            _stream.Position = _sampleOrigin + (long)index * Header.BufferLength;
            _stream.ReadExactly(row);
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
        {
            return false;
        }

        // Each call allocates its own row, so returned samples never share storage.
        sample = new IRacingTelemetrySample(Variables, row);
        return true;
    }

    public IEnumerable<IRacingDataSample> ReadSamples()
    {
        for (var index = 0; index < SampleCount; index++)
        {
            if (!TryReadSample(index, out var sample) || sample is null)
            {
                // A failed read ends the sequence rather than skipping that row.
                yield break;
            }

            yield return new IRacingDataSample
            {
                IsConnected = true,
                Telemetry = sample,
                SessionData = SessionData
            };
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _stream.Dispose();
    }

    private static IRacingSessionData ReadSessionData(ReadOnlySpan<byte> prefix, IRacingTelemetryHeader header)
    {
        // Computed in long so that offset plus length cannot wrap. Session info outside the
        // metadata yields an empty IRacingSessionData instead of failing the open.
        var end = (long)header.SessionInfoOffset + header.SessionInfoLength;
        if (header.SessionInfoOffset < 0 || header.SessionInfoLength <= 0 || end > prefix.Length)
        {
            return new IRacingSessionData();
        }

        var block = prefix.Slice(header.SessionInfoOffset, header.SessionInfoLength);
        // The block is treated as text ending at the first NUL byte, and anything after it is
        // ignored.
        var nul = block.IndexOf((byte)0);
        if (nul >= 0)
        {
            block = block[..nul];
        }

        return IRacingSessionDataReader.Read(block);
    }
}
