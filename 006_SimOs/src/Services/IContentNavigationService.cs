using SimOs.Core.Content;

namespace SimOs.Services;

/// <summary>
/// Routes one content document into its native editor inside SimOS, with no external launch: a
/// profile into the LED window, a dashboard into the dashboard page, a metadata-only item into the
/// library import dialog pointed at its file. This is the single open path shared by the library,
/// the backup restore, and the catalogue, so all three behave identically.
/// </summary>
public interface IContentNavigationService
{
    /// <summary>Opens the target in its native editor inside SimOS.</summary>
    /// <returns>False when SimOS cannot open it, so the caller can say so instead of failing silently.</returns>
    bool Navigate(ContentNavigationTarget target);
}
