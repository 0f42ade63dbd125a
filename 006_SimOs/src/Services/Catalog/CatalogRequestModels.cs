/*
 * Records that carry catalog requests and results: a query with optional filters and a paging
 * cursor, a page of summaries, item detail with the viewer's relation to it, and publish input and
 * output.
 */
using System;
using System.Collections.Generic;

namespace SimOs.Services.Catalog
{
    public sealed record CatalogViewer(bool Owner, bool Installed, bool Liked, int? Stars, bool Reported);

    public sealed record CatalogItemDetail(CatalogItemSummary Summary, string Description, IReadOnlyList<CatalogSource> BasedOn,
        IReadOnlyList<CatalogVersionInfo> Versions, CatalogViewer Viewer, CatalogState State);

    public sealed record CatalogPage(IReadOnlyList<CatalogItemSummary> Items, string NextCursor);

    /// <summary>
    /// With no arguments, every filter and the cursor are null and Sort is Newest.
    /// </summary>
    public sealed record CatalogQuery(CatalogKind? Kind = null, Guid? MapId = null, int? MapVersion = null,
        string Text = null, CatalogSort Sort = CatalogSort.Newest, string Cursor = null);

    /// <summary>
    /// Record equality compares Package and Thumbnail by array reference, not by their bytes.
    /// </summary>
    public sealed record CatalogPublish(CatalogKind Kind, byte[] Package, byte[] Thumbnail, string Name,
        string Description, Guid IdempotencyKey);

    public sealed record CatalogPublishResult(Guid ItemId, int Version, CatalogState State);
}
