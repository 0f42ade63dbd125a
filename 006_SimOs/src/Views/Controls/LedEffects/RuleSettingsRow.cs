/*
 * A focus-free ContentControl whose content is the input and whose label, unit, hint and
 * hint-placement values are dependency properties that a style or template can read.
 * IsNarrowLayout is an attached property that inherits down the tree, so setting it once on a
 * container switches every row inside it.
 */
using System.Windows;
using System.Windows.Controls;

namespace SimOs.Views.Controls.LedEffects;

/// <summary>
/// A settings-dialog row: label, input content, optional unit, and a trailing hint that may
/// span the row (see <see cref="HintSpansRowProperty" />).
/// </summary>
public class RuleSettingsRow : ContentControl
{
    /// <summary>
    /// The string properties default to an empty string rather than null, so an unset label, unit
    /// or hint reads as empty text.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(
            nameof(Label),
            typeof(string),
            typeof(RuleSettingsRow),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(
            nameof(Unit),
            typeof(string),
            typeof(RuleSettingsRow),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(
            nameof(Hint),
            typeof(string),
            typeof(RuleSettingsRow),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// The hint spans the row instead of sitting beside the input.
    /// </summary>
    public static readonly DependencyProperty HintSpansRowProperty =
        DependencyProperty.Register(
            nameof(HintSpansRow),
            typeof(bool),
            typeof(RuleSettingsRow),
            new PropertyMetadata(false));

    /// <summary>
    /// Because of the Inherits option, a value set on an ancestor reaches every descendant row
    /// unless a nearer element sets its own value.
    /// </summary>
    public static readonly DependencyProperty IsNarrowLayoutProperty =
        DependencyProperty.RegisterAttached(
            "IsNarrowLayout",
            typeof(bool),
            typeof(RuleSettingsRow),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// This overrides only the default value; a row can still be made focusable by setting
    /// Focusable explicitly.
    /// </summary>
    static RuleSettingsRow()
    {
        // A non-interactive wrapper: the row itself takes no focus.
        FocusableProperty.OverrideMetadata(typeof(RuleSettingsRow), new FrameworkPropertyMetadata(false));
    }

    public string Label
    {
        get => (string)this.GetValue(LabelProperty);
        set => this.SetValue(LabelProperty, value);
    }

    public string Unit
    {
        get => (string)this.GetValue(UnitProperty);
        set => this.SetValue(UnitProperty, value);
    }

    public string Hint
    {
        get => (string)this.GetValue(HintProperty);
        set => this.SetValue(HintProperty, value);
    }

    public bool HintSpansRow
    {
        get => (bool)this.GetValue(HintSpansRowProperty);
        set => this.SetValue(HintSpansRowProperty, value);
    }

    /// <summary>
    /// This static Get/Set pair follows the naming pattern that XAML uses to read and write the
    /// attached IsNarrowLayout property.
    /// </summary>
    public static bool GetIsNarrowLayout(DependencyObject element) =>
        (bool)element.GetValue(IsNarrowLayoutProperty);

    public static void SetIsNarrowLayout(DependencyObject element, bool value) =>
        element.SetValue(IsNarrowLayoutProperty, value);
}
