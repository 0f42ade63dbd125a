using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Controls.Designer.Services;

/// <summary>
/// Manages the user-placed guides of the designer canvas.
/// </summary>
public interface IDesignerGuideManager
{
    /// <summary>Current guides.</summary>
    IReadOnlyList<GuideDefinition> Guides { get; }

    /// <summary>Raised when a guide is added.</summary>
    event EventHandler<GuideEventArgs> GuideAdded;

    /// <summary>Raised when a guide is removed.</summary>
    event EventHandler<GuideEventArgs> GuideRemoved;

    /// <summary>Raised when a guide is moved.</summary>
    event EventHandler<GuideEventArgs> GuideMoved;

    /// <summary>Adds a new guide with the given orientation and position.</summary>
    bool AddGuide(Orientation orientation, double position);

    /// <summary>Inserts an existing guide definition.</summary>
    bool InsertGuide(GuideDefinition guide);

    /// <summary>Removes the guide with the given ID.</summary>
    void RemoveGuide(string id);

    /// <summary>Moves the guide with the given ID to a new position.</summary>
    void MoveGuide(string id, double newPosition);

    /// <summary>Returns the guide positions used as snap targets.</summary>
    (IReadOnlyList<double> HorizontalPositions, IReadOnlyList<double> VerticalPositions) GetSnapTargets();
}
