/*
 * Adds the container, keyboard-key, highlight and LED-swatch parsers to a Markdig pipeline, each
 * only when absent, so repeated setup adds no duplicates; renderer setup adds nothing.
 */
namespace SimOs.Core.Content.Markdown.Extensions;

using Markdig;
using Markdig.Parsers.Inlines;
using Markdig.Renderers;

/// <summary>
/// Adds SimOS-specific Markdown containers whilst leaving the remainder of
/// CommonMark and GFM to Markdig.
/// </summary>
public sealed class SimOsMarkdownExtension : IMarkdownExtension
{
  /// <inheritdoc/>
  public void Setup(MarkdownPipelineBuilder pipeline)
  {
    ArgumentNullException.ThrowIfNull(pipeline);

    if (!pipeline.BlockParsers.Contains<MarkdownContainerParser>())
    {
      // Index 0 lets a colon fence open a container before any built-in block parser tries the
      // line.
      pipeline.BlockParsers.Insert(0, new MarkdownContainerParser());
    }

    if (!pipeline.InlineParsers.Contains<KeyboardKeyInlineParser>())
    {
      // Ahead of link parsing, so a [[Key]] run is tried as a key before the link parser takes its
      // bracket.
      pipeline.InlineParsers.InsertBefore<LinkInlineParser>(new KeyboardKeyInlineParser());
    }

    if (!pipeline.InlineParsers.Contains<HighlightInlineParser>())
    {
      // Before emphasis, so a == pair is tried as a highlight first.
      pipeline.InlineParsers.InsertBefore<EmphasisInlineParser>(new HighlightInlineParser());
    }

    if (!pipeline.InlineParsers.Contains<LedSwatchInlineParser>())
    {
      pipeline.InlineParsers.InsertBefore<LinkInlineParser>(new LedSwatchInlineParser());
    }
  }

  /// <inheritdoc/>
  public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
  {
  }
}
