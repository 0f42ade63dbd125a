using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SimOs.Core.Display.IdleScreens;

/// <summary>
/// A user-authored static screen for the display's idle rotation: a background
/// plus layers composed once.
/// </summary>
public sealed record IdleScreenDocument
{
    /// <summary>Stable identity.</summary>
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    /// <summary>Display name.</summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// A missing background in JSON becomes a default: kind zero and a black colour.
    /// </summary>
    [JsonPropertyName("background")]
    public IdleScreenBackground Background { get; init; } = new();

    /// <summary>Drawn bottom to top, in order.</summary>
    [JsonPropertyName("layers")]
    public IReadOnlyList<IdleScreenLayer> Layers { get; init; } = Array.Empty<IdleScreenLayer>();

    /// <summary>
    /// A version 7 Guid is time-ordered. The new document has a default background and no layers.
    /// </summary>
    public static IdleScreenDocument CreateEmpty(string name) => new()
    {
        Id = Guid.CreateVersion7(),
        Name = name
    };
}

public sealed record IdleScreenBackground
{
    [JsonPropertyName("kind")]
    public IdleScreenBackgroundKind Kind { get; init; }

    /// <summary>#RRGGBB; always drawn, even when an image is set.</summary>
    [JsonPropertyName("color")]
    public string Color { get; init; } = "#000000";

    /// <summary>
    /// When no image is set, the field is left out of the written JSON and not written as null.
    /// </summary>
    [JsonPropertyName("imageFile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ImageFile { get; init; }

    [JsonPropertyName("fit")]
    public IdleScreenImageFit Fit { get; init; }
}
