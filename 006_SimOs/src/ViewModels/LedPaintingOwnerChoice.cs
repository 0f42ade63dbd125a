using System.ComponentModel;
using SimOs.ViewModels.Led;

namespace SimOs.ViewModels;

/// <summary>
/// One selectable owner for LED painting: a rule editor, its availability and the label shown for it.
/// </summary>
public sealed record LedPaintingOwnerChoice(
    LedRuleEditorViewModel Editor,
    LedOwnerAvailability Availability,
    string DisplayLabel) : INotifyPropertyChanged
{
    // The record is immutable, so it never raises change notifications.
    public event PropertyChangedEventHandler? PropertyChanged
    {
        // Empty accessors discard subscribers; the interface is implemented only so bindings find
        // a notifier, and no handler is ever stored or called.
        add { }
        remove { }
    }

    /// <summary>
    /// Any availability other than Available counts as unavailable.
    /// </summary>
    public bool IsAvailable => Availability == LedOwnerAvailability.Available;
}
