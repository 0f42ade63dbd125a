using System.Text.Json;
using SimOs.Content.Dashboard;
using SimOs.Content.Sharing;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Models;
 
namespace SimOs.Content.Dashboard.Sharing;
 
/// <summary>
/// Why an image asset was left out of an exported package (spec: dashboard-sharing §3.2). Logged by the Lab dialog.
/// </summary>
public sealed record DashboardLeftOutImage(string Key, DashboardLeftOutReason Reason);
 
/// <summary>
/// What an export produced. When <see cref="Refusal"/> is non-null it is one of the four §5.2 export refusals and
/// <see cref="Package"/> is empty — the Lab dialog surfaces the name of the missing part and writes nothing to disk.
/// </summary>
public sealed record DashboardExportResult(
    byte[] Package,
    IReadOnlyList<DashboardFontSubstitution> FontSubstitutions,
    IReadOnlyList<DashboardLeftOutImage> LeftOutImages,
    DashboardExportRefusal? Refusal,
    string? RefusalDetail);
 
/// <summary>
/// The facts an import needs from the world (spec: dashboard-sharing §6.4/§16): reading existing assets is the
/// only I/O it performs.
/// </summary>
public sealed record DashboardImportTarget(
    Func<string, DashboardLayout?> ExistingById,   // the App's LiveLayout.Existing
    Func<string, bool> IsNameTaken);
 
/// <summary>
/// The outcome of installing. Pure: writes nothing, touches nothing (§10.1 preview, §6.1 step 1). Display actions
/// read <see cref="Refusal"/>, never an exception: a message is never a parsing strategy (docs/contracts.md §A.4).
/// </summary>
/// <param name="Layout">The prepared layout the install step would produce; null on refusal.</param>
/// <param name="Assets">The image assets the package must bring — the exact length the install step requires.</param>
/// <param name="Existing">Form+version already exists here (spec: dashboard-sharing §6.4).</param>
public sealed record DashboardImportEvaluation(
    DashboardLayout? Layout,
    DashboardImportRefusal? Refusal,
    string? RefusalDetail,
    IReadOnlyList<SharePackageAsset> Assets,
    IReadOnlyList<DashboardFontSubstitution> FontSubstitutions,
    IReadOnlyList<string> LeftOutImages,
    int AdjustedValues,
    string PackageSha256,
    DashboardLayout? Existing)
{
    /// <summary>
    /// Set when the imported layout's name had to change on the way in; null when it was kept as
    /// shipped.
    /// </summary>
    public string? RenamedFrom { get; init; }
    /// <summary>
    /// Carried from the package as data only; nothing in this record checks it.
    /// </summary>
    public string? ExportedBy { get; init; }
    /// <summary>Any other exception raised while preparing, re-thrown by the install step unchanged.</summary>
    public Exception? Failure { get; init; }
}
