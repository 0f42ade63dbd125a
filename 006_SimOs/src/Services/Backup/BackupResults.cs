/*
 * Turns backup outcomes into localized messages. The first Describe picks one string per service
 * error and, for a quota refusal, a finer string chosen by which limit was hit; any error it does
 * not list gets the generic failure text. The second Describe reads a BackupItemResult's Error,
 * Limit and ExportRefusal and hands service errors to the first. BackupItemResult records one
 * document's outcome, with those three values set through object initializers.
 */
using SimOs.Content.Dashboard.Sharing;
using Strings = SimOs.Resources.Strings;

namespace SimOs.Services.Backup;

/// <summary>
/// Maps a refusal class to localized text.
/// </summary>
public static class BackupMessages
{
    /// <summary>
    /// The limit is read only for QuotaExceeded. For example, (QuotaExceeded, Trash) gives the
    /// trash quota text, while (SignedOut, Trash) ignores the limit. Leaving the limit at its
    /// Unknown default gives the unknown-quota text.
    /// </summary>
    public static string Describe(BackupError error, BackupQuotaLimit limit = BackupQuotaLimit.Unknown) =>
        error switch
        {
            BackupError.SignedOut => Strings.SharingStrings.Backup_Error_SignedOut,
            BackupError.PreconditionFailed => Strings.SharingStrings.Backup_Error_PreconditionFailed,
            BackupError.QuotaExceeded => limit switch
            {
                BackupQuotaLimit.Documents => Strings.SharingStrings.Backup_Error_Quota_Documents,
                BackupQuotaLimit.CurrentBytes => Strings.SharingStrings.Backup_Error_Quota_CurrentBytes,
                BackupQuotaLimit.HistoryBytes => Strings.SharingStrings.Backup_Error_Quota_HistoryBytes,
                BackupQuotaLimit.Trash => Strings.SharingStrings.Backup_Error_Quota_Trash,
                _ => Strings.SharingStrings.Backup_Error_Quota_Unknown,
            },
            BackupError.Tombstoned => Strings.SharingStrings.Backup_Error_Tombstoned,
            BackupError.Trashed => Strings.SharingStrings.Backup_Error_Trashed,
            BackupError.TooLarge => Strings.SharingStrings.Backup_Error_TooLarge,
            BackupError.Held => Strings.SharingStrings.Backup_Error_Held,
            BackupError.Suspended => Strings.SharingStrings.Backup_Error_Suspended,
            BackupError.TooManyRequests => Strings.SharingStrings.Backup_Error_TooManyRequests,
            BackupError.PasskeyRequired => Strings.SharingStrings.Backup_Error_PasskeyRequired,
            BackupError.Unavailable => Strings.SharingStrings.Backup_Error_Unavailable,
            BackupError.InvalidRequest => Strings.SharingStrings.Backup_Error_InvalidRequest,
            BackupError.NotFound => Strings.SharingStrings.Backup_Error_NotFound,
            _ => Strings.SharingStrings.Backup_Error_Failed,
        };

    /// <summary>
    /// A service error wins; otherwise a local export refusal is described, and anything else is a
    /// packaging failure.
    /// </summary>
    public static string Describe(BackupItemResult result)
    {
        // A service error takes priority even when ExportRefusal is also set.
        if (result.Error is { } error)
        {
            return Describe(error, result.Limit);
        }

        // With no error and no refusal, the text reports a packaging failure, so every result
        // still gets a message.
        return result.ExportRefusal switch
        {
            DashboardExportRefusal.TooLarge => Strings.SharingStrings.Dashboard_Export_TooLarge,
            DashboardExportRefusal.TooComplex => Strings.SharingStrings.Dashboard_Export_TooComplex,
            _ => Strings.SharingStrings.Backup_Error_PackageFailed,
        };
    }
}

/// <summary>
/// Status is positional, while Error, Limit and ExportRefusal are optional init properties.
/// </summary>
public sealed record BackupItemResult(BackupDocumentKind Kind, string LocalId, string Name, BackupItemStatus Status)
{
    public BackupError? Error { get; init; }

    /// <summary>
    /// Describe reads this only when Error is QuotaExceeded. If it is never set, it holds the
    /// enum's default value.
    /// </summary>
    public BackupQuotaLimit Limit { get; init; }

    public DashboardExportRefusal? ExportRefusal { get; init; }
}
