using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SimOs.Shared.Devices;

/// <summary>
/// Declarative, presentation-ready representation of <see cref="StatusRequest.IoHealth"/>.
/// The wire report remains authoritative; this value expands its fixed port/ADC buffers so
/// the presentation layer and settings window do not index firmware diagnostics independently.
/// </summary>
public sealed record IoHealthReport
{
    public IoHealthReport(
        ushort recoveryCount,
        byte lastRecoveryStatus,
        byte secondsSinceRecovery,
        byte interruptMask,
        IReadOnlyList<byte> ports,
        IReadOnlyList<ushort> adcChannels,
        byte adcActiveMask,
        byte adcScaleShift,
        IReadOnlyList<AnalogButtonHealth>? analogButtons = null,
        IReadOnlyList<ClutchStopHealth>? clutchStops = null)
    {
        RecoveryCount = recoveryCount;
        LastRecoveryStatus = lastRecoveryStatus;
        SecondsSinceRecovery = secondsSinceRecovery;
        InterruptMask = interruptMask;
        Ports = ports;
        AdcChannels = adcChannels;
        AdcActiveMask = adcActiveMask;
        AdcScaleShift = adcScaleShift;
        // Null lists become empty arrays, so AnalogButtons and ClutchStops are never null and
        // Count is always safe to read.
        AnalogButtons = analogButtons ?? Array.Empty<AnalogButtonHealth>();
        ClutchStops = clutchStops ?? Array.Empty<ClutchStopHealth>();
    }

    public ushort RecoveryCount { get; }
    public byte LastRecoveryStatus { get; }
    public byte SecondsSinceRecovery { get; }
    public byte InterruptMask { get; }
    public IReadOnlyList<byte> Ports { get; }
    public IReadOnlyList<ushort> AdcChannels { get; }
    public byte AdcActiveMask { get; }
    public byte AdcScaleShift { get; }
    public IReadOnlyList<AnalogButtonHealth> AnalogButtons { get; }
    public IReadOnlyList<ClutchStopHealth> ClutchStops { get; }

    /// <summary>False when a bounded legacy/current status response omits input diagnostics.</summary>
    public bool HasInputDiagnostics => AdcScaleShift != 0;

    /// <summary>
    /// Returns null rather than throwing when the index is out of range or the report carries no
    /// input diagnostics, so callers can probe any profile slot safely.
    /// </summary>
    public AnalogButtonHealth? AnalogButton(int profileIndex)
        => HasInputDiagnostics && profileIndex >= 0 && profileIndex < AnalogButtons.Count
            ? AnalogButtons[profileIndex]
            : null;

    /// <summary>
    /// The same guard as AnalogButton: a zero scale shift hides every clutch stop even when the
    /// list has entries.
    /// </summary>
    public ClutchStopHealth? ClutchStop(int index)
        => HasInputDiagnostics && index >= 0 && index < ClutchStops.Count
            ? ClutchStops[index]
            : null;

    /// <summary>
    /// Compact processed-channel inventory with raw firmware indexes preserved. This is a
    /// discovery diagnostic, not a benchmark: active-high/low button meaning comes from the
    /// invertible profile fields and the input scanner's averaged, hysteresis-resolved events.
    /// </summary>
    public string DescribeActiveAdcChannels()
    {
        var active = new List<string>();
        for (var i = 0; i < AdcChannels.Count; i++)
        {
            // Bit i of the mask gates channel i, so only the first eight channels can ever be
            // reported; channels at index eight or above fall outside the byte mask and are
            // skipped.
            if ((AdcActiveMask & (1 << i)) != 0)
                active.Add(string.Create(CultureInfo.InvariantCulture, $"{i}={AdcChannels[i]}"));
        }

        // An empty channel list and an all-clear mask both yield "none active", never an empty
        // string.
        return active.Count == 0 ? "none active" : string.Join(" ", active);
    }
}
