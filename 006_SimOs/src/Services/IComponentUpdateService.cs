/*
 * Runs installer component updates either in the background or as a blocking run. The flags choose
 * the components. The two run methods take the same parameters as the matching ones on
 * ITaskDialogService.
 */
using SimOs.Core.Installer;

namespace SimOs.Services;

public interface IComponentUpdateService
{
    Task RunBackgroundAsync(InstallerComponentFlags components, bool forceAll = false, CancellationToken ct = default);
    Task<bool> RunBlockingAsync(InstallerComponentFlags components, bool forceAll = false, bool allowBackground = true, bool showSelection = false, string? selectionMessage = null, string? title = null, string? successTitle = null, string? successMessage = null, CancellationToken ct = default);
    /// <summary>
    /// Offered and preselected are separate flag sets, so the selection can start with fewer
    /// components ticked than it offers.
    /// </summary>
    Task<bool> RunWithSelectionAsync(InstallerComponentFlags offered, InstallerComponentFlags preselected, string? selectionMessage = null, string? title = null, string? successTitle = null, string? successMessage = null);
    bool IsRunning { get; }
    /// <summary>
    /// Only the background run has a cancel here; a blocking run takes its token instead.
    /// </summary>
    void CancelBackground();
}
