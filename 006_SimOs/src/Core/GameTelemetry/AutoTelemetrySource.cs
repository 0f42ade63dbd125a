using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SimOs.Core.GameTelemetry.Detection;
using SimOs.Resources.Strings;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Support for the "Auto" telemetry source: which supported games take part in
/// automatic detection and how the selector names the one currently resolved.
/// </summary>
public static class AutoTelemetrySource
{
    /// <summary>How often the watcher re-checks which game is running. Deliberately coarse: detection resolves a session start or end, not individual physics frames.</summary>
    public static TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The supported games eligible for automatic detection, in registry
    /// order. The three non-guessable sources stay manual-only by design.
    /// </summary>
    public static IReadOnlyList<string> CandidateGameKeys { get; } =
    [
        .. GameDefinition.All
            .Select(game => game.GameKey)
            .Where(key => key is not ("Auto" or "None" or "Debug"))
    ];

    /// <summary>
    /// The game key a session's selection resolves to: manual selections name
    /// themselves, "Auto" resolves to the detected game (nothing detected,
    /// <paramref name="autoGameKey"/> is null, leaves the session waiting).
    /// </summary>
    public static string? ResolveGameKey(string? selectedApi, string? autoGameKey) =>
        selectedApi == "Auto" ? autoGameKey : selectedApi;

    /// <summary>
    /// The selector row naming what automatic detection currently picked:
    /// "Auto (ACC)" when a game is running, plain "Auto" while waiting for one.
    /// </summary>
    public static string FormatLabel(string? autoGameKey) => autoGameKey == null
        ? SettingsStrings.Telemetry_Source_AutoWaiting
        : string.Format(
            CultureInfo.CurrentCulture,
            SettingsStrings.Telemetry_Source_AutoFormat,
            GameDefinition.GetByKey(autoGameKey)?.DisplayName ?? autoGameKey);
}
