/*
 * Makes one left press on an editable ComboBox's text area open its dropdown. A tunnelling
 * PreviewMouseDown handler is attached or detached as the flag changes, and it acts only when the
 * dropdown is closed and the template has a PART_EditableTextBox.
 */
namespace SimOs.Controls.Behaviors;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// Opens an editable ComboBox dropdown from the first primary click on its text surface.
/// The ComboBox remains Click-to-Focus: existing keyboard focus and Enter commit wiring is untouched.
/// </summary>
public static class EditableComboBoxBehavior
{
    /// <summary>
    /// Keeps one cached delegate, so RemoveHandler matches the exact instance that AddHandler
    /// registered.
    /// </summary>
    private static readonly MouseButtonEventHandler PreviewMouseDownHandler = OnPreviewMouseDown;

    public static readonly DependencyProperty OpensOnFirstClickProperty = DependencyProperty.RegisterAttached(
        "OpensOnFirstClick",
        typeof(bool),
        typeof(EditableComboBoxBehavior),
        new PropertyMetadata(false, OnOpensOnFirstClickChanged));

    public static bool GetOpensOnFirstClick(DependencyObject element) => (bool)element.GetValue(OpensOnFirstClickProperty);

    public static void SetOpensOnFirstClick(DependencyObject element, bool value) => element.SetValue(OpensOnFirstClickProperty, value);

    private static void OnOpensOnFirstClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox comboBox)
        {
            return;
        }

        comboBox.RemoveHandler(Mouse.PreviewMouseDownEvent, PreviewMouseDownHandler);

        if ((bool)e.NewValue)
        {
            // handledEventsToo is true, so this handler still runs after an earlier handler has
            // marked the event handled.
            comboBox.AddHandler(Mouse.PreviewMouseDownEvent, PreviewMouseDownHandler, true);
        }
    }

    private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left ||
            sender is not ComboBox comboBox ||
            comboBox.IsDropDownOpen ||
            comboBox.Template?.FindName("PART_EditableTextBox", comboBox) is not TextBox textBox)
        {
            return;
        }

        // Only presses on the editable TextBox or its descendants open the dropdown. Presses on
        // the toggle button or other template parts are left to the ComboBox.
        if (e.OriginalSource is Visual originalSource &&
            (ReferenceEquals(originalSource, textBox) || textBox.IsAncestorOf(originalSource)))
        {
            comboBox.IsDropDownOpen = true;
        }
    }
}
