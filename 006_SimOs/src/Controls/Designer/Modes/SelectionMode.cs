/*
 * Turns mouse and keyboard input on the designer surface into a state machine kept in State. Each
 * gesture goes from Idle to a pending state, becomes active (Dragging, MarqueeSelecting, Resizing)
 * only after the pointer passes the drag threshold, and returns to Idle through ResetToIdle. Moves
 * and resizes work in normalized 0–1 coordinates: canvas pixels are divided by the designer's
 * image size. Moves and resizes also consult a snap engine through a nested scene adapter that
 * reads the designer's registered items, guides and grid. Overlay visuals (marquee, resize
 * handles, shadows, draw preview, snap guides, measurement readouts) live in named designer layers
 * and are cleared when a gesture completes, is cancelled or loses capture, and on Deactivate.
 * Activate must run first so that the resize handles follow selection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SimOs.Controls.Designer.Services;
using SimOs.Controls.Designer.Snap;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Services;
using SimOs.Resources.Strings;

namespace SimOs.Controls.Designer.Modes
{
    /// <summary>
    /// Default designer mode: empty-space press + marquee drag; item press + drag or click; handle drag for resize;
    /// empty-space press + drag for shape creation; arrow-key nudge for selected items.
    /// </summary>
    internal sealed class SelectionMode : SimOs.Controls.Designer.Services.IDesignerInputMode
    {
        /// <summary>
        /// Distance in screen pixels, measured from the press point, that the pointer must travel
        /// before a pending drag, marquee or resize becomes active; anything shorter ends as a
        /// click. ExceedsThreshold compares with &gt;=, so a move of exactly 4 px (dx 0, dy 4)
        /// already starts the gesture.
        /// </summary>
        private const double DragThresholdPixels = 4.0;
        /// <summary>
        /// Visual diameter of the corner handles. RenderHandlesForItem shifts them by half of this
        /// (5 px) so they sit centred on the item's corners, and edge handles use this value minus
        /// 4 (6 px) as their thickness.
        /// </summary>
        private const double ResizeHandleSize = 10.0;
        /// <summary>
        /// Handle hit areas are widened around their centre to at least this size, so a 10 px
        /// corner handle accepts presses across a 24×24 square, 7 px beyond each side.
        /// </summary>
        private const double ResizeHandleMinimumHitSize = 24.0;
        /// <summary>
        /// Length of an edge handle along the edge it sits on; its thickness comes from
        /// ResizeHandleSize.
        /// </summary>
        private const double EdgeHandleLength = 16.0;
        /// <summary>
        /// Once the cursor moves this many screen pixels away from the point where a Tab cycle
        /// began, the cycle's item list is discarded and the next Tab probes again.
        /// </summary>
        private const double TabCycleResetThresholdPixels = 10.0;

        /// <summary>
        /// All overlay brushes are created once, frozen and shared by every instance and by every
        /// visual they fill.
        /// </summary>
        private static readonly Brush MarqueeFill = CreateFrozenBrush(Color.FromArgb(0x1E, 0x64, 0xB4, 0xFF));
        private static readonly Brush MarqueeStroke = CreateFrozenBrush(Color.FromArgb(0xB4, 0x64, 0xB4, 0xFF));
        private static readonly Brush ShadowBrush = CreateFrozenBrush(Color.FromArgb(0x50, 0xC8, 0xC8, 0xC8));
        private static readonly Brush HandleFill = CreateFrozenBrush(Colors.White);
        private static readonly Brush HandleStroke = CreateFrozenBrush(Color.FromRgb(0x00, 0x78, 0xD4));
        private static readonly Brush HandleGlow = CreateFrozenBrush(Color.FromArgb(0x3C, 0x00, 0x78, 0xD4));

        /// <summary>
        /// Source of layers, selection, the item registry and image size, and the target of every
        /// raised gesture event.
        /// </summary>
        private readonly VisualDesignerControl _designer;
        /// <summary>
        /// Owner of mouse capture during gestures, and the reference element from which screen
        /// points are translated into canvas points.
        /// </summary>
        private readonly ScrollViewer _scrollViewer;

        // Snap engine
        private ISnapEngine? _snapEngine;
        /// <summary>
        /// Adapter that gives the snap engine live access to the designer's items, guides and grid
        /// settings; it is set to null on Deactivate.
        /// </summary>
        private InputHandlerSnapScene? _snapScene;
        /// <summary>
        /// Null when the designer had no "SnapGuides" layer at construction; snap clearing then
        /// falls back to emptying that layer directly.
        /// </summary>
        private SnapVisualRenderer? _snapVisualRenderer;
        /// <summary>
        /// Result of the latest snap evaluation during a drag or resize. Winners may be stripped
        /// from it before it is rendered, and it is reset to null when the gesture ends.
        /// </summary>
        private SnapResult? _lastSnapResult;

        // Drag state
        private DesignerDragContext? _dragContext;

        // Resize state
        private DesignerResizeContext? _resizeContext;
        /// <summary>
        /// Makes sure the resize-limit status message is announced at most once per resize gesture;
        /// BeginResize resets it.
        /// </summary>
        private bool _resizeLimitAnnounced;

        // Draw state
        private DesignerDrawContext? _drawContext;
        /// <summary>
        /// Dashed draw preview, added lazily to the SnapGuides layer on the first draw move.
        /// CompleteDrawing and the cancel paths drop the field after calling ResetSnapVisuals.
        /// </summary>
        private Rectangle? _drawPreview;
        /// <summary>
        /// Most recent cursor position during drawing; CompleteDrawing uses it, not the release
        /// position, as the far corner of the new item.
        /// </summary>
        private Point _lastDrawCanvasPoint;

        // Mouse press tracking
        private Point _mouseDownScreenPoint;
        /// <summary>
        /// Item under the press, or the owner of the pressed handle; null for a press on empty
        /// space. ResetToIdle clears it.
        /// </summary>
        private IDesignerItem? _mouseDownItem;
        /// <summary>
        /// Handle direction captured at press time; BeginResize needs it to start the resize, and
        /// it stays null for non-handle presses.
        /// </summary>
        private ResizeDirection? _mouseDownResizeDirection;

        // Marquee state
        private Rectangle? _marqueeRect;

        // Hover tracking
        private IDesignerItem? _hoveredItem;

        // Measurement state
        private bool _measurementActive;
        /// <summary>
        /// Updated on every mouse move in every state, so Tab cycling can probe the last known
        /// cursor position and measure how far it has moved since.
        /// </summary>
        private Point _lastCursorScreenPoint;
        private Point _lastCursorCanvasPoint;

        // Tab cycling state
        private List<IDesignerItem>? _tabCycleItems;
        /// <summary>
        /// -1 means no item has been picked yet: the first Tab then selects index 0, and the first
        /// Shift+Tab selects the last item.
        /// </summary>
        private int _tabCycleIndex = -1;
        /// <summary>
        /// Screen point where the current Tab cycle was captured; ResetTabCycleIfMoved measures
        /// from here.
        /// </summary>
        private Point _tabCycleOriginScreen;

        // Transition gating: tracks the pointer button that initiated the current gesture.
        private MouseButton? _gestureButton;

        // Snap activation delay
        private System.Windows.Threading.DispatcherTimer? _snapActivationTimer;
        /// <summary>
        /// Stays false during the first 60 ms of a drag, until the activation timer ticks; while
        /// false, HandleDragMove skips snap evaluation and moves items by the raw cursor delta.
        /// </summary>
        private bool _snapActive;
        /// <summary>
        /// Pointer device of the press that started the gesture. Snap tolerances are resolved for
        /// it, and ResetToIdle sets it back to Mouse.
        /// </summary>
        private PointerDeviceKind _gesturePointerDevice;
        /// <summary>
        /// Whether each axis had a snap winner on the previous drag move, so the snap sound plays
        /// only when an axis goes from unsnapped to snapped.
        /// </summary>
        private bool _previousHadWinnerX;
        private bool _previousHadWinnerY;

        // Lifetime state
        private bool _isActivated;
        /// <summary>
        /// One-shot guards that are never reset: Activate and Deactivate each run their body at
        /// most once per instance, and Activate does nothing after a Deactivate.
        /// </summary>
        private bool _isDeactivated;

        /// <summary>
        /// Uses the supplied snap engine, or the factory default when none is given. The renderer
        /// is created only if the SnapGuides layer exists at this moment; a layer added later is
        /// not picked up by this instance.
        /// </summary>
        public SelectionMode(VisualDesignerControl designer, ScrollViewer scrollViewer,
                             ISnapEngine? snapEngine = null)
        {
            _designer = designer;
            _scrollViewer = scrollViewer;
            _snapScene = new InputHandlerSnapScene(this);
            _snapEngine = snapEngine ?? SnapEngineFactory.CreateDefault();
            var snapLayer = _designer.GetLayer("SnapGuides");
            if (snapLayer is not null)
                _snapVisualRenderer = new SnapVisualRenderer(snapLayer.Canvas);
        }

        public string Name => "Select";

        /// <summary>
        /// Crosshair while drawing is allowed and a tool is chosen, arrow otherwise. ResetToIdle
        /// applies it to the designer at the end of every gesture.
        /// </summary>
        public System.Windows.Input.Cursor DefaultCursor =>
            _designer.AllowDrawing && _designer.DrawingTool != DesignerDrawingTool.None
                ? System.Windows.Input.Cursors.Cross
                : System.Windows.Input.Cursors.Arrow;

        /// <summary>Gets the current interaction state (public for testing).</summary>
        public DesignerInteractionState State { get; private set; } = DesignerInteractionState.Idle;

        /// <summary>
        /// Subscribes to selection changes so the resize handles are rebuilt whenever the selection
        /// changes; Deactivate removes the handler.
        /// </summary>
        public void Activate(IDesignerServices services)
        {
            if (_isActivated) return;
            _isActivated = true;
            _designer.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// A running gesture is first ended through OnLostCapture, which reverts drags and resizes.
        /// The finally block tears down even if that cancellation throws. Afterwards the engine,
        /// scene and renderer are null, so every later snap branch is skipped.
        /// </summary>
        public void Deactivate()
        {
            if (_isDeactivated) return;
            _isDeactivated = true;
            try
            {
                // Clean up any in-progress gesture.
                if (State != DesignerInteractionState.Idle)
                    OnLostCapture();
            }
            finally
            {
                _designer.SelectionChanged -= OnSelectionChanged;
                _gestureButton = null;
                StopSnapActivationTimer();
                _snapEngine?.Reset();
                _snapEngine = null;
                _snapScene = null;
                _snapVisualRenderer?.Clear(true);
                _snapVisualRenderer = null;
                ClearHoverState();
                ClearMeasurementVisuals();
                _tabCycleItems = null;
                _tabCycleIndex = -1;
            }
        }

        // ---------------------------------------------------------------
        // Input handlers
        // ---------------------------------------------------------------

        public void OnMouseDown(DesignerMouseEventArgs e)
        {
            // Only the left button starts gestures, and a press during a running gesture is
            // ignored, so _gestureButton always names the button that began it.
            if (e.Button != MouseButton.Left) return;
            if (State != DesignerInteractionState.Idle) return;
            _gestureButton = e.Button;

            // Left-button press: existing select/drag/resize behavior.
            HandleLeftMouseDown(e);
        }

        public void OnMouseMove(DesignerMouseEventArgs e)
        {
            // Recorded before the state switch so Tab cycling and measurement have a current
            // cursor position whatever the state.
            _lastCursorCanvasPoint = GetCanvasPoint(e.ScreenPosition);
            _lastCursorScreenPoint = e.ScreenPosition;

            switch (State)
            {
                // Each pending state becomes its active state once the pointer passes the
                // threshold. Hover is cleared first so no item stays highlighted during the
                // gesture.
                case DesignerInteractionState.DragPending:
                    if (ExceedsThreshold(e.ScreenPosition))
                    {
                        ClearHoverState();
                        BeginDrag();
                    }
                    break;

                case DesignerInteractionState.Dragging:
                    HandleDragMove(e);
                    break;

                case DesignerInteractionState.MarqueePending:
                    if (ExceedsThreshold(e.ScreenPosition))
                    {
                        ClearHoverState();
                        BeginMarquee(e);
                    }
                    break;

                case DesignerInteractionState.MarqueeSelecting:
                    HandleMarqueeMove(e);
                    break;

                case DesignerInteractionState.ResizePending:
                    if (ExceedsThreshold(e.ScreenPosition))
                    {
                        ClearHoverState();
                        BeginResize(e);
                    }
                    break;

                case DesignerInteractionState.Resizing:
                    HandleResizeMove(e);
                    break;

                case DesignerInteractionState.Drawing:
                    HandleDrawMove(e);
                    break;

                // Only when idle does the mode update the handle cursor, the hover highlight, the
                // Tab-cycle reset and the Alt measurement overlay.
                case DesignerInteractionState.Idle:
                    UpdateCursorForResizeHandles(e);
                    UpdateHover(_lastCursorCanvasPoint);
                    ResetTabCycleIfMoved(e.ScreenPosition);
                    UpdateMeasurementOnHover(_lastCursorCanvasPoint);
                    break;
            }
        }

        public void OnMouseUp(DesignerMouseEventArgs e)
        {
            // Only complete the gesture for the button that initiated it.
            if (_gestureButton != e.Button) return;

            // A DragPending release within the threshold is a click and selects the pressed item.
            // Dragging and Resizing finish inside try/finally, so the mode returns to Idle and
            // releases capture even if a completion handler throws. MarqueePending on empty space
            // clears the selection unless Ctrl is held. A ResizePending release changes nothing.
            switch (State)
            {
                case DesignerInteractionState.DragPending:
                    HandleClick();
                    ResetToIdle();
                    e.IsHandled = true;
                    break;

                case DesignerInteractionState.Dragging:
                    try { CompleteDrag(); }
                    finally { ResetToIdle(); }
                    e.IsHandled = true;
                    break;

                case DesignerInteractionState.MarqueePending:
                    if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                        _designer.ClearSelection();
                    ResetToIdle();
                    e.IsHandled = true;
                    break;

                case DesignerInteractionState.MarqueeSelecting:
                    CompleteMarquee();
                    ResetToIdle();
                    e.IsHandled = true;
                    break;

                case DesignerInteractionState.ResizePending:
                    ResetToIdle();
                    e.IsHandled = true;
                    break;

                case DesignerInteractionState.Resizing:
                    try { CompleteResize(); }
                    finally { ResetToIdle(); }
                    e.IsHandled = true;
                    break;

                case DesignerInteractionState.Drawing:
                    CompleteDrawing();
                    ResetToIdle();
                    e.IsHandled = true;
                    break;
            }
        }

        /// <summary>
        /// Escape is checked first and in every state. Tab cycling and arrow nudges apply only when
        /// idle, and the letter shortcuts run only if the nudge left the key unhandled and the key
        /// did not come from a text box or combo box.
        /// </summary>
        public void OnKeyDown(KeyEventArgs e)
        {
            // Escape handling
            if (e.Key == Key.Escape)
            {
                HandleEscapeKey(e);
                return;
            }

            // Tab / Shift+Tab cycling (only when idle and not in a text field)
            if (State == DesignerInteractionState.Idle && e.Key == Key.Tab && !IsTextInputFocused(e))
            {
                bool reverse = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                HandleTabCycle(reverse);
                e.Handled = true;
                return;
            }

            // Arrow-key nudge only when idle
            if (State == DesignerInteractionState.Idle)
            {
                HandleArrowKeyNudge(e);

                // Shortcut keys only when no text field has focus
                if (!e.Handled && !IsTextInputFocused(e))
                {
                    switch (e.Key)
                    {
                        // T, B and R all pick the rectangle tool and differ only in the
                        // DrawingContext string, which CompleteDrawing later passes to
                        // RaiseItemCreated. They act only when drawing is allowed.
                        case Key.T:
                            if (_designer.AllowDrawing)
                            {
                                _designer.SetCurrentValue(VisualDesignerControl.DrawingToolProperty, DesignerDrawingTool.Rectangle);
                                _designer.SetCurrentValue(VisualDesignerControl.DrawingContextProperty, "Text");
                                e.Handled = true;
                            }
                            break;
                        case Key.B:
                            if (_designer.AllowDrawing)
                            {
                                _designer.SetCurrentValue(VisualDesignerControl.DrawingToolProperty, DesignerDrawingTool.Rectangle);
                                _designer.SetCurrentValue(VisualDesignerControl.DrawingContextProperty, "Bar");
                                e.Handled = true;
                            }
                            break;
                        case Key.R:
                            if (_designer.AllowDrawing)
                            {
                                _designer.SetCurrentValue(VisualDesignerControl.DrawingToolProperty, DesignerDrawingTool.Rectangle);
                                _designer.SetCurrentValue(VisualDesignerControl.DrawingContextProperty, "Shape");
                                e.Handled = true;
                            }
                            break;
                        // V returns to plain selection even when drawing is not allowed, by
                        // clearing both the tool and its context.
                        case Key.V:
                            _designer.SetCurrentValue(VisualDesignerControl.DrawingToolProperty, DesignerDrawingTool.None);
                            _designer.SetCurrentValue(VisualDesignerControl.DrawingContextProperty, null);
                            e.Handled = true;
                            break;
                    }
                }
            }
        }

        public void OnKeyUp(KeyEventArgs e)
        {
            // Releasing either Alt key removes the measurement readouts; while Alt is held they
            // are rebuilt on each idle mouse move.
            if ((e.Key == Key.LeftAlt || e.Key == Key.RightAlt) && _measurementActive)
                ClearMeasurementVisuals();
        }

        /// <summary>
        /// Scales the positions, but not the sizes, of the movable selected items about their
        /// average position; fewer than two movable items does nothing. A positive delta gives
        /// factor 1+step, and zero or negative gives 1−step. Example: step 0.1, X at 0.2 and 0.6,
        /// centre 0.4; expanding gives 0.4 ± 0.2×1.1 = 0.18 and 0.62. Each result is clamped to 0–1
        /// on its own, so items at the canvas edge can end up closer together.
        /// </summary>
        public void ExpandContractSelection(int scrollDelta)
        {
            var movable = _designer.SelectedItems.Where(IsMovable).ToList();
            if (movable.Count < 2) return;
            double step = _designer.ExpandContractStep;
            double factor = scrollDelta > 0 ? 1.0 + step : 1.0 - step;

            double cx = movable.Average(i => i.NormalizedX);
            double cy = movable.Average(i => i.NormalizedY);

            // The mutation is handed to ApplyItemMove as a delegate along with the moved items and
            // the "Expand/Contract" label, instead of being run here directly.
            _designer.ApplyItemMove(movable, "Expand/Contract", () =>
            {
                foreach (var item in movable)
                {
                    double dx = item.NormalizedX - cx;
                    double dy = item.NormalizedY - cy;
                    item.NormalizedX = Math.Clamp(cx + dx * factor, 0, 1);
                    item.NormalizedY = Math.Clamp(cy + dy * factor, 0, 1);
                }
            });
        }

        /// <summary>
        /// Rebuilds the resize handle layer from the current selection and geometry, outside any
        /// gesture.
        /// </summary>
        public void RefreshHandles()
        {
            UpdateResizeHandles();
        }

        /// <summary>
        /// Ending capture reverts drags and resizes through their cancel paths, discards a draw
        /// without creating an item, and removes a marquee without changing the selection. Pending
        /// states simply return to Idle. Deactivate also calls this.
        /// </summary>
        public void OnLostCapture()
        {
            if (State == DesignerInteractionState.Dragging)
            {
                try { CancelDrag(); }
                finally { ResetToIdle(); }
                return;
            }
            else if (State == DesignerInteractionState.Resizing)
            {
                try { CancelResize(); }
                finally { ResetToIdle(); }
                return;
            }
            else if (State == DesignerInteractionState.Drawing)
            {
                ResetSnapVisuals();
                _drawPreview = null;
                _drawContext = null;
            }
            else if (State == DesignerInteractionState.MarqueeSelecting)
            {
                ClearMarquee();
            }
            ResetToIdle();
        }

        /// <summary>
        /// A right-click on an unselected, selectable item makes it the only selection; a
        /// right-click on an item that is already selected keeps a multi-selection intact. The
        /// context menu request then gets the hit item, which is null on empty space.
        /// </summary>
        public void HandleRightClick(Point canvasPoint)
        {
            var item = HitTest(canvasPoint);
            if (item is not null && item.IsSelectable && !item.IsSelected)
                _designer.Select(item, false);
            _designer.RaiseContextMenuRequested(canvasPoint, item, false);
        }

        // ---------------------------------------------------------------
        // Left-button press handling (existing select/drag/resize logic)
        // ---------------------------------------------------------------

        private void HandleLeftMouseDown(DesignerMouseEventArgs e)
        {
            // Any leftover measurement overlay is removed at press. The press point and pointer
            // device are stored for threshold checks and snap tolerances.
            ClearMeasurementVisuals();
            _mouseDownScreenPoint = e.ScreenPosition;
            _gesturePointerDevice = e.PointerDevice;
            Point canvasPoint = GetCanvasPoint(e.ScreenPosition);

            // Draw mode: if drawing is enabled and no item at press point, start drawing
            if (_designer.AllowDrawing && _designer.DrawingTool != DesignerDrawingTool.None && HitTest(canvasPoint) is null)
            {
                _lastDrawCanvasPoint = canvasPoint;
                State = DesignerInteractionState.Drawing;
                _drawContext = new DesignerDrawContext(canvasPoint, _designer.DrawingTool, _designer.DrawingContext);
                _scrollViewer.CaptureMouse();
                e.IsHandled = true;
                return;
            }

            // Check if press is on a resize handle of a selected resizable item
            var (handleItem, direction) = HitTestResizeHandles(canvasPoint);
            if (handleItem is not null && direction is not null)
            {
                _mouseDownItem = handleItem;
                _mouseDownResizeDirection = direction;
                State = DesignerInteractionState.ResizePending;
                _scrollViewer.CaptureMouse();
                e.IsHandled = true;
                return;
            }

            _mouseDownResizeDirection = null;
            _mouseDownItem = HitTest(canvasPoint);
            // A selectable item leads to DragPending. An unselectable item or empty space leads to
            // MarqueePending, so pressing on an unselectable item starts a marquee.
            State = _mouseDownItem?.IsSelectable == true
                ? DesignerInteractionState.DragPending
                : DesignerInteractionState.MarqueePending;
            _scrollViewer.CaptureMouse();
            e.IsHandled = true;
        }

        // ---------------------------------------------------------------
        // Double-click
        // ---------------------------------------------------------------

        public void HandleDoubleClick(Point screenPosition)
        {
            // Takes a screen position. Empty space or an unselectable item is ignored; otherwise
            // the item is selected if it is not already, and the double-click event is raised.
            var canvasPoint = GetCanvasPoint(screenPosition);
            var item = HitTest(canvasPoint);
            if (item is null || !item.IsSelectable) return;

            if (!item.IsSelected)
                _designer.Select(item, false);

            _designer.RaiseItemDoubleClicked(item);
        }

        // ---------------------------------------------------------------
        // Click handling
        // ---------------------------------------------------------------

        private void HandleClick()
        {
            // Empty-space clicks are handled as MarqueePending instead, so this only runs for a
            // pressed item. The Ctrl state is passed to Select as its additive flag.
            if (_mouseDownItem is null) return;

            bool additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            _designer.Select(_mouseDownItem, additive);
        }

        // ---------------------------------------------------------------
        // Threshold
        // ---------------------------------------------------------------

        private bool ExceedsThreshold(Point currentScreen)
        {
            // Euclidean distance from the press point. Example: dx 3, dy 3 gives 4.24, which
            // passes the 4 px threshold; dx 2, dy 3 gives 3.61, which does not.
            double dx = currentScreen.X - _mouseDownScreenPoint.X;
            double dy = currentScreen.Y - _mouseDownScreenPoint.Y;
            return Math.Sqrt(dx * dx + dy * dy) >= DragThresholdPixels;
        }

        // ---------------------------------------------------------------
        // Reset
        // ---------------------------------------------------------------

        private void ResetToIdle()
        {
            // Common exit for every gesture: it clears the per-gesture fields, releases capture,
            // restores the default cursor, clears the status text and redraws the handles that
            // BeginDrag and BeginResize removed. It leaves marquee and snap visuals alone, so
            // callers clear those first.
            State = DesignerInteractionState.Idle;
            _gesturePointerDevice = PointerDeviceKind.Mouse;
            _gestureButton = null;
            _mouseDownItem = null;
            _mouseDownResizeDirection = null;
            _dragContext = null;
            _resizeContext = null;
            _drawContext = null;
            _scrollViewer.ReleaseMouseCapture();
            _designer.SetCurrentValue(FrameworkElement.CursorProperty, DefaultCursor);
            _designer.SetStatusText(null);
            UpdateResizeHandles();
        }

        // ---------------------------------------------------------------
        // Drag
        // ---------------------------------------------------------------

        private void BeginDrag()
        {
            // A locked or non-draggable pressed item ends the gesture before anything is selected.
            // The later release arrives with _gestureButton null and is ignored, so dragging such
            // an item selects nothing.
            if (_mouseDownItem is null || !IsMovable(_mouseDownItem))
            {
                ResetToIdle();
                return;
            }

            bool additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            // Pressing an unselected item selects it first, adding it when Ctrl is held. Pressing
            // an already selected item keeps the whole selection, so every movable selected item
            // moves together.
            if (!_mouseDownItem.IsSelected)
                _designer.Select(_mouseDownItem, additive);

            var selected = _designer.SelectedItems.Where(IsMovable).ToList();
            if (selected.Count == 0)
            {
                State = DesignerInteractionState.Idle;
                return;
            }

            State = DesignerInteractionState.Dragging;

            Point downCanvas = GetCanvasPoint(_mouseDownScreenPoint);

            // Ctrl also means copy-on-drag when the designer has a clone factory. The clones
            // become the dragged items and the originals are dimmed to 0.4 opacity until the drag
            // completes or is cancelled. If the factory returns null for every item, this falls
            // back to an ordinary drag of the selection.
            var cloneFactory = _designer.ItemCloneFactory;
            bool ctrlHeld = additive;
            if (ctrlHeld && cloneFactory is not null)
            {
                // Copy-on-drag: clone the selected items
                var originals = new List<IDesignerItem>();
                var clones = new List<IDesignerItem>();
                foreach (var item in selected)
                {
                    if (item.IsLocked) continue;
                    var clone = cloneFactory(item);
                    if (clone is not null)
                    {
                        originals.Add(item);
                        clones.Add(clone);
                    }
                }

                if (clones.Count > 0)
                {
                    // Dim originals
                    foreach (var orig in originals)
                    {
                        var el = _designer.GetVisualForItem(orig);
                        if (el is not null) el.Opacity = 0.4;
                    }

                    // Find primary clone matching the mouse-down item
                    int mdIdx = originals.IndexOf(_mouseDownItem!);
                    var primaryClone = mdIdx >= 0 ? clones[mdIdx] : clones[0];

                    _dragContext = new DesignerDragContext(clones, downCanvas, primaryClone)
                    {
                        IsCopyDrag = true,
                        Originals = originals,
                        Clones = clones
                    };
                }
                else
                {
                    _dragContext = new DesignerDragContext(selected, downCanvas, _mouseDownItem);
                }
            }
            else
            {
                _dragContext = new DesignerDragContext(selected, downCanvas, _mouseDownItem);
            }

            // Every drag starts with snapping off and a new 60 ms timer at Input priority. Its
            // first tick sets _snapActive and stops the timer, so the first moves after the
            // threshold are never pulled to a guide.
            _snapActive = false;
            _previousHadWinnerX = false;
            _previousHadWinnerY = false;
            _snapActivationTimer?.Stop();
            _snapActivationTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(60)
            };
            _snapActivationTimer.Tick += OnSnapActivationTimerTick;
            _snapActivationTimer.Start();

            // Handles are hidden during the drag. Shadows are drawn at the dragged items' current
            // bounds: for a normal drag they stay at the start position, and for a copy drag
            // UpdateCopyDragShadows moves them along with the clones.
            ClearResizeHandles();
            RenderShadows();
            _designer.RaiseItemDragStarted(_dragContext.DraggedItems);
        }

        private void HandleDragMove(DesignerMouseEventArgs e)
        {
            // The delta is always measured from the drag start and applied to the stored original
            // positions, so positions never accumulate rounding from earlier moves. Nothing
            // happens while the image has no size.
            if (_dragContext is null) return;

            Point cursorCanvas = GetCanvasPoint(e.ScreenPosition);
            double canvasW = _designer.ImageActualWidth;
            double canvasH = _designer.ImageActualHeight;

            if (canvasW <= 0 || canvasH <= 0) return;

            bool shiftHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            // Compute group delta from mouse movement
            double deltaX = (cursorCanvas.X - _dragContext.DragStartCanvas.X) / canvasW;
            double deltaY = (cursorCanvas.Y - _dragContext.DragStartCanvas.Y) / canvasH;

            // Axis constrain: Shift+drag keeps only the dominant-axis movement
            if (shiftHeld)
            {
                // Compares the raw pixel offsets; on a tie the horizontal movement is kept and
                // deltaY is zeroed.
                double dpx = cursorCanvas.X - _dragContext.DragStartCanvas.X;
                double dpy = cursorCanvas.Y - _dragContext.DragStartCanvas.Y;
                if (Math.Abs(dpx) >= Math.Abs(dpy))
                    deltaY = 0;
                else
                    deltaX = 0;
            }

            // IDs of all dragged items, handed to the snap context together with the primary
            // item's ID.
            var draggedIds = new HashSet<string>(_dragContext.DraggedItems.Select(i => i.Id));

            // --- Snap evaluation (skip if not yet activated) ---
            _lastSnapResult = null;
            SnapContext? snapContext = null;
            double effectiveDeltaX = deltaX;
            double effectiveDeltaY = deltaY;

            // Snapping is evaluated only when the activation timer has fired, Escape has not
            // turned snapping off for this drag, the mode is not Free, and the engine and scene
            // still exist (both are null after Deactivate).
            if (_snapActive && _dragContext.SnapEnabled && _designer.SnapMode != SnapMode.Free
                && _dragContext.DraggedItems.Count > 0 && _snapEngine is not null && _snapScene is not null)
            {
                // Determine the bounding box for snap evaluation
                var primaryItem = _dragContext.PrimaryItem;
                var profile = BuildSnapProfile(primaryItem);

                double snapOriginalX, snapOriginalY, proposedX, proposedY, w, h, originX, originY;
                // For a group, the snap subject is the union of the original bounds, with origin 0
                // so the proposed point is its top-left. Example: lefts at 0.1 and 0.3, deltaX
                // 0.05, proposed X 0.15.
                if (_dragContext.DraggedItems.Count > 1)
                {
                    // Group drag: use combined bounding box
                    var (minLeft, minTop, totalW, totalH) = GetGroupBounds(_dragContext);
                    // For group, compute pivot as the topleft of the bounding box
                    snapOriginalX = minLeft;
                    snapOriginalY = minTop;
                    proposedX = Math.Clamp(minLeft + deltaX, 0, 1);
                    proposedY = Math.Clamp(minTop + deltaY, 0, 1);
                    w = totalW;
                    h = totalH;
                    originX = 0;
                    originY = 0;
                }
                else
                {
                    // Single-item drag
                    var orig = _dragContext.OriginalPositions[primaryItem.Id];
                    snapOriginalX = orig.X;
                    snapOriginalY = orig.Y;
                    proposedX = Math.Clamp(orig.X + deltaX, 0, 1);
                    proposedY = Math.Clamp(orig.Y + deltaY, 0, 1);
                    w = DesignerItemGeometry.Width(primaryItem);
                    h = DesignerItemGeometry.Height(primaryItem);
                    originX = DesignerItemGeometry.OriginX(primaryItem);
                    originY = DesignerItemGeometry.OriginY(primaryItem);
                }

                snapContext = new SnapContext(
                    DraggedX: proposedX, DraggedY: proposedY,
                    DraggedWidth: w, DraggedHeight: h,
                    OriginX: originX, OriginY: originY,
                    DraggedItemId: primaryItem.Id,
                    DraggedIds: draggedIds,
                    Zoom: _designer.CurrentZoom,
                    CanvasWidth: canvasW, CanvasHeight: canvasH,
                    Profile: profile, Scene: _snapScene!,
                    SnapMode: _designer.SnapMode,
                    IsAltHeld: Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt));

                _lastSnapResult = _snapEngine.Evaluate(snapContext);

                // In Snap mode, adjust delta based on snap results
                if (_designer.SnapMode == SnapMode.Snap)
                {
                    // In Snap mode the corrected position replaces the raw cursor delta. The
                    // pivot used here (the group's top-left or the single item's stored position)
                    // must be the same one passed as proposed X/Y, or the items jump by the
                    // difference.
                    effectiveDeltaX = _lastSnapResult.CorrectedX - snapOriginalX;
                    effectiveDeltaY = _lastSnapResult.CorrectedY - snapOriginalY;
                }

                // Audio cue on transition into snap
                bool hasWinnerX = _lastSnapResult.WinnerX is not null;
                bool hasWinnerY = _lastSnapResult.WinnerY is not null;
                if (_designer.EnableSnapSound && (!_previousHadWinnerX && hasWinnerX || !_previousHadWinnerY && hasWinnerY))
                    System.Media.SystemSounds.Asterisk.Play();
                _previousHadWinnerX = hasWinnerX;
                _previousHadWinnerY = hasWinnerY;
            }

            // Apply delta to all dragged items, clamped to 0–1
            // Use a common delta so relative positions between items are preserved
            double commonDeltaX = CommonNormalizedDelta(effectiveDeltaX,
                _dragContext.DraggedItems.Select(i => _dragContext.OriginalPositions[i.Id].X));
            double commonDeltaY = CommonNormalizedDelta(effectiveDeltaY,
                _dragContext.DraggedItems.Select(i => _dragContext.OriginalPositions[i.Id].Y));

            // If snap visuals corrected beyond canvas clamp, suppress those visuals
            if (_lastSnapResult is not null && commonDeltaX != effectiveDeltaX)
                _lastSnapResult = _lastSnapResult with { WinnerX = null, SnappedFromX = null };
            if (_lastSnapResult is not null && commonDeltaY != effectiveDeltaY)
                _lastSnapResult = _lastSnapResult with { WinnerY = null, SnappedFromY = null };

            // Each new position is the original plus the common delta. The clamp only matters for
            // an item that was already outside 0–1.
            foreach (var item in _dragContext.DraggedItems)
            {
                var original = _dragContext.OriginalPositions[item.Id];
                item.NormalizedX = Math.Clamp(original.X + commonDeltaX, 0, 1);
                item.NormalizedY = Math.Clamp(original.Y + commonDeltaY, 0, 1);
            }

            // Must be after the loop so the shadows follow the moved clones.
            if (_dragContext.IsCopyDrag)
                UpdateCopyDragShadows();

            // Render snap visuals
            if (_lastSnapResult is not null && snapContext is not null && _snapVisualRenderer is not null)
            {
                _snapVisualRenderer.Update(_lastSnapResult, snapContext);
            }
            else
            {
                _snapVisualRenderer?.Clear(true);
            }

            // Announce drag delta
            _designer.RaiseItemDragDelta(_dragContext.DraggedItems);
            _designer.UpdateDimensionOverlay();

            // Update status bar
            var primary = _dragContext.PrimaryItem;
            string snapIndicator = (_lastSnapResult?.WinnerX is not null || _lastSnapResult?.WinnerY is not null)
                ? "  [Snapped]"
                : string.Empty;
            UpdateStatusText($"Dragging — X: {primary.NormalizedX:F3}  Y: {primary.NormalizedY:F3}{snapIndicator}");

            e.IsHandled = true;
        }

        /// <summary>
        /// Finds the narrowest range every position allows inside 0–1 (low = max of −position, high
        /// = min of 1−position) and clamps the request to it. Example: positions 0.1 and 0.95 with
        /// +0.2 requested gives high = min(0.9, 0.05), so 0.05 is returned. Widening the bounds to
        /// include 0 keeps low ≤ high, so Math.Clamp cannot throw, and an item already out of range
        /// leads to no movement rather than a jump. An empty sequence returns the request
        /// unchanged.
        /// </summary>
        private static double CommonNormalizedDelta(double requested, IEnumerable<double> positions)
        {
            double low = double.NegativeInfinity;
            double high = double.PositiveInfinity;
            foreach (double position in positions)
            {
                low = Math.Max(low, -position);
                high = Math.Min(high, 1 - position);
            }
            return Math.Clamp(requested, Math.Min(low, 0), Math.Max(high, 0));
        }

        /// <summary>
        /// Integer version of CommonNormalizedDelta, where each item brings its own upper cell
        /// limit. Example: cells (2, max 3) and (0, max 5) with −1 requested: low = max(−2, 0) = 0,
        /// so 0 is returned and no item moves left. An empty sequence returns the request.
        /// </summary>
        private static int CommonCellDelta(int requested, IEnumerable<(int cell, int maxCell)> ranges)
        {
            int low = int.MinValue;
            int high = int.MaxValue;
            foreach (var (cell, maxCell) in ranges)
            {
                low = Math.Max(low, -cell);
                high = Math.Min(high, maxCell - cell);
            }
            return Math.Clamp(requested, Math.Min(low, 0), Math.Max(high, 0));
        }

        /// <summary>
        /// Stops snap activation and clears shadows and guides, using the non-instant clear. Items
        /// keep their final positions. For a copy drag the originals get full opacity back and the
        /// copy-completed event gets the clones and the originals, before the general completion
        /// event gets the dragged items (which are the clones).
        /// </summary>
        private void CompleteDrag()
        {
            StopSnapActivationTimer();
            ClearShadows();
            ClearAllSnapVisuals(false);
            _snapEngine?.Reset();
            _lastSnapResult = null;

            if (_dragContext is not null)
            {
                if (_dragContext.IsCopyDrag
                    && _dragContext.Clones is { Count: > 0 } clones
                    && _dragContext.Originals is not null)
                {
                    var originals = _dragContext.Originals;
                    RestoreOriginalOpacity(originals);
                    _designer.RaiseCopyDragCompleted(clones, originals);
                }

                _designer.RaiseItemDragCompleted(_dragContext.DraggedItems);
            }
        }

        /// <summary>
        /// A copy drag restores the originals' opacity and hands each clone to ItemCloneRemoved if
        /// that callback is set; the clones' positions are not reverted. A normal drag puts every
        /// item back at its stored original position; TryGetValue skips any item without an entry.
        /// Guides are cleared instantly.
        /// </summary>
        private void CancelDrag()
        {
            if (_dragContext is null) return;
            StopSnapActivationTimer();

            if (_dragContext.IsCopyDrag && _dragContext.Originals is { } originals)
            {
                // Restore original opacity
                RestoreOriginalOpacity(originals);

                // Remove clones
                if (_dragContext.Clones is { } clones && _designer.ItemCloneRemoved is { } removeClone)
                {
                    foreach (var clone in clones)
                        removeClone(clone);
                }
            }
            else
            {
                // Revert positions
                foreach (var item in _dragContext.DraggedItems)
                {
                    if (_dragContext.OriginalPositions.TryGetValue(item.Id, out var original))
                    {
                        item.NormalizedX = original.X;
                        item.NormalizedY = original.Y;
                    }
                }
            }

            ClearShadows();
            ClearAllSnapVisuals(true);
            _snapEngine?.Reset();
            _lastSnapResult = null;
            _designer.RaiseItemDragCancelled(_dragContext.DraggedItems);
        }

        /// <summary>
        /// First and only tick of the drag's activation delay: it turns snapping on and stops the
        /// timer.
        /// </summary>
        private void OnSnapActivationTimerTick(object? sender, EventArgs e)
        {
            _snapActive = true;
            _snapActivationTimer?.Stop();
        }

        /// <summary>
        /// Unsubscribes and drops the timer so a tick from an ended drag cannot turn snapping on
        /// later, and turns snapping off for the next gesture.
        /// </summary>
        private void StopSnapActivationTimer()
        {
            if (_snapActivationTimer is not null)
            {
                _snapActivationTimer.Stop();
                _snapActivationTimer.Tick -= OnSnapActivationTimerTick;
                _snapActivationTimer = null;
            }
            _snapActive = false;
        }

        // ---------------------------------------------------------------
        // Resize
        // ---------------------------------------------------------------

        private void BeginResize(DesignerMouseEventArgs e)
        {
            // Needs a resizable, unlocked item and the direction captured at press time; otherwise
            // the state drops to Idle. The resize is measured from the point where the threshold
            // was crossed, not from the press point as in BeginDrag.
            if (_mouseDownItem is not IResizableDesignerItem resizable
                || resizable.IsLocked
                || _mouseDownResizeDirection is not { } direction)
            {
                State = DesignerInteractionState.Idle;
                return;
            }

            State = DesignerInteractionState.Resizing;

            Point downCanvas = GetCanvasPoint(e.ScreenPosition);
            _resizeContext = new DesignerResizeContext(resizable, direction, downCanvas);
            _resizeLimitAnnounced = false;

            // Clean up resize handles during resize
            ClearResizeHandles();

            // Set resize cursor
            _designer.SetCurrentValue(FrameworkElement.CursorProperty, GetResizeCursor(direction));
            _designer.RaiseItemResizeStarted(resizable, direction);
        }

        private void HandleResizeMove(DesignerMouseEventArgs e)
        {
            // Each move recomputes the geometry from the values stored at resize start, in five
            // steps: normalized delta, fixed anchor box, moving edges, snap and modifiers, and
            // conversion back to position and size.
            if (_resizeContext is null) return;

            double width = _designer.ImageActualWidth;
            double height = _designer.ImageActualHeight;
            if (width <= 0 || height <= 0) return;

            Point cursorCanvas = GetCanvasPoint(e.ScreenPosition);

            // -----------------------------------------------------------
            // 1. Compute cursor delta in normalized space
            // -----------------------------------------------------------
            double deltaX = (cursorCanvas.X - _resizeContext.DragStartCanvas.X) / width;
            double deltaY = (cursorCanvas.Y - _resizeContext.DragStartCanvas.Y) / height;

            var item = _resizeContext.Item;
            double originalWidth = _resizeContext.OriginalWidth;
            double originalHeight = _resizeContext.OriginalHeight;
            double minWidth = item.MinNormalizedWidth;
            double minHeight = item.MinNormalizedHeight;

            // -----------------------------------------------------------
            // 2. Compute top-left anchor from stored origin factor
            // -----------------------------------------------------------
            double originX = DesignerItemGeometry.OriginX(item);
            double originY = DesignerItemGeometry.OriginY(item);
            // The stored position is the item's origin point. Example: X 0.5, origin factor 0.5,
            // width 0.2 gives anchorLeft 0.4 and anchorRight 0.6.
            double anchorLeft = _resizeContext.OriginalX - originX * originalWidth;
            double anchorTop  = _resizeContext.OriginalY - originY * originalHeight;

            double anchorRight  = anchorLeft + originalWidth;
            double anchorBottom = anchorTop + originalHeight;

            // -----------------------------------------------------------
            // 3. Compute initial moving edges from direction + delta
            // -----------------------------------------------------------
            double left   = anchorLeft;
            double top    = anchorTop;
            double right  = anchorRight;
            double bottom = anchorBottom;

            var dir = _resizeContext.Direction;

            // X-axis moving edges (horizontal drag)
            if (dir == ResizeDirection.Left
                || dir == ResizeDirection.TopLeft
                || dir == ResizeDirection.BottomLeft)
            {
                // The left edge cannot pass the canvas edge or come within the minimum width of
                // the fixed right edge. Example: anchorLeft 0.4, anchorRight 0.6, minWidth 0.05,
                // deltaX +0.3 gives min(0.7, 0.55) = 0.55.
                left = Math.Max(0, Math.Min(anchorLeft + deltaX, anchorRight - minWidth));
            }
            else if (dir == ResizeDirection.Right
                     || dir == ResizeDirection.TopRight
                     || dir == ResizeDirection.BottomRight)
            {
                // Mirror of the left-edge rule: the right edge stays at or left of 1 and at least
                // minWidth right of the anchored left edge.
                right = Math.Min(1, Math.Max(anchorRight + deltaX, anchorLeft + minWidth));
            }

            // Y-axis moving edges (vertical drag)
            if (dir == ResizeDirection.Top
                || dir == ResizeDirection.TopLeft
                || dir == ResizeDirection.TopRight)
            {
                top = Math.Max(0, Math.Min(anchorTop + deltaY, anchorBottom - minHeight));
            }
            else if (dir == ResizeDirection.Bottom
                     || dir == ResizeDirection.BottomLeft
                     || dir == ResizeDirection.BottomRight)
            {
                bottom = Math.Min(1, Math.Max(anchorBottom + deltaY, anchorTop + minHeight));
            }

            // -----------------------------------------------------------
            // 3.5. Snap moving edges to alignment guides
            // -----------------------------------------------------------
            var (snappedLeft, snappedTop, snappedRight, snappedBottom, snapContext)
                = SnapResizeEdges(item, dir, width, height, left, top, right, bottom);
            left = snappedLeft;
            top = snappedTop;
            right = snappedRight;
            bottom = snappedBottom;

            // -----------------------------------------------------------
            // 4. Apply modifiers
            // -----------------------------------------------------------
            bool shiftHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool altHeld   = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

            // Shift toggles aspect locking relative to the item's default.
            bool useAspect = item.LocksAspectRatio ? !shiftHeld : shiftHeld;

            // Alt = center-anchored resize.
            bool centerAnchored = altHeld;

            // The original aspect is passed only when locking; otherwise 0 is passed to the
            // solver.
            double resizeAspect = useAspect ? _resizeContext.OriginalAspect : 0;

            // The solver gets the snapped edges and returns the final edges and a clamped flag.
            // Snap feedback is rendered after it, so a guide disappears when the solver moved the
            // edge away from the snapped line.
            var solution = ResizeModifierHelper.SolveResize(
                left, top, right, bottom,
                anchorLeft, anchorTop, anchorRight, anchorBottom,
                dir, resizeAspect, centerAnchored,
                minWidth, minHeight);

            left = solution.Left;
            top = solution.Top;
            right = solution.Right;
            bottom = solution.Bottom;
            bool clamped = solution.Clamped;

            RenderResizeSnapFeedback(snapContext, dir, left, top, right, bottom);

            // -----------------------------------------------------------
            // 5. Convert edges to normalized position/size
            // -----------------------------------------------------------
            double newWidth  = right  - left;
            double newHeight = bottom - top;
            // The edges are turned back into an origin-based position. Example: left 0.4, width
            // 0.3, origin factor 0.5 gives X 0.55.
            double newX      = left   + originX * newWidth;
            double newY      = top    + originY * newHeight;

            item.NormalizedX      = newX;
            item.NormalizedY      = newY;
            item.NormalizedWidth  = newWidth;
            item.NormalizedHeight = newHeight;

            // The clamped flag also picks up the item's own IsResizeClamped, read after the new
            // values are assigned. The limit is announced once per gesture, the cursor shows No
            // while clamped, and the handles are rebuilt on every move so they follow the item.
            clamped |= item.IsResizeClamped;
            if (clamped && !_resizeLimitAnnounced)
            {
                _resizeLimitAnnounced = true;
                _designer.AnnounceStatus(CommonStrings.Designer_Resize_Limited);
            }

            _designer.RaiseItemResizeDelta(item, _resizeContext.Direction, clamped);

            var cursor = clamped ? Cursors.No : GetResizeCursor(_resizeContext.Direction);
            _designer.SetCurrentValue(FrameworkElement.CursorProperty, cursor);
            UpdateResizeHandles();
            _designer.UpdateDimensionOverlay();

            UpdateStatusText($"Resizing — W: {item.NormalizedWidth:F3}  H: {item.NormalizedHeight:F3}");

            e.IsHandled = true;
        }

        /// <summary>
        /// Evaluates the moving edge as a zero-size point: width, height and origins are 0, and
        /// only the resized item's ID is passed. For a side handle, one axis has no source edge;
        /// that axis still gets a coordinate (right or bottom), but any winner on it is ignored
        /// below.
        /// </summary>
        private (double Left, double Top, double Right, double Bottom, SnapContext? Context)
            SnapResizeEdges(IResizableDesignerItem item, ResizeDirection dir,
                            double canvasW, double canvasH,
                            double left, double top, double right, double bottom)
        {
            // Cleared first so RenderResizeSnapFeedback finds no result when snapping is skipped
            // on this move.
            _lastSnapResult = null;

            if (_designer.SnapMode == SnapMode.Free || _snapEngine is null || _snapScene is null)
                return (left, top, right, bottom, null);

            // Left-side handles snap the left edge and right-side handles the right edge; Top and
            // Bottom alone have no horizontal source.
            SnapPointKind? sourceX = dir is ResizeDirection.TopLeft or ResizeDirection.BottomLeft or ResizeDirection.Left
                ? SnapPointKind.LeftEdge
                : dir is ResizeDirection.TopRight or ResizeDirection.Right or ResizeDirection.BottomRight
                    ? SnapPointKind.RightEdge
                    : null;
            SnapPointKind? sourceY = dir is ResizeDirection.Top or ResizeDirection.TopLeft or ResizeDirection.TopRight
                ? SnapPointKind.TopEdge
                : dir is ResizeDirection.Bottom or ResizeDirection.BottomLeft or ResizeDirection.BottomRight
                    ? SnapPointKind.BottomEdge
                    : null;
            if (sourceX is null && sourceY is null)
                return (left, top, right, bottom, null);

            var profile = BuildSnapProfile(item);
            var context = new SnapContext(
                sourceX == SnapPointKind.LeftEdge ? left : right,
                sourceY == SnapPointKind.TopEdge ? top : bottom,
                0.0,
                0.0,
                0.0,
                0.0,
                item.Id,
                new HashSet<string> { item.Id },
                _designer.CurrentZoom,
                canvasW,
                canvasH,
                profile,
                _snapScene!,
                _designer.SnapMode,
                IsAltHeld: false);
            var result = _snapEngine.Evaluate(context);
            _lastSnapResult = result;

            // A corrected coordinate replaces an edge only when its axis has a winner; otherwise
            // the edge computed from the cursor is kept.
            if (sourceX == SnapPointKind.LeftEdge && result.WinnerX is not null)
                left = result.CorrectedX;
            else if (sourceX == SnapPointKind.RightEdge && result.WinnerX is not null)
                right = result.CorrectedX;
            if (sourceY == SnapPointKind.TopEdge && result.WinnerY is not null)
                top = result.CorrectedY;
            else if (sourceY == SnapPointKind.BottomEdge && result.WinnerY is not null)
                bottom = result.CorrectedY;

            return (left, top, right, bottom, context);
        }

        private void RenderResizeSnapFeedback(SnapContext? context, ResizeDirection dir,
                                              double left, double top, double right, double bottom)
        {
            // Compares each moved final edge with the snapped coordinate. If they differ by more
            // than 1e-9, the solver moved it away, so that axis's guide is dropped, and all
            // distance readouts go too. Example: right edge snapped to 0.70, then the aspect lock
            // set it to 0.68, so the X guide is hidden.
            if (context is null || _lastSnapResult is null)
            {
                _snapVisualRenderer?.Clear();
                return;
            }

            // Picks the final coordinate of the edge that this handle moves on each axis, or null
            // when the handle does not move that axis.
            double? movedX = dir switch
            {
                ResizeDirection.TopLeft or ResizeDirection.BottomLeft or ResizeDirection.Left => left,
                ResizeDirection.TopRight or ResizeDirection.Right or ResizeDirection.BottomRight => right,
                _ => null
            };
            double? movedY = dir switch
            {
                ResizeDirection.Top or ResizeDirection.TopLeft or ResizeDirection.TopRight => top,
                ResizeDirection.Bottom or ResizeDirection.BottomLeft or ResizeDirection.BottomRight => bottom,
                _ => null
            };

            var result = _lastSnapResult;
            bool xDistanceOnly = result.WinnerX is not null
                && movedX is double x && Math.Abs(x - result.CorrectedX) > 1e-9;
            bool yDistanceOnly = result.WinnerY is not null
                && movedY is double y && Math.Abs(y - result.CorrectedY) > 1e-9;

            if (xDistanceOnly)
                result = result with { WinnerX = null, SnappedFromX = null };
            if (yDistanceOnly)
                result = result with { WinnerY = null, SnappedFromY = null };
            if (xDistanceOnly || yDistanceOnly)
                result = result with { DistanceReadouts = null };

            // The stripped result is stored back, so later readers of _lastSnapResult see only the
            // guides that are still drawn.
            _lastSnapResult = result;
            if (result.WinnerX is not null || result.WinnerY is not null)
                _snapVisualRenderer?.Update(result, context);
            else
                _snapVisualRenderer?.Clear();
        }

        private void CompleteResize()
        {
            // Uses the non-instant clear; the item keeps its resized geometry and the completion
            // event reports its final state.
            ClearAllSnapVisuals(false);
            _snapEngine?.Reset();
            _lastSnapResult = null;

            if (_resizeContext is not null)
                _designer.RaiseItemResizeCompleted(_resizeContext.Item, _resizeContext.Direction);
        }

        private void CancelResize()
        {
            // Puts back the position and size stored at resize start, then raises the cancel
            // event; guides are cleared instantly.
            if (_resizeContext is null) return;
            ClearAllSnapVisuals(true);
            _snapEngine?.Reset();
            _lastSnapResult = null;
            _resizeContext.Item.NormalizedX = _resizeContext.OriginalX;
            _resizeContext.Item.NormalizedY = _resizeContext.OriginalY;
            _resizeContext.Item.NormalizedWidth = _resizeContext.OriginalWidth;
            _resizeContext.Item.NormalizedHeight = _resizeContext.OriginalHeight;
            _designer.RaiseItemResizeCancelled(_resizeContext.Item, _resizeContext.Direction);
        }

        // ---------------------------------------------------------------
        // Draw
        // ---------------------------------------------------------------

        private void HandleDrawMove(DesignerMouseEventArgs e)
        {
            // The preview is drawn in canvas pixels without being clipped to the image. The later
            // normalized item is clamped to 0–1, so the preview can extend past the area the item
            // will cover.
            if (_drawContext is null) return;

            Point cursorCanvas = GetCanvasPoint(e.ScreenPosition);
            _lastDrawCanvasPoint = cursorCanvas;
            double canvasW = _designer.ImageActualWidth;
            double canvasH = _designer.ImageActualHeight;

            if (canvasW <= 0 || canvasH <= 0) return;

            // Compute the draw rectangle
            double left   = Math.Min(_drawContext.StartCanvas.X, cursorCanvas.X);
            double top    = Math.Min(_drawContext.StartCanvas.Y, cursorCanvas.Y);
            double width  = Math.Abs(cursorCanvas.X - _drawContext.StartCanvas.X);
            double height = Math.Abs(cursorCanvas.Y - _drawContext.StartCanvas.Y);

            // Update preview
            var previewLayer = _designer.GetLayer("SnapGuides");
            if (previewLayer is not null)
            {
                if (_drawPreview is null)
                {
                    // Created once per drawing gesture on first move, with its own frozen brushes
                    // rather than the shared statics.
                    _drawPreview = new Rectangle
                    {
                        Stroke = CreateFrozenBrush(Color.FromArgb(0xB4, 0x0D, 0x99, 0xFF)),
                        StrokeThickness = 1.5,
                        StrokeDashArray = new DoubleCollection { 4, 2 },
                        Fill = CreateFrozenBrush(Color.FromArgb(0x1E, 0x0D, 0x99, 0xFF)),
                        IsHitTestVisible = false
                    };
                    previewLayer.Canvas.Children.Add(_drawPreview);
                }

                // At least 1 px on each side, so a purely horizontal or vertical drag still shows
                // a visible line.
                _drawPreview.SetCurrentValue(FrameworkElement.WidthProperty, Math.Max(1, width));
                _drawPreview.SetCurrentValue(FrameworkElement.HeightProperty, Math.Max(1, height));
                Canvas.SetLeft(_drawPreview, left);
                Canvas.SetTop(_drawPreview, top);
            }

            _designer.UpdateDimensionOverlay();

            e.IsHandled = true;
        }

        /// <summary>
        /// Turns the start point and the last moved-to point into normalized bounds clamped to 0–1.
        /// Example: 800×600 image, drag 6 px wide gives 0.0075, below the 0.010 minimum, so no item
        /// is created. A press and release with no move also yields zero size.
        /// </summary>
        private void CompleteDrawing()
        {
            ResetSnapVisuals();
            _drawPreview = null;

            if (_drawContext is null) return;

            double canvasW = _designer.ImageActualWidth;
            double canvasH = _designer.ImageActualHeight;
            if (canvasW <= 0 || canvasH <= 0) { _drawContext = null; return; }

            double endX = Math.Clamp(_lastDrawCanvasPoint.X / canvasW, 0.0, 1.0);
            double endY = Math.Clamp(_lastDrawCanvasPoint.Y / canvasH, 0.0, 1.0);
            double startX = Math.Clamp(_drawContext.StartCanvas.X / canvasW, 0.0, 1.0);
            double startY = Math.Clamp(_drawContext.StartCanvas.Y / canvasH, 0.0, 1.0);

            double left   = Math.Min(startX, endX);
            double top    = Math.Min(startY, endY);
            double width  = Math.Abs(endX - startX);
            double height = Math.Abs(endY - startY);

            var draw = _drawContext;
            // The context is cleared before the size check, so a draw that is too small still
            // leaves no stale context behind.
            _drawContext = null;

            if (width < 0.010 || height < 0.010) return;

            var normalizedBounds = new Rect(left, top, width, height);
            _designer.RaiseItemCreated(normalizedBounds, draw.Tool, draw.Context);
        }

        // ---------------------------------------------------------------
        // Marquee
        // ---------------------------------------------------------------

        private void BeginMarquee(DesignerMouseEventArgs e)
        {
            // The state changes before the layer check. Without a Marquee layer the gesture still
            // runs but shows nothing, and CompleteMarquee returns early with the selection
            // unchanged.
            State = DesignerInteractionState.MarqueeSelecting;

            var marqueeLayer = _designer.GetLayer("Marquee");
            if (marqueeLayer is null) return;

            _marqueeRect = new Rectangle
            {
                Fill = MarqueeFill,
                Stroke = MarqueeStroke,
                StrokeThickness = 1.0,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                IsHitTestVisible = false
            };

            // Placed at the threshold-crossing point with zero size; the next move rebuilds it
            // from the press point.
            Point canvasPoint = GetCanvasPoint(e.ScreenPosition);
            Canvas.SetLeft(_marqueeRect, canvasPoint.X);
            Canvas.SetTop(_marqueeRect, canvasPoint.Y);
            _marqueeRect.SetCurrentValue(FrameworkElement.WidthProperty, 0.0);
            _marqueeRect.SetCurrentValue(FrameworkElement.HeightProperty, 0.0);

            marqueeLayer.Canvas.Children.Add(_marqueeRect);
        }

        private void HandleMarqueeMove(DesignerMouseEventArgs e)
        {
            if (_marqueeRect is null) return;

            // The press point is converted again on each move, and the rectangle is normalized so
            // dragging in any direction gives a positive size.
            Point startCanvas = GetCanvasPoint(_mouseDownScreenPoint);
            Point currentCanvas = GetCanvasPoint(e.ScreenPosition);

            double left = Math.Min(startCanvas.X, currentCanvas.X);
            double top = Math.Min(startCanvas.Y, currentCanvas.Y);
            double width = Math.Abs(currentCanvas.X - startCanvas.X);
            double height = Math.Abs(currentCanvas.Y - startCanvas.Y);

            Canvas.SetLeft(_marqueeRect, left);
            Canvas.SetTop(_marqueeRect, top);
            _marqueeRect.SetCurrentValue(FrameworkElement.WidthProperty, width);
            _marqueeRect.SetCurrentValue(FrameworkElement.HeightProperty, height);

            e.IsHandled = true;
        }

        private void CompleteMarquee()
        {
            if (_marqueeRect is null) return;

            double rectLeft = Canvas.GetLeft(_marqueeRect);
            double rectTop = Canvas.GetTop(_marqueeRect);
            // Bounds are read back from the rectangle's own layout values, in the same canvas
            // pixels as GetBounds.
            var marqueeBounds = new Rect(rectLeft, rectTop, _marqueeRect.Width, _marqueeRect.Height);

            double canvasW = _designer.ImageActualWidth;
            double canvasH = _designer.ImageActualHeight;

            // The selection is cleared first unless Ctrl is held, and the items in the marquee are
            // then added. Any selectable item whose bounds intersect the marquee counts, even when
            // it is only partly covered.
            bool additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (!additive)
                _designer.ClearSelection();

            var itemsInMarquee = new List<IDesignerItem>();
            foreach (var (item, element) in _designer.GetRegisteredItems())
            {
                if (!item.IsSelectable) continue;

                var itemBounds = item.GetBounds(canvasW, canvasH);
                if (marqueeBounds.IntersectsWith(itemBounds))
                    itemsInMarquee.Add(item);
            }

            _designer.SelectRange(itemsInMarquee);
            _designer.AnnounceSelectionCount();

            ClearMarquee();
        }

        private void ClearMarquee()
        {
            // Empties the whole Marquee layer, not just this rectangle.
            _marqueeRect = null;
            var marqueeLayer = _designer.GetLayer("Marquee");
            marqueeLayer?.Canvas.Children.Clear();
        }

        // ---------------------------------------------------------------
        // Escape
        // ---------------------------------------------------------------

        private void HandleEscapeKey(KeyEventArgs e)
        {
            // Let shortcut legend consume Escape first
            if (_designer.IsShortcutLegendVisible)
            {
                _designer.ToggleShortcutLegend();
                e.Handled = true;
                return;
            }

            if (State == DesignerInteractionState.Dragging)
            {
                // If snap is enabled and not yet disabled, first Escape disables snap
                var dragCtx = _dragContext;
                // The first Escape during a drag only turns snapping off for the rest of that drag
                // and keeps the items where they are; a second Escape cancels the drag.
                if (dragCtx is not null && dragCtx.SnapEnabled)
                {
                    _dragContext!.SnapEnabled = false;
                    ClearAllSnapVisuals(true);
                    _snapEngine?.Reset();
                    _lastSnapResult = null;
                    e.Handled = true;
                }
                else
                {
                    // Second Escape or no snap: cancel the drag
                    try { CancelDrag(); }
                    finally { ResetToIdle(); }
                    e.Handled = true;
                }
            }
            else if (State == DesignerInteractionState.Resizing)
            {
                try { CancelResize(); }
                finally { ResetToIdle(); }
                e.Handled = true;
            }
            else if (State == DesignerInteractionState.MarqueeSelecting)
            {
                ClearMarquee();
                ResetToIdle();
                e.Handled = true;
            }
            else if (State == DesignerInteractionState.Drawing)
            {
                // Discards the draw without creating an item and releases capture; the state is
                // set to Idle directly, without ResetToIdle.
                ResetSnapVisuals();
                _drawPreview = null;
                _drawContext = null;
                State = DesignerInteractionState.Idle;
                _scrollViewer.ReleaseMouseCapture();
                e.Handled = true;
            }
            else if (State == DesignerInteractionState.Idle && _designer.DrawingTool != DesignerDrawingTool.None)
            {
                _designer.SetCurrentValue(VisualDesignerControl.DrawingToolProperty, DesignerDrawingTool.None);
                _designer.SetCurrentValue(VisualDesignerControl.DrawingContextProperty, null);
                e.Handled = true;
            }
            else if (State == DesignerInteractionState.Idle && _designer.SelectedItems.Count > 0)
            {
                _designer.ClearSelection();
                e.Handled = true;
            }
            else if (State == DesignerInteractionState.Idle)
            {
                _designer.RaiseEscapePressed();
                e.Handled = true;
            }
        }

        // ---------------------------------------------------------------
        // Arrow-key nudge
        // ---------------------------------------------------------------

        private void HandleArrowKeyNudge(KeyEventArgs e)
        {
            // A non-arrow key returns unhandled so the shortcut switch can still see it. An arrow
            // press with only locked or non-draggable items selected is still marked handled.
            var selected = _designer.SelectedItems;
            if (selected.Count == 0) return;

            int dCol = 0, dRow = 0;
            switch (e.Key)
            {
                case Key.Left: dCol = -1; break;
                case Key.Right: dCol = 1; break;
                case Key.Up: dRow = -1; break;
                case Key.Down: dRow = 1; break;
                default: return;
            }

            bool largeStep = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            var movable = selected.Where(IsMovable).ToList();
            if (movable.Count == 0) { e.Handled = true; return; }

            // The nudge runs as a delegate through ApplyItemMove with the "Nudge" label, like
            // ExpandContractSelection.
            _designer.ApplyItemMove(movable, "Nudge", () => NudgeItems(movable, dCol, dRow, largeStep));
            e.Handled = true;
        }

        /// <summary>
        /// An item can be moved by drag, nudge or expand only when it is draggable and not locked.
        /// </summary>
        private static bool IsMovable(IDesignerItem item) => item.IsDraggable && !item.IsLocked;

        /// <summary>
        /// Grid-bound items move by whole cells, with Shift ignored; all other items move by 0.001,
        /// or 0.010 with Shift. Each kind gets one common delta, so a group stops when any member
        /// reaches its limit. Example: free items at X 0.0005 and 0.5 with a small Left press both
        /// move by −0.0005.
        /// </summary>
        private static void NudgeItems(IReadOnlyList<IDesignerItem> selected, int dCol, int dRow, bool largeStep)
        {
            var gridded = new List<(IDesignerItem item, int col, int row, int maxCol, int maxRow)>();
            var free = new List<IDesignerItem>();
            foreach (var item in selected)
            {
                if (!IsMovable(item)) continue;
                // A component inside a grid can start at most at columns minus its span. Example:
                // 12 columns and span 4 allow columns 0–8; the result never goes below 0.
                if (item is EditableComponentDefinition comp && comp.ParentGrid is not null)
                {
                    int maxCol = Math.Max(0, comp.ParentGrid.Columns - comp.ColumnSpan);
                    int maxRow = Math.Max(0, comp.ParentGrid.Rows - comp.RowSpan);
                    gridded.Add((item, comp.Column, comp.Row, maxCol, maxRow));
                }
                else if (item is EditablePodPlacement pod)
                {
                    // A pod uses its attached grid's size when it has one, and otherwise its own
                    // GridColumns and GridRows.
                    int gridCols = pod.Grid?.Columns ?? pod.GridColumns;
                    int gridRows = pod.Grid?.Rows ?? pod.GridRows;
                    int maxCol = Math.Max(0, gridCols - pod.ColumnSpan);
                    int maxRow = Math.Max(0, gridRows - pod.RowSpan);
                    gridded.Add((item, pod.Column, pod.Row, maxCol, maxRow));
                }
                else
                    free.Add(item);
            }

            // Grid and free items each get their own common delta, so a grid item stopped by its
            // limit does not hold back the free items.
            int cellDeltaX = CommonCellDelta(dCol, gridded.Select(g => (g.col, g.maxCol)));
            int cellDeltaY = CommonCellDelta(dRow, gridded.Select(g => (g.row, g.maxRow)));

            double step = largeStep ? 0.010 : 0.001;
            double freeDeltaX = CommonNormalizedDelta(dCol * step, free.Select(i => i.NormalizedX));
            double freeDeltaY = CommonNormalizedDelta(dRow * step, free.Select(i => i.NormalizedY));

            foreach (var entry in gridded)
            {
                switch (entry.item)
                {
                    case EditableComponentDefinition comp:
                        comp.Column = Math.Clamp(comp.Column + cellDeltaX, 0, entry.maxCol);
                        comp.Row = Math.Clamp(comp.Row + cellDeltaY, 0, entry.maxRow);
                        break;
                    case EditablePodPlacement pod:
                        pod.Column = Math.Clamp(pod.Column + cellDeltaX, 0, entry.maxCol);
                        pod.Row = Math.Clamp(pod.Row + cellDeltaY, 0, entry.maxRow);
                        break;
                }
            }

            foreach (var item in free)
            {
                // Only the pressed axis is written, so the other coordinate is never re-clamped.
                if (dCol != 0) item.NormalizedX = Math.Clamp(item.NormalizedX + freeDeltaX, 0, 1);
                if (dRow != 0) item.NormalizedY = Math.Clamp(item.NormalizedY + freeDeltaY, 0, 1);
            }
        }

        // ---------------------------------------------------------------
        // Resize handles management
        // ---------------------------------------------------------------

        private void OnSelectionChanged(object? sender, DesignerSelectionChangedEventArgs e)
        {
            UpdateResizeHandles();
        }

        private void UpdateResizeHandles()
        {
            // Rebuilt from scratch on every call. With no image size the handles are only removed.
            // Only selected items that are resizable, unlocked and set to show handles get
            // handles.
            ClearResizeHandles();

            var handleLayer = _designer.GetLayer("ResizeHandles");
            if (handleLayer is null) return;

            double canvasW = _designer.ImageActualWidth;
            double canvasH = _designer.ImageActualHeight;
            if (canvasW <= 0 || canvasH <= 0) return;

            foreach (var item in _designer.SelectedItems)
            {
                if (item is not IResizableDesignerItem resizable) continue;
                if (!resizable.ShowsResizeHandles) continue;
                if (item.IsLocked) continue;

                var bounds = resizable.GetBounds(canvasW, canvasH);
                RenderHandlesForItem(handleLayer.Canvas, resizable, bounds);
            }
        }

        private void RenderHandlesForItem(System.Windows.Controls.Canvas canvas,
                                          IResizableDesignerItem item, Rect bounds)
        {
            // Corner handles are offset by half their size so they are centred on each corner.
            // Edge handles appear only on sides longer than 40 px, so small items show corners
            // only.
            double hs = ResizeHandleSize / 2.0;

            // Corner handles
            AddCornerHandle(canvas, item, ResizeDirection.TopLeft, bounds.Left - hs, bounds.Top - hs);
            AddCornerHandle(canvas, item, ResizeDirection.TopRight, bounds.Right - hs, bounds.Top - hs);
            AddCornerHandle(canvas, item, ResizeDirection.BottomLeft, bounds.Left - hs, bounds.Bottom - hs);
            AddCornerHandle(canvas, item, ResizeDirection.BottomRight, bounds.Right - hs, bounds.Bottom - hs);

            // Edge handles (centered on edges, for significantly larger elements)
            if (bounds.Width > 40)
            {
                double cx = bounds.Left + (bounds.Width / 2.0);
                AddEdgeHandle(canvas, item, ResizeDirection.Top, cx, bounds.Top, true);
                AddEdgeHandle(canvas, item, ResizeDirection.Bottom, cx, bounds.Bottom, true);
            }
            if (bounds.Height > 40)
            {
                double cy = bounds.Top + (bounds.Height / 2.0);
                AddEdgeHandle(canvas, item, ResizeDirection.Left, bounds.Left, cy, false);
                AddEdgeHandle(canvas, item, ResizeDirection.Right, bounds.Right, cy, false);
            }
        }

        private static void AddCornerHandle(System.Windows.Controls.Canvas canvas,
            IResizableDesignerItem item, ResizeDirection direction, double x, double y)
        {
            // Outer glow (larger, lower opacity) as a separate non-interactive ellipse
            var glow = new Ellipse
            {
                Width = ResizeHandleSize + 4,
                Height = ResizeHandleSize + 4,
                Fill = HandleGlow,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(glow, x - 2);
            Canvas.SetTop(glow, y - 2);
            canvas.Children.Add(glow);

            // Actual interactive handle
            var handle = new Ellipse
            {
                Width = ResizeHandleSize,
                Height = ResizeHandleSize,
                Fill = HandleFill,
                Stroke = HandleStroke,
                StrokeThickness = 1.5,
                Cursor = GetResizeCursor(direction),
                Tag = (item, direction),
                IsHitTestVisible = true,
                SnapsToDevicePixels = true
            };

            Canvas.SetLeft(handle, x);
            Canvas.SetTop(handle, y);
            canvas.Children.Add(handle);
        }

        private static void AddEdgeHandle(System.Windows.Controls.Canvas canvas,
            IResizableDesignerItem item, ResizeDirection direction,
            double centerX, double centerY, bool isHorizontal)
        {
            // Top and bottom handles are 16×6, left and right handles 6×16, each centred on the
            // midpoint of its edge.
            double w = isHorizontal ? EdgeHandleLength : ResizeHandleSize - 4;
            double h = isHorizontal ? ResizeHandleSize - 4 : EdgeHandleLength;

            var handle = new Rectangle
            {
                Width = w,
                Height = h,
                RadiusX = 3,
                RadiusY = 3,
                Fill = HandleFill,
                Stroke = HandleStroke,
                StrokeThickness = 1.5,
                Cursor = GetResizeCursor(direction),
                Tag = (item, direction),
                IsHitTestVisible = true,
                SnapsToDevicePixels = true
            };

            Canvas.SetLeft(handle, centerX - w / 2.0);
            Canvas.SetTop(handle, centerY - h / 2.0);
            canvas.Children.Add(handle);
        }

        private (IResizableDesignerItem? Item, ResizeDirection? Direction) HitTestResizeHandles(Point canvasPoint)
        {
            var handleLayer = _designer.GetLayer("ResizeHandles");
            if (handleLayer is null) return (null, null);

            // Iterate handle elements in the handles layer (search from top)
            for (int i = handleLayer.Canvas.Children.Count - 1; i >= 0; i--)
            {
                if (handleLayer.Canvas.Children[i] is not FrameworkElement fe) continue;
                if (fe.Tag is not ITuple tuple || tuple.Length != 2) continue;
                if (tuple[0] is not IResizableDesignerItem item) continue;
                if (tuple[1] is not ResizeDirection dir) continue;

                if (item.IsLocked) continue;

                var handleRect = GetResizeHandleHitRect(fe);
                if (handleRect.Contains(canvasPoint))
                    return (item, dir);
            }

            return (null, null);
        }

        private static Rect GetResizeHandleHitRect(FrameworkElement handle)
        {
            // Example: a 10×10 corner handle grows to a 24×24 hit area shifted 7 px left and up; a
            // 16×6 edge handle becomes 24×24 as well.
            double hitWidth = Math.Max(handle.Width, ResizeHandleMinimumHitSize);
            double hitHeight = Math.Max(handle.Height, ResizeHandleMinimumHitSize);
            double left = Canvas.GetLeft(handle) - ((hitWidth - handle.Width) / 2.0);
            double top = Canvas.GetTop(handle) - ((hitHeight - handle.Height) / 2.0);
            return new Rect(left, top, hitWidth, hitHeight);
        }

        private void UpdateCursorForResizeHandles(DesignerMouseEventArgs e)
        {
            // When idle, shows the resize cursor over any handle hit area, otherwise the same
            // choice as DefaultCursor.
            Point canvasPoint = GetCanvasPoint(e.ScreenPosition);
            var (_, direction) = HitTestResizeHandles(canvasPoint);
            if (direction is not null)
                _designer.SetCurrentValue(FrameworkElement.CursorProperty, GetResizeCursor(direction.Value));
            else if (_designer.AllowDrawing && _designer.DrawingTool != DesignerDrawingTool.None)
                _designer.SetCurrentValue(FrameworkElement.CursorProperty, Cursors.Cross);
            else
                _designer.SetCurrentValue(FrameworkElement.CursorProperty, Cursors.Arrow);
        }

        private void ClearResizeHandles()
        {
            var handleLayer = _designer.GetLayer("ResizeHandles");
            handleLayer?.Canvas.Children.Clear();
        }

        /// <summary>
        /// Opposite corners share a diagonal cursor; edges get the vertical or horizontal resize
        /// cursor.
        /// </summary>
        private static Cursor GetResizeCursor(ResizeDirection direction) => direction switch
        {
            ResizeDirection.TopLeft or ResizeDirection.BottomRight => Cursors.SizeNWSE,
            ResizeDirection.TopRight or ResizeDirection.BottomLeft => Cursors.SizeNESW,
            ResizeDirection.Top or ResizeDirection.Bottom => Cursors.SizeNS,
            ResizeDirection.Left or ResizeDirection.Right => Cursors.SizeWE,
            _ => Cursors.Arrow
        };

        // ---------------------------------------------------------------
        // Hit testing
        // ---------------------------------------------------------------

        private IDesignerItem? HitTest(Point canvasPoint)
        {
            // Returns the first selectable item, in the designer's hit-test order, whose pixel
            // bounds contain the point. Returns null while the image has no size.
            double canvasW = _designer.ImageActualWidth;
            double canvasH = _designer.ImageActualHeight;
            if (canvasW <= 0 || canvasH <= 0) return null;

            foreach (var (item, element) in _designer.GetRegisteredItemsInHitTestOrder())
            {
                if (!item.IsSelectable) continue;
                var bounds = item.GetBounds(canvasW, canvasH);
                if (bounds.Contains(canvasPoint))
                    return item;
            }

            return null;
        }

        // ---------------------------------------------------------------
        // Shadows
        // ---------------------------------------------------------------

        private void RenderShadows()
        {
            var shadowLayer = _designer.GetLayer("Shadows");
            if (shadowLayer is null || _dragContext is null) return;

            // One shadow per dragged item, added in DraggedItems order; UpdateCopyDragShadows
            // relies on that order to match shadows to clones by index. Its shape follows the
            // item's ShapeHint.
            shadowLayer.Canvas.Children.Clear();

            double canvasW = _designer.ImageActualWidth;
            double canvasH = _designer.ImageActualHeight;

            foreach (var item in _dragContext.DraggedItems)
            {
                var bounds = item.GetBounds(canvasW, canvasH);
                FrameworkElement shadow = item.ShapeHint == DesignerShapeHint.Ellipse
                    ? new Ellipse
                    {
                        Width = bounds.Width,
                        Height = bounds.Height,
                        Fill = ShadowBrush,
                        IsHitTestVisible = false
                    }
                    : new Rectangle
                    {
                        Width = bounds.Width,
                        Height = bounds.Height,
                        Fill = ShadowBrush,
                        IsHitTestVisible = false
                    };

                Canvas.SetLeft(shadow, bounds.X);
                Canvas.SetTop(shadow, bounds.Y);
                shadowLayer.Canvas.Children.Add(shadow);
            }
        }

        private void ClearShadows()
        {
            var shadowLayer = _designer.GetLayer("Shadows");
            shadowLayer?.Canvas.Children.Clear();
        }

        private void UpdateCopyDragShadows()
        {
            var shadowLayer = _designer.GetLayer("Shadows");
            if (shadowLayer is null || _dragContext is null) return;

            double canvasW = _designer.ImageActualWidth;
            double canvasH = _designer.ImageActualHeight;
            var children = shadowLayer.Canvas.Children;

            // Repositions and resizes the existing shadows to follow the moved clones, without
            // recreating them.
            for (int i = 0; i < _dragContext.DraggedItems.Count && i < children.Count; i++)
            {
                var bounds = _dragContext.DraggedItems[i].GetBounds(canvasW, canvasH);
                if (children[i] is FrameworkElement shadow)
                {
                    Canvas.SetLeft(shadow, bounds.X);
                    Canvas.SetTop(shadow, bounds.Y);
                    shadow.Width = bounds.Width;
                    shadow.Height = bounds.Height;
                }
            }
        }

        /// <summary>
        /// Sets opacity to 1.0 rather than to whatever it was before the drag.
        /// </summary>
        private void RestoreOriginalOpacity(IReadOnlyList<IDesignerItem> originals)
        {
            foreach (var orig in originals)
            {
                var el = _designer.GetVisualForItem(orig);
                if (el is not null) el.Opacity = 1.0;
            }
        }

        private static (double Left, double Top, double Width, double Height) GetGroupBounds(
            DesignerDragContext dragContext)
        {
            // Union of all dragged items' original bounds, derived from the stored origin points.
            // Example: bounds 0.1–0.3 and 0.25–0.5 horizontally give left 0.1 and width 0.4.
            double minLeft = double.MaxValue, minTop = double.MaxValue;
            double maxRight = double.MinValue, maxBottom = double.MinValue;

            foreach (var item in dragContext.DraggedItems)
            {
                var orig = dragContext.OriginalPositions[item.Id];
                double w = DesignerItemGeometry.Width(item);
                double h = DesignerItemGeometry.Height(item);
                double bx = orig.X - (DesignerItemGeometry.OriginX(item) * w);
                double by = orig.Y - (DesignerItemGeometry.OriginY(item) * h);
                minLeft = Math.Min(minLeft, bx);
                minTop = Math.Min(minTop, by);
                maxRight = Math.Max(maxRight, bx + w);
                maxBottom = Math.Max(maxBottom, by + h);
            }

            return (minLeft, minTop, maxRight - minLeft, maxBottom - minTop);
        }

        // ---------------------------------------------------------------
        // Snap visuals
        // ---------------------------------------------------------------

        private SnapProfile BuildSnapProfile(IDesignerItem item)
        {
            // A designer-level override supplies the profile for each item. Either way the
            // tolerances are resolved for the pointer device of the current gesture.
            var overrideProvider = _designer.SnapProfileOverride;
            if (overrideProvider is not null)
            {
                return SnapToleranceResolver.Resolve(overrideProvider(item), _gesturePointerDevice);
            }

            return BuildDefaultSnapProfile(item is not IResizableDesignerItem, _gesturePointerDevice);
        }

        internal static SnapProfile BuildDefaultSnapProfile(bool isPoint, PointerDeviceKind device)
        {
            // Items that are not resizable are treated as points: they snap only to exact points,
            // guides and grid, skip edge snapping, and draw guides only between items. Resizable
            // items use the full priority list and full-canvas guides. Both start from 8 px enter
            // and exit radii before device resolution.
            IReadOnlyList<SnapPriority> priority = isPoint
                ? [SnapPriority.ExactPoint, SnapPriority.Guide, SnapPriority.Grid]
                : [SnapPriority.ExactPoint, SnapPriority.Guide, SnapPriority.CanvasBoundary,
                   SnapPriority.Edge, SnapPriority.EqualSpacing, SnapPriority.Center, SnapPriority.Grid];
            var profile = new SnapProfile(
                allowedPriorities: priority,
                enterRadiusPx: 8.0,
                exitRadiusPx: 8.0,
                canBeSnappedTo: true,
                useEdgeSnap: !isPoint,
                guideStyle: isPoint ? GuideLineStyle.BetweenItems : GuideLineStyle.FullCanvas);

            return SnapToleranceResolver.Resolve(profile, device);
        }

        private void ClearAllSnapVisuals(bool instant = true)
        {
            // Without a renderer the whole SnapGuides layer is emptied, which also removes any
            // draw preview in it.
            if (_snapVisualRenderer is not null)
                _snapVisualRenderer.Clear(instant);
            else
            {
                var snapLayer = _designer.GetLayer("SnapGuides");
                snapLayer?.Canvas.Children.Clear();
            }
        }

        public void ResetSnapVisuals()
        {
            // Public counterpart used by drawing completion and cancel; it resets the renderer
            // fully rather than just clearing it.
            if (_snapVisualRenderer is not null)
                _snapVisualRenderer.ClearAndReset();
            else
            {
                var snapLayer = _designer.GetLayer("SnapGuides");
                snapLayer?.Canvas.Children.Clear();
            }
        }

        // ---------------------------------------------------------------
        // Coordinate translation
        // ---------------------------------------------------------------

        private Point GetCanvasPoint(Point screenPoint)
        {
            // Maps from the scroll viewer into the Grid layer's canvas, so the result accounts for
            // scrolling and any transforms between them; without that layer the point is returned
            // unchanged.
            var gridLayer = _designer.GetLayer("Grid");
            if (gridLayer?.Canvas is not null)
            {
                return _scrollViewer.TranslatePoint(screenPoint, gridLayer.Canvas);
            }
            return screenPoint;
        }

        /// <summary>
        /// Frozen brushes cannot be modified afterwards and may be shared freely between visuals.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Checks the key event's original source rather than which element has keyboard focus.
        /// </summary>
        private static bool IsTextInputFocused(KeyEventArgs e) =>
            e.OriginalSource is TextBox or ComboBox;

        // ---------------------------------------------------------------
        // Multi-snap scene adapter
        // ---------------------------------------------------------------

        /// <summary>
        /// Lightweight <see cref="ISnapScene"/> exposing items, guides and grid settings to the
        /// snap engine.
        /// </summary>
        private sealed class InputHandlerSnapScene : ISnapScene
        {
            private readonly SelectionMode _mode;

            public InputHandlerSnapScene(SelectionMode mode) => _mode = mode;

            /// <summary>
            /// Reads the designer live on each access and builds a new list each time, including
            /// unselectable and locked items.
            /// </summary>
            public IReadOnlyList<IDesignerItem> Items =>
                _mode._designer.GetRegisteredItems()
                    .Select(pair => pair.Item1)
                    .ToList();

            public IReadOnlyList<GuideDefinition> Guides =>
                _mode._designer.GuideManager?.Guides
                ?? Array.Empty<GuideDefinition>();

            public bool ShowGrid => _mode._designer.ShowGrid;

            public double GridSpacing => _mode._designer.GridSpacing;
        }

        private void UpdateHover(Point canvasPoint)
        {
            // Changes IsHovered only when the item under the cursor changes, clearing the old item
            // before marking the new one.
            var hit = HitTest(canvasPoint);
            if (hit == _hoveredItem)
                return;

            if (_hoveredItem is not null)
                _hoveredItem.IsHovered = false;

            _hoveredItem = hit;

            if (_hoveredItem is not null)
                _hoveredItem.IsHovered = true;
        }

        internal void ClearHoverState()
        {
            if (_hoveredItem is not null)
            {
                _hoveredItem.IsHovered = false;
                _hoveredItem = null;
            }
        }

        internal void ClearHoverIfItem(IDesignerItem item)
        {
            // Matches by Id, so a different instance with the same ID also clears the hover.
            if (_hoveredItem is not null && _hoveredItem.Id == item.Id)
            {
                _hoveredItem.IsHovered = false;
                _hoveredItem = null;
            }
        }

        // ---------------------------------------------------------------
        // Measurement readouts (alt+hover)
        // ---------------------------------------------------------------

        private void UpdateMeasurementOnHover(Point canvasPoint)
        {
            // Runs on idle moves only while Alt is held and a renderer exists. Releasing Alt or
            // leaving all items clears the readouts; a zero-size image returns without clearing
            // them.
            bool altHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
            if (!altHeld || _snapVisualRenderer is null)
            {
                if (_measurementActive)
                    ClearMeasurementVisuals();
                return;
            }

            var hoveredItem = HitTest(canvasPoint);
            if (hoveredItem is null)
            {
                if (_measurementActive)
                    ClearMeasurementVisuals();
                return;
            }

            double canvasW = _designer.ImageActualWidth;
            double canvasH = _designer.ImageActualHeight;
            if (canvasW <= 0 || canvasH <= 0) return;

            var readouts = ComputeMeasurementReadouts(hoveredItem, canvasW, canvasH);
            _snapVisualRenderer.RenderMeasurementReadouts(readouts, canvasW, canvasH);
            _measurementActive = true;
        }

        private List<DistanceReadout> ComputeMeasurementReadouts(
            IDesignerItem hoveredItem, double canvasW, double canvasH)
        {
            // Produces up to eight readouts: clearance to each canvas edge, plus the nearest item
            // on each side. Distances are converted from normalized units to pixels. Example: a
            // left edge at 0.25 on an 800 px image reads 200 px.
            double hW = DesignerItemGeometry.Width(hoveredItem);
            double hH = DesignerItemGeometry.Height(hoveredItem);
            double hLeft = DesignerItemGeometry.Left(hoveredItem);
            double hRight = hLeft + hW;
            double hTop = DesignerItemGeometry.Top(hoveredItem);
            double hBottom = hTop + hH;
            // An item with zero width and height is measured at its position rather than at its
            // bounds.
            bool hIsPoint = hW == 0 && hH == 0;
            if (hIsPoint)
            {
                hLeft = hoveredItem.NormalizedX;
                hRight = hoveredItem.NormalizedX;
                hTop = hoveredItem.NormalizedY;
                hBottom = hoveredItem.NormalizedY;
            }

            double hCenterY = (hTop + hBottom) / 2.0;
            double hCenterX = (hLeft + hRight) / 2.0;

            var results = new List<DistanceReadout>(8);

            // --- Boundary clearances ---
            if (hLeft > 0.001)
                results.Add(new DistanceReadout(0, hLeft, SnapAxis.X,
                    hLeft * canvasW, "__boundary_left", hCenterY));
            if (hRight < 0.999)
                results.Add(new DistanceReadout(hRight, 1, SnapAxis.X,
                    (1 - hRight) * canvasW, "__boundary_right", hCenterY));
            if (hTop > 0.001)
                results.Add(new DistanceReadout(0, hTop, SnapAxis.Y,
                    hTop * canvasH, "__boundary_top", hCenterX));
            if (hBottom < 0.999)
                results.Add(new DistanceReadout(hBottom, 1, SnapAxis.Y,
                    (1 - hBottom) * canvasH, "__boundary_bottom", hCenterX));

            // --- Other-item gaps ---
            double bestLeftDist = double.MaxValue;
            double bestRightDist = double.MaxValue;
            double bestTopDist = double.MaxValue;
            double bestBottomDist = double.MaxValue;

            DistanceReadout? bestLeft = null;
            DistanceReadout? bestRight = null;
            DistanceReadout? bestTop = null;
            DistanceReadout? bestBottom = null;

            // An item counts as a neighbour on a side only if it lies fully beyond that edge and
            // the two spans overlap on the other axis. A strict < keeps the first item found when
            // distances tie. Items that overlap the hovered item are ignored.
            foreach (var (otherItem, _) in _designer.GetRegisteredItems())
            {
                if (otherItem.Id == hoveredItem.Id) continue;

                double oW = DesignerItemGeometry.Width(otherItem);
                double oH = DesignerItemGeometry.Height(otherItem);
                double oLeft = DesignerItemGeometry.Left(otherItem);
                double oRight = oLeft + oW;
                double oTop = DesignerItemGeometry.Top(otherItem);
                double oBottom = oTop + oH;
                bool oIsPoint = oW == 0 && oH == 0;
                if (oIsPoint)
                {
                    oLeft = otherItem.NormalizedX;
                    oRight = otherItem.NormalizedX;
                    oTop = otherItem.NormalizedY;
                    oBottom = otherItem.NormalizedY;
                }

                // Other item is to the LEFT of hovered
                if (oRight <= hLeft)
                {
                    double dist = hLeft - oRight;
                    var perp = ComputePerpOverlap(hTop, hBottom, oTop, oBottom, hIsPoint, oIsPoint);
                    if (!double.IsNaN(perp) && dist < bestLeftDist)
                    {
                        bestLeftDist = dist;
                        bestLeft = new DistanceReadout(oRight, hLeft, SnapAxis.X,
                            dist * canvasW, otherItem.Id, perp);
                    }
                }
                // Other item is to the RIGHT of hovered
                if (oLeft >= hRight)
                {
                    double dist = oLeft - hRight;
                    var perp = ComputePerpOverlap(hTop, hBottom, oTop, oBottom, hIsPoint, oIsPoint);
                    if (!double.IsNaN(perp) && dist < bestRightDist)
                    {
                        bestRightDist = dist;
                        bestRight = new DistanceReadout(hRight, oLeft, SnapAxis.X,
                            dist * canvasW, otherItem.Id, perp);
                    }
                }
                // Other item is ABOVE hovered
                if (oBottom <= hTop)
                {
                    double dist = hTop - oBottom;
                    var perp = ComputePerpOverlapX(hLeft, hRight, oLeft, oRight, hIsPoint, oIsPoint);
                    if (!double.IsNaN(perp) && dist < bestTopDist)
                    {
                        bestTopDist = dist;
                        bestTop = new DistanceReadout(oBottom, hTop, SnapAxis.Y,
                            dist * canvasH, otherItem.Id, perp);
                    }
                }
                // Other item is BELOW hovered
                if (oTop >= hBottom)
                {
                    double dist = oTop - hBottom;
                    var perp = ComputePerpOverlapX(hLeft, hRight, oLeft, oRight, hIsPoint, oIsPoint);
                    if (!double.IsNaN(perp) && dist < bestBottomDist)
                    {
                        bestBottomDist = dist;
                        bestBottom = new DistanceReadout(hBottom, oTop, SnapAxis.Y,
                            dist * canvasH, otherItem.Id, perp);
                    }
                }
            }

            // Add the closest neighbor in each direction
            if (bestLeft is not null) results.Add(bestLeft);
            if (bestRight is not null) results.Add(bestRight);
            if (bestTop is not null) results.Add(bestTop);
            if (bestBottom is not null) results.Add(bestBottom);

            return results;
        }

        /// <summary>
        /// Compute the midpoint of the perpendicular overlap between two items'
        /// vertical spans. Returns NaN if no overlap exists (zero-length span).
        /// For point items, returns the point's own vertical center.
        /// </summary>
        private static double ComputePerpOverlap(double aTop, double aBottom,
            double bTop, double bBottom, bool aIsPoint, bool bIsPoint)
        {
            // Example: spans 0.2–0.6 and 0.4–0.8 give 0.5. Spans that only touch give NaN. A point
            // at 0.9 against 0.2–0.6 is clamped to 0.6, so a point item always yields a value.
            if (aIsPoint) return (aTop + aBottom) / 2.0;
            if (bIsPoint) return Math.Clamp(bTop, aTop, aBottom);

            double overlap0 = Math.Max(aTop, bTop);
            double overlap1 = Math.Min(aBottom, bBottom);
            if (overlap1 <= overlap0)
                return double.NaN;
            return (overlap0 + overlap1) / 2.0;
        }

        /// <summary>
        /// Compute the midpoint of the perpendicular overlap between two items'
        /// horizontal spans. Returns NaN if no overlap exists (zero-length span).
        /// For point items, returns the point's own horizontal center.
        /// </summary>
        private static double ComputePerpOverlapX(double aLeft, double aRight,
            double bLeft, double bRight, bool aIsPoint, bool bIsPoint)
        {
            // Horizontal twin of ComputePerpOverlap, used for neighbours above and below.
            if (aIsPoint) return (aLeft + aRight) / 2.0;
            if (bIsPoint) return Math.Clamp(bLeft, aLeft, aRight);

            double overlap0 = Math.Max(aLeft, bLeft);
            double overlap1 = Math.Min(aRight, bRight);
            if (overlap1 <= overlap0)
                return double.NaN;
            return (overlap0 + overlap1) / 2.0;
        }

        private void ClearMeasurementVisuals()
        {
            // Renders an empty readout list to remove the overlay, but only if one is currently
            // shown.
            if (_measurementActive && _snapVisualRenderer is not null)
            {
                _snapVisualRenderer.RenderMeasurementReadouts(
                    Array.Empty<DistanceReadout>(),
                    0.0,
                    0.0);
            }
            _measurementActive = false;
        }

        // ---------------------------------------------------------------
        // Tab cycling
        // ---------------------------------------------------------------

        private void HandleTabCycle(bool reverse)
        {
            // The stacked items under the last cursor point are captured once; each Tab then steps
            // through them in hit-test order, and Shift goes backwards. Example with 3 items from
            // index −1: forward gives 0, 1, 2, 0; backward gives 2 first.
            if (_tabCycleItems is null || _tabCycleItems.Count == 0)
            {
                _tabCycleItems = GetItemsAtPoint(_lastCursorCanvasPoint);
                _tabCycleIndex = -1;
                _tabCycleOriginScreen = _lastCursorScreenPoint;
            }

            // If nothing is under the cursor, the empty list is kept, so the next Tab probes
            // again.
            if (_tabCycleItems.Count == 0) return;

            if (reverse)
                _tabCycleIndex = _tabCycleIndex <= 0 ? _tabCycleItems.Count - 1 : _tabCycleIndex - 1;
            else
                _tabCycleIndex = (_tabCycleIndex + 1) % _tabCycleItems.Count;

            var target = _tabCycleItems[_tabCycleIndex];
            // If the target is no longer registered, the cycle is dropped and nothing is selected
            // for this press.
            if (!_designer.GetRegisteredItems().Any(p => p.Item1.Id == target.Id))
            {
                _tabCycleItems = null;
                _tabCycleIndex = -1;
                return;
            }

            // Tab cycling always replaces the selection with the single target.
            _designer.ClearSelection();
            _designer.Select(target, false);
        }

        private List<IDesignerItem> GetItemsAtPoint(Point canvasPoint)
        {
            double w = _designer.ImageActualWidth;
            double h = _designer.ImageActualHeight;
            if (w <= 0 || h <= 0) return new List<IDesignerItem>();

            var items = new List<IDesignerItem>();
            // Collects every selectable item containing the point, in the designer's hit-test
            // order, not just the topmost one.
            foreach (var (item, _) in _designer.GetRegisteredItemsInHitTestOrder())
            {
                if (!item.IsSelectable) continue;
                if (item.GetBounds(w, h).Contains(canvasPoint))
                    items.Add(item);
            }
            return items;
        }

        private void ResetTabCycleIfMoved(Point currentScreen)
        {
            // Leaves the cycle in place for small jitter; a move of 10 px or more from the capture
            // point discards the list.
            if (_tabCycleItems is null) return;
            double dx = currentScreen.X - _tabCycleOriginScreen.X;
            double dy = currentScreen.Y - _tabCycleOriginScreen.Y;
            if (Math.Sqrt(dx * dx + dy * dy) >= TabCycleResetThresholdPixels)
            {
                _tabCycleItems = null;
                _tabCycleIndex = -1;
            }
        }

        /// <summary>
        /// Routes status updates from drag and resize to the designer; ResetToIdle clears the text
        /// with null.
        /// </summary>
        private void UpdateStatusText(string text)
        {
            _designer.SetStatusText(text);
        }
    }
}
