/*
 * Turns inbound broadcasting datagrams into message records and writes outbound requests into an
 * `IBufferWriter<byte>`. `Decode` takes the first byte as the message type and hands the rest to a
 * `PacketReader`, a cursor over the span that never throws on short input. A read past the end
 * instead yields zero or an empty string and sets a `Failed` flag that stays set, and `Decode`
 * then drops the whole message. The writers append little-endian integers and UTF-8 strings with a
 * `ushort` length prefix, each through a `GetSpan` and `Advance` pair. The registration request
 * carries `ProtocolVersion` after its type byte; the other requests carry only a type byte and a
 * connection id.
 */
#nullable enable

using System.Buffers;
using System.Buffers.Binary;

namespace SimOs.Core.GameTelemetry.AccBroadcasting;

internal static class AccBroadcastingCodec
{
    public const byte ProtocolVersion = 4;

    /// <summary>
    /// A time field holding `int.MaxValue` means no time; `TimeOrNull` turns it into null.
    /// </summary>
    private const int NoTime = int.MaxValue;

    /// <summary>
    /// Returns null for an empty datagram, an unknown type byte or a payload too short for its
    /// fields. Bytes left over after the last field are ignored. For example, a
    /// `RegistrationResult` type byte followed by three bytes fails on the first `ReadInt32`, so
    /// the result is null.
    /// </summary>
    public static AccInboundMessage? Decode(ReadOnlySpan<byte> datagram)
    {
        if (datagram.IsEmpty)
        {
            return null;
        }
        var messageType = (AccInboundMessageType)datagram[0];
        var payload = new PacketReader(datagram[1..]);
        AccInboundMessage? message = messageType switch
        {
            AccInboundMessageType.RegistrationResult => ReadRegistrationResult(ref payload),
            AccInboundMessageType.RealtimeUpdate => ReadRealtimeUpdate(ref payload),
            AccInboundMessageType.RealtimeCarUpdate => ReadRealtimeCarUpdate(ref payload),
            AccInboundMessageType.EntryList => ReadEntryList(ref payload),
            AccInboundMessageType.TrackData => ReadTrackData(ref payload),
            AccInboundMessageType.EntryListCar => ReadEntryListCar(ref payload),
            AccInboundMessageType.BroadcastingEvent => ReadBroadcastingEvent(ref payload),
            _ => null
        };
        // `Failed` is checked after the record is built, so a record filled partly with zero
        // defaults is never returned.
        return payload.Failed ? null : message;
    }

    /// <summary>
    /// Wire order: type byte, version byte, display name, connection password, interval as a
    /// little-endian int32, then command password. A string over 65535 UTF-8 bytes throws
    /// `ArgumentException`; the fields written before it stay committed in `output`.
    /// </summary>
    public static void WriteRegister(
        IBufferWriter<byte> output,
        string displayName,
        string connectionPassword,
        int updateIntervalMs,
        string commandPassword)
    {
        ArgumentNullException.ThrowIfNull(output);
        WriteByte(output, (byte)AccOutboundMessageType.RegisterCommandApplication);
        WriteByte(output, ProtocolVersion);
        WriteString(output, displayName);
        WriteString(output, connectionPassword);
        WriteInt32(output, updateIntervalMs);
        WriteString(output, commandPassword);
    }

    public static void WriteUnregister(IBufferWriter<byte> output, int connectionId) =>
        WriteConnectionRequest(output, AccOutboundMessageType.UnregisterCommandApplication, connectionId);

    public static void WriteRequestEntryList(IBufferWriter<byte> output, int connectionId) =>
        WriteConnectionRequest(output, AccOutboundMessageType.RequestEntryList, connectionId);

    public static void WriteRequestTrackData(IBufferWriter<byte> output, int connectionId) =>
        WriteConnectionRequest(output, AccOutboundMessageType.RequestTrackData, connectionId);

    private static AccRegistrationResult ReadRegistrationResult(ref PacketReader reader)
    {
        var connectionId = reader.ReadInt32();
        // `success` is true for any nonzero byte, while `isReadOnly` is true only when its byte is
        // zero.
        var success = reader.ReadByte() > 0;
        var isReadOnly = reader.ReadByte() == 0;
        var errorMessage = reader.ReadString();
        return new AccRegistrationResult(connectionId, success, isReadOnly, errorMessage);
    }

    private static AccRealtimeUpdate ReadRealtimeUpdate(ref PacketReader reader)
    {
        var eventIndex = reader.ReadUInt16();
        var sessionIndex = reader.ReadUInt16();
        var sessionType = reader.ReadByte();
        var sessionPhase = reader.ReadByte();
        var sessionTimeMs = reader.ReadSingle();
        var sessionEndTimeMs = reader.ReadSingle();
        var focusedCarIndex = reader.ReadInt32();
        var activeCameraSet = reader.ReadString();
        var activeCamera = reader.ReadString();
        var currentHudPage = reader.ReadString();
        // The two replay floats are on the wire only when this flag byte is nonzero. Otherwise
        // both stay 0 and the fields after them start eight bytes earlier.
        var hasReplaySessionTimes = reader.ReadByte() > 0;
        var replaySessionTimeMs = 0f;
        var replayRemainingTimeMs = 0f;
        if (hasReplaySessionTimes)
        {
            replaySessionTimeMs = reader.ReadSingle();
            replayRemainingTimeMs = reader.ReadSingle();
        }

        var timeOfDayMs = reader.ReadSingle();
        var ambientTemperatureCelsius = reader.ReadByte();
        var trackTemperatureCelsius = reader.ReadByte();
        // These bytes are scaled by tenths, so a raw 7 gives 0.7.
        var trackGripLevel = reader.ReadByte() / 10f;
        var rainIntensity = reader.ReadByte() / 10f;
        var rainIntensityWithin30Minutes = reader.ReadByte() / 10f;
        var leaderLap = ReadLap(ref reader);
        return new AccRealtimeUpdate(
            eventIndex,
            sessionIndex,
            sessionType,
            sessionPhase,
            sessionTimeMs,
            sessionEndTimeMs,
            focusedCarIndex,
            activeCameraSet,
            activeCamera,
            currentHudPage,
            hasReplaySessionTimes,
            replaySessionTimeMs,
            replayRemainingTimeMs,
            timeOfDayMs,
            ambientTemperatureCelsius,
            trackTemperatureCelsius,
            trackGripLevel,
            rainIntensity,
            rainIntensityWithin30Minutes,
            leaderLap);
    }

    private static AccRealtimeCarUpdate ReadRealtimeCarUpdate(ref PacketReader reader)
    {
        var carIndex = reader.ReadUInt16();
        var driverIndex = reader.ReadUInt16();
        var driverCount = reader.ReadByte();
        // The raw byte is shifted down by 2, giving a range of -2 to 253; a raw 0 becomes -2.
        var delta = reader.ReadByte() - 0x02;
        var velocityX = reader.ReadSingle();
        var velocityY = reader.ReadSingle();
        var velocityZ = reader.ReadSingle();
        // The byte is cast with no range check, so values outside the enum pass through unchanged.
        var location = (AccCarLocation)reader.ReadByte();
        var kilometersPerHour = reader.ReadUInt16();
        var position = reader.ReadUInt16();
        var cupPosition = reader.ReadUInt16();
        var trackPosition = reader.ReadUInt16();
        var splinePosition = reader.ReadSingle();
        var laps = reader.ReadUInt16();
        var delayMs = reader.ReadInt32();
        // Three lap records follow back to back, and each one's length depends on its own split
        // count.
        var bestSessionLap = ReadLap(ref reader);
        var lastLap = ReadLap(ref reader);
        var currentLap = ReadLap(ref reader);
        return new AccRealtimeCarUpdate(
            carIndex,
            driverIndex,
            driverCount,
            delta,
            velocityX,
            velocityY,
            velocityZ,
            location,
            kilometersPerHour,
            position,
            cupPosition,
            trackPosition,
            splinePosition,
            laps,
            delayMs,
            bestSessionLap,
            lastLap,
            currentLap);
    }

    private static AccEntryList ReadEntryList(ref PacketReader reader)
    {
        var connectionId = reader.ReadInt32();
        var carCount = reader.ReadUInt16();
        // `Clamp` limits the array to what the remaining bytes can hold, so a large count in a
        // short datagram cannot force a large allocation. For example, a `carCount` of 1000 with 6
        // bytes left gives 3 entries and sets `Failed`, and `Decode` then drops the message.
        var indices = new ushort[reader.Clamp(carCount, sizeof(ushort))];
        for (var i = 0; i < indices.Length; i++)
        {
            indices[i] = reader.ReadUInt16();
        }

        return new AccEntryList(connectionId, indices);
    }

    private static AccTrackData ReadTrackData(ref PacketReader reader)
    {
        var connectionId = reader.ReadInt32();
        var trackName = reader.ReadString();
        var trackId = reader.ReadInt32();
        var trackMeters = reader.ReadInt32();
        var cameraSetCount = reader.ReadByte();
        // Camera set names, camera names and HUD page names are read only to move past them. The
        // loops stop once `Failed` is set, so a bad count of up to 255 cannot keep them running.
        for (var set = 0; set < cameraSetCount && !reader.Failed; set++)
        {
            reader.SkipString();
            var cameraCount = reader.ReadByte();
            for (var camera = 0; camera < cameraCount && !reader.Failed; camera++)
            {
                reader.SkipString();
            }
        }

        var hudPageCount = reader.ReadByte();
        for (var page = 0; page < hudPageCount && !reader.Failed; page++)
        {
            reader.SkipString();
        }

        return new AccTrackData(connectionId, trackName, trackId, trackMeters);
    }

    private static AccEntryListCar ReadEntryListCar(ref PacketReader reader)
    {
        var carIndex = reader.ReadUInt16();
        var carModel = reader.ReadByte();
        var teamName = reader.ReadString();
        var raceNumber = reader.ReadInt32();
        var cupCategory = reader.ReadByte();
        var currentDriverCategory = reader.ReadByte();
        var classGuid = reader.ReadUInt16();
        var driverCount = reader.ReadByte();
        // A byte count caps this array at 255 without `Clamp`. If a read fails, the loop stops and
        // leaves the remaining slots null, but `Decode` discards that message.
        var drivers = new AccDriverInfo[driverCount];
        for (var driver = 0; driver < drivers.Length && !reader.Failed; driver++)
        {
            // C# evaluates arguments left to right, so these fields are read in wire order: three
            // strings, a byte, then a `ushort`.
            drivers[driver] = new AccDriverInfo(
                reader.ReadString(),
                reader.ReadString(),
                reader.ReadString(),
                reader.ReadByte(),
                reader.ReadUInt16());
        }

        return new AccEntryListCar(
            carIndex,
            carModel,
            teamName,
            raceNumber,
            cupCategory,
            currentDriverCategory,
            classGuid,
            drivers);
    }

    private static AccBroadcastingEvent ReadBroadcastingEvent(ref PacketReader reader)
    {
        var type = reader.ReadByte();
        var message = reader.ReadString();
        var timeMs = reader.ReadInt32();
        var carId = reader.ReadInt32();
        return new AccBroadcastingEvent(type, message, timeMs, carId);
    }

    private static AccLapInfo ReadLap(ref PacketReader reader)
    {
        var lapTimeMs = reader.ReadInt32();
        var carIndex = reader.ReadUInt16();
        var driverIndex = reader.ReadUInt16();
        var splitCount = reader.ReadByte();
        // `Clamp` here only bounds the allocation; the four flag bytes after the splits are not
        // counted, and running short on them sets `Failed` through `Take`.
        var splits = new int?[reader.Clamp(splitCount, sizeof(int))];
        for (var i = 0; i < splits.Length; i++)
        {
            splits[i] = TimeOrNull(reader.ReadInt32());
        }

        // The flag reads sit in textual argument order, after the split loop, so the four flag
        // bytes are taken from the wire after the last split.
        return new AccLapInfo(
            TimeOrNull(lapTimeMs),
            carIndex,
            driverIndex,
            splits,
            IsInvalid: reader.ReadByte() > 0,
            IsValidForBest: reader.ReadByte() > 0,
            IsOutLap: reader.ReadByte() > 0,
            IsInLap: reader.ReadByte() > 0);
    }

    private static int? TimeOrNull(int milliseconds) => milliseconds == NoTime ? null : milliseconds;

    /// <summary>
    /// Writes five bytes: the type byte, then the connection id as a little-endian int32.
    /// </summary>
    private static void WriteConnectionRequest(
        IBufferWriter<byte> output,
        AccOutboundMessageType type,
        int connectionId)
    {
        ArgumentNullException.ThrowIfNull(output);
        WriteByte(output, (byte)type);
        WriteInt32(output, connectionId);
    }

    private static void WriteByte(IBufferWriter<byte> output, byte value)
    {
        // `GetSpan` may return more room than asked for; `Advance` commits only the bytes actually
        // written.
        output.GetSpan(sizeof(byte))[0] = value;
        output.Advance(sizeof(byte));
    }

    private static void WriteInt32(IBufferWriter<byte> output, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(output.GetSpan(sizeof(int)), value);
        output.Advance(sizeof(int));
    }

    private static void WriteString(IBufferWriter<byte> output, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The byte count is measured first because the prefix is a `ushort`. For example, "été"
        // encodes to 5 bytes, so the prefix is 05 00.
        var byteCount = System.Text.Encoding.UTF8.GetByteCount(value);
        if (byteCount > ushort.MaxValue)
        {
            throw new ArgumentException("The string is longer than the protocol allows.", nameof(value));
        }

        // A single `GetSpan` covers both the prefix and the text, so the two are contiguous in the
        // buffer.
        var span = output.GetSpan(sizeof(ushort) + byteCount);
        BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)byteCount);
        System.Text.Encoding.UTF8.GetBytes(value.AsSpan(), span[sizeof(ushort)..]);
        output.Advance(sizeof(ushort) + byteCount);
    }

    /// <summary>
    /// A ref struct so that it can hold a span. The read methods take it by ref so that `Decode`
    /// sees the advanced offset and the `Failed` state.
    /// </summary>
    private ref struct PacketReader
    {
        private readonly ReadOnlySpan<byte> _buffer;
        private int _offset;

        public PacketReader(ReadOnlySpan<byte> buffer)
        {
            _buffer = buffer;
        }

        public bool Failed { get; private set; }

        public byte ReadByte()
        {
            var span = Take(sizeof(byte));
            return span.IsEmpty ? (byte)0 : span[0];
        }

        public ushort ReadUInt16()
        {
            var span = Take(sizeof(ushort));
            return span.IsEmpty ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(span);
        }

        public int ReadInt32()
        {
            var span = Take(sizeof(int));
            return span.IsEmpty ? 0 : BinaryPrimitives.ReadInt32LittleEndian(span);
        }

        public float ReadSingle()
        {
            var span = Take(sizeof(float));
            return span.IsEmpty ? 0 : BinaryPrimitives.ReadSingleLittleEndian(span);
        }

        /// <summary>
        /// A zero length yields an empty string. A length larger than the remaining bytes also
        /// yields an empty string and sets `Failed`.
        /// </summary>
        public string ReadString()
        {
            var length = ReadUInt16();
            var span = Take(length);
            return span.IsEmpty ? string.Empty : System.Text.Encoding.UTF8.GetString(span);
        }

        public void SkipString()
        {
            var length = ReadUInt16();
            Take(length);
        }

        public int Clamp(int count, int itemSize)
        {
            // Integer division by `itemSize` gives the whole items left; this method does not move
            // `_offset`.
            var capacity = (_buffer.Length - _offset) / itemSize;
            if (count <= capacity)
            {
                return count;
            }

            Failed = true;
            return capacity;
        }

        private ReadOnlySpan<byte> Take(int length)
        {
            // `Failed` is sticky: once it is set, every later `Take` returns empty even if bytes
            // remain, so no further reads land on misaligned data. A request for zero bytes
            // succeeds and returns an empty span.
            if (Failed || length > _buffer.Length - _offset)
            {
                Failed = true;
                return default;
            }

            var value = _buffer.Slice(_offset, length);
            _offset += length;
            return value;
        }
    }
}
