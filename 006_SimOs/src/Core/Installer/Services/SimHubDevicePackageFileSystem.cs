/*
 * Implements the device package file system interface on the real disk. Missing folders or files
 * come back as empty lists or null instead of exceptions, and writability is tested by creating a
 * throwaway file. Writes create the parent folders first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SimOs.Core.Installer.Services;

/// <summary>
/// Production <see cref="ISimHubDevicePackageFileSystem"/> backed by
/// <see cref="System.IO"/>.
/// </summary>
internal sealed class SimHubDevicePackageFileSystem : ISimHubDevicePackageFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IReadOnlyList<string> GetFiles(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        // Lists files in every subfolder, not only the top level.
        return Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
    }

    public byte[]? ReadAllBytes(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        return File.ReadAllBytes(path);
    }

    public bool CanWrite(string directory)
    {
        // Probe with an actual write.
        var probePath = Path.Combine(directory, "." + Guid.CreateVersion7().ToString("N") + ".ixtador-probe");
        try
        {
            // CreateNew with a random GUID name never opens an existing file, and DeleteOnClose
            // removes the probe when the stream is disposed; only access, I/O and security errors
            // map to false, while any other exception propagates.
            using (new FileStream(
                probePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                1,
                FileOptions.DeleteOnClose))
            {
            }

            return true;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }

    public void WriteAllBytes(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Core.IO.SafeFile.WriteAllBytesAtomic(path, content);
    }

    /// <summary>
    /// File.Delete does not throw when the file is already gone.
    /// </summary>
    public void DeleteFile(string path) => File.Delete(path);
}
