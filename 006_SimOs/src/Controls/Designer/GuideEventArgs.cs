using System;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Controls.Designer;

/// <summary>
/// Represents event data for guide item operations such as Edit and Delete.
/// </summary>
public sealed class GuideEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GuideEventArgs"/> class.
    /// </summary>
    /// <param name="guide">The guide definition that was the source of the event.</param>
    public GuideEventArgs(GuideDefinition guide)
    {
        // The guide is stored as passed, with no null check.
        Guide = guide;
    }

    /// <summary>
    /// Gets the guide definition that was the source of the event.
    /// </summary>
    public GuideDefinition Guide { get; }
}
