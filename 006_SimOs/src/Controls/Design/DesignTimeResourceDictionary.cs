/*
 * Replaces the base ResourceDictionary's private merged-dictionary collection, found by
 * reflection, with a collection that drops every insert unless the designer is running. Merged
 * dictionaries therefore take effect only at design time.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace SimOs.Controls.Design;

/// <summary>
/// ResourceDictionary whose merged dictionaries are only loaded at design time.
/// </summary>
public class DesignTimeResourceDictionary : ResourceDictionary
{
    private readonly ObservableCollection<ResourceDictionary> _noopMergedDictionaries = new NoopObservableCollection<ResourceDictionary>();

    public DesignTimeResourceDictionary()
    {
        var mergedDictionaries = typeof(ResourceDictionary).GetField(
            "_mergedDictionaries",
            BindingFlags.Instance | BindingFlags.NonPublic);

        // When the private field is not found, the normal collection stays and merged dictionaries
        // also load at run time.
        if (mergedDictionaries == null)
        {
            return;
        }

        mergedDictionaries.SetValue(this, _noopMergedDictionaries);
    }

    private class NoopObservableCollection<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                base.InsertItem(index, item);
            }
        }
    }
}
