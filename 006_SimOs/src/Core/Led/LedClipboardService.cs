using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Serialization;

namespace SimOs.Core.Led;

public static class LedClipboardService
{
  /// <summary>
  /// Private formats let SimOS tell its own entries apart from arbitrary text.
  /// </summary>
  private const string ColorFormat = "SimOS.LedColor";
  private const string PaletteFormat = "SimOS.LedPalette";
  private static readonly VersionedJsonLoader<LedPalette> PaletteLoader = new(1, null, null);

  /// <summary>
  /// In-memory copy for copying between profiles when the system clipboard
  /// is not reliable (Terminal Services, remote sessions, elevated processes).
  /// </summary>
  public static Color? InMemoryColor { get; private set; }

  /// <summary>
  /// Copies a color to the system clipboard (as hex, e.g. "#FF8800"),
  /// using a custom format so SimOS can recognise it.
  /// Also stores the color in memory as a fallback.
  /// </summary>
  public static void Copy(Color color)
  {
    // Stored before touching the clipboard, so the fallback exists even when the clipboard throws.
    InMemoryColor = color;
    try
    {
      // Alpha is dropped; each channel becomes two uppercase hex digits.
      var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
      var data = new DataObject();
      data.SetData(ColorFormat, hex);
      // Plain text is set too, so other applications can paste the hex.
      data.SetText(hex);
      // copy: true keeps the data on the clipboard after the process exits.
      Clipboard.SetDataObject(data, true);
    }
    catch
    {
      // Clipboard access can fail in remote desktop scenarios.
    }
  }

  /// <summary>
  /// Returns a color from the clipboard (SimOS format first, then plain hex),
  /// or falls back to the in-memory copy if the system clipboard is unavailable.
  /// </summary>
  public static Color? Paste()
  {
    try
    {
      if (Clipboard.ContainsData(ColorFormat) && Clipboard.GetData(ColorFormat) is string hex && TryParseHex(hex, out var c))
      {
        return c;
      }

      // Text that is not a hex color falls through to the in-memory copy rather than returning
      // null.
      if (Clipboard.ContainsText() && TryParseHex(Clipboard.GetText().Trim(), out var txt))
      {
        return txt;
      }
    }
    catch
    {
      // Clipboard access can fail in remote desktop scenarios.
    }

    return InMemoryColor;
  }

  public static bool HasColor
  {
    get
    {
      // The in-memory color is checked first, so this can be true while the clipboard holds no
      // color.
      return InMemoryColor is not null || ClipboardHasColor();
    }
  }

  private static Color[]? InMemoryClusterColors { get; set; }

  public static void CopyClusterColors(Color[] colors)
  {
    // Memory only; the system clipboard is never used. The array is stored and returned by
    // reference, so changes by either side are visible to the other.
    InMemoryClusterColors = colors;
  }

  public static Color[]? PasteClusterColors()
  {
    return InMemoryClusterColors;
  }
  #region Palette support

  /// <summary>
  /// Process-private palette store.
  /// </summary>
  private static LedPalette? _inMemoryPalette;

  /// <summary>
  /// Returns true if the palette clipboard is available.
  /// </summary>
  public static bool HasPalette
  {
    get
    {
      return _inMemoryPalette is not null || ClipboardHasPalette();
    }
  }

  /// <summary>
  /// Copies a palette (including embedded color spaces) as JSON to both
  /// the system clipboard and the in-memory store.
  /// </summary>
  public static void CopyPalette(LedPalette palette)
  {
    // Stored first, as with Copy.
    _inMemoryPalette = palette;
    try
    {
      using var stream = new MemoryStream();
      PaletteLoader.Save(palette, stream);
      var json = Encoding.UTF8.GetString(stream.ToArray());

      // Only the plain-text copy carries the header line. The custom format keeps bare JSON, which
      // is what PastePalette reads.
      var commentedJson = "// SimOS LED palette v1\n" + json;

      var data = new DataObject();
      data.SetData(PaletteFormat, json);
      data.SetText(commentedJson);
      Clipboard.SetDataObject(data, true);
    }
    catch
    {
      // Clipboard access can fail in remote desktop scenarios.
    }
  }

  /// <summary>
  /// Returns a deep copy of the clipboard palette (with new GUID),
  /// checking the system clipboard first, then the in-memory
  /// store. Returns null if neither source has a palette.
  /// </summary>
  public static LedPalette? PastePalette()
  {
    LedPalette? palette = null;

    // 1. System clipboard (cross-process).
    try
    {
      // Only the custom format is read; a palette held only as plain text is not parsed.
      if (Clipboard.ContainsData(PaletteFormat))
      {
        var json = Clipboard.GetData(PaletteFormat) as string;
        if (!string.IsNullOrWhiteSpace(json))
        {
          using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
          // Any read or parse failure is swallowed and falls back to the in-memory palette.
          palette = PaletteLoader.Load(stream);
        }
      }
    }
    catch
    {
    }

    // 2. In-memory fallback (same-process, Terminal Services / RDP).
    palette ??= _inMemoryPalette;

    // Either source is returned with a new time-ordered Guid instead of the copied palette's Id.
    if (palette is null)
    {
      return null;
    }

    // 3. Clone with a new GUID for the profile property.
    return palette with { Id = Guid.CreateVersion7() };
  }

  /// <summary>
  /// Clears the in-memory palette.
  /// </summary>
  public static void ClearPalette()
  {
    // Only the in-memory store is cleared; a palette on the system clipboard stays pasteable.
    _inMemoryPalette = null;
  }

  private static bool ClipboardHasPalette()
  {
    try
    {
      return Clipboard.ContainsData(PaletteFormat);
    }
    catch
    {
      return false;
    }
  }
  #endregion

  private static bool ClipboardHasColor()
  {
    try
    {
      if (Clipboard.ContainsData(ColorFormat))
      {
        return true;
      }

      if (Clipboard.ContainsText())
      {
        return TryParseHex(Clipboard.GetText().Trim(), out _);
      }

      return false;
    }
    catch
    {
      return false;
    }
  }

  private static bool TryParseHex(string? hex, out Color color)
  {
    color = default;
    // Null, empty and whitespace input fail without throwing.
    if (string.IsNullOrWhiteSpace(hex))
    {
      return false;
    }

    hex = hex.Trim();
    // A single leading '#' is optional.
    if (hex.StartsWith('#'))
    {
      hex = hex[1..];
    }

    // Hex digits are parsed with the invariant culture in either case. Lengths other than 6 or 8
    // fail.
    if (hex.Length == 6 &&
        byte.TryParse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) &&
        byte.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) &&
        byte.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
    {
      color = Color.FromRgb(r, g, b);
      return true;
    }

    // Eight digits are taken as a leading pair plus RRGGBB. The leading pair is never parsed, so
    // "#80FF8800" yields FF8800.
    if (hex.Length == 8 &&
        byte.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r) &&
        byte.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g) &&
        byte.TryParse(hex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
    {
      color = Color.FromRgb(r, g, b);
      return true;
    }

    return false;
  }
}
