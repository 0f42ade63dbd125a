/*
 * Maps an idle screen font family name and weight to a Skia typeface by loading the matching file
 * from the Assets/Fonts folder beside the application, then caches it per family and weight. Null
 * or unknown family names fall back to Oxanium. A file that is missing or cannot be read falls
 * back to Skia's default typeface.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimOs.Core.Dashboard.Rendering.Skia;
using SkiaSharp;

namespace SimOs.Core.Display.IdleScreens;

public static class IdleScreenFonts
{
    public const string DefaultFamily = "Oxanium";

    /// <summary>
    /// Family names are matched without regard to case; where both entries name the same file, a
    /// bold request loads that same file.
    /// </summary>
    private static readonly Dictionary<string, (string Regular, string Bold)> FontFiles =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["IBM Plex Mono"] = ("IBMPlexMono-Regular.ttf", "IBMPlexMono-Bold.ttf"),
            ["Inter"] = ("Inter-Regular.ttf", "Inter-Bold.ttf"),
            ["Jost"] = ("Jost-Variable.ttf", "Jost-Variable.ttf"),
            ["Oswald"] = ("Oswald-Regular.ttf", "Oswald-Bold.ttf"),
            ["Oxanium"] = ("Oxanium-Regular.ttf", "Oxanium-Bold.ttf"),
            ["Roboto Mono"] = ("RobotoMono-Regular.ttf", "RobotoMono-Regular.ttf"),
        };

    private static readonly ConcurrentDictionary<(string Family, IdleScreenFontWeight Weight), SKTypeface> Typefaces = new();

    /// <summary>The addressable family names, alphabetical.</summary>
    public static IReadOnlyList<string> Families { get; } = FontFiles.Keys.Order(StringComparer.OrdinalIgnoreCase).ToArray();

    public static SKTypeface GetTypeface(string family, IdleScreenFontWeight weight)
    {
        var resolved = (family != null && FontFiles.ContainsKey(family)) ? family : DefaultFamily;
        // The key is upper-cased so "inter" and "Inter" share one cache entry; fallbacks, the
        // default typeface included, are cached too, so a failed load is not retried.
        return Typefaces.GetOrAdd((resolved.ToUpperInvariant(), weight), _ => LoadTypeface(resolved, weight));
    }

    private static SKTypeface LoadTypeface(string family, IdleScreenFontWeight weight)
    {
        var (regular, bold) = FontFiles[family];
        var path = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Fonts",
            weight == IdleScreenFontWeight.Bold ? bold : regular);
        SKTypeface typeface = null;
        try
        {
            if (File.Exists(path))
            {
                typeface = SkiaRenderCache.CreateTypeface(
                    File.ReadAllBytes(path),
                    weight == IdleScreenFontWeight.Bold ? 700 : 400);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            typeface = null;
        }

        return typeface ?? SKTypeface.Default;
    }
}
