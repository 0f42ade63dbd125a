namespace SimOs.Core.Dashboard.Editor;

/// <summary>The feedback shown for a drop target while dragging a component.</summary>
public enum DropFeedback
{
    /// <summary>
    /// Free means the drop needs no displacement; Orange and Red mark worse targets.
    /// </summary>
    Free,
    Orange,
    Red
}
