/*
 * Opening a port is kept apart from the byte and line operations on the resulting connection,
 * which the caller owns and disposes.
 */
namespace SimOs.BrabeTec;

public interface ISerialTransport
{
    ISerialConnection Open(string portName, SerialPortOptions options);
}

public interface ISerialConnection : IDisposable
{
    void Write(ReadOnlySpan<byte> data);
    string ReadLine();
    void ReadExactly(Span<byte> buffer);
    void DiscardInput();
    void SetDataTerminalReady(bool asserted);
}
