namespace SimOs.Controls.Designer;

/// <summary>
/// Determines how the snap engine behaves when an item is moved or resized.
/// </summary>
public enum SnapMode
{
    /// <summary>Item locks to the nearest grid/guide point when within threshold.</summary>
    Snap,

    /// <summary>Item shows snap indicator but moves freely (hybrid/guide mode).</summary>
    Guide,

    /// <summary>Snap engine is disabled — item moves without restriction.</summary>
    Free,
}
