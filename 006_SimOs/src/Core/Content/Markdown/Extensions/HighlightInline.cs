namespace SimOs.Core.Content.Markdown.Extensions;

using Markdig.Parsers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

/// <summary>
/// An Obsidian highlight — <c>==text==</c> — as an inline element.
/// </summary>
public sealed class HighlightInline : LeafInline
{
  /// <summary>
  /// The highlighted text.
  /// </summary>
  public string Text { get; set; } = string.Empty;
}

/// <summary>
/// An inline <c>==highlight==</c> must be closed on the same paragraph line;
/// partial runs such as <c>=75</c> remain ordinary text.
/// </summary>
public sealed class HighlightInlineParser : InlineParser
{
  private const char Delimiter = '=';

  /// <summary>
  /// Create the parser.
  /// </summary>
  public HighlightInlineParser()
  {
    OpeningCharacters = [Delimiter];
  }

  /// <inheritdoc/>
  public override bool Match(InlineProcessor processor, ref Markdig.Helpers.StringSlice slice)
  {
    if (slice.PeekChar() != Delimiter || slice.PeekCharExtra(1) != Delimiter)
    {
      return false;
    }

    // Content begins after the two opening delimiters; for "==on==" at Start 0, content starts at
    // 2 and the closing run is found at 4.
    int contentStart = slice.Start + 2;
    int closingStart = FindClosingDelimiters(slice, contentStart);
    if (closingStart < 0)
    {
      return false;
    }

    var text = slice.Text[contentStart..closingStart];
    // A blank highlight or one holding a lone '=' is left to other parsers, so "== ==" and
    // "==a=b==" stay plain text.
    if (string.IsNullOrWhiteSpace(text) || text.Contains(Delimiter))
    {
      return false;
    }

    var start = processor.GetSourcePosition(slice.Start, out var line, out var column);
    processor.Inline = new HighlightInline
    {
      Text = text,
      Span = new SourceSpan(start, start + (closingStart + 1 - slice.Start)),
      Line = line,
      Column = column,
    };

    // Skip past both closing characters so the next parse begins after the highlight.
    slice.Start = closingStart + 2;
    return true;
  }

  private static int FindClosingDelimiters(Markdig.Helpers.StringSlice slice, int from)
  {
    for (int index = from; index < slice.End; index++)
    {
      // Reads index + 1, which can reach End itself; the pair must be adjacent to count as a
      // closing run.
      if (slice.Text[index] == Delimiter && slice.Text[index + 1] == Delimiter)
      {
        return index;
      }
    }

    return -1;
  }
}
