using System.Text.Json;

namespace SimOs.Core.Network;

// The version catalog's per-feature on/off switches (catalog "features" object).
// Every feature defaults OFF - an absent or unrecognized key never switches a feature on.
public readonly record struct IxtadorFeatureSwitches
{
    /// <summary>
    /// Bit n holds feature n; see Bit.
    /// </summary>
    private readonly int _on;

    private IxtadorFeatureSwitches(int on) => _on = on;

    // A value type's implicit parameterless constructor leaves the bit set 0, so every
    // feature remains off; no member initializer can run for it.
    public static IxtadorFeatureSwitches AllOff { get => default; }

    // Every feature on (AllOff with all bits set). Constructed via With, not the private
    // ctor - keeps the bit mapping in one place.
    public static IxtadorFeatureSwitches AllOn
    {
        get
        {
            IxtadorFeatureSwitches switches = AllOff;
            foreach (IxtadorFeature feature in Enum.GetValues<IxtadorFeature>())
                switches = switches.With(feature, true);
            return switches;
        }
    }

    public bool IsOn(IxtadorFeature feature) => (_on & Bit(feature)) != 0;

    /// <summary>
    /// Returns a new value and leaves this one unchanged, so callers must keep the result.
    /// </summary>
    public IxtadorFeatureSwitches With(IxtadorFeature feature, bool on) =>
        new(on ? _on | Bit(feature) : _on & ~Bit(feature));

    internal static IxtadorFeatureSwitches Read(JsonElement root)
    {
        IxtadorFeatureSwitches switches = AllOff;
        // A root that is not an object, or a missing or non-object "features", leaves every
        // feature off.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("features", out JsonElement features) ||
            features.ValueKind != JsonValueKind.Object)
            return switches;

        foreach (JsonProperty property in features.EnumerateObject())
        {
            IxtadorFeature? feature = ParseName(property.Name);
            // Only the exact string "on" enables a feature; true, "ON" or 1 leave it off. Unknown
            // names are ignored.
            if (feature is { } f &&
                property.Value.ValueKind == JsonValueKind.String &&
                property.Value.GetString() == "on")
            {
                switches = switches.With(f, true);
            }
        }
        return switches;
    }

    internal static IxtadorFeature? ParseName(string name) => name switch
    {
        "library" => IxtadorFeature.Library,
        "sharing" => IxtadorFeature.Sharing,
        "catalog" => IxtadorFeature.Catalog,
        "publish" => IxtadorFeature.Publish,
        "account" => IxtadorFeature.Account,
        "backup" => IxtadorFeature.Backup,
        _ => null
    };

    /// <summary>
    /// Needs each enum value to be in 0..30 so it fits the int; a larger value would shift past the
    /// sign bit or wrap around.
    /// </summary>
    private static int Bit(IxtadorFeature feature) => 1 << (int)feature;
}
