using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Logs the <i>changes</i> in the race flags a sim reports, together with the game phase and yellow-flag state.
/// At most one line is written per interval; changes that arrive in between are coalesced and their number is
/// reported with the next line.
/// </summary>
internal sealed class RaceFlagChangeLog
{
    private const long MinIntervalMs = 1000;

    private string? _lastFlags;
    private byte _lastGamePhase;
    private sbyte _lastYellowFlagState;
    private bool _pending;
    private bool _hasLogged;
    private long _lastLoggedAtMs;
    private int _skipped;

    /// <summary>Records the decoded flags; logs a pending change at most once per interval.</summary>
    public void Observe(ILoggerAdapter logger, string simId, TelemetryData data, byte gamePhase, sbyte yellowFlagState)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(data);

        var flags = DescribeRaised(data);

        // Any change in the flag text, game phase or yellow state marks a pending line; a change
        // that replaces an earlier pending one is counted as skipped.
        if (!string.Equals(flags, _lastFlags, StringComparison.Ordinal)
            || gamePhase != _lastGamePhase
            || yellowFlagState != _lastYellowFlagState)
        {
            if (_pending) _skipped++;
            _lastFlags = flags;
            _lastGamePhase = gamePhase;
            _lastYellowFlagState = yellowFlagState;
            _pending = true;
        }

        long now = Environment.TickCount64;

        // The first change is logged at once; after that, pending changes wait until at least 1000
        // ms have passed since the last line.
        if (!_pending || (_hasLogged && now - _lastLoggedAtMs < MinIntervalMs))
            return;

        // Only the latest state is written, and the intermediate changes appear only as a count.
        logger.LogInformation(
            "{SimId} race flags: {Flags} (game phase {GamePhase}, yellow flag state {YellowFlagState}; {Skipped} change(s) not logged)",
            simId ?? string.Empty, flags, gamePhase, yellowFlagState, _skipped);

        _hasLogged = true;
        _lastLoggedAtMs = now;
        _pending = false;
        _skipped = 0;
    }

    private static string DescribeRaised(TelemetryData data)
    {
        var raised = new List<string>();
        foreach (var type in FlagVisualCatalog.PriorityOrder)
        {
            if (FlagVisualCatalogTelemetry.IsActive(type, data))
                raised.Add(FlagVisualCatalog.Get(type).Name);
        }

        // Flags are listed in catalog priority order, so the same set of flags always gives the
        // same string.
        return raised.Count == 0 ? "none" : string.Join(',', raised);
    }
}
