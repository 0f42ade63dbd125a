/*
 * Builds WPF visuals for LED indicators in article content: rails of LED dots, legends that group
 * LED states with counts, and percentage bars drawn either as vertical side-by-side meters or as
 * one horizontal row. Every color token passes through Parse and Resolve. These strip an optional
 * trailing "*" (blinking) and a "dim-" prefix, look the rest up case-insensitively in the shared
 * Colors table, and fall back to the "off" entry for unknown names. Most brushes are attached as
 * dynamic resource references, while glows and tinted backgrounds take a one-time color snapshot
 * through ColorOf. Each composite element gets a localized automation name.
 */
using Strings = SimOs.Resources.Strings;

namespace SimOs.Core.Content.Markdown;

internal static class LedVisuals
{
    /// <summary>
    /// Modifiers combine as in "dim-red*", which parses to token "red", dim and blinking; the
    /// suffix is matched ordinally, the prefix ignoring case.
    /// </summary>
    private const string DimPrefix = "dim-";
    private const string BlinkSuffix = "*";
    /// <summary>
    /// Also the fallback entry that Resolve uses for any token missing from Colors.
    /// </summary>
    private const string OffToken = "off";
    private const string LeftSide = "left";
    private const string RightSide = "right";
    /// <summary>
    /// A bar side equal to this (any case) selects the horizontal row layout through IsRowSide;
    /// "left" and "right" only change the label text.
    /// </summary>
    private const string RowSide = "row";
    /// <summary>
    /// Blur radii for the drop-shadow glow on lit LEDs and on the core of blinking ones, drawn at
    /// half opacity.
    /// </summary>
    private const double LitGlowRadius = 6d;
    private const double CoreGlowRadius = 5d;
    private const double GlowOpacity = .5d;
    private const double BlinkGap = 2d;
    private const double SideBarCornerRadius = 4d;
    private const double SideBarFillCornerRadius = 3d;
    private const double BarTextGap = 6d;
    private const double BarLabelGap = 4d;
    private const double SideBarMinWidth = 64d;
    private const double SideBarSpacing = 24d;
    private const double LegendEntrySpacing = 16d;
    private const double LegendRowSpacing = 4d;
    private const double LegendCountGap = 4d;
    private const double RowBarTextGap = 12d;

    /// <summary>
    /// Keys ignore case. "yellow" reuses amber's brush and name, so the two merge in legends. "off"
    /// and "black" are unlit and render as a bare ring. Names are functions, so localized text is
    /// read at each call.
    /// </summary>
    private static readonly Dictionary<string, LedColor> Colors =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [OffToken] = new("InteractiveBorderBrush", () => Strings.MarkdownStrings.LedColor_Off, IsUnlit: true),
            ["black"] = new("InteractiveBorderBrush", () => Strings.MarkdownStrings.LedColor_Black, IsUnlit: true),
            ["white"] = new("LedGuideWhiteBrush", () => Strings.MarkdownStrings.LedColor_White),
            ["red"] = new("LedGuideRedBrush", () => Strings.MarkdownStrings.LedColor_Red),
            ["amber"] = new("AmberBrush", () => Strings.MarkdownStrings.LedColor_Amber),
            ["yellow"] = new("AmberBrush", () => Strings.MarkdownStrings.LedColor_Amber),
            ["green"] = new("LedGuideGreenBrush", () => Strings.MarkdownStrings.LedColor_Green),
            ["teal"] = new("TealBrush", () => Strings.MarkdownStrings.LedColor_Teal),
            ["cyan"] = new("AccentBrush", () => Strings.MarkdownStrings.LedColor_Cyan),
            ["blue"] = new("LedGuideBlueBrush", () => Strings.MarkdownStrings.LedColor_Blue),
            ["purple"] = new("LedGuidePurpleBrush", () => Strings.MarkdownStrings.LedColor_Purple),
            ["pink"] = new("LedGuidePinkBrush", () => Strings.MarkdownStrings.LedColor_Pink),
        };

    /// <summary>
    /// Judges the token after modifiers are stripped, so "dim-red*" counts as known while "dim-foo"
    /// does not.
    /// </summary>
    internal static bool IsKnownColor(string colorToken) => Colors.ContainsKey(Parse(colorToken).Token);

    internal static System.Windows.Controls.Border CreateRail(IReadOnlyList<string> colorTokens)
    {
        var size = WpfElementFactory.Space("ArticleLedSize");
        var gap = WpfElementFactory.Space("ArticleLedGap");
        // Forcing left-to-right keeps LEDs in token order even when an inherited right-to-left
        // flow would mirror the row.
        var row = new LedRowPanel { FlowDirection = System.Windows.FlowDirection.LeftToRight };

        for (var index = 0; index < colorTokens.Count; index++)
        {
            var led = CreateLed(colorTokens[index], size);
            // Only LEDs before the last get a right gap, so a rail of three has margins gap, gap,
            // 0 and no trailing space.
            led.Margin = new(0, 0, index < colorTokens.Count - 1 ? gap : 0, 0);
            row.Children.Add(led);
        }

        // Screen readers hear every LED in order, duplicates included, e.g. "Red, Green" for two
        // tokens.
        System.Windows.Automation.AutomationProperties.SetName(
            row,
            string.Join(", ", colorTokens.Select(token => SpokenName(Resolve(token)))));

        var rail = new System.Windows.Controls.Border { Child = row, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        rail.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "ArticleLedRailStyle");
        return rail;
    }

    internal static System.Windows.Controls.WrapPanel CreateLegend(IReadOnlyList<string> colorTokens)
    {
        // Entries are grouped by ResolvedLed.Key and kept in first-seen order, each holding the
        // first token of its group and a running count.
        var entries = new List<(string key, ResolvedLed led, int count)>();
        foreach (var token in colorTokens)
        {
            var led = Resolve(token);
            var key = led.Key;
            // Keys use the localized color name, so "amber" and "yellow" merge. An unknown token
            // or "dim-off" also resolves to the plain off key and merges with "off", while "black"
            // stays separate.
            var index = entries.FindIndex(entry => entry.key == key);
            if (index >= 0)
                entries[index] = (key, entries[index].led, entries[index].count + 1);
            else
                entries.Add((key, led, 1));
        }

        // Counts appear on every entry or on none. They appear when any state repeats, any entry
        // is unlit, or two entries share a brush, as with "red" and "red*". ["red","green"] shows
        // no counts; ["red","red"] shows "2".
        var showCount = entries.Any(entry => entry.count > 1 || entry.led.Color.IsUnlit)
            || entries.Select(entry => entry.led.Color.BrushKey).Distinct(StringComparer.Ordinal).Count()
                < entries.Count;

        var size = WpfElementFactory.Space("ArticleLedLegendSize");
        var gap = WpfElementFactory.Space("ArticleLedGap");
        // Each swatch carries a bottom margin for row spacing; the negative bottom margin here
        // cancels it under the last wrapped row.
        var panel = new System.Windows.Controls.WrapPanel
        {
            Margin = new(0, WpfElementFactory.Space("SpaceS"), 0, -LegendRowSpacing),
        };

        // LINQ OrderBy is stable, so lit entries come first in first-seen order, followed by unlit
        // ones.
        foreach (var (_, led, count) in entries.OrderBy(entry => entry.led.Color.IsUnlit))
        {
            var swatch = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new(0, 0, LegendEntrySpacing, LegendRowSpacing),
            };

            // Re-resolves the group's first original token, so the swatch matches how that state
            // renders in a rail.
            var ball = CreateLed(led.Token, size);
            ball.Margin = new(0, 0, gap, 0);
            ball.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            swatch.Children.Add(ball);

            var label = new System.Windows.Controls.TextBlock { Text = LegendName(led) };
            label.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "ArticleLedLegendTextStyle");
            swatch.Children.Add(label);

            if (showCount)
            {
                var tally = new System.Windows.Controls.TextBlock
                {
                    Text = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Strings.MarkdownStrings.LedLegend_Count,
                        count),
                    Margin = new(LegendCountGap, 0, 0, 0),
                };
                tally.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "ArticleDataValueTextStyle");
                swatch.Children.Add(tally);
            }

            panel.Children.Add(swatch);
        }

        return panel;
    }

    /// <summary>
    /// Exactly one of four looks is chosen: unlit is a ring only; blinking is a ring around a
    /// glowing core; dim is a ring over a translucent fill; lit is a solid glowing disc. Blinking
    /// is tested before dim, so "dim-red*" draws as blinking.
    /// </summary>
    internal static System.Windows.Controls.Border CreateLed(string colorToken, double size)
    {
        var led = Resolve(colorToken);
        var ring = WpfElementFactory.Space("ArticleLedRingThickness");
        var brushKey = led.Color.BrushKey;
        var border = new System.Windows.Controls.Border
        {
            Width = size,
            Height = size,
            CornerRadius = new(size / 2),
        };

        // Resolve clears dim and blink for unlit colors, so every off or unknown token lands here.
        if (led.Color.IsUnlit)
        {
            border.BorderThickness = new(ring);
            border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, brushKey);
        }
        else if (led.IsBlinking)
        {
            border.BorderThickness = new(ring);
            // Padding leaves a visible gap between ring and core. The unsized core stretches into
            // what remains.
            border.Padding = new(BlinkGap);
            border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, brushKey);

            var core = new System.Windows.Controls.Border
            {
                CornerRadius = new(size / 2),
                Effect = CreateGlow(brushKey, CoreGlowRadius),
            };
            core.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, brushKey);
            border.Child = core;
        }
        else if (led.IsDim)
        {
            border.BorderThickness = new(ring);
            border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, brushKey);
            // This fill is a new brush built from the color found now. Unlike the ring, it does
            // not follow later resource changes, and it turns transparent when the key resolves to
            // no solid brush.
            border.Background = new System.Windows.Media.SolidColorBrush(ColorOf(brushKey))
            {
                Opacity = WpfElementFactory.Space("LedDimOpacity"),
            };
        }
        else
        {
            border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, brushKey);
            border.Effect = CreateGlow(brushKey, LitGlowRadius);
        }

        System.Windows.Automation.AutomationProperties.SetName(border, SpokenName(led));
        return border;
    }

    /// <summary>
    /// Unknown tokens yield the localized name of "off".
    /// </summary>
    internal static string ColorName(string colorToken) => Resolve(colorToken).Color.Name();

    /// <summary>
    /// Each bar becomes a vertical track filled from the bottom, with a value line and a side/color
    /// label beneath. Percentages are clamped to 0..100.
    /// </summary>
    internal static System.Windows.Controls.StackPanel CreateSideBars(
        IReadOnlyList<(string Side, string LedColor, int PercentFull)> bars)
    {
        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
        };

        for (var index = 0; index < bars.Count; index++)
        {
            var (side, colorToken, percent) = bars[index];
            var color = Resolve(colorToken).Color;
            var value = Math.Clamp(percent, 0, 100);

            var track = CreateTrack(color, SideBarCornerRadius);
            track.Width = WpfElementFactory.Space("ArticleSideBarWidth");
            track.Height = WpfElementFactory.Space("ArticleSideBarHeight");
            track.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            var fill = CreateFill(color.BrushKey, new(SideBarFillCornerRadius));
            var meter = new System.Windows.Controls.Grid();
            // Star rows weighted 100-value and value place the fill in the bottom share. At 30%
            // the rows are 70* and 30*; at 0 or 100 one row collapses to nothing.
            meter.RowDefinitions.Add(new()
            {
                Height = new(100 - value, System.Windows.GridUnitType.Star),
            });
            meter.RowDefinitions.Add(new()
            {
                Height = new(value, System.Windows.GridUnitType.Star),
            });
            System.Windows.Controls.Grid.SetRow(fill, 1);
            meter.Children.Add(fill);
            track.Child = meter;

            var unit = new System.Windows.Controls.StackPanel
            {
                MinWidth = SideBarMinWidth,
                Margin = new(0, 0, index < bars.Count - 1 ? SideBarSpacing : 0, 0),
            };
            unit.Children.Add(track);
            unit.Children.Add(CreateBarValue(value, new(0, BarTextGap, 0, 0)));
            unit.Children.Add(CreateBarLabel(side, color, new(0, BarLabelGap, 0, 0)));
            panel.Children.Add(unit);
        }

        // The spoken name uses the raw side text rather than the localized SideName, and
        // BarSpokenName clamps the percent itself.
        System.Windows.Automation.AutomationProperties.SetName(
            panel,
            string.Join(", ", bars.Select(bar => BarSpokenName(bar.Side, bar.LedColor, bar.PercentFull))));

        return panel;
    }

    internal static System.Windows.Controls.StackPanel CreateRowBar(string side, string colorToken, int percent)
    {
        var color = Resolve(colorToken).Color;
        var value = Math.Clamp(percent, 0, 100);
        var measureHeight = WpfElementFactory.Space("MeterHeight");
        // Half the height as radius gives the track pill-shaped ends.
        var cornerRadius = measureHeight / 2;

        var track = CreateTrack(color, cornerRadius);
        track.Width = WpfElementFactory.Space("ArticleRowBarWidth");
        track.Height = measureHeight;
        track.VerticalAlignment = System.Windows.VerticalAlignment.Center;

        // The CornerRadius order is top-left, top-right, bottom-right, bottom-left. The fill's
        // left corners are square, and its right corners use one less than the track radius. With
        // a height of 8 that is radius 4 for the track and 3 for the fill.
        var fill = CreateFill(color.BrushKey, new(0, cornerRadius - 1, cornerRadius - 1, 0));
        var meter = new System.Windows.Controls.Grid();
        meter.ColumnDefinitions.Add(new()
        {
            Width = new(value, System.Windows.GridUnitType.Star),
        });
        // Column weights mirror the vertical case: at 40% the columns are 40* and 60*.
        meter.ColumnDefinitions.Add(new()
        {
            Width = new(100 - value, System.Windows.GridUnitType.Star),
        });
        // No column is set, so the fill sits in column 0, the value-weighted one.
        meter.Children.Add(fill);
        track.Child = meter;

        var unit = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                track,
                CreateBarValue(value, new(RowBarTextGap, 0, 0, 0)),
                CreateBarLabel(side, color, new(RowBarTextGap, 0, 0, 0)),
            },
        };

        System.Windows.Automation.AutomationProperties.SetName(
            unit,
            BarSpokenName(side, colorToken, percent));

        return unit;
    }

    /// <summary>
    /// Ignores case, so "Row" and "ROW" also select the horizontal layout.
    /// </summary>
    internal static bool IsRowSide(string side) => string.Equals(side, RowSide, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The translucent tint of the bar color is set locally, so the style applied afterwards cannot
    /// override Background, because local values outrank style setters.
    /// </summary>
    private static System.Windows.Controls.Border CreateTrack(LedColor color, double cornerRadius)
    {
        var track = new System.Windows.Controls.Border
        {
            CornerRadius = new(cornerRadius),
            Background = new System.Windows.Media.SolidColorBrush(ColorOf(color.BrushKey))
            {
                Opacity = WpfElementFactory.Space("ArticleLedTrackTint"),
            },
        };
        track.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "ArticleBarTrackStyle");
        return track;
    }

    private static System.Windows.Controls.Border CreateFill(
        string brushKey,
        System.Windows.CornerRadius cornerRadius)
    {
        var fill = new System.Windows.Controls.Border { CornerRadius = cornerRadius };
        // A dynamic reference, so the fill follows the brush resource if it changes.
        fill.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, brushKey);
        return fill;
    }

    private static System.Windows.Controls.TextBlock CreateBarValue(
        int percent,
        System.Windows.Thickness margin)
    {
        // Receives an already clamped percent from both callers.
        var value = new System.Windows.Controls.TextBlock
        {
            Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.MarkdownStrings.LedBar_Value,
                percent),
            Margin = margin,
        };
        value.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "ArticleBarValueTextStyle");
        return value;
    }

    private static System.Windows.Controls.TextBlock CreateBarLabel(
        string side,
        LedColor color,
        System.Windows.Thickness margin)
    {
        // Pairs the localized side name with the color name; unknown colors show the off name.
        var label = new System.Windows.Controls.TextBlock
        {
            Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.MarkdownStrings.LedBar_Label,
                SideName(side),
                color.Name()),
            Margin = margin,
        };
        label.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "ArticleBarLabelTextStyle");
        return label;
    }

    /// <summary>
    /// Sides other than left, right and row are shown exactly as written.
    /// </summary>
    private static string SideName(string side)
    {
        if (string.Equals(side, LeftSide, StringComparison.OrdinalIgnoreCase))
            return Strings.MarkdownStrings.LedBar_Side_Left;
        if (string.Equals(side, RightSide, StringComparison.OrdinalIgnoreCase))
            return Strings.MarkdownStrings.LedBar_Side_Right;
        return IsRowSide(side) ? Strings.MarkdownStrings.LedBar_Side_Row : side;
    }

    /// <summary>
    /// Clamps on its own because callers pass the raw percent here.
    /// </summary>
    private static string BarSpokenName(string side, string colorToken, int percent) =>
        string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.MarkdownStrings.LedBar_AutomationName,
            side,
            ColorName(colorToken),
            Math.Clamp(percent, 0, 100));

    /// <summary>
    /// Zero depth centers the shadow under the element, so it reads as an even halo rather than an
    /// offset shadow.
    /// </summary>
    private static System.Windows.Media.Effects.DropShadowEffect CreateGlow(string brushKey, double radius) =>
        new()
        {
            Color = ColorOf(brushKey),
            BlurRadius = radius,
            ShadowDepth = 0,
            Opacity = GlowOpacity,
        };

    /// <summary>
    /// Searches application resources. With no running Application, or a resource that is not a
    /// SolidColorBrush, it returns transparent, and glows and tints vanish.
    /// </summary>
    private static System.Windows.Media.Color ColorOf(string brushKey) =>
        System.Windows.Application.Current?.TryFindResource(brushKey) is System.Windows.Media.SolidColorBrush brush
            ? brush.Color
            : System.Windows.Media.Colors.Transparent;

    /// <summary>
    /// The blink suffix is removed before the prefix is checked, so "Dim-Red*" gives ("Red", true,
    /// true), while "dim-*red" keeps "*red" and stays unknown.
    /// </summary>
    private static (string Token, bool IsDim, bool IsBlinking) Parse(string colorToken)
    {
        var isBlinking = colorToken.EndsWith(BlinkSuffix, StringComparison.Ordinal);
        var token = isBlinking ? colorToken[..^BlinkSuffix.Length] : colorToken;
        var isDim = token.StartsWith(DimPrefix, StringComparison.OrdinalIgnoreCase);
        return (isDim ? token[DimPrefix.Length..] : token, isDim, isBlinking);
    }

    private static ResolvedLed Resolve(string colorToken)
    {
        var (token, isDim, isBlinking) = Parse(colorToken);
        // Unknown tokens fall back to the off entry rather than failing.
        var color = Colors.TryGetValue(token, out var known) ? known : Colors[OffToken];
        // The original token is kept for later re-rendering. Dim and blink are cleared on unlit
        // colors, so "off*" behaves like "off".
        return new(
            colorToken,
            color,
            isDim && !color.IsUnlit,
            isBlinking && !color.IsUnlit);
    }

    /// <summary>
    /// Blinking takes precedence over dim, matching how CreateLed draws a token carrying both.
    /// </summary>
    private static string SpokenName(ResolvedLed led)
    {
        if (led.IsBlinking)
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.MarkdownStrings.LedState_Blinking,
                led.Color.Name());
        if (led.IsDim)
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.MarkdownStrings.LedState_Dim,
                led.Color.Name());
        return led.Color.Name();
    }

    /// <summary>
    /// Same precedence as SpokenName, but uses the legend's own localized phrasings.
    /// </summary>
    private static string LegendName(ResolvedLed led)
    {
        if (led.IsBlinking)
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.MarkdownStrings.LedLegend_Blinking,
                led.Color.Name());
        if (led.IsDim)
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.MarkdownStrings.LedLegend_Dim,
                led.Color.Name());
        return led.Color.Name();
    }

    /// <summary>
    /// Names are functions so text follows the current UI language; IsUnlit selects the ring-only
    /// look and suppresses modifiers.
    /// </summary>
    private sealed record LedColor(
        string BrushKey,
        Func<string> Name,
        bool IsUnlit = false);

    private sealed record ResolvedLed(
        string Token,
        LedColor Color,
        bool IsDim,
        bool IsBlinking)
    {
        /// <summary>
        /// Grouping key for legends. It uses the current-culture name, so colors sharing a
        /// localized name merge, e.g. "Amber|False|True" for both "amber*" and "yellow*".
        /// </summary>
        public string Key => $"{Color.Name()}|{IsDim}|{IsBlinking}";
    }
}
