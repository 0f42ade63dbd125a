/*
 * Estimates the fuel needed to reach the end of a race and how it compares with the fuel on board.
 * Compute counts the laps left, using time remaining for a timed race or the lap count otherwise.
 * It multiplies those laps by per-lap usage, adds the reserve, and derives from that the fuel to
 * add, pit stops, surplus or shortfall, and a low-fuel flag.
 */
using System;

namespace SimOs.Core.GameTelemetry.Fuel;

internal readonly record struct FuelTargetInputs
{
    public bool IsTimedRace { get; init; }

    public int TotalLaps { get; init; }

    public int CurrentLap { get; init; }

    public float CurrentLapFraction { get; init; }

    public TimeSpan TimeRemaining { get; init; }

    public TimeSpan AvgLapTime { get; init; }

    public float PerLapUsage { get; init; }

    public float Reserve { get; init; }

    public float CurrentFuel { get; init; }

    public float FuelCapacity { get; init; }

    public int FuelMult { get; init; }

    public bool ExtraLapLikely { get; init; }
}

internal readonly record struct FuelTargetResult
{
    public int LapsRemaining { get; init; }

    public float FuelNeeded { get; init; }

    public float FuelToAdd { get; init; }

    public int PitStopsNeeded { get; init; }

    public float FuelDelta { get; init; }

    public bool LowFuel { get; init; }

    public bool Unlimited { get; init; }
}

internal static class FuelTarget
{
    public static FuelTargetResult Compute(FuelTargetInputs i)
    {
        // A zero FuelMult returns a result flagged Unlimited, with every other field left at zero.
        if (i.FuelMult == 0)
        {
            return new FuelTargetResult { Unlimited = true };
        }
        // Without positive per-lap usage nothing can be projected, so every field is zero and
        // Unlimited is false.
        if (i.PerLapUsage <= 0f)
        {
            return default;
        }

        var laps = i.IsTimedRace ? TimedLapsRemaining(i) : LapLimitedLapsRemaining(i);
        // Example: 5.75 laps at 2 per lap plus a reserve of 1 needs 12.5. With 10 on board, toAdd
        // is 2.5, delta is -2.5 and LowFuel is true.
        var needed = (laps * i.PerLapUsage) + i.Reserve;
        var toAdd = MathF.Max(0f, needed - i.CurrentFuel);
        // Each stop can add at most one full tank, so 2.5 to add with a capacity of 60 gives one
        // stop. A capacity of zero or less gives zero stops.
        var pitStops = i.FuelCapacity > 0f && toAdd > 0f ? (int)MathF.Ceiling(toAdd / i.FuelCapacity) : 0;
        var delta = i.CurrentFuel - needed;

        return new FuelTargetResult
        {
            LapsRemaining = (int)MathF.Ceiling(laps),
            FuelNeeded = needed,
            FuelToAdd = toAdd,
            PitStopsNeeded = pitStops,
            FuelDelta = delta,
            LowFuel = delta < 0f,
        };
    }

    private static float LapLimitedLapsRemaining(FuelTargetInputs i)
    {
        // Example: TotalLaps 20, CurrentLap 15 and fraction 0.25 give 5 + 0.75 = 5.75. The
        // result's LapsRemaining rounds this up to 6.
        var fullLeft = Math.Max(0, i.TotalLaps - i.CurrentLap);
        var partial = 1f - Math.Clamp(i.CurrentLapFraction, 0f, 1f);
        return fullLeft + partial;
    }

    private static float TimedLapsRemaining(FuelTargetInputs i)
    {
        if (i.AvgLapTime <= TimeSpan.Zero)
        {
            return 0f;
        }
        // Rounded up to whole laps: 600 s left at a 90 s average is 6.67, giving 7, or 8 when
        // ExtraLapLikely is set.
        var laps = (int)Math.Ceiling(i.TimeRemaining.TotalSeconds / i.AvgLapTime.TotalSeconds);
        if (i.ExtraLapLikely)
        {
            laps++;
        }
        return Math.Max(0, laps);
    }
}
