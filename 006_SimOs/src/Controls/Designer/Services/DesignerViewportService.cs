/*
 * Answers viewport queries and forwards zoom commands for a VisualDesignerControl. It converts
 * between normalized coordinates, which run from 0 to 1 across the image, and the control's space,
 * using the image's actual size, CurrentZoom and the pan transform. Methods that need the image
 * size fall back or do nothing while either dimension is zero or less. ViewportChanged
 * notifications are coalesced through the control's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace SimOs.Controls.Designer.Services
{
    /// <summary>
    /// Wraps <see cref="VisualDesignerControl"/>'s ScrollViewer for viewport queries and zoom-to commands.
    /// </summary>
    public sealed class DesignerViewportService : IDesignerViewportService, IDisposable
    {
        private readonly VisualDesignerControl _control;

        public double MinZoom { get; set; } = 0.1;
        public double MaxZoom { get; set; } = 10.0;

        private bool _pendingCoalesce;

        public DesignerViewportService(VisualDesignerControl control)
        {
            _control = control ?? throw new ArgumentNullException(nameof(control));
        }

        public Rect VisibleNormalizedRect => ComputeVisibleNormalizedRect();

        public double ZoomLevel => _control.CurrentZoom;

        public event EventHandler? ViewportChanged;

        public void ZoomToFit(bool animate = true)
        {
            _control.ZoomToFit();
        }

        public void ZoomToSelection(bool animate = true)
        {
            _control.ZoomToSelection();
        }

        /// <summary>
        /// Scales the normalized rect by the image size before handing it to the control with the
        /// fixed value 20. For example, (0.25, 0.25, 0.5, 0.5) on an 800×600 image becomes (200,
        /// 150, 400, 300). Before the image has a size, the call does nothing.
        /// </summary>
        public void ZoomToRect(Rect normalizedRect, bool animate = true)
        {
            double imgW = _control.ImageActualWidth;
            double imgH = _control.ImageActualHeight;
            if (imgW <= 0 || imgH <= 0) return;

            Rect canvasBounds = new Rect(
                normalizedRect.X * imgW,
                normalizedRect.Y * imgH,
                normalizedRect.Width * imgW,
                normalizedRect.Height * imgH);

            _control.ZoomToRect(canvasBounds, 20);
        }

        /// <summary>
        /// Without an image size, the zoom is still applied but with no center. Otherwise the point
        /// is placed at the current zoom and pan: x = 0.5 on an 800-wide image at zoom 2 with pan
        /// −100 gives 0.5·800·2 − 100 = 700.
        /// </summary>
        public void ZoomToPoint(Point normalized, double targetZoom, bool animate = true)
        {
            // Convert normalized position to canvas coords at current zoom
            double imgW = _control.ImageActualWidth;
            double imgH = _control.ImageActualHeight;
            if (imgW <= 0 || imgH <= 0)
            {
                _control.SetZoom(targetZoom);
                return;
            }

            TranslateTransform? pan = _control.PanTransform;
            double oldZoom = _control.CurrentZoom;
            double panX = pan?.X ?? 0;
            double panY = pan?.Y ?? 0;

            Point center = new Point(
                normalized.X * imgW * oldZoom + panX,
                normalized.Y * imgH * oldZoom + panY);

            _control.SetZoom(targetZoom, center);
        }

        /// <summary>
        /// The first call queues one event at Render priority, and later calls return early until
        /// that callback runs. The flag is cleared before raising, so a handler that calls this
        /// method again queues a fresh notification.
        /// </summary>
        public void NotifyViewportChanged()
        {
            if (_pendingCoalesce) return;
            _pendingCoalesce = true;
            _control.Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                _pendingCoalesce = false;
                ViewportChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        public void Dispose()
        {
            ViewportChanged = null;
        }

        /// <summary>
        /// Returns the whole image (0, 0, 1, 1) when there is no scroll viewer, no image size, or a
        /// zoom of zero or less. Otherwise it divides the scroll offset minus the pan, and the
        /// viewport size, by the scaled image size. For example, a 1000-wide image at zoom 2 is
        /// 2000 wide scaled, so offset 500 with an 800 viewport gives x 0.25 and width 0.4. X and Y
        /// are floored at 0 and width and height capped at 1 separately, so X + Width can exceed 1.
        /// </summary>
        private Rect ComputeVisibleNormalizedRect()
        {
            var sv = _control.InternalScrollViewer;
            if (sv == null) return new Rect(0, 0, 1, 1);

            double zoom = _control.CurrentZoom;
            double imgW = _control.ImageActualWidth;
            double imgH = _control.ImageActualHeight;

            if (imgW <= 0 || imgH <= 0 || zoom <= 0)
                return new Rect(0, 0, 1, 1);

            double panX = _control.PanTransform?.X ?? 0;
            double panY = _control.PanTransform?.Y ?? 0;

            // Visible area in scaled-image coords
            double visX = sv.HorizontalOffset - panX;
            double visY = sv.VerticalOffset - panY;
            double visW = sv.ViewportWidth;
            double visH = sv.ViewportHeight;

            // Normalize by scaled image size
            double scaledW = imgW * zoom;
            double scaledH = imgH * zoom;

            double normX = visX / scaledW;
            double normY = visY / scaledH;
            double normW = visW / scaledW;
            double normH = visH / scaledH;

            return new Rect(
                Math.Max(0, normX),
                Math.Max(0, normY),
                Math.Min(1, normW),
                Math.Min(1, normH));
        }
    }
}
