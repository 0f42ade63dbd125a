using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Services.Account;
using SimOs.Services.Catalog;
using SimOs.Services.Sharing;

namespace SimOs.Services.Library;

/// <summary>The questions the Library asks about an item's <c>license</c> and ownership
/// before it lets the item be exported.</summary>
internal static class LibraryLicenses
{
    /// <summary>Whether a licence forbids a copy on from a third party's library: an
    /// All-Rights-Reserved item that is not the caller's own.</summary>
    public static bool BlocksExport(string license, bool isOwn)
        => !isOwn && license == "arr";

    /// <summary>True when the origin is not a catalog download, or when the catalog item
    /// was posted under the signed-in handle.</summary>
    public static bool IsOwn(LedOriginRecord? origin, string? signedInHandle)
        => origin is not { IsCatalog: true }
        || (signedInHandle is not null
            && string.Equals(origin.Handle, signedInHandle, StringComparison.OrdinalIgnoreCase));

    /// <summary>The item's own flag, or its handle matching the signed-in one.</summary>
    public static bool IsOwn(LibraryItem item, string? signedInHandle)
        => item.IsOwn
        || (signedInHandle is not null
            && string.Equals(item.Handle, signedInHandle, StringComparison.OrdinalIgnoreCase));

    /// <summary>The handle this client is signed in under, or null: a fresh check when the
    /// catalog can be reached, the last handle the account header learned otherwise.</summary>
    public static async Task<string?> SignedInHandleAsync(
        ICatalogApiClient?     client,
        AccountHandleCache?    cache,
        CancellationToken      cancellationToken)
    {
        // A null client skips the live check and falls straight back to the cache.
        if (client is { } usable)
        {
            var account = await usable.GetAccountAsync(cancellationToken);
            // An account call that answers with no value also falls through to the cache, so the
            // handle may be stale.
            if (account.Value is { } auth)
                return auth.Handle;
        }
        // Null when there is no cache or it holds nothing; the IsOwn overloads then match no
        // catalog handle.
        return cache?.Read();
    }
}
