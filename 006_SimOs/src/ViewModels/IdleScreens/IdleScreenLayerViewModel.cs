using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls.Designer;
using SimOs.Core.Display.IdleScreens;
using SkiaSharp;

namespace SimOs.ViewModels.IdleScreens;

/// <summary>
/// The normalized model of an <see cref="IdleScreenLayer"/>, also serving as the designer's
/// representation of it. Position, width, and height map directly onto the layer fields, while
/// text layers are additionally sized to fit their content so the hit area always matches what
/// is drawn.
/// </summary>
public sealed partial class IdleScreenLayerViewModel : ObservableObject, IResizableDesignerItem
{
    public const double MinimumFontPixels = 6;

    private const double MinimumSize = 0.01;

    private readonly bool _isConstructed;

    private int _canvasWidth = 1;

    private int _canvasHeight = 1;

    private double? _pendingResizeWidth;

    private (double Width, double Height, double FontSize)? _handleResizeStart;

    private bool _isScalingText;

    public IdleScreenLayerViewModel(IdleScreenLayer layer, int imageWidth, int imageHeight)
    {
        ArgumentNullException.ThrowIfNull(layer);

        LayerId = layer.Id;
        IsText = layer.Text is not null;
        ImageFile = layer.ImageFile;
        ImageWidth = imageWidth;
        ImageHeight = imageHeight;
        Name = layer.Name ?? string.Empty;
        X = layer.X;
        Y = layer.Y;
        Width = layer.Width;
        Height = layer.Height;
        Opacity = layer.Opacity;
        AspectLocked = layer.AspectLocked;

        // Image layers still get default text values, so the text properties are never null.
        var text = layer.Text ?? new IdleScreenText();
        TextContent = text.Content;
        FontFamily = text.FontFamily;
        FontWeight = text.Weight;
        TextColor = ParseColor(text.Color);
        TextAlignment = text.Alignment;
        TextSize = text.Size;

        _isConstructed = true;
    }

    public Guid LayerId { get; }

    public string? ImageFile { get; }

    public bool IsText { get; }

    public bool IsImage => !IsText;

    public int ImageWidth { get; }

    public int ImageHeight { get; }

    // The observable properties below are kept in normalized units (0..1 of the canvas) so the
    // layer always serializes scale independent. Pixel properties multiply them by the canvas
    // size and round at the edge.
    [ObservableProperty]
    public partial string Name { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelX))]
    public partial double X { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelY))]
    public partial double Y { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelWidth))]
    public partial double Width { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelHeight))]
    public partial double Height { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(OpacityPercent))]
    public partial double Opacity { get; set; }

    [ObservableProperty]
    public partial bool AspectLocked { get; set; }

    [ObservableProperty]
    public partial string TextContent { get; set; }

    [ObservableProperty]
    public partial string FontFamily { get; set; }

    [ObservableProperty]
    public partial IdleScreenFontWeight FontWeight { get; set; }

    [ObservableProperty]
    public partial Color TextColor { get; set; }

    [ObservableProperty]
    public partial IdleScreenTextAlignment TextAlignment { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelFontSize))]
    public partial double TextSize { get; set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial bool IsLocked { get; set; }

    public int ZIndex { get; set; }

    public double PixelX
    {
        get => Math.Round(X * _canvasWidth);
        set => X = value / _canvasWidth;
    }

    public double PixelY
    {
        get => Math.Round(Y * _canvasHeight);
        set => Y = value / _canvasHeight;
    }

    public double PixelWidth
    {
        get => Math.Round(Width * _canvasWidth);
        set
        {
            var pixelWidth = Math.Max(1, value);
            Width = pixelWidth / _canvasWidth;
            if (AspectLocked && HasImageSize)
            {
                // The pixel width is turned into a height through the image's aspect, then divided
                // by the canvas height, because the canvas itself need not be square.
                Height = pixelWidth * ImageHeight / ImageWidth / _canvasHeight;
            }
        }
    }

    public double PixelHeight
    {
        get => Math.Round(Height * _canvasHeight);
        set
        {
            var pixelHeight = Math.Max(1, value);
            Height = pixelHeight / _canvasHeight;
            if (AspectLocked && HasImageSize)
            {
                Width = pixelHeight * ImageWidth / ImageHeight / _canvasWidth;
            }
        }
    }

    public double PixelFontSize
    {
        get => Math.Round(TextSize * _canvasHeight);
        // The font floor is held in pixels, so at any canvas height the text never renders under 6
        // pixels.
        set => TextSize = Math.Max(MinimumFontPixels, value) / _canvasHeight;
    }

    public double OpacityPercent
    {
        get => Math.Round(Opacity * 100);
        set => Opacity = Math.Clamp(value, 0, 100) / 100;
    }

    string IDesignerItem.Id => LayerId.ToString("N");

    double IDesignerItem.NormalizedX
    {
        get => X;
        set => X = value;
    }

    double IDesignerItem.NormalizedY
    {
        get => Y;
        set => Y = value;
    }

    double IResizableDesignerItem.NormalizedWidth
    {
        get => Width;
        set
        {
            if (IsText)
            {
                // Width belongs to the text on screen, so a width resize is held until the
                // height arrives and then becomes a font scale - see ScaleTextToFit.
                _pendingResizeWidth = value;
            }
            else
            {
                Width = Math.Max(MinimumSize, value);
            }
        }
    }

    double IResizableDesignerItem.NormalizedHeight
    {
        get => Height;
        set
        {
            if (IsText)
            {
                // The width held back by the preceding width setter is used here. If only the
                // height was set, the current width stands in for it.
                ScaleTextToFit(_pendingResizeWidth ?? Width, value);
                // Clearing the held width keeps a stale value from leaking into the next resize.
                _pendingResizeWidth = null;
            }
            else
            {
                Height = Math.Max(MinimumSize, value);
            }
        }
    }

    double IResizableDesignerItem.MinNormalizedWidth => MinimumSize;

    double IResizableDesignerItem.MinNormalizedHeight => MinimumSize;

    // Free resize only for image layers; text always scales along its rendered aspect.
    bool IResizableDesignerItem.LocksAspectRatio => AspectLocked || IsText;

    bool IResizableDesignerItem.NormalizedPositionIsTopLeft => true;

    bool IDesignerItem.IsDraggable => !IsLocked;

    bool IDesignerItem.IsSelectable => true;

    string IDesignerItem.DisplayName => Name;

    private bool HasImageSize => ImageWidth > 0 && ImageHeight > 0;

    /// <summary>
    /// The layer's bounds on a canvas of the given pixel size.
    /// </summary>
    public Rect GetBounds(double canvasWidth, double canvasHeight)
    {
        return new Rect(X * canvasWidth, Y * canvasHeight, Width * canvasWidth, Height * canvasHeight);
    }

    /// <summary>
    /// Tells the view model the size of the canvas it is displayed on, resizing text layers to
    /// fit when the canvas changes so they stay aligned after switching output sizes.
    /// </summary>
    public void SetCanvasSize(int width, int height)
    {
        // The canvas size is clamped to at least 1, so the pixel setters' divisions never divide
        // by zero.
        _canvasWidth = Math.Max(1, width);
        _canvasHeight = Math.Max(1, height);

        OnPropertyChanged(nameof(PixelX));
        OnPropertyChanged(nameof(PixelY));
        OnPropertyChanged(nameof(PixelWidth));
        OnPropertyChanged(nameof(PixelHeight));
        OnPropertyChanged(nameof(PixelFontSize));

        // After a canvas switch, text layers are re-measured at the new pixel height, keeping the
        // aligned edge, so the hit area matches the newly rendered text.
        FitToText(keepAlignedEdge: true);
    }

    /// <summary>
    /// Records the layer's size just before a resize handle drag starts, so text scaling during
    /// the drag is measured from where it started.
    /// </summary>
    public void BeginHandleResize()
    {
        _handleResizeStart = (Width, Height, TextSize);
    }

    /// <summary>
    /// Called once a handle drag is released. An image layer dragged along a pure width or
    /// height edge adopts the freed axis, while a genuine corner drag keeps the aspect.
    /// Text layers always re-measure to fit.
    /// </summary>
    public void CompleteHandleResize(bool aspectFreed)
    {
        if (IsText)
        {
            // The start snapshot is dropped so the next, unrelated resize measures from the
            // then-current size.
            _handleResizeStart = null;
            FitToText(keepAlignedEdge: false);
            return;
        }

        // Only a locked image layer with a known, non-zero image size and a positive box is
        // corrected. Anything else would divide by zero or needs no correction.
        if (!AspectLocked || !HasImageSize || Width <= 0 || Height <= 0)
        {
            return;
        }

        var pixelAspect = (Width * _canvasWidth) / (Height * _canvasHeight);
        var imageAspect = (double)ImageWidth / ImageHeight;
        // Differences of at most 1% of the image aspect count as matching. This absorbs pixel
        // rounding, so a drag that barely changed shape is neither snapped back nor unlocked.
        if (Math.Abs(pixelAspect - imageAspect) <= imageAspect * MinimumSize)
        {
            return;
        }

        // A drag along a single edge ends the aspect lock instead of undoing the drag.
        if (aspectFreed)
        {
            AspectLocked = false;
            return;
        }

        // The too-wide or too-tall axis shrinks to match the image aspect, so a corner drag never
        // grows the layer past what was dragged.
        if (pixelAspect > imageAspect)
        {
            Width = Height * _canvasHeight * imageAspect / _canvasWidth;
        }
        else
        {
            Height = Width * _canvasWidth / imageAspect / _canvasHeight;
        }
    }

    /// <summary>
    /// Converts the view model back to its persisted layer representation.
    /// </summary>
    public IdleScreenLayer ToModel()
    {
        return new IdleScreenLayer
        {
            Id = LayerId,
            ImageFile = IsText ? null : ImageFile,
            Text = IsText ? BuildText() : null,
            Name = string.IsNullOrWhiteSpace(Name) ? null : Name,
            X = X,
            Y = Y,
            Width = Width,
            Height = Height,
            Opacity = Opacity,
            AspectLocked = AspectLocked,
        };
    }

    /// <summary>
    /// The persisted text description for this layer, valid only for text layers.
    /// </summary>
    public IdleScreenText BuildText()
    {
        return new IdleScreenText
        {
            Content = TextContent,
            FontFamily = FontFamily,
            Weight = FontWeight,
            Color = string.Create(CultureInfo.InvariantCulture, $"#{TextColor.R:X2}{TextColor.G:X2}{TextColor.B:X2}"),
            Alignment = TextAlignment,
            Size = TextSize,
        };
    }

    private static Color ParseColor(string? color)
    {
        // A missing or unparseable colour falls back to white instead of failing the load.
        return SKColor.TryParse(color, out var parsed)
            ? Color.FromRgb(parsed.Red, parsed.Green, parsed.Blue)
            : Colors.White;
    }

    private double AlignmentFactor()
    {
        return TextAlignment switch
        {
            IdleScreenTextAlignment.Center => 0.5,
            IdleScreenTextAlignment.Right => 1,
            _ => 0,
        };
    }

    private void FitToText(bool keepAlignedEdge)
    {
        // Fitting is skipped until every text field has been set, because the property setters in
        // the constructor raise change callbacks before the layer is complete.
        if (!IsText || !_isConstructed)
        {
            return;
        }

        var size = IdleScreenTextLayout.Measure(BuildText(), _canvasHeight);
        // Text is never narrower than half the font height, so an empty or very short string keeps
        // a box that can still be grabbed. With TextSize 0.05 on a 480-pixel-high canvas, the
        // floor is 12 pixels, divided by the canvas width.
        var newWidth = Math.Max(MinimumSize, Math.Max(size.Width, TextSize * _canvasHeight * 0.5) / _canvasWidth);
        var newHeight = Math.Max(MinimumSize, size.Height / _canvasHeight);

        if (keepAlignedEdge)
        {
            // Shifting X by the lost or gained width, scaled by the alignment, keeps the aligned
            // edge fixed. A centred box shrinking from 0.4 to 0.3 moves right by 0.05, and a
            // right-aligned one moves right by the full 0.1.
            X += (Width - newWidth) * AlignmentFactor();
        }

        Width = newWidth;
        Height = newHeight;
    }

    private void ScaleTextToFit(double width, double height)
    {
        // Scaling is measured from the size recorded when the drag began, so repeated updates
        // during one drag do not compound. Without that record, the current size is the baseline.
        var (startWidth, startHeight, startSize) = _handleResizeStart
            ?? (Width, Height, TextSize);
        if (startWidth <= 0 || startHeight <= 0)
        {
            return;
        }

        // Scale by whichever handle is dragged the furthest, so a pure horizontal or vertical
        // grab still resizes the text rather than leaving the font size untouched.
        var widthScale = width / startWidth;
        var heightScale = height / startHeight;
        // A scale of 1 means no change, so the axis furthest from 1 wins. Width 1.5x and height
        // 0.9x gives 1.5, because 0.5 beats 0.1.
        var scale = Math.Abs(widthScale - 1) > Math.Abs(heightScale - 1) ? widthScale : heightScale;

        // The flag stops OnTextSizeChanged from fitting with the aligned edge kept. The fit just
        // below then runs without shifting X, so the box keeps the position the handle drag gave
        // it.
        _isScalingText = true;
        try
        {
            // The same 6-pixel floor is converted to normalized units here, because TextSize is
            // stored relative to the canvas height.
            TextSize = Math.Max(MinimumFontPixels / _canvasHeight, startSize * scale);
        }
        finally
        {
            _isScalingText = false;
        }

        FitToText(keepAlignedEdge: false);
    }

    partial void OnAspectLockedChanged(bool value)
    {
        if (value && HasImageSize && _isConstructed)
        {
            // Locking snaps the height to the image aspect straight away. The construction check
            // keeps a saved layer's loaded size from being changed while it is read in.
            Height = Width * _canvasWidth * ImageHeight / ImageWidth / _canvasHeight;
        }
    }

    partial void OnTextContentChanged(string value)
    {
        FitToText(keepAlignedEdge: true);
    }

    partial void OnFontFamilyChanged(string value)
    {
        FitToText(keepAlignedEdge: true);
    }

    partial void OnFontWeightChanged(IdleScreenFontWeight value)
    {
        FitToText(keepAlignedEdge: true);
    }

    partial void OnTextSizeChanged(double value)
    {
        if (!_isScalingText)
        {
            FitToText(keepAlignedEdge: true);
        }
    }
}
