using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Core.Dashboard.Data;

/// <summary>
/// Links Ultralink encoder modes to numeric Telemetry properties; the host publishes
/// the linked property's value for the selected mode.
/// </summary>
public static class UltraLinkModeValueLink
{
    /// <summary>
    /// Choice meaning no link — the host publishes nothing for that mode.
    /// </summary>
    public const string NoneChoice = "None";

    /// <summary>
    /// The mode's effective publish property. A non-blank custom <paramref name="choice"/>
    /// wins — a Telemetry path or <see cref="NoneChoice"/>; a blank choice
    /// falls back to the built-in name table and then to no publish.
    /// </summary>
    public static bool TryResolve(string? modeName, string? choice, [NotNullWhen(true)] out string? propertyName)
    {
        // Whitespace-only counts as blank and falls back to the built-in table by mode name.
        if (string.IsNullOrWhiteSpace(choice))
        {
            return TryGetTelemetryProperty(modeName, out propertyName);
        }

        // The None check is ordinal and case-sensitive, so "none" is taken as a property path
        // override.
        if (string.Equals(choice, NoneChoice, StringComparison.Ordinal))
        {
            propertyName = string.Empty;
            return false; // explicit none: publish nothing.
        }

        // An override is returned as given, neither trimmed nor checked against
        // LinkableProperties.
        propertyName = choice; // explicit override
        return true;
    }

    /// <summary>
    /// The per-mode choice at (<paramref name="encoderIndex"/>, <paramref name="modeIndex"/>);
    /// null — use the built-in table — when unset or out of range.
    /// </summary>
    public static string? ChoiceAt(
        IReadOnlyList<IReadOnlyList<string?>>? choices, int encoderIndex, int modeIndex)
    {
        if (choices is null || (uint)encoderIndex >= (uint)choices.Count)
        {
            return null;
        }

        var modes = choices[encoderIndex];
        return (uint)modeIndex < (uint)modes.Count ? modes[modeIndex] : null;
    }

    /// <summary>
    /// The built-in mode catalog (name → numeric Telemetry property),
    /// e.g. "MAP" → Telemetry.EngineMap.
    /// </summary>
    private static readonly FrozenDictionary<string, string> PropertyByModeName =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["BB"] = "Telemetry.BrakeBias",
            ["BIAS"] = "Telemetry.BrakeBias",
            ["BRAKE BIAS"] = "Telemetry.BrakeBias",
            ["TC"] = "Telemetry.TractionControlLevel",
            ["TC1"] = "Telemetry.TractionControlLevel",
            ["TC2"] = "Telemetry.TractionControlLevel2",
            ["TC3"] = "Telemetry.TractionControlLevel3",
            ["ABS"] = "Telemetry.AbsLevel",
            ["MAP"] = "Telemetry.EngineMap",
            ["ENG"] = "Telemetry.EngineMap", // accepted spelling
            ["ENGINE MAP"] = "Telemetry.EngineMap",
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every Telemetry property the built-in mode catalog links to.
    /// </summary>
    public static IReadOnlyList<string> LinkableProperties { get; } =
    [
        "Telemetry.BrakeBias",
        "Telemetry.TractionControlLevel",
        "Telemetry.TractionControlLevel2",
        "Telemetry.TractionControlLevel3",
        "Telemetry.AbsLevel",
        "Telemetry.EngineMap",
    ];

    /// <summary>
    /// Resolves a mode name (trimmed, case-insensitive) to its publish property;
    /// false for a nameless or unknown mode (the caller publishes nothing).
    /// </summary>
    public static bool TryGetTelemetryProperty(string? modeName, [NotNullWhen(true)] out string? propertyName)
    {
        if (string.IsNullOrWhiteSpace(modeName))
        {
            propertyName = string.Empty;
            return false;
        }

        // Only the name is trimmed, so inner spacing has to match exactly, as in "BRAKE BIAS".
        return PropertyByModeName.TryGetValue(modeName.Trim(), out propertyName);
    }
}
