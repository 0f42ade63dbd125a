/*
 * Wraps an editable popup definition so the designer canvas can select, drag and resize it like
 * other items, converting between the popup's pixel fields and 0–1 normalized canvas coordinates
 * using the canvas size fixed at construction. Position reads go through the popup's domain form,
 * which computes the placement, while position and size writes set the popup's offset and size
 * fields directly. A handler on the popup's change event re-raises each change plus the four
 * normalized properties. Dispose detaches that handler, since until then the popup's event keeps a
 * reference to the ghost.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls.Designer;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Canvas ghost item for an editable popup definition — lets popups be dragged and
/// repositioned on the editor canvas like pods are.
/// </summary>
public sealed partial class EditablePopupGhost : TrackableObject, IResizableDesignerItem, IDisposable
{
    private readonly EditablePopupDefinition _popup;
    private readonly double _canvasWidth;
    private readonly double _canvasHeight;
    /// <summary>
    /// Kept in a field so Dispose can remove the same delegate instance; a new lambda would not
    /// match and the subscription would stay.
    /// </summary>
    private readonly PropertyChangedEventHandler _popupPropertyChangedHandler;
    private bool _disposed;

    public EditablePopupGhost(EditablePopupDefinition popup, double canvasWidth, double canvasHeight)
    {
        _popup = popup;
        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;

        // Re-raise popup edits as ghost edits so designer bindings on position and
        // size (NormalizedX/Y/Width/Height) refresh when a field changes.
        _popupPropertyChangedHandler = (_, e) =>
        {
            // The handler does not check which field changed, so every popup edit also notifies
            // all four normalized values after forwarding the original name.
            OnPropertyChanged(e.PropertyName);
            OnPropertyChanged(nameof(NormalizedX));
            OnPropertyChanged(nameof(NormalizedY));
            OnPropertyChanged(nameof(NormalizedWidth));
            OnPropertyChanged(nameof(NormalizedHeight));
        };
        _popup.PropertyChanged += _popupPropertyChangedHandler;
    }

    public void Dispose()
    {
        // Repeated Dispose calls return here, so the handler is removed only once.
        if (_disposed) return;
        _popup.PropertyChanged -= _popupPropertyChangedHandler;
        _disposed = true;
    }

    public EditablePopupDefinition Popup => _popup;

    public bool IsAlertBanner => _popup.IsAlertBanner;
    public Popups.PopupPriority Priority => _popup.Priority;

    // IDesignerItem implementation

    public string Id => _popup.Id;

    public double NormalizedX
    {
        get
        {
            var (x, _) = ComputePixelPosition();
            // A zero or negative canvas width yields 0 instead of dividing; for example x = 300 on
            // a 1200-wide canvas gives 0.25.
            return _canvasWidth > 0 ? x / _canvasWidth : 0;
        }
        // Stores the value scaled back to pixels, e.g. 0.25 × 1200 = 300 in OffsetX; the popup's
        // change event then re-notifies NormalizedX.
        set => _popup.OffsetX = value * _canvasWidth;
    }

    public double NormalizedY
    {
        get
        {
            var (_, y) = ComputePixelPosition();
            return _canvasHeight > 0 ? y / _canvasHeight : 0;
        }
        set => _popup.OffsetY = value * _canvasHeight;
    }

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private bool _isSelected;

    /// <summary>
    /// Dragging requires Manual position mode and an unlocked ghost; any other mode or a lock makes
    /// it not draggable.
    /// </summary>
    public bool IsDraggable => _popup.PositionMode == OverlayPositionMode.Manual && !IsLocked;

    public bool IsSelectable => true;

    public int ZIndex => 0;

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private bool _isLocked;

    bool IDesignerItem.UseEnhancedSnap => true;

    public string DisplayName => _popup.Name;
    string IDesignerItem.GroupPath => null!;

    public Rect GetBounds(double canvasWidth, double canvasHeight)
    {
        var (x, y) = ComputePixelPosition();
        // Position comes from the same computation the normalized getters use, and width and
        // height are the popup's pixel values.
        return new Rect(x, y, _popup.Width, _popup.Height);
    }

    // IResizableDesignerItem implementation

    public double NormalizedWidth
    {
        get => _canvasWidth > 0 ? _popup.Width / _canvasWidth : 0;
        set => _popup.Width = value * _canvasWidth;
    }

    public double NormalizedHeight
    {
        get => _canvasHeight > 0 ? _popup.Height / _canvasHeight : 0;
        set => _popup.Height = value * _canvasHeight;
    }

    /// <summary>
    /// Converts the popup to its domain form on every call and asks it for the top-left pixel
    /// position on the stored canvas size.
    /// </summary>
    private (double X, double Y) ComputePixelPosition() => _popup.ToDomain().ComputePosition(_canvasWidth, _canvasHeight);

    /// <summary>
    /// The minimum is 20 pixels as a fraction of the canvas, e.g. 20 / 1000 = 0.02; 0.01 is used
    /// when the canvas dimension is not positive.
    /// </summary>
    double IResizableDesignerItem.MinNormalizedWidth => _canvasWidth > 0 ? 20 / _canvasWidth : 0.01;
    double IResizableDesignerItem.MinNormalizedHeight => _canvasHeight > 0 ? 20 / _canvasHeight : 0.01;

    double IResizableDesignerItem.OriginX => 0;
    double IResizableDesignerItem.OriginY => 0;
}
