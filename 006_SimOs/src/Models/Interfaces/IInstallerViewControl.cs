using System.ComponentModel;

namespace SimOs.Models.Interfaces;

/// <summary>
/// Defines the interface for an installer view control.
/// </summary>
public interface IInstallerViewControl : INotifyPropertyChanged
{
    /// <summary>
    /// Gets a value indicating whether the cancel button is visible for this installer position.
    /// </summary>
    bool IsCancelAvailable { get; }

    /// <summary>
    /// Gets a value indicating whether the cancel button is available for this installer position.
    /// </summary>
    bool IsCancelEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether the next button is visible for this installer position.
    /// </summary>
    bool IsNextAvailable { get; }

    /// <summary>
    /// Gets a value indicating whether the next button is available for this installer position.
    /// </summary>
    bool IsNextEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether the back button is visible for this installer position.
    /// </summary>
    bool IsBackAvailable { get; }

    /// <summary>
    /// Gets a value indicating whether the back button is available for this installer position.
    /// </summary>
    bool IsBackEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether this installer position is the final step before exiting the installer.
    /// </summary>
    bool IsFinalView { get; }

    /// <summary>
    /// Gets the resulting installer metadata.
    /// </summary>
    IInstallerMetadata Result { get; }

    /// <summary>
    /// Validates the current state of the installer view control.
    /// </summary>
    /// <returns>True if validation passes, otherwise false.</returns>
    bool Validate();

    /// <summary>
    /// Advances to the next installer position.
    /// </summary>
    /// <returns>A tuple indicating continued navigation (<c>false</c>) or termination (<c>true</c>) and the next installer view control.</returns>
    Tuple<bool, IInstallerViewControl> Next();

    /// <summary>
    /// Cancels the current installer operation.
    /// </summary>
    /// <returns>True if the cancel operation should proceed, otherwise false.</returns>
    bool Cancel();

    /// <summary>
    /// Returns to the previous installer position.
    /// </summary>
    /// <returns>True if the back navigation should proceed, otherwise false.</returns>
    bool Back();
}
