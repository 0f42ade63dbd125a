using System.IO;

namespace SimOs.Helper.Security;

/// <summary>
/// Validates installer paths before process execution to prevent arbitrary path injection
/// via crafted IPC requests.
/// </summary>
internal static class PathValidator
{
    private static readonly string InstallerAllowRoot = System.IO.Path.GetFullPath(
        System.IO.Path.Combine(HelperDocuments.Folder, "IXTADOR simOS", "Components", "Installer"));
    private static readonly string DriverStoreRoot = System.IO.Path.GetFullPath(@"C:\Windows\System32\DriverStore\FileRepository");
    private static readonly string? BundledDriverRoot = GetBundledDriverRoot();

    public static (bool IsValid, string Reason) ValidateInstallerPath(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
            return (false, "exePath is null or empty");

        string fullPath;
        try
        {
            // GetFullPath collapses ".." segments before the root check, so
            // "Installer\..\..\x.exe" is compared in its resolved form.
            fullPath = System.IO.Path.GetFullPath(exePath);
        }
        catch (Exception ex)
        {
            return (false, $"Path resolution failed: {ex.Message}");
        }

        // Reject non-.exe extensions
        if (!string.Equals(System.IO.Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
            return (false, "File extension must be .exe");

        // Reject paths outside the allow-list root (case-insensitive prefix match)
        if (!IsUnderDirectory(fullPath, InstallerAllowRoot))
            return (false, $"Path outside allowed installer directory: {InstallerAllowRoot}");

        // Verify the file exists
        if (!File.Exists(fullPath))
            return (false, "File does not exist");

        // Reject reparse points / symlinks as defense-in-depth even though the allow root
        // anchors the path.
        try
        {
            var attrs = File.GetAttributes(fullPath);
            // Only the final file is checked for a reparse point; directories along the path are
            // not.
            if ((attrs & FileAttributes.ReparsePoint) != 0)
                return (false, "Path is a reparse point");
        }
        catch (Exception ex)
        {
            return (false, $"Could not read file attributes: {ex.Message}");
        }

        return (true, string.Empty);
    }

    public static (bool IsValid, string Reason) ValidateInfPath(string infPath)
    {
        if (string.IsNullOrWhiteSpace(infPath))
            return (false, "infPath is null or empty");

        string fullPath;
        try { fullPath = System.IO.Path.GetFullPath(infPath); }
        catch (Exception ex) { return (false, $"Path resolution failed: {ex.Message}"); }

        if (!string.Equals(System.IO.Path.GetExtension(fullPath), ".inf", StringComparison.OrdinalIgnoreCase))
            return (false, "File extension must be .inf");

        // Allow INF paths from the Windows driver store OR from the app's bundled drivers folder.
        var inDriverStore = IsUnderDirectory(fullPath, DriverStoreRoot);
        // When the helper's process path cannot be resolved there is no bundled root, and only
        // DriverStore paths pass.
        var inBundledFolder = BundledDriverRoot != null && IsUnderDirectory(fullPath, BundledDriverRoot);

        if (!inDriverStore && !inBundledFolder)
            return (false, "INF path outside allowed directories (DriverStore or bundled drivers)");

        if (!File.Exists(fullPath))
            return (false, "INF file does not exist");

        return (true, string.Empty);
    }

    private static string? GetBundledDriverRoot()
    {
        // Bundled drivers live in a "drivers" folder in the parent of the helper's directory.
        var processPath = Environment.ProcessPath;
        var helperDir = processPath != null
            ? System.IO.Path.GetDirectoryName(processPath)
            : null;
        if (helperDir == null) return null;
        // Going up one level from the helper's folder gives the parent, so a helper at
        // "C:\A\Helper\h.exe" yields "C:\A\drivers".
        var componentsDir = System.IO.Path.GetDirectoryName(helperDir);
        if (componentsDir == null) return null;
        return System.IO.Path.GetFullPath(System.IO.Path.Combine(componentsDir, "drivers"));
    }

    private static bool IsUnderDirectory(string filePath, string directoryRoot)
        => filePath.StartsWith(directoryRoot + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
