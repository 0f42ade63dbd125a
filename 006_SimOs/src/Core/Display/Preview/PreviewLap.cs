/*
 * Stores one condensed lap: a sample rate, equal-length float channels indexed by
 * PreviewLapChannel, and text and numeric metadata keyed by ordinal string. Write emits a magic
 * tag and format version uncompressed, then deflates the body: rate, sample count, text pairs,
 * value pairs, and for each channel its name, minimum, maximum and 16-bit quantized samples. Read
 * checks the header, inflates the body in the same order, dequantizes each channel and matches it
 * by name, then passes everything through the constructor. The constructor requires one array per
 * enum member, a positive rate and at least two samples per channel.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SimOs.Core.Display.Preview;

/// <summary>
/// One lap of telemetry condensed for the dashboard preview. Each channel is quantized to
/// 16 bits against its own range, and everything after the header is deflated.
/// <see cref="SampleRate"/> records the rate the lap was resampled to.
/// </summary>
public sealed class PreviewLap
{
    private static readonly byte[] Magic = "SOSLAP"u8.ToArray();
    public const short FormatVersion = 1;

    private readonly Dictionary<string, string> _text;
    private readonly Dictionary<string, double> _values;
    private readonly float[][] _channels;

    public double SampleRate { get; }

    /// <summary>
    /// The constructor rejects channels of differing lengths, so the first channel's length is the
    /// length of every channel.
    /// </summary>
    public int SampleCount => _channels[0].Length;

    /// <summary>The lap's duration, derived from its sample count and sample rate.</summary>
    public double LapSeconds => SampleCount / SampleRate;

    public IReadOnlyDictionary<string, string> Text => _text;
    public IReadOnlyDictionary<string, double> Values => _values;

    /// <summary>
    /// The span views the stored array directly, and the constructor keeps the caller's arrays
    /// rather than copying them, so later changes to those arrays show through here.
    /// </summary>
    public ReadOnlySpan<float> this[PreviewLapChannel channel] => _channels[(int)channel];

    public double Value(string key) =>
        _values.TryGetValue(key, out double value) ? value : throw new InvalidDataException($"The preview lap has no value named {key}.");

    public string TextValue(string key) =>
        _text.TryGetValue(key, out string? value) ? value : throw new InvalidDataException($"The preview lap has no text named {key}.");

    public PreviewLap(double sampleRate, float[][] channels, IReadOnlyDictionary<string, string> text, IReadOnlyDictionary<string, double> values)
    {
        ArgumentNullException.ThrowIfNull(channels);

        int channelCount = Enum.GetValues<PreviewLapChannel>().Length;
        // A rate of zero or less is rejected because LapSeconds divides by it.
        if (channels.Length != channelCount || sampleRate <= 0)
        {
            throw new ArgumentException($"A preview lap needs {channelCount} channels and a positive sample rate.", nameof(channels));
        }

        int count = channels[0].Length;
        foreach (float[] channel in channels)
        {
            if (channel.Length != count || count < 2)
            {
                throw new ArgumentException("Every channel needs the same sample count of at least two.", nameof(channels));
            }
        }

        SampleRate = sampleRate;
        // Only the dictionaries are copied; the channel arrays are held as passed.
        _channels = channels;
        _text = new Dictionary<string, string>(text, StringComparer.Ordinal);
        _values = new Dictionary<string, double>(values, StringComparer.Ordinal);
    }

    /// <summary>Reads a lap written by <see cref="Write"/>; channels are matched by name.</summary>
    public static PreviewLap Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var header = new byte[Magic.Length + sizeof(short)];
        stream.ReadExactly(header);
        if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException("The stream is not a preview lap.");
        }
        // The two version bytes use the machine's byte order, the same order that
        // BitConverter.GetBytes uses in Write.
        short version = BitConverter.ToInt16(header, Magic.Length);
        if (version != FormatVersion)
        {
            throw new InvalidDataException($"The preview lap has format version {version}; {FormatVersion} is supported.");
        }

        // leaveOpen keeps the caller's stream usable after the inflated body is disposed.
        using var deflate = new DeflateStream(stream, CompressionMode.Decompress, leaveOpen: true);
        using var reader = new BinaryReader(deflate, Encoding.UTF8, leaveOpen: true);
        double sampleRate = reader.ReadDouble();
        int sampleCount = reader.ReadInt32();

        var text = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each section begins with its entry count; a count of zero or less reads no entries. A
        // repeated key keeps the last value.
        for (int i = reader.ReadInt32(); i > 0; i--)
        {
            string key = reader.ReadString();
            text[key] = reader.ReadString();
        }
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        for (int i = reader.ReadInt32(); i > 0; i--)
        {
            string key = reader.ReadString();
            values[key] = reader.ReadDouble();
        }

        var channels = new float[Enum.GetValues<PreviewLapChannel>().Length][];
        for (int i = reader.ReadInt32(); i > 0; i--)
        {
            string name = reader.ReadString();
            float minimum = reader.ReadSingle();
            float maximum = reader.ReadSingle();
            double range = maximum - minimum;
            // Every listed channel's samples are read, even when its name matches no enum member,
            // so the reader stays aligned with the next channel. Unmatched channels are then
            // dropped.
            var samples = new float[sampleCount];
            for (int n = 0; n < sampleCount; n++)
            {
                // This reverses Write's scaling; for example, minimum 20, maximum 80 and stored
                // 32768 give 20 + 32768/65535 × 60 ≈ 50.0005.
                samples[n] = (float)(minimum + reader.ReadUInt16() / (double)ushort.MaxValue * range);
            }
            if (Enum.TryParse(name, out PreviewLapChannel channel))
            {
                channels[(int)channel] = samples;
            }
        }
        // Any enum member that no stored name matched leaves a null slot here.
        if (Array.IndexOf(channels, null) >= 0)
        {
            throw new InvalidDataException("The preview lap is missing a channel.");
        }
        return new PreviewLap(sampleRate, channels, text, values);
    }

    public void Write(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The magic and version go out before the DeflateStream wraps the stream, so Read can
        // check them without inflating anything.
        stream.Write(Magic);
        stream.Write(BitConverter.GetBytes(FormatVersion));

        using var deflate = new DeflateStream(stream, CompressionLevel.SmallestSize, leaveOpen: true);
        using var writer = new BinaryWriter(deflate, Encoding.UTF8, leaveOpen: true);
        writer.Write(SampleRate);
        writer.Write(SampleCount);

        writer.Write(_text.Count);
        foreach (var (key, value) in _text)
        {
            writer.Write(key);
            writer.Write(value);
        }
        writer.Write(_values.Count);
        foreach (var (key, value) in _values)
        {
            writer.Write(key);
            writer.Write(value);
        }

        PreviewLapChannel[] channels = Enum.GetValues<PreviewLapChannel>();
        writer.Write(channels.Length);
        foreach (PreviewLapChannel channel in channels)
        {
            float[] samples = _channels[(int)channel];
            // The per-channel extremes set the 16-bit scale. Storing them lets Read reverse it, at
            // a precision of range/65535.
            float minimum = float.MaxValue, maximum = float.MinValue;
            foreach (float value in samples)
            {
                minimum = Math.Min(minimum, value);
                maximum = Math.Max(maximum, value);
            }
            writer.Write(channel.ToString());
            writer.Write(minimum);
            writer.Write(maximum);
            double range = maximum - minimum;
            foreach (float value in samples)
            {
                // A flat channel has a range of 0 and is stored as all zeros, which reads back as
                // its minimum. Otherwise, value 50 between 20 and 80 scales to 32767.5, and
                // Math.Round rounds that half to the even 32768.
                double scaled = range > 0 ? (value - minimum) / range * ushort.MaxValue : 0;
                writer.Write((ushort)Math.Clamp(Math.Round(scaled), 0, ushort.MaxValue));
            }
        }
    }
}
