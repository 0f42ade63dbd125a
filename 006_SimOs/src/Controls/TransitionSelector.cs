/*
 * Base selector that, unless overridden, returns no transition for any pair of old and new
 * content.
 */
using System.Windows;

namespace SimOs.Controls;

public class TransitionSelector : DependencyObject
{
    public virtual Transition SelectTransition(object oldContent, object newContent)
    {
        return null;
    }
}
