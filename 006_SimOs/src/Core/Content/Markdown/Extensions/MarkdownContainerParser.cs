namespace SimOs.Core.Content.Markdown.Extensions;

using Markdig.Parsers;
using Markdig.Syntax;

/// <summary>
/// Parses <c>:::name</c> blocks authored as Markdown, using the same document
/// language as the Obsidian preview rather than a SimOS-specific syntax.
/// </summary>
/// <remarks>
/// The closing fence may be followed by whitespace, so the block parser does
/// not use a helper that insists the line ends right after the fence.
/// </remarks>
public sealed class MarkdownContainerParser : BlockParser
{
  private const char FenceCharacter = ':';
  private const int MinimumFenceCount = 3;

  /// <summary>
  /// Create the parser.
  /// </summary>
  public MarkdownContainerParser()
  {
    OpeningCharacters = [FenceCharacter];
  }

  /// <inheritdoc/>
  public override BlockState TryOpen(BlockProcessor processor)
  {
    // Indented lines belong to code blocks and never open a container.
    if (processor.IsCodeIndent)
    {
      return BlockState.None;
    }

    var line = processor.Line.ToString();
    var fenceCount = CountLeadingFence(line);
    if (fenceCount < MinimumFenceCount)
    {
      return BlockState.None;
    }

    // For ":::note [Title]", fenceCount is 3, name is "note" and argument is "Title".
    var (name, argument) = ParseInfo(line[fenceCount..]);
    // An empty name covers both a bare fence and a name with disallowed characters.
    if (name.Length == 0)
    {
      return BlockState.None;
    }

    processor.NewBlocks.Push(new MarkdownContainerBlock(this)
    {
      Name = name,
      Argument = argument,
      FenceCount = fenceCount,
      Column = processor.Column,
      Span = new SourceSpan(processor.Start, processor.Line.End),
    });

    // The fence line itself is consumed and not added as content.
    return BlockState.ContinueDiscard;
  }

  /// <inheritdoc/>
  public override BlockState TryContinue(BlockProcessor processor, Block block)
  {
    // Blank and indented lines never close a container; they stay inside it.
    if (processor.IsBlankLine || processor.IsCodeIndent || block is not MarkdownContainerBlock container)
    {
      return BlockState.Continue;
    }

    var line = processor.Line.ToString();
    var fenceCount = CountLeadingFence(line);
    // A closing fence needs at least as many colons as the opening one, followed only by
    // whitespace, so a longer outer fence can enclose shorter inner ones.
    if (fenceCount < container.FenceCount || line[fenceCount..].Trim().Length != 0)
    {
      return BlockState.Continue;
    }

    block.UpdateSpanEnd(processor.Line.End);
    return BlockState.BreakDiscard;
  }

  private static int CountLeadingFence(string line)
  {
    var count = 0;
    while (count < line.Length && line[count] == FenceCharacter)
    {
      count++;
    }

    return count;
  }

  /// <summary>
  /// Split a fence's info string into a container name and an optional
  /// <c>[argument]</c>.
  /// </summary>
  private static (string Name, string? Argument) ParseInfo(string info)
  {
    var trimmed = info.Trim();
    var argumentStart = trimmed.IndexOf('[', StringComparison.Ordinal);
    if (argumentStart < 0)
    {
      var separator = trimmed.IndexOf(' ', StringComparison.Ordinal);
      if (separator < 0)
      {
        return (NormalizeName(trimmed), null);
      }

      var inlineArgument = trimmed[(separator + 1)..].Trim();
      return (
        NormalizeName(trimmed[..separator]),
        inlineArgument.Length == 0 ? null : inlineArgument);
    }

    // The last ']' is used, so an argument may itself contain brackets; a ']' before the '[' means
    // no argument.
    var argumentEnd = trimmed.LastIndexOf(']');
    if (argumentEnd < argumentStart)
    {
      return (NormalizeName(trimmed), null);
    }

    var name = NormalizeName(trimmed[..argumentStart]);
    var argument = trimmed[(argumentStart + 1)..argumentEnd];
    return (name, argument);
  }

  private static string NormalizeName(string candidate)
  {
    var normalized = candidate.Trim();
    foreach (var character in normalized)
    {
      // Any other character makes the whole name invalid rather than stripping it.
      if (!char.IsLetterOrDigit(character) && character is not '-' and not '_')
      {
        return string.Empty;
      }
    }

    return normalized.ToLowerInvariant();
  }
}
