/*
 * Builds one Markdig pipeline with tables, strikethrough, autolinks, front matter, the SimOs
 * extension and HTML disabled, then reuses it for every parse.
 */
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Syntax;
using SimOs.Core.Content.Markdown.Extensions;

namespace SimOs.Core.Content.Markdown;

public static class MarkdownPipelineFactory
{
    /// <summary>
    /// Built once during static initialization and shared by every caller.
    /// </summary>
    private static readonly MarkdownPipeline SharedPipeline = Build();

    public static MarkdownPipeline Shared => SharedPipeline;

    /// <summary>
    /// Null markdown is parsed as an empty document rather than passed on.
    /// </summary>
    public static MarkdownDocument Parse(string markdown)
        => Markdig.Markdown.Parse(markdown ?? string.Empty, SharedPipeline);

    private static MarkdownPipeline Build()
    {
        return new MarkdownPipelineBuilder()
            .UsePipeTables()
            .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough)
            .UseAutoLinks()
            .UseYamlFrontMatter()
            .DisableHtml()
            .Use<SimOsMarkdownExtension>()
            .Build();
    }
}
