using System.Text.Json.Serialization;

namespace SimOs.Core.Display.IdleScreens;

/// <summary>
/// One layer of an idle screen: an image layer names an image file, a text
/// layer carries text.
/// </summary>
public sealed record IdleScreenLayer
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    /// <summary>Image layers only.</summary>
    [JsonPropertyName("imageFile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ImageFile { get; init; }

    /// <summary>
    /// This is omitted from the JSON when null, and IsText depends only on it. A layer written
    /// without text therefore reads back as an image layer.
    /// </summary>
    [JsonPropertyName("text")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IdleScreenText? Text { get; init; }

    /// <summary>What the layer is called in the editor's layer list.</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>Screen fractions: 0,0 top left through 1,1 right/bottom.</summary>
    [JsonPropertyName("x")]
    public double X { get; init; }

    [JsonPropertyName("y")]
    public double Y { get; init; }

    /// <summary>
    /// The defaults apply when the JSON leaves a field out, so a layer saved without a size reads
    /// back as a quarter of the screen in each direction.
    /// </summary>
    [JsonPropertyName("width")]
    public double Width { get; init; } = 0.25;

    [JsonPropertyName("height")]
    public double Height { get; init; } = 0.25;

    /// <summary>
    /// 1.0 is fully opaque. A file that omits opacity reads back as fully visible rather than 0.
    /// </summary>
    [JsonPropertyName("opacity")]
    public double Opacity { get; init; } = 1.0;

    /// <summary>Image layers only: whether the layer keeps its aspect ratio.</summary>
    [JsonPropertyName("aspectLocked")]
    public bool AspectLocked { get; init; } = true;

    /// <summary>True for text layers; image layers leave Text null.</summary>
    [JsonIgnore]
    public bool IsText => Text is not null;
}

/// <summary>The text payload of a text layer.</summary>
public sealed record IdleScreenText
{
    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;

    [JsonPropertyName("fontFamily")]
    public string FontFamily { get; init; } = "Oxanium";

    /// <summary>Named weight of the face.</summary>
    [JsonPropertyName("weight")]
    public IdleScreenFontWeight Weight { get; init; }

    /// <summary>Web hex "#RRGGBB".</summary>
    [JsonPropertyName("color")]
    public string Color { get; init; } = "#FFFFFF";

    [JsonPropertyName("alignment")]
    public IdleScreenTextAlignment Alignment { get; init; } = IdleScreenTextAlignment.Center;

    /// <summary>Text size as a fraction of the screen.</summary>
    [JsonPropertyName("size")]
    public double Size { get; init; } = 0.12;
}
