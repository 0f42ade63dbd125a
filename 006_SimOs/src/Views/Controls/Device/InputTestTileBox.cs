/*
 * Draws one input-test tile as a custom element. A rounded surface border and a label are always
 * children. A glyph, a second label, a dashed outline and three corner marks are created on the
 * first Refresh that needs them, and after that they are only shown, hidden or recoloured. Show
 * stores the tile view model and sets the label text, then Refresh derives visibility, theme brush
 * keys and opacity from the tile's flags. MeasureOverride makes the tile at least the inherited
 * InputTestTileSize width and exactly its height. ArrangeOverride centres the glyph-and-label row
 * with the second label beneath it and puts the corner marks in a strip on the right.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using SimOs.Core.Fonts;
using SimOs.ViewModels;
using Wpf.Ui.Controls;

namespace SimOs.Views.Controls.Device;

/// <summary>
/// Tile view for the Advanced input test grid.
/// </summary>
public sealed class InputTestTileBox : FrameworkElement
{
    /// <summary>
    /// Horizontal padding on each side of the content, added to the border inset; vertical layout
    /// uses only the border inset.
    /// </summary>
    const double ContentInset = 3;
    /// <summary>
    /// Corner-mark margin: Mark uses it on the left and right and one less on the top and bottom,
    /// giving 4, 3, 4, 3.
    /// </summary>
    const double LatchInset = 4;
    /// <summary>
    /// Flag margin on the left, top and right; its bottom margin is zero.
    /// </summary>
    const double FlagInset = 5;
    /// <summary>
    /// Icon sizes used by Row and Corner, unless the inherited font size equals the system message
    /// font size and a DefaultIconFontSize double resource is found, in which case that resource
    /// wins.
    /// </summary>
    const double GlyphSize = 12;
    const double MarkSize = 10;
    /// <summary>
    /// Visual children in z-order, where later entries draw over earlier ones: the surface is first
    /// and the corner marks are inserted after the labels and outline.
    /// </summary>
    readonly VisualCollection _children;
    readonly Border _surface;
    readonly TextBlock _label;
    /// <summary>
    /// Optional parts stay null until a tile first needs them; once created they are never removed,
    /// only collapsed or, for the latch, made transparent.
    /// </summary>
    SymbolIcon? _glyph;
    TextBlock? _subLabel;
    Rectangle? _dashed;
    SymbolIcon? _latch;
    SymbolIcon? _link;
    Ellipse? _flag;
    /// <summary>
    /// Tile last passed to Show; Refresh does nothing while it is null.
    /// </summary>
    InputTestTileViewModel? _tile;
    /// <summary>
    /// Theme resource keys each brush property currently references, so SetBrush can skip a key
    /// that is already set.
    /// </summary>
    string? _surfaceKey, _outlineKey, _textKey, _glyphKey, _subTextKey;

    /// <summary>Creates a reusable Advanced input tile.</summary>
    public InputTestTileBox()
    {
        _surface = new() { Name = "AdvancedTileSurface", CornerRadius = new(8) };
        _label = new()
        {
            Name = "AdvancedTileLabel",
            Style = null,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = AppFontFamilies.Data,
            FontWeight = FontWeights.SemiBold,
        };
        // Passing this as the parent attaches each visual added to the collection to this
        // element's visual tree.
        _children = new(this) { _surface, _label };
    }

    internal void Show(InputTestTileViewModel tile)
    {
        _tile = tile;
        _label.SetCurrentValue(TextBlock.TextProperty, tile?.Label ?? string.Empty);
        Refresh();
    }

    /// <summary>
    /// WPF uses these two overrides to find the VisualCollection children for rendering and hit
    /// testing.
    /// </summary>
    protected override int VisualChildrenCount => _children.Count;

    protected override Visual GetVisualChild(int index) => _children[index];

    internal void Refresh()
    {
        if (_tile is not { } tile)
        {
            return;
        }
        // Each optional part is created once, the first time its flag is set, and is inserted
        // relative to the parts that already exist.
        if (tile.HasGlyph && _glyph is null)
        {
            _glyph = InputTestTileParts.Icon(tile.Glyph, "TextPrimaryBrush");
            _glyph.SetCurrentValue(FrameworkElement.NameProperty, "AdvancedTileGlyph");
            _glyph.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(1, 0, 1, 0));
            _glyph.SetCurrentValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Index 2 places the glyph straight after the surface and the label.
            Insert(_glyph, 2);
        }
        if (tile.HasSubLabel && _subLabel is null)
        {
            _subLabel = new()
            {
                Name = "AdvancedTileSubLabel",
                Style = null,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 10.5,
                Text = tile.SubLabel,
            };
            Insert(_subLabel, _children.IndexOf(_label) + 1);
        }
        if (tile.IsDashed && _dashed is null)
        {
            _dashed = new()
            {
                Name = "AdvancedTileDashedOutline",
                RadiusX = 8,
                RadiusY = 8,
                StrokeDashArray = [3.0, 2.0],
                StrokeThickness = 1.2,
            };
            _dashed.SetResourceReference(Shape.StrokeProperty, "MutedBorderBrush");
            // The outline goes after whichever text part comes last, so it draws over the labels.
            Insert(_dashed, _children.IndexOf(_subLabel ?? (UIElement)_label) + 1);
        }
        // A latch check marks a tile that has been pressed and released, unless it is dashed or
        // flagged; it disappears again while the tile is held.
        bool latched = tile.HasBeenPressed && !tile.IsPressed && !tile.IsDashed && !tile.IsFlagged;
        if (latched && _latch is null)
        {
            _latch = Mark("AdvancedTileLatchCheck", SymbolRegular.Checkmark16, "TealBrush");
            Insert(_latch, _children.IndexOf(_dashed ?? (UIElement?)_subLabel ?? _label) + 1);
        }
        if (tile.IsClaimed && _link is null)
        {
            _link = Mark("AdvancedTileLinkIcon", SymbolRegular.Link24, "MutedTextBrush");
            // The link follows the latch if there is one, otherwise the nearest earlier part, so
            // it draws over all of them.
            Insert(_link, _children.IndexOf(_latch ?? (UIElement?)_dashed ?? _subLabel ?? _label) + 1);
        }
        if (tile.IsFlagged && _flag is null)
        {
            _flag = new()
            {
                Name = "AdvancedTileFlag",
                Margin = new(FlagInset, FlagInset, FlagInset, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Style = (Style)FindResource("AtlasStatusDotWarningStyle"),
            };
            // The flag is appended, so it is always the topmost child.
            _children.Add(_flag);
            InvalidateMeasure();
        }
        if (_latch is not null)
        {
            // The latch is faded rather than collapsed, so it stays Shown and keeps its corner
            // width reserved in measure once it has appeared.
            _latch.SetCurrentValue(OpacityProperty, latched ? 1.0 : 0.0);
        }
        SetVisible(_flag, tile.IsFlagged);
        if (_glyph is not null && tile.HasGlyph)
        {
            _glyph.SetCurrentValue(SymbolIcon.SymbolProperty, tile.Glyph);
        }
        SetVisible(_glyph, tile.HasGlyph);
        if (_subLabel is not null && tile.HasSubLabel)
        {
            _subLabel.SetCurrentValue(TextBlock.TextProperty, tile.SubLabel);
        }
        SetVisible(_subLabel, tile.HasSubLabel);
        SetVisible(_dashed, tile.IsDashed);
        SetVisible(_link, tile.IsClaimed);
        // Pressed and latched use the shared accent hues. Pressed survives the latch: pressing a
        // latched tile returns to a full-strength accent rather than the softened trace.
        string background = tile.IsDashed ? string.Empty
            : tile.IsPressed ? "AccentBrush" : tile.HasBeenPressed ? "TealSoftBrush" : "RaisedBrush";
        string outline = tile.IsPressed ? "AccentBrush"
            : tile.HasBeenPressed ? "TealBrush" : "SeparatorOverlayBrush";
        string primary = tile.IsDashed ? "FaintTextBrush"
            : tile.IsPressed ? "TextOnAccentBrush" : "TextPrimaryBrush";
        string secondary = tile.IsDashed ? "FaintTextBrush"
            : tile.IsPressed ? "TextOnAccentBrush"
            : tile.HasBeenPressed ? "TextPrimaryBrush" : "MutedTextBrush";
        // Setting Transparent replaces the resource reference, so the cached key is cleared.
        // Otherwise a later Refresh asking for the earlier key, such as RaisedBrush after a dashed
        // state, would be skipped by SetBrush and the surface would stay transparent.
        if (background.Length == 0)
        {
            _surface.SetCurrentValue(Border.BackgroundProperty, Brushes.Transparent);
            _surfaceKey = null;
        }
        else
        {
            InputTestTileParts.SetBrush(_surface, Border.BackgroundProperty, background, ref _surfaceKey);
        }
        InputTestTileParts.SetBrush(_surface, Border.BorderBrushProperty, outline, ref _outlineKey);
        // Dashed tiles get a zero-width border, so the outline brush chosen above has no visible
        // effect on them; Inset reads the same flag.
        _surface.SetCurrentValue(Border.BorderThicknessProperty, new Thickness(tile.IsDashed ? 0 : 1));
        InputTestTileParts.SetBrush(_label, TextBlock.ForegroundProperty, primary, ref _textKey);
        if (_glyph is not null)
        {
            InputTestTileParts.SetBrush(_glyph, IconElement.ForegroundProperty, primary, ref _glyphKey);
        }
        if (_subLabel is not null)
        {
            InputTestTileParts.SetBrush(_subLabel, TextBlock.ForegroundProperty, secondary, ref _subTextKey);
        }
        // Inactive tiles draw at 55% opacity, children included.
        SetCurrentValue(OpacityProperty, tile.IsInactive ? 0.55 : 1.0);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        Size inf = new(double.PositiveInfinity, double.PositiveInfinity);
        // The surface is measured so it can be arranged, but its size plays no part in the result.
        _surface.Measure(inf);
        double inset = Inset();
        // Example: a row 40 wide, a second label 30 wide and a 1px border give 40 + 3·2 + 1·2 =
        // 48, which a minimum width of 62 then overrides.
        double content = Math.Max(Row(inf), Measured(_subLabel, inf).Width) + ContentInset * 2 + inset * 2;
        double corner = Corner(inf);
        // The corner width is compared with the content width rather than added to it, so marks
        // may overlap content; the height is always the attached height.
        return new(Math.Max(InputTestTileSize.GetWidth(this), Math.Max(content, corner)), InputTestTileSize.GetHeight(this));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double width = finalSize.Width, height = finalSize.Height;
        Rect fill = new(0, 0, width, height);
        _surface.Arrange(fill);
        _dashed?.Arrange(fill);
        double outset = Inset();
        double left = outset + ContentInset;
        double top = outset;
        // Both spans clamp at zero when the tile is smaller than its insets.
        double contentWidth = Math.Max(0, width - left * 2);
        double contentHeight = Math.Max(0, height - top * 2);
        double rowWidth = RowWidth();
        double rowHeight = RowHeight();
        double blockWidth = rowWidth;
        double labelHeight = Shown(_subLabel) ? _subLabel!.DesiredSize.Height : 0;
        // The row and the second label are centred vertically as one block. Example: height 44 and
        // a 1px border give top 1 and contentHeight 42, and a 16-high row over a 14-high label
        // gives y = 1 + 6 = 7.
        double y = top + Round((contentHeight - (rowHeight + labelHeight)) / 2);
        double x = left + Round((contentWidth - blockWidth) / 2);
        if (Shown(_glyph))
        {
            // Glyph and label sit side by side, each centred vertically within the taller of the
            // two.
            _glyph!.Arrange(new(new Point(x, y + Round((rowHeight - _glyph.DesiredSize.Height) / 2)), _glyph.DesiredSize));
            x += _glyph.DesiredSize.Width;
        }
        _label.Arrange(new(new Point(x, y + Round((rowHeight - _label.DesiredSize.Height) / 2)), _label.DesiredSize));
        if (Shown(_subLabel))
        {
            // The second label is centred on its own across the content width, directly below the
            // row.
            _subLabel!.Arrange(new(new Point(left + Round((contentWidth - _subLabel.DesiredSize.Width) / 2), y + rowHeight), _subLabel.DesiredSize));
        }
        double cornerWidth = CornerWidth();
        // All corner marks share one strip at the right edge, as wide as the widest mark and full
        // height. Their top alignment and margins pin them to the top corner, so visible marks
        // overlap there.
        Rect corners = new(width - cornerWidth, 0, cornerWidth, height);
        foreach (FrameworkElement? part in new FrameworkElement?[] { _latch, _link, _flag })
        {
            if (Shown(part))
            {
                part!.Arrange(corners);
            }
        }
        return finalSize;
    }

    /// <summary>
    /// Null parts and collapsed parts both count as absent in measure and arrange.
    /// </summary>
    static bool Shown(UIElement? part) => part is { Visibility: Visibility.Visible };

    /// <summary>
    /// Returns a zero size without measuring an absent part, so hidden parts add no width.
    /// </summary>
    static Size Measured(UIElement? part, Size constraint)
    {
        if (!Shown(part))
        {
            return default;
        }
        part!.Measure(constraint);
        return part.DesiredSize;
    }

    static void SetVisible(UIElement? part, bool visible)
    {
        if (part is not null)
        {
            // Collapsed rather than Hidden, so Shown treats the part as absent.
            part.SetCurrentValue(VisibilityProperty, visible ? Visibility.Visible : Visibility.Collapsed);
        }
    }

    static SymbolIcon Mark(string name, SymbolRegular symbol, string foregroundKey)
    {
        var icon = InputTestTileParts.Icon(symbol, foregroundKey);
        icon.SetCurrentValue(FrameworkElement.NameProperty, name);
        icon.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(LatchInset, LatchInset - 1, LatchInset, LatchInset - 1));
        icon.SetCurrentValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        return icon;
    }

    /// <summary>
    /// A new child changes what must be measured, so layout is invalidated.
    /// </summary>
    void Insert(UIElement part, int index)
    {
        _children.Insert(index, part);
        InvalidateMeasure();
    }

    // Bordered tiles inset their content by the 1px border; the dashed tile draws none.
    double Inset() => _tile?.IsDashed == true ? 0 : 1;

    /// <summary>
    /// Sets the glyph icon size and copies the font size inherited at this element onto the label,
    /// measures both, then returns the glyph width plus the label width.
    /// </summary>
    double Row(Size constraint)
    {
        if (_glyph is not null)
        {
            // Inherited at the default size; given an explicit size it holds it.
            _glyph.SetCurrentValue(FontIcon.FontSizeProperty, InputTestTileParts.IconSize(this, GlyphSize));
        }
        Measured(_glyph, constraint);
        _label.SetCurrentValue(TextBlock.FontSizeProperty, TextElement.GetFontSize(this));
        _label.Measure(constraint);
        return RowWidth();
    }

    double RowWidth() =>
        (Shown(_glyph) ? _glyph!.DesiredSize.Width : 0) + _label.DesiredSize.Width;

    double RowHeight() => Math.Max(Shown(_glyph) ? _glyph!.DesiredSize.Height : 0, _label.DesiredSize.Height);

    /// <summary>
    /// Sizes the latch and link icons, measures all three corner marks and returns the widest
    /// visible one.
    /// </summary>
    double Corner(Size constraint)
    {
        foreach (SymbolIcon? mark in new[] { _latch, _link })
        {
            if (mark is not null)
            {
                mark.SetCurrentValue(FontIcon.FontSizeProperty, InputTestTileParts.IconSize(this, MarkSize));
            }
        }
        Measured(_latch, constraint);
        Measured(_link, constraint);
        Measured(_flag, constraint);
        return CornerWidth();
    }

    double CornerWidth() => Math.Max(Math.Max(
        Shown(_latch) ? _latch!.DesiredSize.Width : 0,
        Shown(_link) ? _link!.DesiredSize.Width : 0),
        Shown(_flag) ? _flag!.DesiredSize.Width : 0);

    /// <summary>
    /// With layout rounding on, snaps to whole device pixels. Example: at a DPI scale of 1.5, 3.5
    /// becomes 5.25 device pixels, rounds to 5 and returns about 3.333.
    /// </summary>
    double Round(double value) => UseLayoutRounding
        ? Math.Round(value * VisualTreeHelper.GetDpi(this).DpiScaleX) / VisualTreeHelper.GetDpi(this).DpiScaleX
        : value;
}
