using System.Text.Json;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Devices.Persistence;

/// <summary>Device-scoped source and mode decoration for UltraLink encoder rings.</summary>
public sealed record UltraLinkLightingSettings
{
    /// <summary>True preserves existing ownership; false releases immediately and suppresses effects.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Revision counters let readers detect changes without comparing the lists.
    /// </summary>
    public long EnabledRevision { get; set; }
    public long AppearanceRevision { get; set; }
    /// <summary>
    /// Ordered by EncoderIndex, then ModePosition after a slot migration.
    /// </summary>
    public List<UltraLinkModeAppearance> Appearances { get; set; } = [];
}

/// <summary>Absent rings mean opaque off; present stops mean their explicitly transparent appearance.</summary>
public static class UltraLinkLightingDefaults
{
    /// <summary>A visibly distinct, deterministic solid cyan replacement.</summary>
    public static UltraLinkSegmentAppearance Active { get; } = UltraLinkSegmentAppearance.FromEffect(
        new SolidColorEffect { Color = new RgbColor(0, 160, 255) });
    /// <summary>
    /// Transparent rather than off, so the ring's underlying owner shows through when a mode is
    /// inactive.
    /// </summary>
    public static UltraLinkSegmentAppearance Inactive { get; } =
        UltraLinkSegmentAppearance.TransparentValue;
}

/// <summary>Serializable appearance for one ring and one encoder mode position.</summary>
public sealed record UltraLinkModeAppearance
{
    /// <summary>UltraLink Ring number 0..4 as exposed by LED capability.</summary>
    public required int EncoderIndex { get; init; }
    /// <summary>Encoder slot position 0..11.</summary>
    public required int ModePosition { get; init; }
    /// <summary>
    /// A default-constructed appearance is neither transparent nor has an effect, which
    /// TryGetSupportedEffect reports as unsupported.
    /// </summary>
    public UltraLinkSegmentAppearance Active { get; init; } = new();
    public UltraLinkSegmentAppearance Inactive { get; init; } = new();
}

/// <summary>Strict appearance invariant; Redline is never represented by Effect.</summary>
public sealed record UltraLinkSegmentAppearance
{
    public bool Transparent { get; init; }
    /// <summary>
    /// Stored as raw JSON so unknown or old effect shapes survive a load and save round trip.
    /// </summary>
    public JsonElement? Effect { get; init; }

    public static UltraLinkSegmentAppearance FromEffect(ILedEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // Only solid, and flash or pulse with a positive period, can be shown on one segment; a
        // zero period is rejected here rather than at render time.
        if (effect is not (SolidColorEffect or FlashEffect { PeriodMs: > 0 }
            or PulseEffect { PeriodMs: > 0 }))
        {
            throw new ArgumentException("The LED effect is not supported for one UltraLink segment.", nameof(effect));
        }

        return new UltraLinkSegmentAppearance
        {
            Effect = JsonSerializer.SerializeToElement(effect, LedProfileSerializerOptions.Default)
        };
    }

    public bool TryGetSupportedEffect(out ILedEffect? effect)
    {
        effect = null;
        // Transparent takes precedence over any stored effect.
        if (Transparent || !Effect.HasValue)
        {
            return false;
        }

        try
        {
            ILedEffect? candidate = JsonSerializer.Deserialize<ILedEffect>(Effect.Value,
                LedProfileSerializerOptions.Default);
            // The same whitelist as FromEffect, so hand-edited or old JSON cannot smuggle in other
            // effects.
            if (candidate is SolidColorEffect or FlashEffect { PeriodMs: > 0 }
                or PulseEffect { PeriodMs: > 0 })
            {
                effect = candidate;
                return true;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or
            OverflowException or NotSupportedException)
        {
            // Invalid old element degrades to transparent during normal bounded owner resolution.
        }

        return false;
    }

    /// <summary>Clone the mutable JSON payload for a deep three-state appearance copy/force run.</summary>
    public UltraLinkSegmentAppearance CopyPayload() => this with
    {
        Effect = Effect?.Clone()
    };

    /// <summary>
    /// One shared instance; records are immutable through init so sharing is harmless.
    /// </summary>
    public static UltraLinkSegmentAppearance TransparentValue { get; } = new() { Transparent = true };
}
