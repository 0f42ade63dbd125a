/*
 * Maps each listed preset to a ready-made gradient, built once when the class is first used and
 * then frozen into a read-optimized dictionary that cannot be changed. Every entry runs
 * LeftToRight, lists its stops in ascending position from 0 to 1, and uses only fully opaque
 * colors. Rainbow has seven stops at roughly sixths, Ocean puts its middle stop at 0.4 instead of
 * 0.5, and the rest use three stops at 0, 0.5 and 1. The GradientDefinition values are the same
 * instances for every caller, and their properties are init-only, so a changed variant needs a
 * record with expression.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace SimOs.Core.Led.Gradient;

public static class GradientPresets
{
    /// <summary>
    /// The initializer assigns through the indexer, so a preset key listed twice keeps only its
    /// last entry instead of throwing. Reading All with the indexer throws KeyNotFoundException for
    /// a GradientPreset value that has no entry here, so use TryGetValue when the value comes from
    /// input. Each stop array is wrapped by AsImmutableArray without being copied, and no other
    /// code holds that array.
    /// </summary>
    public static readonly FrozenDictionary<GradientPreset, GradientDefinition> All =
        new Dictionary<GradientPreset, GradientDefinition>
        {
            [GradientPreset.Rainbow] = new()
            {
                Direction = GradientDirection.LeftToRight,
                Stops = ImmutableCollectionsMarshal.AsImmutableArray(
                [
                    new GradientStop(0.00, new ArgbColor(255, 255, 0, 0)),
                    new GradientStop(0.17, new ArgbColor(255, 255, 127, 0)),
                    new GradientStop(0.33, new ArgbColor(255, 255, 255, 0)),
                    new GradientStop(0.50, new ArgbColor(255, 0, 255, 0)),
                    new GradientStop(0.67, new ArgbColor(255, 0, 0, 255)),
                    new GradientStop(0.83, new ArgbColor(255, 75, 0, 130)),
                    new GradientStop(1.00, new ArgbColor(255, 148, 0, 211)),
                ]),
            },
            [GradientPreset.Fire] = new()
            {
                Direction = GradientDirection.LeftToRight,
                Stops = ImmutableCollectionsMarshal.AsImmutableArray(
                [
                    new GradientStop(0.0, new ArgbColor(255, 255, 200, 0)),
                    new GradientStop(0.5, new ArgbColor(255, 255, 80, 0)),
                    new GradientStop(1.0, new ArgbColor(255, 200, 0, 0)),
                ]),
            },
            [GradientPreset.Ice] = new()
            {
                Direction = GradientDirection.LeftToRight,
                Stops = ImmutableCollectionsMarshal.AsImmutableArray(
                [
                    new GradientStop(0.0, new ArgbColor(255, 200, 240, 255)),
                    new GradientStop(0.5, new ArgbColor(255, 80, 180, 240)),
                    new GradientStop(1.0, new ArgbColor(255, 0, 80, 200)),
                ]),
            },
            [GradientPreset.Sunrise] = new()
            {
                Direction = GradientDirection.LeftToRight,
                Stops = ImmutableCollectionsMarshal.AsImmutableArray(
                [
                    new GradientStop(0.0, new ArgbColor(255, 255, 100, 0)),
                    new GradientStop(0.5, new ArgbColor(255, 255, 160, 20)),
                    new GradientStop(1.0, new ArgbColor(255, 255, 220, 50)),
                ]),
            },
            [GradientPreset.PurpleHaze] = new()
            {
                Direction = GradientDirection.LeftToRight,
                Stops = ImmutableCollectionsMarshal.AsImmutableArray(
                [
                    new GradientStop(0.0, new ArgbColor(255, 180, 0, 255)),
                    new GradientStop(0.5, new ArgbColor(255, 220, 0, 180)),
                    new GradientStop(1.0, new ArgbColor(255, 255, 0, 100)),
                ]),
            },
            [GradientPreset.Forest] = new()
            {
                Direction = GradientDirection.LeftToRight,
                Stops = ImmutableCollectionsMarshal.AsImmutableArray(
                [
                    new GradientStop(0.0, new ArgbColor(255, 0, 180, 60)),
                    new GradientStop(0.5, new ArgbColor(255, 0, 130, 50)),
                    new GradientStop(1.0, new ArgbColor(255, 0, 80, 40)),
                ]),
            },
            [GradientPreset.Ocean] = new()
            {
                Direction = GradientDirection.LeftToRight,
                Stops = ImmutableCollectionsMarshal.AsImmutableArray(
                [
                    new GradientStop(0.0, new ArgbColor(255, 0, 200, 200)),
                    new GradientStop(0.4, new ArgbColor(255, 0, 120, 180)),
                    new GradientStop(1.0, new ArgbColor(255, 0, 40, 120)),
                ]),
            },
        }.ToFrozenDictionary();
}
