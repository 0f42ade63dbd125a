/*
 * Turns the LED colours sampled in a region into a linear gradient brush whose axis follows the
 * direction in which colour changes most. Sample positions are first mapped into pixel space. Each
 * colour channel is then regressed against position, and the slopes are combined to choose that
 * axis. Finally the samples are projected onto the axis to place the gradient stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SimOs.Core.Visualizer.Models;

namespace SimOs.Core.Visualizer.Shapes;

/// <summary>
/// Builds a directional gradient brush from a region's sampled LED colours.
/// </summary>
internal static class RegionLedGradient
{
    public static LinearGradientBrush? Create(
        IReadOnlyList<RegionLedSample> samples,
        RegionBounds bounds,
        double imageWidth,
        double imageHeight)
    {
        var sampleCount = samples.Count;
        // Returns null for fewer than two samples or an empty image, and later for flat colour or
        // zero spread along the chosen axis. Callers must handle the no-brush case.
        if (sampleCount < 2 || imageWidth <= 0 || imageHeight <= 0)
            return null;

        var positions = new Point[sampleCount];
        var meanX = 0d;
        var meanY = 0d;
        var meanRed = 0d;
        var meanGreen = 0d;
        var meanBlue = 0d;

        for (var index = 0; index < sampleCount; index++)
        {
            var sample = samples[index];
            // Shifts normalised coordinates to the region's origin and scales them to pixels. Both
            // the stops and the absolute brush points are measured in these pixel units.
            positions[index] = new Point(
                (sample.NormalizedX - bounds.X) * imageWidth,
                (sample.NormalizedY - bounds.Y) * imageHeight);
            meanX += positions[index].X;
            meanY += positions[index].Y;
            meanRed += sample.Color.R;
            meanGreen += sample.Color.G;
            meanBlue += sample.Color.B;
        }

        meanX /= sampleCount;
        meanY /= sampleCount;
        meanRed /= sampleCount;
        meanGreen /= sampleCount;
        meanBlue /= sampleCount;

        var varianceX = 0d;
        var covariance = 0d;
        var varianceY = 0d;
        var redX = 0d;
        var redY = 0d;
        var greenX = 0d;
        var greenY = 0d;
        var blueX = 0d;
        var blueY = 0d;

        // Builds the position covariance matrix and, for each channel, its covariance with x and
        // with y.
        for (var index = 0; index < sampleCount; index++)
        {
            var x = positions[index].X - meanX;
            var y = positions[index].Y - meanY;
            varianceX += x * x;
            covariance += x * y;
            varianceY += y * y;

            var color = samples[index].Color;
            redX += x * (color.R - meanRed);
            redY += y * (color.R - meanRed);
            greenX += x * (color.G - meanGreen);
            greenY += y * (color.G - meanGreen);
            blueX += x * (color.B - meanBlue);
            blueY += y * (color.B - meanBlue);
        }

        var determinant = varianceX * varianceY - covariance * covariance;
        // Collinear samples make the determinant zero; any two samples always do. In that case the
        // raw covariances are kept, which still point the right way. Example: red at (0,0) and
        // blue at (10,0) give red (-1275,0) and blue (1275,0).
        if (determinant > 1e-6 * (varianceX * varianceY + 1e-9))
        {
            (redX, redY) = Solve(varianceX, covariance, varianceY, determinant, redX, redY);
            (greenX, greenY) = Solve(varianceX, covariance, varianceY, determinant, greenX, greenY);
            (blueX, blueY) = Solve(varianceX, covariance, varianceY, determinant, blueX, blueY);
        }

        // Sums the per-channel slope vectors into a 2x2 tensor; its dominant eigenvector is the
        // direction of strongest colour change.
        var directionA = redX * redX + greenX * greenX + blueX * blueX;
        var directionB = redX * redY + greenX * greenY + blueX * blueY;
        var directionC = redY * redY + greenY * greenY + blueY * blueY;
        if (directionA + directionC <= 1e-9)
            return null;

        // Angle of that eigenvector. In the example, A=2·1275², B=C=0, so the angle is 0 and the
        // axis is (1,0).
        var angle = 0.5 * Math.Atan2(2 * directionB, directionA - directionC);
        var directionX = Math.Cos(angle);
        var directionY = Math.Sin(angle);
        var projections = new (double Position, Color Color)[sampleCount];
        var minimumProjection = double.MaxValue;
        var maximumProjection = double.MinValue;

        for (var index = 0; index < sampleCount; index++)
        {
            var projection = (positions[index].X - meanX) * directionX +
                (positions[index].Y - meanY) * directionY;
            projections[index] = (projection, samples[index].Color);
            minimumProjection = Math.Min(minimumProjection, projection);
            maximumProjection = Math.Max(maximumProjection, projection);
        }

        // In the example the projections are -5 and 5, so the span is 10, red sits at offset 0 and
        // blue at offset 1.
        var span = maximumProjection - minimumProjection;
        if (span <= 1e-6)
            return null;

        var stops = new GradientStopCollection(sampleCount);
        // Sorting keeps the stop offsets ascending, whatever sign the axis direction has.
        foreach (var projection in projections.OrderBy(static entry => entry.Position))
        {
            stops.Add(new GradientStop(
                projection.Color,
                (projection.Position - minimumProjection) / span));
        }

        // Absolute mapping places the ends at the extreme projections along the line through the
        // mean, giving (0,0) to (10,0) in the example.
        var brush = new LinearGradientBrush(stops)
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(
                meanX + directionX * minimumProjection,
                meanY + directionY * minimumProjection),
            EndPoint = new Point(
                meanX + directionX * maximumProjection,
                meanY + directionY * maximumProjection)
        };
        return brush;
    }

    /// <summary>
    /// Multiplies (x,y) by the inverse of the symmetric matrix [[xx,xy],[xy,yy]]. It depends on the
    /// caller having checked that the determinant is clearly non-zero.
    /// </summary>
    private static (double X, double Y) Solve(
        double xx,
        double xy,
        double yy,
        double determinant,
        double x,
        double y)
    {
        return (
            (yy * x - xy * y) / determinant,
            (xx * y - xy * x) / determinant);
    }
}
