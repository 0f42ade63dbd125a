using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Rendering;

namespace SimOs.Core.Dashboard.Fonts;

/// <summary>
/// Loads and manages SVG glyph fonts for dashboard rendering.
/// </summary>
public sealed class SvgFontRegistry
{
    /// <summary>
    /// Primary text font: Gear Text.
    /// </summary>
    public const string GearTextFontId = "gear-text";

    private readonly Dictionary<string, SvgGlyphFont> _fonts = new();
    private const string GearTextFileName = "GEAR_TEXT.svg";

    /// <summary>
    /// Character ordering for Gear Text.
    /// Gear Text supports: R, N, D, and numbers 0-9.
    /// </summary>
    private static readonly string[] GearTextCharacterOrder = {
        "R", "N", "D",
        "1", "2", "3", "4", "5", "6", "7", "8", "9", "0"
    };

    public static SvgFontRegistry FromFontSource(IDashboardFontSource fonts)
    {
        var registry = new SvgFontRegistry();
        // A missing file leaves the registry empty rather than failing.
        var gearText = fonts.Read(GearTextFileName);
        if (gearText != null)
        {
            using var gearTextStream = new MemoryStream(gearText);
            using var gearTextReader = new StreamReader(gearTextStream, detectEncodingFromByteOrderMarks: true);
            var font = SvgGlyphFontLoader.LoadFromSvg(gearTextReader.ReadToEnd(), GearTextFontId, "Gear Text", GearTextCharacterOrder);
            registry.Register(font);
        }
        return registry;
    }

    /// <summary>
    /// Registers a font with the registry.
    /// </summary>
    public void Register(SvgGlyphFont font)
    {
        // A font with an id already present replaces the earlier font.
        _fonts[font.Id] = font;
    }

    /// <summary>
    /// Gets a font by ID, or null if not found.
    /// </summary>
    public SvgGlyphFont? GetFont(string id)
    {
        return _fonts.TryGetValue(id, out var font) ? font : null;
    }

    /// <summary>
    /// Gets all registered fonts.
    /// </summary>
    public IReadOnlyList<SvgGlyphFont> GetAllFonts()
    {
        // Returns a copy, so later registrations do not change a list already handed out.
        return _fonts.Values.ToList();
    }

    /// <summary>
    /// Gets the count of registered fonts.
    /// </summary>
    public int Count => _fonts.Count;
}
