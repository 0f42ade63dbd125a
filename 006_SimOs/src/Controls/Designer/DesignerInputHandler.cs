/*
 * Routes wheel, button, move and key events from a ScrollViewer (key events also from the
 * designer) to the current input mode, which is either a selection mode or a pan mode. Attach
 * creates both modes and subscribes; Detach unsubscribes and drops them, and Attach calls Detach
 * first so handlers are never added twice. A middle-button press or a held Space sets a flag and
 * switches to pan mode; releasing it or losing mouse capture clears the flag and returns to
 * selection. Mouse positions are converted to normalized image coordinates before they reach a
 * mode, and wheel actions and most shortcuts run only while the selection state is Idle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SimOs.Controls.Designer.Commands;
using SimOs.Controls.Designer.Modes;
using SimOs.Controls.Designer.Services;
using SimOs.Controls.Designer.Snap;
using SelectionMode = SimOs.Controls.Designer.Modes.SelectionMode;

namespace SimOs.Controls.Designer;

/// <summary>
/// Handles mouse interactions for the visual designer by wiring mouse event
/// routing to the active <see cref="IDesignerInputMode"/>. Owns the selection
/// and pan modes and arbitrates between them (middle mouse / space key → pan).
/// </summary>
internal sealed class DesignerInputHandler
{
    private readonly VisualDesignerControl _designer;
    private ScrollViewer? _scrollViewer;

    /// <summary>
    /// Both modes exist only between Attach and Detach; _currentMode points at one of them, or is
    /// null when detached.
    /// </summary>
    private SelectionMode? _selectionMode;
    private PanMode? _panMode;
    private IDesignerInputMode? _currentMode;

    /// <summary>
    /// Middle button and Space are separate reasons to pan, and pan mode stays current while either
    /// one is set (see UpdatePanMode).
    /// </summary>
    private bool _isMiddleMousePan;
    private bool _isSpaceKeyPan;
    /// <summary>
    /// Set only while SwitchToPanMode runs, so the capture release caused by resetting the
    /// selection is not treated as a real capture loss.
    /// </summary>
    private bool _isSwitchingToPanMode;

    public DesignerInputHandler(VisualDesignerControl designer)
    {
        _designer = designer;
    }

    /// <summary>
    /// Gets the current interaction state (delegated to the selection mode).
    /// </summary>
    public DesignerInteractionState State => _selectionMode?.State ?? DesignerInteractionState.Idle;

    /// <summary>
    /// Gets the currently active input mode.
    /// </summary>
    public IDesignerInputMode? CurrentMode => _currentMode;

    /// <summary>
    /// Attaches mouse handlers to the ScrollViewer and creates the input modes.
    /// </summary>
    public void Attach(ScrollViewer scrollViewer, ISnapEngine? snapEngine = null)
    {
        // Detaching first drops any earlier subscriptions and modes, so calling Attach again is
        // not additive.
        Detach();

        _scrollViewer = scrollViewer;
        // With a null viewer the handler stays detached and has no modes, so later calls do
        // nothing through their null-conditional access.
        if (_scrollViewer is null)
        {
            return;
        }

        _scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
        _scrollViewer.PreviewMouseDown += OnPreviewMouseDown;
        _scrollViewer.PreviewMouseMove += OnPreviewMouseMove;
        _scrollViewer.PreviewMouseUp += OnPreviewMouseUp;
        _scrollViewer.LostMouseCapture += OnLostMouseCapture;
        _scrollViewer.MouseLeave += OnMouseLeave;
        _scrollViewer.PreviewKeyDown += OnPreviewKeyDown;
        _scrollViewer.PreviewKeyUp += OnPreviewKeyUp;

        _designer.PreviewKeyDown += OnPreviewKeyDown;
        _designer.PreviewKeyUp += OnPreviewKeyUp;

        // Selection becomes the current mode, but it gets its services only later, through
        // ActivateWithServices.
        _selectionMode = new SelectionMode(_designer, _scrollViewer, snapEngine);
        _panMode = new PanMode(_designer, _scrollViewer);
        _currentMode = _selectionMode;
    }

    /// <summary>
    /// Wires the now-valid designer services into the selection mode.
    /// </summary>
    public void ActivateWithServices(IDesignerServices services)
    {
        // Before Attach, or after Detach, there is no selection mode and this call does nothing.
        _selectionMode?.Activate(services);
    }

    /// <summary>
    /// Detaches mouse handlers from the ScrollViewer.
    /// </summary>
    public void Detach()
    {
        if (_scrollViewer is not null)
        {
            _scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;
            _scrollViewer.PreviewMouseDown -= OnPreviewMouseDown;
            _scrollViewer.PreviewMouseMove -= OnPreviewMouseMove;
            _scrollViewer.PreviewMouseUp -= OnPreviewMouseUp;
            _scrollViewer.LostMouseCapture -= OnLostMouseCapture;
            _scrollViewer.MouseLeave -= OnMouseLeave;
            _scrollViewer.PreviewKeyDown -= OnPreviewKeyDown;
            _scrollViewer.PreviewKeyUp -= OnPreviewKeyUp;

            _designer.PreviewKeyDown -= OnPreviewKeyDown;
            _designer.PreviewKeyUp -= OnPreviewKeyUp;

            _scrollViewer = null;
        }

        _isMiddleMousePan = false;
        _isSpaceKeyPan = false;

        // The finally block makes sure the pan mode is deactivated and all mode references are
        // cleared even if deactivating the selection mode throws.
        try
        {
            _selectionMode?.Deactivate();
        }
        finally
        {
            // Always deactivate both modes so transient pan/active state can't bleed into a different designer surface.
            _panMode?.Deactivate();

            _selectionMode = null;
            _panMode = null;
            _currentMode = null;
        }
    }

    /// <summary>
    /// Resets snap visual state so transient snap lines don't persist
    /// across surface switches in a shared designer.
    /// </summary>
    public void ResetSnapVisuals()
    {
        _selectionMode?.ResetSnapVisuals();
    }

    /// <summary>
    /// Rebuilds the interaction handles after the selection handle layer is recreated independently.
    /// </summary>
    public void RefreshHandles()
    {
        _selectionMode?.RefreshHandles();
    }

    public void ClearHoverIfItem(IDesignerItem item) => _selectionMode?.ClearHoverIfItem(item);

    #region Mouse Event Handlers

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Drawing / Moving / Resizing lock out wheel interactions. Selection
        // mode's Idle state allows the action; everything else swallows.
        if (State != DesignerInteractionState.Idle)
        {
            e.Handled = true;
            return;
        }

        var modifiers = Keyboard.Modifiers;

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            // The zoom is multiplied or divided by the factor, so a zoom of 1.0 with a factor of
            // 1.2 becomes 1.2 on wheel-up and about 0.833 on wheel-down, centered on the pointer.
            var newZoom = e.Delta > 0
                ? _designer.CurrentZoom * _designer.ZoomFactor
                : _designer.CurrentZoom / _designer.ZoomFactor;
            var zoomCenter = e.GetPosition(_scrollViewer);
            _designer.SetZoom(newZoom, zoomCenter);
            return;
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            e.Handled = true;
            _selectionMode?.ExpandContractSelection(e.Delta);
            return;
        }

        // Shift pans horizontally by the raw delta, so one standard notch of 120 moves X by 120.
        // Without a pan transform the event is left unhandled and the ScrollViewer scrolls as it
        // normally would.
        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            if (_designer.PanTransform is not null)
            {
                e.Handled = true;
                _designer.PanTransform.X += e.Delta;
                _designer.UpdateRulers();
            }
            return;
        }

        // A plain wheel pans vertically, and a positive (wheel-up) delta increases Y, which moves
        // the content down.
        if (_designer.PanTransform is not null)
        {
            e.Handled = true;
            _designer.PanTransform.Y += e.Delta;
            _designer.UpdateRulers();
        }
    }

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Right clicks go to the selection mode unless the state is Idle and the click lands on a
        // layer that handles its own input; that case falls through unhandled.
        if (e.ChangedButton == MouseButton.Right)
        {
            if (State != DesignerInteractionState.Idle || !IsClickOnNonInteractiveLayer(e))
            {
                var canvasPoint = GetCanvasPoint(e);
                _selectionMode?.HandleRightClick(canvasPoint);
                e.Handled = true;
                return;
            }
        }

        // Let the OS / context menu handle right-clicks on non-interactive items
        if (e.ChangedButton == MouseButton.Right)
        {
            return;
        }

        // The switch happens before forwarding, so the pan mode, not the selection mode, receives
        // this press.
        if (e.ChangedButton == MouseButton.Middle)
        {
            _isMiddleMousePan = true;
            SwitchToPanMode();
            var panArgs = CreateArgs(e);
            _currentMode?.OnMouseDown(panArgs);
            if (panArgs.IsHandled)
            {
                e.Handled = true;
            }
            return;
        }

        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // A left press during Drawing, Moving or Resizing is ignored and not marked handled.
        if (State != DesignerInteractionState.Idle)
        {
            return;
        }

        if (IsClickOnNonInteractiveLayer(e))
        {
            return;
        }

        // A double-click passes the raw scroll-viewer position, not the normalized point that
        // CreateArgs builds.
        if (e.ClickCount >= 2)
        {
            var position = e.GetPosition(_scrollViewer);
            _selectionMode?.HandleDoubleClick(position);
            e.Handled = true;
            return;
        }

        var args = CreateArgs(e);
        _currentMode?.OnMouseDown(args);
        if (args.IsHandled)
        {
            e.Handled = true;
        }
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // The coordinate display updates on every move, whatever the current mode does with the
        // event.
        _designer.UpdateCoordinateDisplay(e);

        var args = CreateArgs(e);
        _currentMode?.OnMouseMove(args);
        if (args.IsHandled)
        {
            e.Handled = true;
        }
    }

    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ending a middle-button pan goes through UpdatePanMode, so pan mode stays current if
        // Space is still held.
        if (_isMiddleMousePan && e.MiddleButton == MouseButtonState.Released)
        {
            var args = CreateArgs(e);
            _currentMode?.OnMouseUp(args);
            _isMiddleMousePan = false;
            UpdatePanMode();
            if (args.IsHandled)
            {
                e.Handled = true;
            }
            return;
        }

        var selectionArgs = CreateArgs(e);
        _currentMode?.OnMouseUp(selectionArgs);
        if (selectionArgs.IsHandled)
        {
            e.Handled = true;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The text-focus check is evaluated once and then gates the command registry, the
        // context-menu keys and Space panning.
        var isTextInputFocused = TextInputFocusHelper.IsTextInputFocused();

        // Route the press through the command registry first so shortcuts
        // and menu/toolbar clicks behave identically.
        if (_designer.Services is not null && State == DesignerInteractionState.Idle)
        {
            // The context takes a snapshot of the selection, so changes a command makes to the
            // selection don't affect the list it was given.
            var context = new DesignerCommandContext(
                _designer.Services,
                _designer.SelectedItems.ToList(),
                null);

            if (_designer.CommandRegistry.TryExecute(e.Key, Keyboard.Modifiers, context, isTextInputFocused))
            {
                e.Handled = true;
                return;
            }
        }

        // F10, and keys pressed with Alt, arrive as Key.System with the real key in SystemKey;
        // without this, Shift+F10 would never match.
        var effectiveKey = e.Key == Key.System ? e.SystemKey : e.Key;

        // Open the selection's context menu via keyboard.
        if ((effectiveKey == Key.Apps && Keyboard.Modifiers == ModifierKeys.None ||
             effectiveKey == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift) &&
            !isTextInputFocused &&
            State == DesignerInteractionState.Idle &&
            _designer.Services is not null)
        {
            _designer.OpenContextMenuFromKeyboard();
            e.Handled = true;
            return;
        }

        // Once Space panning is on, repeated Space key-downs skip this branch and pass to the
        // current mode.
        if (e.Key == Key.Space && !_isSpaceKeyPan && !isTextInputFocused && State == DesignerInteractionState.Idle)
        {
            _isSpaceKeyPan = true;
            SwitchToPanMode();
            e.Handled = true;
            return;
        }

        _currentMode?.OnKeyDown(e);
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space && _isSpaceKeyPan)
        {
            _isSpaceKeyPan = false;
            UpdatePanMode();
            e.Handled = true;
            return;
        }

        _currentMode?.OnKeyUp(e);
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        // This capture loss comes from the selection reset inside SwitchToPanMode, so pan mode
        // must stay current.
        if (_isSwitchingToPanMode)
        {
            return;
        }

        // Losing capture during a middle-button pan also clears the Space flag, so both pan
        // triggers end together.
        if (_isMiddleMousePan)
        {
            _isMiddleMousePan = false;
            _isSpaceKeyPan = false;
            _panMode?.Deactivate();
            SwitchToSelectionMode();
            return;
        }

        if (_isSpaceKeyPan)
        {
            _isSpaceKeyPan = false;
            _panMode?.Deactivate();
            SwitchToSelectionMode();
            return;
        }

        // Outside panning, the selection mode unwinds whatever Moving, Resizing or Drawing
        // operation held the capture.
        _selectionMode?.OnLostCapture();
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        _selectionMode?.ClearHoverState();
    }

    #endregion

    #region Mode Switching

    private void SwitchToPanMode()
    {
        // This does nothing when pan is already current or the handler is detached.
        if (ReferenceEquals(_currentMode, _panMode) || _panMode is null)
        {
            return;
        }

        _isSwitchingToPanMode = true;
        try
        {
            // Reset an in-progress selection (Moving/Resizing/Drawing) so its
            // captured mouse and resize-trigger listeners unwind cleanly.
            if (_selectionMode is not null &&
                _selectionMode.State != DesignerInteractionState.Idle)
            {
                // This resets the in-progress operation directly; the flag set above makes the
                // capture loss it triggers be ignored.
                _selectionMode.OnLostCapture();
            }

            _currentMode = _panMode;
            // SetCurrentValue changes the cursor without replacing a binding or local value set on
            // the designer.
            _designer.SetCurrentValue(FrameworkElement.CursorProperty, _panMode.DefaultCursor);
        }
        finally
        {
            _isSwitchingToPanMode = false;
        }
    }

    private void SwitchToSelectionMode()
    {
        if (ReferenceEquals(_currentMode, _selectionMode) || _selectionMode is null)
        {
            return;
        }

        _currentMode = _selectionMode;
        _designer.SetCurrentValue(FrameworkElement.CursorProperty, _selectionMode.DefaultCursor);
    }

    private void UpdatePanMode()
    {
        if (_isMiddleMousePan || _isSpaceKeyPan)
        {
            SwitchToPanMode();
        }
        else
        {
            // Pan mode is deactivated before selection becomes current again, so no pan state
            // carries over.
            _panMode?.Deactivate();
            SwitchToSelectionMode();
        }
    }

    #endregion

    #region Helpers

    private DesignerMouseEventArgs CreateArgs(MouseEventArgs e)
    {
        // The scroll-viewer position is passed along unchanged next to the normalized point.
        var scrollPosition = e.GetPosition(_scrollViewer);
        var canvasPosition = GetCanvasPoint(e);

        var imageWidth = _designer.ImageActualWidth;
        var imageHeight = _designer.ImageActualHeight;
        // Canvas pixels are divided by the image size, so (300, 150) on a 600×300 image becomes
        // (0.5, 0.5); a zero size yields 0 instead of dividing by zero.
        var normalizedPosition = new Point(
            imageWidth > 0 ? canvasPosition.X / imageWidth : 0,
            imageHeight > 0 ? canvasPosition.Y / imageHeight : 0);

        // Move events carry no changed button, so they report Left by default.
        var changedButton = (e as MouseButtonEventArgs)?.ChangedButton ?? MouseButton.Left;

        return new DesignerMouseEventArgs(
            normalizedPosition,
            scrollPosition,
            changedButton,
            Keyboard.Modifiers,
            PointerDeviceClassifier.FromStylusDevice(e.StylusDevice));
    }

    private bool IsClickOnNonInteractiveLayer(MouseButtonEventArgs e)
    {
        var originalSource = e.OriginalSource;

        // The walk goes up from the element that was hit and returns true at the first enclosing
        // layer canvas that handles its own input; other canvases don't stop the walk.
        for (var current = originalSource as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Canvas sourceCanvas)
            {
                foreach (var layer in _designer.GetLayers())
                {
                    if (ReferenceEquals(layer.Canvas, sourceCanvas))
                    {
                        if (layer.HandlesOwnInput)
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    private Point GetCanvasPoint(MouseEventArgs e)
    {
        // Positions are taken relative to the Grid layer's canvas; without one they fall back to
        // scroll-viewer coordinates.
        var gridLayer = _designer.GetLayer("Grid");
        if (gridLayer is not null)
        {
            return e.GetPosition(gridLayer.Canvas);
        }

        return e.GetPosition(_scrollViewer);
    }

    #endregion
}
