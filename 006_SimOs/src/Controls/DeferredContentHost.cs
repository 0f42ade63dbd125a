/*
 * Puts off creating template content until layout first measures the element or a caller asks for
 * it. Realize builds a ContentPresenter from ContentTemplate once, binds its content to this
 * element's DataContext, and applies the template right away. It then adopts the template's root
 * as the single logical child and raises Realized. Until that happens the host has no visual
 * children and arranges nothing.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace SimOs.Controls;

[ContentProperty(nameof(ContentTemplate))]
public sealed class DeferredContentHost : FrameworkElement
{
    private ContentPresenter? _presenter;
    private FrameworkElement? _root;

    public DataTemplate? ContentTemplate { get; set; }
    public bool IsRealized => _presenter is not null;
    public event EventHandler? Realized;

    protected override int VisualChildrenCount => _presenter is null ? 0 : 1;
    protected override IEnumerator LogicalChildren =>
        (_root is null ? Array.Empty<object?>() : new object?[] { _root }).GetEnumerator();

    /// <summary>
    /// Idempotent. Once a presenter exists, later calls return early, so Realized is raised at most
    /// once.
    /// </summary>
    public void Realize()
    {
        if (_presenter is not null)
        {
            return;
        }

        _presenter = new ContentPresenter { ContentTemplate = ContentTemplate };
        AddVisualChild(_presenter);
        // An empty Binding targets the inherited DataContext itself, so the template sees the same
        // data as the host.
        _presenter.SetBinding(ContentPresenter.ContentProperty, new Binding());
        // Expands the template now, so its root and named elements exist before the first layout
        // pass.
        _presenter.ApplyTemplate();

        if (VisualTreeHelper.GetChildrenCount(_presenter) > 0 &&
            VisualTreeHelper.GetChild(_presenter, 0) is FrameworkElement root)
        {
            _root = root;
            AddLogicalChild(root);
        }

        Realized?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Realizes first, so named parts can be looked up before the host is ever measured. A name
    /// that is missing or of the wrong type throws InvalidOperationException.
    /// </summary>
    public T FindTemplateElement<T>(string name) where T : class
    {
        Realize();
        return (ContentTemplate!.FindName(name, _presenter!) as T) ??
               throw new InvalidOperationException($"The deferred content has no {typeof(T).Name} named '{name}'.");
    }

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0 || _presenter is null)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        return _presenter;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        Realize();
        _presenter!.Measure(availableSize);
        return _presenter.DesiredSize;
    }

    /// <summary>
    /// Before realization the presenter is null and arranging does nothing. The full final size is
    /// always claimed.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        _presenter?.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
