namespace SimOs.Core.Content;

/// <summary>Request route to one section of a connected device's page.</summary>
public sealed record ContentDeviceNavigationTarget(
    string DeviceId,
    ContentDeviceSection Section) : ContentNavigationTarget;

/// <summary>Request route to the LED editor in the given context.</summary>
public sealed record ContentLedEditorNavigationTarget(
    ContentLedEditorContext Context) : ContentNavigationTarget;

/// <summary>Request route to the article list, saying why no article was shown.</summary>
public sealed record ContentArticleListNavigationTarget(
    ContentArticleListFallbackReason Reason) : ContentNavigationTarget;
