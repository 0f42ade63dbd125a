using System.ComponentModel;

namespace SimOs.Models.Interfaces;

/// <summary>
/// Menu item interface
/// </summary>
public interface IMenuItem : INotifyPropertyChanged
{
    /// <summary>
    /// Gets or sets the label.
    /// </summary>
    /// <value>The label.</value>
    string Label { get; set; }

    /// <summary>
    /// Gets or sets the icon.
    /// </summary>
    /// <value>The icon.</value>
    object Icon { get; set; }
}
