/*
 * Draws the combined size and position of a selection onto a designer layer's canvas, either as a
 * small text badge or as blueprint-style dimension lines with end ticks and labels. Update merges
 * the items' bounds into one rectangle and picks a renderer by mode, while Hide fades the content
 * out and then clears it. Both bump a shared generation counter, so a fade-out that finishes after
 * a newer Update leaves the fresh content alone. A visibility flag decides whether new content
 * fades in or appears at once. The badge is reused and slid between positions, but blueprint
 * content is rebuilt on every call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
namespace SimOs.Controls.Designer;
internal sealed class DimensionOverlay
{
    private const double BadgeOffsetX = 8.0;
    private const double BadgeOffsetY = 6.0;
    private const double BadgePaddingX = 8.0;
    private const double BadgePaddingY = 4.0;
    private const double BadgeCornerRadius = 4.0;
    private const double BadgeFontSize = 11.0;
    private const double DimLineOffset = 14.0;
    private const double TickLength = 6.0;
    private const double BlueprintFontSize = 10.0;
    private static readonly Color BadgeBackgroundColor = Color.FromArgb(0xE5, 0x1E, 0x1E, 0x1E);
    private static readonly Color BadgeBorderColor = Color.FromArgb(0x66, 0x6C, 0x63, 0xFF);
    private static readonly Color BadgeTextColor = Colors.White;
    private static readonly Color BlueprintLineColor = Color.FromRgb(0x00, 0xD4, 0xFF);
    private static readonly Color BlueprintTextColor = Color.FromRgb(0x00, 0xD4, 0xFF);
    private static readonly Color PositionTextColor = Color.FromArgb(200, 255, 255, 255);
    private static readonly FontFamily MonospaceFont = new("Consolas, Courier New, monospace");
    /// <summary>
    /// Every render path clears _layer.Canvas.Children outright, so any other child placed on that
    /// canvas would be removed too.
    /// </summary>
    private readonly DesignerLayer _layer;
    /// <summary>
    /// The live badge that UpdateBadge reuses. It is set to null by Hide and by blueprint rebuilds,
    /// which forces the next badge update to create a new one.
    /// </summary>
    private Border _badgeBorder;
    /// <summary>
    /// The last target the badge was placed or animated to. It is compared with each new target so
    /// that moves under half a pixel are skipped.
    /// </summary>
    private Point _lastBadgePosition;
    private bool _isVisible;
    /// <summary>
    /// Incremented by every Hide and Update. A pending fade-out compares its captured value against
    /// this to learn whether it has gone stale.
    /// </summary>
    private int _generation;
    public DimensionOverlay(DesignerLayer layer)
    {
        _layer = layer;
    }
    public void Hide()
    {
        // Incrementing before the early return also makes any fade-out still running from an
        // earlier Hide stale.
        _generation++;
        if (!_isVisible)
        {
            _layer.Canvas.Children.Clear();
            return;
        }
        _isVisible = false;
        // Captured so the completion handler can tell whether anything else ran after this Hide.
        int myGen = _generation;
        var overlayContent = new List<UIElement>();
        foreach (UIElement child in _layer.Canvas.Children)
        {
            if (child != null)
            {
                overlayContent.Add(child);
            }
        }
        // With no children there is nothing to fade and nothing to clear later.
        if (overlayContent.Count > 0)
        {
            var fadeOut = new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromMilliseconds(100)))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (_, _) =>
            {
                // A later Update or Hide changes _generation, so a late completion cannot wipe
                // content drawn after this fade began.
                if (myGen == _generation)
                {
                    _layer.Canvas.Children.Clear();
                }
            };
            // Both render paths leave a single top-level child, the badge or the blueprint group,
            // so fading the first child covers the whole overlay.
            overlayContent[0].BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
        // Dropping the reference makes the next badge update build a fresh badge instead of
        // reusing the one that is fading.
        _badgeBorder = null;
    }
    public void Update(IReadOnlyList<IDesignerItem> items, double canvasWidth, double canvasHeight, DimensionDisplayMode mode)
    {
        // An empty selection or a canvas with no area has nothing to measure, so the overlay is
        // hidden instead.
        if (items.Count == 0 || canvasWidth <= 0 || canvasHeight <= 0)
        {
            Hide();
            return;
        }
        // Marks any fade-out still pending from Hide as stale, so its completion will not clear
        // what is drawn below.
        _generation++;
        var bounds = items.Select(item => item.GetBounds(canvasWidth, canvasHeight)).ToList();
        var aggregate = ComputeAggregateBounds(bounds);
        // Read before _isVisible is set, so the renderers fade in only on a transition from hidden
        // to shown.
        bool wasVisible = _isVisible;
        _isVisible = true;
        if (mode == DimensionDisplayMode.Blueprint)
        {
            RebuildBlueprint(aggregate, canvasWidth, canvasHeight, wasVisible);
        }
        else
        {
            UpdateBadge(aggregate, canvasWidth, canvasHeight, wasVisible);
        }
    }
    /// <summary>
    /// Flips each axis on its own and does not clamp the result. For example, with selection
    /// (10,10,100,50) on a 200x100 canvas and a 120x32 badge, rightX is 118 and 118+120 &gt; 200,
    /// so x = 10-120-8 = -118. belowY is 66 and 66+32 ≤ 100, so y stays 66.
    /// </summary>
    public static Point ComputeBadgePosition(Rect selectionBounds, double canvasW, double canvasH, double badgeWidth = 120, double badgeHeight = 32)
    {
        double rightX = selectionBounds.Right + BadgeOffsetX;
        double belowY = selectionBounds.Bottom + BadgeOffsetY;
        bool wouldClipRight = rightX + badgeWidth > canvasW;
        bool wouldClipBottom = belowY + badgeHeight > canvasH;
        double x = wouldClipRight
            ? selectionBounds.Left - badgeWidth - BadgeOffsetX
            : rightX;
        double y = wouldClipBottom
            ? selectionBounds.Top - badgeHeight - BadgeOffsetY
            : belowY;
        return new Point(x, y);
    }
    public static string FormatDimensions(double width, double height)
    {
        // Math.Round uses round-half-to-even by default, so 99.6 x 50.5 gives "100 x 50".
        int w = (int)Math.Round(width);
        int h = (int)Math.Round(height);
        return $"{w} x {h}";
    }
    public static string FormatPosition(double x, double y)
    {
        int px = (int)Math.Round(x);
        int py = (int)Math.Round(y);
        return $"({px}, {py})";
    }
    /// <summary>
    /// Returns the union of the rectangles. For example, (0,0,10,10) and (20,5,10,10) give
    /// (0,0,30,15). An empty list gives Rect.Empty.
    /// </summary>
    public static Rect ComputeAggregateBounds(IReadOnlyList<Rect> bounds)
    {
        if (bounds.Count == 0)
        {
            return Rect.Empty;
        }
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var r in bounds)
        {
            if (r.Left < minX) minX = r.Left;
            if (r.Top < minY) minY = r.Top;
            if (r.Right > maxX) maxX = r.Right;
            if (r.Bottom > maxY) maxY = r.Bottom;
        }
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }
    private void UpdateBadge(Rect aggregate, double canvasW, double canvasH, bool wasVisible)
    {
        string dimText = FormatDimensions(aggregate.Width, aggregate.Height);
        string posText = FormatPosition(aggregate.X, aggregate.Y);
        string combined = dimText + "  |  " + posText;
        // The width is estimated rather than measured, at 0.6 em per monospace character. For
        // example, "100 x 50  |  (0, 0)" has 19 characters, giving 19*6.6+16 = 141.4. The height
        // is always 11+8+4 = 23.
        double badgeW = combined.Length * BadgeFontSize * 0.6 + BadgePaddingX * 2;
        double badgeH = BadgeFontSize + BadgePaddingY * 2 + 4;
        var targetPos = ComputeBadgePosition(aggregate, canvasW, canvasH, badgeW, badgeH);
        // A badge is reused only if one exists and the overlay was already showing. Otherwise a
        // new badge is built.
        if (_badgeBorder != null && wasVisible)
        {
            if (_badgeBorder.Child is TextBlock tb)
            {
                tb.Text = combined;
            }
            double posDeltaX = Math.Abs(targetPos.X - _lastBadgePosition.X);
            double posDeltaY = Math.Abs(targetPos.Y - _lastBadgePosition.Y);
            // The half-pixel threshold keeps sub-pixel jitter from restarting the slide animation,
            // and _lastBadgePosition changes only when the badge actually moves.
            if (posDeltaX > 0.5 || posDeltaY > 0.5)
            {
                AnimateBadgePosition(_badgeBorder, targetPos);
                _lastBadgePosition = targetPos;
            }
        }
        else
        {
            // Clearing the canvas also removes a blueprint group left by the other mode.
            _layer.Canvas.Children.Clear();
            _badgeBorder = null;
            var badge = CreateBadge(combined);
            Canvas.SetLeft(badge, targetPos.X);
            Canvas.SetTop(badge, targetPos.Y);
            _layer.Canvas.Children.Add(badge);
            _badgeBorder = badge;
            _lastBadgePosition = targetPos;
            if (!wasVisible)
            {
                // The badge is created at opacity 0. On first show it fades in; a rebuild of an
                // already visible overlay is made opaque at once.
                AnimateBadgeAppear(badge);
            }
            else
            {
                badge.Opacity = 1.0;
            }
        }
    }
    /// <summary>
    /// The badge starts fully transparent and ignores hit testing, so it never catches mouse input
    /// meant for the design surface.
    /// </summary>
    private static Border CreateBadge(string text)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            FontFamily = MonospaceFont,
            FontSize = BadgeFontSize,
            Foreground = new SolidColorBrush(BadgeTextColor),
            IsHitTestVisible = false,
        };
        return new Border
        {
            Child = textBlock,
            Background = new SolidColorBrush(BadgeBackgroundColor),
            BorderBrush = new SolidColorBrush(BadgeBorderColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(BadgeCornerRadius),
            Padding = new Thickness(BadgePaddingX, BadgePaddingY, BadgePaddingX, BadgePaddingY),
            IsHitTestVisible = false,
            Opacity = 0.0,
        };
    }
    /// <summary>
    /// Over 150 ms the badge fades in and grows from 95% to full size about its centre. ScaleX and
    /// ScaleY need their own animation objects.
    /// </summary>
    private static void AnimateBadgeAppear(Border badge)
    {
        var fadeIn = new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromMilliseconds(150)))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var scale = new DoubleAnimation(0.95, 1.0, new Duration(TimeSpan.FromMilliseconds(150)))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var scaleY = new DoubleAnimation(0.95, 1.0, new Duration(TimeSpan.FromMilliseconds(150)))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var transform = new ScaleTransform(0.95, 0.95);
        // SetCurrentValue sets the transform and origin without replacing any local values.
        badge.SetCurrentValue(UIElement.RenderTransformProperty, transform);
        badge.SetCurrentValue(UIElement.RenderTransformOriginProperty, new Point(0.5, 0.5));
        badge.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
    }
    /// <summary>
    /// These animations give only a To value, so each one starts from the badge's current animated
    /// position. A move that interrupts another continues from wherever the badge is at that
    /// moment.
    /// </summary>
    private static void AnimateBadgePosition(Border badge, Point targetPos)
    {
        var moveX = new DoubleAnimation(targetPos.X, new Duration(TimeSpan.FromMilliseconds(100)))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var moveY = new DoubleAnimation(targetPos.Y, new Duration(TimeSpan.FromMilliseconds(100)))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        badge.BeginAnimation(Canvas.LeftProperty, moveX);
        badge.BeginAnimation(Canvas.TopProperty, moveY);
    }
    /// <summary>
    /// All parts are placed inside one child canvas so that a single opacity animation fades them
    /// together. For example, with aggregate (50,40,200,100) the width line runs at y=154 from x=50
    /// to 250, with "200" at left 141. The height line runs at x=36, with "100" at left 14. "(50,
    /// 40)" is placed at (50, 22).
    /// </summary>
    private void RebuildBlueprint(Rect aggregate, double canvasW, double canvasH, bool wasVisible)
    {
        _layer.Canvas.Children.Clear();
        _badgeBorder = null;
        var overlayGroup = new Canvas
        {
            IsHitTestVisible = false,
            Opacity = 0.0,
        };
        _layer.Canvas.Children.Add(overlayGroup);
        var lineBrush = new SolidColorBrush(BlueprintLineColor);
        var textBrush = new SolidColorBrush(BlueprintTextColor);
        var posTextBrush = new SolidColorBrush(PositionTextColor);
        double hDimY = aggregate.Bottom + DimLineOffset;
        AddDimensionLine(overlayGroup, lineBrush, new Point(aggregate.Left, hDimY), new Point(aggregate.Right, hDimY), true);
        string hLabel = $"{(int)Math.Round(aggregate.Width)}";
        double hLabelX = aggregate.Left + aggregate.Width / 2;
        AddDimensionLabel(overlayGroup, textBrush, hLabel, hLabelX, hDimY + 3, centerX: true);
        double vDimX = aggregate.Left - DimLineOffset;
        AddDimensionLine(overlayGroup, lineBrush, new Point(vDimX, aggregate.Top), new Point(vDimX, aggregate.Bottom), false);
        string vLabel = $"{(int)Math.Round(aggregate.Height)}";
        double vLabelY = aggregate.Top + aggregate.Height / 2;
        AddDimensionLabel(overlayGroup, textBrush, vLabel, vDimX - 4, vLabelY, rightAlign: true);
        string posLabel = FormatPosition(aggregate.X, aggregate.Y);
        AddDimensionLabel(overlayGroup, posTextBrush, posLabel, aggregate.Left, aggregate.Top - DimLineOffset - 4);
        if (!wasVisible)
        {
            var fadeIn = new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromMilliseconds(150)))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            overlayGroup.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }
        else
        {
            overlayGroup.Opacity = 1.0;
        }
    }
    /// <summary>
    /// A tick is drawn across each end of the line to mark the measured extent.
    /// </summary>
    private static void AddDimensionLine(Canvas canvas, Brush brush, Point start, Point end, bool isHorizontal)
    {
        canvas.Children.Add(new Line
        {
            X1 = start.X,
            Y1 = start.Y,
            X2 = end.X,
            Y2 = end.Y,
            Stroke = brush,
            StrokeThickness = 1.0,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        });
        AddTick(canvas, brush, start, isHorizontal);
        AddTick(canvas, brush, end, isHorizontal);
    }
    /// <summary>
    /// The tick is perpendicular to the line and centred on the point. For a horizontal line at
    /// (x,y) it runs from (x,y-3) to (x,y+3).
    /// </summary>
    private static void AddTick(Canvas canvas, Brush brush, Point pos, bool lineIsHorizontal)
    {
        double halfTick = TickLength / 2;
        double x1 = lineIsHorizontal ? pos.X : pos.X - halfTick;
        double y1 = lineIsHorizontal ? pos.Y - halfTick : pos.Y;
        double x2 = lineIsHorizontal ? pos.X : pos.X + halfTick;
        double y2 = lineIsHorizontal ? pos.Y + halfTick : pos.Y;
        canvas.Children.Add(new Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = brush,
            StrokeThickness = 1.0,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        });
    }
    private static void AddDimensionLabel(Canvas canvas, Brush textBrush, string text, double x, double y, bool centerX = false, bool rightAlign = false)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontFamily = MonospaceFont,
            FontSize = BlueprintFontSize,
            Foreground = textBrush,
            IsHitTestVisible = false,
        };
        // Label width is estimated at 0.6 em per character, as for the badge. centerX takes
        // precedence over rightAlign, and the y value sets the top edge unchanged.
        if (centerX)
        {
            double labelW = text.Length * BlueprintFontSize * 0.6;
            Canvas.SetLeft(tb, x - labelW / 2);
        }
        else if (rightAlign)
        {
            double labelW = text.Length * BlueprintFontSize * 0.6;
            Canvas.SetLeft(tb, x - labelW);
        }
        else
        {
            Canvas.SetLeft(tb, x);
        }
        Canvas.SetTop(tb, y);
        canvas.Children.Add(tb);
    }
}
