/*
 * Attaches to a ScrollViewer and, once it has loaded, uses reflection to swap its non-public
 * ScrollInfo for a ScrollInfoAdapter that wraps the original.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;

namespace SimOs.Controls.Behaviors;

public class SmoothScrollViewerBehavior : Behavior<ScrollViewer>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        
        AssociatedObject.Loaded += ScrollViewerLoaded;
    }

    // 创建并替换关联ScrollViewer的ScrollInfo
    private void ScrollViewerLoaded(object sender, RoutedEventArgs e)
    {
        PropertyInfo scrollInfoProperty = AssociatedObject.GetType().GetProperty("ScrollInfo", BindingFlags.Instance | BindingFlags.NonPublic);

        IScrollInfo currentScrollInfo = (IScrollInfo)scrollInfoProperty.GetValue(AssociatedObject);
        // Loaded can fire again, for example after the viewer is re-added to the tree, so this
        // check keeps the adapter from wrapping an adapter.
        if (currentScrollInfo is ScrollInfoAdapter)
        {
            return;
        }

        scrollInfoProperty.SetValue(AssociatedObject, new ScrollInfoAdapter(currentScrollInfo), null);
    }
}
