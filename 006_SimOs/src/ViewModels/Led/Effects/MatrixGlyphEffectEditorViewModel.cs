using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;

using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Fonts;
using SimOs.Core.Led.Gradient;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.ViewModels.Led.Effects;

/// <summary>
/// ViewModel for the MatrixGlyph effect editor.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public partial class MatrixGlyphEffectEditorViewModel : ObservableObject, IEffectEditorViewModel
{
    /// <summary>
    /// Gets the available matrix fonts.
    /// </summary>
    public IReadOnlyList<MatrixFontDefinition> AvailableFonts { get; }

    /// <summary>
    /// Gets or sets the selected matrix font.
    /// </summary>
    [ObservableProperty]
    private MatrixFontDefinition _font;

    /// <summary>
    /// Gets or sets the data property path.
    /// </summary>
    [ObservableProperty]
    private string _sourceProperty = "Telemetry.Gear";

    /// <summary>
    /// Gets the available color modes.
    /// </summary>
    public IReadOnlyList<MatrixColorMode> AvailableColorModes { get; } =
        Enum.GetValues<MatrixColorMode>().ToArray();

    /// <summary>
    /// Gets the observable collection of gradient stops.
    /// </summary>
    public ObservableCollection<GradientStopViewModel> Stops { get; } = new();

    /// <summary>
    /// Gets the available gradient directions.
    /// </summary>
    public IReadOnlyList<GradientDirectionOption> AvailableDirections { get; } =
        GradientDirectionOption.CreateLocalizedOptions();

    /// <summary>
    /// Gets or sets the current color mode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGradientMode))]
    [NotifyPropertyChangedFor(nameof(IsSolidMode))]
    private MatrixColorMode _colorMode = MatrixColorMode.Solid;

    /// <summary>
    /// Gets or sets the solid color.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.Color _color = System.Windows.Media.Colors.White;

    /// <summary>
    /// Gets or sets the gradient end color.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.Color _gradientEndColor = System.Windows.Media.Colors.Black;

    /// <summary>
    /// Gets the gradient stop list view model.
    /// </summary>
    public GradientStopListViewModel StopList { get; }

    /// <summary>
    /// Gets or sets the gradient direction.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomDirection))]
    private GradientDirection _direction = GradientDirection.BottomToTop;

    /// <summary>
    /// Gets a value indicating whether custom direction is selected.
    /// </summary>
    public bool IsCustomDirection => Direction == GradientDirection.Custom;

    /// <summary>
    /// Gets or sets the custom angle in degrees.
    /// </summary>
    [ObservableProperty]
    private double _customAngleDegrees;

    /// <summary>
    /// Gets or sets the currently selected gradient stop.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedStopColor))]
    private GradientStopViewModel? _selectedStop;

    /// <summary>
    /// Gets or sets the selected stop color. This syncs with SelectedStop.Color.
    /// </summary>
    public System.Windows.Media.Color SelectedStopColor
    {
        // With no stop selected the editor shows white, and writes are dropped rather than
        // creating a stop.
        get => SelectedStop?.Color ?? System.Windows.Media.Colors.White;
        set
        {
            if (SelectedStop is not null)
            {
                SelectedStop.Color = value;
                // The stop's own Color change does not notify this property, so it is raised here
                // to refresh bindings.
                OnPropertyChanged(nameof(SelectedStopColor));
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether the effect is in gradient mode.
    /// </summary>
    public bool IsGradientMode => ColorMode == MatrixColorMode.Gradient;

    /// <summary>
    /// Gets a value indicating whether the effect is in solid mode.
    /// </summary>
    public bool IsSolidMode => ColorMode == MatrixColorMode.Solid;

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <summary>
    /// Initializes a new instance of the <see cref="MatrixGlyphEffectEditorViewModel"/> class.
    /// </summary>
    /// <param name="fontRegistry">The matrix font registry.</param>
    public MatrixGlyphEffectEditorViewModel(MatrixFontRegistry fontRegistry)
    {
        ArgumentNullException.ThrowIfNull(fontRegistry);
        AvailableFonts = fontRegistry.GetAllFonts();
        // If the registry lists no fonts, the registry's default font is used so Font is never
        // left null.
        Font = AvailableFonts.FirstOrDefault() ?? fontRegistry.DefaultFont;

        // Initialize gradient stops
        Stops.CollectionChanged += OnStopsCollectionChanged;
        // Selecting a stop in the list routes back through SelectedStop, so the IsSelected flags
        // stay in one place.
        StopList = new GradientStopListViewModel(Stops, stop => SelectedStop = stop);
        // Each add runs OnStopsCollectionChanged, which hooks the stop and raises Changed, so
        // construction raises Changed twice.
        AddGradientStop(0, System.Windows.Media.Colors.White);
        AddGradientStop(1, System.Windows.Media.Colors.Black);
        // Two stops were just added, so index 0 always exists here.
        SelectedStop = Stops[0];
    }

    /// <inheritdoc/>
    public ILedEffect BuildEffect()
    {
        // Gradient is only built in gradient mode. Solid mode saves null, and LoadEffect then
        // rebuilds a two-colour gradient from Color and GradientEndColor.
        var effect = new MatrixGlyphEffect
        {
            Font = Font,
            SourceProperty = SourceProperty,
            ColorMode = ColorMode,
            Color = new RgbColor(Color.R, Color.G, Color.B),
            GradientEndColor = new RgbColor(GradientEndColor.R, GradientEndColor.G, GradientEndColor.B),
            Gradient = ColorMode == MatrixColorMode.Gradient
                ? new GradientDefinition
                {
                    Direction = Direction,
                    CustomAngleDegrees = CustomAngleDegrees,
                    Stops = Stops.OrderBy(s => s.Position).Select(s => s.ToModel()).ToImmutableArray()
                }
                : null
        };
        return effect;
    }

    /// <inheritdoc/>
    public void LoadEffect(ILedEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // A cast rather than a type test, so passing another effect type throws
        // InvalidCastException.
        var matrixGlyph = (MatrixGlyphEffect)effect;

        // Load basic properties
        Font = matrixGlyph.Font;
        // Every setter below raises Changed, so a load raises Changed once per property that
        // differs.
        SourceProperty = matrixGlyph.SourceProperty;
        ColorMode = matrixGlyph.ColorMode;
        // Alpha is not carried by RgbColor, so loaded colours are always opaque.
        Color = System.Windows.Media.Color.FromRgb(matrixGlyph.Color.R, matrixGlyph.Color.G, matrixGlyph.Color.B);
        GradientEndColor = System.Windows.Media.Color.FromRgb(matrixGlyph.GradientEndColor.R, matrixGlyph.GradientEndColor.G, matrixGlyph.GradientEndColor.B);

        // Load gradient
        ClearGradientStops();
        // Without a saved gradient, the solid colour and end colour become a bottom-to-top
        // two-stop gradient. Their alpha is set to 255 to match the opaque colours above.
        var gradient = matrixGlyph.Gradient ?? GradientDefinition.FromTwoColors(
            new ArgbColor(255, matrixGlyph.Color.R, matrixGlyph.Color.G, matrixGlyph.Color.B),
            new ArgbColor(255, matrixGlyph.GradientEndColor.R, matrixGlyph.GradientEndColor.G, matrixGlyph.GradientEndColor.B),
            GradientDirection.BottomToTop);

        Direction = gradient.Direction;
        CustomAngleDegrees = gradient.CustomAngleDegrees;

        // Stops are added in position order so Stops[0] is the lowest position, e.g. positions 1,
        // 0 load as 0, 1.
        foreach (var stop in gradient.Stops.OrderBy(s => s.Position))
        {
            // ExtensionData is passed through so unknown JSON fields on a stop survive a load and
            // save.
            AddGradientStop(stop.Position, stop.Color.ToMediaColor(), stop.ExtensionData);
        }

        // FirstOrDefault leaves SelectedStop null when the gradient has no stops.
        SelectedStop = Stops.FirstOrDefault();
    }

    private void AddGradientStop(double position, System.Windows.Media.Color color, IDictionary<string, System.Text.Json.JsonElement>? extensionData = null)
    {
        var viewModel = new GradientStopViewModel(position, color)
        {
            ExtensionData = extensionData,
        };
        Stops.Add(viewModel);
    }

    private void ClearGradientStops()
    {
        foreach (var stop in Stops)
        {
            stop.PropertyChanged -= OnGradientStopChanged;
        }
        Stops.Clear();
    }

    private void OnGradientStopChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Color and Position change the built effect. Other notifications such as IsSelected
        // must not raise Changed.
        if (e.PropertyName is nameof(GradientStopViewModel.Color) or nameof(GradientStopViewModel.Position))
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnStopsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Reset from Clear has null OldItems, which is why ClearGradientStops unhooks stops
        // itself.
        if (e.OldItems != null)
        {
            foreach (var item in e.OldItems.OfType<GradientStopViewModel>())
            {
                item.PropertyChanged -= OnGradientStopChanged;
            }
        }
        if (e.NewItems != null)
        {
            foreach (var item in e.NewItems.OfType<GradientStopViewModel>())
            {
                // Unsubscribe first to prevent multiple subscriptions
                item.PropertyChanged -= OnGradientStopChanged;
                item.PropertyChanged += OnGradientStopChanged;
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    partial void OnFontChanged(MatrixFontDefinition value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnSourcePropertyChanged(string value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnColorModeChanged(MatrixColorMode value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnColorChanged(System.Windows.Media.Color value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnGradientEndColorChanged(System.Windows.Media.Color value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnDirectionChanged(GradientDirection value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnCustomAngleDegreesChanged(double value) => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Exactly one stop carries IsSelected at a time. The old stop is cleared before the new one is
    /// marked.
    /// </summary>
    partial void OnSelectedStopChanged(GradientStopViewModel? oldValue, GradientStopViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }
        if (newValue is not null)
        {
            newValue.IsSelected = true;
        }
    }
}
