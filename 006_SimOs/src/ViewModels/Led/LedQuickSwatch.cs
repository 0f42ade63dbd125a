/*
 * Pairs a fixed swatch index with a WPF color that notifies bindings when changed.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels.Led;

public sealed partial class LedQuickSwatch : ObservableObject
{
    public required int Index { get; init; }

    /// <summary>
    /// The toolkit generates this property's body, raising PropertyChanged on each new value.
    /// </summary>
    [ObservableProperty] public partial Color Color { get; set; }
}
