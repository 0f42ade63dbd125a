/*
 * Implements the transport over System.IO.Ports: Open configures and opens a SerialPort from the
 * options, then wraps it in a private connection that owns and disposes it. A port that fails to
 * open is disposed before the exception propagates.
 */
using System.IO.Ports;

namespace SimOs.BrabeTec;

public sealed class SystemSerialTransport : ISerialTransport
{
    public ISerialConnection Open(string portName, SerialPortOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        ArgumentNullException.ThrowIfNull(options);

        // ReadTimeout also serves as the write timeout; TotalMilliseconds is truncated to int, so
        // 500 ms gives 500. With NewLine "\n", ReadLine stops at LF.
        SerialPort port = new(portName, options.BaudRate)
        {
            DtrEnable = options.DtrEnable,
            RtsEnable = options.RtsEnable,
            ReadTimeout = (int) options.ReadTimeout.TotalMilliseconds,
            WriteTimeout = (int) options.ReadTimeout.TotalMilliseconds,
            NewLine = "\n"
        };

        try
        {
            port.Open();
        }
        catch
        {
            port.Dispose();
            throw;
        }

        return new Connection(port);
    }

    private sealed class Connection(SerialPort port) : ISerialConnection
    {
        public void Write(ReadOnlySpan<byte> data)
        {
            // SerialPort.Write takes a byte array, so the span is copied first.
            byte[] bytes = data.ToArray();
            port.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A CR before the LF terminator is trimmed, so "OK\r\n" yields "OK".
        /// </summary>
        public string ReadLine() => port.ReadLine().TrimEnd('\r');

        public void ReadExactly(Span<byte> buffer)
        {
            byte[] temp = new byte[buffer.Length];
            int offset = 0;
            // Each Read may return fewer bytes than asked, so the loop continues until the buffer
            // is full; a read timeout throws out of the loop and leaves earlier bytes in place.
            while (offset < buffer.Length)
            {
                int read = port.Read(temp, 0, buffer.Length - offset);
                temp.AsSpan(0, read).CopyTo(buffer[offset..]);
                offset += read;
            }
        }

        public void DiscardInput() => port.DiscardInBuffer();

        public void SetDataTerminalReady(bool asserted) => port.DtrEnable = asserted;

        public void Dispose()
        {
            // Only IOException and UnauthorizedAccessException from closing are swallowed; any
            // other exception still propagates.
            try
            {
                port.Dispose();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
