namespace SimOs.Content.Dashboard.Sharing;

/// <summary>
/// Why a dashboard could not be exported as a package.
/// </summary>
public enum DashboardExportRefusal
{
    TooComplex,
    TooLarge,
}

/// <summary>
/// Why a dashboard package was refused entirely.
/// </summary>
public enum DashboardImportRefusal
{
    NotAPackage,
    TooLarge,
    NewerVersion,
    /// <summary>The package depends on a feature this release lacks.</summary>
    MissingCapability,
    WrongKind,
    Unreadable,

    /// <summary>
    /// The dashboard is not usable without another one.
    /// </summary>
    DependsOnAnother,

    /// <summary>The dashboard loads something from the network.</summary>
    RemoteReference,

    /// <summary>An embedded image is in a format that cannot be decoded.</summary>
    UnsupportedImage,
    TooComplex,
}

/// <summary>
/// Why a single referenced item was left out of an imported dashboard while the rest was kept.
/// </summary>
public enum DashboardLeftOutReason
{
    Missing,
    UnsupportedFormat,
    TooLarge,

    /// <summary>The dashboard references a remote URI.</summary>
    Remote,
}

/// <summary>
/// Internal findings from scanning a dashboard before deciding on a refusal.
/// </summary>
internal enum DashboardScanIssue
{
    UnknownFeature,
    TooComplex,
}
