/*
 * Draws one device region as a shaped, clickable overlay on top of an image, with region
 * coordinates stored as fractions of the image size and scaled by ImageWidth and ImageHeight.
 * Changes to the region or the image dimensions rebuild the PART_Shape geometry and reposition the
 * control. Selection, highlight, activity, colour and LED samples only recompute fill, stroke and
 * label colours. Mouse clicks, Enter or Space, and UI Automation invocation all end in the same
 * RegionClicked routed event. The template must be applied first, since both update paths return
 * early until PART_Shape has been found.
 */
namespace SimOs.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using SimOs.Core.Visualizer.Models;
    using SimOs.Core.Visualizer.Shapes;

    public class RegionOverlay : Control
    {
        public static readonly DependencyProperty RegionProperty =
            DependencyProperty.Register(nameof(Region), typeof(DeviceRegion), typeof(RegionOverlay),
                new PropertyMetadata(null, OnRegionChanged));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(RegionOverlay),
                new PropertyMetadata(false, OnVisualStateChanged));

        public static readonly DependencyProperty IsHighlightedProperty =
            DependencyProperty.Register(nameof(IsHighlighted), typeof(bool), typeof(RegionOverlay),
                new PropertyMetadata(false, OnVisualStateChanged));

        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(RegionOverlay),
                new PropertyMetadata(false, OnVisualStateChanged));

        public static readonly DependencyProperty OverlayColorProperty =
            DependencyProperty.Register(nameof(OverlayColor), typeof(Color?), typeof(RegionOverlay),
                new PropertyMetadata(null, OnVisualStateChanged));

        public static readonly DependencyProperty OverlayLedSamplesProperty =
            DependencyProperty.Register(nameof(OverlayLedSamples), typeof(IReadOnlyList<RegionLedSample>), typeof(RegionOverlay),
                new PropertyMetadata(null, OnVisualStateChanged));

        /// <summary>
        /// Used only in the idle state; active, selected and highlighted states replace it with
        /// fixed opacities in UpdateVisualState.
        /// </summary>
        public static readonly DependencyProperty OverlayOpacityProperty =
            DependencyProperty.Register(nameof(OverlayOpacity), typeof(double), typeof(RegionOverlay),
                new PropertyMetadata(0.3, OnVisualStateChanged));

        public static readonly DependencyProperty IsInteractiveProperty =
            DependencyProperty.Register(nameof(IsInteractive), typeof(bool), typeof(RegionOverlay),
                new PropertyMetadata(true, OnVisualStateChanged));

        /// <summary>
        /// Pixel size of the displayed image; every normalized bound is multiplied by this, and a
        /// non-positive value stops UpdateGeometry from doing any layout.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty =
            DependencyProperty.Register(nameof(ImageWidth), typeof(double), typeof(RegionOverlay),
                new PropertyMetadata(0.0, OnDimensionsChanged));

        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register(nameof(ImageHeight), typeof(double), typeof(RegionOverlay),
                new PropertyMetadata(0.0, OnDimensionsChanged));

        public static readonly DependencyProperty ShowLabelProperty =
            DependencyProperty.Register(nameof(ShowLabel), typeof(bool), typeof(RegionOverlay),
                new PropertyMetadata(true));

        /// <summary>
        /// Bubbling, so a parent can handle clicks from all overlays with one handler and tell them
        /// apart by the event source.
        /// </summary>
        public static readonly RoutedEvent RegionClickedEvent =
            EventManager.RegisterRoutedEvent(nameof(RegionClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RegionOverlay));

        private TextBlock? _labelTextBlock;

        private Path? _shapePath;
        /// <summary>
        /// Region captured at press time; the release only counts as a click if Region is still
        /// that same instance.
        /// </summary>
        private DeviceRegion? _pressedRegion;
        /// <summary>
        /// Set only between an accepted left press and its release or cancellation; otherwise null,
        /// so a stray release never matches it.
        /// </summary>
        private MouseButton? _pressedButton;

        static RegionOverlay()
        {
            // Makes the control look up its default style under its own type key, which is where
            // PART_Shape and PART_Label come from.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RegionOverlay),
                new FrameworkPropertyMetadata(typeof(RegionOverlay)));
        }

        public DeviceRegion? Region
        {
            get => (DeviceRegion?)GetValue(RegionProperty);
            set => SetValue(RegionProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public bool IsHighlighted
        {
            get => (bool)GetValue(IsHighlightedProperty);
            set => SetValue(IsHighlightedProperty, value);
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public Color? OverlayColor
        {
            get => (Color?)GetValue(OverlayColorProperty);
            set => SetValue(OverlayColorProperty, value);
        }

        public IReadOnlyList<RegionLedSample>? OverlayLedSamples
        {
            get => (IReadOnlyList<RegionLedSample>?)GetValue(OverlayLedSamplesProperty);
            set => SetValue(OverlayLedSamplesProperty, value);
        }

        public double OverlayOpacity
        {
            get => (double)GetValue(OverlayOpacityProperty);
            set => SetValue(OverlayOpacityProperty, value);
        }

        public bool IsInteractive
        {
            get => (bool)GetValue(IsInteractiveProperty);
            set => SetValue(IsInteractiveProperty, value);
        }

        public double ImageWidth
        {
            get => (double)GetValue(ImageWidthProperty);
            set => SetValue(ImageWidthProperty, value);
        }

        public double ImageHeight
        {
            get => (double)GetValue(ImageHeightProperty);
            set => SetValue(ImageHeightProperty, value);
        }
        public bool ShowLabel
        {
            get => (bool)GetValue(ShowLabelProperty);
            set => SetValue(ShowLabelProperty, value);
        }

        public event RoutedEventHandler RegionClicked
        {
            add { AddHandler(RegionClickedEvent, value); }
            remove { RemoveHandler(RegionClickedEvent, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Both parts are optional: a missing part becomes null and the update methods skip
            // whatever depends on it.
            _shapePath = GetTemplateChild("PART_Shape") as Path;
            _labelTextBlock = GetTemplateChild("PART_Label") as TextBlock;
            // Region, dimensions and state may have been set before the template existed, so both
            // updates are replayed now.
            UpdateGeometry();
            UpdateVisualState();
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RegionOverlayAutomationPeer(this);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Enter and Space act as a click only when the control is enabled and interactive;
            // marking the event handled stops it from bubbling on.
            if (IsInteractive && IsEnabled && e.Key is Key.Enter or Key.Space)
            {
                RaiseRegionClicked();
                e.Handled = true;
            }
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            // Refreshes so the keyboard-focus outline is added or removed.
            UpdateVisualState();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (IsInteractive)
            {
                // SetCurrentValue changes the value without replacing any binding on
                // IsHighlighted.
                SetCurrentValue(IsHighlightedProperty, true);
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears hover whether or not the control is interactive, and abandons any press still
            // in progress.
            SetCurrentValue(IsHighlightedProperty, false);
            CancelPointerPress();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            if (IsInteractive && e.ChangedButton == MouseButton.Left)
            {
                // Records the press and captures the mouse so the matching release is delivered
                // here even if the pointer ends over another element.
                _pressedRegion = Region;
                _pressedButton = e.ChangedButton;
                CaptureMouse();
                e.Handled = true;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            // A click needs the button that was pressed and the same Region instance; with no
            // recorded press, _pressedButton is null and the test fails.
            if (IsInteractive &&
                _pressedButton == e.ChangedButton &&
                ReferenceEquals(_pressedRegion, Region))
            {
                // Clearing first releases capture before handlers run; the OnLostMouseCapture call
                // this triggers finds nothing left to clear.
                CancelPointerPress();
                RaiseRegionClicked();
                e.Handled = true;
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Any loss of capture, from the release above or from elsewhere, drops the pending
            // press so a later mouse-up is not treated as a click.
            CancelPointerPress();
        }

        private void CancelPointerPress()
        {
            _pressedRegion = null;
            _pressedButton = null;

            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Internal so the automation peer raises exactly the same event as mouse and keyboard
        /// input.
        /// </summary>
        internal void RaiseRegionClicked()
        {
            RaiseEvent(new RoutedEventArgs(RegionClickedEvent, this));
        }

        private static void OnRegionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RegionOverlay overlay)
            {
                // A press begun on the old region must not complete as a click on the new one.
                overlay.CancelPointerPress();
                overlay.UpdateGeometry();
                overlay.UpdateVisualState();
            }
        }

        private static void OnDimensionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RegionOverlay overlay)
            {
                overlay.UpdateGeometry();
                // Of the visual state, only the LED gradient depends on image size, so fills are
                // recomputed only when samples exist.
                if (overlay.OverlayLedSamples != null)
                {
                    overlay.UpdateVisualState();
                }
            }
        }

        private static void OnVisualStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RegionOverlay overlay)
            {
                // Turning interactivity off drops a press in progress so its release cannot raise
                // RegionClicked.
                if (ReferenceEquals(e.Property, IsInteractiveProperty) && e.NewValue is false)
                {
                    overlay.CancelPointerPress();
                }

                overlay.UpdateVisualState();
            }
        }

        private void UpdateGeometry()
        {
            // Without the shape part, a region, or positive image dimensions, nothing is laid out
            // and the previous geometry and position stay.
            if (_shapePath == null || Region == null || ImageWidth <= 0 || ImageHeight <= 0)
            {
                return;
            }

            var bounds = Region.Bounds;
            // Unknown shape values get an empty geometry, so the control is still sized and placed
            // but draws nothing.
            var geometry = Region.Shape switch
            {
                RegionShape.Circle => CreateCircleGeometry(bounds),
                RegionShape.Rectangle => CreateRectangleGeometry(bounds),
                RegionShape.Ellipse => CreateEllipseGeometry(bounds),
                RegionShape.Polygon => CreatePolygonGeometry(bounds),
                _ => Geometry.Empty
            };

            _shapePath.SetCurrentValue(Path.DataProperty, geometry);

            // Bounds are fractions of the image: bounds.X = 0.25 with ImageWidth = 800 puts the
            // overlay at Canvas.Left 200, and bounds.Width = 0.1 makes it 80 wide; geometries are
            // then drawn in local coordinates starting at (0,0).
            Canvas.SetLeft(this, bounds.X * ImageWidth);
            Canvas.SetTop(this, bounds.Y * ImageHeight);
            SetCurrentValue(WidthProperty, bounds.Width * ImageWidth);
            SetCurrentValue(HeightProperty, bounds.Height * ImageHeight);

            // Shift the label so that it appears near the centroid of the polygon
            if (_labelTextBlock != null && Region.Shape == RegionShape.Polygon && bounds.Points is { Count: >= 3 })
            {
                var local = ComputePolygonCentroid(bounds.Points);
                var localX = (local.X - bounds.X) * ImageWidth;
                var localY = (local.Y - bounds.Y) * ImageHeight;
                // Offsets are measured from the overlay's midpoint using the Width just set: with
                // bounds.X = 0.1, bounds.Width = 0.2 and ImageWidth = 1000 the overlay is 200
                // wide, a centroid X of 0.15 lands at local 50, and shiftX = 50 - 100 = -50.
                var shiftX = localX - Width / 2;
                var shiftY = localY - Height / 2;
                // Equal and opposite margins move the label by (shiftX, shiftY) without changing
                // the space it is given.
                _labelTextBlock.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(shiftX, shiftY, -shiftX, -shiftY));
            }
            else if (_labelTextBlock != null)
            {
                // Other shapes reset the margin so a shift left by an earlier polygon region does
                // not linger.
                _labelTextBlock.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness());
            }
        }

        /// <summary>
        /// Area-weighted centroid by the shoelace formula, in the same normalized coordinates as
        /// the points; the wrapped index adds the edge from the last point back to the first. For
        /// the square (0,0),(1,0),(1,1),(0,1) the cross terms are 0, 1, 1, 0, so area is 1, both
        /// sums are 3, and the result is (3/6, 3/6) = (0.5, 0.5).
        /// </summary>
        private static Point ComputePolygonCentroid(IReadOnlyList<NormalizedPoint> points)
        {
            double area = 0;
            double cx = 0;
            double cy = 0;
            int n = points.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double cross = points[i].X * points[j].Y - points[j].X * points[i].Y;
                area += cross;
                cx += (points[i].X + points[j].X) * cross;
                cy += (points[i].Y + points[j].Y) * cross;
            }

            // Both sums are divided by the same signed area, so clockwise and counter-clockwise
            // point orders give the same centroid.
            area *= 0.5;
            // Near-zero area means collinear or repeated points, where dividing by 6 * area would
            // produce huge or infinite values.
            if (Math.Abs(area) < 1e-10)
            {
                // Degenerate polygon — fall back to simple average
                double sumX = 0, sumY = 0;
                foreach (var p in points)
                {
                    sumX += p.X;
                    sumY += p.Y;
                }

                return new Point(sumX / n, sumY / n);
            }

            cx /= 6.0 * area;
            cy /= 6.0 * area;
            return new Point(cx, cy);
        }

        private Geometry CreateCircleGeometry(RegionBounds bounds)
        {
            // Compute radius and center in real logical pixels
            var (realCenterX, realCenterY, radius) = RegionCircleGeometry.ResolvePixels(bounds.X, bounds.Y, bounds.Width, bounds.Height, bounds.Radius, ImageWidth, ImageHeight);
            
            // The Path is placed within the canvas at `Region.X * ImageWidth`
            // So we offset the circle geometry center by `realCenterX`.
            var centerPoint = new Point(realCenterX - (bounds.X * ImageWidth), realCenterY - (bounds.Y * ImageHeight));

            // One radius for both axes keeps the circle round even when the bounds box is not
            // square.
            return new EllipseGeometry(centerPoint, radius, radius);
        }

        private Geometry CreateRectangleGeometry(RegionBounds bounds)
        {
            // Covers the whole control, which UpdateGeometry has already sized to the bounds.
            var rect = new Rect(0, 0, bounds.Width * ImageWidth, bounds.Height * ImageHeight);
            return new RectangleGeometry(rect);
        }

        private Geometry CreateEllipseGeometry(RegionBounds bounds)
        {
            // Inscribed in the control's box: a 200 x 100 box gives center (100, 50) and radii 100
            // and 50.
            var centerX = (bounds.Width * ImageWidth) / 2;
            var centerY = (bounds.Height * ImageHeight) / 2;
            var radiusX = (bounds.Width * ImageWidth) / 2;
            var radiusY = (bounds.Height * ImageHeight) / 2;

            return new EllipseGeometry(new Point(centerX, centerY), radiusX, radiusY);
        }

        private Geometry CreatePolygonGeometry(RegionBounds bounds)
        {
            // Fewer than three points enclose no area, so nothing is drawn.
            if (bounds.Points == null || bounds.Points.Count < 3)
            {
                return Geometry.Empty;
            }

            // Subtracting the bounds origin before scaling makes each point local to the overlay,
            // matching the Canvas offset set in UpdateGeometry.
            var firstPoint = bounds.Points[0];
            var figure = new PathFigure
            {
                StartPoint = new Point(
                    (firstPoint.X - bounds.X) * ImageWidth,
                    (firstPoint.Y - bounds.Y) * ImageHeight),
                IsClosed = true
            };

            // IsClosed supplies the final edge back to the start point, so segments are only added
            // for the points after the first.
            for (int i = 1; i < bounds.Points.Count; i++)
            {
                var point = bounds.Points[i];
                figure.Segments.Add(new LineSegment(
                    new Point(
                        (point.X - bounds.X) * ImageWidth,
                        (point.Y - bounds.Y) * ImageHeight),
                    true));
            }

            return new PathGeometry(new[] { figure });
        }

        private void UpdateVisualState()
        {
            if (_shapePath == null)
            {
                return;
            }

            Color fillColor;
            // Fill colour priority: an explicit OverlayColor, then active, selected, highlighted,
            // and gray when idle.
            if (OverlayColor is { } overlayColor)
            {
                fillColor = overlayColor;
            }
            else if (IsActive)
            {
                fillColor = Colors.LimeGreen;
            }
            else if (IsSelected)
            {
                fillColor = Colors.DodgerBlue;
            }
            else if (IsHighlighted)
            {
                fillColor = Colors.White;
            }
            else
            {
                fillColor = Colors.Gray;
            }

            double opacity = OverlayOpacity;

            // Opacity follows state independently of colour, so even an explicit OverlayColor is
            // drawn at 0.8 while active.
            if (IsActive)
            {
                opacity = 0.8;
            }
            else if (IsSelected)
            {
                opacity = 0.6;
            }
            else if (IsHighlighted)
            {
                opacity = 0.5;
            }

            Brush fillBrush;
            // The LED gradient is used only when OverlayColor is also set; without it the samples
            // are ignored and a solid brush is drawn.
            if (OverlayColor is not null && CreateLedGradientFill() is { } gradient)
            {
                gradient.Opacity = opacity;
                // Opacity must be set before Freeze, since a frozen brush can no longer be
                // changed.
                gradient.Freeze();
                fillBrush = gradient;

                // Label contrast is judged against the average LED colour rather than
                // OverlayColor; the samples are non-null here because a gradient was only created
                // when they were set.
                fillColor = AverageLedColor(OverlayLedSamples!);
            }
            else
            {
                var solid = new SolidColorBrush(fillColor);
                solid.Opacity = opacity;
                fillBrush = solid;
            }

            _shapePath.SetCurrentValue(Shape.FillProperty, fillBrush);

            // Selection or direct keyboard focus gives a solid 2px white outline, hover a
            // half-transparent 1px one, and an idle overlay none.
            if (IsSelected)
            {
                _shapePath.SetCurrentValue(Shape.StrokeProperty, new SolidColorBrush(Colors.White));
                _shapePath.SetCurrentValue(Shape.StrokeThicknessProperty, 2.0);
            }
            else if (IsKeyboardFocused)
            {
                _shapePath.SetCurrentValue(Shape.StrokeProperty, new SolidColorBrush(Colors.White));
                _shapePath.SetCurrentValue(Shape.StrokeThicknessProperty, 2.0);
            }
            else if (IsHighlighted)
            {
                _shapePath.SetCurrentValue(Shape.StrokeProperty, new SolidColorBrush(Colors.White) { Opacity = 0.5 });
                _shapePath.SetCurrentValue(Shape.StrokeThicknessProperty, 1.0);
            }
            else
            {
                _shapePath.SetCurrentValue(Shape.StrokeProperty, null);
                _shapePath.SetCurrentValue(Shape.StrokeThicknessProperty, 0.0);
            }

            if (_labelTextBlock != null)
            {
                // The shadow takes the opposite colour to the text, so the label keeps an outline
                // on both light and dark fills.
                var idealTextColor = ComputeIdealLabelColor(fillColor, opacity);
                _labelTextBlock.SetCurrentValue(Control.ForegroundProperty, new SolidColorBrush(idealTextColor));
                _labelTextBlock.SetCurrentValue(UIElement.EffectProperty, new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = idealTextColor == Colors.Black ? Colors.White : Colors.Black,
                    ShadowDepth = 1,
                    BlurRadius = 2,
                    Opacity = 0.8
                });
            }
        }

        /// <summary>
        /// Returns null when no samples or no region is set; otherwise the brush comes from
        /// RegionLedGradient.Create using the samples, the region bounds and the image size.
        /// </summary>
        private System.Windows.Media.LinearGradientBrush? CreateLedGradientFill()
        {
            if (OverlayLedSamples is not { } samples || Region is not { } region)
            {
                return null;
            }

            return RegionLedGradient.Create(samples, region.Bounds, ImageWidth, ImageHeight);
        }

        /// <summary>
        /// Integer mean per channel, truncated: red values 255 and 0 average to 127.
        /// </summary>
        private static Color AverageLedColor(IReadOnlyList<RegionLedSample> samples)
        {
            int r = 0, g = 0, b = 0;
            foreach (var s in samples) { r += s.Color.R; g += s.Color.G; b += s.Color.B; }
            return Color.FromRgb((byte)(r / samples.Count), (byte)(g / samples.Count), (byte)(b / samples.Count));
        }

        /// <summary>
        /// Only the RGB channels of fillColor are used; its alpha is ignored and opacity stands in
        /// for it. White highlighted at 0.5 blends to about 0.55 per channel, so luminance is about
        /// 0.55 and the text is black; idle Gray at 0.3 blends to about 0.22, so the text is white.
        /// </summary>
        private static Color ComputeIdealLabelColor(Color fillColor, double opacity)
        {
            // Blend against a subtle dark base representing the --sim-substrate-base value (#1a1a1a)
            double baseR = 26 / 255.0;
            double baseG = 26 / 255.0;
            double baseB = 26 / 255.0;

            double fR = opacity * (fillColor.R / 255.0) + (1 - opacity) * baseR;
            double fG = opacity * (fillColor.G / 255.0) + (1 - opacity) * baseG;
            double fB = opacity * (fillColor.B / 255.0) + (1 - opacity) * baseB;

            // Relative luminance perception formula: 0.2126 * R + 0.7152 * G + 0.0722 * B
            double luminance = (0.2126 * fR) + (0.7152 * fG) + (0.0722 * fB);
            // Fills brighter than 0.45 get dark text, all others light text.
            return luminance > 0.45 ? Colors.Black : Colors.White;
        }
    }

    /// <summary>
    /// Exposes each overlay to UI Automation as an invokable, selectable list item whose invocation
    /// and selection both raise RegionClicked.
    /// </summary>
    internal sealed class RegionOverlayAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider, ISelectionItemProvider
    {
        public RegionOverlayAutomationPeer(RegionOverlay owner)
            : base(owner)
        {
        }

        private RegionOverlay Overlay => (RegionOverlay)Owner;

        /// <summary>
        /// Read straight from the control; the peer keeps no state of its own.
        /// </summary>
        public bool IsSelected => Overlay.IsSelected;

        /// <summary>
        /// No selection container is reported for these items.
        /// </summary>
        public IRawElementProviderSimple? SelectionContainer => null;

        /// <summary>
        /// Selecting through automation raises RegionClicked like a click and does not set
        /// IsSelected itself.
        /// </summary>
        public void AddToSelection()
        {
            Invoke();
        }

        public void RemoveFromSelection()
        {
            // Unlike selection, deselection writes IsSelected directly and raises no event.
            Overlay.IsSelected = false;
        }

        public void Select()
        {
            Invoke();
        }

        public void Invoke()
        {
            // Same guard as keyboard input, but automation clients get ElementNotEnabledException
            // instead of a silent no-op.
            if (!Overlay.IsEnabled || !Overlay.IsInteractive)
            {
                throw new ElementNotEnabledException();
            }

            Overlay.RaiseRegionClicked();
        }

        protected override string GetClassNameCore()
        {
            return nameof(RegionOverlay);
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            // Reported as a list item, which fits the SelectionItem pattern it also supports.
            return AutomationControlType.ListItem;
        }

        protected override string GetNameCore()
        {
            // Name fallback order: an explicitly set automation name, then the region's Label, its
            // Tooltip, its Id, and an empty string when no region is set.
            var name = base.GetNameCore();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            var region = Overlay.Region;
            var label = region?.Label;
            if (!string.IsNullOrWhiteSpace(label))
            {
                return label;
            }

            var tooltip = region?.Tooltip;
            if (!string.IsNullOrWhiteSpace(tooltip))
            {
                return tooltip;
            }

            return region?.Id ?? string.Empty;
        }

        public override object? GetPattern(PatternInterface patternInterface)
        {
            // The peer itself implements both patterns; every other pattern request goes to the
            // base peer.
            return patternInterface switch
            {
                PatternInterface.Invoke => this,
                PatternInterface.SelectionItem => this,
                _ => base.GetPattern(patternInterface)
            };
        }
    }
}
