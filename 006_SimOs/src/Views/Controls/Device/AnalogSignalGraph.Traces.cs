using System;
using System.Windows;
using System.Windows.Media;
using SimOs.Core.Devices.Analog;

namespace SimOs.Views.Controls.Device
{
    /// <summary>
    /// The trace, threshold-step and pressed-band drawing of the signal graph.
    /// </summary>
    public sealed partial class AnalogSignalGraph
    {
        private const byte ButtonStateUnknown = 0, ButtonStateDown = 2;

        private FontFamily UiFont => (FontFamily)GetValue(UiFontProperty);

        /// <summary>
        /// Draws one value of every sample as a line, breaking it at gaps. Where several samples
        /// share a pixel column they collapse to first, extremes and last; dots mark the samples
        /// when they lie far enough apart to be told apart.
        /// </summary>
        private void DrawTrace<T>(DrawingContext context, AnalogWindowBuffer window, long start, long end, TimeScale time, ValueScale value, Pen pen, double plotWidth, bool dots)
            where T : struct, ISlotValue
        {
            var times = window.Times;
            var slots = window.Slots;
            var gapBefore = window.GapBeforeArray;
            if (times.Length == 0)
            {
                return;
            }

            var inSpan = 0;
            for (var i = 0; i < times.Length; i++)
            {
                if (times[i] >= start && times[i] <= end)
                {
                    inSpan++;
                }
            }

            RenderedSampleCount = Math.Max(RenderedSampleCount, times.Length);
            RenderedSpanSampleCount = Math.Max(RenderedSpanSampleCount, inSpan);
            var decimate = inSpan > plotWidth;
            IsDecimated |= decimate;

            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                var open = false;
                var column = int.MinValue;
                double first = 0, low = 0, high = 0, last = 0;
                for (var i = 0; i < times.Length; i++)
                {
                    var x = time.Map(times[i]);
                    var y = value.Map(T.Read(in slots[i]));
                    if (i > 0 && gapBefore[i] != 0)
                    {
                        if (column != int.MinValue && decimate)
                        {
                            FlushColumn(g, column, first, low, high, last, ref open);
                        }

                        EndFigure(g);
                        open = false;
                        column = int.MinValue;
                    }

                    if (!decimate)
                    {
                        if (open)
                        {
                            _points.Add(new Point(x, y));
                        }
                        else
                        {
                            StartFigure(g, new Point(x, y));
                            open = true;
                        }

                        continue;
                    }

                    var pixel = (int)Math.Floor(x);
                    if (pixel != column)
                    {
                        if (column != int.MinValue)
                        {
                            FlushColumn(g, column, first, low, high, last, ref open);
                        }

                        column = pixel;
                        first = low = high = last = y;
                        continue;
                    }

                    low = Math.Min(low, y);
                    high = Math.Max(high, y);
                    last = y;
                }

                if (decimate && column != int.MinValue)
                {
                    FlushColumn(g, column, first, low, high, last, ref open);
                }

                EndFigure(g);
            }

            geometry.Freeze();
            context.DrawGeometry(null, decimate ? BevelOf(pen) : pen, geometry);

            if (!dots || decimate || inSpan < 2 || plotWidth / inSpan < DotSpacing)
            {
                return;
            }

            for (var i = 0; i < times.Length; i++)
            {
                if (times[i] < start || times[i] > end)
                {
                    continue;
                }

                context.DrawEllipse(pen.Brush, null, new Point(time.Map(times[i]), value.Map(T.Read(in slots[i]))), 1.6, 1.6);
            }
        }

        /// <summary>
        /// Draws a threshold that changes only now and then as a staircase; a sample without the
        /// value (-1) breaks the line.
        /// </summary>
        private void DrawStep<T>(DrawingContext context, AnalogWindowBuffer window, TimeScale time, ValueScale value, Pen pen)
            where T : struct, ISlotValue
        {
            var times = window.Times;
            var slots = window.Slots;
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                var open = false;
                var lastY = 0d;
                for (var i = 0; i < times.Length; i++)
                {
                    var level = T.Read(in slots[i]);
                    if (level < 0)
                    {
                        EndFigure(g);
                        open = false;
                        continue;
                    }

                    var x = time.Map(times[i]);
                    var y = value.Map(level);
                    if (!open)
                    {
                        StartFigure(g, new Point(x, y));
                        open = true;
                    }
                    else
                    {
                        if (y != lastY)
                        {
                            _points.Add(new Point(x, lastY));
                        }

                        _points.Add(new Point(x, y));
                    }

                    lastY = y;
                }

                EndFigure(g);
            }

            geometry.Freeze();
            context.DrawGeometry(null, pen, geometry);
        }

        /// <summary>
        /// Shades the spans in which the button reads as pressed.
        /// </summary>
        private void DrawPressedBand(DrawingContext context, AnalogWindowBuffer window, Func<long, double> x)
        {
            var times = window.Times;
            var slots = window.Slots;
            var buttons = window.ButtonArray;
            var brush = Brush(AccentSoftBrushProperty);
            double? from = null;
            for (var i = 0; i < times.Length; i++)
            {
                var down = buttons[i] == ButtonStateUnknown ? slots[i].IsPressed : buttons[i] == ButtonStateDown;
                if (down && from is null)
                {
                    from = x(times[i]);
                }
                else if (!down && from is { } left)
                {
                    Band(left, x(times[i]));
                    from = null;
                }
            }

            if (from is { } open && times.Length > 0)
            {
                Band(open, x(times[^1]));
            }

            void Band(double left, double right)
            {
                context.PushOpacity(0.35);
                context.DrawRectangle(brush, null, new Rect(left, StripTop, Math.Max(1, right - left), StripHeight));
                context.Pop();
            }
        }
    }
}
