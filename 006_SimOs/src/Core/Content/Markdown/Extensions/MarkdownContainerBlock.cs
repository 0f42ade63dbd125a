namespace SimOs.Core.Content.Markdown.Extensions;

using Markdig.Parsers;
using Markdig.Syntax;

/// <summary>
/// A block written as a fenced directive — <c>:::note Title</c> — treated as a
/// semantic container rather than a code fence.
/// </summary>
public sealed class MarkdownContainerBlock : ContainerBlock
{
  /// <summary>
  /// The container name, e.g. <c>note</c> or <c>callout</c>.
  /// </summary>
  public string Name { get; set; } = string.Empty;

  /// <summary>
  /// Create an empty container opened by <paramref name="parser"/>.
  /// </summary>
  /// <param name="parser">The parser that produced this container.</param>
  public MarkdownContainerBlock(BlockParser parser)
    : base(parser)
  {
  }

  /// <summary>
  /// The text after the container name.
  /// </summary>
  public string? Argument
  {
    get;
    set;
  }

  /// <summary>
  /// The number of colons in the opening fence.
  /// </summary>
  public int FenceCount
  {
    get;
    set;
  }
}
