/*
 * A templated control holding a title, a description and optional actions content as dependency
 * properties. A default style keyed on its type supplies the template that shows them. When unset,
 * the texts are empty strings and the actions are null.
 */
using System.Windows;
using System.Windows.Controls;

namespace SimOs.Views.Controls.Common;

public class PageHeader : Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(PageHeader),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description),
        typeof(string),
        typeof(PageHeader),
        new PropertyMetadata(string.Empty));

    /// <summary>
    /// Typed as object so a single element, a panel or any other content can go in the header's
    /// actions area.
    /// </summary>
    public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
        nameof(Actions),
        typeof(object),
        typeof(PageHeader),
        new PropertyMetadata(null));

    static PageHeader()
    {
        // Makes WPF look up the style keyed by this type instead of using the base Control style.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(PageHeader),
            new FrameworkPropertyMetadata(typeof(PageHeader)));
    }

    [System.ComponentModel.Bindable(true)]
    [System.ComponentModel.Category("Content")]
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    [System.ComponentModel.Bindable(true)]
    [System.ComponentModel.Category("Content")]
    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>Optional actions content.</summary>
    [System.ComponentModel.Bindable(true)]
    [System.ComponentModel.Category("Content")]
    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }
}
