/*
 * Implements a designer input mode that drags the view by changing the designer's pan translation
 * while a mouse button is held. A mouse press records the starting screen point and current
 * translation, then captures the mouse on the scroll viewer. Each move sets the translation to the
 * start value plus the total pointer offset and refreshes the rulers. Releasing the same button
 * ends the drag and releases capture, and Deactivate does the same if a drag is still running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Modes
{
    internal sealed class PanMode : IDesignerInputMode
    {
        private readonly VisualDesignerControl _designer;
        private readonly ScrollViewer _scrollViewer;

        /// <summary>
        /// Snapshot taken at mouse down; moves compute the offset from this start point rather than
        /// from the previous move.
        /// </summary>
        private Point _panStartPoint;
        private double _panStartTranslateX;
        private double _panStartTranslateY;
        private bool _isPanning;
        /// <summary>
        /// Button that began the drag; only releasing this button ends it.
        /// </summary>
        private MouseButton? _panButton;

        public PanMode(VisualDesignerControl designer, ScrollViewer scrollViewer)
        {
            _designer = designer;
            _scrollViewer = scrollViewer;
        }

        public string Name => "Pan";
        public Cursor DefaultCursor => Cursors.Hand;

        public void Activate(IDesignerServices services) { }

        public void Deactivate()
        {
            // Capture is released only during a drag, so leaving the mode mid-drag does not leave
            // the scroll viewer holding the mouse.
            if (_isPanning)
            {
                _isPanning = false;
                _scrollViewer.ReleaseMouseCapture();
            }
            _panButton = null;
        }

        public void OnMouseDown(DesignerMouseEventArgs e)
        {
            // Without a pan transform there is nothing to move, so the press stays unhandled.
            if (_designer.PanTransform is null) return;

            _panStartPoint = e.ScreenPosition;
            _panStartTranslateX = _designer.PanTransform.X;
            _panStartTranslateY = _designer.PanTransform.Y;

            _isPanning = true;
            _panButton = e.Button;
            // Capture keeps move and release events arriving after the pointer leaves the viewer.
            _scrollViewer.CaptureMouse();
            _designer.SetCurrentValue(FrameworkElement.CursorProperty, Cursors.Hand);
            e.IsHandled = true;
        }

        public void OnMouseMove(DesignerMouseEventArgs e)
        {
            if (!_isPanning || _designer.PanTransform is null) return;

            // Example: start (100,100) with translation (20,0) and pointer at (130,90) gives delta
            // (30,-10), so the translation becomes (50,-10).
            var delta = e.ScreenPosition - _panStartPoint;
            _designer.PanTransform.SetCurrentValue(TranslateTransform.XProperty, _panStartTranslateX + delta.X);
            _designer.PanTransform.SetCurrentValue(TranslateTransform.YProperty, _panStartTranslateY + delta.Y);
            _designer.UpdateRulers();
            e.IsHandled = true;
        }

        public void OnMouseUp(DesignerMouseEventArgs e)
        {
            if (_isPanning && _panButton == e.Button)
            {
                _isPanning = false;
                _panButton = null;
                _scrollViewer.ReleaseMouseCapture();
                e.IsHandled = true;
            }
        }

        public void OnKeyDown(KeyEventArgs e) { }
        public void OnKeyUp(KeyEventArgs e) { }
    }
}
