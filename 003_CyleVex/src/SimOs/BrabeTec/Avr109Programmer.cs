/*
 * Drives a serial bootloader that speaks the AVR109 command set, byte by byte over the injected
 * connection. Begin must run first: it checks the bootloader's banner, its block-transfer support
 * and block size, and the chip signature, then sends 'P'. After that, WriteBlock and ReadBlock
 * each set an address before moving a block of flash, and Exit sends 'L' then 'E'. Commands that
 * return no data are confirmed by a single carriage-return byte, and any other reply throws
 * InvalidDataException. BlockSize stays zero until Begin has read a valid size.
 */
using System.Text;

namespace SimOs.BrabeTec;

public sealed class Avr109Programmer(ISerialConnection connection)
{
    private const byte Acknowledge = (byte)'\r';
    private const byte FlashMemory = (byte)'F';

    private static readonly byte[] Atmega32U4Signature = [0x87, 0x95, 0x1E];

    private readonly ISerialConnection _connection =
        connection ?? throw new ArgumentNullException(nameof(connection));

    public int BlockSize { get; private set; }

    public void Begin()
    {
        // Stale bytes left in the input would otherwise be read as the start of the banner.
        _connection.DiscardInput();

        Send((byte)'S');
        // Exactly seven bytes are read, so a longer banner only needs to begin with these letters.
        string banner = Encoding.ASCII.GetString(Read(7));
        if (!banner.StartsWith("CATERIN", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The bootloader identified itself as '{banner}', not CATERIN.");
        }

        Send((byte)'b');
        byte[] buffer = Read(3);
        if (buffer[0] != (byte)'Y')
        {
            throw new InvalidDataException("The bootloader does not support block transfers.");
        }
        // The size arrives big-endian after the 'Y', so the reply 'Y', 0x00, 0x80 gives 128; zero
        // and odd sizes are rejected.
        BlockSize = (buffer[1] << 8) | buffer[2];
        if (BlockSize <= 0 || BlockSize % 2 != 0)
        {
            throw new InvalidDataException($"The bootloader reported block size {BlockSize}.");
        }

        Send((byte)'s');
        byte[] signature = Read(3);
        // The bytes are compared in the order received, and the error message prints them
        // reversed.
        if (!signature.AsSpan().SequenceEqual(Atmega32U4Signature))
        {
            throw new InvalidDataException(
                $"The device signature is {signature[2]:X2} {signature[1]:X2} {signature[0]:X2}, " +
                "not the ATmega32U4's 1E 95 87.");
        }

        Command((byte)'P');
    }

    public void WriteBlock(int address, ReadOnlySpan<byte> data)
    {
        SetAddress(address);

        // The frame is 'B', a big-endian byte count, the memory type 'F', then the data; the data
        // length is not checked against BlockSize here.
        byte[] message = new byte[4 + data.Length];
        message[0] = (byte)'B';
        message[1] = (byte)(data.Length >> 8);
        message[2] = (byte)data.Length;
        message[3] = FlashMemory;
        data.CopyTo(message.AsSpan(4));
        _connection.Write(message);
        ExpectAcknowledge('B');
    }

    public byte[] ReadBlock(int address, int length)
    {
        SetAddress(address);

        _connection.Write(
        [
            (byte)'g',
            (byte)(length >> 8),
            (byte)length,
            FlashMemory
        ]);
        // A read has no acknowledge byte, only exactly length data bytes.
        return Read(length);
    }

    public void Exit()
    {
        Command((byte)'L');
        Command((byte)'E');
    }

    private void SetAddress(int address)
    {
        // The bootloader takes word addresses, so byte address 0x0100 becomes 0x0080, and an odd
        // address rounds down.
        int word = address / 2;
        _connection.Write([(byte)'A', (byte)(word >> 8), (byte)word]);
        ExpectAcknowledge('A');
    }

    private void Command(byte command)
    {
        Send(command);
        ExpectAcknowledge((char)command);
    }

    private void Send(byte command) =>
        _connection.Write(stackalloc[] { command });

    private byte[] Read(int count)
    {
        byte[] buffer = new byte[count];
        _connection.ReadExactly(buffer);
        return buffer;
    }

    private void ExpectAcknowledge(char command)
    {
        byte answer = Read(1)[0];
        if (answer != Acknowledge)
        {
            throw new InvalidDataException(
                $"The bootloader answered '{command}' with 0x{answer:X2} instead of a carriage return.");
        }
    }
}
