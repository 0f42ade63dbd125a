namespace SimOs.Services.Sharing;

/// <summary>
///     The trust a person has given to one specific published file.
/// </summary>
public sealed record DashboardGrant(
    string DocumentId,
    string PackageSha256,
    int RuntimeVersion,
    IReadOnlyList<string> Capabilities,
    DateTimeOffset GrantedAt);
