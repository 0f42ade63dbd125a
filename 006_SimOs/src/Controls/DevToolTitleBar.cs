using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using Data = System.Windows.Data;
using Primitives = System.Windows.Controls.Primitives;

namespace SimOs.Controls;

/// <summary>
/// This is a <see cref="TitleBar"/> whose trailing content holds a pre-release badge
/// and a keep-on-top toggle.
/// </summary>
public class DevToolTitleBar : TitleBar
{
    /// <summary>
    /// Replacing the default style key would leave this control unstyled, so the constructor points
    /// back at the base title bar style.
    /// </summary>
    public DevToolTitleBar()
    {
        // A resource reference rather than a lookup keeps the base style following theme changes
        // made after construction.
        SetResourceReference(StyleProperty, typeof(TitleBar));
        KeepOnTopToggle = CreateKeepOnTopToggle();
        // SetCurrentValue keeps the trailing content a default that a style or local value from
        // markup can still replace.
        SetCurrentValue(TrailingContentProperty, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                new PreReleaseBadge
                {
                    // The badge is aligned to the top with its own margin so that it lines up with
                    // the toggle inside the title bar.
                    Margin = new Thickness(4, 3, 4, 3),
                    VerticalAlignment = VerticalAlignment.Top
                },
                KeepOnTopToggle
            }
        });
    }

    /// <summary>The keep-on-top toggle, bound to the hosting window's <see cref="Window.Topmost"/>.</summary>
    public Primitives.ToggleButton KeepOnTopToggle { get; }

    /// <summary>Creates the keep-on-top toggle, so that every dev tool can offer it by default.</summary>
    private static Primitives.ToggleButton CreateKeepOnTopToggle()
    {
        Primitives.ToggleButton toggle = new();
        toggle.VerticalAlignment = VerticalAlignment.Top;
        toggle.ToolTip = SimOs.Resources.Strings.DevToolsStrings.KeepOnTop_Label;
        AutomationProperties.SetName(toggle, SimOs.Resources.Strings.DevToolsStrings.KeepOnTop_Label);
        toggle.SetResourceReference(StyleProperty, _KeepOnTopToggleStyleKey);
        // The binding resolves only once the toggle sits inside a Window, and it is two-way so
        // that ticking the toggle sets Topmost and any other change to Topmost shows on the
        // toggle.
        toggle.SetBinding(Primitives.ToggleButton.IsCheckedProperty, new Data.Binding(nameof(Window.Topmost))
        {
            RelativeSource = new Data.RelativeSource(Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            Mode = Data.BindingMode.TwoWay
        });

        return toggle;
    }

    private const string _KeepOnTopToggleStyleKey = "DevToolKeepOnTopToggleStyle";
}
