using SimOs.Content;
using SimOs.Content.Dashboard.Sharing;
using SimOs.Core.Content;
using SimOs.Core.Dashboard.Models;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace SimOs.Services.Sharing;

/// <summary>
/// Imports shared dashboard packages, asking the person before one is committed.
/// </summary>
public interface IDashboardImportService
{
    /// <summary>
    /// Fires after a dashboard has been committed and pointed at.
    /// </summary>
    event EventHandler<DashboardImportOutcome>? DashboardImported;

    /// <summary>Stops before the prompt when the path cannot be read.</summary>
    Task<DashboardImportOutcome> ImportFromFileAsync(string path, CancellationToken cancellationToken);

    /// <summary>Imports a package that arrived as bytes rather than a file, through the same gate.</summary>
    Task<DashboardImportOutcome> ImportFromBytesAsync(
        ReadOnlyMemory<byte> package,
        Func<DashboardImportEvaluation, ShareImportSummary, ShareImportChoice> choose,
        string originSource,
        CancellationToken cancellationToken);

    /// <summary>Evaluates a package without importing it.</summary>
    Task<DashboardImportEvaluation> EvaluateAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct);
}
