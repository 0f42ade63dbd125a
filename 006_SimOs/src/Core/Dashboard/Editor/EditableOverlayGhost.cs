using System;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls.Designer;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;

public sealed partial class EditableOverlayGhost : TrackableObject, IResizableDesignerItem, IDisposable
{
    private readonly EditableOverlayDefinition _overlay;
    private readonly double _canvasWidth;
    private readonly double _canvasHeight;
    private readonly PropertyChangedEventHandler _overlayPropertyChangedHandler;
    private bool _disposed;

    /// <summary>
    /// Adapts an overlay definition, whose geometry is stored in pixels, to the designer's
    /// canvas-relative units. The canvas size is fixed at construction.
    /// </summary>
    public EditableOverlayGhost(EditableOverlayDefinition overlay, double canvasWidth, double canvasHeight)
    {
        _overlay = overlay;
        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;

        // Forwards every overlay change under the same property name, and raises the normalized
        // geometry properties that derive from it, so bindings refresh. The
        // handler is kept in a field so Dispose can detach the same delegate.
        _overlayPropertyChangedHandler = (_, e) =>
        {
            OnPropertyChanged(e.PropertyName);
            OnPropertyChanged(nameof(NormalizedX));
            OnPropertyChanged(nameof(NormalizedY));
            OnPropertyChanged(nameof(NormalizedWidth));
            OnPropertyChanged(nameof(NormalizedHeight));
        };
        _overlay.PropertyChanged += _overlayPropertyChangedHandler;
    }

    public void Dispose()
    {
        // Repeated calls are harmless; the handler is removed once.
        if (_disposed)
            return;

        _overlay.PropertyChanged -= _overlayPropertyChangedHandler;
        _disposed = true;
    }

    public EditableOverlayDefinition Overlay => _overlay;
    public string Id => _overlay.Id;

    public double NormalizedX
    {
        get
        {
            // Reads the resolved position from the domain model rather than the raw offsets, so
            // position modes that are not absolute still report where the overlay appears.
            var (x, _) = ComputePixelPosition();
            // A zero or negative canvas size yields 0 instead of dividing by it. For example, 480
            // px on a 1920 px canvas gives 0.25.
            return _canvasWidth > 0 ? x / _canvasWidth : 0;
        }
        // Writes a raw pixel offset, which matches the getter only when the resolved position
        // equals the offset.
        set => _overlay.OffsetX = value * _canvasWidth;
    }

    public double NormalizedY
    {
        get
        {
            var (_, y) = ComputePixelPosition();
            return _canvasHeight > 0 ? y / _canvasHeight : 0;
        }
        set => _overlay.OffsetY = value * _canvasHeight;
    }

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private bool isSelected;

    /// <summary>
    /// Only absolutely positioned overlays can be dragged, since the setters write offsets that
    /// other modes would not use directly.
    /// </summary>
    public bool IsDraggable => !IsLocked && _overlay.PositionMode == OverlayPositionMode.Manual;
    public bool IsSelectable => true;
    public int ZIndex => 0;

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private bool isLocked;

    bool IDesignerItem.UseEnhancedSnap => true;
    public string DisplayName => _overlay.Name;
    string? IDesignerItem.GroupPath => null;

    /// <summary>
    /// The arguments are ignored; bounds use the canvas size captured at construction.
    /// </summary>
    public Rect GetBounds(double canvasWidth, double canvasHeight)
    {
        var (x, y) = ComputePixelPosition();
        return new Rect(x, y, _overlay.Width, _overlay.Height);
    }

    #region IResizableDesignerItem

    /// <summary>Overlay width normalized against the canvas width.</summary>
    public double NormalizedWidth
    {
        get => _canvasWidth > 0 ? _overlay.Width / _canvasWidth : 0;
        set => _overlay.Width = value * _canvasWidth;
    }

    /// <summary>Overlay height normalized against the canvas height.</summary>
    public double NormalizedHeight
    {
        get => _canvasHeight > 0 ? _overlay.Height / _canvasHeight : 0;
        set => _overlay.Height = value * _canvasHeight;
    }

    private (double X, double Y) ComputePixelPosition()
        => _overlay.ToDomain().ComputePosition(_canvasWidth, _canvasHeight);

    /// <summary>
    /// Keeps at least 20 px. On a 1000 px canvas the minimum is 0.02. Without a usable width it
    /// falls back to 0.01.
    /// </summary>
    double IResizableDesignerItem.MinNormalizedWidth
        => _canvasWidth > 0 ? 20.0 / _canvasWidth : 0.01;

    double IResizableDesignerItem.MinNormalizedHeight
        => _canvasHeight > 0 ? 20.0 / _canvasHeight : 0.01;

    /// <summary>
    /// The normalized X/Y properties already encode the top-left position,
    /// so the origin contribution to the visual offset is zero.
    /// </summary>
    double IResizableDesignerItem.OriginX => 0;

    /// <summary>
    /// The normalized X/Y properties already encode the top-left position,
    /// so the origin contribution to the visual offset is zero.
    /// </summary>
    double IResizableDesignerItem.OriginY => 0;

    #endregion
}
