/*
 * Encodes and decodes the desktop input settings. The config is a fixed 520-byte block: an 8-byte
 * header followed by 64 bindings of 8 bytes each. The inventory is a 32-byte payload whose bitmap
 * marks which input sources exist. DesktopBinding and DesktopConfig pad their inputs to fixed
 * sizes, so encoding can index every slot directly. BuildConfigBody and TryDecodeConfig both run
 * IsValid, so the same rules hold in both directions. Inventory parsing checks only length and
 * version; availability is then tested one source bit at a time.
 */
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Shared.Devices;

public sealed class DesktopBinding
{
    /// <summary>
    /// Always six entries long; slots past the caller's keys stay zero, so Keys always has six
    /// entries.
    /// </summary>
    private readonly byte[] _keys;

    public DesktopBinding(byte source, byte modifiers, IReadOnlyList<byte> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // More than six keys throws; fewer keys are zero-padded.
        if (keys.Count > DesktopInputProtocol.KeysPerBinding)
        {
            throw new ArgumentException("A desktop binding carries at most six key usages.", nameof(keys));
        }
        Source = source;
        Modifiers = modifiers;
        _keys = new byte[DesktopInputProtocol.KeysPerBinding];
        for (var index = 0; index < keys.Count; index++)
        {
            _keys[index] = keys[index];
        }
    }

    public byte Source { get; }
    public byte Modifiers { get; }
    public IReadOnlyList<byte> Keys => _keys;

    /// <summary>
    /// Source 255 alone marks the slot as empty; IsValid also requires an empty slot to have zero
    /// modifiers and keys.
    /// </summary>
    public bool IsEmpty => Source == DesktopInputProtocol.EmptySource;

    public static DesktopBinding Empty { get; } = new(DesktopInputProtocol.EmptySource, 0, []);
}

public sealed class DesktopConfig
{
    /// <summary>
    /// Always holds 64 entries; slots past the caller's list are filled with DesktopBinding.Empty.
    /// </summary>
    private readonly DesktopBinding[] _bindings;

    public DesktopConfig(
        bool keyboardEnabled,
        bool mouseEnabled,
        bool mouseStationaryOnly,
        byte funkyIndex,
        IReadOnlyList<DesktopBinding> bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        if (bindings.Count > DesktopInputProtocol.BindingCount)
        {
            throw new ArgumentException("A desktop configuration carries at most 64 bindings.", nameof(bindings));
        }
        KeyboardEnabled = keyboardEnabled;
        MouseEnabled = mouseEnabled;
        MouseStationaryOnly = mouseStationaryOnly;
        FunkyIndex = funkyIndex;
        _bindings = new DesktopBinding[DesktopInputProtocol.BindingCount];
        for (var index = 0; index < _bindings.Length; index++)
        {
            // A null entry inside the supplied range throws. For example, with three bindings,
            // slots 0 to 2 are copied and slots 3 to 63 are left empty.
            _bindings[index] = index < bindings.Count
                ? bindings[index] ?? throw new ArgumentNullException(nameof(bindings))
                : DesktopBinding.Empty;
        }
    }

    public bool KeyboardEnabled { get; }
    public bool MouseEnabled { get; }
    public bool MouseStationaryOnly { get; }
    public byte FunkyIndex { get; }
    public IReadOnlyList<DesktopBinding> Bindings => _bindings;

    public static DesktopConfig Empty { get; } = new(false, false, false, 0, []);
}

public sealed class DesktopInputInventory
{
    /// <summary>
    /// A private copy of the bitmap; bit n of byte n / 8, low bit first, marks source n as
    /// available.
    /// </summary>
    private readonly byte[] _availability;

    public DesktopInputInventory(byte profileId, byte funkySwitchCount, byte sourceCount, IReadOnlyList<byte> availability)
    {
        ArgumentNullException.ThrowIfNull(availability);
        ProfileId = profileId;
        FunkySwitchCount = funkySwitchCount;
        SourceCount = sourceCount;
        _availability = availability.ToArray();
    }

    public byte ProfileId { get; }
    public byte FunkySwitchCount { get; }
    public byte SourceCount { get; }

    /// <summary>
    /// Scans all 196 protocol sources, but IsAvailable also caps them at the reported SourceCount;
    /// the result comes out in ascending order.
    /// </summary>
    public IReadOnlyList<DesktopSource> GetAvailableSources()
    {
        var sources = new List<DesktopSource>();
        for (var index = 0; index < DesktopInputProtocol.SourceCount; index++)
        {
            if (IsAvailable(index))
            {
                sources.Add(new DesktopSource(index));
            }
        }
        return sources;
    }

    public bool IsAvailable(int source)
    {
        // Worked example: source 10 maps to byte 1 with mask 1 << 2. It is available only if 10 is
        // below SourceCount and that bit is set. An out-of-range source or a short bitmap returns
        // false instead of throwing.
        return source >= 0
            && source < SourceCount
            && source / 8 < _availability.Length
            && (_availability[source / 8] & (1 << source % 8)) != 0;
    }
}

public static class DesktopInputProtocol
{
    public const byte InventoryVersion = 1;
    public const byte ConfigVersion = 1;
    public const int InventoryPayloadSize = 32;
    /// <summary>
    /// 8 header bytes plus 64 bindings times 8 bytes gives 520.
    /// </summary>
    public const int ConfigSize = 520;
    public const int BindingCount = 64;
    public const int KeysPerBinding = 6;
    public const int SourceCount = 196;
    public const byte EmptySource = 255;
    /// <summary>
    /// Valid funky indices are 0 to 2.
    /// </summary>
    public const int FunkyIndexLimit = 3;
    /// <summary>
    /// Key usages from 4 to 223 are accepted; 0 means an unused key slot.
    /// </summary>
    public const byte MinimumKeyUsage = 4;
    public const byte KeyUsageLimit = 224;

    /// <summary>
    /// 196 / 8 + 1 = 25 bytes, so the bitmap occupies bytes 4 to 28 of the 32-byte payload.
    /// </summary>
    private const int InventoryBitmapSize = SourceCount / 8 + 1;
    private const int InventoryProfileOffset = 1;
    private const int InventoryFunkyCountOffset = 2;
    private const int InventorySourceCountOffset = 3;
    private const int InventoryBitmapOffset = 4;
    private const int VersionOffset = 0;
    private const int FlagsOffset = 1;
    private const int FunkyIndexOffset = 2;
    private const int BindingCountOffset = 3;
    /// <summary>
    /// Bytes 4 to 7 are reserved and must be zero on decode.
    /// </summary>
    private const int ReservedOffset = 4;
    private const int BindingsOffset = 8;
    /// <summary>
    /// Each binding is laid out as source, modifiers, then six key usages.
    /// </summary>
    private const int BindingSize = 8;
    private const byte KeyboardFlag = 1 << 0;
    private const byte MouseFlag = 1 << 1;
    private const byte MouseStationaryOnlyFlag = 1 << 2;
    /// <summary>
    /// Flag bits 3 to 7 must be clear on decode.
    /// </summary>
    private const byte ReservedFlagBits = 0b1111_1000;

    public static byte[] BuildConfigBody(DesktopConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Validating first means every body built here also passes TryDecodeConfig's checks.
        if (!IsValid(config))
        {
            throw new ArgumentException("The wheel rejects this desktop configuration.", nameof(config));
        }
        var body = new byte[ConfigSize];
        body[VersionOffset] = ConfigVersion;
        body[FlagsOffset] = (byte)((config.KeyboardEnabled ? KeyboardFlag : 0)
            | (config.MouseEnabled ? MouseFlag : 0)
            | (config.MouseStationaryOnly ? MouseStationaryOnlyFlag : 0));
        body[FunkyIndexOffset] = config.FunkyIndex;
        // The count byte is always 64, because every slot, including empty ones, is written.
        body[BindingCountOffset] = BindingCount;
        for (var index = 0; index < BindingCount; index++)
        {
            var binding = config.Bindings[index];
            // Example: binding 2 starts at 8 + 2 * 8 = 24, so its source is byte 24, its modifiers
            // byte 25, and its keys bytes 26 to 31.
            var offset = BindingsOffset + index * BindingSize;
            body[offset] = binding.Source;
            body[offset + 1] = binding.Modifiers;
            for (var key = 0; key < KeysPerBinding; key++)
            {
                // Keys always has six entries, so this index stays in range.
                body[offset + 2 + key] = binding.Keys[key];
            }
        }
        return body;
    }

    public static bool TryDecodeConfig(ReadOnlySpan<byte> block, [NotNullWhen(true)] out DesktopConfig? config)
    {
        config = null;
        // The header checks run before any allocation; the length must be exactly 520.
        if (block.Length != ConfigSize
            || block[VersionOffset] != ConfigVersion
            || (block[FlagsOffset] & ReservedFlagBits) != 0
            || block[BindingCountOffset] != BindingCount
            || block[ReservedOffset..(ReservedOffset + 4)].ContainsAnyExcept((byte)0))
        {
            return false;
        }
        var bindings = new DesktopBinding[BindingCount];
        for (var index = 0; index < BindingCount; index++)
        {
            var offset = BindingsOffset + index * BindingSize;
            bindings[index] = new DesktopBinding(
                block[offset],
                block[offset + 1],
                block.Slice(offset + 2, KeysPerBinding).ToArray());
        }
        var flags = block[FlagsOffset];
        var decoded = new DesktopConfig(
            (flags & KeyboardFlag) != 0,
            (flags & MouseFlag) != 0,
            (flags & MouseStationaryOnlyFlag) != 0,
            block[FunkyIndexOffset],
            bindings);
        // The header checks do not catch duplicate sources or bad key usages. A rejected block
        // leaves config null.
        if (!IsValid(decoded))
        {
            return false;
        }
        config = decoded;
        return true;
    }

    public static bool TryParseInventory(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out DesktopInputInventory? inventory)
    {
        inventory = null;
        // A longer payload is accepted and its extra bytes are ignored; the profile and count
        // bytes are taken as they are.
        if (payload.Length < InventoryPayloadSize || payload[VersionOffset] != InventoryVersion)
        {
            return false;
        }
        inventory = new DesktopInputInventory(
            payload[InventoryProfileOffset],
            payload[InventoryFunkyCountOffset],
            payload[InventorySourceCountOffset],
            payload.Slice(InventoryBitmapOffset, InventoryBitmapSize).ToArray());
        return true;
    }

    public static bool IsValid(DesktopConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (config.FunkyIndex >= FunkyIndexLimit)
        {
            return false;
        }
        // Tracks sources across all bindings, so each source may appear in only one binding.
        var usedSource = new bool[SourceCount];
        var usedKey = new bool[KeyUsageLimit];
        foreach (var binding in config.Bindings)
        {
            // An empty slot must be fully zeroed, otherwise the whole config is rejected.
            if (binding.IsEmpty)
            {
                if (binding.Modifiers != 0 || binding.Keys.Any(key => key != 0))
                {
                    return false;
                }
                continue;
            }
            // Sources 196 to 254 are rejected; 255 was already handled as empty.
            if (binding.Source >= SourceCount || usedSource[binding.Source])
            {
                return false;
            }
            usedSource[binding.Source] = true;
            // Cleared for each binding, so a key may repeat across bindings but not within one.
            Array.Clear(usedKey);
            // A binding needs a modifier bit or at least one key. For example, source 5 with zero
            // modifiers and all-zero keys is rejected.
            var hasAction = binding.Modifiers != 0;
            foreach (var key in binding.Keys)
            {
                if (key == 0)
                {
                    continue;
                }
                // The range test comes before usedKey[key]; short-circuiting keeps usages of 224
                // and above from indexing past the 224-entry array.
                if (key < MinimumKeyUsage || key >= KeyUsageLimit || usedKey[key])
                {
                    return false;
                }
                usedKey[key] = true;
                hasAction = true;
            }
            if (!hasAction)
            {
                return false;
            }
        }
        return true;
    }
}
