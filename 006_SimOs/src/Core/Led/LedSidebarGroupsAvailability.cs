using System.Windows;

namespace SimOs.Core.Led;

/// <summary>
/// Gates the LED sidebar-groups UI. Routes to <see cref="Visibility.Collapsed"/> while
/// <see cref="IsAvailable"/> is <c>false</c>.
/// </summary>
public static class LedSidebarGroupsAvailability
{
    /// <summary>
    /// Availability gate. <c>false</c> keeps sidebar groups out of this build.
    /// </summary>
    public static bool IsAvailable => false;

    /// <summary>
    /// <see cref="Visibility"/> for the custom-groups UI. Hidden
    /// while <see cref="IsAvailable"/> is <c>false</c>.
    /// </summary>
    public static Visibility EntryVisibility =>
        IsAvailable
            ? Visibility.Visible
            : Visibility.Collapsed;
}
