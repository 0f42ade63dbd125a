/*
 * Converts points and rectangles between canvas, normalized and screen coordinates, using canvas
 * space as the pivot: a point is first brought into canvas space and then taken to the target
 * space. The size, zoom, pan and scroll properties are read on every call, so results follow their
 * current values. Named custom spaces are handled separately, and each converts through its own
 * normalized form.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace SimOs.Controls.Designer.Services
{
    public sealed class DesignerCoordinateService : IDesignerCoordinateService, IDisposable
    {
        private readonly Dictionary<string, (Func<Point, Point> ToNorm, Func<Point, Point> FromNorm)> _customSpaces = [];

        public Vector PanOffset { get; set; }
        public double ZoomLevel { get; set; } = 1.0;
        public double CanvasWidth { get; set; }
        public double CanvasHeight { get; set; }
        public Vector ScrollOffset { get; set; }

        public Point Transform(Point p, CoordinateSpace from, CoordinateSpace to)
        {
            if (from == to) return p;

            // Despite its name, this value holds canvas coordinates; unknown enum values pass
            // through unchanged.
            var normalized = from switch
            {
                CoordinateSpace.Canvas     => p,
                CoordinateSpace.Normalized => NormalizedToCanvas(p),
                CoordinateSpace.Screen     => ScreenToCanvas(p),
                _                          => p,
            };

            return to switch
            {
                CoordinateSpace.Canvas     => normalized,
                CoordinateSpace.Normalized => CanvasToNormalized(normalized),
                CoordinateSpace.Screen     => CanvasToScreen(normalized),
                _                          => normalized,
            };
        }

        public Rect Transform(Rect r, CoordinateSpace from, CoordinateSpace to)
        {
            if (from == to) return r;
            // Only two corners are converted; the Rect(Point, Point) constructor spans both,
            // whichever order they come out in.
            var topLeft = Transform(r.TopLeft, from, to);
            var bottomRight = Transform(r.BottomRight, from, to);
            return new Rect(topLeft, bottomRight);
        }

        public void RegisterSpace(string name, Func<Point, Point> toNormalized, Func<Point, Point> fromNormalized)
        {
            // Registering an existing name replaces its pair of functions.
            _customSpaces[name] = (toNormalized, fromNormalized);
        }

        public Point TransformCustom(Point p, string fromSpace, string toSpace)
        {
            if (!_customSpaces.TryGetValue(fromSpace, out var from))
                throw new ArgumentException($"Unknown custom coordinate space: '{fromSpace}'.", nameof(fromSpace));
            if (!_customSpaces.TryGetValue(toSpace, out var to))
                throw new ArgumentException($"Unknown custom coordinate space: '{toSpace}'.", nameof(toSpace));

            // Example: fromSpace maps p to its normalized form, and toSpace's inverse maps that
            // form into its own coordinates.
            var norm = from.ToNorm(p);
            return to.FromNorm(norm);
        }

        public void Dispose()
        {
            _customSpaces.Clear();
        }

        private Point NormalizedToCanvas(Point p)
        {
            // A zero width or height leaves the point unchanged instead of scaling it to zero.
            if (CanvasWidth == 0 || CanvasHeight == 0) return p;
            return new Point(p.X * CanvasWidth, p.Y * CanvasHeight);
        }

        private Point CanvasToNormalized(Point p)
        {
            if (CanvasWidth == 0 || CanvasHeight == 0) return p;
            return new Point(p.X / CanvasWidth, p.Y / CanvasHeight);
        }

        private Point CanvasToScreen(Point p)
        {
            // Example: zoom 2, pan X 10, scroll X 4 maps canvas X 5 to 5*2+10-4 = 16.
            return new Point(
                p.X * ZoomLevel + PanOffset.X - ScrollOffset.X,
                p.Y * ZoomLevel + PanOffset.Y - ScrollOffset.Y);
        }

        private Point ScreenToCanvas(Point p)
        {
            // With zero zoom the point is returned unchanged, which avoids division by zero;
            // otherwise, for the example above, (16-10+4)/2 gives back 5.
            if (ZoomLevel == 0) return p;
            return new Point(
                (p.X - PanOffset.X + ScrollOffset.X) / ZoomLevel,
                (p.Y - PanOffset.Y + ScrollOffset.Y) / ZoomLevel);
        }
    }
}
