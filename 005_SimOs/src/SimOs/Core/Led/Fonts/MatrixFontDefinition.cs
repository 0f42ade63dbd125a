using System.Collections.Generic;

namespace SimOs.Core.Led.Fonts;

/// <summary>
/// A matrix font.
/// Defines the glyph bitmaps for a 5x7 font (or similar character cell size).
/// </summary>
public sealed record MatrixFontDefinition
{
    /// <summary>Font identifier (e.g. "f1").</summary>
    public required string Id { get; init; }

    /// <summary>Font name / family.</summary>
    public required string Name { get; init; }

    /// <summary>Character columns per font (default 5).</summary>
    public int Cols { get; init; } = 5;

    /// <summary>Character rows per font (default 7).</summary>
    public int Rows { get; init; } = 7;

    /// <summary>Narrow character columns (default 2).</summary>
    public int NarrowCols { get; init; } = 2;

    /// <summary>
    /// Glyph bitmaps keyed by character string (e.g. " ", "A", "0", "ü").
    /// Each value is an array of byte values, one per row.
    /// </summary>
    public required IReadOnlyDictionary<string, byte[]> Glyphs { get; init; }

    /// <summary>
    /// Narrow glyph bitmaps, keyed by character string.
    /// May be empty if the font has no narrow glyphs.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> NarrowGlyphs { get; init; } =
        new Dictionary<string, byte[]>();
}
