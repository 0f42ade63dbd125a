/*
 * Carries the optional host, device, image resolver, title, feature switches and target heading
 * used while rendering markdown.
 */
using System.Windows.Media;
using SimOs.Core.Network;

namespace SimOs.Core.Content.Markdown;

public sealed class MarkdownRenderContext
{
    /// <summary>
    /// One shared instance with every member left at its default.
    /// </summary>
    public static MarkdownRenderContext Empty { get; } = new();
    public IMarkdownContentHost? Host { get; init; }
    public IMarkdownDeviceContext? Device { get; set; }

    public Func<string, ImageSource?>? ImageResolver { get; init; }
    public string? Title { get; init; }
    public IxtadorFeatureSwitches OnlineFeatures { get; init; }
    public string? RequestedHeading { get; set; }
}
