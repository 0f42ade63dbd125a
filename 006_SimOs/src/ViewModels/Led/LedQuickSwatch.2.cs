/*
 * Pairs an index, fixed at creation, with a color that notifies bindings when changed.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SimOs.ViewModels.Led;

public sealed partial class LedQuickSwatch : ObservableObject
{
    public required int Index { get; init; }

    /// <summary>
    /// The toolkit generates the public Color property from this field.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.Color _color;
}
