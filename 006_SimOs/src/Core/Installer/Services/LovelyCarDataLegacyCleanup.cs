/*
 * Detects and removes a .git directory inside a given folder, clearing read-only flags first so
 * that the recursive delete can go through.
 */
using System.IO;

using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Exceptions;

namespace SimOs.Core.Installer.Services;

public static class LovelyCarDataLegacyCleanup
{
    public static bool HasLegacyGitClone(string repoDirectory) =>
        Directory.Exists(Path.Combine(repoDirectory, ".git"));

    /// <summary>
    /// Returns false when there is no .git folder and true after deleting it; I/O errors from the
    /// delete propagate to the caller.
    /// </summary>
    public static bool RemoveLegacyGitClone(string repoDirectory)
    {
        string gitDir = Path.Combine(repoDirectory, ".git");
        if (!Directory.Exists(gitDir))
        {
            return false;
        }

        ForceDeleteDirectory(gitDir);
        return true;
    }

    private static void ForceDeleteDirectory(string path)
    {
        // Directory.Delete fails on read-only files, so the flag is cleared on every nested file
        // beforehand while other attributes are kept.
        foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            FileAttributes attributes = File.GetAttributes(file);
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            }
        }

        Directory.Delete(path, recursive: true);
    }
}
