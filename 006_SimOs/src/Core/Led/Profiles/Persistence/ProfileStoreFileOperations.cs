/*
 * Implements the profile-store file operations by passing each call to the matching Directory,
 * File or SafeFile method, with no state, checks or error handling of its own.
 */
using SimOs.Core.IO;

namespace SimOs.Core.Led.Profiles.Persistence;

/// <summary>
/// The production <see cref="IProfileStoreFileOperations"/> - a thin facade over
/// <see cref="Directory"/> / <see cref="File"/> / <see cref="SafeFile"/>.
/// </summary>
internal sealed class ProfileStoreFileOperations : IProfileStoreFileOperations
{
    public string[] GetFiles(string directory, string searchPattern) =>
        Directory.GetFiles(directory, searchPattern);

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

    /// <summary>
    /// Enumeration is lazy and Any stops at the first entry, so a full listing is never built.
    /// Subdirectories count as entries too.
    /// </summary>
    public bool IsDirectoryEmpty(string path) => !Directory.EnumerateFileSystemEntries(path).Any();

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken) =>
        File.ReadAllBytesAsync(path, cancellationToken);

    public Task WriteAllTextAtomicAsync(string path, string contents, CancellationToken cancellationToken) =>
        SafeFile.WriteAllTextAtomicAsync(path, contents, cancellationToken);

    public Task WriteAllBytesAtomicAsync(string path, byte[] contents, CancellationToken cancellationToken) =>
        SafeFile.WriteAllBytesAtomicAsync(path, contents, cancellationToken);

    /// <summary>
    /// With overwrite set to false, the move throws IOException when the destination already exists
    /// rather than replacing it.
    /// </summary>
    public void MoveFile(string sourcePath, string destinationPath) =>
        File.Move(sourcePath, destinationPath, overwrite: false);

    public void DeleteFile(string path) => File.Delete(path);

    /// <summary>
    /// A non-recursive delete throws IOException if the directory still holds any file or
    /// subdirectory.
    /// </summary>
    public void DeleteEmptyDirectory(string path) => Directory.Delete(path, recursive: false);
}
