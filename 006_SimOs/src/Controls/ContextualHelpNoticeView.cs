/*
 * Renders a ContextualHelpNotice as a WPF element tree and places it in Content, rebuilding the
 * whole tree whenever the notice or the action command changes. The notice state selects an icon
 * geometry, a stroke brush and a surface style as resource keys. The Applies state gets a compact
 * icon-and-line layout, and every other state gets a bordered grid with a title, an optional body
 * and an optional action button. Resources are attached with SetResourceReference, so theme
 * changes restyle the tree without a rebuild. Both layouts set an automation name and a polite
 * live setting so changes can be announced.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using SimOs.Core.Content.ContextualHelp;

namespace SimOs.Controls;

public sealed class ContextualHelpNoticeView : ContentControl
{
    /// <summary>
    /// Used both for the icon's width and height and for the first grid column's width, so the
    /// column always fits the icon exactly.
    /// </summary>
    private const double IconSize = 16;
    private const double IconGap = 10;
    /// <summary>
    /// In the compact layout the gap is a right margin on the icon, while the grid layout uses
    /// IconGap as its own spacer column.
    /// </summary>
    private const double QuietIconGap = 8;
    /// <summary>
    /// Pushes the top-aligned icon down by this amount in the grid layout only.
    /// </summary>
    private const double IconOffset = 2;
    private const double BodyGap = 2;
    private const double ActionGap = 10;

    /// <summary>
    /// The view itself takes no focus or tab stop, but the action button it creates stays focusable
    /// on its own.
    /// </summary>
    public ContextualHelpNoticeView()
    {
        Focusable = false;
        IsTabStop = false;
    }

    public static readonly DependencyProperty NoticeProperty = DependencyProperty.Register(
        nameof(Notice),
        typeof(ContextualHelpNotice),
        typeof(ContextualHelpNoticeView),
        new PropertyMetadata(null, OnNoticeChanged));

    public ContextualHelpNotice Notice
    {
        get => (ContextualHelpNotice)GetValue(NoticeProperty);
        set => SetValue(NoticeProperty, value);
    }

    public static readonly DependencyProperty ActionCommandProperty = DependencyProperty.Register(
        nameof(ActionCommand),
        typeof(ICommand),
        typeof(ContextualHelpNoticeView),
        new PropertyMetadata(null, OnActionCommandChanged));

    public ICommand ActionCommand
    {
        get => (ICommand)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    private static void OnNoticeChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
    {
        (source as ContextualHelpNoticeView)?.Rebuild();
    }

    /// <summary>
    /// The button's Command is copied from ActionCommand when the tree is built rather than bound,
    /// so a new command needs a full rebuild to reach the button.
    /// </summary>
    private static void OnActionCommandChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
    {
        (source as ContextualHelpNoticeView)?.Rebuild();
    }

    private void Rebuild()
    {
        // SetCurrentValue keeps any binding on Content in place. A null notice clears the content.
        SetCurrentValue(ContentProperty, Notice is { } notice ? Build(notice) : null);
    }

    /// <summary>
    /// Maps a state to three resource keys. Applies returns an empty surface style that is never
    /// used because its layout has no surface. Any state not listed falls through to the plug
    /// geometry with the neutral style.
    /// </summary>
    private static (string Glyph, string Stroke, string? SurfaceStyle) Appearance(ContextualHelpState state)
    {
        return state switch
        {
            ContextualHelpState.Applies => (
                "ContextualHelpCheckGeometry",
                "SystemFillColorSuccessBrush",
                string.Empty),
            ContextualHelpState.DoesNotApply => (
                "ContextualHelpSlashGeometry",
                "TextFillColorSecondaryBrush",
                "AtlasAlertNeutralStyle"),
            ContextualHelpState.NotSupported => (
                "ContextualHelpFirmwareGeometry",
                "SystemFillColorCautionBrush",
                "AtlasAlertWarningStyle"),
            ContextualHelpState.NotConfigured => (
                "ContextualHelpSlidersGeometry",
                "AccentTextBrush",
                "AtlasAlertNeutralStyle"),
            ContextualHelpState.Disconnected => (
                "ContextualHelpUnpluggedGeometry",
                "SystemFillColorCautionBrush",
                "AtlasAlertWarningStyle"),
            _ => (
                "ContextualHelpPlugGeometry",
                "TextFillColorSecondaryBrush",
                "AtlasAlertNeutralStyle")
        };
    }

    private static ContextualHelpIcon CreateIcon(string glyph, string stroke)
    {
        var icon = new ContextualHelpIcon { Width = IconSize, Height = IconSize };
        icon.SetResourceReference(ContextualHelpIcon.GlyphProperty, glyph);
        icon.SetResourceReference(ContextualHelpIcon.StrokeProperty, stroke);
        return icon;
    }

    /// <summary>
    /// Builds one wrapping TextBlock from the runs. A value run takes valueStyle when one is given
    /// and otherwise becomes semibold in the primary text brush. For example, title runs pass null,
    /// so values in a title are semibold, while body runs use the value style.
    /// </summary>
    private static TextBlock CreateText(IReadOnlyList<ContextualHelpText> runs, string style, string? valueStyle)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(FrameworkElement.StyleProperty, style);

        foreach (var run in runs)
        {
            var inline = new Run(run.Text);
            if (run.IsValue && valueStyle is not null)
            {
                inline.SetResourceReference(FrameworkElement.StyleProperty, valueStyle);
            }
            else if (run.IsValue)
            {
                inline.FontWeight = FontWeights.SemiBold;
                inline.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");
            }

            text.Inlines.Add(inline);
        }

        return text;
    }

    private FrameworkElement Build(ContextualHelpNotice notice)
    {
        var (glyph, stroke, surfaceStyle) = Appearance(notice.State);
        var icon = CreateIcon(glyph, stroke);

        // The Applies state skips the border, body and button and shows only the icon beside a
        // single title line.
        if (notice.State == ContextualHelpState.Applies)
        {
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Margin = new Thickness(0, 0, QuietIconGap, 0);
            var line = CreateText(notice.Title, "ContextualHelpQuietNoticeTextStyle", null);
            line.VerticalAlignment = VerticalAlignment.Center;

            var quiet = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { icon, line }
            };
            // The automation name uses the plain TitleText instead of the separate inline runs.
            AutomationProperties.SetName(quiet, notice.TitleText);
            AutomationProperties.SetLiveSetting(quiet, AutomationLiveSetting.Polite);
            return quiet;
        }

        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, IconOffset, 0, 0);

        var grid = new Grid();
        // The columns are icon, gap and text. With 300 units available, the star column gets 300 −
        // 16 − 10 = 274.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IconSize) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IconGap) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var panel = new StackPanel();
        panel.Children.Add(CreateText(notice.Title, "ContextualHelpNoticeTitleTextStyle", null));

        if (notice.HasBody)
        {
            var body = CreateText(notice.Body, "ContextualHelpNoticeBodyTextStyle",
                "ContextualHelpNoticeValueStyle");
            body.Margin = new Thickness(0, BodyGap, 0, 0);
            panel.Children.Add(body);
        }

        if (notice.HasAction)
        {
            // A button is shown only when the notice has an action. Clicking it runs whatever
            // ActionCommand held when this tree was built.
            var button = new Wpf.Ui.Controls.Button
            {
                Content = notice.ActionLabel,
                Command = ActionCommand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, ActionGap, 0, 0)
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "AtlasButtonSecondaryStyle");
            AutomationProperties.SetAutomationId(button, "ContextualHelpNoticeAction");
            panel.Children.Add(button);
        }

        Grid.SetColumn(icon, 0);
        Grid.SetColumn(panel, 2);
        grid.Children.Add(icon);
        grid.Children.Add(panel);

        var surface = new Border
        {
            Child = grid,
            Padding = new Thickness(14, 11, 14, 12)
        };
        // The null-forgiving operator holds because Appearance gives a non-null surface style for
        // every non-Applies state.
        surface.SetResourceReference(FrameworkElement.StyleProperty, surfaceStyle!);
        // A notice with a body is read aloud as "Title. Body", and without one only the title is
        // read.
        AutomationProperties.SetName(surface,
            notice.HasBody ? $"{notice.TitleText}. {notice.BodyText}" : notice.TitleText);
        AutomationProperties.SetLiveSetting(surface, AutomationLiveSetting.Polite);
        return surface;
    }
}
