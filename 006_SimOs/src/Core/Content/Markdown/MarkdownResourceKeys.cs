using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace SimOs.Core.Content.Markdown;

/// <summary>
/// Central registry of application dictionary keys used by the legacy FixedDocument renderer. This file was
/// migrated from SimOS.App/Content/Markdown/MarkdownResourceKeys.cs with the class narrowed to internal, matching
/// pre-move application visibility.
/// </summary>
/// <remarks>
/// Two lookup layers, kept distinct because they serve different purposes:
/// <para>1. XAML-backed snapshot-compatibility keys.</para>
/// <para>
/// These exist in DirectSimOSTheme.xaml and DirectSimOSResources.xaml and mirror the historical markdown-style
/// slots so this renderer uses dictionary name slots matching the baseline.
/// </para>
/// <para>
/// 2. Semantic brush indirection.
/// </para>
/// <para>
/// Brushes are entries in WPF's application-scope merged dictionaries — the XAML keys live there and the C# code
/// reads
/// them through Application.Current.Resources hosting theme resources. For theme colors, the auto-generated
/// key
/// constants name the upstream semantic keys directly; additional
/// explicit keys are defined only for legacy FixedDocument layout names that do not correspond to a theme color.
/// </para>
/// </remarks>
internal static class MarkdownResourceKeys {
    // ========================================================================
    // STYLE SLOT KEYS
    //
    // These mirror the exact x:Key values in DirectSimOSTheme.xaml and DirectSimOSResources.xaml.
    // If you rename a key here you must rename it in the XAML (and vice versa) — there is no
    // compile-time check linking them, so a mismatch will return a null resource at runtime.
    // ========================================================================

    // -- Text role style keys in DirectSimOSResources.xaml (theme/role brushes via DynamicResource) ---

    /// <summary>x:Key of the article body text role style (DynamicResource foreground).</summary>
    internal const string ArticleBodyTextStyle = "ArticleBodyTextStyle";

    /// <summary>x:Key of the H2 section heading text role style (DynamicResource foreground).</summary>
    internal const string ArticleH2TextStyle = "ArticleH2TextStyle";

    /// <summary>x:Key of the H3 subsection heading text role style (DynamicResource foreground).</summary>
    internal const string ArticleH3TextStyle = "ArticleH3TextStyle";

    /// <summary>x:Key of the H4 minor heading text role style (DynamicResource foreground).</summary>
    internal const string ArticleH4TextStyle = "ArticleH4TextStyle";

    /// <summary>x:Key of the caption text role style (DynamicResource foreground).</summary>
    internal const string ArticleCaptionTextStyle = "ArticleCaptionTextStyle";

    /// <summary>x:Key of the numbered-list marker text role style (DynamicResource foreground).</summary>
    internal const string ArticleListNumberTextStyle = "ArticleListNumberTextStyle";

    /// <summary>x:Key of the bullet glyph text role style (DynamicResource foreground).</summary>
    internal const string ArticleBulletStyle = "ArticleBulletStyle";

    /// <summary>x:Key of the hyperlink span style (theme accent foreground).</summary>
    internal const string ArticleHyperlinkStyle = "ArticleHyperlinkStyle";

    /// <summary>x:Key of the inline code-chip inline style (theme control fill).</summary>
    internal const string ArticleInlineCodeStyle = "ArticleInlineCodeStyle";

    /// <summary>x:Key of the inline code text inline style (DynamicResource foreground).</summary>
    internal const string ArticleInlineCodeTextStyle = "ArticleInlineCodeTextStyle";

    /// <summary>x:Key of the inline highlight-span inline style (theme accent badge colors).</summary>
    internal const string ArticleHighlightStyle = "ArticleHighlightStyle";

    /// <summary>x:Key of the inline key-cap inline style (theme control fill and control stroke).</summary>
    internal const string ArticleKeyCapStyle = "ArticleKeyCapStyle";

    /// <summary>x:Key of the key-cap text inline style (DynamicResource foreground).</summary>
    internal const string ArticleKeyCapTextStyle = "ArticleKeyCapTextStyle";

    /// <summary>x:Key of the quote/aside border style (theme subtle-fill, accent stroke).</summary>
    internal const string ArticleQuoteStyle = "ArticleQuoteStyle";

    /// <summary>x:Key of the horizontal rule border style (DynamicResource separator stroke).</summary>
    internal const string ArticleRuleStyle = "ArticleRuleStyle";

    /// <summary>x:Key of the code block border style (theme control fill, divider stroke).</summary>
    internal const string ArticleCodeBlockStyle = "ArticleCodeBlockStyle";

    /// <summary>x:Key of the code block text style (DynamicResource foreground, monospace).</summary>
    internal const string ArticleCodeTextStyle = "ArticleCodeTextStyle";

    /// <summary>x:Key of the figure/diagram frame border style (theme control fill, divider stroke).</summary>
    internal const string ArticleFigureFrameStyle = "ArticleFigureFrameStyle";

    /// <summary>x:Key of the gesture keycap panel border style (theme control fill, divider stroke).</summary>
    internal const string ArticleGestureCardStyle = "ArticleGestureCardStyle";

    /// <summary>x:Key of the gesture panel title text style (DynamicResource foreground).</summary>
    internal const string ArticleGestureTitleTextStyle = "ArticleGestureTitleTextStyle";

    /// <summary>x:Key of the gesture event chip border style (theme subtle-fill, divider stroke).</summary>
    internal const string ArticleGestureChipStyle = "ArticleGestureChipStyle";

    /// <summary>x:Key of the gesture event chip text style (DynamicResource foreground).</summary>
    internal const string ArticleGestureChipTextStyle = "ArticleGestureChipTextStyle";

    /// <summary>x:Key of the procedure step numbered-marker border style (theme subtle-fill, divider stroke).</summary>
    internal const string ArticleStepMarkerStyle = "ArticleStepMarkerStyle";

    /// <summary>x:Key of the procedure step number text style (DynamicResource foreground).</summary>
    internal const string ArticleStepNumberTextStyle = "ArticleStepNumberTextStyle";

    /// <summary>x:Key of the procedure step connector line style (DynamicResource separator stroke).</summary>
    internal const string ArticleStepLineStyle = "ArticleStepLineStyle";

    /// <summary>x:Key of the table frame border style (DynamicResource separator stroke, square corners).</summary>
    internal const string ArticleTableFrameStyle = "ArticleTableFrameStyle";

    /// <summary>x:Key of the table header cell border style (theme subtle-fill, divider stroke).</summary>
    internal const string ArticleTableHeaderCellStyle = "ArticleTableHeaderCellStyle";

    /// <summary>x:Key of the table body cell border style (DynamicResource separator stroke, transparent fill).</summary>
    internal const string ArticleTableBodyCellStyle = "ArticleTableBodyCellStyle";

    /// <summary>x:Key of the numeric table cell text style (DynamicResource foreground, monospace).</summary>
    internal const string ArticleTableNumericTextStyle = "ArticleTableNumericTextStyle";

    /// <summary>x:Key of the non-numeric table cell text style (DynamicResource foreground).</summary>
    internal const string ArticleTableLabelTextStyle = "ArticleTableLabelTextStyle";

    /// <summary>x:Key of the LED ring rail border style (DynamicResource off-ring stroke).</summary>
    internal const string ArticleLedRailStyle = "ArticleLedRailStyle";

    /// <summary>x:Key of the LED legend text style (DynamicResource foreground).</summary>
    internal const string ArticleLedLegendTextStyle = "ArticleLedLegendTextStyle";

    /// <summary>x:Key of the data/ring value text style (DynamicResource foreground, monospace).</summary>
    internal const string ArticleDataValueTextStyle = "ArticleDataValueTextStyle";

    /// <summary>x:Key of the adjacent-bar value text style (DynamicResource foreground).</summary>
    internal const string ArticleBarValueTextStyle = "ArticleBarValueTextStyle";

    /// <summary>x:Key of the adjacent-bar channel label text style (DynamicResource foreground).</summary>
    internal const string ArticleBarLabelTextStyle = "ArticleBarLabelTextStyle";

    /// <summary>x:Key of the adjacent-bar interior track style (theme subtle-fill).</summary>
    internal const string ArticleBarTrackStyle = "ArticleBarTrackStyle";

    /// <summary>x:Key of the conditional block border style (theme subtle-fill; stroke set per category).</summary>
    internal const string ArticleConditionalBlockStyle = "ArticleConditionalBlockStyle";

    /// <summary>x:Key of the conditional coverage-prefix text style (DynamicResource foreground).</summary>
    internal const string ArticleConditionalCoverageTextStyle = "ArticleConditionalCoverageTextStyle";

    /// <summary>x:Key of the conditional block status-named text style (DynamicResource foreground).</summary>
    internal const string ArticleConditionalStatusTextStyle = "ArticleConditionalStatusTextStyle";

    // -- Conditional block category border brush keys in DirectSimOSResources.xaml ---

    /// <summary>x:Key of the conditional block applies-category border brush.</summary>
    internal const string ConditionalAppliesBorderBrush = "AtlasSuccessBorderBrush";

    /// <summary>x:Key of the conditional block firmware-category border brush.</summary>
    internal const string ConditionalFirmwareBorderBrush = "AtlasWarningAlertBorderBrush";

    // -- Contextual help glyph path-data keys in DirectSimOSResources.xaml ----------------------

    /// <summary>x:Key of the contextual help wheel glyph path data.</summary>
    internal const string ContextualHelpWheelGeometry = "ContextualHelpWheelGeometry";

    /// <summary>x:Key of the contextual help check glyph path data.</summary>
    internal const string ContextualHelpCheckGeometry = "ContextualHelpCheckGeometry";

    /// <summary>x:Key of the contextual help slash glyph path data.</summary>
    internal const string ContextualHelpSlashGeometry = "ContextualHelpSlashGeometry";

    /// <summary>x:Key of the contextual help firmware glyph path data.</summary>
    internal const string ContextualHelpFirmwareGeometry = "ContextualHelpFirmwareGeometry";

    /// <summary>x:Key of the theme success-state brush (ct.contentDocument.themeSemantics.successBrush).</summary>
    internal const string SuccessBrush = "SystemFillColorSuccessBrush";

    /// <summary>x:Key of the theme caution-state brush (ct.contentDocument.themeSemantics.cautionBrush).</summary>
    internal const string CautionBrush = "SystemFillColorCautionBrush";

    /// <summary>
    /// x:Key of the subtle divider/underline brush slot. The auto-generated explicit key is SeparatorOverlayBrush.
    /// </summary>
    internal const string SeparatorBrush = "SeparatorOverlayBrush";

    // -- Atlas status alert style keys in DirectSimOSResources.xaml ---

    /// <summary>x:Key of the Atlas success alert border style.</summary>
    internal const string AtlasAlertSuccessStyle = "AtlasAlertSuccessStyle";

    /// <summary>x:Key of the Atlas neutral alert border style.</summary>
    internal const string AtlasAlertNeutralStyle = "AtlasAlertNeutralStyle";

    /// <summary>x:Key of the Atlas warning alert border style.</summary>
    internal const string AtlasAlertWarningStyle = "AtlasAlertWarningStyle";

    /// <summary>x:Key of the Atlas error alert border style.</summary>
    internal const string AtlasAlertErrorStyle = "AtlasAlertErrorStyle";

    /// <summary>x:Key of the Atlas success alert indicator style.</summary>
    internal const string AtlasAlertSuccessDotStyle = "AtlasAlertSuccessDotStyle";

    /// <summary>x:Key of the Atlas neutral alert indicator style.</summary>
    internal const string AtlasToastVioletDotStyle = "AtlasToastVioletDotStyle";

    /// <summary>x:Key of the Atlas warning alert indicator style.</summary>
    internal const string AtlasAlertWarningDotStyle = "AtlasAlertWarningDotStyle";

    /// <summary>x:Key of the Atlas error alert indicator style.</summary>
    internal const string AtlasAlertErrorDotStyle = "AtlasAlertErrorDotStyle";

    /// <summary>x:Key of the Atlas alert title text style.</summary>
    internal const string AtlasAlertTitleTextStyle = "AtlasAlertTitleTextStyle";

    // -- Atlas button style keys in DirectSimOSResources.xaml ---

    /// <summary>x:Key of the Atlas primary command button style.</summary>
    internal const string AtlasButtonPrimaryStyle = "AtlasButtonPrimaryStyle";

    /// <summary>x:Key of the Atlas secondary command button style.</summary>
    internal const string AtlasButtonSecondaryStyle = "AtlasButtonSecondaryStyle";

    /// <summary>x:Key of the Atlas destructive command button style.</summary>
    internal const string AtlasButtonDangerStyle = "AtlasButtonDangerStyle";

    // -- Spacing constant keys in DirectSimOSTheme.xaml ---

    /// <summary>x:Key of the extra-small spacing constant.</summary>
    internal const string SpaceXs = "SpaceXS";

    /// <summary>x:Key of the small spacing constant.</summary>
    internal const string SpaceS = "SpaceS";

    /// <summary>x:Key of the medium spacing constant.</summary>
    internal const string SpaceM = "SpaceM";

    /// <summary>x:Key of the large spacing constant.</summary>
    internal const string SpaceL = "SpaceL";

    /// <summary>x:Key of the extra-large spacing constant.</summary>
    internal const string SpaceXl = "SpaceXL";

    /// <summary>x:Key of the extra-extra-large spacing constant.</summary>
    internal const string SpaceXxl = "SpaceXXL";

    // -- Layout constant keys in DirectSimOSTheme.xaml ---

    /// <summary>x:Key of the fixed width of the block-marker column in every block container.</summary>
    internal const string ArticleMarkerColumnWidth = "ArticleMarkerColumnWidth";

    /// <summary>x:Key of the maximum proportional share a table column may take before wrapping.</summary>
    internal const string ArticleTableColumnMaxShare = "ArticleTableColumnMaxShare";

    /// <summary>x:Key of the shared minimum per-column width of every data table.</summary>
    internal const string ArticleTableColumnMinWidth = "ArticleTableColumnMinWidth";

    /// <summary>
    /// x:Key of the minimum width of the field label column. Shared resources bind to it so retuning updates
    /// both paths.
    /// </summary>
    internal const string FieldLabelColumnMinWidth = "FieldLabelColumnMinWidth";

    /// <summary>x:Key of the diameter of one top-ring LED.</summary>
    internal const string ArticleLedSize = "ArticleLedSize";

    /// <summary>x:Key of the caption typeface size drawn beneath a ring's LEDs.</summary>
    internal const string ArticleLedLegendSize = "ArticleLedLegendSize";

    /// <summary>x:Key of the clear space between adjacent top-ring LEDs.</summary>
    internal const string ArticleLedGap = "ArticleLedGap";

    /// <summary>x:Key of the width of the off-ring rail within a top-ring frame.</summary>
    internal const string ArticleLedRingThickness = "ArticleLedRingThickness";

    /// <summary>x:Key of the brightness of an off ring's unlit rail.</summary>
    internal const string ArticleLedTrackTint = "ArticleLedTrackTint";

    /// <summary>x:Key of the width of one side-by-side progress bar.</summary>
    internal const string ArticleSideBarWidth = "ArticleSideBarWidth";

    /// <summary>x:Key of the height of one side-by-side progress bar.</summary>
    internal const string ArticleSideBarHeight = "ArticleSideBarHeight";

    /// <summary>x:Key of the width of one adjacent progress bar drawing.</summary>
    internal const string ArticleRowBarWidth = "ArticleRowBarWidth";

    /// <summary>x:Key of the cross-dimension of the adjacent-bar drawing, text row included.</summary>
    internal const string MeterHeight = "MeterHeight";

    /// <summary>x:Key of the opacity an unlit LED carries against its dark panel.</summary>
    internal const string LedDimOpacity = "LedDimOpacity";

    // Semantic brush indirection. Theme colors bind to auto-generated upstream-theme keys directly.
    // The retained explicit keys are legacy FixedDocument layout names with no theme-color source and decouple
    // layout XAML from the current resource dictionaries.

    /// <summary>Secondary text and caption color semantic brush key.</summary>
    internal const string TextSecondaryBrush = "TextFillColorSecondaryBrush";

    /// <summary>Highlighted/accent text color semantic brush key. Backs the hyperlink span foreground.</summary>
    internal const string AccentTextBrush = "AccentTextBrush";

    /// <summary>Hairline/divider stroke color semantic brush key. Backs the LED rail stroke.</summary>
    internal const string HairlineBrush = "HairlineOverlayBrush";

    /// <summary>LED ring off-ring stroke color semantic brush key.</summary>
    internal const string LedOffRingBrush = "InteractiveBorderBrush";
}
