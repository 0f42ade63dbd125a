using System.Globalization;
using System.Xml.Linq;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Fonts;

/// <summary>
/// A single glyph extracted from an SVG font: the path geometry and its bounding box.
/// </summary>
public sealed record SvgGlyph
{
    private SkiaSharp.SKPath? _cachedPath;
    private bool _pathParsed;

    /// <summary>SVG path data "M x,y L x,y ... Z" for this glyph.</summary>
    public required string PathData { get; init; }

    /// <summary>Left edge of the glyph's bounding box (x).</summary>
    public double Left { get; init; }

    /// <summary>Top edge of the glyph's bounding box (y).</summary>
    public double Top { get; init; }

    /// <summary>Width of the glyph's bounding box.</summary>
    public double Width { get; init; }

    /// <summary>
    /// Returns the parsed <see cref="SkiaSharp.SKPath"/> for this glyph, parsing on first call
    /// and caching the result. Callers draw the returned path directly — they do not call Dispose; cache owns it.
    /// </summary>
    public SkiaSharp.SKPath GetCachedPath()
    {
        // The flag, not a null check, marks parsing as done, so a path that fails to parse is
        // tried only once and null is then returned on every call.
        if (!_pathParsed)
        {
            _cachedPath = SkiaSharp.SKPath.ParseSvgPathData(PathData);
            _pathParsed = true;
        }
        // The null-forgiving operator only silences the compiler; a failed parse still yields null
        // here.
        return _cachedPath!;
    }
}

/// <summary>
/// A gear-indicator font loaded from an SVG: a set of character→glyph mappings plus the
/// font's vertical baseline (derived from the SVG viewBox height).
/// </summary>
public sealed record SvgGlyphFont
{
    /// <summary>Stable font identifier, e.g. "GEAR.SVG".</summary>
    public required string Id { get; init; }

    /// <summary>Human-readable font name, e.g. "SVG Gear Font".</summary>
    public required string Name { get; init; }

    /// <summary>Vertical baseline the glyphs are drawn against (viewBox height).</summary>
    public double Baseline { get; init; } = 27.06;

    /// <summary>
    /// Character → glyph mapping in the SVG's own coordinate units (not scaled by font size).
    /// Keys are single characters ("R", "N", "D", "0"–"9").
    /// </summary>
    public required IReadOnlyDictionary<string, SvgGlyph> Glyphs { get; init; }
}

/// <summary>
/// Loads <see cref="SvgGlyphFont"/>s from SVG content by extracting the path data of each
/// glyph. The built-in gear font uses <see cref="DefaultGearCharOrder"/>.
/// </summary>
public static class SvgGlyphFontLoader
{
    /// <summary>
    /// Gear-indicator font cell order: "R N D" reverse / neutral / drive, "0"–"9" gear numbers.
    /// </summary>
    private static readonly string[] DefaultGearCharOrder =
        ["R", "N", "D", "0", "1", "2", "3", "4", "5", "6", "7", "8", "9"];

    /// <summary>Loads a font mapping glyphs in the default gear cell order.</summary>
    public static SvgGlyphFont LoadFromSvg(string svgContent, string id, string name)
        => LoadFromSvg(svgContent, id, name, DefaultGearCharOrder);

    /// <summary>
    /// Loads a font from SVG content: parses all &lt;path&gt; elements in document order and
    /// assigns them to characters in <paramref name="charOrder"/> order.
    /// </summary>
    public static SvgGlyphFont LoadFromSvg(string svgContent, string id, string name, string[] charOrder)
    {
        var doc = XDocument.Parse(svgContent);
        var ns  = (XNamespace)"http://www.w3.org/2000/svg";

        // Fallback used when the root has no viewBox or it is not exactly four space-separated
        // numbers.
        double baseline = 27.06;
        var viewBox = doc.Root?.Attribute("viewBox")?.Value;
        if (viewBox != null)
        {
            // Splits on single spaces only, so a comma-separated or double-spaced viewBox has more
            // or fewer than four parts and keeps the fallback baseline.
            var parts = viewBox.Split(' ');
            // viewBox="x y width height" → height = parts[3]
            if (parts.Length == 4 &&
                double.TryParse(parts[3], CultureInfo.InvariantCulture, out double h))
            {
                baseline = h;
            }
        }

        // Collect all glyph paths in document order.
        var seen = new List<(string PathData, double Width)>();
        foreach (var path in doc.Descendants(ns + "path"))
        {
            var d = path.Attribute("d")?.Value;
            // Paths without a "d" attribute are skipped and do not consume a character slot.
            if (d == null) continue;
            seen.Add((d, EstimatePathWidth(d)));
        }

        // Map the glyphs to the requested character order.
        var glyphs = new Dictionary<string, SvgGlyph>();
        // Extra paths beyond the character order are ignored, and with fewer paths the trailing
        // characters get no glyph.
        int count  = Math.Min(seen.Count, charOrder.Length);
        for (int i = 0; i < count; i++)
        {
            var (d, w) = seen[i];
            // Bounds come from Skia's parse; unparseable data gives an empty rectangle rather than
            // an exception.
            var bounds = MeasurePathBounds(d);
            glyphs[charOrder[i]] = new SvgGlyph
            {
                PathData = d,
                Left     = bounds.Left,
                Top      = bounds.Top,
                Width    = bounds.Width,
            };
        }

        return new SvgGlyphFont { Id = id, Name = name, Baseline = baseline, Glyphs = glyphs };
    }

    /// <summary>
    /// Parses path data with SkiaSharp and returns its bounding box in the path's own units.
    /// </summary>
    internal static SKRect MeasurePathBounds(string pathData)
    {
        var path = SKPath.ParseSvgPathData(pathData);
        if (path is null)
            return SKRect.Empty;
        // The parsed path is only needed for its bounds, so it is disposed here, unlike the
        // glyph's cached path.
        using (path)
        {
            return path.Bounds;
        }
    }

    /// <summary>
    /// Returns the geometric width of a path by parsing its Skia bounds.
    /// The path data uses "M x,y L x,y ... Z" format; SkiaSharp handles all SVG path commands.
    /// </summary>
    internal static double EstimatePathWidth(string pathData)
        => MeasurePathBounds(pathData).Width;
}
