/*
 * Chooses an item's template by looking up a resource keyed "{Part}.{type name}" from the
 * container upward; for example, Part "Editor" with an item of type Foo looks for "Editor.Foo". A
 * null item, a container that is not a FrameworkElement, or a missing resource all yield an empty
 * Grid template, never null.
 */
using System.Windows;
using System.Windows.Controls;

namespace SimOs.Views.Controls.LedEffects;

/// <summary>
/// Resolves "{Part}.{part type name}" templates from the hosting element's resources.
/// </summary>
public sealed class RuleEffectPartTemplateSelector : DataTemplateSelector
{
    private static readonly DataTemplate EmptyTemplate = CreateEmptyTemplate();

    public string Part { get; set; } = string.Empty;

    public override DataTemplate SelectTemplate(object? item, DependencyObject container)
    {
        if (item is not null
            && container is FrameworkElement element
            && element.TryFindResource($"{this.Part}.{item.GetType().Name}") is DataTemplate template)
        {
            return template;
        }

        return EmptyTemplate;
    }

    private static DataTemplate CreateEmptyTemplate()
    {
        DataTemplate template = new() { VisualTree = new FrameworkElementFactory(typeof(Grid)) };
        // The template is sealed because this single static instance is shared by every lookup
        // that fails.
        template.Seal();
        return template;
    }
}
