/*
 * Declares a SimHub device package service that reports state per wheel type and previews and
 * installs packages as lists of results. It also declares an internal file-system interface for
 * checking existence, listing, reading and writing whole files as bytes, checking whether a
 * directory is writable, and deleting.
 */
using System.IO.Compression;
using SimOs.Models.Enums;

namespace SimOs.Core.Installer.Services;

internal interface ISimHubDevicePackageFileSystem
{
    bool DirectoryExists(string path);
    IReadOnlyList<string> GetFiles(string directory);
    byte[] ReadAllBytes(string path);
    bool CanWrite(string directory);
    void WriteAllBytes(string path, byte[] content);
    void DeleteFile(string path);
}

public interface ISimHubDevicePackageService
{
    Task<SimHubDevicePackageState> GetStateAsync(WheelType wheelType, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SimHubDevicePackageResult>> PreviewAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SimHubDevicePackageResult>> InstallAsync(CancellationToken cancellationToken = default);
}
