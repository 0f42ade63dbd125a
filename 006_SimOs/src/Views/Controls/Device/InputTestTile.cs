using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using static SimOs.Core.Fonts.AppFontFamilies;
using TextBlock = System.Windows.Controls.TextBlock;

namespace SimOs.Views.Controls.Device;

public sealed class InputTestTile : FrameworkElement
{
    public static readonly DependencyProperty TileProperty =
        DependencyProperty.Register(
            nameof(Tile),
            typeof(InputTestTileViewModel),
            typeof(InputTestTile),
            new FrameworkPropertyMetadata(
                null,
                (d, e) => ((InputTestTile)d).OnTileChanged(
                    (InputTestTileViewModel?)e.OldValue,
                    (InputTestTileViewModel?)e.NewValue)));

    // The tag's icon box, and the icon within it.
    private const double TagIconSize = 11.0;

    /// <summary>
    /// The box is always the first visual child; parts added later come after it.
    /// </summary>
    public InputTestTile()
    {
        this._box = new InputTestTileBox { Name = "AdvancedTileBox" };
        this._children = new VisualCollection(this) { this._box };
    }

    #region Public properties

    public InputTestTileViewModel? Tile
    {
        get => (InputTestTileViewModel?)GetValue(TileProperty);
        set => SetValue(TileProperty, value);
    }

    #endregion

    #region Public methods

    #endregion

    #region Overridden protected methods

    protected override int VisualChildrenCount => _children.Count;

    protected override Visual GetVisualChild(int index) => _children[index];

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new InputTestTileAutomationPeer(this);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The box is measured with unbounded height so it reports its full natural height; the
        // tile grows to fit it.
        var box = new Size(availableSize.Width, double.PositiveInfinity);
        _box.Measure(box);

        var width = _box.DesiredSize.Width;
        var height = _box.DesiredSize.Height;

        if (Shown(_tag))
        {
            _tagIcon!.SetCurrentValue(
                FontIcon.FontSizeProperty,
                InputTestTileParts.IconSize(this, TagIconSize));

            // Measure the tag's columns at the wider of the box and the lines
            // below it; once arranged, its width is pinned to the tile's, so its wrapped text
            // height matches the width it is arranged at.
            _tag!.Measure(new Size(
                Math.Max(
                    _box.DesiredSize.Width,
                    Below(box, ref width, ref height, _reading, _range, _wheelState)),
                double.PositiveInfinity));
            height += _tag.DesiredSize.Height;
        }
        else
        {
            // With no tag, the lines below are still measured so their height and width count
            // toward the tile's size.
            Below(box, ref width, ref height, _reading, _range, _wheelState);
        }

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = finalSize.Width;
        var y = 0.0;

        _box.Arrange(new Rect(
            0,
            y,
            width,
            _box.DesiredSize.Height));

        y += _box.DesiredSize.Height;

        // Everything else spans the tile's width.
        if (Shown(_tag))
        {
            _tag!.SetCurrentValue(WidthProperty, width);
        }

        // The tag comes first here, matching the order of the height added in MeasureOverride;
        // reordering would misplace lines against the measured height.
        foreach (var line in new FrameworkElement?[]
        {
            _tag,
            _reading,
            _range,
            _wheelState
        })
        {
            if (!Shown(line))
            {
                continue;
            }

            line!.Arrange(new Rect(
                0,
                y,
                width,
                line.DesiredSize.Height));

            y += line.DesiredSize.Height;
        }

        return finalSize;
    }

    /// <summary>
    /// A part that exists and is visible.
    /// </summary>
    private static bool Shown(UIElement? part) => part is not null
        && part.Visibility == Visibility.Visible;

    /// <summary>
    /// Measures the visible lines stacked under a part, folds their needs
    /// into the running size, and reports the room the widest of them
    /// measured.
    /// </summary>
    private static double Below(
        Size constraint,
        ref double width,
        ref double height,
        params TextBlock?[] parts)
    {
        // Width of the widest visible line; zero when none are shown, so the tag's measuring width
        // falls back to the box width.
        var rows = 0.0;

        foreach (var part in parts)
        {
            if (!Shown(part))
            {
                continue;
            }

            part!.Measure(constraint);
            rows = Math.Max(rows, part.DesiredSize.Width);

            height += part.DesiredSize.Height;
        }

        // The running width only grows; a narrow line never shrinks what the box already needs.
        width = Math.Max(width, rows);

        return rows;
    }

    private void OnTileChanged(InputTestTileViewModel? previous, InputTestTileViewModel? next)
    {
        // Weak PropertyChanged handlers keep a long-lived view model from holding the tile alive;
        // an empty property name subscribes to every property.
        if (previous is not null)
        {
            PropertyChangedEventManager.RemoveHandler(previous, OnTilePropertyChanged, string.Empty);
        }

        if (next is not null)
        {
            PropertyChangedEventManager.AddHandler(next, OnTilePropertyChanged, string.Empty);
        }

        // The box is updated even for a null view model; Refresh below returns early in that case
        // and leaves the existing parts as they were.
        _box.Show(next);
        AutomationProperties.SetName(this, next?.AutomationName ?? string.Empty);

        if (next is not null && _tag is not null)
        {
            // A tag carries the text and icon of the view model it was built for, so it is rebuilt.
            _children.Remove(_tag);
            _tag = null;
            _tagIcon = null;
            InvalidateMeasure();
        }

        Refresh();
    }

    private void OnTilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(InputTestTileViewModel.IsPressed):
            case nameof(InputTestTileViewModel.IsFlagged):
            case nameof(InputTestTileViewModel.HasBeenPressed):
                // Pressed, flagged and been-pressed state only touch the box, so the lines are not
                // rebuilt.
                _box.Refresh();
                break;

            case nameof(InputTestTileViewModel.ReadingText):
            case nameof(InputTestTileViewModel.HasReading):
            case nameof(InputTestTileViewModel.RangeText):
            case nameof(InputTestTileViewModel.IsRangeWarning):
            case nameof(InputTestTileViewModel.HasWheelState):
            case nameof(InputTestTileViewModel.WheelStateText):
                Refresh();
                break;
        }
    }

    private void Refresh()
    {
        var tile = Tile;

        if (tile is null)
        {
            return;
        }

        // Parts are created lazily, on the first tile that needs them; the lines are never removed
        // and later tiles only toggle their visibility, while the tag is rebuilt for each tile.
        if (tile.HasTag && _tag is null)
        {
            // The tag's icon and text are read only when the tag is built, so a later TagText or
            // TagIcon change does not reach the tile.
            _tagIcon = InputTestTileParts.Icon(
                tile.TagIcon,
                "AmberBrush");

            // The icon sits up against its own cap.
            _tagIcon.SetCurrentValue(MarginProperty, new Thickness(0, 1, 0, 0));
            _tagIcon.SetCurrentValue(VerticalAlignmentProperty, VerticalAlignment.Top);

            var tagText = InputTestTileParts.WithForeground(
                new TextBlock
                {
                    Name = "AdvancedTileTagText",
                    Style = null,
                    FontSize = 10,
                    Text = tile.TagText,
                    TextWrapping = TextWrapping.Wrap
                },
                "MutedTextBrush");

            // Column 0 holds the icon, column 1 is a 3-pixel gap, column 2 takes the remaining
            // width for the wrapping text.
            Grid.SetColumn(tagText, 2);

            _tag = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            _tag.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _tag.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            _tag.ColumnDefinitions.Add(new ColumnDefinition());
            _tag.Children.Add(_tagIcon);
            _tag.Children.Add(tagText);

            Add(_tag);
        }

        if (tile.HasReading && _reading is null)
        {
            _reading = Add(DataLine("AdvancedTileReading", "TextPrimaryBrush"));
            // Range is created together with reading because both show and hide on HasReading.
            _range = Add(DataLine("AdvancedTileRange", "MutedTextBrush"));
        }

        if (tile.HasWheelState && _wheelState is null)
        {
            _wheelState = Add(DataLine("AdvancedTileWheelState", "MutedTextBrush"));
        }

        Show(_reading, tile.HasReading, tile.ReadingText);
        Show(_range, tile.HasReading, tile.RangeText);
        Show(_wheelState, tile.HasWheelState, tile.WheelStateText);

        // The range brush is reapplied on every refresh; _rangeKey records the key that is
        // currently set.
        if (_range is not null)
        {
            InputTestTileParts.SetBrush(
                _range,
                TextBlock.ForegroundProperty,
                tile.IsRangeWarning ? "AmberBrush" : "MutedTextBrush",
                ref _rangeKey);
        }
    }

    private static TextBlock DataLine(string name, string foregroundKey)
    {
        return InputTestTileParts.WithForeground(
            new TextBlock
            {
                Name = name,
                Style = null,
                Margin = new Thickness(0, 2, 0, 0),
                FontFamily = Data,
                FontSize = 10
            },
            foregroundKey);
    }

    /// <summary>
    /// Children are appended after the box, so the visual order follows creation order; measure is
    /// invalidated so the new part gets space.
    /// </summary>
    private T Add<T>(T part) where T : FrameworkElement
    {
        _children.Add(part);
        InvalidateMeasure();
        return part;
    }

    /// <summary>
    /// Sets a line's text and collapses it when it isn't carrying anything.
    /// </summary>
    private void Show(TextBlock? line, bool visible, string text)
    {
        if (line is null)
        {
            return;
        }

        // The text is set even when the line stays collapsed, so it is already current when the
        // line is shown again.
        line.SetCurrentValue(TextBlock.TextProperty, text);

        var visibility = visible
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Measure is invalidated only when visibility actually changes, since a collapsed line
        // takes no room.
        if (line.Visibility == visibility)
        {
            return;
        }

        line.SetCurrentValue(VisibilityProperty, visibility);

        InvalidateMeasure();
    }

    /// <summary>
    /// A tile announces itself by name, as text, with no children exposed.
    /// </summary>
    private sealed class InputTestTileAutomationPeer : FrameworkElementAutomationPeer
    {
        public InputTestTileAutomationPeer(InputTestTile owner) : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Text;
        }

        protected override string GetClassNameCore()
        {
            return nameof(InputTestTile);
        }

        protected override List<AutomationPeer>? GetChildrenCore()
        {
            // Returning null hides the inner text blocks from automation; screen readers read only
            // the tile's AutomationName.
            return null;
        }
    }

    #endregion

    #region Public fields

    #endregion

    #region Public events

    #endregion

    #region Protected properties

    #endregion

    #region Protected fields

    #endregion

    #region Private properties

    #endregion

    #region Private methods

    #endregion

    #region Private fields

    // The tile's visual children: its box first, then each part in the
    // order it was created.
    private readonly VisualCollection _children;
    private readonly InputTestTileBox _box;

    // Created for each view model that has a tag.
    private Grid? _tag;
    private SymbolIcon? _tagIcon;

    private TextBlock? _reading;
    private TextBlock? _range;
    private TextBlock? _wheelState;

    // The brush key currently applied to _range.
    private string? _rangeKey;

    #endregion
}
