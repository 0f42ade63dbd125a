/*
 * Immutable records that carry catalog data: item summaries for listings, per-version details
 * whose BasedOn entries point at other items' versions, and small thumbnail, rating and source
 * records.
 */
namespace SimOs.Services.Catalog;

using System;
using System.Collections.Generic;

public sealed record CatalogThumbnail(Uri Url, DateTimeOffset ExpiresAt, string Sha256);

public sealed record CatalogRating(double Average, int Count);

/// <summary>
/// CurrentVersion is nullable, so a summary can exist without any version number.
/// </summary>
public sealed record CatalogItemSummary(
    Guid ItemId,
    CatalogKind Kind,
    string Name,
    string Handle,
    bool Official,
    int? CurrentVersion,
    DateTimeOffset UpdatedAt,
    string License,
    CatalogCompatibility Compatibility,
    CatalogThumbnail Thumbnail,
    long Downloads,
    long Likes,
    CatalogRating Rating)
{
}

public sealed record CatalogSource(Guid ItemId, int Version, string Name, string Handle);

/// <summary>
/// PublishedAt is nullable, so a version may have no publish time.
/// </summary>
public sealed record CatalogVersionInfo(
    int Version,
    DateTimeOffset? PublishedAt,
    string Handle,
    string License,
    IReadOnlyList<CatalogSource> BasedOn,
    CatalogCompatibility Compatibility,
    string PackageSha256,
    string DocumentHash,
    long Length,
    CatalogState State);
