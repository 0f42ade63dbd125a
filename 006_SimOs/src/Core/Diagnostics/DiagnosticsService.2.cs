/*
 * Gathers machine, driver, USB, window, log and device state for a diagnostics panel and packs it
 * into one timestamped zip bundle. CollectSystemInfo, ScanDriverConflicts, GetComponentStatusAsync
 * and the snapshot methods each return a report on their own. ExportDiagnosticBundleAsync calls
 * them in a fixed order and writes each result, plus copied files, as zip entries through the
 * shared Write and Add helpers at the end of the class. Many reads are wrapped so that an
 * unreadable source gives "Unknown", an empty list or a skipped entry instead of an aborted
 * bundle. The optional collectors given to the constructor each enable one bundle step and are
 * skipped when null, and a summary built from earlier steps' counts is written last.
 */
using Microsoft.Win32;
using SimOs.Core.Logging;
using SimOs.Core.CrashHandling;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Shared;
using SimOs.Core.Diagnostics.Devices;
using SimOs.Core.Display;
using SimOs.Core.Diagnostics.Models;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SimOs.Core.Diagnostics;

[ServiceRegistration(Lifetime.Singleton)]
public partial class DiagnosticsService : IDiagnosticBundleExporter
{
    /// <summary>
    /// Fallback text for any value that cannot be read; several summaries append a reason in
    /// parentheses, e.g. "Unknown (IOException)".
    /// </summary>
    private const string Unknown = "Unknown";
    /// <summary>
    /// Age window for dated wheel-check folders: 30 means today plus the 29 days before it, as
    /// computed in AddWheelChecksToArchiveAsync.
    /// </summary>
    private const int WheelCheckBundleDays = 30;

    private readonly ApplicationLogWriter _logWriter;
    private readonly ApplicationCore _appCore;
    private readonly TimeProvider _timeProvider;
    private readonly DiagnosticBundlePaths _bundlePaths;
    /// <summary>
    /// Optional dependencies; when one is null its bundle step does nothing, and a null
    /// _runLifetime gives a null PreviousRun in the summary.
    /// </summary>
    private readonly ILiveDeviceReportCollector? _liveDevices;
    private readonly RunLifetimeMonitor? _runLifetime;
    private readonly IDeviceDiagnosticReportCollector? _deviceReports;
    private readonly ILegacyEepromDumpCollector? _legacyEepromDumps;
    private readonly IAnalogSampleStore? _analogSamples;

    /// <summary>
    /// Service names ScanDriverConflicts probes; each one that exists on the machine is reported.
    /// </summary>
    private static readonly IReadOnlyList<string> ConflictingServices =
        DriverConstants.ConflictingServices;

    /// <summary>
    /// Substrings matched case-insensitively against driver-store folder names in
    /// ScanDriverConflicts.
    /// </summary>
    private static readonly IReadOnlyList<string> StmPatterns =
        DriverConstants.StmPatterns;

    /// <summary>
    /// Looked up in the installer log directory and copied under "installer/" only when present.
    /// </summary>
    private static readonly IReadOnlyList<string> InstallerLogFileNames =
    [
        "setup.log",
        "setup.previous.log"
    ];

    /// <summary>
    /// Looked up in the live log file's folder and copied under "logs/" only when present.
    /// </summary>
    private static readonly IReadOnlyList<string> FatalErrorLogFileNames =
    [
        "fatal-errors.log",
        "fatal-errors.previous.log"
    ];

    /// <summary>
    /// Only the log writer and app core are required; the clock falls back to the system clock and
    /// the paths to DiagnosticBundlePaths.CreateDefault().
    /// </summary>
    public DiagnosticsService(
        ApplicationLogWriter logWriter,
        ApplicationCore appCore,
        TimeProvider? timeProvider = null,
        DiagnosticBundlePaths? bundlePaths = null,
        ILiveDeviceReportCollector? liveDevices = null,
        RunLifetimeMonitor? runLifetime = null,
        IDeviceDiagnosticReportCollector? deviceReports = null,
        ILegacyEepromDumpCollector? legacyEepromDumps = null,
        IAnalogSampleStore? analogSamples = null)
    {
        _analogSamples = analogSamples;
        _legacyEepromDumps = legacyEepromDumps;
        _runLifetime = runLifetime;
        _logWriter = logWriter;
        _appCore = appCore;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _bundlePaths = bundlePaths ?? DiagnosticBundlePaths.CreateDefault();
        _liveDevices = liveDevices;
        _deviceReports = deviceReports;
    }

    /// <summary>
    /// Assembles a system report from several probes; every summary helper below catches its own
    /// failures, so a single unreadable source shows as text inside the report instead of failing
    /// it.
    /// </summary>
    public SystemInfoReport CollectSystemInfo()
    {
        // Elevation comes from the current Windows token's Administrator role; the identity is
        // disposed right after the check.
        bool isElevated;
        using (var identity = WindowsIdentity.GetCurrent())
        {
            var principal = new WindowsPrincipal(identity);
            isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        string dataPath = GetAppDataPath();
        string configurationPath = Path.Combine(dataPath, "userConfiguration.json");
        // The writer's real log location wins; the default file under "Logs" is used only when
        // that location is null.
        string logPath = _logWriter?.LogFileLocation ?? Path.Combine(dataPath, "Logs", "IXTADOR simOS.log");

        // The timestamp is local time, and the three paths are shortened with %USERPROFILE% before
        // they go into the report.
        return new SystemInfoReport(
            ProcessorModel: HardwareInfo.GetProcessorInfo(),
            MotherboardModel: HardwareInfo.GetMotherboardInfo(),
            BiosVersion: HardwareInfo.GetBiosVersion(),
            OsVersion: Environment.OSVersion.ToString(),
            DotNetVersion: RuntimeInformation.FrameworkDescription,
            IsElevated: isElevated,
            AppVersion: _appCore.Version,
            CapturedAtLocal: DateTime.Now)
        {
            WindowsRelease = GetWindowsRelease(),
            GraphicsDriverSummary = GetGraphicsDriverSummary(),
            DisplaySummary = GetDisplaySummary(),
            UsbControllerSummary = GetUsbControllerSummary(),
            ConfigDriveFreeSpace = GetConfigDriveFreeSpace(dataPath),
            AppDataPath = AbbreviateUserProfilePath(dataPath),
            ConfigurationPath = AbbreviateUserProfilePath(configurationPath),
            LogPath = AbbreviateUserProfilePath(logPath),
        };
    }

    /// <summary>
    /// The app's data folder under the user's Documents folder; the configuration path, the default
    /// log path and the free-space probe all derive from it.
    /// </summary>
    private static string GetAppDataPath()
    {
        return Path.Combine(UserDocuments.Folder, "IXTADOR simOS");
    }

    /// <summary>
    /// Builds "Product Release (build Build.Revision)" from the CurrentVersion key: ProductName P,
    /// DisplayVersion R, CurrentBuildNumber B and UBR U give "P R (build B.U)". DisplayVersion
    /// falls back to ReleaseId, a missing release drops that part, and a missing build gives
    /// "(Unknown)".
    /// </summary>
    private static string GetWindowsRelease()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = ReadRegistryString(key, "ProductName") ?? Unknown;
            var release = ReadRegistryString(key, "DisplayVersion") ?? ReadRegistryString(key, "ReleaseId");
            var build = ReadRegistryString(key, "CurrentBuildNumber");
            // UBR goes through ToString instead of ReadRegistryString, which only accepts string
            // and multi-string values, so a numeric value still shows up.
            var revision = key?.GetValue("UBR")?.ToString();
            var buildText = build is { Length: > 0 }
                ? $"build {build}{(revision is { Length: > 0 } ? "." + revision : string.Empty)}"
                : Unknown;

            return release is { Length: > 0 }
                ? $"{product} {release} ({buildText})"
                : $"{product} ({buildText})";
        }
        catch
        {
            // Any registry failure collapses the whole line to "Unknown".
            return Unknown;
        }
    }

    private static string GetGraphicsDriverSummary()
    {
        try
        {
            // Each four-digit subkey of this class key is read as one adapter instance by
            // ReadAdapterSummary; a missing class key gets its own message.
            using var adapters = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (adapters is null)
            {
                return $"{Unknown} (display adapter registry class not found)";
            }

            return BuildGraphicsDriverSummary(
                adapters.GetSubKeyNames(),
                subKeyName => ReadAdapterSummary(adapters, subKeyName));
        }
        catch (Exception exception)
        {
            // The exception type name is kept so the summary shows why the read failed.
            return $"{Unknown} ({exception.GetType().Name})";
        }
    }

    /// <summary>
    /// Accepts only names of exactly four ASCII digits, such as "0000" or "0012"; "Properties" or
    /// "00001" are rejected.
    /// </summary>
    internal static bool IsAdapterInstanceSubKeyName(string subKeyName)
    {
        return subKeyName.Length == 4
            && subKeyName.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Visits subkey names in case-insensitive order, keeps instance names only, and collects at
    /// most two distinct non-blank summaries joined by "; ". E.g. names "0002", "Configuration",
    /// "0000", "0001" with summaries A, A, B are visited as 0000, 0001, 0002 and give "A; B". The
    /// reader comes in as a delegate, so this method needs no registry of its own.
    /// </summary>
    internal static string BuildGraphicsDriverSummary(
        IEnumerable<string> subKeyNames,
        Func<string, string?> readAdapterSummary)
    {
        var summaries = new List<string>();
        foreach (var subKeyName in subKeyNames.Order(StringComparer.OrdinalIgnoreCase))
        {
            if (!IsAdapterInstanceSubKeyName(subKeyName))
            {
                continue;
            }

            string? summary;
            try
            {
                // A reader that throws drops only that one subkey; the loop moves on.
                summary = readAdapterSummary(subKeyName);
            }
            catch
            {
                continue;
            }

            // Duplicates compare case-insensitively, so several instances of the same adapter and
            // driver version appear once.
            if (string.IsNullOrWhiteSpace(summary)
                || summaries.Contains(summary, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            summaries.Add(summary);
            // Stops at the second distinct summary; later adapters are not read at all.
            if (summaries.Count == 2)
            {
                break;
            }
        }

        return summaries.Count == 0
            ? $"{Unknown} (no readable adapter entries)"
            : string.Join("; ", summaries);
    }

    /// <summary>
    /// Gives "Description (Version)", or just the description when no version is stored; DriverDesc
    /// is preferred and HardwareInformation.AdapterString is the fallback. A subkey that cannot be
    /// opened gives a null key, which ReadRegistryString treats as missing, so the result is null
    /// and the caller skips it.
    /// </summary>
    private static string? ReadAdapterSummary(RegistryKey adapters, string subKeyName)
    {
        using var adapter = adapters.OpenSubKey(subKeyName);
        var driverDescription = ReadRegistryString(adapter, "DriverDesc")
            ?? ReadRegistryString(adapter, "HardwareInformation.AdapterString");
        if (string.IsNullOrWhiteSpace(driverDescription))
        {
            return null;
        }

        var driverVersion = ReadRegistryString(adapter, "DriverVersion");
        return driverVersion is { Length: > 0 }
            ? $"{driverDescription} ({driverVersion})"
            : driverDescription;
    }

    /// <summary>
    /// Reports virtual-desktop and primary-screen size from WPF SystemParameters, which are in
    /// device-independent units, plus the DPI scale, e.g. "3840x1080 virtual, 1920x1080 primary,
    /// 125% system DPI".
    /// </summary>
    private static string GetDisplaySummary()
    {
        try
        {
            var virtualSize = FormatPixelSize(
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);
            var primarySize = FormatPixelSize(
                SystemParameters.PrimaryScreenWidth,
                SystemParameters.PrimaryScreenHeight);
            return $"{virtualSize} virtual, {primarySize} primary, {GetSystemDpiSummary()}";
        }
        catch
        {
            return Unknown;
        }
    }

    /// <summary>
    /// Converts LogPixels to a percentage of 96 DPI: 120 gives round(120 / 96 * 100) = 125, so
    /// "125% system DPI". A missing, non-integer, zero or unreadable value falls through to the
    /// 100% text.
    /// </summary>
    private static string GetSystemDpiSummary()
    {
        try
        {
            using var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            if (desktop?.GetValue("LogPixels") is int logPixels && logPixels > 0)
            {
                var scale = (int)Math.Round(logPixels / 96.0 * 100.0);
                return $"{scale}% system DPI";
            }
        }
        catch
        {
        }

        return "100% system DPI";
    }

    /// <summary>
    /// Walks the USB tree and counts nodes by kind; root and external hubs count together as hubs,
    /// and both UsbDevice and Device kinds count as devices. An empty tree is reported as "Unknown"
    /// instead of three zeros.
    /// </summary>
    private static string GetUsbControllerSummary()
    {
        try
        {
            var nodes = UsbTreeWalker.GetFullUsbTree();
            if (nodes.Count == 0)
            {
                return Unknown;
            }

            var hostCount = nodes.Count(
                node => node.Kind == UsbNodeKind.HostController);
            var hubCount = nodes.Count(
                node => node.Kind is UsbNodeKind.ExternalHub or UsbNodeKind.RootHub);
            var deviceCount = nodes.Count(
                node => node.Kind is UsbNodeKind.UsbDevice or UsbNodeKind.Device);
            // Invariant culture keeps the counts free of locale formatting.
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{hostCount} host controller(s), {hubCount} hub(s), {deviceCount} USB device node(s)");
        }
        catch
        {
            return Unknown;
        }
    }

    /// <summary>
    /// Reports free and total space on the drive holding the app data folder, e.g. "120.5 GB free
    /// of 476.9 GB on C:", with the trailing separator trimmed from "C:\". A path with no root, or
    /// a drive that cannot be queried, gives "Unknown".
    /// </summary>
    private static string GetConfigDriveFreeSpace(string appDataPath)
    {
        try
        {
            var root = Path.GetPathRoot(appDataPath);
            if (string.IsNullOrWhiteSpace(root))
            {
                return Unknown;
            }

            var drive = new DriveInfo(root);
            var driveName = drive.Name.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            return $"{FormatGigabytes(drive.AvailableFreeSpace)} free of {FormatGigabytes(drive.TotalSize)} on {driveName}";
        }
        catch
        {
            return Unknown;
        }
    }

    private static string AbbreviateUserProfilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Unknown;
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile)
                && fullPath.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase))
            {
                return "%USERPROFILE%" + fullPath[userProfile.Length..];
            }

            return fullPath;
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Returns trimmed text for a non-blank string value, or the non-blank items of a multi-string
    /// value joined by spaces; a null key, a missing value or any other type gives null. A
    /// multi-string whose items are all blank gives an empty string, not null.
    /// </summary>
    private static string? ReadRegistryString(RegistryKey? key, string valueName)
    {
        var raw = key?.GetValue(valueName);
        if (raw is string text && !string.IsNullOrWhiteSpace(text))
        {
            return text.Trim();
        }

        if (raw is string[] fragments && fragments.Length > 0)
        {
            return string.Join(" ", fragments.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        return null;
    }

    /// <summary>
    /// Rounds each dimension to a whole number in invariant culture, e.g. 1919.6 by 1080 gives
    /// "1920x1080".
    /// </summary>
    private static string FormatPixelSize(double width, double height)
    {
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Math.Round(width)}x{Math.Round(height)}");
    }

    /// <summary>
    /// Divides by 1024^3 and keeps at most one decimal: 1610612736 bytes gives "1.5 GB", 1073741824
    /// gives "1 GB".
    /// </summary>
    private static string FormatGigabytes(long bytes)
    {
        const double gigabyte = 1024d * 1024d * 1024d;
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{bytes / gigabyte:0.#} GB");
    }

    /// <summary>
    /// Collects three independent findings: INF files in driver-store folders whose names match
    /// StmPatterns, ConflictingServices that exist, and devices with the DFU vendor/product pair
    /// not bound to WinUSB. Each section catches its own errors and keeps what it gathered so far.
    /// Only services and DFU mismatches set DetectedConflicts; INF files alone do not.
    /// </summary>
    public DriverConflictReport ScanDriverConflicts()
    {
        var stmInfFiles = new List<string>();
        var conflictingServices = new List<string>();
        var dfuMismatches = new List<DfuDeviceConflict>();

        // Fixed driver-store path on drive C; when it does not exist the INF list stays empty.
        var driverStorePath = @"C:\Windows\System32\DriverStore\FileRepository";
        if (Directory.Exists(driverStorePath))
        {
            try
            {
                var matchingDirs = Directory.GetDirectories(driverStorePath)
                    .Where(d => StmPatterns.Any(p =>
                        Path.GetFileName(d).Contains(p, StringComparison.OrdinalIgnoreCase)));

                foreach (var dir in matchingDirs)
                {
                    // Only .inf files directly inside each matching folder are listed, by file
                    // name without the folder.
                    var infFiles = Directory.GetFiles(dir, "*.inf");
                    stmInfFiles.AddRange(infFiles.Select(f => Path.GetFileName(f)!));
                }
            }
            catch
            {
                // Permission or IO error - report what we found so far
            }
        }

        foreach (var svcName in ConflictingServices)
        {
            try
            {
                // Reading Status forces a lookup of the service; if it resolves, the service
                // counts as present whatever its state, and a missing service throws
                // InvalidOperationException.
                using var sc = new System.ServiceProcess.ServiceController(svcName);
                _ = sc.Status;
                conflictingServices.Add(svcName);
            }
            catch (InvalidOperationException)
            {
                // Service not installed - expected
            }
            catch
            {
                // Other error - skip
            }
        }

        // Report any STM DFU device that is not bound to WinUSB.
        try
        {
            // Walks every device node and matches on the vendor/product pair below; a match whose
            // service name is not WinUSB, compared case-insensitively and including a node with no
            // service at all, is recorded.
            var allNodes = CmTreeEnumerator.EnumerateAll();
            const ushort stmDfuVid = 0x0483;
            const ushort stmDfuPid = 0xdf11;
            const string expectedService = "WinUSB";
            foreach (var node in allNodes)
            {
                if (node.VendorId != stmDfuVid || node.ProductId != stmDfuPid)
                {
                    continue;
                }
                var service = node.ServiceName;
                if (string.Equals(service, expectedService, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The description prefers the node's own text and falls back to the bus-reported
                // one.
                dfuMismatches.Add(new DfuDeviceConflict(
                    node.DeviceInstanceId,
                    service,
                    expectedService,
                    node.Description ?? node.BusReportedDescription));
            }
        }
        catch
        {
            // Native call failure shouldn't kill the diagnostics
            // panel - just leave the DFU section empty.
        }

        return new DriverConflictReport(
            stmInfFiles,
            conflictingServices,
            dfuMismatches,
            DetectedConflicts: conflictingServices.Count > 0 || dfuMismatches.Count > 0,
            DateTime.Now);
    }

    /// <summary>
    /// Runs the three install checks synchronously and wraps the result in a completed task; the
    /// token is checked once, before any check runs.
    /// </summary>
    public Task<ComponentStatusReport> GetComponentStatusAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new ComponentStatusReport(
            IsVoCoreInstalled(),
            IsUsbd480Installed(),
            IsSimHubInstalled(),
            DateTime.Now));
    }

    /// <summary>
    /// Protected virtual, so a derived class can replace each install check; the first two look up
    /// installed programs by name.
    /// </summary>
    protected virtual bool IsVoCoreInstalled()
    {
        return ProgramHelper.IsInstalledByName("VOCORE");
    }

    protected virtual bool IsUsbd480Installed()
    {
        return ProgramHelper.IsInstalledByName("USBD480");
    }

    protected virtual bool IsSimHubInstalled()
    {
        // Counts as installed when the InstallDirectory value under the current user's key exists
        // and is a string; a missing key or another value type gives false.
        return RegistryHelper.GetValue(RegistryHive.CurrentUser, @"SOFTWARE\SimHub", "InstallDirectory") is string;
    }

    /// <summary>
    /// Flattens the view-model tree depth-first, parent before children, into a schema 1.0 snapshot
    /// stamped with local time and the machine name.
    /// </summary>
    public UsbTreeSnapshot CaptureUsbTreeSnapshot(IReadOnlyList<UsbTreeNodeViewModel> roots)
    {
        var flat = new List<UsbTreeSnapshotNode>();
        FlattenTree(roots, flat);
        return new UsbTreeSnapshot
        {
            SchemaVersion = "1.0",
            CapturedAt = DateTime.Now,
            HostName = Environment.MachineName,
            Nodes = flat
        };
    }

    /// <summary>
    /// Builds the same schema 1.0 snapshot from walker nodes that are already flat, keeping their
    /// order; HubPorts is copied into a new list per node.
    /// </summary>
    public UsbTreeSnapshot CaptureUsbTreeSnapshot(List<UsbTreeWalker.UsbTreeNode> flatNodes)
    {
        // Here the Ixtador flag is computed from the vendor ID, because raw walker nodes do not
        // carry it.
        var ixtadorVids = UsbTreeNodeViewModel.IxtadorVendorIds;
        var flatSnapshot = flatNodes.Select(n => new UsbTreeSnapshotNode
        {
            DeviceInstanceId = n.DeviceInstanceId,
            ParentDeviceInstanceId = n.ParentDeviceInstanceId,
            Description = n.Description,
            BusReportedDescription = n.BusReportedDescription,
            ServiceName = n.ServiceName,
            DeviceClass = n.DeviceClass,
            DriverName = n.DriverName,
            LocationInfo = n.LocationInfo,
            VendorId = n.VendorId,
            ProductId = n.ProductId,
            IsHub = n.IsHub,
            IsIxtadorDevice = Array.Exists(ixtadorVids, vid => vid == n.VendorId),
            Kind = n.Kind.ToString(),
            Manufacturer = n.Manufacturer,
            Address = n.Address,
            HubPorts = n.HubPorts?.ToList()
        }).ToList();
        return new UsbTreeSnapshot
        {
            SchemaVersion = "1.0",
            CapturedAt = DateTime.Now,
            HostName = Environment.MachineName,
            Nodes = flatSnapshot
        };
    }

    /// <summary>
    /// Returns null when the file holds JSON null or a SchemaVersion other than "1.0"; a missing
    /// file or malformed JSON throws to the caller. FileShare.Read lets other readers keep the file
    /// open.
    /// </summary>
    public async Task<UsbTreeSnapshot?> LoadSnapshotAsync(string jsonPath, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(jsonPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var snapshot = await JsonSerializer.DeserializeAsync(stream, UsbTreeSnapshotJsonContext.Default.UsbTreeSnapshot, cancellationToken);
        if (snapshot is not null && snapshot.SchemaVersion != "1.0")
        {
            return null;
        }
        return snapshot;
    }

    /// <summary>
    /// Builds one zip in the bundle directory in sixteen numbered steps, reporting each through
    /// progress, and returns the zip path. The summary comes last because it uses counts and
    /// selections from the earlier steps. The archive and its file stream are disposed as the
    /// method exits, which completes the zip, so the caller's await ends only after the file is
    /// finished.
    /// </summary>
    public async Task<string> ExportDiagnosticBundleAsync(
        IReadOnlyList<UsbTreeNodeViewModel>? usbRoots = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_bundlePaths.BundleDirectory);

        // Local time to the second gives names like "diagnostics_yyyy-MM-dd_HH-mm-ss.zip";
        // FileMode.Create replaces an existing file of the same name.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var zipPath = Path.Combine(_bundlePaths.BundleDirectory, "diagnostics_" + timestamp + ".zip");

        using var zipStream = new FileStream(zipPath, FileMode.Create);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create);

        // 1. System info
        progress?.Report("Collecting system info...");
        var sysInfo = CollectSystemInfo();
        await WriteJsonEntryAsync(archive, "system-info.json", sysInfo, cancellationToken);

        // 2. Driver conflicts
        progress?.Report("Scanning drivers...");
        var driverReport = ScanDriverConflicts();
        await WriteJsonEntryAsync(archive, "driver-conflicts.json", driverReport, cancellationToken);

        // 3. Component status
        progress?.Report("Checking component status...");
        // Any exception here, cancellation included, only leaves component-status.json out.
        try
        {
            var componentReport = await GetComponentStatusAsync(cancellationToken);
            await WriteJsonEntryAsync(archive, "component-status.json", componentReport, cancellationToken);
        }
        catch
        {
            // Component status is nice-to-have, not critical
        }

        // 4. USB tree snapshot
        progress?.Report("Capturing USB tree...");
        UsbTreeSnapshot snapshot;
        // Rows already built for the UI are reused when given; otherwise the full tree is walked
        // on a pool thread, and the token only stops that walk from starting.
        if (usbRoots is not null && usbRoots.Count > 0)
        {
            snapshot = CaptureUsbTreeSnapshot(usbRoots);
        }
        else
        {
            var fullTreeNodes = await Task.Run(
                () => UsbTreeWalker.GetFullUsbTree(), cancellationToken);
            snapshot = CaptureUsbTreeSnapshot(fullTreeNodes);
        }
        // The same snapshot is written twice, as JSON and as a text export.
        await WriteSnapshotJsonEntryAsync(archive, "usb-tree.json", snapshot, cancellationToken);
        await WriteTextEntryAsync(
            archive,
            "usb-tree.txt",
            UsbTreeTextExporter.Export(snapshot),
            cancellationToken);

        // 5. Open app windows
        progress?.Report("Capturing app windows...");
        // Each captured PNG becomes its own entry; the manifest lists every window, including
        // skipped and failed ones.
        var windowCapture = await CaptureOpenWindowsAsync(cancellationToken);
        foreach (var capture in windowCapture.Captures)
        {
            await WriteBytesEntryAsync(
                archive,
                capture.EntryName,
                capture.PngData,
                cancellationToken);
        }

        await WriteJsonEntryAsync(
            archive,
            "windows/manifest.json",
            windowCapture.Manifest,
            cancellationToken);

        // 6. Log file(s)
        progress?.Report("Collecting logs...");
        var logPath = _logWriter.LogFileLocation;
        // A null or missing live log is only recorded as not included. Fatal-error logs are looked
        // up in the live log's folder; with a null path GetDirectoryName gives null and none are
        // added.
        var liveLogIncluded = logPath != null && File.Exists(logPath);
        if (liveLogIncluded)
        {
            await AddFileToArchiveAsync(archive, logPath!, "logs/IXTADOR simOS.log", cancellationToken);
        }
        var fatalErrorLogs = await AddNamedFilesToArchiveAsync(
            archive,
            Path.GetDirectoryName(logPath),
            FatalErrorLogFileNames,
            "logs",
            cancellationToken);
        // The retention policy picks archived logs using the injected clock's UTC time, and its
        // result also feeds the summary. Entries are named by file name only, under logs/archive/.
        var archivedLogs = DiagnosticRetentionPolicy.SelectArchivedLogsForBundle(
            EnumerateFiles(_logWriter.ArchiveDirectory, "*.log"),
            _timeProvider.GetUtcNow());
        foreach (var entry in archivedLogs.Included)
        {
            var entryName = "logs/archive/" + Path.GetFileName(entry.Path);
            await AddFileToArchiveAsync(archive, entry.Path, entryName, cancellationToken);
        }
        var installerLogs = await AddNamedFilesToArchiveAsync(
            archive,
            _bundlePaths.InstallerLogDirectory,
            InstallerLogFileNames,
            "installer",
            cancellationToken);

        // 7. Helper log
        progress?.Report("Collecting helper log...");
        // These counts are used only in the bundle summary.
        var helperLogCount = await AddDirectoryToArchiveAsync(archive, _bundlePaths.HelperLogDirectory, "logs/helper", "*.log", cancellationToken);

        // 8. Device info
        progress?.Report("Collecting devices...");
        var deviceCount = await AddDirectoryToArchiveAsync(archive, _bundlePaths.DevicesDirectory, "devices", "*.json", cancellationToken);
        // Null when no live-device collector is registered, and then no live-devices.json is
        // written; a failed capture still produces an entry carrying the failure text.
        var liveDevices = await CaptureLiveDevicesAsync(cancellationToken);
        if (liveDevices is not null)
        {
            await WriteJsonEntryAsync(
                archive,
                "devices/live-devices.json",
                liveDevices,
                cancellationToken);
        }

        // 9. Wheel diagnostic reports
        progress?.Report("Collecting wheel diagnostics...");
        await WriteDeviceDiagnosticReportsAsync(archive, cancellationToken);

        // 10. Legacy EEPROM diagnostic dumps. Skipped silently if no
        // collector is registered.
        progress?.Report("Reading legacy settings areas...");
        var legacyEepromSummary = await WriteLegacyEepromDumpsAsync(archive, cancellationToken);

        // 11. Analog signal samples. Skipped silently if no sample store
        // is registered.
        var analogSummary = await WriteAnalogSignalsAsync(archive, cancellationToken);

        // 12. Configuration
        progress?.Report("Collecting configuration...");
        // A directory at the configuration path is reported as unreadable instead of missing,
        // because File.Exists is false for directories; an existing file that fails to copy is
        // also reported as unreadable.
        var configEntryName = "configuration/userConfiguration.json";
        var configurationIncluded = false;
        string? configurationIssue = null;
        if (!File.Exists(_bundlePaths.ConfigurationFilePath))
        {
            configurationIssue = Directory.Exists(_bundlePaths.ConfigurationFilePath)
                ? "The configuration file could not be read."
                : "The configuration file was not found.";
        }
        else
        {
            configurationIncluded = await AddFileToArchiveAsync(archive, _bundlePaths.ConfigurationFilePath, configEntryName, cancellationToken);
            if (!configurationIncluded)
            {
                configurationIssue = "The configuration file could not be read.";
            }
        }

        // 13. Profiles
        progress?.Report("Collecting LED profiles...");
        var profileCount = await AddDirectoryToArchiveAsync(archive, _bundlePaths.ProfilesDirectory, "profiles", "*.json", cancellationToken);

        // 14. Wheel check histories of the last `WheelCheckBundleDays` days only.
        progress?.Report("Collecting wheel checks...");
        // Today comes from the injected clock's local time; the returned file count is not used.
        await AddWheelChecksToArchiveAsync(
            archive,
            _bundlePaths.WheelChecksDirectory,
            DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime),
            WheelCheckBundleDays,
            cancellationToken);

        // 15. Crash dumps selected by the retention policy.
        progress?.Report("Collecting crash dumps...");
        // Candidates come from the app's crash-dump folder and, when configured, the Windows Error
        // Reporting folder; the policy decides which ones are included.
        var crashDumps = DiagnosticRetentionPolicy.SelectCrashDumpsForBundle(
            EnumerateCrashDumpsFromEveryFolder());
        foreach (var dump in crashDumps.Included)
        {
            await AddFileToArchiveAsync(
                archive,
                dump.Path,
                "crash-dumps/" + Path.GetFileName(dump.Path),
                cancellationToken);
        }

        // 16. Bundle summary
        progress?.Report("Writing summary...");
        // RuntimeWindowSkippedCount relies on the manifest listing every window, so manifest
        // entries minus captures gives skipped plus failed windows.
        var inventory = new BundleInventory(
            ExportedAt: DateTime.Now,
            AppVersion: sysInfo.AppVersion,
            CrashDumpDirectory: _bundlePaths.CrashDumpDirectory,
            LiveLogIncluded: liveLogIncluded,
            ArchivedLogs: archivedLogs,
            CrashDumps: crashDumps,
            HelperLogCount: helperLogCount,
            DeviceCount: deviceCount,
            ConfigurationIncluded: configurationIncluded,
            ConfigurationIssue: configurationIssue,
            ProfileCount: profileCount,
            RuntimeWindowCount: windowCapture.Captures.Count,
            RuntimeWindowSkippedCount: windowCapture.Manifest.Windows.Count - windowCapture.Captures.Count,
            UsbTreeNodeCount: snapshot.Nodes.Count,
            LiveDevices: liveDevices,
            PreviousRun: _runLifetime?.PreviousRun,
            WerDumpDirectory: _bundlePaths.WerDumps?.Directory,
            InstallerLogs: installerLogs,
            FatalErrorLogs: fatalErrorLogs,
            PreviousFatalErrorOutput: FatalErrorLog.PreviousRunOutput,
            LegacyEepromSummary: legacyEepromSummary,
            AnalogSignalSummary: analogSummary,
            PreReleaseBuild.Describe(sysInfo.AppVersion));
        await WriteTextEntryAsync(archive, "bundle-summary.txt", BundleSummaryWriter.Write(inventory), cancellationToken);

        progress?.Report("Bundle created.");
        return zipPath;
    }

    /// <summary>
    /// Live-device read for the bundle. A capture failure is recorded
    /// inside the report, never allowed to abort the bundle.
    /// </summary>
    private async Task<LiveDeviceReport?> CaptureLiveDevicesAsync(CancellationToken cancellationToken)
    {
        if (_liveDevices is null)
        {
            return null;
        }

        try
        {
            return await _liveDevices.CaptureAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failure other than cancellation becomes a report with no devices and the exception
            // message in CaptureFailure; cancellation propagates and ends the export.
            return new LiveDeviceReport(
                CapturedAt: DateTime.Now,
                Devices: Array.Empty<LiveDeviceRecord>())
            {
                CaptureFailure = exception.Message,
            };
        }
    }

    /// <summary>
    /// Writes the recorded analog-input samples into the bundle and
    /// returns their summary lines. Returns an empty list when no sample
    /// store is registered.
    /// </summary>
	    private async Task<IReadOnlyList<string>> WriteAnalogSignalsAsync(ZipArchive archive, CancellationToken cancellationToken)
	    {
	        if (_analogSamples is null)
	        {
	            return Array.Empty<string>();
	        }

	        // BuildBundle turns the stored entries into ready-made zip entries plus summary lines;
	        // there is no try block here, so a failure propagates out of the export.
	        var (entries, summary) = AnalogSampleStore.BuildBundle(_analogSamples.Entries);
	        foreach (var entry in entries)
	        {
	            await WriteBytesEntryAsync(archive, entry.EntryName, entry.Content, cancellationToken);
	        }
	        return summary;
	    }

    /// <summary>
    /// Diagnostic bundle for the legacy wheel: writes one file per
    /// EEPROM area the collector returned and returns the
    /// per-area summary lines for the bundle summary.
    /// </summary>
    private async Task<IReadOnlyList<string>> WriteLegacyEepromDumpsAsync(
        ZipArchive archive,
        CancellationToken cancellationToken)
    {
        if (_legacyEepromDumps is null)
        {
            return Array.Empty<string>();
        }

        LegacyEepromBundle bundle;
        try
        {
            // Cancellation is not caught here and ends the export.
            bundle = await _legacyEepromDumps.CollectAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The dump shouldn't abort the rest of the bundle if the
            // wheel can't be read at this moment.
            await WriteTextEntryAsync(
                archive,
                "devices/eeprom-legacy-error.txt",
                exception.Message,
                cancellationToken);
            // After writing the message to devices/eeprom-legacy-error.txt, the summary is one
            // line starting "Not read: ".
            return new[] { "Not read: " + exception.Message };
        }

        foreach (var file in bundle.Files)
        {
            await WriteBytesEntryAsync(archive, file.EntryName, file.Content, cancellationToken);
        }

        return bundle.Summary;
    }

    /// <summary>
    /// Enumerate crash-dump candidates from both supported folders: the app-owned
    /// <c>crash-dumps</c> folder and the Windows Error Reporting dump folder.
    /// Dedupes on path in case a dump appears in both.
    /// </summary>
    private IReadOnlyList<DiagnosticFileEntry> EnumerateCrashDumpsFromEveryFolder()
    {
        // App-owned dumps matching "crash-*.dmp" at any depth are added first, so for a path found
        // in both folders the app-owned entry is the one kept; paths compare case-insensitively.
        var seen = new List<DiagnosticFileEntry>();
        var appOwned = EnumerateFiles(_bundlePaths.CrashDumpDirectory, "crash-*.dmp");
        seen.AddRange(appOwned);

        var werSource = _bundlePaths.WerDumps;
        if (werSource is null)
        {
            return seen;
        }

        var seenPaths = new HashSet<string>(
            seen.Select(dump => dump.Path),
            StringComparer.OrdinalIgnoreCase);
        foreach (var werDump in EnumerateFiles(werSource.Directory, werSource.DumpSearchPattern))
        {
            // HashSet.Add returns false for a path already seen, which drops the duplicate WER
            // entry.
            if (seenPaths.Add(werDump.Path))
            {
                seen.Add(werDump);
            }
        }

        return seen;
    }

    /// <summary>
    /// Lists matching files recursively with their UTC write time and size. A blank or missing
    /// directory gives an empty list; an IO or access error at any point also gives an empty list,
    /// dropping files already found. Files gone before FileInfo reads them are filtered out by
    /// Exists.
    /// </summary>
    private static IReadOnlyList<DiagnosticFileEntry> EnumerateFiles(string directory, string searchPattern)
    {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return Array.Empty<DiagnosticFileEntry>();
        }

        try
        {
            var files = new List<DiagnosticFileEntry>();
            files.AddRange(
                Directory.EnumerateFiles(
                    directory,
                    searchPattern,
                    SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists)
                .Select(info => new DiagnosticFileEntry(
                    info.FullName,
                    info.LastWriteTimeUtc,
                    info.Length)));
            return files;
        }
        catch (IOException)
        {
            return Array.Empty<DiagnosticFileEntry>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<DiagnosticFileEntry>();
        }
    }

    /// <summary>
    /// WPF windows may only be touched on their dispatcher thread, so the capture runs inline when
    /// already there and is marshalled through InvokeAsync otherwise; with no WPF application the
    /// result is empty.
    /// </summary>
    internal async Task<WindowCaptureResult> CaptureOpenWindowsAsync(
        CancellationToken cancellationToken = default)
    {
        if (Application.Current is null)
        {
            return WindowCaptureResult.Empty;
        }

        if (Application.Current.Dispatcher.CheckAccess())
        {
            return CaptureOpenWindows(cancellationToken);
        }

        return await Application.Current.Dispatcher.InvokeAsync(
            () => CaptureOpenWindows(cancellationToken));
    }

    /// <summary>
    /// Classifies each window: hidden, minimized or zero-size windows are listed as "skipped",
    /// render errors as "failed" with the message, and the rest are rendered to PNG as "captured".
    /// One name set is shared across all windows, so entry names are unique within a capture.
    /// </summary>
    private static WindowCaptureResult CaptureOpenWindows(CancellationToken cancellationToken)
    {
        if (Application.Current is null)
        {
            return WindowCaptureResult.Empty;
        }

        var captures = new List<WindowCapture>();
        var manifestEntries = new List<WindowCaptureManifestEntry>();
        var entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var window in Application.Current.Windows.Cast<Window>())
        {
            // Cancellation is checked before each window and throws out of the whole capture,
            // discarding windows already rendered.
            cancellationToken.ThrowIfCancellationRequested();

            var typeName = window.GetType().Name;
            var title = string.IsNullOrWhiteSpace(window.Title)
                ? typeName
                : window.Title;

            if (!window.IsVisible
                || window.WindowState == WindowState.Minimized
                || window.ActualWidth <= 0
                || window.ActualHeight <= 0)
            {
                manifestEntries.Add(new WindowCaptureManifestEntry(
                    typeName,
                    title,
                    EntryName: null,
                    Status: "skipped",
                    Reason: "Window is hidden, minimized, or has no layout size."));
                continue;
            }

            try
            {
                var entryName = CreateWindowEntryName(window, entryNames);
                var pngData = RenderWindow(window);
                captures.Add(new WindowCapture(entryName, pngData));
                manifestEntries.Add(new WindowCaptureManifestEntry(
                    typeName,
                    title,
                    entryName,
                    Status: "captured",
                    Reason: null));
            }
            catch (Exception exception)
            {
                manifestEntries.Add(new WindowCaptureManifestEntry(
                    typeName,
                    title,
                    EntryName: null,
                    Status: "failed",
                    Reason: exception.Message));
            }
        }

        return new WindowCaptureResult(
            captures,
            new WindowCaptureManifest(DateTime.Now, manifestEntries));
    }

    /// <summary>
    /// Renders at physical pixel size: the device transform gives the scale, e.g. an 800x600 window
    /// at scale 1.5 becomes a 1200x900 bitmap at 144 DPI. Without a presentation source the scale
    /// is 1.0, and each side is at least one pixel.
    /// </summary>
    private static byte[] RenderWindow(Window window)
    {
        var source = PresentationSource.FromVisual(window);
        var dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        var dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

        var pixelWidth = Math.Max(1, (int)Math.Ceiling(window.ActualWidth * dpiX));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(window.ActualHeight * dpiY));

        var bitmap = new RenderTargetBitmap(
            pixelWidth,
            pixelHeight,
            96 * dpiX,
            96 * dpiY,
            PixelFormats.Pbgra32);
        bitmap.Render(window);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Builds "windows/window-{type}-{title}.png" from sanitized names, e.g. two MainWindow windows
    /// titled "Settings" give window-MainWindow-Settings.png and window-MainWindow-Settings-2.png.
    /// Adding to the set reserves the name, and because the set ignores case, names differing only
    /// in case also get a suffix.
    /// </summary>
    private static string CreateWindowEntryName(
        Window window,
        HashSet<string> entryNames)
    {
        var typeName = SanitizeWindowName(window.GetType().Name);
        var title = SanitizeWindowName(
            string.IsNullOrWhiteSpace(window.Title) ? "untitled" : window.Title);
        var baseEntryName = $"windows/window-{typeName}-{title}";
        var entryName = baseEntryName + ".png";
        var suffix = 2;

        while (!entryNames.Add(entryName))
        {
            entryName = $"{baseEntryName}-{suffix++}.png";
        }

        return entryName;
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_' and turns every other character into '_', e.g. "Log: A/B"
    /// becomes "Log__A_B"; char.IsLetterOrDigit also keeps non-ASCII letters. Only empty input
    /// gives "untitled".
    /// </summary>
    private static string SanitizeWindowName(string value)
    {
        var builder = new StringBuilder(value.Length);

        foreach (var character in value)
        {
            builder.Append(
                char.IsLetterOrDigit(character) || character is '-' or '_'
                    ? character
                    : '_');
        }

        return builder.Length > 0 ? builder.ToString() : "untitled";
    }

    /// <summary>
    /// Copies every top-level CSV regardless of age, then the JSON files of subfolders whose names
    /// parse as yyyy-MM-dd dates from oldest through today. Folders with other names or future
    /// dates are skipped, and the return value is the total number of files copied.
    /// </summary>
    internal static async Task<int> AddWheelChecksToArchiveAsync(
        ZipArchive archive,
        string sourceDirectory,
        DateOnly today,
        int days,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(sourceDirectory) || !Directory.Exists(sourceDirectory))
        {
            return 0;
        }

        var copied = 0;
        foreach (var file in Directory.GetFiles(sourceDirectory, "*.csv", SearchOption.TopDirectoryOnly))
        {
            if (await AddFileToArchiveAsync(
                archive,
                file,
                "wheel-checks/" + Path.GetFileName(file),
                cancellationToken))
            {
                copied++;
            }
        }

        // 1 - days makes the window include today: days = 30 gives today minus 29 days, and days =
        // 1 keeps only today's folder.
        var oldest = today.AddDays(1 - days);
        foreach (var directory in Directory.GetDirectories(sourceDirectory))
        {
            var dayName = Path.GetFileName(directory);
            if (!DateOnly.TryParseExact(
                    dayName,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var day) ||
                day < oldest ||
                day > today)
            {
                continue;
            }

            copied += await AddDirectoryToArchiveAsync(
                archive,
                directory,
                "wheel-checks/" + dayName,
                "*.json",
                cancellationToken);
        }

        return copied;
    }

    /// <summary>
    /// Copies files matching the pattern at any depth and names each entry by its path relative to
    /// the source with forward slashes, e.g. source\a\b.json under prefix "devices" becomes
    /// "devices/a/b.json". Returns how many copies succeeded; a missing directory gives 0.
    /// </summary>
    internal static async Task<int> AddDirectoryToArchiveAsync(ZipArchive archive, string sourceDirectory, string archivePrefix, string searchPattern, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(sourceDirectory))
        {
            return 0;
        }

        var count = 0;
        var files = Directory.GetFiles(sourceDirectory, searchPattern, SearchOption.AllDirectories);
        foreach (var file in files)
        {
            // A cancellation during a copy is caught by AddFileToArchiveAsync and counts as a
            // skipped file; this check then throws before the next file.
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(sourceDirectory, file).Replace('\\', '/');
            var entryName = archivePrefix + "/" + relative;
            if (await AddFileToArchiveAsync(archive, file, entryName, cancellationToken))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Tries each listed name in one folder and returns, in list order, the names actually copied,
    /// for the bundle summary; a null or empty folder gives an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<string>> AddNamedFilesToArchiveAsync(
        ZipArchive archive,
        string? directory,
        IReadOnlyList<string> fileNames,
        string archiveFolder,
        CancellationToken cancellationToken)
    {
        List<string> copied = [];
        if (string.IsNullOrEmpty(directory))
        {
            return copied;
        }

        foreach (var fileName in fileNames)
        {
            var path = Path.Combine(directory, fileName);
            if (File.Exists(path)
                && await AddFileToArchiveAsync(
                    archive,
                    path,
                    archiveFolder + "/" + fileName,
                    cancellationToken))
            {
                copied.Add(fileName);
            }
        }

        return copied;
    }

    private static void FlattenTree(IEnumerable<UsbTreeNodeViewModel> nodes, List<UsbTreeSnapshotNode> result)
    {
        foreach (var node in nodes)
        {
            // Skipping here also skips the recursion below, so nothing under a placeholder is
            // visited.
            if (node.IsPortPlaceholder)
            {
                continue;
            }

            var snapshotNode = new UsbTreeSnapshotNode
            {
                DeviceInstanceId = node.DeviceInstanceId,
                Manufacturer = node.Manufacturer,
                Address = node.Address,
                ParentDeviceInstanceId = node.ParentDeviceInstanceId,
                Description = node.Description,
                BusReportedDescription = node.BusReportedDescription,
                ServiceName = node.ServiceName,
                DeviceClass = node.DeviceClass,
                DriverName = node.DriverName,
                LocationInfo = node.LocationInfo,
                VendorId = node.VendorId,
                ProductId = node.ProductId,
                IsHub = node.IsHub,
                IsIxtadorDevice = node.IsIxtadorDevice,
                Kind = node.Kind.ToString(),
                HubPorts = node.HubPorts?.ToList()
            };
            result.Add(snapshotNode);

            if (node.Children.Count > 0)
            {
                FlattenTree(node.Children, result);
            }
        }
    }

    /// <summary>
    /// Uses the snapshot's own JSON context, the same one LoadSnapshotAsync reads with, so
    /// usb-tree.json can be loaded back by it.
    /// </summary>
    private static async Task WriteSnapshotJsonEntryAsync(ZipArchive archive, string entryName, UsbTreeSnapshot snapshot, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        await JsonSerializer.SerializeAsync(entryStream, snapshot, UsbTreeSnapshotJsonContext.Default.UsbTreeSnapshot, cancellationToken);
    }

    /// <summary>
    /// Serializes with the bundle JSON context, looking up metadata for T's static type; a type the
    /// context does not cover cannot be written.
    /// </summary>
    private static async Task WriteJsonEntryAsync<T>(ZipArchive archive, string entryName, T data, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        await JsonSerializer.SerializeAsync(entryStream, data, typeof(T), DiagnosticsBundleJsonContext.Default, cancellationToken);
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte-order mark, so entries are plain UTF-8 text.
    /// </summary>
    private static async Task WriteTextEntryAsync(ZipArchive archive, string entryName, string text, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        var bytes = Encoding.UTF8.GetBytes(text);
        await entryStream.WriteAsync(bytes, cancellationToken);
    }

    /// <summary>
    /// Write a raw byte payload directly into the archive.
    /// </summary>
    private static async Task WriteBytesEntryAsync(ZipArchive archive, string entryName, byte[] bytes, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        await entryStream.WriteAsync(bytes, cancellationToken);
    }

    /// <summary>
    /// Opens the source with FileShare.ReadWrite so a log still open for writing can be read. The
    /// entry is created only after the source opens, so an unopenable file adds nothing; any
    /// exception, cancellation included, gives false, and if the copy fails midway the entry
    /// already created stays with the bytes written.
    /// </summary>
    internal static async Task<bool> AddFileToArchiveAsync(ZipArchive archive, string filePath, string entryName, CancellationToken cancellationToken)
    {
        try
        {
            await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            await using var entryStream = entry.Open();
            await fileStream.CopyToAsync(entryStream, cancellationToken);
            return true;
        }
        catch
        {
            // File may be locked or inaccessible - skip it
            return false;
        }
    }

}
