namespace SimOs.Core.Content;

/// <summary>
/// Parses the app routes that help articles link to:
/// <c>/help/{articleId}[#heading]</c>, <c>/device/{deviceId}/{general|ultralink|firmware}</c> and
/// <c>/led-editor/{deviceId}/{workspace|rule|flags}[?profile=..&amp;rule=..&amp;presentation=..]</c>.
/// </summary>
public static class ContentNavigationRoute
{
    private const string ArticlePrefix = "/help/";
    private const string DevicePrefix = "/device/";
    private const string LedEditorPrefix = "/led-editor/";

    public static bool TryParse(string? route, out ContentNavigationTarget? target)
    {
        target = null;
        if (string.IsNullOrWhiteSpace(route)) return false;

        if (route.StartsWith(ArticlePrefix, StringComparison.OrdinalIgnoreCase))
        {
            var rest = route[ArticlePrefix.Length..];
            var hash = rest.IndexOf('#');
            var id = Uri.UnescapeDataString(hash < 0 ? rest : rest[..hash]);
            var heading = hash < 0 ? null : Uri.UnescapeDataString(rest[(hash + 1)..]);
            if (string.IsNullOrWhiteSpace(id) || id.Contains('/')) return false;
            target = new ContentArticleNavigationTarget(id, string.IsNullOrWhiteSpace(heading) ? null! : heading);
            return true;
        }

        if (IsDeviceRoute(route))
        {
            var parts = route[DevicePrefix.Length..].Split('/');
            if (parts.Length != 2 || !Enum.TryParse<ContentDeviceSection>(parts[1], true, out var section)
                || !Enum.IsDefined(section)) return false;
            var deviceId = Uri.UnescapeDataString(parts[0]);
            if (!IsValidDeviceId(deviceId)) return false;
            target = new ContentDeviceNavigationTarget(deviceId, section);
            return true;
        }

        if (route.StartsWith(LedEditorPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var rest = route[LedEditorPrefix.Length..];
            var question = rest.IndexOf('?');
            var parts = (question < 0 ? rest : rest[..question]).Split('/');
            if (parts.Length != 2 || !Enum.TryParse<ContentLedEditorSection>(parts[1], true, out var section)) return false;
            string? profile = null, rule = null, presentation = null;
            if (question >= 0)
            {
                foreach (var pair in rest[(question + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    if (eq <= 0) continue;
                    var value = Uri.UnescapeDataString(pair[(eq + 1)..]);
                    switch (pair[..eq].ToLowerInvariant())
                    {
                        case "profile": profile = value; break;
                        case "rule": rule = value; break;
                        case "presentation": presentation = value; break;
                    }
                }
            }
            var context = new ContentLedEditorContext(Uri.UnescapeDataString(parts[0]), profile, rule, presentation, section);
            if (!IsValidEditorContext(context)) return false;
            target = new ContentLedEditorNavigationTarget(context);
            return true;
        }

        return false;
    }

    public static bool IsDeviceRoute(string? route) =>
        route is not null && route.StartsWith(DevicePrefix, StringComparison.OrdinalIgnoreCase);

    public static bool IsUltraLinkDeviceRoute(string? route) =>
        IsDeviceRoute(route) && route!.TrimEnd('/').EndsWith("/ultralink", StringComparison.OrdinalIgnoreCase);

    /// <summary>A device id is non-blank and holds no whitespace, slash or placeholder brace.</summary>
    public static bool IsValidDeviceId(string? deviceId) =>
        !string.IsNullOrWhiteSpace(deviceId)
        && !deviceId.Any(c => char.IsWhiteSpace(c) || c is '/' or '\\' or '{' or '}' or '?' or '#');

    /// <summary>A context names a valid device and a defined section; the rule section also names a rule.</summary>
    public static bool IsValidEditorContext(ContentLedEditorContext? context) =>
        context is not null
        && IsValidDeviceId(context.DeviceId)
        && Enum.IsDefined(context.Section)
        && (context.Section != ContentLedEditorSection.Rule || !string.IsNullOrWhiteSpace(context.RuleId));
}
