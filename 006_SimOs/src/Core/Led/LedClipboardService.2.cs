using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Serialization;

namespace SimOs.Core.Led;

/// <summary>
/// App-wide clipboard for LED colors (copied as hex <c>#RRGGBB</c>; <c>#AARRGGBB</c> is accepted
/// on paste with the alpha ignored), palettes and cluster colors.
/// Falls back to an in-memory value for the current session.
/// </summary>
public static class LedClipboardService
{
	private const string ColorFormat = "SimOS.LedColor";
	private const string PaletteFormat = "SimOS.LedPalette";
	private static readonly VersionedJsonLoader<LedPalette> PaletteLoader = new(1);
	/// <summary>
	/// Session fallback used whenever the system clipboard cannot be read or holds no color.
	/// </summary>
	public static Color? InMemoryColor { get; private set; }

	/// <summary>
	/// Any text on the clipboard that parses as hex also counts as a color.
	/// </summary>
	public static bool HasColor => InMemoryColor.HasValue || ClipboardHasColor();

	public static void Copy(Color color)
	{
		// Set before touching the clipboard so a clipboard failure still leaves a pasteable color.
		InMemoryColor = color;
		try
		{
			// Alpha is dropped; only opaque RGB is copied.
			var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
			var data = new DataObject();
			data.SetData(ColorFormat, hex);
			data.SetText(hex);
			Clipboard.SetDataObject(data, copy: true);
		}
		catch
		{
			// Non-fatal: in-memory copy still works.
		}
	}

	public static Color? Paste()
	{
		try
		{
			// The private format is preferred over plain text, which is tried only as a second
			// source.
			if (Clipboard.ContainsData(ColorFormat) && Clipboard.GetData(ColorFormat) is string hexFmt && TryParseHex(hexFmt, out var c))
			{
				return c;
			}

			if (Clipboard.ContainsText() && TryParseHex(Clipboard.GetText().Trim(), out var textColor))
			{
				return textColor;
			}
		}
		catch
		{
			// Non-fatal: use the in-memory copy below.
		}

		// Reached when neither clipboard source holds a valid color, not only when access throws.
		return InMemoryColor;
	}

	private static Color[]? InMemoryClusterColors { get; set; }

	public static void CopyClusterColors(Color[] colors)
	{
		// The array is stored without copying, so later changes by the caller show up on paste.
		InMemoryClusterColors = colors;
	}

	public static Color[]? PasteClusterColors()
	{
		return InMemoryClusterColors;
	}

	// -----------------------------------------------------------------------
	// Palette clipboard
	// Serialized via PaletteLoader so JSON round-trips are identical to file saves.
	// Falls back to an in-memory value for the current session.
	// -----------------------------------------------------------------------

	private static LedPalette? _inMemoryPalette;

	public static bool HasPalette => _inMemoryPalette is not null || ClipboardHasPalette();

	public static void CopyPalette(LedPalette palette)
	{
		_inMemoryPalette = palette;
		try
		{
			using var ms = new MemoryStream();
			PaletteLoader.Save(palette, ms);
			var json = System.Text.Encoding.UTF8.GetString(ms.ToArray());
			// Store as both a private format (for round-trip fidelity) and plain text
			// (visible in Notepad / Visual Studio so the user can verify the payload).
			var data = new DataObject();
			data.SetData(PaletteFormat, json);
			// The header line goes only into the text form; the private format carries the bare
			// JSON used by paste.
			data.SetText("// SimOS LED palette v1\n" + json);
			Clipboard.SetDataObject(data, copy: true);
		}
		catch
		{
			// Non-fatal: in-memory copy is still available for the current session.
		}
	}

	public static LedPalette? PastePalette()
	{
		LedPalette? loaded = null;
		try
		{
			if (Clipboard.ContainsData(PaletteFormat) && Clipboard.GetData(PaletteFormat) is string json && !string.IsNullOrWhiteSpace(json))
			{
				using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
				loaded = PaletteLoader.Load(ms);
			}
		}
		catch
		{
			// Corrupt or unreadable clipboard data — ignore and fall through to in-memory.
		}
		// Corrupt clipboard data or a missing private format both fall back to the last palette
		// copied in this session.
		loaded ??= _inMemoryPalette;
		// Each paste gets a new Id so pasted palettes never share an identity with the source.
		return loaded is null ? null : loaded with { Id = Guid.CreateVersion7() };
	}

	public static void ClearPalette()
	{
		_inMemoryPalette = null;
	}

	private static bool ClipboardHasPalette()
	{
		try { return Clipboard.ContainsData(PaletteFormat); }
		catch { return false; }
	}

	// -----------------------------------------------------------------------
	// Shared helpers
	// -----------------------------------------------------------------------

	private static bool ClipboardHasColor()
	{
		try
		{
			// Only the format's presence is checked, so content that later fails to parse still
			// reports true.
			if (Clipboard.ContainsData(ColorFormat))
			{
				return true;
			}

			return Clipboard.ContainsText() && TryParseHex(Clipboard.GetText().Trim(), out _);
		}
		catch
		{
			return false;
		}
	}

	private static bool TryParseHex(string? hex, out Color color)
	{
		color = default;
		if (string.IsNullOrWhiteSpace(hex))
		{
			return false;
		}

		hex = hex.Trim();
		if (hex.StartsWith('#'))
		{
			hex = hex[1..];
		}

		// For #AARRGGBB the alpha byte is skipped; the color is always opaque RGB.
		var offset = hex.Length switch
		{
			6 => 0,
			8 => 2,
			_ => -1,
		};

		// Lengths other than 6 or 8 digits fail, so short forms like #FFF are rejected.
		if (offset >= 0
			&& TryParseByte(hex.Substring(offset, 2), out var r)
			&& TryParseByte(hex.Substring(offset + 2, 2), out var g)
			&& TryParseByte(hex.Substring(offset + 4, 2), out var b))
		{
			color = Color.FromRgb(r, g, b);
			return true;
		}

		return false;
	}

	private static bool TryParseByte(string text, out byte value)
	{
		// HexNumber accepts no prefix or sign, so each pair must be exactly two hex digits.
		return byte.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
	}
}
