using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Fonts;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Process-wide caches of Skia objects shared by every renderer. Entries handed out are owned by
/// the cache and must not be disposed by callers, since later lookups return the same instance.
/// </summary>
public static class SkiaRenderCache
{
    // The sentinel is a control character, which no real family name can start with, so a
    // refused name can never interact with an exact-family match.
    private const char SystemFontsRefused = '\x1';

    /// <summary>
    /// Every font key carries the font source and the admitted family name, so a refused family and
    /// an admitted family, or two sources, never share an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<(IDashboardFontSource, string, int), SKTypeface> TypefaceCache = new();
    private static readonly ConcurrentDictionary<(IDashboardFontSource, string, int), SKFont> FontCache = new();
    private static readonly ConcurrentDictionary<(IDashboardFontSource, string, float, int), SKFont> SizedFontCache = new();
    private static readonly ConcurrentDictionary<(IDashboardFontSource, string, float, int), SKFontMetrics> FontMetricsCache = new();
    private static readonly ConcurrentDictionary<SKColor, SKPaint> FillPaintCache = new();
    private static readonly ConcurrentDictionary<(SKColor, float), SKPaint> StrokePaintCache = new();
    /// <summary>
    /// Null values are cached too, so an unparseable path string is parsed only once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SKPath?> PathCache = new();
    // Font files resolved from an IDashboardFontSource. These are keyed separately
    // (by source, family, weight) because the cached value may be null for a family the
    // source can't provide.
    private static readonly ConcurrentDictionary<(IDashboardFontSource, string, int), SKTypeface?> FileTypefaceCache = new();

    // Not owned here: the caller keeps the font source alive and disposes it.
    private static IDashboardFontSource? _fontSource;

    public static void SetFontSource(IDashboardFontSource source) => _fontSource = source;

    internal static IDashboardFontSource? FontSource => _fontSource;

    // Brokered OS fonts, not owned here. Setting it resets the caches, because typefaces
    // admitted under the previous set have to be resolved again.
    private static BrokeredSystemFontSet? _systemFonts;

    /// <summary>
    /// The drop callback is registered before the set is published, so a drop that fires afterwards
    /// clears the caches built on the new set.
    /// </summary>
    internal static void SetSystemFonts(BrokeredSystemFontSet? systemFonts)
    {
        if (systemFonts != null)
            systemFonts.FamiliesDropped = DropTypefaces;

        _systemFonts = systemFonts;
        ForgetTypefaces();
    }

    // While rendering one layout, a family the layout does not reference is marked as refused
    // for system-font matching. Thread-static, because the lookups below have no layout in
    // scope; with no layout entered every family is admitted.
    [ThreadStatic]
    private static IReadOnlySet<string>? _layoutFamilies;

    internal static LayoutFontScope EnterLayout(DashboardLayout? layout)
    {
        var previous = _layoutFamilies;
        // Families are computed once per layout. The previous set is restored on dispose, so
        // nested scopes unwind correctly on the same thread.
        _layoutFamilies = layout == null ? null : LayoutFontFamilies.Admitted(layout, _systemFonts);
        return new LayoutFontScope(previous);
    }

    internal readonly struct LayoutFontScope : IDisposable
    {
        private readonly IReadOnlySet<string>? _previous;

        public LayoutFontScope(IReadOnlySet<string>? previous) => _previous = previous;

        public void Dispose() => _layoutFamilies = _previous;
    }

    // Typefaces and the fonts sized from them must go together: a cached SKFont silently keeps
    // its old typeface.
    internal static void ForgetTypefaces()
    {
        // Metrics are cleared along with fonts because they are derived from the fonts' typefaces.
        TypefaceCache.Clear();
        FontMetricsCache.Clear();
        foreach (var font in FontCache.Values)
            font.Dispose();

        FontCache.Clear();
        foreach (var font in SizedFontCache.Values)
            font.Dispose();

        SizedFontCache.Clear();
        // File typefaces are created here, so they are disposed here. System typefaces in
        // TypefaceCache are only cleared, because the font manager or the brokered set supplies
        // them.
        foreach (var typeface in FileTypefaceCache.Values)
            typeface?.Dispose();

        FileTypefaceCache.Clear();
    }

    public static SKTypeface GetTypeface(string fontFamily)
    {
        return GetTypeface(fontFamily, 400);
    }

    public static SKTypeface GetTypeface(string fontFamily, bool bold)
    {
        return GetTypeface(fontFamily, bold ? 700 : 400);
    }

    public static SKTypeface GetTypeface(string fontFamily, int fontWeight)
    {
        return GetTypeface(fontFamily, fontWeight, _fontSource);
    }

    internal static SKTypeface GetTypeface(string fontFamily, int fontWeight, IDashboardFontSource? fontSource)
    {
        // Weights outside 100–900 are clamped, so 50 and 100 share one cache entry.
        var clampedWeight = Math.Clamp(fontWeight, 100, 900);
        var key = (fontSource, Admit(fontFamily), clampedWeight);

        // The static lambda receives the key, so no closure is allocated on each lookup. Under
        // concurrency GetOrAdd may run the factory twice, and the losing result is not disposed.
        return TypefaceCache.GetOrAdd(key, static key => ResolveTypeface(key.Item2, key.Item3, key.Item1));
    }

    public static SKFont GetFont(string fontFamily, bool bold = false)
    {
        return GetFont(fontFamily, bold ? 700 : 400);
    }

    public static SKFont GetFont(string fontFamily, int fontWeight)
    {
        return GetFont(fontFamily, fontWeight, _fontSource);
    }

    internal static SKFont GetFont(string fontFamily, int fontWeight, IDashboardFontSource? fontSource)
    {
        var clampedWeight = Math.Clamp(fontWeight, 100, 900);
        var cacheKey = (fontSource, Admit(fontFamily), clampedWeight);

        // This font is created at 12pt. Callers that need another size should use GetSizedFont or
        // CreateFont rather than resizing this shared instance.
        return FontCache.GetOrAdd(cacheKey, static key =>
        {
            var font = new SKFont(
                GetTypeface(key.Item2, key.Item3, key.Item1),
                12f,
                1f,
                0f);
            font.Edging = SKFontEdging.SubpixelAntialias;
            font.Hinting = SKFontHinting.Normal;
            font.Subpixel = true;
            return font;
        });
    }

    /// <summary>
    /// Unlike the Get methods, this returns a new SKFont that the caller owns and must dispose.
    /// </summary>
    public static SKFont CreateFont(string fontFamily, float fontSize, bool bold = false)
    {
        return CreateFont(fontFamily, fontSize, bold ? 700 : 400);
    }

    public static SKFont CreateFont(string fontFamily, float fontSize, int fontWeight)
    {
        var font = new SKFont(GetTypeface(fontFamily, fontWeight, _fontSource), fontSize, 1f, 0f);
        font.Edging = SKFontEdging.SubpixelAntialias;
        font.Hinting = SKFontHinting.Normal;
        font.Subpixel = true;
        return font;
    }

    public static SKFont GetSizedFont(string fontFamily, float fontSize, bool bold = false)
    {
        return GetSizedFont(fontFamily, fontSize, bold ? 700 : 400);
    }

    public static SKFont GetSizedFont(string fontFamily, float fontSize, int fontWeight)
    {
        return GetSizedFont(fontFamily, fontSize, fontWeight, _fontSource);
    }

    internal static SKFont GetSizedFont(string fontFamily, float fontSize, int fontWeight, IDashboardFontSource? fontSource)
    {
        // Sizes are rounded to the nearest half point to bound the cache; 11.2 and 11.3 both map
        // to 11.0 and 11.5 respectively.
        var roundedSize = MathF.Round(fontSize * 2f) / 2f;
        var clampedWeight = Math.Clamp(fontWeight, 100, 900);
        var cacheKey = (fontSource, Admit(fontFamily), roundedSize, clampedWeight);

        return SizedFontCache.GetOrAdd(cacheKey, static key =>
        {
            var font = new SKFont(
                GetTypeface(key.Item2, key.Item4, key.Item1),
                key.Item3,
                1f,
                0f);
            font.Edging = SKFontEdging.SubpixelAntialias;
            font.Hinting = SKFontHinting.Normal;
            font.Subpixel = true;
            return font;
        });
    }

    public static SKFontMetrics GetFontMetrics(string fontFamily, float fontSize, bool bold = false)
    {
        return GetFontMetrics(fontFamily, fontSize, bold ? 700 : 400);
    }

    public static SKFontMetrics GetFontMetrics(string fontFamily, float fontSize, int fontWeight)
    {
        return GetFontMetrics(fontFamily, fontSize, fontWeight, _fontSource);
    }

    internal static SKFontMetrics GetFontMetrics(string fontFamily, float fontSize, int fontWeight, IDashboardFontSource? fontSource)
    {
        var roundedSize = MathF.Round(fontSize * 2f) / 2f;
        var clampedWeight = Math.Clamp(fontWeight, 100, 900);
        var cacheKey = (fontSource, Admit(fontFamily), roundedSize, clampedWeight);

        // This goes through GetSizedFont, so metrics share the same rounding and the same cached
        // font.
        return FontMetricsCache.GetOrAdd(cacheKey, static key => GetSizedFont(key.Item2, key.Item3, key.Item4, key.Item1).Metrics);
    }

    public static SKPaint GetFillPaint(SKColor color)
    {
        return FillPaintCache.GetOrAdd(color, static c => new SKPaint
        {
            Color = c,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        });
    }

    public static SKPaint GetFillPaint(ArgbColor color)
    {
        return GetFillPaint(color.ToSkColor());
    }

    public static SKPaint GetStrokePaint(SKColor color, float strokeWidth)
    {
        var cacheKey = (color, strokeWidth);
        return StrokePaintCache.GetOrAdd(cacheKey, static key => new SKPaint
        {
            Color = key.Item1,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = key.Item2
        });
    }

    public static SKPaint GetStrokePaint(ArgbColor color, float strokeWidth)
    {
        return GetStrokePaint(color.ToSkColor(), strokeWidth);
    }

    /// <summary>
    /// Parses an SVG path string into an SKPath, caching the result by path data string.
    /// Returns null if pathData is null, empty, or unparseable.
    /// </summary>
    public static SKPath? GetPath(string? pathData)
    {
        // A whitespace-only string is rejected here, so it is never stored as a key.
        if (string.IsNullOrWhiteSpace(pathData))
            return null;

        return PathCache.GetOrAdd(pathData, static data =>
        {
            try { return SKPath.ParseSvgPathData(data); }
            catch { return null; }
        });
    }

    public static void Clear()
    {
        // Paints, paths and fonts are disposed before the dictionaries are cleared. Anything still
        // holding one of them afterwards has a disposed object.
        foreach (var paint in FillPaintCache.Values) paint.Dispose();
        foreach (var paint in StrokePaintCache.Values) paint.Dispose();
        foreach (var path in PathCache.Values) path?.Dispose();
        foreach (var font in FontCache.Values) font.Dispose();
        foreach (var font in SizedFontCache.Values) font.Dispose();

        FillPaintCache.Clear();
        StrokePaintCache.Clear();
        PathCache.Clear();
        FontCache.Clear();
        SizedFontCache.Clear();
        FontMetricsCache.Clear();
        TypefaceCache.Clear();
        // File typefaces are dropped without disposal here, unlike in ForgetTypefaces.
        FileTypefaceCache.Clear();
    }

    private static SKTypeface ResolveTypeface(string familyName, int fontWeight, IDashboardFontSource? fontSource)
    {
        var admitted = true;
        // The refusal marker is stripped before any lookup. A refused family skips system matching
        // and can only come from the font source or fall back to the default.
        if (familyName.Length > 0 && familyName[0] == SystemFontsRefused)
        {
            admitted = false;
            familyName = familyName[1..];
        }

        var systemFonts = _systemFonts;

        // A resolution is only a candidate if it carries the requested family. Skia substitutes its
        // default typeface — an unrelated family — when nothing matches.
        var systemCandidate = admitted ? MatchSystemFamily(familyName, fontWeight, systemFonts) : default;
        var systemTypeface = systemCandidate.Typeface;
        SKTypeface? familyMatch = null;
        if (systemTypeface != null && IsFamilyMatch(systemTypeface, familyName))
        {
            // An exact-weight system face wins at once. A face of the right family but the wrong
            // weight is kept only as a fallback, because a font file may carry the exact weight.
            if (systemCandidate.Weighted) return systemTypeface;
            familyMatch = systemTypeface;
        }

        // A face's family name often carries its style ("... Bold"), which no manager
        // matches — also try the name with its style word stripped.
        var bareName = StripStyleSuffix(familyName);
        if (admitted && !string.Equals(bareName, familyName, StringComparison.Ordinal))
        {
            var (bare, bareWeighted) = MatchSystemFamily(bareName, fontWeight, systemFonts);
            if (bare != null && IsFamilyMatch(bare, bareName))
            {
                if (bareWeighted) return bare;
                familyMatch ??= bare;
            }
        }

        // Next: load a .ttf/.otf from the active IDashboardFontSource.
        var fileFallback = TryLoadFromFontSource(familyName, fontWeight, fontSource);
        // A file from the font source takes precedence over a system face that matched by family
        // but not by weight.
        if (fileFallback != null) return fileFallback;

        // A name-matched system typeface of another weight is still better than an unrelated
        // default; only with nothing matched does the generic default apply.
        return familyMatch ?? systemTypeface ?? SKTypeface.Default;
    }

    // Uses SKFontManager.MatchFamily with the requested style rather than SKTypeface.FromFamilyName.
    private static (SKTypeface? Typeface, bool Weighted) MatchSystemFamily(string familyName, int fontWeight, BrokeredSystemFontSet? systemFonts)
    {
        // With a brokered set, the layout's admitted families decide what the set may return.
        if (systemFonts != null)
            return systemFonts.Match(familyName, fontWeight, _layoutFamilies);

        var style = new SKFontStyle(fontWeight, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        var system = SKFontManager.Default.MatchFamily(familyName, style);
        // The weight is Weighted only when the manager returned exactly the requested weight.
        return (system, system?.FontStyle.Weight == fontWeight);
    }

    private static string Admit(string fontFamily)
    {
        var families = _layoutFamilies;
        // With no layout entered every family passes. An already-marked name is not marked twice,
        // so repeated Admit calls are idempotent.
        if (families == null || (fontFamily.Length > 0 && fontFamily[0] == SystemFontsRefused) || families.Contains(fontFamily))
            return fontFamily;

        return SystemFontsRefused + fontFamily;
    }

    /// <summary>
    /// System typefaces are only cleared, not disposed; the set that dropped the families owns
    /// them.
    /// </summary>
    private static void DropTypefaces()
    {
        TypefaceCache.Clear();
        FontCache.Clear();
        SizedFontCache.Clear();
        FontMetricsCache.Clear();
    }

    internal static bool IsFamilyMatch(SKTypeface typeface, string requestedFamily)
    {
        var actual = typeface.FamilyName;
        // The match is a substring match in either direction, so "Arial" matches "Arial Narrow"
        // and the reverse.
        return actual.Contains(requestedFamily, StringComparison.OrdinalIgnoreCase)
            || requestedFamily.Contains(actual, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips a trailing style word ("Bold", "Light", …) from a face family name.
    /// </summary>
    internal static string StripStyleSuffix(string familyName)
    {
        // Only one suffix is removed, the first in this list that matches, so "Foo Bold Italic"
        // becomes "Foo Bold".
        foreach (var style in new[] { " Regular", " Bold", " Italic", " Light", " Medium", " Thin", " Black" })
            if (familyName.EndsWith(style, StringComparison.OrdinalIgnoreCase))
                return familyName[..^style.Length];
        return familyName;
    }

    /// <summary>
    /// Searches the active font source's file list for a .ttf or .otf
    /// whose filename stem contains the family name (space-stripped, case-insensitive).
    /// Picks the best weight match when multiple candidates exist.
    /// </summary>
    private static SKTypeface? TryLoadFromFontSource(string familyName, int fontWeight, IDashboardFontSource? fontSource)
    {
        if (fontSource == null) return null;

        return FileTypefaceCache.GetOrAdd(
            (fontSource, familyName, fontWeight),
            static key =>
            {
                // File stems are compared with hyphens removed and the family with spaces removed,
                // so "Roboto Mono" matches "RobotoMono-Bold.ttf".
                var stripped = StripStyleSuffix(key.Item2).Replace(" ", "", StringComparison.Ordinal);
                string? bestFile = null;
                var bestScore = int.MinValue;

                foreach (var file in key.Item1.FileNames)
                {
                    var ext = Path.GetExtension(file);
                    if (!ext.Equals(".ttf", StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(".otf", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var stem = Path.GetFileNameWithoutExtension(file);
                    if (!stem.Replace("-", "", StringComparison.Ordinal).Contains(stripped, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var score = ScoreWeightMatch(stem, key.Item3);
                    // A strict greater-than keeps the first file of equal score in FileNames
                    // order.
                    if (score > bestScore) { bestScore = score; bestFile = file; }
                }

                // A null from Read, or no matching file, is cached as null, so the source is not
                // searched again for that key.
                var data = bestFile == null ? null : key.Item1.Read(bestFile);
                return data == null ? null : CreateTypeface(data, key.Item3);
            });
    }

    /// <summary>
    /// Creates a typeface from raw font file bytes. For a variable font (one carrying a
    /// "wght" axis), the axis is set to the requested weight so a Bold request renders
    /// heavier instead of reproducing the default instance. Static fonts pass through unchanged.
    /// </summary>
    internal static SKTypeface? CreateTypeface(byte[] data, bool bold) => CreateTypeface(data, bold ? 700 : 400);

    internal static SKTypeface? CreateTypeface(byte[] data, int fontWeight)
    {
        // The bytes are copied, so the caller's array may be reused after the call.
        using var skData = SKData.CreateCopy(data);
        var typeface = SKTypeface.FromData(skData);
        // Static fonts and failed loads return here unchanged; a null from FromData is returned as
        // null.
        if (typeface?.VariationDesignPositionCount is not > 0) return typeface;

        var coordinates = typeface.VariationDesignPosition;
        var axes = typeface.VariationDesignParameters;
        var weightTag = SKFourByteTag.Parse("wght");

        for (var i = 0; i < axes.Length; i++)
        {
            if (axes[i].Tag != weightTag) continue;

            // The weight is clamped to the axis range, so a 900 request on a 100–700 axis renders
            // at 700.
            coordinates[i].Value = Math.Clamp(fontWeight, axes[i].Min, axes[i].Max);
            var varied = typeface.Clone(coordinates);
            // The clone replaces the original, so the original is disposed and only the varied
            // face is returned.
            typeface.Dispose();
            return varied;
        }

        return typeface;
    }

    /// <summary>
    /// Scores how well a font file's stem (as extracted from its filename) matches the desired boldness.
    /// Higher score = better match. </summary>
    internal static int ScoreWeightMatch(string fileStem, bool bold)
    {
        // Take the segment after the last "-" as the weight suffix (e.g. "-7-Bold" → "Bold").
        var dash = fileStem.LastIndexOf('-');
        // With no dash, the whole stem is treated as the suffix.
        var suffix = dash >= 0 ? fileStem[(dash + 1)..] : fileStem;

        var isBold = suffix.Equals("Bold", StringComparison.OrdinalIgnoreCase);
        var isRegular = suffix.Equals("Regular", StringComparison.OrdinalIgnoreCase);

        // Scores: an exact match is 2, a neutral face is 1, and the opposite face is 0.
        if (bold && isBold) return 2;
        if (bold && !isRegular) return 1;
        if (!bold && isRegular) return 2;
        if (!bold && !isBold) return 1;
        return 0;
    }

    /// <summary>
    /// Scores a font file stem against a target weight: the closer the weight named by the
    /// stem's suffix, the higher the score; italic faces score one lower.
    /// </summary>
    internal static int ScoreWeightMatch(string fileStem, int fontWeight)
    {
        var dash = fileStem.LastIndexOf('-');
        var suffix = dash >= 0 ? fileStem[(dash + 1)..] : fileStem;
        var slanted = suffix.EndsWith("Italic", StringComparison.OrdinalIgnoreCase);
        if (slanted) suffix = suffix[..^"Italic".Length];

        // An unrecognised suffix counts as 400, so a "-Book" file scores the same as a regular
        // one.
        var weight = suffix.ToUpperInvariant() switch
        {
            "" => 400,
            "THIN" => 100,
            "EXTRALIGHT" => 200,
            "LIGHT" => 300,
            "REGULAR" => 400,
            "TEXT" => 450,
            "MEDIUM" => 500,
            "SEMIBOLD" => 600,
            "BOLD" => 700,
            "EXTRABOLD" => 800,
            "BLACK" => 900,
            _ => 400,
        };

        // For example, "Foo-SemiBoldItalic" against a 700 request: −|600−700| − 1 = −101. Exact
        // upright matches score 0, the maximum.
        return -Math.Abs(weight - fontWeight) - (slanted ? 1 : 0);
    }
}
