/*
 * Immutable records report restore results: one outcome per backup document, a run summary holding
 * those outcomes with an overall status, and a settings preview listing changes as text.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace SimOs.Services.Backup;

public sealed record RestoreItemResult(
    BackupDocument Document,
    RestoreItemStatus Status)
{
    /// <summary>
    /// Optional details are set with an initializer after construction; no check ties Status to
    /// which of them are filled.
    /// </summary>
    public string? LocalId { get; init; }

    public string? LocalName { get; init; }

    public string? Message { get; init; }

    public BackupError? Error { get; init; }
}

public sealed record RestoreRunSummary(
    RestoreRunStatus Status,
    IReadOnlyList<RestoreItemResult> Items);

public sealed record SettingsRestorePreview(
    BackupDocument Document,
    SettingsRestoreStatus Status,
    SettingsBackup Settings,
    IReadOnlyList<string> Changes)
{
    public BackupError? Error { get; init; }
}
