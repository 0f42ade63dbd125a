using System.Collections.Generic;

namespace SimOs.ViewModels;

/// <summary>One row of an UltraLink mode strip: the mode's name over its state tiles, marked when it is the current mode or
/// the bite-point row.</summary>
public sealed class InputTestUltraLinkModeViewModel
{
    public required string Name { get; init; }

    /// <summary>
    /// Current and bite marks are separate flags, so one row can carry both.
    /// </summary>
    public bool IsCurrent { get; init; }
    public bool IsBite { get; init; }
    public required IReadOnlyList<InputTestTileViewModel> Tiles { get; init; }
}
