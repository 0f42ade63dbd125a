using SimOs.Core.Dashboard.Models;

namespace SimOs.Services.Sharing;

// Records truthfully distinguish copying a package into the destination from proceeding with the package where it
// was opened (both after approval, or when copying failed and reading succeeded).
public sealed record DashboardImportOutcome(DashboardLayout Imported, bool Overwrote, bool Copied, string Message)
{
    /// <summary>
    /// Refused is an init-only property outside the positional parameters, so existing constructor
    /// calls stay valid and it defaults to false.
    /// </summary>
    public bool Refused { get; init; }
}
