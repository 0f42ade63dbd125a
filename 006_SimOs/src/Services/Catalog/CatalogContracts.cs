using System.Text.Json;
using SimOs.Services.Sharing;

namespace SimOs.Services.Catalog;

/// <summary>Why a catalog call gave no answer, with the detail some errors carry.</summary>
public sealed record CatalogFailure(CatalogError Error)
{
    /// <summary>For <see cref="CatalogError.TooManyRequests"/> and <see cref="CatalogError.QuotaExceeded"/>: which allowance is spent.</summary>
    public CatalogLimit Limit { get; init; }

    /// <summary>For <see cref="CatalogError.DerivativeNotAllowed"/>: the licence the source asks for.</summary>
    public string? RequiredLicense { get; init; }

    /// <summary>For <see cref="CatalogError.InvalidPackage"/>: why the package was refused.</summary>
    public CatalogPackageRefusal PackageRefusal { get; init; }

    /// <summary>The item's state, where the service named it.</summary>
    public CatalogState? State { get; init; }

    /// <summary>For <see cref="CatalogError.PreconditionFailed"/>: the version the service holds now.</summary>
    public int? CurrentVersion { get; init; }
}

/// <summary>The answer to a catalog call that returns nothing but success or failure.</summary>
public record CatalogResponse(CatalogFailure? Failure)
{
    public bool Succeeded => Failure is null;
}

/// <summary>The answer to a catalog call: a value, or the failure that stands in for it.</summary>
public sealed record CatalogResponse<T>(T? Value, CatalogFailure? Failure) : CatalogResponse(Failure);

/// <summary>This account's catalog handle and recovery address.</summary>
public sealed record CatalogAccount(string? Handle, string? RecoveryEmail);

/// <summary>The LED map an item was made for.</summary>
public sealed record CatalogCompatibility(Guid? MapId, int? MapVersion);

/// <summary>The catalog item a local profile was installed from, read from its stored origin.</summary>
public sealed record CatalogOrigin(Guid CatalogItemId, int CatalogVersion)
{
    /// <summary>The catalog origin stored under a profile's "origin" entry, or null when it has none.</summary>
    public static CatalogOrigin? Read(IDictionary<string, JsonElement>? extensionData)
    {
        if (extensionData is null
            || !extensionData.TryGetValue("origin", out JsonElement origin)
            || origin.ValueKind != JsonValueKind.Object
            || !origin.TryGetProperty("source", out JsonElement source) || source.GetString() != "catalog"
            || !origin.TryGetProperty("catalogItemId", out JsonElement id) || id.ValueKind != JsonValueKind.String
            || !Guid.TryParse(id.GetString(), out Guid itemId)
            || !origin.TryGetProperty("catalogVersion", out JsonElement version)
            || !version.TryGetInt32(out int number) || number < 1)
        {
            return null;
        }

        return new CatalogOrigin(itemId, number);
    }
}

/// <summary>Where a downloaded catalog package goes.</summary>
public abstract record CatalogInstallTarget
{
    /// <summary>A new profile in the library.</summary>
    public sealed record NewProfile : CatalogInstallTarget;

    /// <summary>Over an existing, unedited profile.</summary>
    public sealed record ReplaceProfile(Guid ProfileId) : CatalogInstallTarget;

    /// <summary>A rule set, prepared for insertion on the given device's LED page.</summary>
    public sealed record InsertRules(string DeviceId) : CatalogInstallTarget;
}

/// <summary>What one install came to.</summary>
public sealed record CatalogInstallOutcome(CatalogInstallStatus Status, string Message)
{
    public Guid ItemId { get; init; }

    public int Version { get; init; }

    /// <summary>The library profile written, where one was.</summary>
    public Guid? ProfileId { get; init; }
}
