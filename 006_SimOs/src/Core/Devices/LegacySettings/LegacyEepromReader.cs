using System.Globalization;
using System.Text;
using SimOs.Core.Devices.Protocol;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.LegacySettings;

/// <summary>What the 0xE1 reply did for one read chunk.</summary>
public enum EepromChunkOutcome
{
    /// <summary>Bytes arrived for the requested range and were taken.</summary>
    Read,

    /// <summary>No 0xE1 reply arrived.</summary>
    NoReply,

    /// <summary>The wheel refused the chunk with a nonzero status.</summary>
    Refused,

    /// <summary>The reply did not parse or answered another address or length than the request.</summary>
    WrongEcho,
}

/// <summary>One 0xE1 read and what it did.</summary>
/// <param name="Address">The chunk's start address in the legacy settings area.</param>
/// <param name="Count">The chunk's byte count.</param>
/// <param name="Outcome">What the reply did.</param>
/// <param name="Status">The chunk's wire status; zero when <see cref="Outcome"/> is <see cref="EepromChunkOutcome.Read"/>.</param>
public sealed record EepromChunkResult(ushort Address, byte Count, EepromChunkOutcome Outcome, byte? Status = null)
{
    /// <summary>
    /// Provides short text naming the chunk's outcome.
    /// </summary>
    /// <returns>Compact text for a diagnostic log.</returns>
    public string Describe()
    {
        // Named statuses print lowercased; an undefined status value falls back to its hex byte.
        return Outcome switch
        {
            EepromChunkOutcome.Read => "read",
            EepromChunkOutcome.NoReply => "no reply",
            EepromChunkOutcome.Refused when Status is { } status && Enum.IsDefined((WireStatus)status) =>
                $"refused: {((WireStatus)status).ToString().ToLowerInvariant()}",
            EepromChunkOutcome.Refused => $"refused: status 0x{Status:X2}",
            _ => "reply for another address",
        };
    }
}

/// <summary>
/// A wheel's legacy settings area read chunk by chunk with 0xE1. Chunks the wheel refused or never heard keep
/// their zero fill and show up as holes in the hex view rather than as aborted reads.
/// </summary>
public sealed class LegacyEepromDump
{
    private readonly byte[] _bytes;

    /// <summary>Records the dump.</summary>
    /// <param name="bytes">The assembled area, zero where nothing was read.</param>
    /// <param name="chunks">Every read's result, in address order.</param>
    public LegacyEepromDump(byte[] bytes, IReadOnlyList<EepromChunkResult> chunks)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(chunks);

        _bytes = bytes;
        Chunks = chunks;
    }

    /// <summary>The assembled area; bytes nothing was read for stay zero.</summary>
    public byte[] Bytes => _bytes;

    /// <summary>Every read's result, in address order.</summary>
    public IReadOnlyList<EepromChunkResult> Chunks { get; }

    /// <summary>Whether every chunk's read arrived.</summary>
    public bool IsComplete => Chunks.All(chunk => chunk.Outcome == EepromChunkOutcome.Read);

    /// <summary>How many chunks' reads arrived.</summary>
    public int ChunksRead => Chunks.Count(chunk => chunk.Outcome == EepromChunkOutcome.Read);

    /// <summary>Whether every byte from <paramref name="address"/> for <paramref name="length"/> was read.</summary>
    public bool Covers(int address, int length)
    {
        var end = address + length;
        // A range that runs past the area is never covered. Chunks that only touch its edges do
        // not count, because the bounds are strict.
        return end <= _bytes.Length
            && Chunks
                .Where(chunk => chunk.Address < end && chunk.Address + chunk.Count > address)
                .All(chunk => chunk.Outcome == EepromChunkOutcome.Read);
    }

    /// <summary>
    /// Provides the area as 16-byte hex rows, two digits per byte and "--" for a byte that was not read.
    /// </summary>
    /// <returns>The hex view: address, sixteen bytes, then each chunk's outcome.</returns>
    public string ToHexView()
    {
        var builder = new StringBuilder();
        for (var row = 0; row < _bytes.Length; row += 16)
        {
            builder.Append(CultureInfo.InvariantCulture, $"0x{row:X4} ");
            for (var offset = row; offset < Math.Min(row + 16, _bytes.Length); offset++)
            {
                // Covers is called once per byte and scans every chunk each time, so the view
                // costs bytes times chunks; with 356 bytes and 8 chunks that cost is small.
                builder.Append(' ').Append(Covers(offset, 1)
                    ? _bytes[offset].ToString("X2", CultureInfo.InvariantCulture)
                    : "--");
            }

            builder.AppendLine();
        }

        builder.AppendLine().AppendLine("Chunks");
        foreach (var chunk in Chunks)
        {
            builder.AppendLine(
                CultureInfo.InvariantCulture,
                $"0x{chunk.Address:X4}  {chunk.Count} bytes  {chunk.Describe()}");
        }

        return builder.ToString();
    }
}

/// <summary>
/// Reads a wheel's legacy settings area over any 0xE1 capable transport. A refused chunk costs that chunk rather
/// than the read.
/// </summary>
public static class LegacyEepromReader
{
    /// <summary>The area's length in bytes.</summary>
    public const int Length = 0x0164;

    /// <summary>Reads the whole area front to back, stopping only when the host asks to.</summary>
    public static async Task<LegacyEepromDump> ReadAsync(
        IEepromReadTransport transport,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transport);

        var bytes = new byte[Length];
        var chunks = new List<EepromChunkResult>();

        // With Length 0x164 (356 bytes) the reads are seven 56-byte chunks at 0x0000 through
        // 0x0150, then one 4-byte chunk at 0x0150 + 56 = 0x0188? No: 7 × 56 = 392 exceeds 356, so
        // there are six full chunks (0x0000 to 0x0118) and a last chunk of 20 bytes at 0x0150.
        for (var offset = 0; offset < Length; offset += 56)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var address = (ushort)offset;
            // The cast is safe only while the chunk size stays at or below 255.
            var count = (byte)Math.Min(56, Length - offset);
            var reply = await transport
                .RequestEepromReadAsync(EepromProtocol.BuildReadPayload(address, count), cancellationToken)
                .ConfigureAwait(false);

            chunks.Add(ReadChunk(reply, address, count, bytes));
        }

        return new LegacyEepromDump(bytes, chunks);
    }

    private static EepromChunkResult ReadChunk(byte[]? reply, ushort address, byte count, byte[] bytes)
    {
        // A reply to some other command is treated the same as silence.
        if (reply is null || !SimOsCommandPacket.IsReplyTo(reply, 0xE1))
        {
            return new EepromChunkResult(address, count, EepromChunkOutcome.NoReply);
        }

        var parsed = EepromProtocol.TryParseReadResponse(reply, out var echoedAddress, out var data, out var status);
        // Status is checked before the parse result, so a refusal counts as Refused even when the
        // rest of the reply does not parse.
        if (status != 0)
        {
            return new EepromChunkResult(address, count, EepromChunkOutcome.Refused, status);
        }

        // Data is copied only when the echoed address and length match the request, so a stray
        // reply cannot overwrite another chunk's bytes.
        if (!parsed || data is null || echoedAddress != address || data.Length != count)
        {
            return new EepromChunkResult(address, count, EepromChunkOutcome.WrongEcho, status);
        }

        data.CopyTo(bytes, address);
        return new EepromChunkResult(address, count, EepromChunkOutcome.Read, status);
    }
}
