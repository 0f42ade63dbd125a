namespace SimOs.Resources.Strings;

/// <summary>
/// String resources for built-in dashboards.
/// </summary>
public static class DashboardStrings
{
    private static System.Resources.ResourceManager? resourceManager;

    /// <summary>
    /// Gets the cached resource manager for dashboard strings.
    /// </summary>
    public static System.Resources.ResourceManager ResourceManager
        => resourceManager ??= new System.Resources.ResourceManager("SimOs.Resources.Strings.DashboardStrings", typeof(DashboardStrings).Assembly);

    /// <summary>
    /// Gets or sets the culture used for dashboard string lookup.
    /// </summary>
    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    /// <summary>
    /// Resource lookup helper for artemis description.
    /// </summary>
    public static string Artemis_Description
        => ResourceManager.GetString("Artemis_Description", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for artemis name.
    /// </summary>
    public static string Artemis_Name
        => ResourceManager.GetString("Artemis_Name", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for artemis theme name.
    /// </summary>
    public static string Artemis_ThemeName
        => ResourceManager.GetString("Artemis_ThemeName", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for colorway layout name format.
    /// </summary>
    public static string Colorway_LayoutName_Format
        => ResourceManager.GetString("Colorway_LayoutName_Format", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for data rich description.
    /// </summary>
    public static string DataRich_Description
        => ResourceManager.GetString("DataRich_Description", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for data rich name.
    /// </summary>
    public static string DataRich_Name
        => ResourceManager.GetString("DataRich_Name", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for default description.
    /// </summary>
    public static string Default_Description
        => ResourceManager.GetString("Default_Description", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for default name.
    /// </summary>
    public static string Default_Name
        => ResourceManager.GetString("Default_Name", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for fallback description.
    /// </summary>
    public static string Fallback_Description
        => ResourceManager.GetString("Fallback_Description", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for fallback name.
    /// </summary>
    public static string Fallback_Name
        => ResourceManager.GetString("Fallback_Name", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for minimal racing description.
    /// </summary>
    public static string MinimalRacing_Description
        => ResourceManager.GetString("MinimalRacing_Description", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for minimal racing name.
    /// </summary>
    public static string MinimalRacing_Name
        => ResourceManager.GetString("MinimalRacing_Name", Culture) ?? string.Empty;
}
