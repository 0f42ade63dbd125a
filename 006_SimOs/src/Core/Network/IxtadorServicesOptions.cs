namespace SimOs.Core.Network;

// Configuration for the services endpoint.
// BaseUrl maps a config "IxtadorServices:BaseUrl"; an absent key, an invalid value or an
// override that is not honored falls back to DefaultBaseUrl.
public sealed class IxtadorServicesOptions
{
    public const string SectionName = "IxtadorServices";

    // The production services host.
    public static readonly Uri DefaultBaseUrl = new("https://api.vendor.example/", UriKind.Absolute);

    public string? BaseUrl { get; set; }

    // Asks for every feature to be switched on; default false. Only takes effect where
    // overrides are honored.
    public bool ForceAllFeaturesOn { get; set; }

    // Overrides are not honored in this build, so only DefaultBaseUrl resolves and
    // ForceAllFeaturesOn is ignored.
    internal static bool OverrideHonored
    {
        // Because this is always false, Resolve always returns DefaultBaseUrl and the force flag
        // always resolves false.
        get => false;
    }

    public Uri ResolveBaseUrl() => Resolve(BaseUrl, OverrideHonored);

    // The force ask, ANDed with the override switch.
    public bool ResolveForceAllFeaturesOn() => ResolveForceAllFeaturesOn(ForceAllFeaturesOn, OverrideHonored);

    /// <summary>
    /// Both must be true; a forced flag alone does nothing.
    /// </summary>
    internal static bool ResolveForceAllFeaturesOn(bool configured, bool honorOverride) => configured && honorOverride;

    // Accepts only an absolute https URL (or http on loopback) without query, fragment or
    // user info; the result always ends with '/'.
    internal static Uri Resolve(string? configured, bool honorOverride)
    {
        // Any failed check falls back to the default rather than throwing, so a bad config value
        // is never used.
        if (!honorOverride ||
            !Uri.TryCreate(configured, UriKind.Absolute, out Uri? uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps ||
              (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)) ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
        {
            return DefaultBaseUrl;
        }

        return uri.AbsolutePath.EndsWith('/')
            ? uri
            : new UriBuilder(uri) { Path = uri.AbsolutePath + "/" }.Uri;
    }
}
