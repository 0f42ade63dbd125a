/*
 * Encodes and decodes a fixed 14-byte configuration blob, and parses a 20-byte report that puts a
 * capability header in front of that same blob. BuildSetPayload and TryDecodeConfig mirror each
 * other on one layout: version, acceleration mask, local feedback byte and five bite mode masks,
 * all 16-bit values little-endian. TryParseReport decodes the embedded blob first and builds
 * capabilities only if that succeeds. IsValidFor is a separate step that checks a decoded or
 * hand-built config against what a device reports it can do.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Shared.Devices;

public static class SmartControlsProtocol
{
    public const byte GetCommand = 0xAE;
    public const byte SetCommand = 0xAF;
    public const byte ConfigVersion = 1;
    public const byte ReportVersion = 1;
    /// <summary>
    /// Blob layout: byte 0 version, bytes 1–2 acceleration mask, byte 3 local feedback, bytes 4–13
    /// five 16-bit bite masks, so 4 + 5×2 = 14.
    /// </summary>
    public const int ConfigBlobSize = 14;
    /// <summary>
    /// Report layout: byte 0 version, bytes 1–3 push, thumb and funky counts, byte 4 capability
    /// flags, and the blob in bytes 6–19, so 6 + 14 = 20.
    /// </summary>
    public const int ReportPayloadSize = 20;
    public const int RotarySourceCount = 14;
    public const int PushEncoderSlots = 5;
    public const int ThumbEncoderSlots = 6;
    public const int FunkySwitchSlots = 3;
    public const int ThumbEncoderRotaryBase = 5;
    public const int FunkySwitchRotaryBase = 11;
    public const int MaxModesPerEncoder = 12;

    /// <summary>
    /// The top two bits of the acceleration mask and the top four bits of each bite mask must be
    /// zero, which leaves at most 12 bite bits, one per MaxModesPerEncoder.
    /// </summary>
    private const ushort ReservedAccelerationBits = 0xC000;
    private const ushort ReservedBiteModeBits = 0xF000;
    private const byte ClutchModesFlag = 0x02;
    private const byte LedsFlag = 0x04;
    private const int ReportPushCountOffset = 1;
    private const int ReportThumbCountOffset = 2;
    private const int ReportFunkyCountOffset = 3;
    private const int ReportFlagsOffset = 4;
    private const int ReportConfigOffset = 6;
    private const int BlobVersionOffset = 0;
    private const int BlobAccelerationOffset = 1;
    private const int BlobLocalFeedbackOffset = 3;
    private const int BlobBiteModeOffset = 4;

    /// <summary>
    /// Values are written exactly as given, and reserved-bit and capability checks are done in
    /// TryDecodeConfig and IsValidFor. BiteModeMasks needs at least five entries, or indexing
    /// throws.
    /// </summary>
    public static byte[] BuildSetPayload(SmartControlsConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        var payload = new byte[ConfigBlobSize];
        payload[BlobVersionOffset] = ConfigVersion;
        BinaryPrimitives.WriteUInt16LittleEndian(
            payload.AsSpan(BlobAccelerationOffset),
            config.AccelerationMask);
        payload[BlobLocalFeedbackOffset] =
            config.LocalFeedbackEnabled ? (byte)1 : (byte)0;
        for (var i = 0; i < PushEncoderSlots; i++)
        {
            // Slot i fills bytes 4+2i and 5+2i with the low byte first, so slot 4 ends at bytes
            // 12–13.
            BinaryPrimitives.WriteUInt16LittleEndian(
                payload.AsSpan(BlobBiteModeOffset + i * 2),
                config.BiteModeMasks[i]);
        }

        return payload;
    }

    public static bool TryParseReport(
        ReadOnlySpan<byte> payload,
        [NotNullWhen(true)] out SmartControlsSnapshot? snapshot)
    {
        snapshot = null;
        // The length test runs first so the fixed-offset slice and reads stay in bounds, and any
        // bytes past 20 are ignored.
        if (payload.Length < ReportPayloadSize ||
            payload[0] != ReportVersion ||
            !TryDecodeConfig(
                payload.Slice(ReportConfigOffset, ConfigBlobSize),
                out var config))
        {
            return false;
        }

        // Bit 0x02 means clutch modes and bit 0x04 means LEDs; other flag bits are not read.
        var flags = payload[ReportFlagsOffset];
        var capabilities = new SmartControlsCapabilities(
            payload[ReportPushCountOffset],
            payload[ReportThumbCountOffset],
            payload[ReportFunkyCountOffset],
            (flags & ClutchModesFlag) != 0,
            (flags & LedsFlag) != 0);
        snapshot = new SmartControlsSnapshot(capabilities, config);
        return true;
    }

    /// <summary>
    /// Checks structure only: any failure gives false with a null config, and device capabilities
    /// play no part.
    /// </summary>
    public static bool TryDecodeConfig(
        ReadOnlySpan<byte> blob,
        [NotNullWhen(true)] out SmartControlsConfig? config)
    {
        config = null;
        if (blob.Length < ConfigBlobSize || blob[0] != ConfigVersion)
        {
            return false;
        }

        var localFeedbackRaw = blob[BlobLocalFeedbackOffset];
        // Only 0 and 1 are accepted, so a byte of 2 fails the decode instead of being read as
        // true.
        if (localFeedbackRaw > 1)
        {
            return false;
        }

        // Example: bytes 0x05 0x40 read as 0x4005; bit 14 is reserved, so the blob is rejected.
        var acceleration = BinaryPrimitives.ReadUInt16LittleEndian(
            blob.Slice(BlobAccelerationOffset));
        if ((acceleration & ReservedAccelerationBits) != 0)
        {
            return false;
        }

        var biteModeMasks = new ushort[PushEncoderSlots];
        for (var i = 0; i < PushEncoderSlots; i++)
        {
            biteModeMasks[i] = BinaryPrimitives.ReadUInt16LittleEndian(
                blob.Slice(BlobBiteModeOffset + i * 2));
            // The first bad slot ends the decode; for example, 0x1001 fails because of bit 12.
            if ((biteModeMasks[i] & ReservedBiteModeBits) != 0)
            {
                return false;
            }
        }

        config = new SmartControlsConfig(
            acceleration,
            localFeedbackRaw != 0,
            biteModeMasks);
        return true;
    }

    public static bool IsValidFor(
        SmartControlsConfig config,
        SmartControlsCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(capabilities);

        // The acceleration mask must be a subset of the allowed mask: allowed 0x0003 with config
        // 0x0005 leaves 0x0004, so the result is false.
        if ((config.AccelerationMask &
                 ~capabilities.AllowedAccelerationMask) != 0 ||
            (config.LocalFeedbackEnabled && !capabilities.HasLeds) ||
            (config.HasBiteAssignment && !capabilities.SupportsClutchModes))
        {
            return false;
        }

        // A non-zero mask in a slot at or beyond PushEncoderCount is rejected; with a count of 3,
        // slots 3 and 4 must be zero. Reserved bits are checked again because a config need not
        // have gone through TryDecodeConfig.
        for (var i = 0; i < PushEncoderSlots; i++)
        {
            var mask = config.BiteModeMasks[i];
            if (mask == 0)
            {
                continue;
            }

            if (i >= capabilities.PushEncoderCount ||
                (mask & ReservedBiteModeBits) != 0)
            {
                return false;
            }
        }

        return true;
    }
}
