/*
 * Declares the profile store migration vocabulary: per-file parse status and disposition,
 * migration steps from inventory through commit to done, the public outcome, and a file-operations
 * interface. That interface includes atomic text and byte writes, file moves and removal of empty
 * directories.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Importer;
using SimOs.Core.Led.Templates;
using SimOs.Models.Enums;

namespace SimOs.Core.Led.Profiles.Persistence;

internal enum ProfileFileParseStatus { Parsed, Malformed, Unread }

/// <summary>
/// Pending has the value 0, so a default disposition is Pending.
/// </summary>
internal enum ProfileFileDisposition { Pending, Stage, BackupOnly, Supersede, Unparseable }

/// <summary>
/// Members take the values 0 to 5 in declaration order, from Inventoried at 0 to Done at 5.
/// </summary>
internal enum ProfileStoreMigrationStep
{
    Inventoried,
    IdsAssigned,
    Staged,
    Verified,
    Committed,
    Done
}

public enum ProfileStoreMigrationOutcome
{
    NotNeeded,
    Completed,
    Resumed,
    Failed
}

internal interface IProfileStoreFileOperations
{
    string[] GetFiles(string directory, string searchPattern);
    bool FileExists(string path);
    bool DirectoryExists(string path);
    DateTime GetLastWriteTimeUtc(string path);
    bool IsDirectoryEmpty(string path);
    void CreateDirectory(string path);
    Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken);
    Task WriteAllTextAtomicAsync(string path, string contents, CancellationToken cancellationToken);
    Task WriteAllBytesAtomicAsync(string path, byte[] contents, CancellationToken cancellationToken);
    void MoveFile(string sourcePath, string destinationPath);
    void DeleteFile(string path);
    void DeleteEmptyDirectory(string path);
}
