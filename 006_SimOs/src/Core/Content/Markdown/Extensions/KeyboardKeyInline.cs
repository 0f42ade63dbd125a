namespace SimOs.Core.Content.Markdown.Extensions;

using Markdig.Parsers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

/// <summary>
/// A keyboard key written as an Obsidian wiki-link — <c>[[Ctrl+Alt+S]]</c> —
/// as an inline element.
/// </summary>
public sealed class KeyboardKeyInline : LeafInline
{
  /// <summary>
  /// The key, as authored.
  /// </summary>
  public string Key { get; set; } = string.Empty;
}

/// <summary>
/// An inline <c>[[Key]]</c> must be closed on the same paragraph line.
/// </summary>
public sealed class KeyboardKeyInlineParser : InlineParser
{
  private const char OpeningCharacter = '[';
  private const char ClosingCharacter = ']';

  /// <summary>
  /// Create the parser.
  /// </summary>
  public KeyboardKeyInlineParser()
  {
    OpeningCharacters = [OpeningCharacter];
  }

  /// <inheritdoc/>
  public override bool Match(InlineProcessor processor, ref Markdig.Helpers.StringSlice slice)
  {
    // Only the first bracket is checked here; the second is assumed at Start + 1 and then skipped
    // over as content start.
    if (slice.PeekChar() != OpeningCharacter)
    {
      return false;
    }

    int contentStart = slice.Start + 2;
    int closingStart = FindClosingBrackets(slice, contentStart);
    if (closingStart < 0)
    {
      return false;
    }

    var key = slice.Text[contentStart..closingStart];
    // Empty keys and keys containing brackets are refused, so "[[]]" and nested "[[a[b]]" fall
    // through to the link parser.
    if (key.Length == 0 || key.Contains('[') || key.Contains(ClosingCharacter))
    {
      return false;
    }

    var start = processor.GetSourcePosition(slice.Start, out var line, out var column);
    processor.Inline = new KeyboardKeyInline
    {
      Key = key,
      Span = new SourceSpan(start, start + (closingStart + 1 - slice.Start)),
      Line = line,
      Column = column,
    };

    // Advance past both closing brackets.
    slice.Start = closingStart + 2;
    return true;
  }

  private static int FindClosingBrackets(Markdig.Helpers.StringSlice slice, int from)
  {
    for (int index = from; index < slice.End; index++)
    {
      if (slice.Text[index] == ClosingCharacter && slice.Text[index + 1] == ClosingCharacter)
      {
        return index;
      }
    }

    return -1;
  }
}
