namespace SimOs.Core.Content.Markdown.Extensions;

using Markdig.Parsers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

/// <summary>
/// An inline LED color swatch — <c>{led:power-orange LED}</c> — as an inline
/// element. Render-only: it shows a color chip followed by <see cref="Text"/>.
/// </summary>
public sealed class LedSwatchInline : LeafInline
{
  /// <summary>
  /// The color token, e.g. <c>power-orange</c>.
  /// </summary>
  public string ColorToken { get; set; } = string.Empty;

  /// <summary>
  /// Trailing label text rendered after the swatch (e.g. <c>LED</c>).
  /// </summary>
  public string Text { get; set; } = string.Empty;
}

/// <summary>
/// An inline <c>{led:&lt;token&gt; &lt;rest&gt;}</c> must be closed on the
/// same paragraph line.
/// </summary>
public sealed class LedSwatchInlineParser : InlineParser
{
  private const string Prefix = "{led:";
  private const char OpeningCharacter = '{';
  private const char ClosingCharacter = '}';

  /// <summary>
  /// Create the parser.
  /// </summary>
  public LedSwatchInlineParser()
  {
    OpeningCharacters = [OpeningCharacter];
  }

  /// <inheritdoc/>
  public override bool Match(InlineProcessor processor, ref Markdig.Helpers.StringSlice slice)
  {
    // Every character of the "{led:" prefix must match, so a bare '{' is left as text.
    if (!StartsWithPrefix(slice))
    {
      return false;
    }

    int contentStart = slice.Start + Prefix.Length;
    int closingStart = FindClosingBrace(slice, contentStart);
    if (closingStart < 0)
    {
      return false;
    }

    // Surrounding whitespace inside the braces is dropped before the token is split off.
    var body = slice.Text[contentStart..closingStart].Trim();
    if (body.Length == 0)
    {
      return false;
    }

    // The first space separates the colour token from the label; "{led:power-orange LED}" gives
    // token "power-orange" and text "LED".
    var firstSpace = body.IndexOf(' ');
    var token = firstSpace < 0 ? body : body[..firstSpace];
    // With no space the whole body is the token and the label is empty.
    var rest = firstSpace < 0 ? string.Empty : body[(firstSpace + 1)..].Trim();

    var start = processor.GetSourcePosition(slice.Start, out var line, out var column);
    processor.Inline = new LedSwatchInline
    {
      ColorToken = token,
      Text = rest,
      Span = new SourceSpan(start, start + (closingStart + 1 - slice.Start)),
      Line = line,
      Column = column,
    };

    // A single closing brace, so only one character is skipped, unlike the two-character closers
    // of the other inline parsers.
    slice.Start = closingStart + 1;
    return true;
  }

  private static bool StartsWithPrefix(Markdig.Helpers.StringSlice slice)
  {
    for (int index = 0; index < Prefix.Length; index++)
    {
      if (slice.PeekCharExtra(index) != Prefix[index])
      {
        return false;
      }
    }

    return true;
  }

  private static int FindClosingBrace(Markdig.Helpers.StringSlice slice, int from)
  {
    // Inclusive of End, since the brace can be the last character of the slice.
    for (int index = from; index <= slice.End; index++)
    {
      if (slice.Text[index] == ClosingCharacter)
      {
        return index;
      }
    }

    return -1;
  }
}
