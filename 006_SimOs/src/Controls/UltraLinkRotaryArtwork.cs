using System;
using System.Windows;
using System.Windows.Media;

namespace SimOs.Controls;

/// <summary>
/// Fixed artwork of the eight-segment UltraLink dial, in artwork units centred on (775.78, 775.78):
/// the segment band between radius 622.52 and 773.7, the hub ring and the position marker.
/// </summary>
internal static class UltraLinkRotaryArtwork
{
    private const double Centre = 775.78;
    private const double OuterRadius = 773.7;
    private const double InnerRadius = 622.5190200000001;
    private const double HubRadius = 560;

    public static Geometry[] Segments { get; } = BuildSegments();

    public static Geometry Hub { get; } = Frozen(new EllipseGeometry(new Point(Centre, Centre), HubRadius, HubRadius));

    public static Geometry Marker { get; } = BuildMarker();

    private static Geometry[] BuildSegments()
    {
        var segments = new Geometry[8];
        const double width = 360.0 / 8;
        for (var i = 0; i < segments.Length; i++)
        {
            var centreAngle = i * width;
            var outerLean = width * 0.35;
            var innerLean = width * 0.2556;
            var figure = new StreamGeometry();
            using (var context = figure.Open())
            {
                context.BeginFigure(Polar(centreAngle - outerLean, OuterRadius), true, true);
                context.ArcTo(Polar(centreAngle + outerLean, OuterRadius),
                    new Size(OuterRadius, OuterRadius), 0, false, SweepDirection.Clockwise, true, false);
                context.LineTo(Polar(centreAngle + innerLean, InnerRadius), true, false);
                context.ArcTo(Polar(centreAngle - innerLean, InnerRadius),
                    new Size(InnerRadius, InnerRadius), 0, false, SweepDirection.Counterclockwise, true, false);
            }

            segments[i] = Frozen(figure);
        }

        return segments;
    }

    /// <summary>
    /// A small wedge on the hub pointing at the segment at angle 0 (straight up).
    /// </summary>
    private static Geometry BuildMarker()
    {
        var figure = new StreamGeometry();
        using (var context = figure.Open())
        {
            context.BeginFigure(Polar(0, HubRadius - 10), true, true);
            context.LineTo(Polar(-6, HubRadius - 70), true, false);
            context.LineTo(Polar(6, HubRadius - 70), true, false);
        }

        return Frozen(figure);
    }

    private static Point Polar(double degrees, double radius)
    {
        var radians = degrees * Math.PI / 180.0;
        return new Point(Centre + Math.Sin(radians) * radius, Centre - Math.Cos(radians) * radius);
    }

    private static Geometry Frozen(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }
}
