/*
 * Draws a flashing or pulsing flag marker into all four corners of the dashboard for whichever
 * flag the flag manager reports as active. Render takes the active flag and its activation time
 * from the manager, looks up the flag's colours and pattern in FlagVisualCatalog, and derives an
 * opacity from the time elapsed since activation. It then sizes one corner shape from the theme
 * and the canvas, and DrawCorner mirrors it into each corner as a solid, crossed, checkered or
 * striped fill. Time is read through an injectable TimeProvider, so the animation can be driven by
 * a test clock.
 */
using SkiaSharp;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia
{
    public sealed class SkiaFlagIndicatorRenderer
    {
        /// <summary>
        /// Flags in this set are hidden once FlagAnnounceDurationMs has passed since activation;
        /// flags not in it stay drawn for as long as they are active.
        /// </summary>
        private static readonly HashSet<FlagType> AnnouncedFlags = new()
        {
        };

        private readonly IFlagIndicatorManager _flagManager;
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// SVG path data used when the theme sets no FlagIndicatorPath; it is parsed through
        /// SkiaRenderCache.GetPath.
        /// </summary>
        private const string DefaultCornerPath = "M 0,10 Q 0,0 10,0 L 30,0 Q 38,0 34,8 L 8,34 Q 0,38 0,30 Z";

        // Reference design dimensions
        private const float ReferenceWidth = 800f;
        private const float ReferenceHeight = 480f;

        private const double FlagAnnounceDurationMs = 5000; // 5 seconds

        public SkiaFlagIndicatorRenderer(IFlagIndicatorManager flagManager)
            : this(flagManager, TimeProvider.System)
        {
        }

        /// <summary>
        /// Takes the clock as a parameter so tests can control elapsed time; the public constructor
        /// passes TimeProvider.System.
        /// </summary>
        internal SkiaFlagIndicatorRenderer(IFlagIndicatorManager flagManager, TimeProvider timeProvider)
        {
            _flagManager = flagManager;
            _timeProvider = timeProvider;
        }

        /// <summary>
        /// True whenever a flag is active, because the opacity computed in CalculateAlpha keeps
        /// changing with time while a flag is shown.
        /// </summary>
        public bool IsAnimating => _flagManager.HasActiveFlag;

        public void Render(SKCanvas canvas, SKRect bounds, DashboardTheme theme)
        {
            // The flag and its wall-clock activation time come from a single snapshot call; the
            // monotonic timestamp is read from the manager separately.
            var (activeFlag, activatedAt) = _flagManager.GetSnapshot();
            if (activeFlag == FlagType.None)
            {
                return;
            }

            if (HasExpiredAnnouncement(activeFlag, activatedAt, _flagManager.FlagActivatedTimestamp))
            {
                return;
            }

            var config = Core.Dashboard.Flags.FlagVisualCatalog.All.FirstOrDefault(definition => definition.Type == activeFlag);
            if (config == null)
            {
                return;
            }

            // A zero result occurs during the off half of a flash cycle, so nothing is drawn on
            // those frames.
            var alpha = CalculateAlpha(theme, activatedAt, _flagManager.FlagActivatedTimestamp);
            if (alpha <= 0f)
            {
                return;
            }

            // Scales the theme's sizes, which are given for an 800x480 design, by the shorter
            // side; e.g. bounds of 1600x960 give 960 / 480 = 2, so a FlagIndicatorSize of 40
            // becomes an 80 px corner.
            float scale = Math.Min(bounds.Width, bounds.Height) / Math.Min(ReferenceWidth, ReferenceHeight);
            float cornerSize = (float)theme.FlagIndicatorSize * scale;
            // A per-axis offset of zero or less falls back to the shared FlagIndicatorOffset.
            float xOffset = (float)(theme.FlagIndicatorOffsetX > 0 ? theme.FlagIndicatorOffsetX : theme.FlagIndicatorOffset) * scale;
            float yOffset = (float)(theme.FlagIndicatorOffsetY > 0 ? theme.FlagIndicatorOffsetY : theme.FlagIndicatorOffset) * scale;

            var basePath = SkiaRenderCache.GetPath(theme.FlagIndicatorPath ?? DefaultCornerPath);
            if (basePath == null) return;

            var pathBounds = basePath.TightBounds;
            // A path with zero width or height would make pathScale below divide by zero.
            if (pathBounds.IsEmpty || pathBounds.Width == 0 || pathBounds.Height == 0) return;

            // Uses the smaller ratio so the whole path fits inside a cornerSize square without
            // distortion.
            float pathScale = Math.Min(cornerSize / pathBounds.Width, cornerSize / pathBounds.Height);
            // alpha is at most 1 here, so the byte stays within 0..255.
            var alphaByte = (byte)(255 * alpha);
            var fillColor = ToSkiaColor(config.PrimaryColor).WithAlpha(alphaByte);

            // Passes the corners in the order top-left, top-right, bottom-left, bottom-right; the
            // flip flags mirror the one shape so each copy points into its own corner.
            DrawCorner(canvas, basePath, pathBounds, pathScale, cornerSize, fillColor, config, alphaByte, xOffset, yOffset, false, false);
            DrawCorner(canvas, basePath, pathBounds, pathScale, cornerSize, fillColor, config, alphaByte, bounds.Width - cornerSize - xOffset, yOffset, true, false);
            DrawCorner(canvas, basePath, pathBounds, pathScale, cornerSize, fillColor, config, alphaByte, xOffset, bounds.Height - cornerSize - yOffset, false, true);
            DrawCorner(canvas, basePath, pathBounds, pathScale, cornerSize, fillColor, config, alphaByte, bounds.Width - cornerSize - xOffset, bounds.Height - cornerSize - yOffset, true, true);
        }

        private static void DrawCorner(
            SKCanvas canvas, SKPath basePath, SKRect pathBounds, float scale, float cornerSize,
            SKColor fillColor, FlagVisualConfig config, byte alphaByte,
            float originX, float originY, bool flipHorizontal, bool flipVertical)
        {
            // Save and Restore keep this corner's transforms from carrying over into the next
            // corner.
            canvas.Save();
            canvas.Translate(originX, originY);

            if (flipHorizontal)
            {
                // Shifting by cornerSize before negating the scale keeps the mirrored shape inside
                // the same cornerSize box at the origin instead of drawing it to the left of it.
                canvas.Translate(cornerSize, 0);
                canvas.Scale(-1, 1);
            }
            if (flipVertical)
            {
                canvas.Translate(0, cornerSize);
                canvas.Scale(1, -1);
            }

            canvas.Scale(scale);
            // Moves the path's top-left bound to the corner origin, so padding inside the path
            // data does not shift the shape.
            canvas.Translate(-pathBounds.Left, -pathBounds.Top);

            if (config.Pattern == FlagPattern.Checkered)
            {
                DrawCheckeredCorner(canvas, basePath, pathBounds.Width, alphaByte);
            }
            else if (config.Pattern == FlagPattern.Alternating)
            {
                DrawAlternatingCorner(canvas, basePath, pathBounds.Width,
                    ToSkiaColor(config.PrimaryColor), ToSkiaColor(config.SecondaryColor), alphaByte);
            }
            else
            {
                var fillPaint = SkiaRenderCache.GetFillPaint(fillColor);
                canvas.DrawPath(basePath, fillPaint);

                if (config.Pattern == FlagPattern.Cross)
                {
                    var xPaint = SkiaRenderCache.GetStrokePaint(ToSkiaColor(config.SecondaryColor).WithAlpha(alphaByte), 3.0f);
                    // Line coordinates are in path units, so cornerSize is divided by pathScale
                    // and offset by the path's top-left for the cross to span cornerSize.
                    float span = cornerSize / scale;
                    canvas.DrawLine(pathBounds.Left, pathBounds.Top, pathBounds.Left + span, pathBounds.Top + span, xPaint);
                    canvas.DrawLine(pathBounds.Left + span, pathBounds.Top, pathBounds.Left, pathBounds.Top + span, xPaint);
                }
            }

            canvas.Restore();
        }

        private static SKColor ToSkiaColor(SimOs.Models.Data.Commands.Led.RgbColor color) => new(
            color.R,
            color.G,
            color.B);

        /// <summary>
        /// Draws a 5x5 grid of light and dark squares clipped to the corner path; squares whose row
        /// and column add to an even number are light.
        /// </summary>
        private static void DrawCheckeredCorner(SKCanvas canvas, SKPath clipPath, float size, byte alphaByte)
        {
            int gridSize = 5;
            // Each square is size / 4, so the five squares reach past the path, and the clip trims
            // what lies outside it.
            float squareSize = size / (gridSize - 1);
            var whitePaint = SkiaSharp.SKColors.White.WithAlpha(alphaByte);
            var blackPaint = new SKColor(40, 40, 40, alphaByte);

            canvas.Save();
            canvas.ClipPath(clipPath, SKClipOperation.Intersect, antialias: true);

            for (int row = 0; row < gridSize; row++)
            {
                for (int col = 0; col < gridSize; col++)
                {
                    var paint = SkiaRenderCache.GetFillPaint((row + col) % 2 == 0 ? whitePaint : blackPaint);
                    canvas.DrawRect(col * squareSize, row * squareSize, squareSize, squareSize, paint);
                }
            }

            canvas.Restore();
        }

        /// <summary>
        /// Draws five vertical stripes clipped to the corner path, alternating the flag's primary
        /// and secondary colours starting with primary.
        /// </summary>
        private static void DrawAlternatingCorner(SKCanvas canvas, SKPath clipPath, float size, SKColor first, SKColor second, byte alphaByte)
        {
            int gridSize = 5;
            float stripeWidth = size / (gridSize - 1);
            canvas.Save();
            canvas.ClipPath(clipPath, SKClipOperation.Intersect, antialias: true);

            for (int col = 0; col < gridSize; col++)
            {
                var color = (col % 2 == 0 ? first : second).WithAlpha(alphaByte);
                var paint = SkiaRenderCache.GetFillPaint(color);
                canvas.DrawRect(col * stripeWidth, 0, (col + 1) * stripeWidth, size, paint);
            }

            canvas.Restore();
        }

        /// <summary>
        /// Only flags in AnnouncedFlags can expire; without an activation time nothing expires.
        /// </summary>
        private bool HasExpiredAnnouncement(FlagType flag, DateTimeOffset? activatedAt, long? activatedTimestamp)
        {
            return AnnouncedFlags.Contains(flag)
                && activatedAt.HasValue
                && GetElapsedMilliseconds(activatedAt, activatedTimestamp) >= FlagAnnounceDurationMs;
        }

        /// <summary>
        /// With no activation time the marker is drawn fully opaque. Otherwise the interval
        /// defaults to 400 ms; e.g. in flash mode, 500 ms elapsed gives (int)(1.25) % 2 = 1, so
        /// alpha is 0. In pulse mode, 200 ms gives sin(0.5π) = 1, so alpha is 1.0, and 400 ms gives
        /// sin(π) = 0, so alpha is 0.4; one full pulse lasts one interval.
        /// </summary>
        private float CalculateAlpha(DashboardTheme theme, DateTimeOffset? activatedAt, long? activatedTimestamp)
        {
            if (!activatedAt.HasValue)
            {
                return 1.0f;
            }

            var elapsed = GetElapsedMilliseconds(activatedAt, activatedTimestamp);
            var interval = theme.FlagIndicatorFlashIntervalMs > 0 ? theme.FlagIndicatorFlashIntervalMs : 400;

            if (theme.FlagIndicatorFlash)
            {
                // Alternate between 0.0 and 1.0
                var cycle = (int)(elapsed / interval) % 2;
                return cycle == 0 ? 1.0f : 0.0f;
            }

            // Pulse between 0.4 and 1.0
            var phase = (elapsed / interval) * Math.PI;
            return (float)(0.4 + 0.6 * Math.Abs(Math.Sin(phase)));
        }

        /// <summary>
        /// Prefers the monotonic timestamp, which clock changes cannot affect, falls back to the
        /// wall-clock difference from activatedAt, and returns 0 when neither value is set.
        /// </summary>
        private double GetElapsedMilliseconds(DateTimeOffset? activatedAt, long? activatedTimestamp)
        {
            if (activatedTimestamp.HasValue)
            {
                return _timeProvider.GetElapsedTime(activatedTimestamp.Value).TotalMilliseconds;
            }

            if (!activatedAt.HasValue)
            {
                return 0;
            }

            return (_timeProvider.GetUtcNow() - activatedAt.Value).TotalMilliseconds;
        }
    }
}
