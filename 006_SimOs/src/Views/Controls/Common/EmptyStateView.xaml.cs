/*
 * A templated control with no visuals of its own that holds a symbol, a title, a description and
 * optional action content as dependency properties. Its look comes from a default style keyed on
 * its type, which binds to these properties. When they are unset, the symbol is
 * SymbolRegular.Empty, the texts are empty strings and the action content is null.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace SimOs.Views.Controls.Common;

public class EmptyStateView : Control
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol),
        typeof(SymbolRegular),
        typeof(EmptyStateView),
        new PropertyMetadata(SymbolRegular.Empty));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(EmptyStateView),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description),
        typeof(string),
        typeof(EmptyStateView),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ActionContentProperty = DependencyProperty.Register(
        nameof(ActionContent),
        typeof(object),
        typeof(EmptyStateView),
        new PropertyMetadata(null));

    static EmptyStateView()
    {
        // Points the default style lookup at this type. Without it the control would fall back to
        // the base Control style and show none of these properties.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(EmptyStateView),
            new FrameworkPropertyMetadata(typeof(EmptyStateView)));
    }

    [System.ComponentModel.Bindable(true)]
    [System.ComponentModel.Category("Appearance")]
    public SymbolRegular Symbol
    {
        // The cast matches the type given at registration.
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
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

    /// <summary>Optional action content.</summary>
    [System.ComponentModel.Bindable(true)]
    [System.ComponentModel.Category("Content")]
    public object? ActionContent
    {
        // Returned without a cast because the property is registered as object, so any content or
        // element fits.
        get => GetValue(ActionContentProperty);
        set => SetValue(ActionContentProperty, value);
    }
}
