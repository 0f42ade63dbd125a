using MessagePack;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// The complete state required to render one dashboard state snapshot.
/// </summary>
[MessagePackObject]
public sealed class SceneSnapshot
{
    /// <summary>
    /// Key numbers are the wire contract between host and slot; renumbering or reusing one breaks
    /// reading a snapshot written by the other side.
    /// </summary>
    [Key(0)]
    public Dictionary<string, int> CycleStates { get; set; } = [];

    [Key(1)]
    public MeasurementPreferences MeasurementPreferences { get; set; }

    /// <summary>
    /// Versions only ever move up; the slot rebuilds its popup, overlay or flag lists when one
    /// differs from what it last saw, so the arrays may be read again unchanged.
    /// </summary>
    [Key(2)]
    public int PopupVersion { get; set; }

    [Key(3)]
    [MessagePackFormatter(typeof(ContractlessFormatter<ActivePopup[]>))]
    public ActivePopup[] Popups { get; set; } = [];

    [Key(4)]
    public int OverlayVersion { get; set; }

    [Key(5)]
    public OverlaySnapshot[] Overlays { get; set; } = [];

    [Key(6)]
    public int FlagVersion { get; set; }

    [Key(7)]
    public FlagType Flag { get; set; }

    /// <summary>
    /// Both the wall-clock activation time and the raw timestamp travel, so the slot can use either
    /// without recomputing one from the other.
    /// </summary>
    [Key(8)]
    public DateTimeOffset? FlagActivatedAt { get; set; }

    [Key(9)]
    public long? FlagActivatedTimestamp { get; set; }

    [Key(10)]
    public DeviceSnapshot Device { get; set; } = new();

    /// <summary>
    /// The host-resolved car profile. Resolved on the host because resolution needs SimHub's property engine,
    /// which the render slot has no way to populate. Null profile means the car has none.
    /// </summary>
    [Key(11)]
    public CarProfileSnapshot? CarProfile { get; set; }
}

/// <summary>
/// One overlay by its concrete type, since the state definitions are closed records and the manager's
/// SetValue switch is over exactly these types. A future overlay type that nothing carries is omitted on
/// the host rather than guessed at in the slot.
/// </summary>
[MessagePackObject]
public sealed class OverlaySnapshot
{
    /// <summary>
    /// At most one of these three is set on a snapshot built by From; the key order is also the
    /// order ToState tries them in.
    /// </summary>
    [Key(0)]
    [MessagePackFormatter(typeof(ContractlessFormatter<BitePointOverlayState>))]
    public BitePointOverlayState? BitePoint { get; set; }

    [Key(1)]
    [MessagePackFormatter(typeof(ContractlessFormatter<ClutchModeOverlayState>))]
    public ClutchModeOverlayState? ClutchMode { get; set; }

    [Key(2)]
    [MessagePackFormatter(typeof(ContractlessFormatter<SimpleValueOverlayState>))]
    public SimpleValueOverlayState? SimpleValue { get; set; }

    /// <summary>
    /// Returns null for any other overlay type, and the builder drops those, so an unknown overlay
    /// never reaches the slot.
    /// </summary>
    public static OverlaySnapshot? From(IOverlayState state)
    {
        return state switch
        {
            BitePointOverlayState bite => new OverlaySnapshot { BitePoint = bite },
            ClutchModeOverlayState clutch => new OverlaySnapshot { ClutchMode = clutch },
            SimpleValueOverlayState simple => new OverlaySnapshot { SimpleValue = simple },
            _ => null
        };
    }

    /// <summary>
    /// Assumes one of the three is set; a snapshot with none would hand back null despite the
    /// non-null return type.
    /// </summary>
    public IOverlayState ToState() => BitePoint ?? (IOverlayState?)ClutchMode ?? SimpleValue!;
}

/// <summary>
/// The host-owned controller/device/ultralink property state, carried as names plus values.
/// A column-major snapshot would have to follow the product's additive property catalog, which is the
/// exact maintenance cost the wire is built to remove. Consumers resolve each name against their own
/// registry, so the catalog ordering need not match on both sides; only the three device feeds ride this channel.
/// </summary>
[MessagePackObject]
public sealed class DeviceSnapshot
{
    [Key(0)]
    public int JoystickVersion { get; set; }

    [Key(1)]
    public int DeviceVersion { get; set; }

    /// <summary>
    /// Names and values are parallel arrays: NumericValues[i] belongs to NumericNames[i], and the
    /// same holds for the string pair.
    /// </summary>
    [Key(2)]
    public string[] NumericNames { get; set; } = [];

    [Key(3)]
    public double[] NumericValues { get; set; } = [];

    [Key(4)]
    public string[] StringNames { get; set; } = [];

    [Key(5)]
    public string[] StringValues { get; set; } = [];

    /// <summary>
    /// What the device feeds publish while nothing is wired, so the slot shows the same cards bound to a
    /// feed that carries nothing rather than no device at all.
    /// </summary>
    public static DeviceSnapshot CreateAbsent()
    {
        // The registry is built from every feed kind's definitions so each absent provider finds
        // all of its slots.
        List<PropertyMetadata> metadata = [];

        foreach (var kind in Enum.GetValues<DashboardPropertyFeedKind>())
        {
            metadata.AddRange(DashboardPropertyCatalog.GetPropertyDefinitions(kind));
        }

        PropertyRegistry registry = PropertyRegistry.Build(metadata);
        PropertyBag bag = registry.CreateBag();

        // All three absent providers write into one bag within a single frame, and FromBag then
        // reads back only the device-prefixed slots.
        bag.BeginFrame();
        foreach (var kind in Enum.GetValues<DashboardPropertyFeedKind>())
        {
            AbsentDevicePropertyFeed.Instance.CreateProvider(kind, registry, false).Update(bag);
        }

        // Versions start at zero, so a provider waiting above version 0 stays absent until the
        // host bumps a counter.
        return FromBag(registry, bag, 0, 0);
    }

    public static DeviceSnapshot FromBag(PropertyRegistry registry, PropertyBag bag, int joystickVersion, int deviceVersion)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(bag);

        List<string> numericNames = [];
        List<double> numericValues = [];
        List<string> stringNames = [];
        List<string> stringValues = [];

        // Walks slots in registry order, so array order follows this registry; readers match by
        // name, not by position.
        for (int slot = 0; slot < registry.SlotCount; slot++)
        {
            PropertyMetadata metadata = registry.GetMetadata(slot);

            // Anything outside the Controller., Device. and UltraLink. prefixes is left out, so
            // other properties never cross the wire.
            if (!IsDeviceProperty(metadata.Name))
            {
                continue;
            }

            if (metadata.IsNumeric)
            {
                numericNames.Add(metadata.Name);
                numericValues.Add(bag.GetNumeric(slot));
            }
            else
            {
                stringNames.Add(metadata.Name);
                stringValues.Add(bag.GetString(slot));
            }
        }

        return new DeviceSnapshot
        {
            JoystickVersion = joystickVersion,
            DeviceVersion = deviceVersion,
            NumericNames = numericNames.ToArray(),
            NumericValues = numericValues.ToArray(),
            StringNames = stringNames.ToArray(),
            StringValues = stringValues.ToArray()
        };
    }

    private static bool IsDeviceProperty(string name)
    {
        foreach (string prefix in Prefixes)
        {
            if (name.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matched ordinally and case-sensitively, and each prefix includes its trailing dot.
    /// </summary>
    private static readonly string[] Prefixes = ["Controller.", "Device.", "UltraLink."];
}

/// <summary>
/// Enough car identity to check a profile request on the slot, plus the fully resolved profile itself so a slot
/// never has to reimplement fallback or key parsing to agree with the host.
/// </summary>
[MessagePackObject]
public sealed class CarProfileSnapshot
{
    [Key(0)]
    public string? SimId { get; set; }

    [Key(1)]
    public string? CarId { get; set; }

    [Key(2)]
    public string? FallbackCarId { get; set; }

    [Key(3)]
    [MessagePackFormatter(typeof(ContractlessFormatter<LovelyCarDataLedProfile>))]
    public LovelyCarDataLedProfile? Profile { get; set; }
}
