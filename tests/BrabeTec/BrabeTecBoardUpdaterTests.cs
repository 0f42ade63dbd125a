using System.Text;
using SimOs.BrabeTec;

namespace SimOs.Tests.BrabeTec;

public class BrabeTecBoardUpdaterTests
{
    /// <summary>
    /// A LED board on COM3 that answers the ASCII commands and, after the 1200-baud touch, an AVR109
    /// bootloader on COM4.
    /// </summary>
    sealed class FakeBoard : ISerialTransport, ISerialPortCatalog
    {
        public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, FirmwareImage.ApplicationFlashSize).ToArray();
        public bool InBootloader, Flashed, IgnoresReset, SilentOnWrites;
        readonly Queue<byte> _replies = new();
        int _address;

        public IReadOnlyList<SerialPortInfo> GetPorts() =>
            [InBootloader ? new("COM4", 0x2341, 0x0036, "bootloader") : new("COM3", 0x2341, 0x8036, "board")];

        public ISerialConnection Open(string portName, SerialPortOptions options) =>
            GetPorts().Any(port => port.PortName == portName) ? new Connection(this, options) : throw new IOException(portName);

        void Reply(string text) => Reply(Encoding.ASCII.GetBytes(text));
        void Reply(params byte[] bytes) { foreach (var b in bytes) _replies.Enqueue(b); }

        void Receive(ReadOnlySpan<byte> data)
        {
            if (!InBootloader)
            {
                switch (Encoding.ASCII.GetString(data.TrimStart((byte)0xFF)))
                {
                    case "proto": Reply(Flashed ? "2.0\r\n" : "1.0\r\n"); break;
                    case "ledsc": Reply("16\r\n"); break;
                    case "unloc\x02": Reply("Upload unlocked\r\n"); break;
                }
                return;
            }

            switch ((char)data[0])
            {
                case 'S': Reply("CATERIN"); break;
                case 'b': Reply((byte)'Y', 0, 128); break;
                case 's': Reply(0x87, 0x95, 0x1E); break;
                case 'A': _address = ((data[1] << 8) | data[2]) * 2; Reply((byte)'\r'); break;
                case 'B':
                    if (SilentOnWrites) return;
                    data[4..].CopyTo(Flash.AsSpan(_address));
                    Reply((byte)'\r');
                    break;
                case 'g': Reply(Flash.AsSpan(_address, (data[1] << 8) | data[2]).ToArray()); break;
                case 'E': InBootloader = false; Flashed = true; Reply((byte)'\r'); break;
                default: Reply((byte)'\r'); break;
            }
        }

        sealed class Connection(FakeBoard board, SerialPortOptions options) : ISerialConnection
        {
            public void Write(ReadOnlySpan<byte> data) => board.Receive(data);

            public string ReadLine()
            {
                var line = new StringBuilder();
                while (board._replies.TryDequeue(out var b) && b != '\n') line.Append((char)b);
                return line.Length > 0 ? line.ToString() : throw new TimeoutException();
            }

            public void ReadExactly(Span<byte> buffer)
            {
                if (board._replies.Count < buffer.Length) throw new TimeoutException();
                for (var i = 0; i < buffer.Length; i++) buffer[i] = board._replies.Dequeue();
            }

            public void DiscardInput() => board._replies.Clear();

            public void SetDataTerminalReady(bool asserted) =>
                board.InBootloader |= !asserted && options.BaudRate == 1200 && !board.IgnoresReset;

            public void Dispose() { }
        }
    }

    /// <summary>Each reading of the clock is ten seconds later, so every deadline passes at its first check.</summary>
    sealed class HurriedClock : TimeProvider
    {
        long _now;
        public override long GetTimestamp() => _now += 10 * TimestampFrequency;
    }

    static string Record(int address, byte type, params byte[] data)
    {
        byte[] record = [(byte)data.Length, (byte)(address >> 8), (byte)address, type, .. data];
        return ":" + Convert.ToHexString(record) + ((byte)-record.Sum(b => b)).ToString("X2");
    }

    // 0x0C 0x94 at 0, then segment 0x0010 moves 0xAA 0xBB to 0x0110, past the first 128-byte block.
    static readonly string Hex = string.Join("\r\n",
        Record(0, 0, 0x0C, 0x94), Record(0, 2, 0x00, 0x10), Record(0x0010, 0, 0xAA, 0xBB), Record(0, 1));

    sealed class Steps : IProgress<BrabeTecUpdateProgress>
    {
        public readonly List<BrabeTecUpdateProgress> Seen = [];
        public void Report(BrabeTecUpdateProgress value) => Seen.Add(value);
    }

    [Fact]
    public async Task A_board_is_probed_then_flashed_from_intel_hex_and_comes_back()
    {
        var board = new FakeBoard();
        var updater = new BrabeTecBoardUpdater(board, board, TimeProvider.System);
        Assert.Equal(new BrabeTecBoardInfo("COM3", "1.0", 16), await updater.ProbeAsync("COM3"));

        var image = FirmwareImage.Parse(Hex, "led.hex");
        Assert.Equal(0x112, image.Data.Length);
        var steps = new Steps();

        Assert.Equal(new BrabeTecBoardInfo("COM3", "2.0", 16), await updater.UpdateAsync("COM3", image, steps));
        Assert.Equal(new byte[] { 0x0C, 0x94, 0xFF }, board.Flash[..3]);
        Assert.Equal(new byte[] { 0xFF, 0xAA, 0xBB, 0xFF }, board.Flash[0x10F..0x113]);
        Assert.Equal(Enum.GetValues<BrabeTecUpdateStep>(), steps.Seen.Select(step => step.Step).Distinct());
        Assert.Equal(1, steps.Seen[^1].Fraction);
    }

    [Fact]
    public void Intel_hex_with_a_bad_checksum_is_refused_and_the_bundled_image_loads()
    {
        var broken = Hex.Replace(":02001000AABB", ":02001000AABC");
        Assert.Equal("Line 3 fails its checksum.", Assert.Throws<FormatException>(() => FirmwareImage.Parse(broken, "led.hex")).Message);
        Assert.Equal("LED_Firmware_SimhubDevice.hex", FirmwareImage.LoadBundled().Name);
    }

    [Theory]
    [InlineData(false, BrabeTecUpdateStep.Write)]
    [InlineData(true, BrabeTecUpdateStep.BootloaderWait)]
    public async Task A_board_that_stops_answering_is_refused_at_its_step(bool ignoresReset, BrabeTecUpdateStep step)
    {
        var board = new FakeBoard { IgnoresReset = ignoresReset, SilentOnWrites = !ignoresReset };
        var updater = new BrabeTecBoardUpdater(board, board, new HurriedClock());

        var failure = await Assert.ThrowsAsync<BrabeTecUpdateException>(() => updater.UpdateAsync("COM3", FirmwareImage.Parse(Hex, "led.hex")));
        Assert.Equal(step, failure.Step);
        Assert.False(board.Flashed);
    }
}
