/*
 * Draws snap feedback onto a WPF Canvas. For each frame, Update turns the X and Y winners of a
 * SnapResult into a guide line, an origin dot and an optional distance pill per axis, plus one
 * line and one pill per distance readout. Lines, dots and pills come from three pools reused by
 * index: every render path resets the active counters to zero, takes elements in order through the
 * GetOrCreate methods, then calls HideUnusedElements to collapse everything past the counters.
 * When an axis loses its winner, its last drawn guide is copied into a separate ghost line that
 * fades outside the pools. Clear fades or collapses the pooled elements, while ClearAndReset
 * empties the canvas and the pools outright.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SimOs.Controls.Designer.Snap;

namespace SimOs.Controls.Designer
{
    /// <summary>
    /// Pure dumb renderer for snap visual feedback. Consumes SnapResult
    /// and draws guide lines, dots, and distance pills using object pooling.
    /// Missing champions receive a Ghost fade transition on release.
    /// </summary>
    internal sealed class SnapVisualRenderer
    {
        /// <summary>
        /// Receives every pooled and ghost element; ClearAndReset clears all of its children, not
        /// only the ones added here.
        /// </summary>
        private readonly Canvas _canvas;
        /// <summary>
        /// Pools only grow, except in ClearAndReset. Entries below the matching active count are in
        /// use this frame; the rest are collapsed spares.
        /// </summary>
        private readonly List<Line> _linePool = new();
        private readonly List<Ellipse> _dotPool = new();
        private readonly List<Border> _pillPool = new();
        /// <summary>
        /// Ghost lines sit outside the pools and the active counters, so HideUnusedElements and
        /// PooledElementCount ignore them. They leave through their fade's Completed handler,
        /// RemoveGhostElements or ClearAndReset.
        /// </summary>
        private readonly List<UIElement> _ghostElements = new();

        /// <summary>
        /// Number of pool entries used in the current frame. It is also the index of the next
        /// element handed out and the bound that IsInUse tests against.
        /// </summary>
        private int _activeLinesCount;
        private int _activeDotsCount;
        private int _activePillsCount;

        // Retains previous frame winner visibility state to trigger ghost releases
        private bool _previousHadWinnerX;
        private bool _previousHadWinnerY;

        // Retains last active guides for establishing exact ghost visual geometry matching
        // Item5: Brush; Item6: thickness; Item7: dash array
        private (double x1, double y1, double x2, double y2, System.Windows.Media.Brush brush, double thickness, System.Windows.Media.DoubleCollection dashArray)? _lastGuideX;
        private (double x1, double y1, double x2, double y2, System.Windows.Media.Brush brush, double thickness, System.Windows.Media.DoubleCollection dashArray)? _lastGuideY;

        // Frozen instances to prevent GC promotion churn during per-frame snap evaluations
        private static readonly System.Windows.Duration CommitFadeDuration = new System.Windows.Duration(TimeSpan.FromMilliseconds(60));
        private static readonly System.Windows.Duration ReleasingFadeDuration = new System.Windows.Duration(TimeSpan.FromMilliseconds(300));
        private static readonly System.Windows.Duration ClearFadeDuration = new System.Windows.Duration(TimeSpan.FromMilliseconds(100));

        /// <summary>
        /// Ease-out, so the commit fade rises quickly and then settles at full opacity.
        /// </summary>
        private static readonly System.Windows.Media.Animation.QuadraticEase CommitEase = CreateFrozenEase();
        private static readonly System.Windows.Media.Brush SnapAccentBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(200, 255, 100, 100));
        private static readonly System.Windows.Media.Brush GuideOnlyBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(150, 74, 144, 217));
        private static readonly System.Windows.Media.Brush GridBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(150, 128, 128, 128));
        private static readonly System.Windows.Media.Brush PillBackground = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(200, 30, 30, 30));
        private static readonly System.Windows.Media.Brush DistanceBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(150, 255, 105, 180));
        private static readonly System.Windows.Media.Brush CenterAlignBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(150, 74, 144, 217));
        /// <summary>
        /// Dash and gap lengths are multiples of the stroke thickness, so a 1.0-thick line draws 4
        /// units on and 2 off.
        /// </summary>
        private static readonly System.Windows.Media.DoubleCollection SnapDashArray = CreateFrozenDashArray(4, 2);
        private static readonly System.Windows.Media.DoubleCollection GuideDashArray = CreateFrozenDashArray(6, 3);
        private static readonly System.Windows.Media.DoubleCollection DistanceDashArray = CreateFrozenDashArray(2, 2);

        /// <summary>
        /// Same pattern as GuideDashArray, kept as its own instance for center-priority guides.
        /// </summary>
        private static readonly System.Windows.Media.DoubleCollection CenterDashArray = CreateFrozenDashArray(6, 3);

        private const double DotSize = 4.0;
        /// <summary>
        /// A pill is drawn only when ScreenDistance is strictly greater than this, so a distance of
        /// exactly 10.0 shows none.
        /// </summary>
        private const double DistancePillMinPx = 10.0;
        /// <summary>
        /// A ghost fades from full opacity to this value and is then removed in its Completed
        /// handler, so its last step goes from 0.3 straight to gone.
        /// </summary>
        private const double ReleasingTargetOpacity = 0.3;

        private static readonly FontFamily ConsolasFont = new("Consolas");

        public SnapVisualRenderer(Canvas targetCanvas)
        {
            // A null canvas fails at construction, so no later method checks the field.
            _canvas = targetCanvas ?? throw new ArgumentNullException(nameof(targetCanvas));
        }

        /// <summary>
        /// Gets the total number of UI elements currently held in the pooled collections.
        /// </summary>
        public int PooledElementCount => _linePool.Count + _dotPool.Count + _pillPool.Count;

        /// <summary>
        /// Consumes a computed SnapResult and context to update the visual UI.
        /// </summary>
        public void Update(SnapResult result, SnapContext context)
        {
            ArgumentNullException.ThrowIfNull(result);
            ArgumentNullException.ThrowIfNull(context);

            bool hasWinnerX = result.WinnerX is not null;
            bool hasWinnerY = result.WinnerY is not null;

            // Capture winner appear/disappear transitions
            bool justAppearedX = hasWinnerX && !_previousHadWinnerX;
            bool justAppearedY = hasWinnerY && !_previousHadWinnerY;
            bool justDisappearedX = !hasWinnerX && _previousHadWinnerX;
            bool justDisappearedY = !hasWinnerY && _previousHadWinnerY;

            // Commit Ghost Releases for disappearing champions
            if (justDisappearedX && _lastGuideX is var lgx && lgx.HasValue)
            {
                SpawnGhostGuide(lgx.Value.x1, lgx.Value.y1, lgx.Value.x2, lgx.Value.y2, lgx.Value.brush, lgx.Value.thickness, lgx.Value.dashArray);
                _lastGuideX = null;
            }
            if (justDisappearedY && _lastGuideY is var lgy && lgy.HasValue)
            {
                SpawnGhostGuide(lgy.Value.x1, lgy.Value.y1, lgy.Value.x2, lgy.Value.y2, lgy.Value.brush, lgy.Value.thickness, lgy.Value.dashArray);
                _lastGuideY = null;
            }

            // Active champions snap back onto the canvas, ghosts are removed instantly
            if (hasWinnerX || hasWinnerY)
            {
                RemoveGhostElements();
            }

            // Update transition state markers
            _previousHadWinnerX = hasWinnerX;
            _previousHadWinnerY = hasWinnerY;

            // Use start-offset tracking to scope each axis' element ranges in this frame
            int cachedLinesBeforeX = -1;
            int cachedLinesBeforeY = -1;
            int cachedDotsBeforeX = -1;
            int cachedDotsBeforeY = -1;
            int cachedPillsBeforeX = -1;
            int cachedPillsBeforeY = -1;
            // Rendering restarts at pool index 0 and overwrites the elements of the previous frame
            // in place.
            _activeLinesCount = 0;
            _activeDotsCount = 0;
            _activePillsCount = 0;

            bool hasGuides = hasWinnerX || hasWinnerY;
            bool hasReadouts = result.DistanceReadouts is { Count: > 0 };
            // With nothing to draw, the counters are all zero, so HideUnusedElements collapses
            // every pooled element.
            if (!hasGuides && !hasReadouts)
            {
                HideUnusedElements();
                return;
            }

            bool isGuideMode = context.SnapMode == SnapMode.Guide;
            // A dragged size of zero on both axes makes every guide below span the whole canvas.
            bool isLayoutOrGrid = context.DraggedWidth == 0.0 && context.DraggedHeight == 0.0;

            double canvasW = context.CanvasWidth;
            double canvasH = context.CanvasHeight;

            // === Horizontal Guide Rendering (Y-Axis Alignment) ===
            var winnerY = result.WinnerY;
            if (winnerY is not null)
            {
                // The Y guide is drawn before the X guide, so when present its start offsets are
                // always zero.
                cachedLinesBeforeY = _activeLinesCount;
                cachedDotsBeforeY = _activeDotsCount;
                cachedPillsBeforeY = _activePillsCount;

                var brushY = GetBrushForPriority(winnerY.Priority, isGuideMode);
                var dashY = GetDashArrayForPriority(winnerY.Priority, isGuideMode);

                // A winner at NormalizedPosition 0.25 on an 800-high canvas puts the horizontal
                // line at y = 200.
                double lineYPx = winnerY.NormalizedPosition * canvasH;
                bool isLayoutLine = isLayoutOrGrid ||
                    winnerY.Priority is SnapPriority.Grid ||
                    winnerY.Priority == SnapPriority.Center;
                // The origin computed here is later multiplied by canvasW, so it is in the same
                // normalized units as NormalizedPosition. For center or left/right-edge
                // from-points it is the dragged item's horizontal center: CorrectedX 0.4, OriginX
                // 0.5 and DraggedWidth 0.2 give an anchor of 0.3 and a center of 0.4. Other
                // from-points use CorrectedX directly.
                double anchorY = result.CorrectedX - (context.OriginX * context.DraggedWidth);
                double originPxY = winnerY.FromPointKind is SnapPointKind.CenterV or SnapPointKind.LeftEdge or SnapPointKind.RightEdge
                    ? anchorY + (context.DraggedWidth / 2.0)
                    : result.CorrectedX;

                double minX, maxX;
                // Layout, grid and center lines cross the whole width. Other guides span only from
                // the origin to the target, padded by 20 px and clamped to the canvas: origin 0.1
                // and target 0.5 on a 1000-wide canvas give 100..500, then 80..520.
                if (isLayoutLine)
                {
                    minX = 0.0;
                    maxX = canvasW;
                }
                else
                {
                    minX = Math.Min(originPxY, winnerY.NormalizedPosition) * canvasW;
                    maxX = Math.Max(originPxY, winnerY.NormalizedPosition) * canvasW;
                    minX = Math.Max(0, minX - 20.0);
                    maxX = Math.Min(canvasW, maxX + 20.0);
                }

                // Guide mode draws half-width lines; every other mode draws 1 px lines.
                var thicknessY = isGuideMode ? 0.5 : 1.0;

                RenderLine(minX, lineYPx, maxX, lineYPx, brushY, thicknessY, dashY);
                // Records the exact geometry and style just drawn, so a later ghost matches it
                // without a visual jump.
                _lastGuideY = (minX, lineYPx, maxX, lineYPx, brushY, thicknessY, dashY);
                // The dot marks the dragged item's origin on the guide line.
                RenderDot(originPxY * canvasW, lineYPx, brushY);

                if (!isGuideMode)
                {
                    var dist = winnerY.ScreenDistance;
                    // Example: a distance of 10.44 shows "10.4px", while 10.0 shows no pill.
                    if (dist > DistancePillMinPx)
                    {
                        double pillX = originPxY * canvasW;
                        // RenderPill already lifts the pill's bottom 4 px above y, so this pill's
                        // bottom sits 16 px above the line.
                        double pillY = lineYPx - 12.0;
                        RenderPill(pillX, pillY, $"{dist:F1}px", brushY);
                    }
                }
            }

            // === Vertical Guide Rendering (X-Axis Alignment) ===
            var winnerX = result.WinnerX;
            if (winnerX is not null)
            {
                // Mirror of the Y branch with the axes swapped: the origin comes from CorrectedY,
                // OriginY and DraggedHeight, and the line runs vertically at lineXPx.
                cachedLinesBeforeX = _activeLinesCount;
                cachedDotsBeforeX = _activeDotsCount;
                cachedPillsBeforeX = _activePillsCount;

                var brushX = GetBrushForPriority(winnerX.Priority, isGuideMode);
                var dashX = GetDashArrayForPriority(winnerX.Priority, isGuideMode);

                double lineXPx = winnerX.NormalizedPosition * canvasW;
                bool isLayoutLine = isLayoutOrGrid ||
                    winnerX.Priority is SnapPriority.Grid ||
                    winnerX.Priority == SnapPriority.Center;
                double anchorX = result.CorrectedY - (context.OriginY * context.DraggedHeight);
                double originPxX = winnerX.FromPointKind is SnapPointKind.CenterH or SnapPointKind.TopEdge or SnapPointKind.BottomEdge
                    ? anchorX + (context.DraggedHeight / 2.0)
                    : result.CorrectedY;

                double minY, maxY;
                // Same span rule as the Y branch, applied along the height: a full-height line for
                // layout, grid or center winners, otherwise origin to target padded by 20 px and
                // clamped.
                if (isLayoutLine)
                {
                    minY = 0.0;
                    maxY = canvasH;
                }
                else
                {
                    minY = Math.Min(originPxX, winnerX.NormalizedPosition) * canvasH;
                    maxY = Math.Max(originPxX, winnerX.NormalizedPosition) * canvasH;
                    minY = Math.Max(0, minY - 20.0);
                    maxY = Math.Min(canvasH, maxY + 20.0);
                }

                var thicknessX = isGuideMode ? 0.5 : 1.0;

                RenderLine(lineXPx, minY, lineXPx, maxY, brushX, thicknessX, dashX);
                _lastGuideX = (lineXPx, minY, lineXPx, maxY, brushX, thicknessX, dashX);
                RenderDot(lineXPx, originPxX * canvasH, brushX);

                if (!isGuideMode)
                {
                    var dist = winnerX.ScreenDistance;
                    if (dist > DistancePillMinPx)
                    {
                        // The pill is centered 6 px right of the line, with its bottom 4 px above
                        // the origin's height.
                        double pillX = lineXPx + 6.0;
                        double pillY = originPxX * canvasH;
                        RenderPill(pillX, pillY, $"{dist:F1}px", brushX);
                    }
                }
            }

            // === Distance Readouts (Collar L) ===
            if (hasReadouts)
            {
                // Readouts are drawn after both guides, so they take the later pool indices.
                RenderDistanceReadouts(result.DistanceReadouts!, canvasW, canvasH);
            }

            // Runs only after every element of the frame is placed, so only true spares are
            // collapsed.
            HideUnusedElements();

            // Fade in the guides of winners that just appeared
            if (justAppearedY && cachedLinesBeforeY >= 0)
            {
                ApplyCommitAnimation(cachedLinesBeforeY, _activeLinesCount, cachedDotsBeforeY, _activeDotsCount, cachedPillsBeforeY, _activePillsCount);
            }
            if (justAppearedX && cachedLinesBeforeX >= 0)
            {
                ApplyCommitAnimation(cachedLinesBeforeX, _activeLinesCount, cachedDotsBeforeX, _activeDotsCount, cachedPillsBeforeX, _activePillsCount);
            }
        }

        /// <summary>
        /// Renders measurement readouts only (gaps + dimensions) without snap guides.
        /// Used when handles are hovered or during idle to show spatial relationships.
        /// Does NOT reset previous winner state — preserves snap guide ghost release state.
        /// </summary>
        public void RenderMeasurementReadouts(IReadOnlyList<DistanceReadout> readouts, double canvasWidth, double canvasHeight)
        {
            // Only the counters are reset. The winner flags and last guides stay as they were, so
            // the next Update still detects appear and disappear relative to the previous Update,
            // while guides from that frame are overwritten or collapsed here.
            _activeLinesCount = 0;
            _activeDotsCount = 0;
            _activePillsCount = 0;

            // An empty list skips drawing, and HideUnusedElements then collapses every pooled
            // element.
            if (readouts.Count > 0)
            {
                RenderDistanceReadouts(readouts, canvasWidth, canvasHeight);
            }

            HideUnusedElements();
        }

        /// <summary>
        /// Clears all active visual guide elements displayed on the canvas.
        /// </summary>
        /// <param name="instant">If true, skips fade-out animations and hides elements immediately.</param>
        public void Clear(bool instant = false)
        {
            // With the flags cleared, any winner in the next Update counts as just appeared and
            // fades in; no ghost is spawned for the cleared guides.
            _previousHadWinnerX = false;
            _previousHadWinnerY = false;
            _lastGuideX = null;
            _lastGuideY = null;
            // Ghosts are removed immediately whether or not the clear is instant.
            RemoveGhostElements();

            if (instant)
            {
                CancelAnimationsAndCollapse();
            }
            else
            {
                AnimateClearFade();
            }

            // The counters are reset after the fade starts. Until a later render reuses an
            // element, IsInUse is false for all of them, so the fade's Completed handler collapses
            // every faded element.
            _activeLinesCount = 0;
            _activeDotsCount = 0;
            _activePillsCount = 0;
        }

        /// <summary>
        /// Hard reset: immediately removes all pooled UI elements from the Canvas, clears the pool list,
        /// and resets internal counters to zero. Used on session restarts (R key / drag release).
        /// </summary>
        public void ClearAndReset()
        {
            // Opacity animations are stopped before the elements leave the canvas, for pooled and
            // ghost elements alike.
            foreach (Line line in _linePool)
            {
                line.BeginAnimation(UIElement.OpacityProperty, null);
            }
            foreach (Ellipse dot in _dotPool)
            {
                dot.BeginAnimation(UIElement.OpacityProperty, null);
            }
            foreach (Border pill in _pillPool)
            {
                pill.BeginAnimation(UIElement.OpacityProperty, null);
            }
            foreach (UIElement ghost in _ghostElements)
            {
                ghost.BeginAnimation(UIElement.OpacityProperty, null);
            }

            // Removes every child of the canvas, not only the elements this class added.
            _canvas.Children.Clear();
            _linePool.Clear();
            _dotPool.Clear();
            _pillPool.Clear();
            _ghostElements.Clear();

            _activeLinesCount = 0;
            _activeDotsCount = 0;
            _activePillsCount = 0;
            _previousHadWinnerX = false;
            _previousHadWinnerY = false;
            _lastGuideX = null;
            _lastGuideY = null;
        }

        private void RenderDistanceReadouts(IReadOnlyList<DistanceReadout> readouts, double canvasW, double canvasH)
        {
            foreach (var r in readouts)
            {
                double x1, y1, x2, y2;
                // An X readout is a horizontal line at PerpNormalized of the height, running from
                // StartNormalized to EndNormalized of the width. Any other axis gives a vertical
                // line with the roles swapped.
                if (r.Axis == SnapAxis.X)
                {
                    double py = r.PerpNormalized * canvasH;
                    x1 = r.StartNormalized * canvasW; y1 = py;
                    x2 = r.EndNormalized * canvasW; y2 = py;
                }
                else
                {
                    double px = r.PerpNormalized * canvasW;
                    x1 = px; y1 = r.StartNormalized * canvasH;
                    x2 = px; y2 = r.EndNormalized * canvasH;
                }

                RenderLine(x1, y1, x2, y2, DistanceBrush, 0.5, DistanceDashArray);
                double midX = (x1 + x2) / 2.0;
                double midY = (y1 + y2) / 2.0;
                // The label sits centered just above the midpoint. Math.Round rounds half to even
                // by default, so 12.5 shows "12" and 13.5 shows "14".
                RenderPill(midX, midY, $"{Math.Round(r.DistancePixels)}", DistanceBrush);
            }
        }

        private void RenderLine(double x1, double y1, double x2, double y2, System.Windows.Media.Brush brush, double thickness, System.Windows.Media.DoubleCollection dashArray)
        {
            // Every stroke property is set on each call, because a pooled line still carries the
            // values of whatever it drew last.
            Line line = GetOrCreateLine();
            line.X1 = x1;
            line.Y1 = y1;
            line.X2 = x2;
            line.Y2 = y2;
            line.Stroke = brush;
            line.StrokeThickness = thickness;
            line.StrokeDashArray = dashArray;
            line.StrokeStartLineCap = PenLineCap.Flat;
            line.StrokeEndLineCap = PenLineCap.Flat;
        }

        private void RenderDot(double cx, double cy, System.Windows.Media.Brush brush)
        {
            Ellipse dot = GetOrCreateDot();
            dot.Fill = brush;
            // Centers the 4 px dot on the point: cx 50 gives a left of 48.
            Canvas.SetLeft(dot, cx - (DotSize / 2.0));
            Canvas.SetTop(dot, cy - (DotSize / 2.0));
        }

        private void RenderPill(double x, double y, string text, System.Windows.Media.Brush accentBrush)
        {
            Border pill = GetOrCreatePill();
            pill.BorderBrush = accentBrush;
            // Pills from GetOrCreatePill always hold a TextBlock, so the text is set on every
            // call.
            if (pill.Child is TextBlock textBlock)
            {
                textBlock.Text = text;
            }

            // Measure to calculate centering/offsets dynamic to dimensions
            pill.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(pill, x - (pill.DesiredSize.Width / 2.0));
            Canvas.SetTop(pill, y - pill.DesiredSize.Height - 4.0);
        }

        private Line GetOrCreateLine()
        {
            // The next spare sits at the index equal to the active count. Removing its animation
            // first lets Opacity = 1 take effect; this also stops any clear fade in progress,
            // whose Completed handler then skips the element through IsInUse.
            if (_activeLinesCount < _linePool.Count)
            {
                Line reused = _linePool[_activeLinesCount];
                // Clear stale animation before reusing the pooled line
                reused.BeginAnimation(UIElement.OpacityProperty, null);
                reused.Opacity = 1.0;
                reused.Visibility = Visibility.Visible;
                _activeLinesCount++;
                return reused;
            }

            // New lines are not hit-testable, so they never take mouse input from the canvas, and
            // they are drawn aliased to keep hairlines crisp.
            Line newLine = new()
            {
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            RenderOptions.SetEdgeMode(newLine, EdgeMode.Aliased);

            // A new line is added to the pool and the canvas once and stays on the canvas for
            // later reuse.
            _linePool.Add(newLine);
            _canvas.Children.Add(newLine);
            _activeLinesCount++;
            return newLine;
        }

        private Ellipse GetOrCreateDot()
        {
            // Same reuse-or-append rule as GetOrCreateLine, applied to the dot pool.
            if (_activeDotsCount < _dotPool.Count)
            {
                Ellipse reused = _dotPool[_activeDotsCount];
                reused.BeginAnimation(UIElement.OpacityProperty, null);
                reused.Opacity = 1.0;
                reused.Visibility = Visibility.Visible;
                _activeDotsCount++;
                return reused;
            }

            Ellipse newDot = new()
            {
                Width = DotSize,
                Height = DotSize,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            RenderOptions.SetEdgeMode(newDot, EdgeMode.Aliased);

            _dotPool.Add(newDot);
            _canvas.Children.Add(newDot);
            _activeDotsCount++;
            return newDot;
        }

        private Border GetOrCreatePill()
        {
            // Same reuse-or-append rule again; a reused pill keeps its background, border and
            // TextBlock, and only its brush and text change in RenderPill.
            if (_activePillsCount < _pillPool.Count)
            {
                Border reused = _pillPool[_activePillsCount];
                reused.BeginAnimation(UIElement.OpacityProperty, null);
                reused.Opacity = 1.0;
                reused.Visibility = Visibility.Visible;
                _activePillsCount++;
                return reused;
            }

            Border newPill = new()
            {
                Background = PillBackground,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(3.0),
                Padding = new Thickness(4.0, 1.0, 4.0, 1.0),
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Child = new TextBlock
                {
                    FontSize = 9.0,
                    Foreground = Brushes.White,
                    FontFamily = ConsolasFont
                }
            };
            RenderOptions.SetEdgeMode(newPill, EdgeMode.Aliased);

            _pillPool.Add(newPill);
            _canvas.Children.Add(newPill);
            _activePillsCount++;
            return newPill;
        }

        /// <summary>
        /// Smoothly fades in newly activated guides using a sweeping cross-fade animation.
        /// </summary>
        private void ApplyCommitAnimation(int lineStart, int lineEnd, int dotStart, int dotEnd, int pillStart, int pillEnd)
        {
            // One frozen animation is shared by every element in the range. It always starts from
            // 0, whatever the element's current opacity.
            DoubleAnimation fadeIn = new(0.0, 1.0, CommitFadeDuration)
            {
                EasingFunction = CommitEase
            };
            fadeIn.Freeze();

            // Each loop is bounded by both its end index and the pool size; equal start and end
            // indices make an empty range.
            for (int i = lineStart; i < lineEnd && i < _linePool.Count; i++)
            {
                _linePool[i].BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            for (int i = dotStart; i < dotEnd && i < _dotPool.Count; i++)
            {
                _dotPool[i].BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            for (int i = pillStart; i < pillEnd && i < _pillPool.Count; i++)
            {
                _pillPool[i].BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
        }

        /// <summary>
        /// Spawns a ghost line that fades over 300ms without blocking the pool.
        /// Accepts the exact offset, thickness, and dashArray that were rendered for this guide
        /// to prevent a terminal-layout mismatch and visual "pop" on release.
        /// </summary>
        private void SpawnGhostGuide(
            double x1, double y1, double x2, double y2,
            System.Windows.Media.Brush brush,
            double thickness,
            System.Windows.Media.DoubleCollection dashArray)
        {
            // A fresh line outside the pool, so it can keep fading while the pooled lines are
            // reused by the next frame.
            Line ghost = new()
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = brush,
                StrokeThickness = thickness,
                StrokeDashArray = dashArray,
                StrokeStartLineCap = PenLineCap.Flat,
                StrokeEndLineCap = PenLineCap.Flat,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            RenderOptions.SetEdgeMode(ghost, EdgeMode.Aliased);

            _canvas.Children.Add(ghost);
            _ghostElements.Add(ghost);

            DoubleAnimation fadeOut = new(1.0, ReleasingTargetOpacity, ReleasingFadeDuration);
            // On completion the ghost leaves both the canvas and the ghost list; removing an
            // element that is already gone from either has no effect.
            fadeOut.Completed += (_, _) =>
            {
                _canvas.Children.Remove(ghost);
                _ghostElements.Remove(ghost);
            };

            ghost.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        private void RemoveGhostElements()
        {
            // Nothing to remove: returns before touching the canvas.
            if (_ghostElements.Count == 0)
            {
                return;
            }

            foreach (UIElement ghost in _ghostElements)
            {
                // The animation is removed before the element leaves the canvas.
                ghost.BeginAnimation(UIElement.OpacityProperty, null);
                _canvas.Children.Remove(ghost);
            }
            _ghostElements.Clear();
        }

        private void CancelAnimationsAndCollapse()
        {
            // Collapses every pooled element at once and restores opacity 1, so a later reuse
            // starts fully visible.
            CancelAndCollapseAll(_linePool);
            CancelAndCollapseAll(_dotPool);
            CancelAndCollapseAll(_pillPool);
        }

        // Generic snapshot → reset → collapse traversal over a pooled element collection.
        private void CancelAndCollapseAll<T>(IReadOnlyList<T> pooled) where T : UIElement
        {
            // Copies the pool into an array first and then works only on that copy.
            var snapshot = new T[pooled.Count];
            for (int i = 0; i < pooled.Count; i++)
            {
                snapshot[i] = pooled[i];
            }

            foreach (var element in snapshot)
            {
                ResetElement(element);
                element.Visibility = Visibility.Collapsed;
            }
        }

        private static void ResetElement(UIElement element)
        {
            // The animation must be removed first, because an animated opacity overrides the local
            // value set on the next line.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1.0;
        }

        private void AnimateClearFade()
        {
            // Only pooled elements that are visible now take part; the list is created only when
            // the first one is found.
            List<UIElement>? visibleElements = null;

            // Collect currently visible elements into a snapshot list (no intermediate arrays)
            for (int i = 0; i < _linePool.Count; i++)
            {
                if (_linePool[i].Visibility == Visibility.Visible)
                {
                    visibleElements ??= new List<UIElement>();
                    visibleElements.Add(_linePool[i]);
                }
            }
            for (int i = 0; i < _dotPool.Count; i++)
            {
                if (_dotPool[i].Visibility == Visibility.Visible)
                {
                    visibleElements ??= new List<UIElement>();
                    visibleElements.Add(_dotPool[i]);
                }
            }
            for (int i = 0; i < _pillPool.Count; i++)
            {
                if (_pillPool[i].Visibility == Visibility.Visible)
                {
                    visibleElements ??= new List<UIElement>();
                    visibleElements.Add(_pillPool[i]);
                }
            }

            // Nothing visible: collapses everything directly, without an animation.
            if (visibleElements is null || visibleElements.Count == 0)
            {
                CancelAnimationsAndCollapse();
                return;
            }

            // Without a From value, each element fades from its current opacity to 0 over 100 ms;
            // one animation is shared by all of them.
            DoubleAnimation fadeOut = new(0.0, ClearFadeDuration);
            fadeOut.Completed += (_, _) =>
            {
                // Cancel animation layers and reset opacities immediately in sync after playback concludes
                for (int i = 0; i < visibleElements.Count; i++)
                {
                    // Elements not reused are reset to opacity 1 and collapsed, ready for a later
                    // reuse.
                    UIElement element = visibleElements[i];
                    // Elements reused by a later frame are live again and must stay visible.
                    if (IsInUse(element))
                    {
                        continue;
                    }
                    ResetElement(element);
                    element.Visibility = Visibility.Collapsed;
                }
            };

            for (int i = 0; i < visibleElements.Count; i++)
            {
                visibleElements[i].BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        private bool IsInUse(UIElement element)
        {
            // An element is in use when its pool index is below the current active count; the pool
            // search is linear, and ghosts or other types return false.
            return element switch
            {
                Line line => _linePool.IndexOf(line) is int li && li >= 0 && li < _activeLinesCount,
                Ellipse dot => _dotPool.IndexOf(dot) is int di && di >= 0 && di < _activeDotsCount,
                Border pill => _pillPool.IndexOf(pill) is int pi && pi >= 0 && pi < _activePillsCount,
                _ => false,
            };
        }

        private void HideUnusedElements()
        {
            for (int i = _activeLinesCount; i < _linePool.Count; i++)
            {
                // Elements past the active count are collapsed; a later reuse sets them Visible
                // again in GetOrCreate.
                _linePool[i].SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            }
            for (int i = _activeDotsCount; i < _dotPool.Count; i++)
            {
                _dotPool[i].SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            }
            for (int i = _activePillsCount; i < _pillPool.Count; i++)
            {
                _pillPool[i].SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            }
        }

        private static System.Windows.Media.Brush GetBrushForPriority(SnapPriority priority, bool isGuideMode)
        {
            // Guide mode overrides priority, so all guides share one brush.
            if (isGuideMode)
            {
                return GuideOnlyBrush;
            }

            // Any priority not listed, including unknown values, gets the accent brush.
            return priority switch
            {
                SnapPriority.Guide => GuideOnlyBrush,
                SnapPriority.Grid => GridBrush,
                SnapPriority.Center => CenterAlignBrush,
                _ => SnapAccentBrush,
            };
        }

        private static System.Windows.Media.DoubleCollection GetDashArrayForPriority(SnapPriority priority, bool isGuideMode)
        {
            if (isGuideMode)
            {
                return GuideDashArray;
            }

            // Only center priority gets its own dash pattern; every other priority, Grid and Guide
            // included, uses SnapDashArray outside guide mode.
            return priority == SnapPriority.Center ? CenterDashArray : SnapDashArray;
        }

        private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color color)
        {
            // A frozen brush can be shared by many elements and by the static fields without being
            // changed.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static System.Windows.Media.DoubleCollection CreateFrozenDashArray(params double[] values)
        {
            // Frozen like the brushes, so one dash array can serve every line that uses it.
            var array = new System.Windows.Media.DoubleCollection(values);
            array.Freeze();
            return array;
        }

        private static QuadraticEase CreateFrozenEase()
        {
            QuadraticEase ease = new() { EasingMode = EasingMode.EaseOut };
            ease.Freeze();
            return ease;
        }
    }
}
