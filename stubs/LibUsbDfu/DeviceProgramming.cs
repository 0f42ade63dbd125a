// Stand-in for DeviceProgramming: the DFU device contract, the memory image and the Intel HEX reader.
using System.ComponentModel;
using System.Globalization;
using DeviceProgramming.Memory;

namespace DeviceProgramming.Memory
{
    /// <summary>A run of bytes at consecutive addresses.</summary>
    public sealed class Segment
    {
        public Segment(ulong startAddress, byte[] data)
        {
            StartAddress = startAddress;
            Data = data;
        }

        public ulong StartAddress { get; }

        public byte[] Data { get; }

        public int Length => Data.Length;
    }

    /// <summary>A memory image: its segments in address order.</summary>
    public sealed class RawMemory
    {
        private readonly List<Segment> _segments = [];

        public IReadOnlyList<Segment> Segments => _segments;

        internal void Add(Segment segment)
        {
            var index = _segments.FindIndex(s => s.StartAddress > segment.StartAddress);
            _segments.Insert(index < 0 ? _segments.Count : index, segment);
        }
    }
}

namespace DeviceProgramming.FileFormat
{
    /// <summary>Reads Intel HEX files: data records at 16-bit offsets within the segment or linear
    /// base the extended-address records set; contiguous data joins into one segment.</summary>
    public static class IntelHex
    {
        public static bool IsExtensionSupported(string extension) =>
            extension.Equals(".hex", StringComparison.OrdinalIgnoreCase);

        public static RawMemory ParseFile(string filePath)
        {
            var memory = new RawMemory();
            ulong baseAddress = 0;
            ulong? runStart = null;
            var run = new List<byte>();
            var lineNumber = 0;

            void Flush()
            {
                if (runStart is { } start && run.Count > 0)
                    memory.Add(new Segment(start, run.ToArray()));
                run.Clear();
                runStart = null;
            }

            foreach (var rawLine in File.ReadLines(filePath))
            {
                lineNumber++;
                var line = rawLine.Trim();
                if (line.Length == 0)
                    continue;
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                    throw new FormatException($"Line {lineNumber} is not an Intel HEX record.");

                var bytes = Convert.FromHexString(line.AsSpan(1));
                var count = bytes[0];
                if (bytes.Length != count + 5)
                    throw new FormatException($"Line {lineNumber} has a wrong byte count.");
                byte sum = 0;
                foreach (var b in bytes)
                    sum += b;
                if (sum != 0)
                    throw new FormatException($"Line {lineNumber} has a wrong checksum.");

                var offset = (ulong)((bytes[1] << 8) | bytes[2]);
                var data = bytes.AsSpan(4, count);
                switch (bytes[3])
                {
                    case 0x00:
                        var address = baseAddress + offset;
                        if (runStart is not { } start || start + (ulong)run.Count != address)
                        {
                            Flush();
                            runStart = address;
                        }

                        run.AddRange(data.ToArray());
                        break;
                    case 0x01:
                        Flush();
                        return memory;
                    case 0x02:
                        baseAddress = (ulong)((data[0] << 8) | data[1]) << 4;
                        break;
                    case 0x04:
                        baseAddress = (ulong)((data[0] << 8) | data[1]) << 16;
                        break;
                    case 0x03:
                    case 0x05:
                        break;
                    default:
                        throw new FormatException(string.Format(CultureInfo.InvariantCulture, "Line {0} has an unknown record type {1:X2}.", lineNumber, bytes[3]));
                }
            }

            Flush();
            return memory;
        }
    }
}

namespace DeviceProgramming.Dfu
{
    /// <summary>A device in DFU mode: erases, downloads an image, manifests it, and reports progress
    /// (percent, with the byte count as user state) and the errors the device reports.</summary>
    public abstract class Device
    {
        public event EventHandler<ProgressChangedEventArgs>? EraseProgressChanged;

        public event EventHandler<ProgressChangedEventArgs>? DownloadProgressChanged;

        public event EventHandler<ErrorEventArgs>? DeviceError;

        public abstract void DownloadFirmware(RawMemory memory);

        public abstract void Manifest();

        public abstract void ResetToIdle();
    }
}
