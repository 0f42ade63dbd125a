/*
 * Turns markdown text into a list of live WPF elements. Render parses the text with
 * MarkdownPipelineFactory, drops a leading level-one heading, and walks the block tree.
 * RenderBlock sends each block to a renderer by its type, RenderContainer handles the named custom
 * containers, and RenderInlines builds the text runs inside each block. SetBlockGap and
 * CollapseGaps then adjust margins so neighbouring elements share one gap and the outer edges
 * carry none. The MarkdownRenderContext supplies the device, host, image resolver and online
 * features and is passed down unchanged. Besides Render, every member is static and the only
 * fields are constants, so the singleton instance holds no state between calls.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Extensions.Yaml;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using SimOs.Core.Content.ContextualHelp;
using SimOs.Core.Content.Markdown.Extensions;
using SimOs.Resources.Strings;
using Block = Markdig.Syntax.Block;
using Table = Markdig.Extensions.Tables.Table;
using TableCell = Markdig.Extensions.Tables.TableCell;
using TableRow = Markdig.Extensions.Tables.TableRow;

namespace SimOs.Core.Content.Markdown;

/// <summary>Renders Markdig's token tree into live WPF elements using the Wpf.Ui theme.</summary>
[ServiceRegistration(
    Lifetime.Singleton,
    ServiceType = typeof(IMarkdownRenderer)
)]
public sealed partial class WpfMarkdownRenderer : IMarkdownRenderer
{
    /// <summary>
    /// Links whose URL starts with this prefix, compared case-insensitively, go to the host's
    /// Navigate after {deviceId} substitution instead of being opened as external addresses.
    /// </summary>
    private const string NavigateScheme = ":navigate:";
    /// <summary>
    /// For in-page links, the text after the prefix is passed through MarkdownHeadingAnchor.Create,
    /// the same function that sets heading automation IDs, so both sides of the match are
    /// normalised alike.
    /// </summary>
    private const string AnchorPrefix = "#";
    /// <summary>
    /// Replaced case-insensitively with the escaped device id, or with nothing when there is no
    /// device.
    /// </summary>
    private const string DeviceIdPlaceholder = "{deviceId}";
    /// <summary>
    /// Field keys are read from "key: value" lines in an action container, and ReadFields matches
    /// them without regard to case.
    /// </summary>
    private const string CommandField = "command";
    private const string StyleField = "style";
    private const string ConfirmField = "confirm";

    /// <summary>
    /// Blank or null markdown returns an empty list before any parsing, and a null context falls
    /// back to MarkdownRenderContext.Empty. The outer CollapseGaps zeroes the first element's top
    /// margin and the last element's bottom margin. No SetBlockGap runs at this level, so top-level
    /// blocks keep the factory's default gap.
    /// </summary>
    public IReadOnlyList<UIElement> Render(string? markdown, MarkdownRenderContext context)
    {
        var renderContext = context ?? MarkdownRenderContext.Empty;
        if (string.IsNullOrWhiteSpace(markdown))
            return [];

        var document = MarkdownPipelineFactory.Parse(markdown);
        RemoveLeadingLevelOneHeading(document);
        return CollapseGaps(RenderBlocks(document, renderContext));
    }

    /// <summary>
    /// Only the first block that is not front matter is checked. If it is a level-one heading it is
    /// removed, and in either case the method returns. Returning straight after Remove keeps the
    /// enumeration from continuing over a changed collection. Example: [front matter, H1,
    /// paragraph] becomes [front matter, paragraph], while [paragraph, H1] is left as it is.
    /// </summary>
    private static void RemoveLeadingLevelOneHeading(MarkdownDocument document)
    {
        foreach (var block in document)
        {
            if (block is YamlFrontMatterBlock)
                continue;

            if (block is HeadingBlock { Level: 1 })
                document.Remove(block);

            return;
        }
    }

    /// <summary>
    /// The index passed on is the block's position in the container. It counts every block,
    /// including front matter and blocks that produce nothing, and only headings use it, to detect
    /// the first block. A block can add zero, one or several elements (online and unknown
    /// containers add their children inline), so the result length need not match the block count.
    /// </summary>
    private static List<UIElement> RenderBlocks(
        ContainerBlock container,
        MarkdownRenderContext context
    )
    {
        var elements = new List<UIElement>();
        var index = 0;
        foreach (var block in container)
            RenderBlock(block, index++, context, elements);
        return elements;
    }

    /// <summary>
    /// Nested content such as quotes, callouts, list items and table cells is rendered into its own
    /// StackPanel, using the gap the caller passes.
    /// </summary>
    private static StackPanel RenderPanel(
        ContainerBlock container,
        MarkdownRenderContext context,
        double blockGap
    ) => FinishPanel(RenderBlocks(container, context), blockGap);

    /// <summary>
    /// SetBlockGap runs first so it sees the factory's original bottom margins. CollapseGaps then
    /// merges those adjusted values with each next element's top margin and zeroes the panel's
    /// outer edges.
    /// </summary>
    private static StackPanel FinishPanel(List<UIElement> elements, double blockGap)
    {
        var panel = new StackPanel();
        foreach (var element in CollapseGaps(SetBlockGap(elements, blockGap)))
            panel.Children.Add(element);
        return panel;
    }

    /// <summary>
    /// Only elements whose bottom margin exactly equals the default BlockGap are changed, so custom
    /// margins survive. If blockGap equals the default, nothing changes. Example: with a default of
    /// 16 and blockGap 8, a paragraph with bottom 16 becomes 8 while a caption with bottom 4 stays
    /// 4. Thickness is a struct, so each margin is copied, edited and assigned back. The same list
    /// is returned, changed in place.
    /// </summary>
    private static List<UIElement> SetBlockGap(List<UIElement> elements, double blockGap)
    {
        var defaultGap = WpfElementFactory.BlockGap;
        foreach (var element in elements.OfType<FrameworkElement>())
        {
            var margin = element.Margin;
            if (margin.Bottom != defaultGap || blockGap == defaultGap)
                continue;

            margin.Bottom = blockGap;
            element.Margin = margin;
        }
        return elements;
    }

    /// <summary>
    /// StackPanel adds one element's bottom margin to the next one's top margin. Reducing the
    /// previous bottom by the current top, with a floor of zero, makes the visible gap max(bottom,
    /// top) instead of their sum. Example: bottom 16 and top 4 become 12 + 4 = 16, and bottom 12
    /// and top 20 become 0 + 20 = 20. Pairs that include a non-FrameworkElement are skipped, and an
    /// empty list passes through unchanged.
    /// </summary>
    private static List<UIElement> CollapseGaps(List<UIElement> elements)
    {
        if (elements.Count > 0 && elements[0] is FrameworkElement first)
        {
            var margin = first.Margin;
            margin.Top = 0;
            first.Margin = margin;
        }

        for (var index = 1; index < elements.Count; index++)
        {
            if (
                elements[index - 1] is not FrameworkElement previous
                || elements[index] is not FrameworkElement current
            )
                continue;

            var margin = previous.Margin;
            margin.Bottom = Math.Max(0, previous.Margin.Bottom - current.Margin.Top);
            previous.Margin = margin;
        }

        if (elements.Count > 0 && elements[^1] is FrameworkElement last)
        {
            var margin = last.Margin;
            margin.Bottom = 0;
            last.Margin = margin;
        }

        return elements;
    }

    /// <summary>
    /// Dispatches on the concrete block type. Markdig's fenced code blocks derive from CodeBlock,
    /// so they take the code path too. Front matter is matched only so it can be skipped, and any
    /// block type not listed adds nothing to the output.
    /// </summary>
    private static void RenderBlock(
        Block block,
        int index,
        MarkdownRenderContext context,
        List<UIElement> output
    )
    {
        switch (block)
        {
            case YamlFrontMatterBlock:
                break;
            case HeadingBlock heading:
                // The heading is told whether it is the container's first block, which the factory
                // uses to choose its styling.
                output.Add(RenderHeading(heading, index == 0, context));
                break;
            case ParagraphBlock paragraph:
                output.Add(RenderParagraph(paragraph, context));
                break;
            case ListBlock list:
                output.Add(RenderList(list, context));
                break;
            case QuoteBlock quote:
                output.Add(
                    WpfElementFactory.CreateBlockQuote(
                        RenderPanel(quote, context, WpfElementFactory.CompactBlockGap)
                    )
                );
                break;
            case ThematicBreakBlock:
                output.Add(WpfElementFactory.CreateThematicBreak());
                break;
            case CodeBlock code:
                output.Add(WpfElementFactory.CreateCodeBlock(ReadCodeText(code)));
                break;
            case Table table:
                output.Add(RenderTable(table, context));
                break;
            case MarkdownContainerBlock container:
                RenderContainer(container, context, output);
                break;
        }
    }

    /// <summary>
    /// The heading's plain text becomes its automation id through MarkdownHeadingAnchor.Create.
    /// ScrollToHeading later searches the visual tree for that id, so an anchor link and its
    /// heading must pass through the same function. A heading with no inline content gets the id
    /// created from an empty string.
    /// </summary>
    private static TextBlock RenderHeading(
        HeadingBlock heading,
        bool isFirstBlock,
        MarkdownRenderContext context
    )
    {
        var text = WpfElementFactory.CreateHeading(heading.Level, isFirstBlock);
        RenderInlines(heading.Inline, text.Inlines, context);
        AutomationProperties.SetAutomationId(
            text,
            MarkdownHeadingAnchor.Create(
                heading.Inline is { } headingInline ? ReadPlainText(headingInline) : string.Empty
            )
        );
        return text;
    }

    /// <summary>
    /// A paragraph made of a single image renders as a block-level image or fallback caption
    /// instead of a text block.
    /// </summary>
    private static UIElement RenderParagraph(ParagraphBlock paragraph, MarkdownRenderContext context)
    {
        if (TryGetStandaloneImage(paragraph) is { } image)
            return RenderImage(image, context);

        var text = WpfElementFactory.CreateBodyText();
        RenderInlines(paragraph.Inline, text.Inlines, context);
        return text;
    }

    /// <summary>
    /// Ordered lists start at the parsed OrderedStart and count up by one per item, each marker
    /// followed by the list's delimiter. Example: start "3" with '.' gives "3.", "4.", "5.".
    /// Unordered lists pass a null marker. Only ListItemBlock children become rows, and the last
    /// row is flagged for the factory.
    /// </summary>
    private static UIElement RenderList(ListBlock list, MarkdownRenderContext context)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, WpfElementFactory.BlockGap) };
        var number = ParseOrderedStart(list);
        var items = list.OfType<ListItemBlock>().ToList();
        for (var row = 0; row < items.Count; row++)
        {
            var marker = list.IsOrdered ? $"{number++}{list.OrderedDelimiter}" : null;
            var content = RenderPanel(items[row], context, WpfElementFactory.ListGap());
            panel.Children.Add(
                WpfElementFactory.CreateListRow(marker, content, row == items.Count - 1)
            );
        }

        return panel;
    }

    private static UIElement RenderTable(Table table, MarkdownRenderContext context)
    {
        var rows = table.OfType<TableRow>().ToList();
        // The column count is the widest row, where each cell counts its span but never less than
        // 1. It is also at least 1 when there are no rows. Example: rows with spans [1, 2] and [1,
        // 1, 1] both give 3.
        var columnCount = Math.Max(
            1,
            rows.Select(row => row.OfType<TableCell>().Sum(cell => Math.Max(1, cell.ColumnSpan)))
                .DefaultIfEmpty(1)
                .Max()
        );
        // A header row only counts when at least one of its cells has non-empty text. An all-blank
        // header is not rendered, and the table is then laid out as label/value rows.
        var header = rows.FirstOrDefault(row => row.IsHeader);
        var hasHeaderCells =
            header is not null
            && header.OfType<TableCell>().Any(cell => ReadCellText(cell).Length > 0);
        var body = rows.Where(row => !row.IsHeader).ToList();
        // A column is numeric only if there is at least one body row and every body row has a cell
        // covering that column whose trimmed text matches NumericCellPattern. A single empty or
        // missing cell makes the whole column non-numeric.
        var numeric = Enumerable
            .Range(0, columnCount)
            .Select(column =>
                body.Count > 0
                && body.All(row =>
                {
                    var cell = CellAt(row, column);
                    return cell is not null && NumericCellPattern().IsMatch(ReadCellText(cell));
                })
            )
            .ToArray();
        // Without visible headers, a table of two or more columns is treated as field/value pairs:
        // the first column gets the label style and a minimum width.
        var firstColumnIsLabel = !hasHeaderCells && columnCount >= 2;
        var labelColumnMinWidth = firstColumnIsLabel
            ? WpfElementFactory.Space("FieldLabelColumnMinWidth")
            : 0;
        var panel = new ArticleTablePanel();
        panel.Configure(
            body.Count + (hasHeaderCells ? 1 : 0),
            hasHeaderCells,
            numeric,
            labelColumnMinWidth,
            WpfElementFactory.Space("ArticleTableColumnMaxShare"),
            WpfElementFactory.Space("ArticleTableColumnMinWidth")
        );
        var renderedRow = 0;
        // Header cells go in grid row 0 as plain text from ReadCellText, so any inline formatting
        // in them is flattened.
        if (hasHeaderCells && header is not null)
        {
            foreach (var (cell, column, span) in Cells(header, columnCount))
                Place(
                    panel,
                    WpfElementFactory.CreateTableHeaderCell(
                        ReadCellText(cell),
                        ColumnAlignment(table, column, numeric)
                    ),
                    renderedRow,
                    column,
                    span
                );
            renderedRow++;
        }

        // Body cells are rendered as full blocks, so links and emphasis survive, starting below
        // the header row if one is shown.
        foreach (var row in body)
        {
            foreach (var (cell, column, span) in Cells(row, columnCount))
            {
                var rendered = RenderTableCell(
                    cell,
                    context,
                    numeric[column],
                    firstColumnIsLabel && column == 0,
                    ColumnAlignment(table, column, numeric)
                );
                Place(
                    panel,
                    WpfElementFactory.CreateTableBodyCell(rendered),
                    renderedRow,
                    column,
                    span
                );
            }
            renderedRow++;
        }

        return WpfElementFactory.CreateTableSurface(panel);
    }

    /// <summary>
    /// Walks a row's cells while tracking the current column. A cell's ColumnIndex of 0 or more
    /// overrides the running position, and each span is clamped to between 1 and the columns
    /// remaining. The break before the clamp keeps the upper bound at 1 or more, which Math.Clamp
    /// requires. Example: with 3 columns and spans 1 and 5, this yields (first, 0, 1) and (second,
    /// 1, 2).
    /// </summary>
    private static IEnumerable<(TableCell Cell, int Column, int Span)> Cells(
        TableRow row,
        int columnCount
    )
    {
        var column = 0;
        foreach (var cell in row.OfType<TableCell>())
        {
            if (cell.ColumnIndex >= 0)
                column = cell.ColumnIndex;
            if (column >= columnCount)
                break;

            var span = Math.Clamp(cell.ColumnSpan, 1, columnCount - column);
            yield return (cell, column, span);
            column += span;
        }
    }

    /// <summary>
    /// Passing int.MaxValue disables truncation so any cell can be found, and the first cell whose
    /// span covers the column is returned. Example: with spans 2 and 1, column 1 resolves to the
    /// first cell.
    /// </summary>
    private static TableCell? CellAt(TableRow row, int column)
    {
        foreach (var (cell, start, span) in Cells(row, int.MaxValue))
        {
            if (column >= start && column < start + span)
                return cell;
        }

        return null;
    }

    /// <summary>
    /// Records the cell's position and span with Grid's attached properties before adding it to the
    /// panel.
    /// </summary>
    private static void Place(
        ArticleTablePanel panel,
        UIElement element,
        int row,
        int column,
        int span
    )
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, span);
        panel.Children.Add(element);
    }

    /// <summary>
    /// Only TextBlocks that are direct children of the cell's panel are restyled. The numeric style
    /// takes precedence over the label style. Alignment is set only for centre and right, so
    /// left-aligned cells keep the style's default.
    /// </summary>
    private static UIElement RenderTableCell(
        TableCell cell,
        MarkdownRenderContext context,
        bool isNumeric,
        bool isLabel,
        HorizontalAlignment alignment
    )
    {
        var panel = RenderPanel(cell, context, WpfElementFactory.CompactBlockGap);
        foreach (var text in panel.Children.OfType<TextBlock>())
        {
            if (isNumeric)
                text.SetResourceReference(FrameworkElement.StyleProperty, "ArticleTableNumericTextStyle");
            else if (isLabel)
                text.SetResourceReference(FrameworkElement.StyleProperty, "ArticleTableLabelTextStyle");

            if (alignment == HorizontalAlignment.Center)
                text.TextAlignment = TextAlignment.Center;
            else if (alignment == HorizontalAlignment.Right)
                text.TextAlignment = TextAlignment.Right;
        }

        return panel;
    }

    /// <summary>
    /// Explicit centre or right alignment from the markdown wins. Left, unspecified, or a column
    /// outside ColumnDefinitions falls to the default branch, which right-aligns numeric columns
    /// and left-aligns the rest. This means a numeric column marked left is still right-aligned.
    /// </summary>
    private static HorizontalAlignment ColumnAlignment(
        Table table,
        int columnIndex,
        bool[] numeric
    )
    {
        var alignment = columnIndex < 0 || columnIndex >= table.ColumnDefinitions.Count
            ? null as TableColumnAlign?
            : table.ColumnDefinitions[columnIndex].Alignment;
        return alignment switch
        {
            TableColumnAlign.Center => HorizontalAlignment.Center,
            TableColumnAlign.Right => HorizontalAlignment.Right,
            _ => columnIndex < numeric.Length && numeric[columnIndex]
                ? HorizontalAlignment.Right
                : HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// Collects the plain text of every leaf block in the cell, without a separator, and trims the
    /// result. It is used for header detection, the numeric test and header labels.
    /// </summary>
    private static string ReadCellText(TableCell cell)
    {
        var builder = new StringBuilder();
        foreach (var leaf in cell.OfType<LeafBlock>().Where(leaf => leaf.Inline is not null))
            builder.Append(ReadPlainText(leaf.Inline!));
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Chooses by container name, matched case-sensitively. "online" adds its children inline only
    /// when ContentOnlineGate allows them. "else" renders nothing here because RenderConditional
    /// renders it as its parent's alternate branch. Any unknown name adds its children inline with
    /// no wrapper.
    /// </summary>
    private static void RenderContainer(
        MarkdownContainerBlock container,
        MarkdownRenderContext context,
        List<UIElement> output
    )
    {
        switch (container.Name)
        {
            case "tip":
            case "info":
            case "warning":
            case "danger":
                output.Add(
                    WpfElementFactory.CreateCallout(
                        ReadSeverity(container.Name),
                        RenderPanel(container, context, WpfElementFactory.CompactBlockGap)
                    )
                );
                break;
            case "action":
                output.Add(RenderAction(container, context));
                break;
            case "if-device":
            case "if-capability":
            case "if-connected":
                RenderConditional(container, context, output);
                break;
            case "online":
                if (ContentOnlineGate.IsOn(container.Argument, context.OnlineFeatures))
                    output.AddRange(RenderBlocks(container, context));
                break;
            case "details":
                output.Add(
                    WpfElementFactory.CreateExpander(
                        container.Argument ?? string.Empty,
                        RenderPanel(container, context, WpfElementFactory.CompactBlockGap)
                    )
                );
                break;
            case "steps":
                output.Add(RenderSteps(container, context));
                break;
            case "figure":
                output.Add(RenderFigure(container, context));
                break;
            case "gesture":
                output.Add(RenderGesture(container, context));
                break;
            case "led-row":
                output.Add(RenderLedRow(container));
                break;
            case "led-bar":
                output.Add(RenderLedBar(container));
                break;
            case "else":
                break;
            default:
                output.AddRange(RenderBlocks(container, context));
                break;
        }
    }

    /// <summary>
    /// Emits the main conditional block from the container's content without its else branch. When
    /// an else branch exists, it emits a second block for the other wheels with the opposite status
    /// and no firmware version in its text.
    /// </summary>
    private static void RenderConditional(
        MarkdownContainerBlock container,
        MarkdownRenderContext context,
        List<UIElement> output
    )
    {
        var elseBranch = FindElseBranch(container);
        var device = context.Device;
        var status = ReadConditionalStatus(container, device, out var minimumFirmware);
        var deviceName = device is null ? string.Empty : DeviceName(device);
        output.Add(
            WpfElementFactory.CreateConditionalBlock(
                ConditionalCoverage(container),
                status,
                ConditionalStatusText(status, deviceName, minimumFirmware),
                FinishPanel(
                    RenderConditionalBranch(container, elseBranch, context),
                    WpfElementFactory.CompactBlockGap
                )
            )
        );

        if (elseBranch is null)
            return;

        // Applies maps to NotCovered and Neutral stays Neutral, while NotCovered and NeedsFirmware
        // both map to Applies for the other wheels.
        var otherStatus = status switch
        {
            ConditionalBlockStatus.Neutral => ConditionalBlockStatus.Neutral,
            ConditionalBlockStatus.Applies => ConditionalBlockStatus.NotCovered,
            _ => ConditionalBlockStatus.Applies,
        };
        output.Add(
            WpfElementFactory.CreateConditionalBlock(
                SupportStrings.ContextualHelp_Block_OtherWheels,
                otherStatus,
                ConditionalStatusText(otherStatus, deviceName, minimumFirmware: null),
                FinishPanel(
                    RenderConditionalBranch(elseBranch, null, context),
                    WpfElementFactory.CompactBlockGap
                )
            )
        );
    }

    /// <summary>
    /// The excluded branch is skipped by reference, and the index counts only rendered blocks, so
    /// the first rendered block still counts as first.
    /// </summary>
    private static List<UIElement> RenderConditionalBranch(
        MarkdownContainerBlock branch,
        MarkdownContainerBlock? excluded,
        MarkdownRenderContext context
    )
    {
        var elements = new List<UIElement>();
        var index = 0;
        foreach (var block in branch)
        {
            if (!ReferenceEquals(block, excluded))
                RenderBlock(block, index++, context, elements);
        }

        return elements;
    }

    /// <summary>
    /// With no device the status is Neutral. if-device matches any comma-separated name against
    /// WheelType without regard to case; for example, "a, B" with WheelType "b" gives Applies. A
    /// blank argument gives NotCovered.
    /// </summary>
    private static ConditionalBlockStatus ReadConditionalStatus(
        MarkdownContainerBlock container,
        IMarkdownDeviceContext? device,
        out string? minimumFirmware
    )
    {
        minimumFirmware = null;
        if (device is null)
            return ConditionalBlockStatus.Neutral;

        switch (container.Name)
        {
            case "if-connected":
                return device.IsConnected
                    ? ConditionalBlockStatus.Applies
                    : ConditionalBlockStatus.NotCovered;
            case "if-device":
                return SplitArgument(container.Argument)
                        .Any(name => string.Equals(name, device.WheelType, StringComparison.OrdinalIgnoreCase))
                    ? ConditionalBlockStatus.Applies
                    : ConditionalBlockStatus.NotCovered;
        }

        // Reached only for if-capability, because RenderConditional is called only for the three
        // conditional names. Any capability the device has gives Applies. Otherwise the first
        // feature, in argument order, that needs newer firmware gives NeedsFirmware along with
        // that version.
        var features = SplitArgument(container.Argument).ToList();
        if (features.Any(device.HasCapability))
            return ConditionalBlockStatus.Applies;
        foreach (var feature in features)
        {
            if (device.NeedsFirmwareFor(feature, out minimumFirmware))
                return ConditionalBlockStatus.NeedsFirmware;
        }

        return ConditionalBlockStatus.NotCovered;
    }

    /// <summary>
    /// Builds the "covers" label. Wheel ids are mapped through ContextualHelpDevice.WheelName with
    /// duplicates removed, so two ids with the same display name appear once. Feature ids show
    /// their DisplayName, or the raw id when the feature is unknown.
    /// </summary>
    private static string ConditionalCoverage(MarkdownContainerBlock container)
    {
        var separator = SupportStrings.ContextualHelp_Block_WheelSeparator;
        return container.Name switch
        {
            "if-connected" => SupportStrings.ContextualHelp_Block_ConnectedWheel,
            "if-device" => string.Join(
                separator,
                SplitArgument(container.Argument)
                    .Select(ContextualHelpDevice.WheelName)
                    .Distinct(StringComparer.Ordinal)
            ),
            _ => string.Join(
                separator,
                SplitArgument(container.Argument).Select(name =>
                    ContextualHelpFeature.Find(name)?.DisplayName ?? name
                )
            ),
        };
    }

    /// <summary>
    /// Neutral and any other unlisted status give empty text. NeedsFirmware uses the versioned
    /// template only when a minimum version was found.
    /// </summary>
    private static string ConditionalStatusText(
        ConditionalBlockStatus status,
        string deviceName,
        string? minimumFirmware
    ) =>
        status switch
        {
            ConditionalBlockStatus.Applies => Format(SupportStrings.ContextualHelp_Block_Applies, deviceName),
            ConditionalBlockStatus.NotCovered => Format(
                SupportStrings.ContextualHelp_Block_NotCovered,
                deviceName
            ),
            ConditionalBlockStatus.NeedsFirmware when minimumFirmware is not null => Format(
                SupportStrings.ContextualHelp_Block_NeedsFirmware,
                deviceName,
                minimumFirmware
            ),
            ConditionalBlockStatus.NeedsFirmware => Format(
                SupportStrings.ContextualHelp_Block_NeedsNewerFirmware,
                deviceName
            ),
            _ => string.Empty,
        };

    /// <summary>
    /// Uses the device's DisplayName first, then the display name of its WheelType, then an empty
    /// string.
    /// </summary>
    private static string DeviceName(IMarkdownDeviceContext device) =>
        device.DisplayName ?? (device.WheelType is { } type ? ContextualHelpDevice.WheelName(type) : null)
            ?? string.Empty;

    private static string Format(string format, params object?[] values) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, format, values);

    /// <summary>
    /// Builds a MarkdownAction from the container argument, the command field (empty if missing),
    /// the style field and the confirm field. An empty confirm text becomes null. The host resolves
    /// the action, and with no host the factory receives null.
    /// </summary>
    private static UIElement RenderAction(
        MarkdownContainerBlock container,
        MarkdownRenderContext context
    )
    {
        var fields = ReadFields(container);
        var confirm =
            fields.TryGetValue(ConfirmField, out var confirmation) && confirmation.Length > 0
                ? confirmation
                : null;
        var action = new MarkdownAction(
            container.Argument ?? string.Empty,
            fields.TryGetValue(CommandField, out var command) ? command : string.Empty,
            ReadActionStyle(fields),
            confirm
        );
        return WpfElementFactory.CreateActionButton(action, context.Host?.ResolveAction(action));
    }

    /// <summary>
    /// Collects entries of two kinds: a List&lt;UIElement&gt; is one step, and a plain UIElement is
    /// content shown between steps. After collection, steps are numbered from 1 in order and the
    /// last one is flagged.
    /// </summary>
    private static UIElement RenderSteps(
        MarkdownContainerBlock container,
        MarkdownRenderContext context
    )
    {
        var entries = new List<object>();
        List<UIElement>? currentStep = null;
        var stepIndex = 0;

        foreach (var block in container)
        {
            if (block is ListBlock list)
            {
                // Each item of an ordered list, or of an unordered list that comes before any
                // step, starts a new step. An unordered list that comes after a step is nested
                // inside the most recent step. Example: an ordered list of two items, then a
                // bullet list, then another ordered list of one item gives steps 1 and 2 (bullets
                // inside step 2) and step 3.
                if (list.IsOrdered || currentStep is null)
                {
                    foreach (var item in list.OfType<ListItemBlock>())
                    {
                        currentStep = RenderBlocks(item, context);
                        entries.Add(currentStep);
                    }
                }
                else
                    currentStep.Add(RenderList(list, context));
                continue;
            }

            var rendered = new List<UIElement>();
            // stepIndex counts only the non-list blocks, so a heading placed first among them
            // keeps its first-block styling.
            RenderBlock(block, stepIndex++, context, rendered);
            entries.AddRange(rendered);
        }

        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, WpfElementFactory.BlockGap) };
        // The result is -1 when there are no steps, so no row is flagged as last.
        var lastStepEntry = entries.FindLastIndex(entry => entry is List<UIElement>);
        var number = 1;
        for (var entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            if (entries[entryIndex] is List<UIElement> stepBlocks)
            {
                var content = FinishPanel(stepBlocks, WpfElementFactory.CompactBlockGap);
                panel.Children.Add(
                    WpfElementFactory.CreateStepRow(number++, content, entryIndex == lastStepEntry)
                );
            }
            else if (entries[entryIndex] is UIElement element)
                panel.Children.Add(element);
        }

        return panel;
    }

    /// <summary>
    /// Children get a compact gap, and each one that is a WPF Image is wrapped in a figure frame.
    /// The caption is the container argument, or failing that the alt text of the first image. If
    /// both are blank, no caption is added.
    /// </summary>
    private static UIElement RenderFigure(
        MarkdownContainerBlock container,
        MarkdownRenderContext context
    )
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, WpfElementFactory.BlockGap) };
        foreach (
            var element in CollapseGaps(
                SetBlockGap(RenderBlocks(container, context), WpfElementFactory.CompactBlockGap)
            )
        )
            panel.Children.Add(element is Image image ? WpfElementFactory.CreateFigureFrame(image) : element);

        var explicitCaption = string.IsNullOrWhiteSpace(container.Argument)
            ? ReadFirstImageAlternateText(container)
            : container.Argument;
        if (!string.IsNullOrWhiteSpace(explicitCaption))
        {
            var caption = WpfElementFactory.CreateCaption();
            caption.Text = explicitCaption;
            caption.Margin = new Thickness(0, WpfElementFactory.Space("SpaceS"), 0, 0);
            panel.Children.Add(caption);
        }

        return panel;
    }

    private static UIElement RenderGesture(
        MarkdownContainerBlock container,
        MarkdownRenderContext context
    )
    {
        var blocks = container.ToList();
        // If the first block is a leaf with inline content, its lines become the title lines.
        // Otherwise the title is empty. The body always starts at the second block.
        var title = blocks.Count > 0 && blocks[0] is LeafBlock { Inline: not null } titleLeaf
            ? ReadLeafLines(titleLeaf)
            : [];
        var body = new List<UIElement>();
        var index = 0;
        foreach (var block in blocks.Skip(1))
            RenderBlock(block, index++, context, body);

        var explicitTitle = container.Argument;
        // A blank argument falls back to the localized default gesture title.
        return WpfElementFactory.CreateGestureCallout(
            string.IsNullOrWhiteSpace(explicitTitle) ? MarkdownStrings.Gesture_Title : explicitTitle,
            title,
            FinishPanel(body, WpfElementFactory.CompactBlockGap)
        );
    }

    /// <summary>
    /// Each non-blank plain line is one rail made of its whitespace-separated colour tokens. Rails
    /// get a gap between them but none after the last. The legend receives every token from every
    /// rail in order. Example: lines "red green" and "blue" give two rails and a legend built from
    /// red, green and blue.
    /// </summary>
    private static UIElement RenderLedRow(MarkdownContainerBlock container)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, WpfElementFactory.BlockGap) };
        var gap = WpfElementFactory.Space("SpaceS");
        if (!string.IsNullOrWhiteSpace(container.Argument))
        {
            var caption = WpfElementFactory.CreateCaption();
            caption.Text = container.Argument;
            caption.Margin = new Thickness(0, 0, 0, gap);
            panel.Children.Add(caption);
        }

        var colors = new List<string>();
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs of
        // spaces.
        var rails = ReadPlainLines(container)
            .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(tokens => tokens.Length > 0)
            .ToList();
        for (var rail = 0; rail < rails.Count; rail++)
        {
            var element = LedVisuals.CreateRail(rails[rail]);
            element.Margin = new Thickness(0, 0, 0, rail < rails.Count - 1 ? gap : 0);
            panel.Children.Add(element);
            colors.AddRange(rails[rail]);
        }

        if (colors.Count > 0)
            panel.Children.Add(LedVisuals.CreateLegend(colors));
        return panel;
    }

    /// <summary>
    /// Each line is read as colour, label and integer percentage. Lines with fewer than three
    /// tokens or a third token that is not an integer are skipped, and extra tokens are ignored.
    /// Because of the whitespace split, a label is a single token.
    /// </summary>
    private static UIElement RenderLedBar(MarkdownContainerBlock container)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, WpfElementFactory.BlockGap) };
        var gap = WpfElementFactory.Space("SpaceS");
        if (!string.IsNullOrWhiteSpace(container.Argument))
        {
            var caption = WpfElementFactory.CreateCaption();
            caption.Text = container.Argument;
            caption.Margin = new Thickness(0, 0, 0, gap);
            panel.Children.Add(caption);
        }

        var sideBars = new List<(string Color, string Label, int Percentage)>();
        var items = new List<FrameworkElement>();
        foreach (var line in ReadPlainLines(container))
        {
            var tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (
                tokens.Length < 3
                || !int.TryParse(
                    tokens[2],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var percentage
                )
            )
                continue;

            // A row-side line first flushes the pending side bars and then adds its own bar, which
            // keeps source order. Consecutive other lines gather into one side-bar group. Example:
            // x, y, row-side z, w gives the group [x, y], then z's bar, then the group [w].
            if (LedVisuals.IsRowSide(tokens[0]))
            {
                FlushSideBars(sideBars, items);
                items.Add(LedVisuals.CreateRowBar(tokens[0], tokens[1], percentage));
            }
            else
                sideBars.Add((tokens[0], tokens[1], percentage));
        }

        FlushSideBars(sideBars, items);
        for (var index = 0; index < items.Count; index++)
        {
            // Every item except the last gets the gap as its bottom margin, and the last gets 0.
            items[index].SetCurrentValue(
                FrameworkElement.MarginProperty,
                new Thickness(0, 0, 0, index < items.Count - 1 ? gap : 0)
            );
            panel.Children.Add(items[index]);
        }

        return panel;
    }

    /// <summary>
    /// The pending bars are copied into an array before the list is cleared for reuse. An empty
    /// list adds no group.
    /// </summary>
    private static void FlushSideBars(
        List<(string Color, string Label, int Percentage)> bars,
        List<FrameworkElement> groups
    )
    {
        if (bars.Count == 0)
            return;

        groups.Add(LedVisuals.CreateSideBars(bars.ToArray()));
        bars.Clear();
    }

    /// <summary>
    /// Looks only at top-level paragraphs and at images that sit directly in the paragraph, not
    /// inside emphasis or links. It stops at the first image found, returning null if that image's
    /// alt text is blank.
    /// </summary>
    private static string? ReadFirstImageAlternateText(MarkdownContainerBlock container)
    {
        foreach (var block in container)
        {
            if (block is not ParagraphBlock { Inline: not null } paragraph)
                continue;

            foreach (var inline in paragraph.Inline!)
            {
                if (inline is LinkInline { IsImage: true } image)
                {
                    var text = ReadPlainText(image);
                    return string.IsNullOrWhiteSpace(text) ? null : text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The resolver receives the URL, or an empty string when the URL is null. With no resolver or
    /// a null result, the alt text is shown as a caption with the block gap below it instead of an
    /// image.
    /// </summary>
    private static UIElement RenderImage(
        LinkInline image,
        MarkdownRenderContext context
    )
    {
        var alt = ReadPlainText(image);
        var source = context.ImageResolver?.Invoke(image.Url ?? string.Empty);
        if (source is null)
        {
            var caption = WpfElementFactory.CreateCaption();
            caption.Text = alt;
            caption.Margin = new Thickness(0, 0, 0, WpfElementFactory.BlockGap);
            return caption;
        }
        return WpfElementFactory.CreateImage(source, alt);
    }

    /// <summary>
    /// The order of the cases matters. Emphasis and link inlines are ContainerInlines in Markdig,
    /// so they must come before the generic nested case, and images must come before plain links. A
    /// soft line break becomes a space and a hard one a LineBreak. Inline types not listed add
    /// nothing.
    /// </summary>
    private static void RenderInlines(
        ContainerInline? container,
        InlineCollection output,
        MarkdownRenderContext context
    )
    {
        if (container is null)
            return;

        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    output.Add(new Run(literal.Content.ToString()));
                    break;
                case KeyboardKeyInline keyboardKey:
                    output.Add(WpfElementFactory.CreateKeyboardKey(keyboardKey.Key));
                    break;
                case HighlightInline highlight:
                    output.Add(WpfElementFactory.CreateHighlight(highlight.Text));
                    break;
                case LedSwatchInline ledSwatch:
                    RenderLedSwatch(ledSwatch, output);
                    break;
                case CodeInline code:
                    output.Add(WpfElementFactory.CreateInlineCode(code.Content ?? string.Empty));
                    break;
                case EmphasisInline emphasis:
                    output.Add(RenderEmphasis(emphasis, context));
                    break;
                // An image inside running text is hosted in an InlineUIContainer and centred on
                // the text baseline.
                case LinkInline { IsImage: true } image:
                    output.Add(new InlineUIContainer(RenderImage(image, context))
                    {
                        BaselineAlignment = BaselineAlignment.Center,
                    });
                    break;
                case LinkInline link:
                    output.Add(RenderHyperlink(link, context));
                    break;
                case LineBreakInline lineBreak:
                    output.Add(lineBreak.IsHard ? new LineBreak() : new Run(" "));
                    break;
                case ContainerInline nested:
                    var span = new Span();
                    RenderInlines(nested, span.Inlines, context);
                    output.Add(span);
                    break;
            }
        }
    }

    // A colour-named swatch rides inline with its text; an unknown token falls back to the plain text.
    private static void RenderLedSwatch(LedSwatchInline swatch, InlineCollection output)
    {
        // An unknown colour token shows only its text, or nothing if that text is empty. A known
        // token with empty text shows the colour's display name in the secondary text brush.
        if (!LedVisuals.IsKnownColor(swatch.ColorToken))
        {
            if (swatch.Text.Length > 0)
                output.Add(new Run(swatch.Text));
            return;
        }

        var indicator = LedVisuals.CreateLed(
            swatch.ColorToken,
            WpfElementFactory.Space("ArticleLedLegendSize")
        );
        indicator.Margin = new Thickness(0, 0, WpfElementFactory.Space("SpaceS"), 0);
        output.Add(
            new InlineUIContainer(indicator) { BaselineAlignment = BaselineAlignment.Center }
        );
        if (swatch.Text.Length > 0)
            output.Add(new Run(swatch.Text));
        else
        {
            var name = new Run(LedVisuals.ColorName(swatch.ColorToken));
            name.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
            output.Add(name);
        }
    }

    /// <summary>
    /// '~' always gives strikethrough, whatever the delimiter count. Otherwise two or more
    /// delimiters give SemiBold and one gives italic. Example: "**a**" is SemiBold, and "***a***"
    /// is also SemiBold with no italic.
    /// </summary>
    private static Span RenderEmphasis(
        EmphasisInline emphasis,
        MarkdownRenderContext context
    )
    {
        var span = new Span();
        if (emphasis.DelimiterChar == '~')
            span.TextDecorations = TextDecorations.Strikethrough;
        else if (emphasis.DelimiterCount >= 2)
            span.FontWeight = FontWeights.SemiBold;
        else
            span.FontStyle = FontStyles.Italic;
        RenderInlines(emphasis, span.Inlines, context);
        return span;
    }

    /// <summary>
    /// Handles three kinds of URL: "#anchor" scrolls within the page, the navigate prefix asks the
    /// host to navigate, and an absolute URI asks the host to open it externally. Any other URL is
    /// styled as a link but has no click handler. The anchor and target are computed once, while
    /// context.Host is read at click time, so a null host makes the click do nothing.
    /// </summary>
    private static Hyperlink RenderHyperlink(
        LinkInline link,
        MarkdownRenderContext context
    )
    {
        var hyperlink = new Hyperlink();
        RenderInlines(link, hyperlink.Inlines, context);
        hyperlink.SetResourceReference(FrameworkContentElement.StyleProperty, "ArticleHyperlinkStyle");

        var url = link.Url ?? string.Empty;
        if (url.StartsWith(AnchorPrefix, StringComparison.Ordinal))
        {
            var anchor = MarkdownHeadingAnchor.Create(url[AnchorPrefix.Length..]);
            hyperlink.Click += (_, _) => ScrollToHeading(hyperlink, anchor);
            return hyperlink;
        }

        if (url.StartsWith(NavigateScheme, StringComparison.OrdinalIgnoreCase))
        {
            var target = SubstituteDeviceId(url[NavigateScheme.Length..], context.Device);
            hyperlink.Click += (_, _) => context.Host?.Navigate(target);
            return hyperlink;
        }

        // Only absolute URIs reach the host. Relative paths fail TryCreate here.
        if (Uri.TryCreate(url, UriKind.Absolute, out var address))
            hyperlink.Click += (_, _) => context.Host?.OpenExternalLink(address);

        return hyperlink;
    }

    /// <summary>
    /// A Hyperlink is not a Visual, so the code first climbs the logical tree to the nearest
    /// Visual, usually the hosting TextBlock. From there it climbs to the visual root and searches
    /// the whole tree for the heading. Nothing happens if the link is not in a tree, the anchor is
    /// empty or no heading matches.
    /// </summary>
    private static void ScrollToHeading(Hyperlink link, string anchor)
    {
        DependencyObject? owner = link;
        while (owner is not null and not Visual)
            owner = LogicalTreeHelper.GetParent(owner);
        if (owner is null || anchor.Length == 0)
            return;

        var root = owner;
        while (VisualTreeHelper.GetParent(root) is { } parent)
            root = parent;
        var heading = FindHeading(root, anchor);
        if (heading is null)
            return;

        var candidate = VisualTreeHelper.GetParent(heading);
        // The nearest ScrollViewer ancestor is scrolled so the heading's top lines up with the top
        // of the viewport. Without one, BringIntoView is used.
        while (candidate is not null && candidate is not ScrollViewer)
            candidate = VisualTreeHelper.GetParent(candidate);
        if (candidate is ScrollViewer viewport)
        {
            // The heading's origin, measured in the viewport's coordinates, is how far to move.
            // Example: a VerticalOffset of 300 with the heading at Y 120 scrolls to 420.
            var beforeScroll = heading.TranslatePoint(new Point(), viewport);
            viewport.ScrollToVerticalOffset(viewport.VerticalOffset + beforeScroll.Y);
        }
        else
            heading.BringIntoView();
    }

    /// <summary>
    /// A depth-first, pre-order search that compares automation ids without regard to case. The
    /// first match in tree order wins, so with duplicate headings the link goes to the earliest
    /// one.
    /// </summary>
    private static TextBlock? FindHeading(DependencyObject root, string anchor)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (
                child is TextBlock text
                && string.Equals(
                    AutomationProperties.GetAutomationId(text),
                    anchor,
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                return text;
            }

            if (FindHeading(child, anchor) is { } nested)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// The device id is escaped with Uri.EscapeDataString before replacement. Example: "a b"
    /// becomes "a%20b". With no device the placeholder becomes empty.
    /// </summary>
    private static string SubstituteDeviceId(string target, IMarkdownDeviceContext? device)
    {
        var escaped = Uri.EscapeDataString(device?.DeviceId ?? string.Empty);
        return target.Replace(DeviceIdPlaceholder, escaped, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the image only when it is the paragraph's sole inline.
    /// </summary>
    private static LinkInline? TryGetStandaloneImage(ParagraphBlock paragraph)
    {
        var first = paragraph.Inline?.FirstChild;
        return first is LinkInline { IsImage: true } image && first.NextSibling is null ? image : null;
    }

    /// <summary>
    /// Only direct children are searched, and the first else container wins.
    /// </summary>
    private static MarkdownContainerBlock? FindElseBranch(MarkdownContainerBlock container)
    {
        foreach (var block in container)
        {
            if (block is MarkdownContainerBlock { Name: "else" } els)
                return els;
        }

        return null;
    }

    /// <summary>
    /// "info" and any unrecognised name both map to Info.
    /// </summary>
    private static MarkdownCalloutSeverity ReadSeverity(string name) =>
        name switch
        {
            "tip" => MarkdownCalloutSeverity.Tip,
            "warning" => MarkdownCalloutSeverity.Warning,
            "danger" => MarkdownCalloutSeverity.Danger,
            _ => MarkdownCalloutSeverity.Info,
        };

    /// <summary>
    /// The style value is trimmed and lower-cased. A missing or unknown value gives Default.
    /// </summary>
    private static MarkdownActionStyle ReadActionStyle(Dictionary<string, string> fields)
    {
        if (!fields.TryGetValue(StyleField, out var style))
            return MarkdownActionStyle.Default;

        return style.Trim().ToLowerInvariant() switch
        {
            "primary" => MarkdownActionStyle.Primary,
            "danger" => MarkdownActionStyle.Danger,
            _ => MarkdownActionStyle.Default,
        };
    }

    /// <summary>
    /// Each line is split at its first colon, so values can contain colons. Example: "command:
    /// open:x" gives the key "command" and the value "open:x". Lines with no colon or a leading
    /// colon are skipped, the first occurrence of a key wins, and keys match without regard to
    /// case.
    /// </summary>
    private static Dictionary<string, string> ReadFields(ContainerBlock container)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in ReadPlainLines(container))
        {
            var separator = line.IndexOf(':', StringComparison.Ordinal);
            if (separator <= 0)
                continue;
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Length > 0 && !fields.ContainsKey(key))
                fields[key] = value;
        }
        return fields;
    }

    /// <summary>
    /// Each leaf block's inline content is split at every line break. AppendPlainText adds the
    /// finished lines, then the remaining text in the builder becomes the final line. Blocks that
    /// are not leaves, or leaves without inlines, are skipped. Blank lines are dropped, but the
    /// rest are not trimmed.
    /// </summary>
    private static List<string> ReadPlainLines(ContainerBlock container)
    {
        var lines = new List<string>();
        foreach (var block in container)
        {
            if (block is LeafBlock { Inline: not null } leaf)
            {
                var builder = new StringBuilder();
                AppendPlainText(leaf.Inline, builder, lines);
                lines.Add(builder.ToString());
            }
        }

        return lines.Where(line => line.Trim().Length > 0).ToList();
    }

    /// <summary>
    /// Same split as ReadPlainLines, but for one leaf, with each line trimmed. The caller ensures
    /// Inline is not null.
    /// </summary>
    private static List<string> ReadLeafLines(LeafBlock leaf)
    {
        var lines = new List<string>();
        var builder = new StringBuilder();
        AppendPlainText(leaf.Inline!, builder, lines);
        lines.Add(builder.ToString());
        return lines.Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
    }

    /// <summary>
    /// Builds trimmed plain text through AppendPlainText for anchors, alt text and cell text.
    /// </summary>
    private static string ReadPlainText(ContainerInline container)
    {
        var builder = new StringBuilder();
        AppendPlainText(container, builder, []);
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Flattens inline content recursively, so links, emphasis and image alt text contribute their
    /// children's text. Each line break, soft or hard, moves the current text into completedLines
    /// and clears the builder, leaving the caller to add what remains. Example: "red green", a
    /// break, then "blue" leaves ["red green"] in the list and "blue" in the builder.
    /// </summary>
    private static void AppendPlainText(
        ContainerInline container,
        StringBuilder builder,
        List<string> completedLines
    )
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    builder.Append(literal.Content.ToString());
                    break;
                case CodeInline code:
                    builder.Append(code.Content);
                    break;
                case KeyboardKeyInline keyboardKey:
                    builder.Append(keyboardKey.Key);
                    break;
                case HighlightInline highlight:
                    builder.Append(highlight.Text);
                    break;
                case LedSwatchInline ledSwatch:
                    builder.Append(ledSwatch.Text);
                    break;
                case LineBreakInline:
                    completedLines.Add(builder.ToString());
                    builder.Clear();
                    break;
                case ContainerInline nested:
                    AppendPlainText(nested, builder, completedLines);
                    break;
            }
        }
    }

    /// <summary>
    /// Joins the code lines with '\n' whatever the source line endings were, with no trailing
    /// newline.
    /// </summary>
    private static string ReadCodeText(CodeBlock code)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < code.Lines.Count; index++)
        {
            if (index > 0)
                builder.Append('\n');
            builder.Append(code.Lines.Lines[index].Slice.ToString());
        }

        return builder.ToString();
    }

    /// <summary>
    /// A null or unparseable OrderedStart falls back to 1.
    /// </summary>
    private static int ParseOrderedStart(ListBlock list) =>
        int.TryParse(
            list.OrderedStart,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var start
        )
            ? start
            : 1;

    /// <summary>
    /// Splits on commas, trims the entries and drops empty ones. Example: " a, ,b " gives ["a",
    /// "b"]. A null or blank argument gives an empty sequence.
    /// </summary>
    private static IEnumerable<string> SplitArgument(string? argument) =>
        string.IsNullOrWhiteSpace(argument)
            ? []
            : argument.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
            );

    // The unit on a numeric cell (%, °, ms, …) reads as part of the value.
    [GeneratedRegex(@"^[+\-−]?\d+(?:[.,]\d+)?\s?(?:%|°|ms|s|Hz|kHz|mm|cm|m|V|A|mA|W|fps|x|×)?$", RegexOptions.CultureInvariant)]
    private static partial Regex NumericCellPattern();
}
