/*
 * Immutable records carry catalog data: download grants, report results, installed and updatable
 * item versions, and content to publish.
 */
using SimOs.Content.Sharing;
using SimOs.Core.Led.Thumbnails;

namespace SimOs.Services.Catalog;

public sealed record CatalogGrant(Uri Url, DateTimeOffset ExpiresAt, string PackageSha256, long Length);

public sealed record CatalogReport(
    Guid ReportId,
    CatalogReportReason Reason,
    DateTimeOffset CreatedAt,
    Uri TakedownFormUrl,
    bool AlreadyOpen);

public sealed record CatalogInstalledItem(Guid ItemId, int Version);

public sealed record CatalogUpdate(Guid ItemId, int InstalledVersion, int CurrentVersion);

/// <summary>
/// BuildPackage and RenderThumbnail are delegates, so package and thumbnail bytes are made when a
/// consumer calls them with a license or renderer, not when this record is built.
/// </summary>
public sealed record CatalogPublishContent(
    CatalogKind Kind,
    string LocalKey,
    string Name,
    CatalogOrigin Origin,
    Func<SharePackageLicense, byte[]> BuildPackage,
    Func<LedThumbnailRenderer, byte[]> RenderThumbnail);
