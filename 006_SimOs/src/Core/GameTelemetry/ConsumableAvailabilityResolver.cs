/*
 * Classifies a consumable from its level at each lap. Three consecutive drops beyond noiseEpsilon
 * mark it Constrained, and three consecutive laps without such a drop mark it Unlimited. Any
 * change beyond noiseEpsilon sets the usage flag. Reset returns to Unknown.
 */
using System;

namespace SimOs.Core.GameTelemetry;

internal sealed class ConsumableAvailabilityResolver
{
    private const int DwellLaps = 3;

    private readonly float noiseEpsilon;
    private bool hasBaseline;
    private float previousLevel;
    private int depletingRun;
    private int nonDecreasingRun;
    private ConsumableConstraint constraint;
    private bool reportsUsage;

    public ConsumableAvailabilityResolver(float noiseEpsilon)
    {
        this.noiseEpsilon = noiseEpsilon;
    }

    public void OnLap(float level, bool confounded)
    {
        // Confounded laps only move the reference level, so the next delta skips this lap's
        // change.
        if (confounded)
        {
            if (hasBaseline)
                previousLevel = level;
            return;
        }

        if (!hasBaseline)
        {
            hasBaseline = true;
            previousLevel = level;
            return;
        }

        // A positive delta means the level fell: 50 then 48 with epsilon 0.5 gives 2, a depleting
        // lap.
        float delta = previousLevel - level;
        previousLevel = level;

        if (Math.Abs(delta) > noiseEpsilon)
            reportsUsage = true;

        if (delta > noiseEpsilon)
        {
            depletingRun++;
            nonDecreasingRun = 0;

            if (depletingRun >= DwellLaps)
                constraint = ConsumableConstraint.Constrained;
        }
        else
        {
            // Rises and changes within epsilon both land here.
            nonDecreasingRun++;
            depletingRun = 0;

            if (nonDecreasingRun >= DwellLaps)
                constraint = ConsumableConstraint.Unlimited;
        }
    }

    public ConsumableAvailability Resolve() => new(constraint, reportsUsage);

    public void Reset()
    {
        hasBaseline = false;
        previousLevel = 0f;
        depletingRun = 0;
        nonDecreasingRun = 0;
        constraint = ConsumableConstraint.Unknown;
        reportsUsage = false;
    }
}
