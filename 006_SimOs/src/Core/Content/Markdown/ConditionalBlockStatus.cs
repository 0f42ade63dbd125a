using System.Windows;

namespace SimOs.Core.Content.Markdown;

/// <summary>
/// Describes whether a conditional block is relevant to the currently selected device or setting.
/// </summary>
internal enum ConditionalBlockStatus
{
    /// <summary>
    /// Neutral means the block is not tied to the current selection.
    /// </summary>
    Neutral,
    Applies,
    NotCovered,
    NeedsFirmware
}
