/*
 * Shows a telemetry-off message with a toggle whose checked state is tied two ways to
 * IsTelemetryEnabled. Flipping the toggle writes through this property to whatever the host has
 * bound it to.
 */
using System.Windows;
using System.Windows.Controls;

namespace SimOs.Views.Controls.Common;

public partial class TelemetryOffStateView : UserControl
{
    /// <summary>
    /// Two-way by default, so a host binding receives toggle changes without naming a mode.
    /// </summary>
    public static readonly DependencyProperty IsTelemetryEnabledProperty =
        DependencyProperty.Register(nameof(IsTelemetryEnabled), typeof(bool), typeof(TelemetryOffStateView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(TelemetryOffStateView),
            new PropertyMetadata(string.Empty));

    public TelemetryOffStateView()
    {
        InitializeComponent();
        // Must come after InitializeComponent, because the named toggle exists only once the
        // markup has loaded.
        TelemetryToggle.SetBinding(
            System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new System.Windows.Data.Binding(nameof(IsTelemetryEnabled))
            {
                Source = this,
                Mode = System.Windows.Data.BindingMode.TwoWay
            });
    }

    public bool IsTelemetryEnabled
    {
        get => (bool)GetValue(IsTelemetryEnabledProperty);
        set => SetValue(IsTelemetryEnabledProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }
}
