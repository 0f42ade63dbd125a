using System.Collections.Generic;

namespace SimOs.ViewModels;

/// <summary>One UltraLink rotary: its captions and one entry per mode row.</summary>
public sealed class InputTestUltraLinkRowViewModel
{
    public required string Title { get; init; }

    public required string RangeText { get; init; }

    public required string SelectText { get; init; }

    public required string AdjustText { get; init; }

    /// <summary>
    /// Each entry is one mode row for this rotary.
    /// </summary>
    public required IReadOnlyList<InputTestUltraLinkModeViewModel> Modes { get; init; }
}
