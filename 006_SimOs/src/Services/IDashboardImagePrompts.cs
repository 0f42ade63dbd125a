using Microsoft.Win32;

namespace SimOs.Services;

/// <summary>
/// Asks for a dashboard background image. The page binds it to the background editor's choose
/// command; the promise stays short so the page never reaches into the window system directly.
/// </summary>
public interface IDashboardImagePrompts
{
    /// <summary>The path picked, or null when the person backed out.</summary>
    string? PickImageFile();
}
