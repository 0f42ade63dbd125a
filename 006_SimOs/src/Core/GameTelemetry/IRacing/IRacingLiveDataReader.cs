/*
 * Reads live telemetry from a named memory-mapped file, with an optional named event that signals
 * new data. TryOpen maps the region read-only and pins a raw pointer, which Mapping wraps as a
 * span. TryReadFrame parses the header, caches the variable table, picks the current buffer
 * descriptor, and copies that buffer's row only when its tick count has advanced. Session info is
 * reparsed only when the header's update counter changes. Close releases the pointer and resets
 * every cache, so the next read starts fresh.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SimOs.Core.GameTelemetry.IRacing;

public sealed class IRacingLiveDataReader : IDisposable
{
    private readonly string _mapName;
    private readonly string _eventName;

    private MemoryMappedFile? _map;
    private MemoryMappedViewAccessor? _view;
    private EventWaitHandle? _dataEvent;
    /// <summary>
    /// Pointer into the view, adjusted by PointerOffset. Null means closed, and IsOpen checks only
    /// this field.
    /// </summary>
    private unsafe byte* _base;
    private bool _pointerAcquired;
    private int _mappingLength;
    private IRacingVariableTable? _table;
    /// <summary>
    /// -1 marks that no table is cached. These three values form the cache key checked by
    /// EnsureVariableTable.
    /// </summary>
    private int _tableVariableCount = -1;
    private int _tableHeaderOffset = -1;
    private int _tableRowLength = -1;
    private IRacingSessionData _sessionData = new();
    private int _sessionInfoUpdate = -1;
    /// <summary>
    /// int.MaxValue means there is no baseline yet: any real tick count is lower, so the first
    /// frame after an open or reconnect only records its tick.
    /// </summary>
    private int _lastTickCount = int.MaxValue;
    private bool _disposed;

    public IRacingLiveDataReader()
        : this("Local\\IRSDKMemMapFileName", "Local\\IRSDKDataValidEvent")
    {
    }

    public IRacingLiveDataReader(string mapName, string eventName)
    {
        _mapName = mapName;
        _eventName = eventName;
    }

    public unsafe bool IsOpen => _base != null;

    /// <summary>
    /// Rereads the header on each access. It is false when the reader is closed or the header fails
    /// to parse.
    /// </summary>
    public bool IsSimRunning =>
        TryReadHeader(out var header) && header.IsConnected;

    public IRacingSessionData SessionData => _sessionData;

    public unsafe bool TryOpen()
    {
        if (IsOpen)
        {
            return true;
        }

        try
        {
            _map = MemoryMappedFile.OpenExisting(_mapName, MemoryMappedFileRights.Read);
            _view = _map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            byte* ptr = null;
            // The pointer must be released before the view is disposed; Close does this, guided by
            // _pointerAcquired.
            _view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
            _pointerAcquired = true;
            _base = ptr + _view.PointerOffset;
            // Span lengths are int, so the view length is capped at int.MaxValue before the
            // checked cast.
            _mappingLength = checked((int)Math.Min(
                _view.SafeMemoryMappedViewHandle.ByteLength,
                int.MaxValue));
            // A missing event is tolerated, and WaitForData then falls back to short sleeps.
            _dataEvent = TryOpenEvent(_eventName);
            _lastTickCount = int.MaxValue;
            return true;
        }
        catch (Exception ex) when (
            ex is FileNotFoundException ||
            ex is UnauthorizedAccessException ||
            ex is IOException)
        {
            // Close undoes whatever part of the open succeeded, such as a mapped view with no
            // acquired pointer.
            Close();
            return false;
        }
    }

    public bool WaitForData(int timeoutMs, CancellationToken cancellationToken = default)
    {
        if (_dataEvent is null)
        {
            // Without an event, this sleeps 1 to 16 ms; a 250 ms timeout, for example, sleeps only
            // 16 ms, so callers poll often.
            Thread.Sleep(Math.Clamp(timeoutMs, 1, 16));
            return false;
        }

        try
        {
            // WaitAny returns 0 only for the data event. Cancellation (index 1) and timeout both
            // report false.
            return cancellationToken.CanBeCanceled
                ? WaitHandle.WaitAny(new WaitHandle[] { _dataEvent, cancellationToken.WaitHandle }, timeoutMs) == 0
                : _dataEvent.WaitOne(timeoutMs);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    public bool TryReadFrame(out IRacingTelemetrySample? sample)
    {
        sample = null;
        if (!IsOpen && !TryOpen())
        {
            return false;
        }

        if (!TryReadHeader(out var header))
        {
            return false;
        }

        if (!header.IsConnected)
        {
            _lastTickCount = int.MaxValue;
            return false;
        }

        if (!EnsureVariableTable(header) || _table is null)
        {
            return false;
        }

        var bufferIndex = header.CurrentBuffer;
        // An out-of-range current buffer falls back to buffer 0 instead of failing.
        if (bufferIndex < 0 || bufferIndex >= header.BufferCount)
        {
            bufferIndex = 0;
        }

        var descriptorOffset = IRacingTelemetryHeader.GetBufferDescriptorOffset(bufferIndex);
        // A descriptor occupies 16 bytes, and one that would end past the mapping is not read.
        if (descriptorOffset + 16 > _mappingLength)
        {
            return false;
        }

        var descriptor = IRacingVariableBuffer.Read(Mapping.Slice(descriptorOffset));
        // The tick went backwards or there is no baseline yet, so adopt this tick and skip the
        // frame. For example, right after an open the last tick is int.MaxValue: a descriptor tick
        // of 5000 sets it to 5000 and returns false, and a later 5001 is copied.
        if (_lastTickCount > descriptor.TickCount)
        {
            _lastTickCount = descriptor.TickCount;
            return false;
        }

        // The same tick as last time means there is no new data since the previous frame.
        if (_lastTickCount == descriptor.TickCount)
        {
            return false;
        }

        var row = CopyRow(descriptorOffset, header.BufferLength, out var tickCount);
        if (row is null)
        {
            return false;
        }

        // Uses the tick confirmed by CopyRow, which can be newer than the descriptor read above.
        _lastTickCount = tickCount;
        // Session data is refreshed only after a successful row copy, so SessionData matches the
        // latest returned frame.
        RefreshSessionData(header);
        sample = new IRacingTelemetrySample(_table, row);
        return true;
    }

    public unsafe void Close()
    {
        if (_pointerAcquired)
        {
            _view?.SafeMemoryMappedViewHandle.ReleasePointer();
            _pointerAcquired = false;
        }

        _view?.Dispose();
        _map?.Dispose();
        _dataEvent?.Dispose();
        _view = null;
        _map = null;
        _dataEvent = null;
        _base = null;
        _mappingLength = 0;
        // Dropping the cached table and session data forces both to be reread from whatever the
        // next open maps.
        _table = null;
        _tableVariableCount = -1;
        _tableHeaderOffset = -1;
        _tableRowLength = -1;
        _sessionInfoUpdate = -1;
        _sessionData = new IRacingSessionData();
        _lastTickCount = int.MaxValue;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Close();
    }

    private unsafe ReadOnlySpan<byte> Mapping =>
        new(_base, _mappingLength);

    private static EventWaitHandle? TryOpenEvent(string name)
    {
        try
        {
            return EventWaitHandle.OpenExisting(name);
        }
        catch (Exception ex) when (
            ex is WaitHandleCannotBeOpenedException ||
            ex is UnauthorizedAccessException ||
            ex is IOException)
        {
            return null;
        }
    }

    private bool TryReadHeader(out IRacingTelemetryHeader header)
    {
        header = default;
        return IsOpen && IRacingTelemetryHeader.TryRead(Mapping, out header);
    }

    private bool EnsureVariableTable(in IRacingTelemetryHeader header)
    {
        // The table is reused while the variable count, header offset and row length are
        // unchanged; any change rebuilds it.
        if (_table is not null &&
            _tableVariableCount == header.VariableCount &&
            _tableHeaderOffset == header.VariableHeaderOffset &&
            _tableRowLength == header.BufferLength)
        {
            return true;
        }

        if (!IRacingVariableTable.TryRead(Mapping, header, out var table) || table is null)
        {
            return false;
        }

        _table = table;
        _tableVariableCount = header.VariableCount;
        _tableHeaderOffset = header.VariableHeaderOffset;
        _tableRowLength = header.BufferLength;
        return true;
    }

    private byte[]? CopyRow(int descriptorOffset, int rowLength, out int tickCount)
    {
        tickCount = 0;

        // At most two attempts are made. If the descriptor changes during both copies, the frame
        // is skipped by returning null.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var first = IRacingVariableBuffer.Read(Mapping.Slice(descriptorOffset));
            var end = (long)first.BufferOffset + rowLength;
            // Checked in long so that an offset near int.MaxValue plus the row length cannot wrap.
            if (first.BufferOffset < 0 || rowLength <= 0 || end > _mappingLength)
            {
                return null;
            }

            // The SDK can rewrite a row while it is being copied. Check that the
            // descriptor stayed stable around the copy instead of trusting the
            // event signal alone.
            var row = new byte[rowLength];
            // The barriers keep the copy from being reordered with the descriptor reads before and
            // after it.
            Thread.MemoryBarrier();
            Mapping.Slice(first.BufferOffset, rowLength).CopyTo(row);
            Thread.MemoryBarrier();

            var second = IRacingVariableBuffer.Read(Mapping.Slice(descriptorOffset));
            // The row is accepted only when the TickCountBegin read after the copy equals the
            // TickCount read before it.
            if (first.TickCount == second.TickCountBegin)
            {
                tickCount = first.TickCount;
                return row;
            }
        }

        return null;
    }

    private void RefreshSessionData(in IRacingTelemetryHeader header)
    {
        // The counter check avoids reparsing unchanged session text on every frame. Close sets the
        // counter to -1, so the first frame after an open always parses.
        if (header.SessionInfoUpdate == _sessionInfoUpdate)
        {
            return;
        }

        var end = (long)header.SessionInfoOffset + header.SessionInfoLength;
        if (header.SessionInfoOffset < 0 || header.SessionInfoLength <= 0 || end > _mappingLength)
        {
            // Out-of-range session info keeps the previous data and leaves the counter unchanged,
            // so the next frame tries again.
            return;
        }

        var block = Mapping.Slice(header.SessionInfoOffset, header.SessionInfoLength);
        var nul = block.IndexOf((byte)0);
        if (nul >= 0)
        {
            block = block[..nul];
        }

        _sessionData = IRacingSessionDataReader.Read(block);
        _sessionInfoUpdate = header.SessionInfoUpdate;
    }
}
