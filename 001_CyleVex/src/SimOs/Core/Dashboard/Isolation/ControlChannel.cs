using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// The control pipe between the host and its worker: each <see cref="ControlMessage"/> travels as a
/// 4-byte little-endian length followed by its MessagePack body.
/// </summary>
public sealed class ControlChannel : IDisposable
{
    private readonly Stream _stream;
    private readonly MessagePackSerializerOptions _options;
    private readonly int _maxReceiveBytes;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly byte[] _header = new byte[4];

    /// <summary>
    /// The side that decodes untrusted data is the host, reading the worker, so it accepts
    /// <see cref="RenderProtocol.MaxWorkerMessageBytes"/>; the worker accepts
    /// <see cref="RenderProtocol.MaxControlMessageBytes"/>.
    /// </summary>
    public ControlChannel(Stream stream, MessagePackSerializerOptions options)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _maxReceiveBytes = options.Security == MessagePackSecurity.UntrustedData
            ? RenderProtocol.MaxWorkerMessageBytes
            : RenderProtocol.MaxControlMessageBytes;
    }

    /// <summary>Sends one message; concurrent senders are written one after the other.</summary>
    public async Task SendAsync(ControlMessage message, CancellationToken cancellationToken)
    {
        byte[] body = MessagePackSerializer.Serialize(message, _options, cancellationToken);
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>Reads the next message; null when the other side closed the pipe between messages.</summary>
    public async Task<ControlMessage?> ReceiveAsync(CancellationToken cancellationToken)
    {
        if (!await ReadExactlyAsync(_header, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        int length = BinaryPrimitives.ReadInt32LittleEndian(_header);

        // The length is checked before anything is allocated for it.
        if (length <= 0 || length > _maxReceiveBytes)
        {
            throw new InvalidDataException($"A control message of {length} bytes is outside the 1 to {_maxReceiveBytes} byte limit.");
        }

        byte[] body = new byte[length];

        if (!await ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false))
        {
            throw new EndOfStreamException("The control pipe closed inside a message.");
        }

        return MessagePackSerializer.Deserialize<ControlMessage>(body, _options, cancellationToken);
    }

    public void Dispose()
    {
        _stream.Dispose();
        _sendGate.Dispose();
    }

    /// <summary>False when the stream ended before the first byte; an end after it is an error.</summary>
    private async Task<bool> ReadExactlyAsync(byte[] buffer, CancellationToken cancellationToken)
    {
        int read = await _stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);

        if (read == 0)
        {
            return false;
        }

        if (read < buffer.Length)
        {
            throw new EndOfStreamException("The control pipe closed inside a message.");
        }

        return true;
    }
}
