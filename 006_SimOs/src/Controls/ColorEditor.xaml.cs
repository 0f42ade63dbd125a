/*
 * A WPF control that edits a Color through hue, saturation and value, using a spectrum area, a hue
 * slider, hex and RGB text fields and a set of quick-color swatches. The private HSV fields hold
 * the working state. Each user path that changes the color updates them and ends in
 * CommitUserColor, which writes Color under the _syncing guard; RefreshVisuals then pushes the
 * derived values back out. A Color set from outside instead goes through OnColorChanged,
 * LoadFromColor and RefreshVisuals, and raises no ColorChanged. With KeepsFullBrightness, user
 * edits are pinned to value 1 and the spectrum maps hue across and saturation down; otherwise it
 * maps saturation across and value down.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SimOs.Controls.Validation;
using SimOs.Resources.Strings;
using WpfUiTextBox = Wpf.Ui.Controls.TextBox;

namespace SimOs.Controls;

public partial class ColorEditor : UserControl
{
    /// <summary>
    /// Binds two-way by default; its change callback reloads the HSV fields unless the control
    /// itself is the writer.
    /// </summary>
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color),
        typeof(Color),
        typeof(ColorEditor),
        new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnColorChanged));

    /// <summary>
    /// Attached and inherited, so it can be set once on an ancestor. A change only repositions the
    /// spectrum thumb; the current color is not rewritten until the next user edit.
    /// </summary>
    public static readonly DependencyProperty KeepsFullBrightnessProperty = DependencyProperty.RegisterAttached(
        "KeepsFullBrightness",
        typeof(bool),
        typeof(ColorEditor),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits, OnKeepsFullBrightnessChanged));

    /// <summary>
    /// Parsed on every change; text that does not parse is ignored and Color keeps its value.
    /// </summary>
    public static readonly DependencyProperty HexTextProperty = DependencyProperty.Register(
        nameof(HexText),
        typeof(string),
        typeof(ColorEditor),
        new PropertyMetadata("#FFFFFF", OnHexTextChanged));

    /// <summary>
    /// Parsed by RgbColorValidationRule.TryParse on every change; the current alpha is kept.
    /// </summary>
    public static readonly DependencyProperty RgbTextProperty = DependencyProperty.Register(
        nameof(RgbText),
        typeof(string),
        typeof(ColorEditor),
        new PropertyMetadata("255, 255, 255", OnRgbTextChanged));

    /// <summary>
    /// When true, RefreshVisuals empties both text properties, shows the placeholder text and hides
    /// the hue thumb.
    /// </summary>
    public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
        nameof(IsIndeterminate),
        typeof(bool),
        typeof(ColorEditor),
        new PropertyMetadata(false, OnIsIndeterminateChanged));

    /// <summary>
    /// May be null, in which case swatch selection is skipped.
    /// </summary>
    public static readonly DependencyProperty QuickColorsProperty = DependencyProperty.Register(
        nameof(QuickColors),
        typeof(IReadOnlyList<ColorEditorQuickColor>),
        typeof(ColorEditor),
        new PropertyMetadata(null, OnQuickColorsChanged));

    public static readonly DependencyProperty ShowsQuickColorsProperty = DependencyProperty.Register(
        nameof(ShowsQuickColors),
        typeof(bool),
        typeof(ColorEditor),
        new PropertyMetadata(true));

    /// <summary>
    /// Fully saturated, full-value brush for the current hue; written only by RefreshVisuals
    /// through the key.
    /// </summary>
    private static readonly DependencyPropertyKey HueBrushPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HueBrush), typeof(SolidColorBrush), typeof(ColorEditor), new PropertyMetadata(Brushes.Red));

    public static readonly DependencyProperty HueBrushProperty = HueBrushPropertyKey.DependencyProperty;

    /// <summary>
    /// Always FormatHex of Color, so unlike HexText it is never left holding half-typed text.
    /// </summary>
    private static readonly DependencyPropertyKey DisplayHexPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(DisplayHex), typeof(string), typeof(ColorEditor), new PropertyMetadata("#FFFFFF"));

    public static readonly DependencyProperty DisplayHexProperty = DisplayHexPropertyKey.DependencyProperty;

    /// <summary>
    /// Saturation and value move 1% of their 0..1 range per arrow key, while hue moves one degree.
    /// </summary>
    private const double KeyboardStep = 0.01;
    private const double HueKeyboardStep = 1;
    private const double FullHue = 360;

    /// <summary>
    /// Hue is in degrees 0..360, saturation and value in 0..1. They are kept apart from Color so
    /// that a hue survives greys and black, whose RGB carries none.
    /// </summary>
    private double _hue;
    private double _saturation;
    private double _value = 1;
    /// <summary>
    /// After LoadFromColor this is never 0.
    /// </summary>
    private byte _alpha = 255;

    /// <summary>
    /// True while the control writes its own properties, so their change callbacks do not treat the
    /// writes as user input.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Pair EditStarted with a single EditEnded for each spectrum or hue-slider drag.
    /// </summary>
    private bool _spectrumDragging;
    private bool _hueDragging;

    public ColorEditor() {
        // Each instance gets its own array, so the IsSelected flags set on these items are not
        // shared between editors.
        SetCurrentValue(QuickColorsProperty, new ColorEditorQuickColor[] {
            new ColorEditorQuickColor(QuickColorValues[0], "CommonStrings.ColorPicker_QuickColor_Yellow"),
            new ColorEditorQuickColor(QuickColorValues[1], "CommonStrings.ColorPicker_QuickColor_Coral"),
            new ColorEditorQuickColor(QuickColorValues[2], "CommonStrings.ColorPicker_QuickColor_Pink"),
            new ColorEditorQuickColor(QuickColorValues[3], "CommonStrings.ColorPicker_QuickColor_Purple"),
            new ColorEditorQuickColor(QuickColorValues[4], "CommonStrings.ColorPicker_QuickColor_Teal"),
            new ColorEditorQuickColor(QuickColorValues[5], "CommonStrings.ColorPicker_QuickColor_Green"),
            new ColorEditorQuickColor(QuickColorValues[6], "CommonStrings.ColorPicker_QuickColor_White")
        });

        // Runs after InitializeComponent because RefreshVisuals uses the named elements HueSlider,
        // HexInput and RgbInput.
        InitializeComponent();
        LoadFromColor(Color);
        RefreshVisuals(ChangeSource.None);
    }

    /// <summary>
    /// Raised only after a user-driven commit, not when Color is set from outside.
    /// </summary>
    public event EventHandler? ColorChanged;

    /// <summary>
    /// Only spectrum and hue-slider drags raise EditStarted and EditEnded; keyboard and text edits
    /// raise neither.
    /// </summary>
    public event EventHandler? EditStarted;

    public event EventHandler? EditEnded;

    /// <summary>
    /// Tells RefreshVisuals which text field the user is typing in, so that field is not
    /// overwritten while being typed.
    /// </summary>
    private enum ChangeSource
    {
        None,
        Hex,
        Rgb
    }

    public Color Color {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public bool KeepsFullBrightness {
        get => GetKeepsFullBrightness(this);
        set => SetKeepsFullBrightness(this, value);
    }

    public string HexText {
        get => (string)GetValue(HexTextProperty);
        set => SetValue(HexTextProperty, value);
    }

    public string RgbText {
        get => (string)GetValue(RgbTextProperty);
        set => SetValue(RgbTextProperty, value);
    }

    public bool IsIndeterminate {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public SolidColorBrush HueBrush => (SolidColorBrush)GetValue(HueBrushProperty);

    public string DisplayHex => (string)GetValue(DisplayHexProperty);

    public IReadOnlyList<ColorEditorQuickColor> QuickColors {
        get => (IReadOnlyList<ColorEditorQuickColor>)GetValue(QuickColorsProperty);
        set => SetValue(QuickColorsProperty, value);
    }

    public bool ShowsQuickColors {
        get => (bool)GetValue(ShowsQuickColorsProperty);
        set => SetValue(ShowsQuickColorsProperty, value);
    }

    /// <summary>
    /// Opaque RGB values; when a swatch is picked, its alpha is replaced by the editor's current
    /// alpha.
    /// </summary>
    public static IReadOnlyList<Color> QuickColorValues { get; } = [
        Color.FromRgb(255, 228, 72),
        Color.FromRgb(255, 112, 92),
        Color.FromRgb(236, 37, 139),
        Color.FromRgb(146, 91, 231),
        Color.FromRgb(54, 214, 209),
        Color.FromRgb(115, 209, 131),
        Color.FromRgb(244, 244, 246)
    ];

    /// <summary>
    /// Hue 200, saturation 0.5, value 0.8 gives segment 3.33, chroma 0.4, secondary 0.267 and match
    /// 0.4. Case 3 yields (0, 0.267, 0.4), and adding match gives (0.4, 0.667, 0.8), which is RGB
    /// (102, 170, 204).
    /// </summary>
    public static Color FromHsv(double hue, double saturation, double value) {
        // C# % keeps the sign, so -30 stays -30 and becomes 330 below, while 360 wraps to 0.
        var normalisedHue = hue % FullHue;
        if (normalisedHue < 0) {
            normalisedHue += FullHue;
        }

        var segment = normalisedHue / 60;
        var chroma = value * saturation;
        var secondary = chroma * (1 - Math.Abs(segment % 2 - 1));
        var match = value - chroma;

        // normalisedHue is below 360, so segment is 0..5 and the default arm covers 5.
        var (red, green, blue) = (int)segment switch {
            0 => (chroma, secondary, 0.0),
            1 => (secondary, chroma, 0.0),
            2 => (0.0, chroma, secondary),
            3 => (0.0, secondary, chroma),
            4 => (secondary, 0.0, chroma),
            _ => (chroma, 0.0, secondary)
        };

        return Color.FromRgb(ToByte(red + match), ToByte(green + match), ToByte(blue + match));
    }

    public static bool GetKeepsFullBrightness(DependencyObject element)
        => (bool)element.GetValue(KeepsFullBrightnessProperty);

    public static void SetKeepsFullBrightness(DependencyObject element, bool value)
        => element.SetValue(KeepsFullBrightnessProperty, value);

    /// <summary>
    /// Keeps hue, saturation and alpha and lifts value to 1. For example, (0, 64, 128) has hue 210
    /// and saturation 1, and comes out as (0, 128, 255). Black and greys have saturation 0 and
    /// become white.
    /// </summary>
    public static Color WithFullBrightness(Color color) {
        var (hue, saturation, _) = ToHsv(color);
        var fullBright = FromHsv(hue, saturation, 1);
        return Color.FromArgb(color.A, fullBright.R, fullBright.G, fullBright.B);
    }

    /// <summary>
    /// Six digits when opaque, otherwise eight, with alpha first (#AARRGGBB).
    /// </summary>
    public static string FormatHex(Color color)
        => color.A == 255
            ? string.Create(CultureInfo.InvariantCulture, $"#{color.R:X2}{color.G:X2}{color.B:X2}")
            : string.Create(CultureInfo.InvariantCulture, $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");

    public void PickQuickColor(ColorEditorQuickColor quick) {
        ArgumentNullException.ThrowIfNull(quick);
        ApplyUserColor(Color.FromArgb(_alpha, quick.Color.R, quick.Color.G, quick.Color.B), ChangeSource.None);
    }

    /// <summary>
    /// Does nothing before layout, while the spectrum has no size. On a 300×200 spectrum, the point
    /// (150, 50) gives hue 180 and saturation 0.75 in full-brightness mode; otherwise it gives
    /// saturation 0.5 and value 0.75.
    /// </summary>
    internal void SetFromSpectrumPoint(Point point) {
        var width = Spectrum.ActualWidth;
        var height = Spectrum.ActualHeight;
        if (width <= 0 || height <= 0) {
            return;
        }

        if (KeepsFullBrightness) {
            _hue = Math.Clamp(point.X / width, 0, 1) * FullHue;
            _saturation = Math.Clamp(1 - point.Y / height, 0, 1);
        } else {
            _saturation = Math.Clamp(point.X / width, 0, 1);
            _value = Math.Clamp(1 - point.Y / height, 0, 1);
        }

        ApplyUserHsv();
    }

    /// <summary>
    /// Black and greys return hue 0 and saturation 0, since they have no hue. In the red branch, %
    /// can give a negative result, which is wrapped below.
    /// </summary>
    private static (double Hue, double Saturation, double Value) ToHsv(Color color) {
        var red = color.R / 255.0;
        var green = color.G / 255.0;
        var blue = color.B / 255.0;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var delta = max - min;

        if (max <= 0 || delta <= 0) {
            return (0, 0, max);
        }

        var hue = max == red
            ? 60 * ((green - blue) / delta % 6)
            : max == green
                ? 60 * ((blue - red) / delta + 2)
                : 60 * ((red - green) / delta + 4);
        if (hue < 0) {
            hue += FullHue;
        }

        return (hue, delta / max, max);
    }

    private static void OnKeepsFullBrightnessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is ColorEditor editor) {
            editor.PositionSpectrumThumb();
        }
    }

    private static void OnQuickColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ColorEditor)d).SelectMatchingQuickColor();

    private static void OnIsIndeterminateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ColorEditor)d).RefreshVisuals(ChangeSource.None);

    /// <summary>
    /// Clamps before scaling, so out-of-range channels saturate at 0 or 255. Math.Round rounds
    /// halves to even, so 0.5 gives 127.5, which becomes 128.
    /// </summary>
    private static byte ToByte(double channel) => (byte)Math.Round(Math.Clamp(channel, 0, 1) * 255);

    private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        var editor = (ColorEditor)d;
        if (editor._syncing) {
            return;
        }
        editor.LoadFromColor((Color)e.NewValue);
        editor.RefreshVisuals(ChangeSource.None);
    }

    /// <summary>
    /// Six- and three-digit text takes the current alpha; only eight digits carry their own alpha.
    /// </summary>
    private static void OnHexTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        var editor = (ColorEditor)d;
        if (editor._syncing || !TryParseHex((string)e.NewValue, editor._alpha, out var color)) {
            return;
        }

        editor.ApplyUserColor(color, ChangeSource.Hex);
    }

    private static void OnRgbTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        var editor = (ColorEditor)d;
        if (editor._syncing || !RgbColorValidationRule.TryParse((string)e.NewValue, out var red, out var green, out var blue)) {
            return;
        }

        editor.ApplyUserColor(Color.FromArgb(editor._alpha, red, green, blue), ChangeSource.Rgb);
    }

    /// <summary>
    /// Accepts text with or without '#' and surrounding spaces. A three-digit form is doubled per
    /// digit, so "F0A" becomes "FF00AA". Null is treated as empty and fails, as does any non-hex
    /// character.
    /// </summary>
    private static bool TryParseHex(string text, byte alpha, out Color color) {
        color = default;
        var hex = (text ?? string.Empty).Trim().TrimStart('#');
        if (hex.Length == 3) {
            hex = string.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
        }

        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)) {
            return false;
        }

        // Eight digits are read as AARRGGBB, so the top byte is alpha.
        var parsedAlpha = hex.Length == 8 ? (byte)(value >> 24) : alpha;
        color = Color.FromArgb(parsedAlpha, (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    /// <summary>
    /// A fully transparent color loads with alpha 255. The early returns keep the previous
    /// saturation and hue when value is 0, and the previous hue when saturation is 0. So raising
    /// brightness again after black or grey brings back the earlier hue.
    /// </summary>
    private void LoadFromColor(Color color) {
        _alpha = color.A == 0 ? (byte)255 : color.A;
        var (hue, saturation, value) = ToHsv(color);

        _value = value;
        if (value <= 0) {
            return;
        }

        _saturation = saturation;
        if (saturation <= 0) {
            return;
        }

        _hue = hue;
    }

    private Color CurrentHsvColor() {
        var rgb = FromHsv(_hue, _saturation, _value);
        return Color.FromArgb(_alpha, rgb.R, rgb.G, rgb.B);
    }

    /// <summary>
    /// In full-brightness mode, value is forced to 1 even if the caller set it.
    /// </summary>
    private void ApplyUserHsv() {
        if (KeepsFullBrightness) {
            _value = 1;
        }

        CommitUserColor(CurrentHsvColor(), ChangeSource.None);
    }

    /// <summary>
    /// LoadFromColor runs first so the HSV fields describe exactly the color that is committed.
    /// </summary>
    private void ApplyUserColor(Color color, ChangeSource source) {
        if (KeepsFullBrightness) {
            color = WithFullBrightness(color);
        }

        LoadFromColor(color);
        CommitUserColor(color, source);
    }

    /// <summary>
    /// SetCurrentValue leaves any binding on Color in place. The guard keeps OnColorChanged from
    /// reloading HSV from RGB, which would throw away the hue at grey or black.
    /// </summary>
    private void CommitUserColor(Color color, ChangeSource source) {
        _syncing = true;
        try {
            SetCurrentValue(ColorProperty, color);
        } finally {
            _syncing = false;
        }

        RefreshVisuals(source);
        ColorChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The guard covers the HexText, RgbText and slider writes, so their handlers do not feed these
    /// values back as user edits. The swatch and thumb updates after it write no guarded property.
    /// </summary>
    private void RefreshVisuals(ChangeSource source) {
        var color = Color;
        _syncing = true;
        try {
            var hueBrush = new SolidColorBrush(FromHsv(_hue, 1, 1));
            hueBrush.Freeze();
            SetValue(HueBrushPropertyKey, hueBrush);
            SetValue(DisplayHexPropertyKey, FormatHex(color));
            HueSlider.SetCurrentValue(RangeBase.ValueProperty, _hue);

            var placeholder = IsIndeterminate ? CommonStrings.ColorPicker_IndeterminatePlaceholder : string.Empty;
            HexInput.SetCurrentValue(WpfUiTextBox.PlaceholderTextProperty, placeholder);
            RgbInput.SetCurrentValue(WpfUiTextBox.PlaceholderTextProperty, placeholder);
            // Before the slider's template is applied there is no thumb, and its visibility is
            // left unchanged.
            if (HueSlider.Template?.FindName("HueThumb", HueSlider) is Thumb hueThumb) {
                hueThumb.SetCurrentValue(VisibilityProperty, IsIndeterminate ? Visibility.Hidden : Visibility.Visible);
            }

            if (IsIndeterminate) {
                SetCurrentValue(HexTextProperty, string.Empty);
                SetCurrentValue(RgbTextProperty, string.Empty);
            } else {
                // The field being typed in is only rewritten when full-brightness mode may have
                // changed the color and the field has lost focus. Typing "#000080" there keeps the
                // text while Color becomes #0000FF; the text is rewritten on focus loss.
                if (source != ChangeSource.Hex || RewritesTypedField(HexInput)) {
                    SetCurrentValue(HexTextProperty, FormatHex(color));
                }

                if (source != ChangeSource.Rgb || RewritesTypedField(RgbInput)) {
                    SetCurrentValue(RgbTextProperty, string.Create(CultureInfo.InvariantCulture, $"{color.R}, {color.G}, {color.B}"));
                }
            }
        } finally {
            _syncing = false;
        }

        SelectMatchingQuickColor();
        PositionSpectrumThumb();
    }

    /// <summary>
    /// Compares RGB only and ignores alpha. In full-brightness mode the swatches are brightened
    /// first, so they match colors that were committed through that mode. Swatches with equal RGB
    /// can be selected together.
    /// </summary>
    private void SelectMatchingQuickColor() {
        var quickColors = QuickColors;
        if (quickColors is null) {
            return;
        }

        var color = Color;
        foreach (var quick in quickColors) {
            var value = KeepsFullBrightness ? WithFullBrightness(quick.Color) : quick.Color;
            quick.IsSelected = value.R == color.R && value.G == color.G && value.B == color.B;
        }
    }

    /// <summary>
    /// Inverse of SetFromSpectrumPoint, with the thumb centred on the point. Before layout the size
    /// is 0, so the thumb centres on the origin.
    /// </summary>
    private void PositionSpectrumThumb() {
        var width = Spectrum.ActualWidth;
        var height = Spectrum.ActualHeight;
        double x;
        double y;

        if (KeepsFullBrightness) {
            x = _hue / FullHue * width;
            y = (1 - _saturation) * height;
        } else {
            x = _saturation * width;
            y = (1 - _value) * height;
        }

        Canvas.SetLeft(SpectrumThumb, x - SpectrumThumb.Width / 2);
        Canvas.SetTop(SpectrumThumb, y - SpectrumThumb.Height / 2);
    }

    private bool RewritesTypedField(UIElement field)
        => KeepsFullBrightness && !field.IsKeyboardFocusWithin;

    /// <summary>
    /// Re-formats the field only in full-brightness mode and only when its text parses, so invalid
    /// text stays visible for correction.
    /// </summary>
    private void OnTypedFieldLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
        if (!KeepsFullBrightness) {
            return;
        }

        var parsed = sender == HexInput
            ? TryParseHex(HexText, _alpha, out _)
            : RgbColorValidationRule.TryParse(RgbText, out _, out _, out _);
        if (parsed) {
            RefreshVisuals(ChangeSource.None);
        }
    }

    private void OnSpectrumSizeChanged(object sender, SizeChangedEventArgs e) => PositionSpectrumThumb();

    private void OnSpectrumMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        // Focus moves to the spectrum so that arrow keys reach OnSpectrumKeyDown. The click point
        // is applied even if mouse capture fails, but then no drag or EditStarted follows.
        Spectrum.Focus();

        if (Spectrum.CaptureMouse()) {
            _spectrumDragging = true;
            EditStarted?.Invoke(this, EventArgs.Empty);
        }

        SetFromSpectrumPoint(e.GetPosition(Spectrum));
        e.Handled = true;
    }

    private void OnSpectrumMouseMove(object sender, MouseEventArgs e) {
        if (_spectrumDragging) {
            SetFromSpectrumPoint(e.GetPosition(Spectrum));
        }
    }

    /// <summary>
    /// Releasing capture raises LostMouseCapture, and that handler ends the drag and raises
    /// EditEnded.
    /// </summary>
    private void OnSpectrumMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        if (!_spectrumDragging) {
            return;
        }

        Spectrum.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Also covers capture lost for other reasons, so EditEnded still follows each EditStarted from
    /// the spectrum.
    /// </summary>
    private void OnSpectrumLostMouseCapture(object sender, MouseEventArgs e) {
        if (!_spectrumDragging) {
            return;
        }

        _spectrumDragging = false;
        EditEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Values clamp rather than wrap. Hue 359.5 plus one step is held at 360, which FromHsv draws
    /// as the same red as 0.
    /// </summary>
    private void OnSpectrumKeyDown(object sender, KeyEventArgs e) {
        if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down)) {
            return;
        }

        (double X, double Y) step;
        double nextHue, nextSaturation;
        if (KeepsFullBrightness) {
            step = e.Key switch {
                Key.Left => (_hue - HueKeyboardStep, _saturation),
                Key.Right => (_hue + HueKeyboardStep, _saturation),
                Key.Up => (_hue, _saturation + KeyboardStep),
                _ => (_hue, _saturation - KeyboardStep)
            };

            (nextHue, nextSaturation) = step;
            _hue = Math.Clamp(nextHue, 0, FullHue);
            _saturation = Math.Clamp(nextSaturation, 0, 1);
        } else {
            step = e.Key switch {
                Key.Left => (_saturation - KeyboardStep, _value),
                Key.Right => (_saturation + KeyboardStep, _value),
                Key.Up => (_saturation, _value + KeyboardStep),
                _ => (_saturation, _value - KeyboardStep)
            };

            var (nSaturation, nValue) = step;
            _saturation = Math.Clamp(nSaturation, 0, 1);
            _value = Math.Clamp(nValue, 0, 1);
        }

        ApplyUserHsv();
        e.Handled = true;
    }

    /// <summary>
    /// Forces value to 1 and lifts zero saturation to 1, so moving the slider from white, grey or
    /// black shows the chosen hue.
    /// </summary>
    private void OnHueSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if (_syncing) {
            return;
        }

        _hue = e.NewValue;
        _value = 1;
        if (_saturation <= 0) {
            _saturation = 1;
        }

        ApplyUserHsv();
    }

    /// <summary>
    /// The flag prevents a second EditStarted while a hue drag is already open.
    /// </summary>
    private void OnHueSliderPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (_hueDragging) {
            return;
        }

        _hueDragging = true;
        EditStarted?.Invoke(this, EventArgs.Empty);
    }

    private void OnHueSliderPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => EndHueDrag();

    /// <summary>
    /// Capture can be lost while the button is still down; the drag then stays open until the
    /// button is released.
    /// </summary>
    private void OnHueSliderLostMouseCapture(object sender, MouseEventArgs e) {
        if (Mouse.LeftButton != MouseButtonState.Pressed) {
            EndHueDrag();
        }
    }

    private void EndHueDrag() {
        if (!_hueDragging) {
            return;
        }

        _hueDragging = false;
        EditEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The swatch element's DataContext carries the quick color; other senders are ignored.
    /// </summary>
    private void OnQuickColorClick(object sender, RoutedEventArgs e) {
        if (sender is FrameworkElement { DataContext: ColorEditorQuickColor quick }) {
            PickQuickColor(quick);
        }
    }
}
