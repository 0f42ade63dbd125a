// Stand-in for WPF-UI: the icon elements and the SymbolRegular values the app names.
// The symbols sit in the Private Use Area in declaration order; the app casts raw code points too.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public enum SymbolRegular
{
    Empty = 0x0,
    Add20 = 0xE000,
    AddCircle24,
    AlertUrgent24,
    ArrowClockwise20,
    ArrowCounterclockwise20,
    Checkmark16,
    Checkmark24,
    CheckmarkCircle24,
    ChevronDown24,
    Circle24,
    Copy24,
    Dismiss24,
    DismissCircle24,
    DocumentCopy24,
    ErrorCircle16,
    GridNine24,
    Hand24,
    HandWave24,
    Image24,
    Info16,
    Info24,
    Link24,
    Person16,
    Person24,
    ToggleLeft16,
    Warning24,
    LockClosed24,
}

/// <summary>Base of the icons: a glyph drawn in the element's foreground.</summary>
public abstract class IconElement : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(IconElement),
        new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    private readonly TextBlock _glyph = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    protected IconElement()
    {
        AddVisualChild(_glyph);
        _glyph.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected TextBlock Glyph => _glyph;

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _glyph;

    protected override Size MeasureOverride(Size availableSize)
    {
        _glyph.Measure(availableSize);
        return _glyph.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _glyph.Arrange(new Rect(finalSize));
        return finalSize;
    }
}

public class FontIcon : IconElement
{
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(
        typeof(FontIcon), new FrameworkPropertyMetadata(SystemFonts.MessageFontSize, FrameworkPropertyMetadataOptions.Inherits, (d, e) => ((FontIcon)d).Glyph.FontSize = (double)e.NewValue));

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }
}

public class SymbolIcon : FontIcon
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon), new PropertyMetadata(SymbolRegular.Empty, OnSymbolChanged));

    public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(
        nameof(Filled), typeof(bool), typeof(SymbolIcon), new PropertyMetadata(false, OnSymbolChanged));

    public SymbolIcon()
    {
    }

    public SymbolIcon(SymbolRegular symbol, double fontSize = 14, bool filled = false)
    {
        Symbol = symbol;
        FontSize = fontSize;
        Filled = filled;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    private static void OnSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (SymbolIcon)d;
        icon.Glyph.Text = icon.Symbol == SymbolRegular.Empty ? string.Empty : char.ConvertFromUtf32((int)icon.Symbol);
        icon.Glyph.FontWeight = icon.Filled ? FontWeights.Bold : FontWeights.Normal;
    }
}

/// <summary>Lets XAML write <c>{ui:SymbolIcon Copy24}</c>.</summary>
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension()
    {
    }

    public SymbolIconExtension(SymbolRegular symbol)
    {
        Symbol = symbol;
    }

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(Symbol);
}
