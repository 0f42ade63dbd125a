using System;
using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Consumables;

/// <summary>
/// Weight (0-1) of a finished lap for the per-lap usage estimates, derived
/// from <see cref="LapQualityTracker"/>'s verdict: full weight when there is
/// no verdict, none for a pit lap, otherwise the lap's fuel weight.
/// </summary>
internal static class ConsumableLapWeight
{
    /// <summary>Weight below which a lap counts as "confounded" and is
    /// reported to the availability resolvers as anomalous.</summary>
    public const float ConfoundedBelow = 0.5f;

    /// <summary>
    /// A missing verdict counts fully. A pit lap always weighs 0, and any other lap uses its fuel
    /// weight as is.
    /// </summary>
    public static float Of(LapQualityInfo? quality)
    {
        if (quality is not { } q)
        {
            return 1f;
        }

        // A pit lap's level change comes from the stop, not from driving.
        if (q.Reasons.HasFlag(LapInvalidReason.PitLap))
        {
            return 0f;
        }

        return q.FuelWeight;
    }
}

/// <summary>
/// Rolling, weighted per-lap usage estimate shared by every consumable.
/// </summary>
internal sealed class RollingPerLapEstimator
{
    private readonly float[] _samples;
    private readonly float[] _weights;
    private readonly float _maxValidDelta;
    private int _index;
    private int _count;

    /// <summary>
    /// The window must be at least 1, since the modulo and arrays depend on its length.
    /// </summary>
    public RollingPerLapEstimator(int window = 8, float maxValidDelta = float.MaxValue)
    {
        _samples = new float[window];
        _weights = new float[window];
        _maxValidDelta = maxValidDelta;
    }

    public int Count => _count;

    /// <summary>Weighted mean of the samples in the rolling window.</summary>
    public float Mean { get; private set; }

    /// <summary>
    /// Adds one lap's usage sample. <paramref name="weight"/> (0-1) sets how
    /// strongly the sample pulls on <see cref="Mean"/>. Non-positive deltas,
    /// deltas above the configured maximum and non-positive weights are
    /// ignored.
    /// </summary>
    public void Add(float perLapDelta, float weight = 1f)
    {
        // A zero or rising level, an implausibly large drop, or a zero-weight lap never enters the
        // window. Mean keeps its last value.
        if (perLapDelta <= 0f || perLapDelta > _maxValidDelta || weight <= 0f)
        {
            return;
        }

        _samples[_index] = perLapDelta;
        // Weights above 1 are capped so one sample can't outweigh a full lap.
        _weights[_index] = Math.Min(weight, 1f);
        _index = (_index + 1) % _samples.Length;
        if (_count < _samples.Length)
        {
            _count++;
        }

        var sum = 0f;
        var totalWeight = 0f;
        // Iterating over the first _count slots is correct even after wrap-around. Once full,
        // _count equals the length and covers every slot.
        for (var i = 0; i < _count; i++)
        {
            sum += _weights[i] * _samples[i];
            totalWeight += _weights[i];
        }

        // totalWeight is positive because an accepted sample has weight > 0. For example, 0.10 at
        // weight 1 and 0.20 at weight 0.5 give 0.20/1.5 ≈ 0.133.
        Mean = sum / totalWeight;
    }

    public void Reset()
    {
        _index = 0;
        _count = 0;
        Mean = 0f;
        Array.Clear(_samples);
        Array.Clear(_weights);
    }
}

/// <summary>
/// Virtual Energy level tracked as a per-lap consumable.
///
/// A lap where Virtual Energy rose rather than fell on net is not credited as
/// usage. Note this is a NET per-lap measurement (first vs last frame).
/// </summary>
internal sealed class VirtualEnergyConsumable : IConsumable
{
    private readonly RollingPerLapEstimator _perLap = new(maxValidDelta: float.MaxValue);
    private float _lapStartLevel = -1f;

    public float Level { get; private set; }

    public float PerLapUsage => _perLap.Mean;

    /// <summary>
    /// With no accepted samples, remaining laps reads 0, not infinity. For example, a level of 0.6
    /// at 0.15 per lap gives 4.
    /// </summary>
    public float RemainingLaps => PerLapUsage <= 0f ? 0f : Level / PerLapUsage;

    public void UpdateFrame(float virtualEnergy)
    {
        Level = virtualEnergy;
        // The first frame after a reset seeds the lap start. A lap that ends before any frame adds
        // nothing.
        if (_lapStartLevel < 0f)
        {
            _lapStartLevel = virtualEnergy;
        }
    }

    public void OnLapComplete(float weight = 1f)
    {
        if (_lapStartLevel >= 0f)
        {
            // A lap where Virtual Energy rose gives a non-positive delta,
            // which the estimator ignores.
            _perLap.Add(_lapStartLevel - Level, weight);
        }

        // The start always moves to the current level, even when the sample was rejected, so the
        // next lap measures only itself.
        _lapStartLevel = Level;
    }

    public void Reset()
    {
        _perLap.Reset();
        _lapStartLevel = -1f;
        Level = 0f;
    }
}

/// <summary>
/// ERS battery level tracked as a per-lap consumable, along with the current
/// deploy state.
/// </summary>
internal sealed class EnergyConsumable : IConsumable
{
    private readonly RollingPerLapEstimator _perLap = new(maxValidDelta: float.MaxValue);
    private float _lapStartLevel = -1f;

    public float Level { get; private set; }

    public float PerLapUsage => _perLap.Mean;

    public float RemainingLaps => PerLapUsage <= 0f ? 0f : Level / PerLapUsage;

    public int DeployState { get; private set; }

    public void UpdateFrame(float batteryFraction, int deployState)
    {
        Level = batteryFraction;
        DeployState = deployState;
        if (_lapStartLevel < 0f)
        {
            _lapStartLevel = batteryFraction;
        }
    }

    public void OnLapComplete(float weight = 1f)
    {
        if (_lapStartLevel >= 0f)
        {
            _perLap.Add(_lapStartLevel - Level, weight);
        }

        _lapStartLevel = Level;
    }

    public void Reset()
    {
        _perLap.Reset();
        _lapStartLevel = -1f;
        Level = 0f;
        DeployState = 0;
    }
}

/// <summary>
/// Tire life tracked as the most worn of the four tires. When all four read
/// 0 the telemetry carries no tire data and life reads as full.
/// </summary>
internal sealed class TireConsumable : IConsumable
{
    /// <summary>
    /// The 0.5 cap rejects a single-lap drop of more than half tire life as implausible.
    /// </summary>
    private readonly RollingPerLapEstimator _wearPerLap = new(maxValidDelta: 0.5f);
    private float _lapStartLevel = -1f;
    private int _tireMult = 1;

    public float Level { get; private set; } = 1f;

    public float PerLapUsage => _wearPerLap.Mean;

    /// <summary>
    /// A tire multiplier of 0 or below gives 0 remaining laps rather than a figure.
    /// </summary>
    public float RemainingLaps => (_tireMult <= 0 || PerLapUsage <= 0f) ? 0f : Level / PerLapUsage;

    public bool Unlimited => _tireMult == 0;

    public void UpdateFrame(float frontLeftLife, float frontRightLife, float rearLeftLife, float rearRightLife, int tireMult)
    {
        var minLife = MathF.Min(MathF.Min(frontLeftLife, frontRightLife), MathF.Min(rearLeftLife, rearRightLife));
        var maxLife = MathF.Max(MathF.Max(frontLeftLife, frontRightLife), MathF.Max(rearLeftLife, rearRightLife));

        // All four at exactly 0 means no tire data, so life reads as full. Otherwise the most worn
        // tire sets the level. For example, 0.92, 0.88, 0.95 and 0.90 give 0.88.
        Level = maxLife == 0f ? 1f : minLife;
        _tireMult = tireMult;

        if (_lapStartLevel < 0f)
        {
            _lapStartLevel = Level;
        }
    }

    public void OnLapComplete(float weight = 1f)
    {
        if (_lapStartLevel >= 0f)
        {
            // A lap where tire life rises (a tire change) gives a
            // non-positive delta, which the estimator ignores.
            _wearPerLap.Add(_lapStartLevel - Level, weight);
        }

        _lapStartLevel = Level;
    }

    public void Reset()
    {
        _wearPerLap.Reset();
        _lapStartLevel = -1f;
        Level = 1f;
        _tireMult = 1;
    }
}
