using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Models;

namespace SimOs.Core.Led.Effects.Rendering;

/// <summary>
/// How an effect participates in the engine's two-layer mix
/// (<see cref="SimOs.Core.Led.Effects.ILedEffect.Blend"/>).
/// </summary>
/// <param name="Blend">
/// False (<see cref="Replace"/>, the default): the effect owns every LED it touches.
/// True: the effect is non-opaque — segments mix with the next-more-general rule's
/// straight-alpha color by <paramref name="Alpha"/> (rule-level opacity), or, when
/// <paramref name="IntrinsicAlpha"/> is set, per LED by its own authored alpha with
/// <paramref name="Alpha"/> as a global scale.
/// </param>
public readonly record struct BlendInfo(bool Blend, float Alpha, float[]? IntrinsicAlpha = null)
{
    /// <summary>
    /// The default; the effect's touched LEDs fully replace what lies beneath.
    /// </summary>
    public static BlendInfo Replace => new(false, 1f);
    /// <summary>
    /// Blends at full strength, so an untouched LED still shows the rule underneath.
    /// </summary>
    public static BlendInfo BlendFull => new(true, 1f);
    /// <summary>
    /// Alpha 0 keeps the effect from showing at all while still marking it as blending.
    /// </summary>
    public static BlendInfo BlendAt(float alpha) => new(true, alpha);
    /// <summary>Per-LED authored alpha: the rule opacity, an optional
    /// whole-rule fade envelope, and this multiply per LED — over the lower
    /// rules' mix underneath (never a step). <c>intrinsicAlpha</c> ownership:
    /// RuleMixer.</summary>
    public static BlendInfo BlendPerLed(float[] intrinsicAlpha) => new(true, 1f, intrinsicAlpha);
}

/// <summary>
/// Everything an effect renderer needs for one LED map, common to runtime and
/// preview. Output only — owns no data dependencies beyond existing core types.
/// </summary>
public sealed class EffectRenderContext
{
    public required LedMap Map { get; init; }
    public required RuleTarget Target { get; init; }
    public required TelemetryData Telemetry { get; init; }
    /// <summary>
    /// Optional; may be null alongside Registry.
    /// </summary>
    public PropertyBag? Bag { get; init; }
    public PropertyRegistry? Registry { get; init; }
    /// <summary>Elapsed time in the engine's animation window. Its origin is
    /// engine-owned; HoldForMs restarts animations on LED-data bumps.</summary>
    public TimeSpan TimeDelta { get; init; }
    /// <summary>
    /// Set only at initialisation; the renderers shown here do not read it.
    /// </summary>
    public bool UseEffectTime { get; init; }
    /// <summary>
    /// Rendering-semantics seam: color resolution, per-LED
    /// alpha, onset offsets, and solid-channel identity come from authoring
    /// data, never the raw color map. Null (tests / no authoring) = raw.
    /// </summary>
    public LedRenderAuthoring? Authoring { get; init; }
    /// <summary>
    /// Dashboard-issued presentation override: when set it wins
    /// over telemetry flag evaluation, so FlagColorMap/FlagPopup renderers
    /// present the dashboard's on-screen flag verbatim. Null = telemetry
    /// driven (runtime preview, emulator without a dashboard client).
    /// </summary>
    public FlagType? PresentedFlag { get; init; }
}
