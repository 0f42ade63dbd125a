/*
 * Defines how a numeric threshold is written, along with enums for light placement, rule targets
 * and rule sources.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace SimOs.Core.Conditions;

/// <summary>
/// This converter writes the values as the strings "fraction" and "percent", so renaming the C#
/// members leaves the JSON unchanged.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ThresholdNotation>))]
public enum ThresholdNotation
{
    [JsonStringEnumMemberName("fraction")]
    Fraction,

    [JsonStringEnumMemberName("percent")]
    Percent,
}

public enum PlacementLight
{
    Whole,
    FirstLed,
    SecondLed,
    LastLed,
}

public enum RuleTargetKind
{
    WholeDevice,
    Cluster,
    Group,
    Selection,
    ByRole,
    Id,
    SectionLeds,
}

public enum RuleSource
{
    User,
    SidebarColor,
    SidebarGradient,
    SidebarQuick,
    SystemDefault,

    Sidebar,
    DrivingAlert,
    UltraLink,
}
