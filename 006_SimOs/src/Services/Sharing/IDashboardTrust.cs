using SimOs.Core.Content;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Services.Sharing;

/// <summary>
/// Who decides whether an imported dashboard may render in this process, and who can be asked
/// to say why one was refused.
/// </summary>
public interface IDashboardTrust
{
    /// <summary>
    /// Raised with the layout id of a dashboard getting no renderer.
    /// </summary>
    event Action<string>? Withheld;

    /// <summary>Whether this dashboard was imported.</summary>
    bool IsImported(DashboardLayout layout);

    /// <summary>Whether this particular dashboard may render.</summary>
    bool MayRenderInApp(DashboardLayout layout);

    /// <summary>Allows this dashboard to render. False if the person declined.</summary>
    Task<bool> EnableAsync(DashboardLayout layout);

    /// <summary>Raised by dashboard cells and frame images on receiving no renderer for a dashboard.</summary>
    void NotifyWithheld(DashboardLayout layout);

    /// <summary>
    /// Whether this layout id was withheld this run and has not since been allowed.
    /// </summary>
    bool IsWithheld(string layoutId);
}
