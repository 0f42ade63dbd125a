using SimOs.Content.Led.Sharing;
using SimOs.Core.Led.Profiles;

namespace SimOs.Services.Sharing;

public interface ILedProfileImportService
{
    event EventHandler<LedProfileImportOutcome>? ProfileImported;
    Task<LedProfileImportOutcome> ImportFromFileAsync(
        string path, CancellationToken cancellationToken, Func<LedProfile, Task<bool>>? beforeSave = null);
    Task<LedProfileImportOutcome> ImportFromBytesAsync(
        ReadOnlyMemory<byte> package, Func<LedImportEvaluation, ShareImportSummary, ShareImportChoice> choose,
        string originSource, CancellationToken cancellationToken);
    Task<LedProfileImportOutcome> ImportFromBytesAsync(
        ReadOnlyMemory<byte> package, Func<LedImportEvaluation, ShareImportSummary, ShareImportChoice> choose,
        ShareImportOrigin origin, CancellationToken cancellationToken);
    Task<LedProfileImportOutcome> ReplaceFromBytesAsync(
        ReadOnlyMemory<byte> package, Guid profileId, ShareImportOrigin origin, CancellationToken cancellationToken);
    Task<LedImportEvaluation> EvaluateAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct);
}
