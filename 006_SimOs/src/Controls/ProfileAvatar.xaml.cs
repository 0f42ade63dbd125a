/*
 * Code-behind for a WPF user control showing an account profile as an avatar; all its state lives
 * in four dependency properties that can be set from markup, styles or bindings, and their values
 * change how the control is drawn.
 */
using System.Windows;
using System.Windows.Controls;
using SimOs.ViewModels;

namespace SimOs.Controls;

/// <summary>
/// Renders an account profile as a circular avatar with a live photo on top
/// of an initials disc.
/// </summary>
public partial class ProfileAvatar : UserControl
{
    /// <summary>
    /// Registered with no metadata, so the default is null and there is no change callback.
    /// </summary>
    public static readonly DependencyProperty ProfileProperty =
        DependencyProperty.Register(
            nameof(Profile),
            typeof(AccountProfileViewModel),
            typeof(ProfileAvatar));

    public AccountProfileViewModel? Profile
    {
        // Bindings and styles set the dependency property directly without calling this wrapper,
        // so any logic added here would not run for them.
        get => (AccountProfileViewModel?)GetValue(ProfileProperty);
        set => SetValue(ProfileProperty, value);
    }

    /// <summary>
    /// Optional explicit Width for the initials TextBlock. Defaults to
    /// auto-sizing.
    /// </summary>
    public static readonly DependencyProperty InitialsWidthProperty =
        DependencyProperty.Register(nameof(InitialsWidth), typeof(double), typeof(ProfileAvatar),
            new PropertyMetadata(double.NaN));

    /// <summary>
    /// The NaN default is the value WPF sizing treats as Auto.
    /// </summary>
    public double InitialsWidth
    {
        get => (double)GetValue(InitialsWidthProperty);
        set => SetValue(InitialsWidthProperty, value);
    }

    public static readonly DependencyProperty InitialsHeightProperty =
        DependencyProperty.Register(nameof(InitialsHeight), typeof(double), typeof(ProfileAvatar),
            new PropertyMetadata(double.NaN));

    public double InitialsHeight
    {
        get => (double)GetValue(InitialsHeightProperty);
        set => SetValue(InitialsHeightProperty, value);
    }

    /// <summary>
    /// Defaults to 14 device-independent units.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(ProfileAvatar),
            new PropertyMetadata(14d));

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public ProfileAvatar()
    {
        // Loads the compiled markup, so named parts exist only after this call.
        InitializeComponent();
    }
}
