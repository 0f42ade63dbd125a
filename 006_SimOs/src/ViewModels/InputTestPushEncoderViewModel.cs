using System.Collections.Generic;

namespace SimOs.ViewModels;

/// <summary>One push-enabled rotary, drawn as a Push / Rotate / combined row.</summary>
public sealed class InputTestPushEncoderViewModel
{
    public required string Title { get; init; }

    /// <summary>Text shown for the encoder's current state; empty when there is none.</summary>
    public string NowText { get; init; } = string.Empty;

    /// <summary>
    /// The view binds visibility to this, so an empty string hides the row's state text.
    /// </summary>
    public bool HasNow => NowText.Length > 0;

    /// <summary>The push tile.</summary>
    public required InputTestTileViewModel Push { get; init; }

    /// <summary>The rotate tiles and their caption.</summary>
    public required IReadOnlyList<InputTestTileViewModel> Rotate { get; init; }
    /// <summary>
    /// Caption for the Rotate tiles; it is always required, even if the tile list is empty.
    /// </summary>
    public required string RotateCaption { get; init; }

    /// <summary>The combined "push + rotate" tiles and their caption.</summary>
    public required IReadOnlyList<InputTestTileViewModel> PushRotate { get; init; }
    public required string PushRotateCaption { get; init; }

    /// <summary>Optional link text; empty when there is none.</summary>
    public string LinkText { get; init; } = string.Empty;

    /// <summary>
    /// An empty link text hides the link, since only non-empty text makes this true.
    /// </summary>
    public bool HasLinkText => LinkText.Length > 0;
}

/// <summary>One rotary drawn in its own column.</summary>
public sealed class InputTestRotaryViewModel
{
    public required string Name { get; init; }

    /// <summary>Whether the rotary is an accelerated one.</summary>
    public bool IsAccelerated { get; init; }

    /// <summary>Optional caption; empty when there is none.</summary>
    public string Caption { get; init; } = string.Empty;

    /// <summary>
    /// Visibility of the caption follows its length, so empty means no caption is drawn.
    /// </summary>
    public bool HasCaption => Caption.Length > 0;

    public required IReadOnlyList<InputTestTileViewModel> Tiles { get; init; }
}
