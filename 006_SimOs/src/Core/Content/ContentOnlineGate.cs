using SimOs.Core.Network;

namespace SimOs.Core.Content;

/// <summary>
/// Decides whether online-gated help content shows: its "online" value names a catalog feature,
/// and the content shows only while that feature's switch is on.
/// </summary>
public static class ContentOnlineGate
{
    /// <summary>An unknown or empty feature name counts as off.</summary>
    public static bool IsOn(string? online, IxtadorFeatureSwitches switches) =>
        !string.IsNullOrWhiteSpace(online)
        && IxtadorFeatureSwitches.ParseName(online.Trim().ToLowerInvariant()) is { } feature
        && switches.IsOn(feature);

    /// <summary>An article without an online value always shows.</summary>
    public static bool IsShown(ContentArticle article, IxtadorFeatureSwitches switches) =>
        string.IsNullOrWhiteSpace(article.Online) || IsOn(article.Online, switches);
}
