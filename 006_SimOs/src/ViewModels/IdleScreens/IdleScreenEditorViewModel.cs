using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Display.IdleScreens;
using SimOs.Resources.Strings;
using SkiaSharp;

namespace SimOs.ViewModels.IdleScreens;

/// <summary>The screen editor's view model: one screen's metadata, background and layers.</summary>
public sealed partial class IdleScreenEditorViewModel : ObservableObject, IDisposable
{
    private readonly IdleScreenLibrary _library;
    private readonly IdleScreenCompositor _compositor;
    private readonly Func<string?> _pickImage;
    private readonly HashSet<string> _importedFiles = new(StringComparer.OrdinalIgnoreCase);

    private SKSurface? _surface;
    private bool _isLoading;
    private bool _isApplyingResolution;

    /// <summary>Raised after the canvas bitmap has been composited and flushed.</summary>
    public event EventHandler? CanvasRendered;

    /// <summary>Creates the view model for editing <paramref name="screen" />.</summary>
    /// <param name="library">The library the screen belongs to (image store, persistence).</param>
    /// <param name="screen">The screen to edit.</param>
    /// <param name="resolutions">
    ///     The host display's resolutions; editing previews against the first one, which is the
    ///     device's native resolution.
    /// </param>
    /// <param name="pickImage">Shows the host's file-open dialog; returns a picked path or null.</param>
    public IdleScreenEditorViewModel(
        IdleScreenLibrary library,
        IdleScreenDocument screen,
        IReadOnlyList<IdleScreenResolutionOption> resolutions,
        Func<string?> pickImage)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(resolutions);
        ArgumentNullException.ThrowIfNull(pickImage);

        _library = library;
        _pickImage = pickImage;
        _compositor = new IdleScreenCompositor(library.ResolveImagePath);
        ScreenId = screen.Id;
        // An empty resolution list falls back to an 800×480 device so Resolutions[0] always
        // exists.
        Resolutions = resolutions.Count > 0
            ? resolutions
            : IdleScreenResolutionOption.ForDevice(800, 480);
        Layers.CollectionChanged += OnLayersCollectionChanged;

        // While loading, property-change hooks fire for every assignment below; _isLoading keeps
        // them from marking the screen unsaved or rendering a half-built document. The single
        // render happens after the finally.
        _isLoading = true;
        try
        {
            Name = screen.Name;
            BackgroundKind = screen.Background.Kind;
            BackgroundColor = ParseColor(screen.Background.Color);
            BackgroundImageFile = screen.Background.ImageFile;
            BackgroundFit = screen.Background.Fit;
            // The resolution is set before layers are created because CreateLayer sizes each layer
            // to SelectedResolution.
            SelectedResolution = Resolutions[0];
            foreach (var layer in screen.Layers)
            {
                // A layer saved without a name gets a default numbered by its position, e.g. the
                // third layer (Count 2) becomes "… 3".
                Layers.Add(CreateLayer(string.IsNullOrWhiteSpace(layer.Name)
                    ? layer with { Name = DefaultLayerName(layer, Layers.Count) }
                    : layer));
            }
        }
        finally
        {
            _isLoading = false;
        }

        RenderCanvas();
    }

    /// <summary>The screen's id; preserved through editing.</summary>
    public Guid ScreenId { get; }

    /// <summary>Selectable preview/export resolutions; the first is the device's native one.</summary>
    public IReadOnlyList<IdleScreenResolutionOption> Resolutions { get; }

    /// <summary>The background-kind choices, with display labels.</summary>
    public IReadOnlyList<IdleScreenEditorChoice<IdleScreenBackgroundKind>> BackgroundKinds { get; } =
    [
        new(IdleScreenBackgroundKind.Color, DeviceDisplayStrings.IdleEditor_Background_KindColor),
        new(IdleScreenBackgroundKind.Image, DeviceDisplayStrings.IdleEditor_Background_KindImage)
    ];

    /// <summary>The image fit-mode choices, with display labels.</summary>
    public IReadOnlyList<IdleScreenEditorChoice<IdleScreenImageFit>> FitModes { get; } =
    [
        new(IdleScreenImageFit.Fill, DeviceDisplayStrings.IdleEditor_Fit_Fill),
        new(IdleScreenImageFit.Fit, DeviceDisplayStrings.IdleEditor_Fit_Fit),
        new(IdleScreenImageFit.Stretch, DeviceDisplayStrings.IdleEditor_Fit_Stretch),
        new(IdleScreenImageFit.Center, DeviceDisplayStrings.IdleEditor_Fit_Center)
    ];

    /// <summary>Font families a text layer can use.</summary>
    public IReadOnlyList<string> FontFamilies => IdleScreenFonts.Families;

    /// <summary>The font-weight choices, with display labels.</summary>
    public IReadOnlyList<IdleScreenEditorChoice<IdleScreenFontWeight>> FontWeights { get; } =
    [
        new(IdleScreenFontWeight.Regular, DeviceDisplayStrings.IdleEditor_Text_WeightRegular),
        new(IdleScreenFontWeight.Bold, DeviceDisplayStrings.IdleEditor_Text_WeightBold)
    ];

    /// <summary>The horizontal-alignment choices, with display labels.</summary>
    public IReadOnlyList<IdleScreenEditorChoice<IdleScreenTextAlignment>> TextAlignments { get; } =
    [
        new(IdleScreenTextAlignment.Left, DeviceDisplayStrings.IdleEditor_Text_AlignLeft),
        new(IdleScreenTextAlignment.Center, DeviceDisplayStrings.IdleEditor_Text_AlignCenter),
        new(IdleScreenTextAlignment.Right, DeviceDisplayStrings.IdleEditor_Text_AlignRight)
    ];

    /// <summary>The screen's layers, bottom to top.</summary>
    public ObservableCollection<IdleScreenLayerViewModel> Layers { get; } = new();

    /// <summary>The screen's name.</summary>
    [ObservableProperty]
    public partial string Name { get; set; }

    /// <summary>Whether the background is a solid color or an image.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsColorBackground), nameof(IsImageBackground))]
    public partial IdleScreenBackgroundKind BackgroundKind { get; set; }

    /// <summary>The background color (used when the background kind is <see cref="IdleScreenBackgroundKind.Color" />).</summary>
    [ObservableProperty]
    public partial Color BackgroundColor { get; set; }

    /// <summary>The background image's file name (used when the background kind is <see cref="IdleScreenBackgroundKind.Image" />).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundImageLabel))]
    public partial string? BackgroundImageFile { get; set; }

    /// <summary>How the background image is fitted to the screen.</summary>
    [ObservableProperty]
    public partial IdleScreenImageFit BackgroundFit { get; set; }

    /// <summary>The layer the user selected for editing, if any.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedLayer))]
    [NotifyCanExecuteChangedFor(nameof(RemoveLayerCommand), nameof(BringLayerForwardCommand), nameof(SendLayerBackwardCommand))]
    public partial IdleScreenLayerViewModel? SelectedLayer { get; set; }

    /// <summary>The resolution the canvas preview is rendered at (the target export size).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial IdleScreenResolutionOption SelectedResolution { get; set; }

    /// <summary>The canvas preview's composited image.</summary>
    [ObservableProperty]
    public partial WriteableBitmap? CanvasImage { get; private set; }

    /// <summary>Whether there are changes that have not been saved to disk.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial bool HasUnsavedChanges { get; set; }

    /// <summary>A transient error message (e.g. an import that failed), or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial string? ErrorMessage { get; set; }

    /// <summary>Whether the background is a solid color.</summary>
    public bool IsColorBackground => BackgroundKind == IdleScreenBackgroundKind.Color;

    /// <summary>Whether the background is an image.</summary>
    public bool IsImageBackground => BackgroundKind == IdleScreenBackgroundKind.Image;

    /// <summary>Whether a layer is selected.</summary>
    public bool HasSelectedLayer => SelectedLayer is not null;

    /// <summary>The background image's label text: its file name, or a placeholder.</summary>
    public string BackgroundImageLabel =>
        string.IsNullOrEmpty(BackgroundImageFile)
            ? DeviceDisplayStrings.IdleEditor_Background_NoImage
            : DeviceDisplayStrings.IdleEditor_Background_ImageChosen;

    /// <summary>The status bar text: an error message, or the selected resolution, layer count and save state.</summary>
    public string StatusText =>
        ErrorMessage ??
        string.Format(
            CultureInfo.CurrentCulture,
            HasUnsavedChanges
                ? DeviceDisplayStrings.IdleEditor_Status_UnsavedFormat
                : DeviceDisplayStrings.IdleEditor_Status_SavedFormat,
            SelectedResolution.Width,
            SelectedResolution.Height,
            Layers.Count);

    /// <summary>Builds the document the editor's current state describes (without persisting it).</summary>
    public IdleScreenDocument BuildDocument()
    {
        return new IdleScreenDocument
        {
            Id = ScreenId,
            Name = string.IsNullOrWhiteSpace(Name) ? DeviceDisplayStrings.IdleEditor_DefaultScreenName : Name.Trim(),
            Background = new IdleScreenBackground
            {
                Kind = BackgroundKind,
                Color = string.Create(CultureInfo.InvariantCulture, $"#{BackgroundColor.R:X2}{BackgroundColor.G:X2}{BackgroundColor.B:X2}"),
                ImageFile = BackgroundImageFile,
                Fit = BackgroundFit
            },
            Layers = Layers.Select(layer => layer.ToModel()).ToArray()
        };
    }

    /// <summary>Persists the current state; returns true on success (false sets <see cref="ErrorMessage" />).</summary>
    public bool Save()
    {
        try
        {
            _library.Save(BuildDocument());
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and reported; anything else propagates to the
            // caller.
            ErrorMessage = string.Format(
                CultureInfo.CurrentCulture,
                DeviceDisplayStrings.IdleEditor_Error_SaveFailedFormat,
                ex.Message);
            return false;
        }

        // The error and dirty flag are cleared only after the library save succeeds.
        ErrorMessage = null;
        HasUnsavedChanges = false;
        return true;
    }

    /// <summary>
    ///     Deletes the image files this editor import added that the library doesn't reference
    ///     anywhere (call after discarding a fresh screen that was never saved).
    /// </summary>
    public void DeleteUnusedImports()
    {
        // Null image names map to the empty string so the set can hold them; imported files always
        // have a name, so the empty entry never matches one.
        HashSet<string> used = new(
            _library.Screens.SelectMany(screen =>
                screen.Layers.Select(layer => layer.ImageFile ?? string.Empty)
                    .Append(screen.Background.ImageFile ?? string.Empty)),
            StringComparer.OrdinalIgnoreCase);
        // Only files imported by this editor instance are candidates; images imported elsewhere
        // are never touched, even if unused.
        foreach (var fileName in _importedFiles.Where(fileName => !used.Contains(fileName)))
        {
            try
            {
                System.IO.File.Delete(_library.ResolveImagePath(fileName));
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                // Best-effort: a file we can't delete is just garbage in the directory.
            }
        }
        // Cleared so a second call does not try the same files again.
        _importedFiles.Clear();
    }

    /// <summary>Moves the selected layer by a device-pixel delta (arrow-key nudging); no-op when locked or unselected.</summary>
    public void NudgeSelectedLayer(double dx, double dy)
    {
        var layer = SelectedLayer;
        // Locked layers ignore nudges; the delta is in device pixels, not canvas fractions.
        if (layer is null || layer.IsLocked)
        {
            return;
        }

        layer.PixelX += dx;
        layer.PixelY += dy;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Layers.CollectionChanged -= OnLayersCollectionChanged;
        // Layers still in the collection keep their handler until here; removed ones were unhooked
        // in OnLayersCollectionChanged.
        foreach (var layer in Layers)
        {
            layer.PropertyChanged -= OnLayerPropertyChanged;
        }

        _compositor.Dispose();
        _surface?.Dispose();
        _surface = null;
    }

    [RelayCommand]
    private void SaveScreen()
    {
        Save();
    }

    [RelayCommand]
    private void AddLayer()
    {
        var path = ImportPickedImage();
        if (path is null)
        {
            return;
        }

        // An unreadable image falls back to 1×1 so the scale math below never divides by zero.
        var imageSize = _compositor.GetImageSize(path) ?? new SKSizeI(1, 1);

        // Fit within 50% of the canvas in both axes, centered.
        double canvasWidth = SelectedResolution.Width;
        double canvasHeight = SelectedResolution.Height;
        // Scale never exceeds 1, so small images keep their native size. Example: a 1600×900 image
        // on 800×480 gives min(400/1600, 240/900) = 0.25, a 400×225 layer stored as 0.5 × 0.469 of
        // the canvas, centered at X 0.25, Y ≈ 0.266.
        var scale = Math.Min(1.0, Math.Min(
            (canvasWidth * 0.5) / imageSize.Width,
            (canvasHeight * 0.5) / imageSize.Height));
        // Layer geometry is stored as fractions of the canvas, so it survives a change of
        // resolution.
        var layerWidth = (imageSize.Width * scale) / canvasWidth;
        var layerHeight = (imageSize.Height * scale) / canvasHeight;
        var layer = CreateLayer(new IdleScreenLayer
        {
            Id = Guid.CreateVersion7(),
            ImageFile = path,
            Name = DefaultImageLayerName(Layers.Count),
            X = (1.0 - layerWidth) / 2.0,
            Y = (1.0 - layerHeight) / 2.0,
            Width = layerWidth,
            Height = layerHeight
        });
        Layers.Add(layer);
        SelectedLayer = layer;
    }

    [RelayCommand]
    private void AddText()
    {
        var text = new IdleScreenText { Content = DeviceDisplayStrings.IdleEditor_Text_DefaultContent };
        // Text is measured against the canvas height, then converted to canvas fractions like
        // image layers and centered.
        var measured = IdleScreenTextLayout.Measure(text, SelectedResolution.Height);
        double layerWidth = measured.Width / SelectedResolution.Width;
        double layerHeight = measured.Height / SelectedResolution.Height;
        var layer = CreateLayer(new IdleScreenLayer
        {
            Id = Guid.CreateVersion7(),
            Text = text,
            Name = DefaultTextLayerName(Layers.Count),
            X = (1.0 - layerWidth) / 2.0,
            Y = (1.0 - layerHeight) / 2.0,
            Width = layerWidth,
            Height = layerHeight
        });
        Layers.Add(layer);
        SelectedLayer = layer;
    }

    [RelayCommand(CanExecute = nameof(HasSelectedLayer))]
    private void RemoveLayer()
    {
        var selected = SelectedLayer;
        if (selected is null)
        {
            return;
        }

        var index = Layers.IndexOf(selected);
        Layers.Remove(selected);
        // Selection moves to the layer that took the removed one's place, or to the new top layer
        // when the top was removed; null only when none remain.
        SelectedLayer = Layers.Count == 0 ? null : Layers[Math.Min(index, Layers.Count - 1)];
    }

    [RelayCommand(CanExecute = nameof(CanBringLayerForward))]
    private void BringLayerForward()
    {
        MoveSelectedLayer(1);
    }

    [RelayCommand(CanExecute = nameof(CanSendLayerBackward))]
    private void SendLayerBackward()
    {
        MoveSelectedLayer(-1);
    }

    [RelayCommand]
    private void ChooseBackgroundImage()
    {
        var path = ImportPickedImage();
        if (path is null)
        {
            return;
        }

        BackgroundImageFile = path;
        // Picking an image switches the background to image mode; a cancelled or failed import
        // leaves the background unchanged.
        BackgroundKind = IdleScreenBackgroundKind.Image;
    }

    private static string DefaultImageLayerName(int index)
    {
        return string.Format(CultureInfo.CurrentCulture, DeviceDisplayStrings.IdleEditor_Layer_DefaultNameFormat, index + 1);
    }

    private static string DefaultTextLayerName(int index)
    {
        return string.Format(CultureInfo.CurrentCulture, DeviceDisplayStrings.IdleEditor_Layer_DefaultTextNameFormat, index + 1);
    }

    private static string DefaultLayerName(IdleScreenLayer layer, int index)
    {
        return layer.IsText ? DefaultTextLayerName(index) : DefaultImageLayerName(index);
    }

    private bool CanBringLayerForward()
    {
        var selected = SelectedLayer;
        return selected is not null && Layers.IndexOf(selected) < Layers.Count - 1;
    }

    private bool CanSendLayerBackward()
    {
        var selected = SelectedLayer;
        return selected is not null && Layers.IndexOf(selected) > 0;
    }

    private static Color ParseColor(string color)
    {
        // An unparsable stored color falls back to black instead of failing the load.
        return SKColor.TryParse(color, out var parsed)
            ? Color.FromRgb(parsed.Red, parsed.Green, parsed.Blue)
            : Colors.Black;
    }

    private void MoveSelectedLayer(int offset)
    {
        var selected = SelectedLayer;
        if (selected is null)
        {
            return;
        }

        var index = Layers.IndexOf(selected);
        var target = index + offset;
        // Out-of-range moves are ignored, which also covers a stale command invocation at either
        // end.
        if (target < 0 || target >= Layers.Count)
        {
            return;
        }

        Layers.Move(index, target);
        // Move raises CollectionChanged but not a SelectedLayer change, so the forward/backward
        // commands' can-execute state is refreshed by hand below, since the selected index
        // changed.
        SelectedLayer = selected; // Move() doesn't change selection; keep it explicit.
        BringLayerForwardCommand.NotifyCanExecuteChanged();
        SendLayerBackwardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Shows the picker and imports the chosen image; null when cancelled or the import failed.</summary>
    private string? ImportPickedImage()
    {
        var picked = _pickImage();
        if (string.IsNullOrEmpty(picked))
        {
            return null;
        }

        try
        {
            // The library returns the stored file name, and that name, not the picked path, is
            // what layers and the background reference.
            var fileName = _library.ImportImage(picked);
            _importedFiles.Add(fileName);
            // A successful import clears any earlier import error.
            ErrorMessage = null;
            return fileName;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            ErrorMessage = string.Format(
                CultureInfo.CurrentCulture,
                DeviceDisplayStrings.IdleEditor_Error_ImportFailedFormat,
                ex.Message);
            return null;
        }
    }

    private IdleScreenLayerViewModel CreateLayer(IdleScreenLayer layer)
    {
        // A text layer has no image file, so its image size stays empty.
        var imageSize = layer.ImageFile is { } file
            ? _compositor.GetImageSize(file) ?? default
            : default;
        var viewModel = new IdleScreenLayerViewModel(layer, imageSize.Width, imageSize.Height);
        // Each new layer is sized to the current resolution; later resolution changes resize
        // existing layers in OnSelectedResolutionChanged.
        viewModel.SetCanvasSize(SelectedResolution.Width, SelectedResolution.Height);
        return viewModel;
    }

    private void OnLayersCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (var item in e.OldItems.OfType<IdleScreenLayerViewModel>())
            {
                item.PropertyChanged -= OnLayerPropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (var item in e.NewItems.OfType<IdleScreenLayerViewModel>())
            {
                item.PropertyChanged += OnLayerPropertyChanged;
            }
        }

        // Keep ZIndex aligned with the collection order (bottom = 0).
        for (var i = 0; i < Layers.Count; i++)
        {
            Layers[i].ZIndex = i;
        }

        OnPropertyChanged(nameof(StatusText));
        MarkChanged();
    }

    private void OnLayerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Selection is UI state, not document state: selecting a layer must not dirty the document.
        if (e.PropertyName is nameof(IdleScreenLayerViewModel.IsSelected)
            or nameof(IdleScreenLayerViewModel.PixelWidth)
            or nameof(IdleScreenLayerViewModel.IsLocked)
            or nameof(IdleScreenLayerViewModel.PixelX)
            or nameof(IdleScreenLayerViewModel.PixelY)
            or nameof(IdleScreenLayerViewModel.PixelHeight)
            or nameof(IdleScreenLayerViewModel.OpacityPercent)
            or nameof(IdleScreenLayerViewModel.PixelFontSize))
        {
            return;
        }

        MarkChanged();
    }

    private void MarkChanged()
    {
        // Both guards suppress the dirty flag and the render; the code that set the guard renders
        // once itself afterwards.
        if (_isLoading || _isApplyingResolution)
        {
            return;
        }

        HasUnsavedChanges = true;
        RenderCanvas();
    }

    private void RenderCanvas()
    {
        // Callers can reach this during construction via property setters; rendering waits until
        // loading ends.
        if (_isLoading)
        {
            return;
        }

        var width = SelectedResolution.Width;
        var height = SelectedResolution.Height;
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);

        // The surface and bitmap are rebuilt only when missing or when the selected resolution no
        // longer matches the bitmap's pixel size; otherwise both are reused for every redraw.
        // Bgra8888/Premul pairs with Pbgra32 so the raw pixel bytes can be copied across without
        // conversion.
        if (_surface is null || CanvasImage is null || CanvasImage.PixelWidth != width || CanvasImage.PixelHeight != height)
        {
            _surface?.Dispose();
            _surface = SKSurface.Create(info);
            CanvasImage = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
        }

        // SKSurface.Create returns null when the surface can't be allocated (for example a
        // zero-sized resolution); the preview is then left undrawn rather than throwing.
        if (_surface is null)
        {
            return;
        }

        _compositor.Draw(_surface.Canvas, BuildDocument(), width, height);
        // Flush before PeekPixels so pending drawing has reached the pixel memory that is copied
        // into the bitmap.
        _surface.Canvas.Flush();
        using var pixels = _surface.PeekPixels();
        if (pixels is not null)
        {
            // The buffer size is RowBytes × height, and the stride passes through unchanged, so
            // any row padding Skia adds is preserved instead of skewing the rows.
            CanvasImage.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixels.GetPixels(), pixels.RowBytes * height, pixels.RowBytes);
        }

        CanvasRendered?.Invoke(this, EventArgs.Empty);
    }

    partial void OnNameChanged(string value)
    {
        MarkChanged();
    }

    partial void OnBackgroundKindChanged(IdleScreenBackgroundKind value)
    {
        MarkChanged();
    }

    partial void OnBackgroundColorChanged(Color value)
    {
        MarkChanged();
    }

    partial void OnBackgroundImageFileChanged(string? value)
    {
        MarkChanged();
    }

    partial void OnBackgroundFitChanged(IdleScreenImageFit value)
    {
        MarkChanged();
    }

    partial void OnSelectedResolutionChanged(IdleScreenResolutionOption value)
    {
        // Rescaling each layer changes its pixel properties; this flag keeps MarkChanged from
        // dirtying the document and redrawing once per layer. One render follows after all layers
        // are resized.
        _isApplyingResolution = true;
        try
        {
            foreach (var layer in Layers)
            {
                layer.SetCanvasSize(value.Width, value.Height);
            }
        }
        finally
        {
            _isApplyingResolution = false;
        }

        RenderCanvas();
    }
}
