/*
 * Validates a dumped wheel settings region and decodes it into an outcome and normalized settings.
 * Decode first rejects short or fully erased dumps. It takes the wheel type by majority vote over
 * its stored copies, or from a verified schema 1 image, and checks it against the supported list
 * and the connected wheel. It then decodes either the flat fields or the versioned image, trying
 * each size the schema allows until ImportImage accepts one. Both paths end in Normalize, which
 * swaps out-of-range fields for defaults.
 */
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.LegacySettings;

/// <summary>
/// Decodes the legacy wheel settings region read from the wheel: a
/// versioned image at 0x100, or flat fields from 0x80 when no image is
/// present.
/// </summary>
public static class LegacySettingsDecoder
{
    const byte Erased = 0xFF;
    const byte LegacyMagic = 0xA5;
    const int ImageAddress = 0x100;
    const int BodySerialSize = 24; // body serial field length
    // Copies of the wheel type byte in the region.
    static readonly int[] WheelTypeAddresses = { 0x0, 0x10, 0x20, 0x30, 0x40 };
    static readonly byte[] SupportedWheelTypes = { 2, 3, 4, 5, 6, 8, 9, 11, 12, 13, 14, 15, 16 };
    const int FlatFieldsAddress = 0x80;
    const int FlatFieldCount = 16;
    const int FlatFieldStride = 4;

    /// <summary>Decode a region read; an incomplete read is reported as such.</summary>
    public static LegacySettingsDecoding Decode(LegacyEepromDump dump, WheelType? connected)
    {
        ArgumentNullException.ThrowIfNull(dump);
        return dump.IsComplete
            ? Decode(dump.Bytes, connected)
            : new(LegacySettingsOutcome.ReadIncomplete, null);
    }

    /// <summary>
    /// Decode a region already read.
    /// </summary>
    public static LegacySettingsDecoding Decode(byte[] area, WheelType? connected)
    {
        ArgumentNullException.ThrowIfNull(area);
        // The read must reach the end of the largest image, 0x100 + 100 = 356 bytes.
        if (area.Length < ImageAddress + 100)
            return new(LegacySettingsOutcome.ReadIncomplete, null);
        if (area.All(static value => value == Erased))
            return new(LegacySettingsOutcome.Blank, null);

        var schemaVersion = area[ImageAddress];
        // Flat fields are used only when the byte at 0x100 names no known schema and the next
        // byte, where an image keeps its magic, does not hold it.
        var preferFlat = ImageSize(schemaVersion, attempt: 0) == 0 && area[257] != LegacyMagic;
        var wheel = ResolveWheelType(area);

        // A valid schema 1 image carries the wheel type itself.
        if (schemaVersion == 1 && IsValidSchemaOneImage(area))
            wheel = area[ImageAddress + 2];

        // An erased type byte means no usable type was found, for example when the vote has no
        // majority and the first copy is erased.
        if (wheel == Erased)
            return new(LegacySettingsOutcome.Unreadable, null);
        if (Array.IndexOf(SupportedWheelTypes, wheel) < 0)
            return new(LegacySettingsOutcome.UnsupportedWheel, (WheelType)wheel);
        if (connected is not null && (byte)connected.Value != wheel)
            return new(LegacySettingsOutcome.DifferentWheel, (WheelType)wheel);

        if (preferFlat)
            return DecodeFlat(area, (WheelType)wheel);

        // Tries each size for the schema in turn; only schema 5 has two, 100 and then 99 bytes,
        // and a size of 0 ends the loop.
        for (var attempt = 0; ; attempt++)
        {
            var size = ImageSize(schemaVersion, attempt);
            if (size <= 0)
                break;
            var imported = ImportImage(area.AsSpan(ImageAddress, size), wheel);
            if (imported.Status == LegacyImageStatus.Imported)
                return new(LegacySettingsOutcome.Found, (WheelType)wheel, imported.Settings);
        }
        return new(LegacySettingsOutcome.Unreadable, (WheelType)wheel);
    }

    /// <summary>
    /// Imports one image: magic, schema size, checksum and wheel type.
    /// Checksum failure rejects the whole image.
    /// </summary>
    public static LegacyImageImport ImportImage(ReadOnlySpan<byte> image, byte wheelType)
    {
        if (image.IsEmpty || !image.ContainsAnyExcept(Erased))
            return new(LegacyImageStatus.Blank);
        if (image.Length < 2)
            return new(LegacyImageStatus.Corrupt);
        var version = image[0];
        // An offset of 0 marks a version and length pair with no layout; it is rejected together
        // with a wrong magic or checksum.
        var checksumAt = ChecksumOffset(version, image.Length);
        if (checksumAt == 0 || image[1] != LegacyMagic || !ChecksumValid(image, version, checksumAt))
            return new(LegacyImageStatus.Corrupt);
        if (image[2] != wheelType)
            return new(LegacyImageStatus.UnsupportedProfile);
        // Schema 1 never sets this flag, schema 2 always sets it, and later schemas take it from
        // byte 23.
        var recorded = version switch
        {
            1 => false,
            2 => true,
            _ => image[23] != 0,
        };
        // Each serial ends before its checksum: 23 + 24 = 47 in a 49-byte schema 2 image, and 24 +
        // 24 = 48 in a 50-byte schema 3 image.
        var serialOffset = version switch
        {
            1 => -1,
            2 => 23,
            _ => BodySerialSize,
        };
        var serial = serialOffset < 0 ? null : Serial(image.Slice(serialOffset, BodySerialSize));
        // Bytes 4 to 19 fill the fields in record order and bytes 20 to 22 are copied unchanged;
        // schema 5 and later add a flag from byte 96.
        var settings = Normalize(new(
            version,
            image[04], image[05], image[06], image[07], image[08], image[09],
            image[10], image[11], image[12], image[13], image[14], image[15],
            image[16],
            image[17], image[18], image[19],
            recorded,
            image.Slice(20, 3).ToArray(),
            serial,
            version >= 5 && image[96] != 0));
        return new(LegacyImageStatus.Imported, settings);
    }

    static LegacySettingsDecoding DecodeFlat(byte[] area, WheelType wheelType)
    {
        // Sixteen single bytes, one every four bytes: 0x80, 0x84, up to 0xBC.
        var flat = Enumerable.Range(0, FlatFieldCount)
            .Select(index => area[FlatFieldsAddress + (index * FlatFieldStride)])
            .ToArray();
        if (flat.All(value => value == Erased))
            return new(LegacySettingsOutcome.Blank, wheelType);
        // Flat data reports version 0, sets the recorded flag, uses a fixed three-byte value, has
        // no serial, and clears the last flag.
        var settings = Normalize(new(
            0,
            flat[00], flat[01], flat[02], flat[03],
            flat[04], flat[05], flat[06], flat[07],
            flat[08], flat[09], flat[10], flat[11],
            flat[12],
            flat[13], flat[14], flat[15],
            true, new byte[] { 0x7B, 0x00, 0x00 }, null, false));
        return new(LegacySettingsOutcome.Found, wheelType, settings);
    }

    /// <summary>
    /// Replaces reversed clutch ranges, exhausted deadzones and
    /// out-of-range values with their defaults.
    /// </summary>
    static LegacyWheelSettings Normalize(LegacyWheelSettings settings)
    {
        // A range whose minimum is not below its maximum becomes the full span; for example, min
        // 0x90 and max 0x40 become 0x00 and 0xFF.
        var (c0min, c0max) = settings.Clutch0Min >= settings.Clutch0Max
            ? ((byte)0x00, (byte)0xFF)
            : (settings.Clutch0Min, settings.Clutch0Max);
        var (c1min, c1max) = settings.Clutch1Min >= settings.Clutch1Max
            ? ((byte)0x00, (byte)0xFF)
            : (settings.Clutch1Min, settings.Clutch1Max);
        // Both deadzones of a clutch are reset together once their sum reaches 100 (0x64), for
        // example 60 + 40.
        var badDeadzone0 = settings.Clutch0DeadzoneMin + settings.Clutch0DeadzoneMax >= 0x64;
        var badDeadzone1 = settings.Clutch1DeadzoneMin + settings.Clutch1DeadzoneMax >= 0x64;
        // Invalid bite point values reset both fields to 40 and 0; a valid initial value of
        // exactly 100 becomes 99, with dynamic forced to 9.
        var badEngine = settings.BitePointInitial > 100 || settings.BitePointDynamic > 9;
        var legacyEngine = !badEngine && settings.BitePointInitial == 100;
        return settings with
        {
            BitePointInitial = badEngine ? (byte)40 : (legacyEngine ? (byte)99 : settings.BitePointInitial),
            BitePointDynamic = badEngine ? (byte)0 : (legacyEngine ? (byte)9 : settings.BitePointDynamic),
            MasterClutch = settings.MasterClutch is 0 or > 2 ? (byte)2 : settings.MasterClutch,
            ClutchMode = settings.ClutchMode > 5 ? (byte)3 : settings.ClutchMode,
            Clutch0Min = c0min,
            Clutch0Max = c0max,
            Clutch1Min = c1min,
            Clutch1Max = c1max,
            Clutch0DeadzoneMin = badDeadzone0 ? (byte)0x00 : settings.Clutch0DeadzoneMin,
            Clutch0DeadzoneMax = badDeadzone0 ? (byte)0x00 : settings.Clutch0DeadzoneMax,
            Clutch1DeadzoneMin = badDeadzone1 ? (byte)0x00 : settings.Clutch1DeadzoneMin,
            Clutch1DeadzoneMax = badDeadzone1 ? (byte)0x00 : settings.Clutch1DeadzoneMax,
            EncoderPulseMs = settings.EncoderPulseMs is < 0x0A or > 0xFA ? (byte)0x1E : settings.EncoderPulseMs,
            LedBrightness = settings.LedBrightness is < 1 or > 45 ? (byte)0x08 : settings.LedBrightness
        };
    }

    static bool IsValidSchemaOneImage(byte[] area)
    {
        var size = ImageSize(1, attempt: 0);
        var image = area.AsSpan(ImageAddress, size);
        if (image[1] != LegacyMagic)
            return false;
        var checksumAt = ChecksumOffset(1, size);
        return checksumAt != 0 && ChecksumValid(image, 1, checksumAt);
    }

    /// <summary>
    /// Majority vote over the wheel type copies; without a majority the
    /// first copy is returned.
    /// </summary>
    static byte ResolveWheelType(byte[] area)
    {
        var candidates = WheelTypeAddresses.Select(address => area[address]).ToArray();
        foreach (var candidate in candidates)
        {
            // Needs at least three of the five copies to agree on a non-erased value. For example,
            // 3, 3, 0xFF, 3, 7 yields 3, while 3, 7, 7, 0xFF, 5 has no majority and yields the
            // first copy, 3.
            if (candidate != Erased && candidates.Count(vote => vote == candidate) > candidates.Length / 2)
                return candidate;
        }
        return candidates[0];
    }

    /// <summary>
    /// Returns the size of an image for a schema and attempt; 0 ends the attempts or marks an
    /// unknown schema.
    /// </summary>
    static int ImageSize(byte version, int attempt) => version switch
    {
        1 when attempt is 0 => 25,
        2 when attempt is 0 => 49,
        3 when attempt is 0 => 50,
        4 when attempt is 0 => 98,
        5 when attempt is 0 => 100,
        5 when attempt is 1 => 99,
        6 when attempt is 0 => 100,
        _ => 0,
    };

    /// <summary>
    /// The checksum always occupies the two bytes before the last two, and only at sizes that
    /// ImageSize produces.
    /// </summary>
    static int ChecksumOffset(byte version, int size) => version switch
    {
        1 when size == 25 => 23,
        2 when size == 49 => 47,
        3 when size == 50 => 48,
        4 when size == 98 => 96,
        5 when size is 99 or 100 => size - 2,
        6 when size == 100 => 98,
        _ => 0,
    };

    /// <summary>
    /// Schema 1 uses an additive sum, later schemas CRC-16/CCITT, both over
    /// the bytes before the stored little-endian checksum.
    /// </summary>
    static bool ChecksumValid(ReadOnlySpan<byte> image, byte version, int checksumAt)
    {
        // Low byte first: stored bytes 0x34, 0x12 read as 0x1234.
        var stored = (ushort)(image[checksumAt] | (image[checksumAt + 1] << 8));
        var measured = version == 1 ? AdditiveChecksum(image[..checksumAt]) : Crc16Ccitt(image[..checksumAt]);
        return measured == stored;
    }

    static ushort AdditiveChecksum(ReadOnlySpan<byte> bytes)
    {
        ushort sum = 0;
        foreach (var item in bytes)
            sum = (ushort)(sum + item);
        return sum;
    }

    static ushort Crc16Ccitt(ReadOnlySpan<byte> bytes)
    {
        // Starts at 0xFFFF, XORs each byte into the high byte, and shifts it out most significant
        // bit first with polynomial 0x1021; the additive sum above wraps modulo 65536.
        ushort crc = 0xFFFF;
        foreach (var item in bytes)
        {
            crc = (ushort)(crc ^ (item << 8));
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    static string Serial(ReadOnlySpan<byte> bytes)
    {
        // Trailing NUL padding is removed; the other bytes stay as ASCII decodes them.
        return System.Text.Encoding.ASCII.GetString(bytes).TrimEnd('\0');
    }
}
