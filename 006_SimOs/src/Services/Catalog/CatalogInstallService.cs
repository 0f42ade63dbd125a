using System.Net.Http;
using SimOs.Content.Sharing;
using SimOs.Core.Diagnostics;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.Services.Sharing;

namespace SimOs.Services.Catalog;

/// <summary>
/// Downloads one catalog package under a grant, checks it against the grant's length and hash,
/// and puts it into the library: a new LED profile, one written over an unedited profile, or a
/// verified rule set left ready for the LED page to insert.
/// </summary>
public sealed class CatalogInstallService : ICatalogInstallService
{
    private readonly ICatalogApiClient _client;
    private readonly IHttpClientFactory _httpClients;
    private readonly ILedProfileImportService _ledImports;
    private readonly SafeModeState? _safeMode;
    private readonly ILoggerAdapter? _logger;

    public CatalogInstallService(
        ICatalogApiClient client,
        IHttpClientFactory httpClients,
        ILedProfileImportService ledImports,
        SafeModeState? safeMode = null,
        ILoggerAdapter<CatalogInstallService>? logger = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _httpClients = httpClients ?? throw new ArgumentNullException(nameof(httpClients));
        _ledImports = ledImports ?? throw new ArgumentNullException(nameof(ledImports));
        _safeMode = safeMode;
        _logger = logger;
    }

    public event EventHandler<CatalogInstallOutcome>? Installed;

    /// <summary>What a failed catalog call means for an install.</summary>
    public static CatalogInstallOutcome Describe(CatalogFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return failure.Error switch
        {
            CatalogError.NotFound or CatalogError.NotPublished => new(CatalogInstallStatus.NotFound, SharingStrings.Catalog_NotFound),
            CatalogError.TooLarge => new(CatalogInstallStatus.Refused, SharingStrings.Catalog_TooLarge),
            CatalogError.InvalidPackage => new(CatalogInstallStatus.Damaged, SharingStrings.Catalog_Damaged),
            _ => new(CatalogInstallStatus.Unavailable, SharingStrings.Catalog_Unavailable),
        };
    }

    public async Task<CatalogInstallOutcome> InstallAsync(Guid itemId, int version, CatalogInstallTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (_safeMode?.IsActive == true)
            return new CatalogInstallOutcome(CatalogInstallStatus.SafeMode, SharingStrings.Catalog_SafeMode) { ItemId = itemId, Version = version };

        CatalogResponse<CatalogGrant> grant = await _client.RequestGrantAsync(itemId, version, cancellationToken);
        if (grant.Value is not { } granted)
            return Describe(grant.Failure ?? new CatalogFailure(CatalogError.Failed)) with { ItemId = itemId, Version = version };

        byte[]? package = await DownloadAsync(granted, cancellationToken);
        if (package is null)
            return new CatalogInstallOutcome(CatalogInstallStatus.Damaged, SharingStrings.Catalog_Damaged) { ItemId = itemId, Version = version };

        CatalogInstallOutcome outcome = target switch
        {
            CatalogInstallTarget.InsertRules => SharePackageReader.Read(package, SharePackageKind.LedRules).Package is null
                ? new CatalogInstallOutcome(CatalogInstallStatus.Refused, SharingStrings.Catalog_ProfileNotRules)
                : new CatalogInstallOutcome(CatalogInstallStatus.ReadyToInsert, string.Empty),
            _ => await InstallProfileAsync(package, itemId, version, target, cancellationToken),
        };
        outcome = outcome with { ItemId = itemId, Version = version };
        _logger?.LogInformation("Catalog install of {0} version {1}: {2}", itemId, version, outcome.Status);

        if (outcome.Status == CatalogInstallStatus.Installed)
            Installed?.Invoke(this, outcome);
        return outcome;
    }

    private async Task<CatalogInstallOutcome> InstallProfileAsync(
        byte[] package, Guid itemId, int version, CatalogInstallTarget target, CancellationToken cancellationToken)
    {
        var origin = new ShareImportOrigin("catalog") { CatalogItemId = itemId, CatalogVersion = version };
        LedProfileImportOutcome imported = target is CatalogInstallTarget.ReplaceProfile replace
            ? await _ledImports.ReplaceFromBytesAsync(package, replace.ProfileId, origin, cancellationToken)
            // A new profile never overwrites one already here: a clash is installed as a copy beside it.
            : await _ledImports.ImportFromBytesAsync(
                package,
                (evaluation, summary) => evaluation.Existing is null
                    ? new ShareImportChoice.Import()
                    : new ShareImportChoice.ImportAsCopy(summary.SuggestedCopyName),
                origin,
                cancellationToken);

        return imported.Imported is { } profile
            ? new CatalogInstallOutcome(CatalogInstallStatus.Installed, imported.Message) { ProfileId = profile.Id }
            : new CatalogInstallOutcome(CatalogInstallStatus.Refused, imported.Message);
    }

    /// <summary>The package behind the grant, or null when it is not exactly what the grant describes.</summary>
    private async Task<byte[]?> DownloadAsync(CatalogGrant grant, CancellationToken cancellationToken)
    {
        if (grant.Url.Scheme != Uri.UriSchemeHttps || grant.Length <= 0 || grant.Length > SharePackageLimits.MaxFileBytes)
            return null;
        try
        {
            HttpClient client = _httpClients.CreateClient("catalog-downloads");
            using HttpResponseMessage response = await client.GetAsync(grant.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            byte[] buffer = new byte[grant.Length + 1];
            int total = 0;
            int read;
            while (total < buffer.Length && (read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken)) > 0)
                total += read;

            if (total != grant.Length)
                return null;
            byte[] package = buffer[..total];
            return string.Equals(ContentHashes.Sha256Hex(package), grant.PackageSha256, StringComparison.OrdinalIgnoreCase) ? package : null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            _logger?.LogWarning("A catalog package could not be downloaded ({0})", ex.GetType().Name);
            return null;
        }
    }
}
