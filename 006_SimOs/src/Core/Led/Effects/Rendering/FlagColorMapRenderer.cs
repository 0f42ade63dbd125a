using SimOs.Core.Dashboard.Flags;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects.Rendering;

internal static class FlagColorMapRenderer
{
    /// <summary>The active on-screen flag, or null when no flag is active.
    /// Precedence is delegated to FlagVisualCatalogTelemetry.ResolveActive — the
    /// single shared resolver dashboard LED emitters also use — so LED output and
    /// the flag image the dashboard draws always agree on which flag wins.
    /// Name equals the SimHub session flag name.</summary>
    public static string? ResolveActiveFlagName(TelemetryData telemetry)
    {
        // Returns null when telemetry reports no flag, which lets the idle colour apply.
        var active = FlagVisualCatalogTelemetry.ResolveActive(telemetry);
        return (active != FlagType.None) ? FlagVisualCatalog.Get(active).Name : null;
    }

    /// <summary>Catalog flag type → its flag-map/presentation key (e.g. "yellow_3").</summary>
    public static string? NameOf(FlagType flag)
        => (flag != FlagType.None) ? FlagVisualCatalog.Get(flag).Name : null;

    /// <summary>
    /// Presented flag: the dashboard override when set (authoritative, already
    /// visual-precedence-resolved), telemetry evaluation otherwise.
    /// </summary>
    public static string? ResolveFlagName(EffectRenderContext ctx)
        => ctx.PresentedFlag is { } presented
            ? NameOf(presented)
            : ResolveActiveFlagName(ctx.Telemetry);

    /// <summary>
    /// while_flag fade bloom gating: the reference button
    /// LEDs reach their 50% onset exactly at t=0, so onset-aligned presentations
    /// start the early-cycle-fade gate one PULSE half-period earlier (not 0).
    /// Zero for static atoms and authored pulse rules (their phase
    /// durations carry the onset).
    /// </summary>
    public static TimeSpan OnsetEffectTime(FlagColorMapEffect effect, string flag, LedRenderAuthoring? authoring)
    {
        // Only a pulse presentation has an onset shift; authored pulse phases already carry it.
        if (ResolvePresentation(effect, flag)?.Effect is not PulseEffect pulse
            || PulseRenderer.UsesAuthoredPhases(authoring))
            return TimeSpan.Zero;
        // Half the pulse period, so a 1000 ms pulse moves the gate 500 ms earlier.
        return TimeSpan.FromMilliseconds(pulse.PeriodMs / 2.0);
    }

    /// <summary>The LED presentation authored for the named flag, or null when
    /// this map presents a plain static color for it (or no flag is active).</summary>
    public static FlagPresentation? ResolvePresentation(FlagColorMapEffect effect, string? flag)
    {
        var presentations = effect.FlagPresentations;
        // No presentations or no active flag means a static colour or nothing.
        if (presentations is null || presentations.Count == 0 || flag is null)
            return null;
        return presentations.TryGetValue(flag, out var presentation) ? presentation : null;
    }

    public static BlendInfo Render(
        FlagColorMapEffect effect, EffectRenderContext ctx, RgbColor[] buffer, bool[] touched)
    {
        var color = ResolveFlagColor(effect, ResolveFlagName(ctx));
        // Neither a flag colour nor a non-black idle colour: nothing is painted, and the rules
        // beneath show through.
        if (color is null) return BlendInfo.Replace;

        var c = color.Value;
        foreach (var (start, end) in TargetResolver.ResolveRenderRanges(ctx))
        {
            // Render ranges are inclusive, so the end index is painted too.
            for (var i = start; i <= end; i++)
            {
                if (i < 0 || i >= buffer.Length) continue;
                // Authored flag bindings: a painted member of an unbound
                // flag group yields and falls through (below idle color).
                var resolved = c;
                if (ctx.Authoring is null || ctx.Authoring.TryResolveColor(i, c, out resolved))
                {
                    buffer[i] = resolved;
                    touched[i] = true;
                }
            }
        }
        return BlendInfo.Replace;
    }

    private static RgbColor? ResolveFlagColor(FlagColorMapEffect effect, string? active)
    {
        // A flag name with no colour entry falls back to the idle colour, just as having no flag
        // does.
        if (active is not null && effect.FlagColors.TryGetValue(active, out var c))
            return c;

        // Idle (no flag behind the probe): the authored idle color. A fully-zero
        // idle is a genuine "leave untouched" default.
        var idle = effect.IdleColor;
        // Idle black means untouched, so a rule with black idle never paints while no mapped flag
        // is active.
        return (idle.R, idle.G, idle.B) == (0, 0, 0) ? null : idle;
    }
}
