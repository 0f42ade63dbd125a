/*
 * Shows one colored pill for each pre-release marker, and collapses itself when there are none.
 * The Markers property starts from PreReleaseBuild.Markers and rebuilds the pills whenever it
 * changes. Each kind maps to an accent brush and an optional glow taken from resources. When there
 * is no glow resource, a blue drop shadow is made from the accent color. The accent is also
 * applied as a faded fill and a faded border.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using SimOs.Core;

namespace SimOs.Controls;

public partial class PreReleaseBadge : UserControl
{
    /// <summary>
    /// Any change to the value clears the pills and builds them again through the change callback.
    /// </summary>
    public static readonly DependencyProperty MarkersProperty =
        DependencyProperty.Register(
            nameof(Markers),
            typeof(IReadOnlyList<PreReleaseKind>),
            typeof(PreReleaseBadge),
            new PropertyMetadata(null, (d, _) => ((PreReleaseBadge)d).Rebuild()));

    public PreReleaseBadge()
    {
        InitializeComponent();
        // SetCurrentValue sets the default without replacing a binding or a value set in markup.
        // The explicit Rebuild below covers the case where the value equals the default null and
        // so raises no change callback.
        SetCurrentValue(MarkersProperty, PreReleaseBuild.Markers);
        Rebuild();
    }

    public IReadOnlyList<PreReleaseKind> Markers
    {
        get => (IReadOnlyList<PreReleaseKind>)GetValue(MarkersProperty);
        set => SetValue(MarkersProperty, value);
    }

    /// <summary>
    /// Kinds that are not listed fall back to PrimaryFillBrush. FindResource throws if a key cannot
    /// be resolved.
    /// </summary>
    public static string BrushKey(PreReleaseKind kind) => kind switch
    {
        PreReleaseKind.Alpha => "AmberBrush",
        PreReleaseKind.Beta => "LedGuideBlueBrush",
        PreReleaseKind.ReleaseCandidate => "TealBrush",
        PreReleaseKind.Dev => "DangerSoftTextBrush",
        _ => "PrimaryFillBrush"
    };

    /// <summary>
    /// Beta and unknown kinds get null here, so CreatePill builds a glow in code. That path casts
    /// the accent to SolidColorBrush, so those brushes must be solid colors.
    /// </summary>
    private static string? GlowKey(PreReleaseKind kind) => kind switch
    {
        PreReleaseKind.Alpha => "StatusGlowCaution",
        PreReleaseKind.Beta => null,
        PreReleaseKind.ReleaseCandidate => "StatusGlowSuccess",
        PreReleaseKind.Dev => "StatusGlowCritical",
        _ => null
    };

    /// <summary>
    /// A shadow depth of zero centers the shadow on the dot, so it shows as a glow in the accent
    /// color.
    /// </summary>
    private static DropShadowEffect BlueGlow(SolidColorBrush brush) => new()
    {
        BlurRadius = 7,
        Opacity = 0.65,
        ShadowDepth = 0,
        Color = brush.Color
    };

    /// <summary>
    /// The brush is cloned so that the shared resource brush is not changed. Freezing the copy
    /// makes it read-only.
    /// </summary>
    private static Brush Tint(Brush source, double opacity)
    {
        var copy = source.CloneCurrentValue();
        copy.Opacity = opacity;
        copy.Freeze();
        return copy;
    }

    private void Rebuild()
    {
        // The method does nothing until the markup's PillHost panel is there.
        if (PillHost is null)
        {
            return;
        }

        PillHost.Children.Clear();
        // A null marker list is treated as empty, so the badge collapses.
        var markers = Markers ?? [];
        Visibility = markers.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var marker in markers)
        {
            PillHost.Children.Add(CreatePill(marker));
        }
    }

    private Border CreatePill(PreReleaseKind kind)
    {
        var accent = (Brush)FindResource(BrushKey(kind));
        var glowKey = GlowKey(kind);
        var dot = new Ellipse
        {
            Style = (Style)FindResource("AtlasStatusDotBaseStyle"),
            Fill = accent,
            Effect = glowKey is null ? BlueGlow((SolidColorBrush)accent) : (Effect)FindResource(glowKey),
            Margin = new Thickness(0, 0, 7, 0)
        };

        var text = new TextBlock
        {
            Name = "PreReleasePillText",
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            Foreground = accent,
            Text = PreReleaseBuild.LabelOf(kind)
        };

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(dot);
        content.Children.Add(text);

        return new Border
        {
            Style = (Style)FindResource("AtlasStatusPillStyle"),
            MinHeight = 24,
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(3, 0, 3, 0),
            Background = Tint(accent, 0.16),
            BorderBrush = Tint(accent, 0.50),
            Child = content
        };
    }
}
