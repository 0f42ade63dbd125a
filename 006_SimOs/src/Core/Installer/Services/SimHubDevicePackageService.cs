/*
 * Checks whether SimHub is installed and whether each bundled device package is installed and up
 * to date, and can optionally install it. Each package is a zip in the application's resources;
 * its SHA-256 hash must match before it is opened. Its files are written under
 * DevicesDefinitions\Installed\<descriptor GUID> in the SimHub folder, and the GUID is read from
 * the package's device.json. Process drives each wheel type: it locates the folder, reads the
 * package, then calls Compare to diff it against disk. When installing, it writes the changed
 * files, deletes stale ones, and calls Compare again to verify the result.
 */
using Microsoft.Win32;
using SimOs.Core.Logging;
using SimOs.Models.Enums;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimOs.Core.Installer.Services;

[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(ISimHubDevicePackageService))]
public sealed class SimHubDevicePackageService : ISimHubDevicePackageService
{
  private const string SimHubRegistryPath = "SOFTWARE\\SimHub";
  private const string SimHubInstallDirectoryValue = "InstallDirectory";
  private const string DefinitionsDirectoryName = "DevicesDefinitions";
  private const string InstalledDirectoryName = "Installed";
  private const string DescriptorFileName = "device.json";
  private const string DescriptorIdProperty = "DescriptorUniqueId";
  private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

  private readonly ILoggerAdapter<SimHubDevicePackageService> _logger;
  private readonly ISimHubDevicePackageFileSystem _fileSystem;
  /// <summary>
  /// Called on every Process call rather than cached, so a SimHub install made while this instance
  /// lives is picked up.
  /// </summary>
  private readonly Func<string?> _simHubDirectory;
  private readonly string _bundledDirectory;
  private readonly IReadOnlyList<SimHubDevicePackage> _packages;

  /// <summary>
  /// Production wiring: real file system, SimHub folder from the registry, and packages from
  /// AppContext.BaseDirectory\Resources\SimHub. The internal constructor lets each of these be
  /// substituted.
  /// </summary>
  public SimHubDevicePackageService(
    ILoggerAdapter<SimHubDevicePackageService> logger)
    : this(
      logger,
      new SimHubDevicePackageFileSystem(),
      ReadSimHubDirectory,
      Path.Combine(AppContext.BaseDirectory, "Resources", "SimHub"),
      SimHubDevicePackage.All)
  {
  }

  internal SimHubDevicePackageService(
    ILoggerAdapter<SimHubDevicePackageService> logger,
    ISimHubDevicePackageFileSystem fileSystem,
    Func<string?> simHubDirectory,
    string bundledDirectory,
    IReadOnlyList<SimHubDevicePackage> packages)
  {
    _logger = logger;
    _fileSystem = fileSystem;
    _simHubDirectory = simHubDirectory;
    _bundledDirectory = bundledDirectory;
    _packages = packages;
  }

  /// <inheritdoc />
  public Task<SimHubDevicePackageState> GetStateAsync(
    WheelType wheelType,
    CancellationToken cancellationToken = default)
    => Task.Run(() => Process(wheelType, install: false), cancellationToken);

  /// <inheritdoc />
  public Task<IReadOnlyList<SimHubDevicePackageResult>> PreviewAsync(
    CancellationToken cancellationToken = default)
    => Task.Run(() => ProcessBundled(install: false, cancellationToken), cancellationToken);

  /// <inheritdoc />
  public Task<IReadOnlyList<SimHubDevicePackageResult>> InstallAsync(
    CancellationToken cancellationToken = default)
    => Task.Run(() => ProcessBundled(install: true, cancellationToken), cancellationToken);

  /// <summary>
  /// Reads HKCU\SOFTWARE\SimHub\InstallDirectory. The `as string` cast turns a missing or
  /// non-string value into null, which Process reports as SimHubNotInstalled.
  /// </summary>
  private static string? ReadSimHubDirectory()
    => RegistryHelper.GetValue(RegistryHive.CurrentUser, SimHubRegistryPath, SimHubInstallDirectoryValue)
      as string;

  /// <summary>
  /// Returns one result per distinct wheel type. Cancellation is checked only between wheel types,
  /// so a package that is already being written is finished first.
  /// </summary>
  private IReadOnlyList<SimHubDevicePackageResult> ProcessBundled(bool install, CancellationToken cancellationToken)
  {
    var results = new List<SimHubDevicePackageResult>();
    foreach (var wheelType in _packages.Select(package => package.WheelType).Distinct())
    {
      cancellationToken.ThrowIfCancellationRequested();
      results.Add(new SimHubDevicePackageResult(wheelType, Process(wheelType, install)));
    }

    return results;
  }

  /// <summary>
  /// Checks are ordered cheapest first. The package must be read before the target folder is known,
  /// because the folder name is the descriptor GUID in "D" form (hyphenated, no braces). Without
  /// install, the method stops after the first Compare and returns Missing, Outdated or Current.
  /// </summary>
  private SimHubDevicePackageState Process(WheelType wheelType, bool install)
  {
    // If several packages share a wheel type, only the first one is used.
    var package = _packages.FirstOrDefault(p => p.WheelType == wheelType);
    if (package is null)
    {
      return SimHubDevicePackageState.NotPackaged;
    }

    var simHubDirectory = _simHubDirectory();
    if (string.IsNullOrEmpty(simHubDirectory) || !_fileSystem.DirectoryExists(simHubDirectory))
    {
      return SimHubDevicePackageState.SimHubNotInstalled;
    }

    var contents = TryReadPackage(package);
    if (contents is null)
    {
      return SimHubDevicePackageState.PackageUnreadable;
    }

    var targetDirectory = Path.Combine(
      simHubDirectory,
      DefinitionsDirectoryName,
      InstalledDirectoryName,
      contents.DescriptorId.ToString("D"));

    SimHubDevicePackageState state;
    try
    {
      state = Compare(contents, targetDirectory, out var changed, out var stale);
      if (!install || state == SimHubDevicePackageState.Current)
      {
        return state;
      }

      // Writability is checked only once work is known to be needed, so a read-only SimHub folder
      // still reports Current when nothing would change.
      if (!_fileSystem.CanWrite(simHubDirectory))
      {
        _logger.LogWarning("The SimHub folder {Path} is not writable; {Package} was not installed.", simHubDirectory, package.FileName);
        return SimHubDevicePackageState.NotWritable;
      }

      foreach (var relativePath in changed)
      {
        _fileSystem.WriteAllBytes(Path.Combine(targetDirectory, relativePath), contents.Entries[relativePath]);
      }

      foreach (var path in stale)
      {
        _fileSystem.DeleteFile(path);
      }

      // A second Compare confirms the writes and deletes actually took effect. If any difference
      // remains, Failed is returned instead of Installed.
      if (Compare(contents, targetDirectory, out _, out _) != SimHubDevicePackageState.Current)
      {
        return SimHubDevicePackageState.Failed;
      }

      _logger.LogInformation("Installed the SimHub device package {Package} into {Path}.", package.FileName, targetDirectory);
      return SimHubDevicePackageState.Installed;
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      _logger.LogError("Installing the SimHub device package {Package} failed: {Error}", package.FileName, exception.Message);
      return SimHubDevicePackageState.Failed;
    }
  }

  /// <summary>
  ///   Compares the package against the installed tree.
  ///   changed holds files that are missing or differ, stale holds files the package no longer ships.
  /// </summary>
  private SimHubDevicePackageState Compare(
    PackageContents contents,
    string targetDirectory,
    out List<string> changed,
    out List<string> stale)
  {
    // Diffing uses case-insensitive relative paths, because the entries dictionary uses
    // OrdinalIgnoreCase. An empty or absent target folder yields Missing, even though changed
    // still lists every entry so that an install writes them all.
    var existing = _fileSystem.GetFiles(targetDirectory);

    changed = contents.Entries
      .Where(entry =>
      {
        var installed = _fileSystem.ReadAllBytes(Path.Combine(targetDirectory, entry.Key));
        // A null read is treated as a missing file and counts as changed.
        return installed is null || !installed.AsSpan().SequenceEqual(entry.Value);
      })
      .Select(entry => entry.Key)
      .ToList();

    stale = existing
      .Where(path => !contents.Entries.ContainsKey(Path.GetRelativePath(targetDirectory, path)))
      .ToList();

    if (existing.Count == 0)
    {
      return SimHubDevicePackageState.Missing;
    }

    return changed.Count == 0 && stale.Count == 0
      ? SimHubDevicePackageState.Current
      : SimHubDevicePackageState.Outdated;
  }

  /// <summary>
  /// Returns null after logging whenever the bundle is absent, fails the hash check, or cannot be
  /// parsed. Process then reports PackageUnreadable.
  /// </summary>
  private PackageContents? TryReadPackage(SimHubDevicePackage package)
  {
    var path = Path.Combine(_bundledDirectory, package.FileName);
    try
    {
      var bytes = _fileSystem.ReadAllBytes(path);
      if (bytes is null)
      {
        _logger.LogError("The bundled SimHub device package {Path} is missing.", path);
        return null;
      }

      // Convert.ToHexString produces uppercase hex, so the comparison ignores case and the
      // expected hash may be stored in either case.
      if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), package.Sha256, StringComparison.OrdinalIgnoreCase))
      {
        _logger.LogError("The bundled SimHub device package {Path} does not match its hash.", path);
        return null;
      }

      return ReadEntries(bytes) ?? LogUnreadable(path);
    }
    catch (Exception exception) when (exception is IOException
                                        or UnauthorizedAccessException
                                        or InvalidDataException
                                        or JsonException
                                        or InvalidOperationException)
    {
      _logger.LogError("The bundled SimHub device package {Path} could not be read: {Error}", path, exception.Message);
      return null;
    }
  }

  private PackageContents? LogUnreadable(string path)
  {
    _logger.LogError("The bundled SimHub device package {Path} has an unexpected layout.", path);
    return null;
  }

  /// <summary>
  /// Returns entries keyed by their path with the root folder stripped. For example,
  /// "Root/images/a.png" becomes "images\a.png" on Windows. A duplicate key overwrites the earlier
  /// entry. Directory entries, whose names end in '/', are skipped.
  /// </summary>
  private static PackageContents? ReadEntries(byte[] bytes)
  {
    using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
    var files = archive.Entries.Where(entry => !entry.FullName.EndsWith('/')).ToList();

    // Every file sits under a single root directory and no path reaches outside it.
    if (files
          .Select(entry => entry.FullName.Split('/')[0])
          .Distinct()
          .SingleOrDefault() is null)
    {
      return null;
    }

    var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    foreach (var entry in files)
    {
      var segments = entry.FullName.Split('/');
      // Rejects files placed directly at the root, and any segment that is empty, "." or "..", or
      // that contains a backslash or colon. This keeps every key inside the target folder.
      if (segments.Length < 2 || segments.Skip(1).Any(s => s is "" or "." or ".." || s.Contains('\\') || s.Contains(':')))
      {
        return null;
      }

      using var buffer = new MemoryStream();
      using (var stream = entry.Open())
      {
        stream.CopyTo(buffer);
      }

      entries[Path.Combine(segments[1..])] = buffer.ToArray();
    }

    // The descriptor must sit directly under the root folder.
    if (!entries.TryGetValue(DescriptorFileName, out var descriptorBytes))
    {
      return null;
    }

    // A leading UTF-8 BOM is removed before parsing.
    var json = descriptorBytes.AsSpan().StartsWith(Utf8Bom) ? descriptorBytes.AsSpan(Utf8Bom.Length) : descriptorBytes;
    // The descriptor must be a JSON object whose DescriptorUniqueId holds a string that parses as
    // a GUID; otherwise the package is treated as having an unexpected layout.
    if (JsonNode.Parse(json) is not JsonObject descriptor
        || descriptor[DescriptorIdProperty]?.GetValue<string>() is not { } rawId
        || !Guid.TryParse(rawId, out var descriptorId))
    {
      return null;
    }

    return new PackageContents(descriptorId, entries);
  }

  private sealed record PackageContents(Guid DescriptorId, IReadOnlyDictionary<string, byte[]> Entries);
}
