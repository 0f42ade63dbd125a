/*
 * Builds the styled WPF elements of a rendered Markdown article: headings, body text, quotes,
 * code, callouts, gesture cards, expanders, step and list rows, table cells, images, buttons and
 * inline spans. Styles and brushes are bound with SetResourceReference, so they follow the
 * resource dictionary at runtime. Spacing doubles are read only once, through Space, when an
 * element is built, so a later change to a spacing resource does not move existing elements.
 * Callers build the inner content first and pass it in, and several builders overwrite that
 * content's Margin. Most block builders end with a bottom margin of BlockGap, so stacked blocks
 * get even gaps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Wpf.Ui.Controls;
using SimOs.Controls;
using Button = Wpf.Ui.Controls.Button;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;
using Strings = SimOs.Resources.Strings.MarkdownStrings;
using SupportStrings = SimOs.Resources.Strings.SupportStrings;

namespace SimOs.Core.Content.Markdown;

// Builds the document's sanctioned WPF elements. Everything a card carries
// is a named resource reference, so a visual-language change lands in one
// resource dictionary, not in the parser or the builders.
internal static class WpfElementFactory
{
    /// <summary>
    /// Used only by CreateInlineCode, which puts one of these on each side of the code run.
    /// </summary>
    private const string ThinSpace = "\u2009";

    // The vertical distance between list rows.
    private const double ListRowGap = 4;
    // The gap between a list number and the row's content.
    private const double ListNumberGap = 10;

    // The callout alert's own tokens.
    private const double CalloutGap = 10;
    /// <summary>
    /// Top margin of the accent dot, which is top-aligned in the title row of the callout grid.
    /// </summary>
    private const double CalloutDotOffset = 4;
    /// <summary>
    /// Paired with BlockLineHeight stacking on the title, this fixes the first line at 16 units
    /// whatever the font's own metrics are, so the dot offset stays in step with it.
    /// </summary>
    private const double CalloutTitleLineHeight = 16;

    // The gesture card's status glyph size and the gap beside it.
    private const double GestureIconSize = 20;
    /// <summary>
    /// Width of the spacer column between the glyph column, which is GestureIconSize wide, and the
    /// text column.
    /// </summary>
    private const double GestureIconGap = 12;

    // The step row's number-to-content offset.
    private const double StepContentOffset = 1;

    // The media card's corner: the clip tracks the image's laid-out rect.
    private const double FigureImageCornerRadius = 8;

    // The table header's type set, stated once. Tracking is a fraction of size.
    private const double TableHeaderLineHeight = 16;
    /// <summary>
    /// Header text size is fixed here rather than taken from a resource; only the font family and
    /// brush are resource-bound.
    /// </summary>
    private const double TableHeaderFontSize = 11;
    /// <summary>
    /// Tracking is 11 * 0.12 = 1.32 units.
    /// </summary>
    private const double TableHeaderTrackingShare = 0.12;

    // The conditional block's help-icon size.
    private const double ConditionalIconSize = 14;

    // The status label's own spacing: the row's vertical gap and the band's
    // padding above its divider.
    private const double ConditionalLabelRowGap = 2;
    /// <summary>
    /// Bottom padding of the status band, between the label row and the band's one-unit divider.
    /// </summary>
    private const double ConditionalLabelPadding = 10;

    // The gesture control vocabulary: the device's control names.
    internal static readonly IReadOnlyList<string> GestureControlVocabulary =
    [
        "push-encoder-top-left",
        "push-encoder-top-center",
        "push-encoder-top-right",
        "funky-push-left",
        "funky-push-right",
        "funky-push",
        "shift-paddle-left",
        "shift-paddle-right",
        "shift-paddle",
        "clutch-paddle-left",
        "clutch-paddle-right",
        "rotary-left",
        "rotary-right",
        "funky-left-up",
        "funky-left-down",
        "funky-left-left",
        "funky-left-right",
        "funky-right-up",
        "funky-right-down",
        "funky-right-left",
        "funky-right-right",
    ];

    /// <summary>
    /// Re-read from the "SpaceL" resource on every access; it is 0 when Space finds no matching
    /// double.
    /// </summary>
    internal static double BlockGap { get { return Space("SpaceL"); } }

    /// <summary>
    /// Same lookup as BlockGap, for the smaller "SpaceS" step.
    /// </summary>
    internal static double CompactBlockGap { get { return Space("SpaceS"); } }

    /// <summary>
    /// Levels 1 and 2 both render as the article's H2. Levels past 4 use the H4 style but keep
    /// their own automation level, so level 5 looks like an H4 and is announced as Level5.
    /// </summary>
    internal static TextBlock CreateHeading(int level, bool isFirstBlock)
    {
        // Example: level 1 becomes 2, which selects ArticleH2TextStyle with SpaceXXL above and
        // SpaceM below.
        int documentLevel = level <= 2 ? 2 : level;
        (string styleKey, string topSpaceKey, string bottomSpaceKey) = documentLevel switch
        {
            2 => ("ArticleH2TextStyle", "SpaceXXL", "SpaceM"),
            3 => ("ArticleH3TextStyle", "SpaceXL", "SpaceS"),
            _ => ("ArticleH4TextStyle", "SpaceL", "SpaceS"),
        };

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, isFirstBlock ? 0 : Space(topSpaceKey), 0, Space(bottomSpaceKey)),
        };
        // A resource reference rather than a direct style assignment, so the heading picks up a
        // replaced dictionary entry without being rebuilt.
        text.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
        // Exposes the heading level to UI Automation so screen readers can navigate by heading.
        AutomationProperties.SetHeadingLevel(text, (AutomationHeadingLevel)documentLevel);
        return text;
    }

    /// <summary>
    /// Returns a wrapping paragraph with no text and BlockGap below it.
    /// </summary>
    internal static TextBlock CreateBodyText()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, BlockGap),
        };
        text.SetResourceReference(FrameworkElement.StyleProperty, "ArticleBodyTextStyle");
        return text;
    }

    /// <summary>
    /// Unlike body text, the caption gets no margin of its own, so its spacing comes from its style
    /// or its container.
    /// </summary>
    internal static TextBlock CreateCaption()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(FrameworkElement.StyleProperty, "ArticleCaptionTextStyle");
        return text;
    }

    /// <summary>
    /// Only direct TextBlock children are recolored; text inside nested panels keeps its color. The
    /// Foreground reference is a local value, so it wins over any foreground a TextBlock style
    /// sets.
    /// </summary>
    internal static Border CreateBlockQuote(Panel content)
    {
        // The quote is secondary prose: recolor the content's own text.
        foreach (TextBlock text in content.Children.OfType<TextBlock>())
        {
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        }

        Border quote = new() { Margin = new Thickness(0, 0, 0, BlockGap) };
        quote.Child = content;
        quote.SetResourceReference(FrameworkElement.StyleProperty, "ArticleQuoteStyle");
        return quote;
    }

    /// <summary>
    /// Wrapping is not set here, so how long lines behave depends on ArticleCodeTextStyle.
    /// </summary>
    internal static Border CreateCodeBlock(string code)
    {
        // Literal text, not styled runs: the renderer paints the code bytes
        // exactly and never reinterprets them.
        TextBlock text = new() { Text = code };
        text.SetResourceReference(FrameworkElement.StyleProperty, "ArticleCodeTextStyle");

        Border block = new() { Margin = new Thickness(0, 0, 0, BlockGap) };
        block.Child = text;
        block.SetResourceReference(FrameworkElement.StyleProperty, "ArticleCodeBlockStyle");
        return block;
    }

    /// <summary>
    /// The border has no child; the rule's look comes from ArticleRuleStyle. Its margin is an equal
    /// SpaceXL above and below.
    /// </summary>
    internal static Border CreateThematicBreak()
    {
        double spacing = Space("SpaceXL");
        Border rule = new() { Margin = new Thickness(0, spacing, 0, spacing) };
        rule.SetResourceReference(FrameworkElement.StyleProperty, "ArticleRuleStyle");
        return rule;
    }

    /// <summary>
    /// Lays out a 2-by-3 grid: dot in row 0, column 0, then a 10-unit spacer column, then title
    /// (row 0) and content (row 1) in the star column. The severity sets the chrome style, the dot
    /// style and the localized title.
    /// </summary>
    internal static Border CreateCallout(MarkdownCalloutSeverity severity, FrameworkElement content)
    {
        var titleText = SeverityTitle(severity);

        // Accent dot: an ellipse carrying a severity style, keyed by
        // severity like the chrome style.
        Ellipse dot = new()
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, CalloutDotOffset, 0, 0),
        };
        dot.SetResourceReference(FrameworkElement.StyleProperty, SeverityDotStyleKey(severity));

        TextBlock title = new()
        {
            Text = titleText,
            LineHeight = CalloutTitleLineHeight,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
        title.SetResourceReference(FrameworkElement.StyleProperty, "AtlasAlertTitleTextStyle");

        // SetCurrentValue replaces the content's existing margin: top becomes SpaceXS and the
        // bottom, including any BlockGap the content carried, becomes 0.
        content.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(0, Space("SpaceXS"), 0, 0));

        Grid body = new();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddToGrid(body, dot, 0, 0);
        AddToGrid(body, title, 0, 2);
        AddToGrid(body, content, 1, 2);

        // The alert chrome carries the severity style.
        Border callout = new()
        {
            Padding = new Thickness(14, 11, 14, 12),
            Margin = new Thickness(0, 0, 0, BlockGap),
            Child = body,
        };
        // Info and any severity without its own case fall back to the neutral chrome.
        callout.SetResourceReference(FrameworkElement.StyleProperty, SeverityStyleKey(severity));
        // Screen readers announce the callout by its localized severity title rather than by its
        // content.
        AutomationProperties.SetName(callout, titleText);
        return callout;
    }

    /// <summary>
    /// Control keys are turned into localized chip labels, and keys with no translation show as
    /// written. The grid holds the glyph at (0,0), the title at (0,2), the optional chip row at
    /// (1,2) and the content at (2,2).
    /// </summary>
    internal static Border CreateGestureCallout(
        string title,
        IReadOnlyList<string> controls,
        FrameworkElement content)
    {
        // The resolved names feed both the chips and the automation summary, so the two always
        // match.
        var chipNames = controls.Select(ResolveGestureControlName).ToList();

        // An inline status glyph: the gesture content is instruction,
        // not a call to action.
        var glyph = new SymbolIcon
        {
            Symbol = SymbolRegular.Info16,
            FontSize = GestureIconSize,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
        };
        // Foreground is bound through the icon's own dependency property, so the accent brush
        // follows the theme.
        glyph.SetResourceReference(IconElement.ForegroundProperty, "AccentTextBrush");

        TextBlock titleText = new() { Text = title };
        titleText.SetResourceReference(FrameworkElement.StyleProperty, "ArticleGestureTitleTextStyle");

        Grid body = new();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GestureIconSize) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GestureIconGap) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddToGrid(body, glyph, 0, 0);
        AddToGrid(body, titleText, 0, 2);

        // SpaceS is read once and reused for the chip row's top margin and each chip's right and
        // bottom margins.
        double G = Space("SpaceS");
        if (chipNames.Count > 0)
        {
            // Each chip already adds G below itself, so the panel subtracts G to make the total
            // gap SpaceM. Example: SpaceS 8 and SpaceM 12 give a panel bottom margin of 4 plus the
            // chip's 8, which is 12 under the last chip row.
            WrapPanel chips = new() { Margin = new Thickness(0, G, 0, Space("SpaceM") - G) };
            foreach (string chipName in chipNames)
            {
                TextBlock chipText = new() { Text = chipName };
                chipText.SetResourceReference(FrameworkElement.StyleProperty, "ArticleGestureChipTextStyle");
                Border chip = new() { Margin = new Thickness(0, 0, G, G) };
                chip.Child = chipText;
                chip.SetResourceReference(FrameworkElement.StyleProperty, "ArticleGestureChipStyle");
                chips.Children.Add(chip);
            }
            AddToGrid(body, chips, 1, 2);
        }
        else
        {
            // With no control list the content sits directly under the title.
            content.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(0, G, 0, 0));
        }

        // When chips are shown, the content's own margin is left as the caller set it.
        AddToGrid(body, content, 2, 2);

        Border card = new()
        {
            Margin = new Thickness(0, 0, 0, BlockGap),
            Child = body
        };
        card.SetResourceReference(FrameworkElement.StyleProperty, "ArticleGestureCardStyle");
        // The automation name lists the controls, because the chips themselves are not announced
        // as part of the card's name.
        AutomationProperties.SetName(card, BuildGestureSummary(title, chipNames));
        return card;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Each entry of GestureControlVocabulary has a case
    /// here, and any other key, such as "Rotary-Left", is returned unchanged.
    /// </summary>
    internal static string ResolveGestureControlName(string key) => key switch
    {
        "push-encoder-top-left" => Strings.GestureControl_PushEncoderTopLeft,
        "push-encoder-top-center" => Strings.GestureControl_PushEncoderTopCenter,
        "push-encoder-top-right" => Strings.GestureControl_PushEncoderTopRight,
        "funky-push-left" => Strings.GestureControl_FunkyPushLeft,
        "funky-push-right" => Strings.GestureControl_FunkyPushRight,
        "funky-push" => Strings.GestureControl_FunkyPush,
        "shift-paddle-left" => Strings.GestureControl_ShiftPaddleLeft,
        "shift-paddle-right" => Strings.GestureControl_ShiftPaddleRight,
        "shift-paddle" => Strings.GestureControl_ShiftPaddle,
        "clutch-paddle-left" => Strings.GestureControl_ClutchPaddleLeft,
        "clutch-paddle-right" => Strings.GestureControl_ClutchPaddleRight,
        "rotary-left" => Strings.GestureControl_RotaryLeft,
        "rotary-right" => Strings.GestureControl_RotaryRight,
        "funky-left-up" => Strings.GestureControl_FunkyLeftUp,
        "funky-left-down" => Strings.GestureControl_FunkyLeftDown,
        "funky-left-left" => Strings.GestureControl_FunkyLeftLeft,
        "funky-left-right" => Strings.GestureControl_FunkyLeftRight,
        "funky-right-up" => Strings.GestureControl_FunkyRightUp,
        "funky-right-down" => Strings.GestureControl_FunkyRightDown,
        "funky-right-left" => Strings.GestureControl_FunkyRightLeft,
        "funky-right-right" => Strings.GestureControl_FunkyRightRight,
        _ => key,
    };

    /// <summary>
    /// With no controls the name is the bare title. Otherwise the title and the joined names fill
    /// the localized Gesture_AutomationName template.
    /// </summary>
    private static string BuildGestureSummary(string title, IReadOnlyList<string> controlNames)
    {
        if (controlNames.Count == 0)
            return title;
        return
            string.Format(
                CultureInfo.CurrentCulture,
                Strings.Gesture_AutomationName,
                title,
                JoinControlNames(controlNames));
    }

    /// <summary>
    /// Callers pass at least one name, and BuildGestureSummary ensures this. Example with A, B, C
    /// in a culture whose list separator is ",": "A, B" and "C" go into Gesture_ControlListMany.
    /// With two names, Gesture_ControlListTwo is used instead.
    /// </summary>
    private static string JoinControlNames(IReadOnlyList<string> names)
        => names.Count switch
        {
            1 => names[0],
            2 => string.Format(CultureInfo.CurrentCulture, Strings.Gesture_ControlListTwo, names[0], names[1]),
            _ => string.Format(
                CultureInfo.CurrentCulture,
                Strings.Gesture_ControlListMany,
                string.Join(
                    $"{CultureInfo.CurrentCulture.TextInfo.ListSeparator} ",
                    names.Take(names.Count - 1)),
                names[^1]),
        };

    /// <summary>
    /// The header text takes the body style so it wraps and sizes like prose. The expander starts
    /// collapsed and gets the usual BlockGap below it.
    /// </summary>
    internal static CardExpander CreateExpander(string header, UIElement content)
    {
        // Card expander: a bordered card whose header row expands the body
        // below. Header text sizes in the Article dictionary roles.
        TextBlock title = new() { Text = header, TextWrapping = TextWrapping.Wrap };
        title.SetResourceReference(FrameworkElement.StyleProperty, "ArticleBodyTextStyle");

        CardExpander card = new() { Header = title, Content = content, IsExpanded = false };
        card.Margin = new Thickness(0, 0, 0, BlockGap);
        return card;
    }

    /// <summary>
    /// Three columns: a marker column sized by ArticleMarkerColumnWidth, a SpaceM gap, and the
    /// star-sized content.
    /// </summary>
    internal static Grid CreateStepRow(int number, FrameworkElement content, bool isLast)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(Space("ArticleMarkerColumnWidth")) });
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(Space("SpaceM")) });
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Only steps that are not last get a connector, so the line stops at the last marker.
        if (!isLast)
        {
            // The connector line down to the next step's marker.
            Border connector = new();
            connector.SetResourceReference(FrameworkElement.StyleProperty, "ArticleStepLineStyle");
            AddToGrid(row, connector, 0, 0);
        }

        // The marker is added after the connector, and a Grid draws later children above earlier
        // ones at equal ZIndex, so the marker covers the line.
        AddToGrid(row, CreateStepMarker(number), 0, 0);

        // Nudge content down so the first line's optical center meets the
        // step marker's.
        content.SetCurrentValue(
            FrameworkElement.MarginProperty,
            new Thickness(0, StepContentOffset, 0, isLast ? 0 : BlockGap));
        // The content's margin is replaced: top StepContentOffset, and bottom BlockGap except on
        // the last step, which gets 0.
        AddToGrid(row, content, 0, 2);
        return row;
    }

    /// <summary>
    /// A null number draws a bullet; otherwise the number text is shown exactly as given, with
    /// ListNumberGap to its right. Unlike the step row, the content's margin is left untouched.
    /// </summary>
    internal static Grid CreateListRow(string? number, UIElement content, bool isLast)
    {
        FrameworkElement marker;
        if (number is null)
        {
            Ellipse bullet = new();
            bullet.SetResourceReference(FrameworkElement.StyleProperty, "ArticleBulletStyle");
            marker = bullet;
        }
        else
        {
            TextBlock numberText = new()
            {
                Text = number,
                Margin = new Thickness(0, 0, ListNumberGap, 0),
            };
            numberText.SetResourceReference(
                FrameworkElement.StyleProperty,
                "ArticleListNumberTextStyle");
            marker = numberText;
        }

        // Rows are ListRowGap (4) apart, and the last row adds nothing below it, so the list's own
        // spacing decides what follows.
        var row = new Grid
        {
            Margin = new Thickness(0, 0, 0, isLast ? 0 : ListRowGap),
        };
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(Space("ArticleMarkerColumnWidth")) });
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddToGrid(row, marker, 0, 0);
        AddToGrid(row, content, 0, 1);
        return row;
    }

    /// <summary>
    /// Returns the fixed constant, not a resource lookup.
    /// </summary>
    internal static double ListGap() => ListRowGap;

    /// <summary>
    /// The header text is upper-cased with the current culture, so culture-specific casing rules
    /// apply. The cell has a fixed minimum height of 34.
    /// </summary>
    internal static Border CreateTableHeaderCell(string text, HorizontalAlignment alignment)
    {
        MicroLabel label = new()
        {
            Text = text.ToUpper(CultureInfo.CurrentCulture),
            FontSize = TableHeaderFontSize,
            FontWeight = FontWeights.Medium,
            Tracking = TableHeaderFontSize * TableHeaderTrackingShare,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Family and foreground stay resource-bound while size, weight and tracking are fixed
        // above.
        label.SetResourceReference(MicroLabel.FontFamilyProperty, "DataFontFamily");
        label.SetResourceReference(MicroLabel.ForegroundProperty, "TextFillColorSecondaryBrush");

        Border cell = new() { MinHeight = 34 };
        cell.Child = label;
        cell.SetResourceReference(FrameworkElement.StyleProperty, "ArticleTableHeaderCellStyle");
        return cell;
    }

    internal static Border CreateTableBodyCell(UIElement content)
    {
        Border cell = new();
        cell.Child = content;
        cell.SetResourceReference(FrameworkElement.StyleProperty, "ArticleTableBodyCellStyle");
        return cell;
    }

    /// <summary>
    /// Binds the panel's divider brush, then wraps it in a framed border with BlockGap below.
    /// </summary>
    internal static Border CreateTableSurface(ArticleTablePanel table)
    {
        table.SetResourceReference(ArticleTablePanel.DividerBrushProperty, "HairlineOverlayBrush");

        Border surface = new() { Margin = new Thickness(0, 0, 0, BlockGap) };
        // A table that sizes to its content is left-aligned so the frame hugs it; otherwise the
        // frame fills the available width.
        surface.HorizontalAlignment = table.SizesToContent
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Stretch;
        surface.Child = table;
        surface.SetResourceReference(FrameworkElement.StyleProperty, "ArticleTableFrameStyle");
        return surface;
    }

    /// <summary>
    /// Uniform with DownOnly keeps the aspect ratio and only ever shrinks the image to fit, never
    /// enlarging it past its natural size.
    /// </summary>
    internal static Image CreateImage(ImageSource source, string alternateText)
    {
        Image image = new()
        {
            Source = source,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, BlockGap),
        };
        // The alternate text becomes the automation name read for the image.
        AutomationProperties.SetName(image, alternateText);
        return image;
    }

    /// <summary>
    /// Expects an image from CreateImage. The bottom BlockGap that CreateImage set is cleared so
    /// the frame hugs the image.
    /// </summary>
    internal static Border CreateFigureFrame(Image image)
    {
        // The clip tracks the image's laid-out rect, so the frame reads as
        // the image's own rounded corners.
        image.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(0));
        // The clip is rebuilt with radius 8 on every size change. Until the first layout the image
        // has no clip.
        image.SizeChanged += (_, args) =>
            image.SetCurrentValue(
                UIElement.ClipProperty,
                new RectangleGeometry(new Rect(args.NewSize), FigureImageCornerRadius, FigureImageCornerRadius));

        Border frame = new()
        {
            Child = image,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        frame.SetResourceReference(FrameworkElement.StyleProperty, "ArticleFigureFrameStyle");
        return frame;
    }

    /// <summary>
    /// The number is formatted with the current culture.
    /// </summary>
    internal static Border CreateStepMarker(int number)
    {
        TextBlock label = new() { Text = number.ToString(CultureInfo.CurrentCulture) };
        label.SetResourceReference(FrameworkElement.StyleProperty, "ArticleStepNumberTextStyle");

        Border marker = new();
        marker.Child = label;
        marker.SetResourceReference(FrameworkElement.StyleProperty, "ArticleStepMarkerStyle");
        return marker;
    }

    /// <summary>
    /// Primary and Danger get their own styles; Secondary and any other value use the secondary
    /// style.
    /// </summary>
    internal static Button CreateActionButton(MarkdownAction action, ICommand command)
    {
        Button button = new()
        {
            Content = action.Label,
            Command = command,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, BlockGap),
        };
        button.SetResourceReference(
            FrameworkElement.StyleProperty,
            action.Style switch
            {
                MarkdownActionStyle.Primary => "AtlasButtonPrimaryStyle",
                MarkdownActionStyle.Danger => "AtlasButtonDangerStyle",
                _ => "AtlasButtonSecondaryStyle",
            });
        return button;
    }

    /// <summary>
    /// The outer style covers all three runs, including the thin spaces, while the mono style
    /// reaches only the code run.
    /// </summary>
    internal static Span CreateInlineCode(string text)
    {
        // Thin spaces flank the mono run so it carries its own padding.
        var mono = new Run(text);
        mono.SetResourceReference(FrameworkContentElement.StyleProperty, "ArticleInlineCodeTextStyle");

        Span span = new();
        span.Inlines.Add(new Run(ThinSpace));
        span.Inlines.Add(mono);
        span.Inlines.Add(new Run(ThinSpace));
        span.SetResourceReference(FrameworkContentElement.StyleProperty, "ArticleInlineCodeStyle");
        return span;
    }

    /// <summary>
    /// One run wrapped in a span, so the highlight style can be bound on the span as a whole.
    /// </summary>
    internal static Span CreateHighlight(string text)
    {
        Span span = new(new Run(text));
        span.SetResourceReference(FrameworkContentElement.StyleProperty, "ArticleHighlightStyle");
        return span;
    }

    /// <summary>
    /// The key cap is a Border, which needs an InlineUIContainer to sit in a text flow.
    /// </summary>
    internal static InlineUIContainer CreateKeyboardKey(string key)
    {
        TextBlock label = new() { Text = key };
        label.SetResourceReference(FrameworkElement.StyleProperty, "ArticleKeyCapTextStyle");

        Border keyCap = new();
        keyCap.Child = label;
        keyCap.SetResourceReference(FrameworkElement.StyleProperty, "ArticleKeyCapStyle");

        InlineUIContainer container = new(keyCap);
        // Centers the cap vertically on the text line instead of resting its bottom on the
        // baseline.
        container.BaselineAlignment = BaselineAlignment.Center;
        return container;
    }

    /// <summary>
    /// The status picks the glyph, stroke and outer border brushes. Any status other than Applies,
    /// NeedsFirmware and NotCovered uses the wheel glyph with neutral brushes.
    /// </summary>
    internal static Border CreateConditionalBlock(
        string coverage,
        ConditionalBlockStatus status,
        string statusText,
        FrameworkElement content)
    {
        var (glyphKey, strokeKey, borderKey) = status switch
        {
            ConditionalBlockStatus.Applies => (
                "ContextualHelpCheckGeometry",
                "SystemFillColorSuccessBrush",
                "AtlasSuccessBorderBrush"),
            ConditionalBlockStatus.NeedsFirmware => (
                "ContextualHelpFirmwareGeometry",
                "SystemFillColorCautionBrush",
                "AtlasWarningAlertBorderBrush"),
            ConditionalBlockStatus.NotCovered => (
                "ContextualHelpSlashGeometry",
                "TextFillColorSecondaryBrush",
                "HairlineOverlayBrush"),
            _ => (
                "ContextualHelpWheelGeometry",
                "TextFillColorSecondaryBrush",
                "HairlineOverlayBrush"),
        };

        double labelGap = Space("SpaceS");

        ContextualHelpIcon glyph = new()
        {
            Width = ConditionalIconSize,
            Height = ConditionalIconSize,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.SetResourceReference(ContextualHelpIcon.GlyphProperty, glyphKey);
        glyph.SetResourceReference(ContextualHelpIcon.StrokeProperty, strokeKey);

        // The status label: icon, optional scope word, the coverage value
        // and the status text, wrapping as one row.
        WrapPanel label = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, -ConditionalLabelRowGap, 0, -ConditionalLabelRowGap),
        };
        label.Children.Add(WithLabelSpacing(glyph, labelGap));
        // The scope word is shown only when status is the enum's zero value.
        if (status == default)
        {
            label.Children.Add(WithLabelSpacing(ConditionalLabelText(SupportStrings.ContextualHelp_Block_For, false), labelGap));
        }
        label.Children.Add(WithLabelSpacing(ConditionalLabelText(coverage, true), labelGap));
        // An empty status text is left out. When present it is the last child, so it gets no right
        // spacing.
        if (statusText.Length > 0)
        {
            label.Children.Add(WithLabelSpacing(ConditionalLabelText(statusText, false), 0));
        }

        // The status band: a divider stroke under the label.
        Border band = new()
        {
            Child = label,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, ConditionalLabelPadding),
            Margin = new Thickness(0, 0, 0, Space("SpaceM")),
        };
        band.SetResourceReference(Border.BorderBrushProperty, "SeparatorOverlayBrush");

        Border block = new() { Margin = new Thickness(0, 0, 0, BlockGap) };
        // The status band comes first, then the caller's content.
        block.Child = new StackPanel { Children = { band, content } };
        block.SetResourceReference(FrameworkElement.StyleProperty, "ArticleConditionalBlockStyle");
        // Set after the style reference: a local brush reference wins over a border brush the
        // style sets, so the status border color applies.
        block.SetResourceReference(Border.BorderBrushProperty, borderKey);
        // Example: coverage "X" and status "Y" give the name "X. Y"; with an empty status the name
        // is just "X".
        AutomationProperties.SetName(block, statusText.Length > 0 ? coverage + ". " + statusText : coverage);
        return block;
    }

    /// <summary>
    /// Returns 0 when there is no current Application, when the key is missing, or when the
    /// resource is not a double. The value is copied at call time and does not track later resource
    /// changes.
    /// </summary>
    internal static double Space(string key)
    {
        return Application.Current?.TryFindResource(key) is double value
            ? value
            : 0;
    }

    /// <summary>
    /// Coverage text and status or scope text differ only in which style they take.
    /// </summary>
    private static TextBlock ConditionalLabelText(string text, bool isCoverage)
    {
        TextBlock label = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetResourceReference(
            FrameworkElement.StyleProperty,
            isCoverage ? "ArticleConditionalCoverageTextStyle" : "ArticleConditionalStatusTextStyle");
        return label;
    }

    /// <summary>
    /// Overwrites the element's margin with 2 above and below and the given gap after it. Returns
    /// the same element, so it can be used inline in Children.Add.
    /// </summary>
    private static FrameworkElement WithLabelSpacing(FrameworkElement element, double after)
    {
        element.SetCurrentValue(
            FrameworkElement.MarginProperty,
            new Thickness(0, ConditionalLabelRowGap, after, ConditionalLabelRowGap));
        return element;
    }

    /// <summary>
    /// Sets row and column before adding, and children draw in the order they are added.
    /// </summary>
    private static void AddToGrid(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    // Severity-keyed alert chrome styles.
    private static string SeverityStyleKey(MarkdownCalloutSeverity severity)
        => severity switch
        {
            MarkdownCalloutSeverity.Tip => "AtlasAlertSuccessStyle",
            MarkdownCalloutSeverity.Warning => "AtlasAlertWarningStyle",
            MarkdownCalloutSeverity.Danger => "AtlasAlertErrorStyle",
            _ => "AtlasAlertNeutralStyle",
        };

    // The paired dot is the same hue as the chrome.
    private static string SeverityDotStyleKey(MarkdownCalloutSeverity severity)
        => severity switch
        {
            MarkdownCalloutSeverity.Tip => "AtlasAlertSuccessDotStyle",
            MarkdownCalloutSeverity.Warning => "AtlasAlertWarningDotStyle",
            MarkdownCalloutSeverity.Danger => "AtlasAlertErrorDotStyle",
            _ => "AtlasToastVioletDotStyle",
        };

    // Severity-keyed localized title.
    private static string SeverityTitle(MarkdownCalloutSeverity severity)
        => severity switch
        {
            MarkdownCalloutSeverity.Tip => Strings.Callout_Tip_Title,
            MarkdownCalloutSeverity.Warning => Strings.Callout_Warning_Title,
            MarkdownCalloutSeverity.Danger => Strings.Callout_Danger_Title,
            _ => Strings.Callout_Info_Title,
        };
}
