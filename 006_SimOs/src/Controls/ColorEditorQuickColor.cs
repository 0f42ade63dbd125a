/*
 * Describes one preset swatch for a color editor: a fixed color, a frozen brush for drawing it, a
 * localized name and an observable selection flag.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Localization;

namespace SimOs.Controls;

public sealed partial class ColorEditorQuickColor : ObservableObject
{
    public ColorEditorQuickColor(Color color, string nameKey)
    {
        Color = color;
        Brush = new SolidColorBrush(color);
        Brush.Freeze();
        NameKey = nameKey;
    }

    public Color Color { get; }

    public SolidColorBrush Brush { get; }
    public string NameKey { get; }
    /// <summary>
    /// Looked up on every read, so the name follows whichever language is current at that moment.
    /// </summary>
    public string Name => LocalizedStrings.Current[NameKey];

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
