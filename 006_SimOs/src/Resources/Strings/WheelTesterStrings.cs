/*
 * Holds localized labels for the wheel tester's ADC channel section, each read on demand from the
 * embedded SimOs.Resources.Strings.WheelTesterStrings resources, with an empty string for missing
 * keys.
 */
using System.Globalization;
using System.Resources;

namespace SimOs.Resources.Strings;

public static class WheelTesterStrings
{
    private static ResourceManager? resourceManager;

    public static ResourceManager ResourceManager =>
        resourceManager ??= new ResourceManager("SimOs.Resources.Strings.WheelTesterStrings", typeof(WheelTesterStrings).Assembly);

    public static CultureInfo? Culture { get; set; }

    private static string Get(string name) => ResourceManager.GetString(name, Culture) ?? string.Empty;

    public static string AdcChannels_Description => Get(nameof(AdcChannels_Description));
    /// <summary>
    /// The MinMax and Summary Format keys are returned unformatted; callers supply the values, and
    /// a placeholder without a matching argument makes string.Format throw.
    /// </summary>
    public static string AdcChannels_MinMaxFormat => Get(nameof(AdcChannels_MinMaxFormat));
    public static string AdcChannels_MinMaxNotStarted => Get(nameof(AdcChannels_MinMaxNotStarted));
    public static string AdcChannels_Reset => Get(nameof(AdcChannels_Reset));
    public static string AdcChannels_SummaryFormat => Get(nameof(AdcChannels_SummaryFormat));
    public static string AdcChannels_Waiting => Get(nameof(AdcChannels_Waiting));
    public static string AdcChannels_Watch => Get(nameof(AdcChannels_Watch));
    public static string Section_AdcChannels => Get(nameof(Section_AdcChannels));
}
