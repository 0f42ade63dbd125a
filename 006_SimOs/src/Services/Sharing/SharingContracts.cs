using SimOs.Content.Led.Sharing;
using SimOs.Core.Led.Profiles;
using SimOs.Services.Library;

namespace SimOs.Services.Sharing;

public interface ISharePrompts
{
    string? PickLedProfileImportFile();
    string? PickLedProfileExportPath(string suggestedName);
    IReadOnlyList<string> PickImportFiles(IReadOnlyList<string> extensions);
    string? PickImportFolder();
    string? PickExportFolder();
    Task<ShareImportChoice> ConfirmImportAsync(ShareImportSummary summary);
    Task<Guid?> ChooseLedProfileToExportAsync(LedProfileExportRequest request);
}

/// <summary>
/// Tells the open LED page that a stored profile changed under it.
/// </summary>
public interface ILedProfileInUseRefresher
{
    void Refresh(Guid profileId);
}

public interface ILedRuleSetImportService
{
    Task<LedRuleSetInsertRequest?> PrepareInsertAsync(
        string path, LedRuleSetInsertContext context, CancellationToken cancellationToken);
    Task<LedRuleSetInsertRequest?> PrepareInsertFromBytesAsync(
        ReadOnlyMemory<byte> package, string source, LedRuleSetInsertContext context, CancellationToken cancellationToken);
    Task<LibraryInstallResult> InsertIntoStoredProfileAsync(
        ReadOnlyMemory<byte> package, Guid profileId, ShareImportOrigin origin, CancellationToken ct);
}

public interface IRuleSetSharePrompts
{
    string? PickRuleSetImportFile();

    /// <summary>
    /// The profile the user chose to insert into, or null when cancelled.
    /// </summary>
    Task<Guid?> ConfirmInsertAsync(RuleSetInsertSummary summary);

    /// <summary>
    /// The name and rules the user chose to share, or null when cancelled.
    /// </summary>
    Task<RuleSetShareChoice?> ChooseRulesToShareAsync(RuleSetShareRequest request);
}
