/*
 * Writes a frame for recordings as a two-element MessagePack array, the frame's properties by the
 * contractless standard formatter and then its competitor set. Deserialize reads the same order
 * back and puts the set onto the frame. A frame stored as a plain property map is still read,
 * whole, by the contractless formatter. A nil frame round-trips as null. Both field counts are
 * checked on read, so a layout mismatch throws instead of misreading later values.
 */
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Playback;

/// <summary>
/// Formats a frame as its properties followed by its competitor grid, the grid written as a
/// fixed number of fields instead of one per property.
/// </summary>
internal sealed class RecordedTelemetryFrameFormatter : IMessagePackFormatter<TelemetryData>
{
    /// <summary>
    /// The outer array holds exactly two elements, properties first and competitors second.
    /// </summary>
    private const int FrameFieldCount = 2;
    /// <summary>
    /// Counts the nested entry array plus the twelve scalar fields after it, so WriteCompetitors
    /// and ReadCompetitors must change together with this value, or reading a recording throws.
    /// </summary>
    private const int CompetitorFieldCount = 13;

    public static RecordedTelemetryFrameFormatter Instance { get; } = new();

    /// <summary>
    /// Always the contractless standard resolver's formatter, whatever resolver the options carry,
    /// so frame properties are read and written the same way under any options.
    /// </summary>
    private static IMessagePackFormatter<TelemetryData> FrameFormatter =>
        ContractlessStandardResolver.Instance.GetFormatterWithVerify<TelemetryData>();

    /// <inheritdoc />
    public void Serialize(ref MessagePackWriter writer, TelemetryData value, MessagePackSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNil();
            return;
        }

        writer.WriteArrayHeader(FrameFieldCount);
        FrameFormatter.Serialize(ref writer, value, options);
        WriteCompetitors(ref writer, value.Competitors, options);
    }

    /// <inheritdoc />
    public TelemetryData? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil())
        {
            return null;
        }

        // A frame written before the grids split came out as a map of its properties.
        if (reader.NextMessagePackType == MessagePackType.Map)
        {
            return FrameFormatter.Deserialize(ref reader, options);
        }

        // DepthStep raises the reader's depth against the security limit. The finally block lowers
        // it again even when a field count check throws.
        options.Security.DepthStep(ref reader);
        try
        {
            var fields = reader.ReadArrayHeader();
            if (fields != FrameFieldCount)
            {
                throw new MessagePackSerializationException(
                    $"A recorded frame holds {fields} fields instead of {FrameFieldCount}.");
            }

            var frame = FrameFormatter.Deserialize(ref reader, options);
            var competitors = ReadCompetitors(ref reader, options);
            // The competitor set has already been read at this point, so the reader ends past the
            // whole record even when the frame comes back null.
            if (frame is not null)
            {
                frame.Competitors = competitors;
            }

            return frame;
        }
        finally
        {
            reader.Depth--;
        }
    }

    private static void WriteCompetitors(ref MessagePackWriter writer, CompetitorSet set, MessagePackSerializerOptions options)
    {
        // Entries come from the options' resolver, unlike the frame itself.
        var entryFormatter = options.Resolver.GetFormatterWithVerify<CompetitorEntry>();

        writer.WriteArrayHeader(CompetitorFieldCount);

        // The entries are a nested array. A set of 3 cars writes a header of 3 followed by 3
        // entries.
        writer.WriteArrayHeader(set.Count);
        for (int i = 0; i < set.Count; i++)
        {
            entryFormatter.Serialize(ref writer, set[i], options);
        }

        writer.Write(set.ClassCount);
        writer.Write(set.PlayerPosition);
        writer.Write(set.PlayerClassPosition);
        writer.Write(set.PlayerClassEntryCount);
        writer.Write(set.CarsAhead);
        writer.Write(set.CarsBehind);
        writer.Write(set.CarsAheadInClass);
        writer.Write(set.CarsBehindInClass);

        // These four, and the eight integers above, must stay in the order ReadCompetitors reads
        // them, since they are positional with no keys.
        writer.Write(set.BestLapHolderName);
        writer.Write(set.BestLapTime);
        writer.Write(set.ClassBestLapHolderName);
        writer.Write(set.ClassBestLapTime);
    }

    private static CompetitorSet ReadCompetitors(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        var entryFormatter = options.Resolver.GetFormatterWithVerify<CompetitorEntry>();

        var fields = reader.ReadArrayHeader();
        if (fields != CompetitorFieldCount)
        {
            throw new MessagePackSerializationException(
                $"A recorded competitor set holds {fields} fields instead of {CompetitorFieldCount}.");
        }

        var entryCount = reader.ReadArrayHeader();
        // An empty set yields a null array, which is passed to CompetitorSet together with a count
        // of zero.
        var entries = entryCount == 0 ? null : new CompetitorEntry[entryCount];
        for (int i = 0; i < entryCount; i++)
        {
            entries![i] = entryFormatter.Deserialize(ref reader, options);
        }

        // Read back in exactly the order WriteCompetitors wrote them. Reordering either side
        // silently swaps values of the same type.
        var classCount = reader.ReadInt32();
        var playerPosition = reader.ReadInt32();
        var playerClassPosition = reader.ReadInt32();
        var playerClassEntryCount = reader.ReadInt32();
        var carsAhead = reader.ReadInt32();
        var carsBehind = reader.ReadInt32();
        var carsAheadInClass = reader.ReadInt32();
        var carsBehindInClass = reader.ReadInt32();
        var bestLapHolderName = reader.ReadString();
        var bestLapTime = reader.ReadSingle();
        var classBestLapHolderName = reader.ReadString();
        var classBestLapTime = reader.ReadSingle();

        return new CompetitorSet(entries, entryCount)
        {
            ClassCount = classCount,
            PlayerPosition = playerPosition,
            PlayerClassPosition = playerClassPosition,
            PlayerClassEntryCount = playerClassEntryCount,
            CarsAhead = carsAhead,
            CarsBehind = carsBehind,
            CarsAheadInClass = carsAheadInClass,
            CarsBehindInClass = carsBehindInClass,
            BestLapHolderName = bestLapHolderName,
            BestLapTime = bestLapTime,
            ClassBestLapHolderName = classBestLapHolderName,
            ClassBestLapTime = classBestLapTime
        };
    }
}
