namespace SimOs.Core.Dashboard.Assets;

// Where dashboard layouts and their assets live. This type only answers where the folder is — it creates nothing.
public static class DashboardsFolder
{
    /// <summary>
    /// A fixed subfolder of the given documents directory.
    /// </summary>
    public static string Under(string documentsDirectory) => Path.Combine(documentsDirectory, "IXTADOR simOS", "Dashboards");

    public static string ForCurrentUser() => Under(UserDocuments.Folder);
}
