using SimOs.Core.Dashboard.Models;

namespace SimOs.Services.Sharing;

/// <summary>
/// Builds the <c>.simosdash</c> package and writes it where the caller chose.
/// </summary>
public interface IDashboardExportService
{
    /// <summary>Carries nothing rather than inventing a destination that was never picked.</summary>
    Task<DashboardExportOutcome> ExportAsync(DashboardLayout layout, CancellationToken cancellationToken);
}
