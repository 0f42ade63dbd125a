/*
 * Provides display options for UltraLink button settings. It defines two allocation-policy choices
 * with localized names and descriptions, label presets that map a button index to a label, and a
 * budget segment whose button count becomes a proportional grid width. Both option types return
 * Name from ToString, so items bound directly show their names.
 */
namespace SimOs.ViewModels;

public sealed class UltraLinkButtonAllocationPolicyOption
{
    private UltraLinkButtonAllocationPolicyOption(
        UltraLinkButtonAllocationPolicy policy,
        string name,
        string description)
    {
        Policy = policy;
        Name = name;
        Description = description;
    }

    public UltraLinkButtonAllocationPolicy Policy { get; }

    public string Name { get; }

    public string Description { get; }

    public override string ToString() => Name;

    public static UltraLinkButtonAllocationPolicyOption Stable { get; } = new(
        UltraLinkButtonAllocationPolicy.Stable,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Allocation_StableName,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Allocation_StableDescription);

    public static UltraLinkButtonAllocationPolicyOption Compact { get; } = new(
        UltraLinkButtonAllocationPolicy.Compact,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Allocation_CompactName,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Allocation_CompactDescription);

    /// <summary>
    /// Stable and Compact are declared above this list, so static initialization in textual order
    /// fills it with already-built instances.
    /// </summary>
    public static IReadOnlyList<UltraLinkButtonAllocationPolicyOption> All { get; } =
    [
        Stable,
        Compact
    ];
}

public sealed class UltraLinkLabelPreset
{
    private readonly IReadOnlyList<string> _labels;

    private UltraLinkLabelPreset(string name, IReadOnlyList<string> labels)
    {
        Name = name;
        _labels = labels;
    }

    public string Name { get; }

    public string LabelFor(int index)
    {
        // An empty list, as in the Numbers preset, numbers buttons from one: index 0 gives "1" and
        // index 4 gives "5".
        if (_labels.Count == 0)
        {
            return (index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
        }

        // A single label is used for every index; the Clear preset holds one empty string, so
        // every button gets an empty label.
        if (_labels.Count == 1)
        {
            return _labels[0];
        }

        // Longer lists map the index directly, and an index past the end, such as 12 on the
        // twelve-label presets, gives an empty label.
        return index < _labels.Count
            ? _labels[index]
            : string.Empty;
    }

    public override string ToString() => Name;

    public static IReadOnlyList<UltraLinkLabelPreset> All { get; } =
    [
        new UltraLinkLabelPreset(SimOs.Resources.Strings.DeviceUltraLinkStrings.Preset_Numbers, Array.Empty<string>()),
        new UltraLinkLabelPreset(
            SimOs.Resources.Strings.DeviceUltraLinkStrings.Preset_Common,
            ["TC", "TC2", "ABS", "BB", "MAP", "DIFF", "ENG", "FUEL", "PEAK", "ROLL", "PIT", "MENU"]),
        new UltraLinkLabelPreset(
            SimOs.Resources.Strings.DeviceUltraLinkStrings.Preset_Endurance,
            ["FUEL", "BB", "TC", "ABS", "MAP", "LDC", "DIFF", "BRK", "ENG", "PIT", "MENU", "DISP"]),
        new UltraLinkLabelPreset(SimOs.Resources.Strings.DeviceUltraLinkStrings.Preset_Clear, [string.Empty])
    ];
}

public sealed record UltraLinkBudgetSegment(int Buttons)
{
    /// <summary>
    /// Star sizing splits space in proportion to Buttons: segments of 3 and 9 get a quarter and
    /// three quarters.
    /// </summary>
    public System.Windows.GridLength Width => new(Buttons, System.Windows.GridUnitType.Star);

    public bool IsVisible => Buttons > 0;
}
