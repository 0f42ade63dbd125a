/*
 * Builds a diagnostic bundle: a zip file that holds system and driver reports, a USB tree
 * snapshot, screenshots of the app's windows, logs, device data, configuration, wheel-check
 * history and crash dumps, plus a plain-text summary. ExportDiagnosticBundleAsync drives a fixed
 * sequence of steps, each writing its own archive entries. Most collectors are best effort,
 * turning a failure into an "Unknown" string, an empty list or a false flag, so one failing source
 * does not stop the export. The counts and flags from every step are gathered into a
 * BundleInventory, which becomes bundle-summary.txt as the last entry. Optional collaborators left
 * null make their sections produce nothing.
 */
using SimOs.Core.Display;
using SimOs.Core.Logging;
using SimOs.Core.Diagnostics.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Service for gathering system diagnostics, hardware info, and component status.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public class DiagnosticsService(
    ApplicationLogWriter logWriter,
    ApplicationCore appCore,
    System.TimeProvider? timeProvider = null,
    DiagnosticBundlePaths? bundlePaths = null,
    ILiveDeviceReportCollector? liveDevices = null,
    RunLifetimeMonitor? runLifetime = null,
    Devices.IDeviceDiagnosticReportCollector? deviceReports = null,
    SimOs.Core.Devices.LegacySettings.ILegacyEepromDumpCollector? legacyEepromDumps = null,
    SimOs.Core.Devices.Analog.IAnalogSampleStore? analogSamples = null,
    ISimHubLogExport? simHubLogs = null)
    : IDiagnosticBundleExporter
{
    /// <summary>
    /// Fallback text returned by most system-info probes when a registry read, WPF query or drive
    /// query fails.
    /// </summary>
    private const string Unknown = "Unknown";
    /// <summary>
    /// Size of the window, in calendar days ending today, for the dated wheel-check folders that
    /// AddWheelChecksToArchiveAsync copies into the bundle.
    /// </summary>
    private const int WheelCheckBundleDays = 30;

    /// <summary>
    /// Clock used for archived-log and crash-dump retention decisions and for the wheel-check
    /// "today"; timestamps, entry names and CollectedAt values elsewhere still read DateTime.Now
    /// directly.
    /// </summary>
    private readonly System.TimeProvider _timeProvider = timeProvider ?? System.TimeProvider.System;
    /// <summary>
    /// Source of every folder and file path the export reads from, and of the folder the zip is
    /// written to.
    /// </summary>
    private readonly DiagnosticBundlePaths _bundlePaths = bundlePaths ?? DiagnosticBundlePaths.CreateDefault();

    /// <summary>
    /// Gathers one SystemInfoReport from hardware helpers, the runtime, the registry, WPF screen
    /// metrics, the USB tree and the drive that holds the configuration folder. Each private probe
    /// catches its own failures and returns a readable fallback, so this method only throws if the
    /// identity lookup or a HardwareInfo call throws.
    /// </summary>
    public SystemInfoReport CollectSystemInfo()
    {
        // Set from the current Windows token's membership in the built-in Administrators role;
        // under UAC a filtered token reports false until the process is elevated.
        bool isElevated;
        using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
        {
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            isElevated = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        // The same folder feeds the free-space probe, the abbreviated AppDataPath and the derived
        // configuration-file path, so all three describe one location.
        var configurationDirectory = GetAppDataPath();
        // If the log writer has no file location yet, the report shows the default log path under
        // the app folder instead.
        var logPath = logWriter?.LogFileLocation
            ?? System.IO.Path.Combine(configurationDirectory, "Logs", "IXTADOR simOS.log");

        // CollectedAt is local time, not the injected clock.
        return new SystemInfoReport(
            Processor: HardwareInfo.GetProcessorInfo(),
            Motherboard: HardwareInfo.GetMotherboardInfo(),
            BiosVersion: HardwareInfo.GetBiosVersion(),
            OsVersion: System.Environment.OSVersion.ToString(),
            DotNetVersion: System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            IsRunningAsAdmin: isElevated,
            AppVersion: appCore.Version,
            CollectedAt: DateTime.Now)
        {
            WindowsRelease = GetWindowsRelease(),
            GraphicsDriverSummary = GetGraphicsDriverSummary(),
            DisplaySummary = GetDisplaySummary(),
            UsbControllerSummary = GetUsbControllerSummary(),
            ConfigDriveFreeSpace = GetConfigDriveFreeSpace(configurationDirectory),
            AppDataPath = AbbreviateUserProfilePath(configurationDirectory),
            ConfigurationPath = AbbreviateUserProfilePath(System.IO.Path.Combine(configurationDirectory, "userConfiguration.json")),
            LogPath = AbbreviateUserProfilePath(logPath)
        };
    }

    /// <summary>
    /// Resolved from UserDocuments.Folder on every call, not cached.
    /// </summary>
    private static string GetAppDataPath()
        => System.IO.Path.Combine(UserDocuments.Folder, "IXTADOR simOS");

    /// <summary>
    /// Composes a one-line release string from the CurrentVersion key. With DisplayVersion missing,
    /// ReleaseId is used; with both missing the version part is dropped. For example
    /// CurrentBuildNumber "100" and UBR "5" give "build 100.5", and a missing build number gives
    /// "Unknown" in the parentheses.
    /// </summary>
    private static string GetWindowsRelease()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            string productName = ReadRegistryString(key, "ProductName") ?? Unknown;
            string? displayVersion = ReadRegistryString(key, "DisplayVersion")
                ?? ReadRegistryString(key, "ReleaseId");
            string? build = ReadRegistryString(key, "CurrentBuildNumber");
            // UBR is read directly instead of through ReadRegistryString because it is a numeric
            // value, which that helper would turn into null.
            string? ubr = key?.GetValue("UBR")?.ToString();

            string buildText = !string.IsNullOrEmpty(build)
                ? "build " + build + (!string.IsNullOrEmpty(ubr) ? "." + ubr : string.Empty)
                : Unknown;

            return !string.IsNullOrEmpty(displayVersion)
                ? $"{productName} {displayVersion} ({buildText})"
                : $"{productName} ({buildText})";
        }
        catch
        {
            return Unknown;
        }
    }

    /// <summary>
    /// Reads the adapter class key and hands its subkey names to BuildGraphicsDriverSummary,
    /// passing a reader bound to that open key. A missing key and a thrown exception give different
    /// "Unknown (...)" texts, the latter naming the exception type.
    /// </summary>
    private static string GetGraphicsDriverSummary()
    {
        try
        {
            using var adapters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (adapters is null)
            {
                return "Unknown (display adapter registry class not found)";
            }

            // The lambda captures the open adapters key, so it must only be invoked before this
            // using scope ends; BuildGraphicsDriverSummary calls it synchronously, which keeps
            // that true.
            return BuildGraphicsDriverSummary(adapters.GetSubKeyNames(), subKeyName => ReadAdapterSummary(adapters, subKeyName));
        }
        catch (Exception exception)
        {
            return $"Unknown ({exception.GetType().Name})";
        }
    }

    // Display adapter instances are numbered within this key ("0000", "0001", ...);
    // everything else ("Properties", "Configuration", ...) is descriptive and skipped.
    internal static bool IsAdapterInstanceSubKeyName(string subKeyName)
        => subKeyName.Length == 4 && subKeyName.All(char.IsAsciiDigit);

    /// <summary>
    /// Takes the subkey names and a reader as arguments so the selection rules can be exercised
    /// without the registry. Names are visited in case-insensitive order, for example "0001" before
    /// "0002", and only four-digit instance names are read.
    /// </summary>
    internal static string BuildGraphicsDriverSummary(IEnumerable<string> subKeyNames, Func<string, string?> readAdapterSummary)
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
                // A reader that throws for one adapter only skips that adapter; the loop goes on
                // to the next instance.
                summary = readAdapterSummary(subKeyName);
            }
            catch
            {
                continue;
            }

            // Blank results and repeats of an earlier summary (ignoring case) are skipped, so two
            // instances of the same adapter and driver show up once.
            if (string.IsNullOrWhiteSpace(summary) || summaries.Contains(summary, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            summaries.Add(summary);
            // At most two distinct adapters are listed; with entries "A (1)", "A (1)" and "B (2)"
            // the result is "A (1); B (2)" and a later third adapter is ignored.
            if (summaries.Count == 2)
            {
                break;
            }
        }

        return summaries.Count > 0 ? string.Join("; ", summaries) : "Unknown (no readable adapter entries)";
    }

    /// <summary>
    /// Returns null when neither description value is present, which BuildGraphicsDriverSummary
    /// treats as "nothing to report". The second value is read only when the first is null; an
    /// empty string from a multi-string value is not null, so it reaches the whitespace check
    /// instead.
    /// </summary>
    private static string? ReadAdapterSummary(Microsoft.Win32.RegistryKey adapters, string subKeyName)
    {
        using var adapter = adapters.OpenSubKey(subKeyName);
        string? description = ReadRegistryString(adapter, "DriverDesc")
            ?? ReadRegistryString(adapter, "HardwareInformation.AdapterString");
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        string? version = ReadRegistryString(adapter, "DriverVersion");
        // Version is appended in parentheses only when present, e.g. "Adapter (1.2.3)".
        return !string.IsNullOrEmpty(version)
            ? $"{description} ({version})"
            : description;
    }

    /// <summary>
    /// Sizes come from WPF's SystemParameters, which report device-independent units, rounded to
    /// whole numbers; the DPI part is read separately from the registry.
    /// </summary>
    private static string GetDisplaySummary()
    {
        try
        {
            string virtualScreen = FormatPixelSize(SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            string primaryScreen = FormatPixelSize(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
            return $"{virtualScreen} virtual, {primaryScreen} primary, {GetSystemDpiSummary()}";
        }
        catch
        {
            return Unknown;
        }
    }

    /// <summary>
    /// LogPixels under the current user's desktop key holds the logical DPI, with 96 as the 100%
    /// baseline.
    /// </summary>
    private static string GetSystemDpiSummary()
    {
        try
        {
            using var desktop = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            // The pattern match requires a positive DWORD; a missing, zero or non-integer value
            // falls through to the default text.
            if (desktop?.GetValue("LogPixels") is int logicalDpi && logicalDpi > 0)
            {
                // For example LogPixels 120 gives 120 / 96 * 100 = 125, reported as "125% system
                // DPI"; 144 gives 150%.
                int percent = (int)Math.Round(logicalDpi / 96d * 100d);
                return $"{percent}% system DPI";
            }
        }
        catch
        {
            // Best effort: fall back to the default scale.
        }

        return "100% system DPI";
    }

    /// <summary>
    /// Walks the USB tree itself rather than using any tree passed to the export, and reports only
    /// counts by node kind. An empty walk returns "Unknown" rather than zeros.
    /// </summary>
    private static string GetUsbControllerSummary()
    {
        try
        {
            var roots = UsbTreeWalker.GetFullUsbTree();
            if (roots.Count == 0)
            {
                return Unknown;
            }

            // GetFullUsbTree yields a flat list, so these counts cover every node. Root hubs
            // count as hubs, composite children count as devices, and any other kind is
            // not counted.
            var hostControllers = roots.Count(node => node.Kind == UsbNodeKind.HostController);
            var hubs = roots.Count(node => node.Kind is UsbNodeKind.Hub or UsbNodeKind.RootHub);
            var deviceNodes = roots.Count(node => node.Kind is UsbNodeKind.UsbDevice or UsbNodeKind.CompositeChild);
            // Invariant formatting keeps the counts free of culture-specific digit grouping, e.g.
            // "2 host controller(s), 5 hub(s), 9 USB device node(s)".
            return FormattableString.Invariant($"{hostControllers} host controller(s), {hubs} hub(s), {deviceNodes} USB device node(s)");
        }
        catch
        {
            return Unknown;
        }
    }

    /// <summary>
    /// Reports space on the volume that holds the given path; a relative or rootless path has no
    /// root and yields "Unknown".
    /// </summary>
    private static string GetConfigDriveFreeSpace(string appDataPath)
    {
        try
        {
            string? root = System.IO.Path.GetPathRoot(appDataPath);
            if (string.IsNullOrWhiteSpace(root))
            {
                return Unknown;
            }

            var drive = new System.IO.DriveInfo(root);
            // DriveInfo names end with a separator, so "C:\" is shown as "C:".
            string driveName = drive.Name.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            // Both sizes go through FormatGigabytes, e.g. "12.3 GB free of 476.9 GB on C:".
            return FormattableString.Invariant($"{FormatGigabytes(drive.AvailableFreeSpace)} free of {FormatGigabytes(drive.TotalSize)} on {driveName}");
        }
        catch
        {
            return Unknown;
        }
    }

    /// <summary>
    /// Replaces a leading user-profile folder with the literal "%USERPROFILE%" so reports do not
    /// carry the account's folder name. With a profile of C:\Users\a, "C:\Users\a\Documents\x"
    /// becomes "%USERPROFILE%\Documents\x"; paths elsewhere are returned fully qualified.
    /// </summary>
    private static string AbbreviateUserProfilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Unknown;
        }

        try
        {
            // GetFullPath resolves relative segments first, so the prefix comparison sees a
            // normalised path.
            string fullPath = System.IO.Path.GetFullPath(path);
            string userProfile = Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile) &&
                fullPath.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase))
            {
                return "%USERPROFILE%" + fullPath[userProfile.Length..];
            }

            return fullPath;
        }
        catch
        {
            // If normalising fails the input is returned unchanged rather than "Unknown".
            return path;
        }
    }

    /// <summary>
    /// Converts a registry value to text or null. A string is trimmed and a blank one becomes null;
    /// a multi-string value has blank entries dropped and the rest joined with spaces, which gives
    /// an empty string, not null, when every entry is blank. Any other value type, such as a DWORD,
    /// gives null.
    /// </summary>
    private static string? ReadRegistryString(Microsoft.Win32.RegistryKey? key, string valueName)
    {
        object? value = key?.GetValue(valueName);
        return value switch
        {
            string text when !string.IsNullOrWhiteSpace(text) => text.Trim(),
            string[] parts when parts.Length > 0 => string.Join(" ", parts.Where(value => !string.IsNullOrWhiteSpace(value))),
            _ => null
        };
    }

    /// <summary>
    /// Rounds each dimension to a whole number, e.g. 1920.4 x 1080.0 gives "1920x1080".
    /// </summary>
    private static string FormatPixelSize(double width, double height)
        => FormattableString.Invariant($"{Math.Round(width)}x{Math.Round(height)}");

    /// <summary>
    /// Divides by 1024 three times, so these are binary gigabytes; 1610612736 bytes gives "1.5 GB"
    /// and 2147483648 gives "2 GB", as "0.#" drops a zero decimal.
    /// </summary>
    private static string FormatGigabytes(long bytes)
    {
        double gigabytes = bytes / 1024d / 1024d / 1024d;
        return $"{gigabytes.ToString("0.#", CultureInfo.InvariantCulture)} GB";
    }

    /// <summary>
    /// Scans for conflicting STM and CP210x drivers.
    /// </summary>
    public DriverConflictReport ScanDriverConflicts()
    {
        // Three kinds of finding are collected independently; a failure in one section leaves the
        // others intact.
        var conflictingInfThirdPartyFiles = new List<string>();
        var conflictingServices = new List<string>();
        var conflictingDfuDevices = new List<DfuDeviceConflict>();

        // Check for third-party INF files in DriverStore that match conflict patterns
        string driverStorePath = @"C:\Windows\System32\DriverStore\FileRepository";
        // The driver store folder is a fixed path on the C: drive, so on a system installed
        // elsewhere this section finds nothing.
        if (Directory.Exists(driverStorePath))
        {
            try
            {
                // Matches on the driver-store folder name containing any of the shared
                // StmPatterns, ignoring case, and lists only the INF file names, not their
                // folders.
                var directories = Directory.GetDirectories(driverStorePath)
                    .Where(d => StmPatterns.Any(p => Path.GetFileName(d).Contains(p, StringComparison.OrdinalIgnoreCase)));
                
                foreach (var dir in directories)
                {
                    var infFiles = Directory.GetFiles(dir, "*.inf");
                    conflictingInfThirdPartyFiles.AddRange(infFiles.Select(f => Path.GetFileName(f)));
                }
            }
            catch { /* Best effort */ }
        }

        // Enumerate services
        foreach (var svcName in ConflictingServices)
        {
            try
            {
                // Constructing the controller does not contact the service manager; reading Status
                // does, and throws InvalidOperationException when no such service exists.
                using var svc = new System.ServiceProcess.ServiceController(svcName);
                var status = svc.Status; // Forces query
                // A service counts as conflicting simply because its status could be read,
                // whatever that status is; one that cannot be queried for any other reason is also
                // left out.
                conflictingServices.Add(svcName);
            }
            catch (System.InvalidOperationException) { /* Not found */ }
            catch { /* Access denied */ }
        }

        // Walk the CfgMgr32 device tree
        try
        {
            var rawNodes = CmTreeEnumerator.EnumerateAll();

            // Find STM DFU devices (0483:DF11) that are not bound to WinUSB
            const ushort IxtadorVid = 0x0483; // 1155
            const ushort DfuPid = 57105;
            const string ExpectedDfuService = "WinUSB";

            // Only nodes with both the listed vendor id and product id are checked; any such node
            // whose service differs from the expected one, ignoring case, is recorded, including
            // one with no service bound.
            foreach (var node in rawNodes)
            {
                if (node.VendorId != IxtadorVid || node.ProductId != DfuPid) continue;

                string actualService = node.ServiceName;
                string expectedService = ExpectedDfuService;

                if (!string.Equals(actualService, expectedService, StringComparison.OrdinalIgnoreCase))
                {
                    conflictingDfuDevices.Add(new DfuDeviceConflict(
                        node.DeviceInstanceId,
                        actualService,
                        expectedService,
                        node.Description ?? node.BusReportedDescription));
                }
            }
        }
        catch { /* CfgMgr enumeration failure shouldn't block the rest of the report */ }

        // HasConflicts is driven by services and DFU device bindings only; INF files found in the
        // driver store are reported but do not set it.
        return new DriverConflictReport(
            conflictingInfThirdPartyFiles,
            conflictingServices,
            conflictingDfuDevices,
            HasConflicts: conflictingServices.Count > 0 || conflictingDfuDevices.Count > 0,
            ScannedAt: DateTime.Now);
    }

    /// <summary>
    /// Gets the installation status of key components.
    /// </summary>
    public Task<ComponentStatusReport> GetComponentStatusAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once up front; the three checks below then run synchronously and
        // are not cancellable.
        cancellationToken.ThrowIfCancellationRequested();

        bool voCore = IsVoCoreInstalled();
        bool usbd480 = IsUsbd480Installed();
        bool simHub = IsSimHubInstalled();

        return Task.FromResult(new ComponentStatusReport(
            voCore, usbd480, simHub, DateTime.Now));
    }

    /// <summary>
    /// The installation checks are virtual so a subclass can replace the program-list and registry
    /// lookups.
    /// </summary>
    protected virtual bool IsVoCoreInstalled() =>
        ProgramHelper.IsInstalledByName("VOCORE");

    protected virtual bool IsUsbd480Installed() =>
        ProgramHelper.IsInstalledByName("USBD480");

    /// <summary>
    /// Counts as installed when the InstallDirectory value under the current user's key holds a
    /// string, of any content.
    /// </summary>
    protected virtual bool IsSimHubInstalled() =>
        RegistryHelper.GetValue(RegistryHive.CurrentUser, @"SOFTWARE\SimHub", "InstallDirectory") is string;

    /// <summary>
    /// Captures a diagnostic snapshot of the currently attached USB wheel tree.
    /// The roots parameter should be the currently displayed USB tree nodes.
    /// </summary>
    public UsbTreeSnapshot CaptureUsbTreeSnapshot(IReadOnlyList<UsbTreeNodeViewModel> roots)
    {
        // FlattenTree turns the displayed hierarchy into one list; parent links survive through
        // ParentDeviceInstanceId.
        var nodes = new List<UsbTreeSnapshotNode>();
        FlattenTree(roots, nodes);

        return new UsbTreeSnapshot
        {
            SchemaVersion = "1.0",
            CapturedAt = DateTime.Now,
            HostName = Environment.MachineName,
            Nodes = nodes
        };
    }

    /// <summary>
    /// Captures a diagnostic snapshot from the already-built flat list of CM_NODEs.
    /// </summary>
    public UsbTreeSnapshot CaptureUsbTreeSnapshot(List<UsbTreeWalker.UsbTreeNode> flatNodes)
    {
        // Known IXTADOR/STMicroelectronics USB vendor IDs.
        ushort[] ixtadorVids = UsbTreeNodeViewModel.IxtadorVendorIds;

        // Maps each walker node one to one, in the walker's order. The vendor flag is computed
        // here from the view model's shared vendor id list, whereas the other overload copies the
        // view model's own flag.
        var nodes = flatNodes.Select(n => new UsbTreeSnapshotNode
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
            Nodes = nodes
        };
    }

    /// <summary>
    /// Loads a previously exported USB tree snapshot from a JSON file.
    /// </summary>
    public async Task<UsbTreeSnapshot?> LoadSnapshotAsync(
        string jsonPath,
        CancellationToken cancellationToken = default)
    {
        // Opening a missing file or reading malformed JSON throws to the caller; only a version
        // mismatch or a JSON null turns into a null result.
        await using var stream = new FileStream(jsonPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var result = await JsonSerializer.DeserializeAsync(
            stream,
            UsbTreeSnapshotJsonContext.Default.UsbTreeSnapshot,
            cancellationToken);

        // Any version other than exactly "1.0" is rejected, so a snapshot written with a different
        // SchemaVersion returns null rather than a partly understood object.
        if (result is not null && result.SchemaVersion != "1.0")
        {
            return null; // schema version mismatch
        }

        return result;
    }

    /// <summary>
    /// Returns null when no collector is registered, which later keeps live-devices.json out of the
    /// bundle.
    /// </summary>
    private async Task<SimOs.Core.Diagnostics.Models.LiveDeviceReport?> CaptureLiveDevicesAsync(CancellationToken cancellationToken)
    {
        if (liveDevices == null)
        {
            return null;
        }

        try
        {
            return await liveDevices.CaptureAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new SimOs.Core.Diagnostics.Models.LiveDeviceReport(System.DateTime.Now, Array.Empty<SimOs.Core.Diagnostics.Models.LiveDeviceRecord>())
            {
                CaptureFailure = ex.Message
            };
        }
    }

    /// <summary>
    /// Writes each collected report as its own text entry. A collection failure writes
    /// devices/error.txt with the exception message instead, and no per-device folders are written.
    /// </summary>
    private async Task WriteDeviceDiagnosticReportsAsync(ZipArchive archive, CancellationToken cancellationToken)
    {
        if (deviceReports == null)
        {
            return;
        }

        System.Collections.Generic.IReadOnlyList<SimOs.Core.Diagnostics.Devices.DeviceDiagnosticReport> reports;
        try
        {
            reports = await deviceReports.CollectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await WriteTextEntryAsync(archive, "devices/error.txt", ex.Message, cancellationToken);
            return;
        }

        // One folder per wheel, numbered so two wheels of the same name stay apart.
        for (int i = 0; i < reports.Count; i++)
        {
            // Characters that are invalid in file names become underscores, e.g. "Wheel: A" gives
            // "Wheel_ A".
            var name = string.Concat(reports[i].DeviceName.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The index is one-based, so the first two reports land in "devices/1-<name>/" and
            // "devices/2-<name>/".
            string prefix = "devices/" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + name + "/";
            await WriteTextEntryAsync(archive, prefix + "report.txt", reports[i].Text, cancellationToken);
        }
    }

    /// <summary>
    /// Writes the files built from the analog sample store and returns the summary lines from the
    /// same build for the bundle summary; without a store it writes nothing and returns no lines.
    /// </summary>
    private async Task<IReadOnlyList<string>> WriteAnalogSignalsAsync(
        ZipArchive archive, CancellationToken cancellationToken)
    {
        if (analogSamples is null)
        {
            return Array.Empty<string>();
        }

        var (files, summary) = SimOs.Core.Devices.Analog.AnalogSampleStore.BuildBundle(analogSamples.Entries);
        foreach (var file in files)
        {
            await WriteBytesEntryAsync(archive, file.EntryName, file.Content, cancellationToken);
        }

        return summary;
    }

    /// <summary>
    /// Writes each dump file returned by the collector and returns its summary lines. On failure it
    /// writes devices/eeprom-legacy-error.txt and returns a single "Not read: &lt;message&gt;"
    /// line, so the summary still shows the failure.
    /// </summary>
    private async Task<IReadOnlyList<string>> WriteLegacyEepromDumpsAsync(
        ZipArchive archive, CancellationToken cancellationToken)
    {
        if (legacyEepromDumps is null)
        {
            return Array.Empty<string>();
        }

        SimOs.Core.Devices.LegacySettings.LegacyEepromBundle bundle;
        try
        {
            bundle = await legacyEepromDumps.CollectAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await WriteTextEntryAsync(archive, "devices/eeprom-legacy-error.txt", ex.Message, cancellationToken);
            return ["Not read: " + ex.Message];
        }

        foreach (var file in bundle.Files)
        {
            await WriteBytesEntryAsync(archive, file.EntryName, file.Content, cancellationToken);
        }

        return bundle.Summary;
    }

    // Crash dumps come from the app's own dump folder and, when configured, from WER's dump folder.
    private IReadOnlyList<DiagnosticFileEntry> EnumerateCrashDumpsFromEveryFolder()
    {
        // The app's own dumps are listed first; any pattern-matched files from the second folder
        // with a path already listed, compared ignoring case, are not added again.
        var dumps = new List<DiagnosticFileEntry>(EnumerateFiles(_bundlePaths.CrashDumpDirectory, "crash-*.dmp"));
        var werSource = _bundlePaths.WerDumps;
        if (werSource is null)
        {
            return dumps;
        }

        var knownPaths = new HashSet<string>(dumps.Select(dump => dump.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var dump in EnumerateFiles(werSource.Directory, werSource.DumpSearchPattern))
        {
            if (knownPaths.Add(dump.Path))
            {
                dumps.Add(dump);
            }
        }

        return dumps;
    }

    /// <summary>
    /// Lists matching files recursively with their UTC write time and size, and turns a missing or
    /// empty directory into an empty list. Because the list is materialised before returning, an IO
    /// or access failure anywhere in the walk discards every file found, not just the one that
    /// failed.
    /// </summary>
    private static IReadOnlyList<DiagnosticFileEntry> EnumerateFiles(string directory, string searchPattern)
    {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return Array.Empty<DiagnosticFileEntry>();
        }

        try
        {
            return Directory.EnumerateFiles(directory, searchPattern, SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists)
                .Select(info => new DiagnosticFileEntry(info.FullName, info.LastWriteTimeUtc, info.Length))
                .ToArray();
        }
        catch (IOException)
        {
            // WER writes per-report subdirectories; one being removed mid-enumeration must not
            // take the diagnostics export with it.
            return Array.Empty<DiagnosticFileEntry>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<DiagnosticFileEntry>();
        }
    }

    /// <summary>
    /// WPF windows can only be rendered on the dispatcher thread, so a call from elsewhere is
    /// marshalled there; with no WPF application running it returns an empty result.
    /// </summary>
    internal async Task<WindowCaptureResult> CaptureOpenWindowsAsync(CancellationToken cancellationToken = default)
    {
        if (System.Windows.Application.Current is null)
        {
            return WindowCaptureResult.Empty;
        }

        if (System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            return CaptureOpenWindows(cancellationToken);
        }

        return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => CaptureOpenWindows(cancellationToken));
    }

    /// <summary>
    /// Renders every visible window to PNG and records one manifest entry per window, whether
    /// captured, skipped or failed. Cancellation is checked between windows, so a window already
    /// being rendered finishes first.
    /// </summary>
    private static WindowCaptureResult CaptureOpenWindows(CancellationToken cancellationToken)
    {
        // Checked again because this may run later on the dispatcher, after the caller's own
        // check.
        if (System.Windows.Application.Current is null)
        {
            return WindowCaptureResult.Empty;
        }

        var captures = new List<WindowCapture>();
        var manifestEntries = new List<WindowCaptureManifestEntry>();
        // Shared by every CreateWindowEntryName call in this capture, so entry names stay unique
        // within one bundle.
        var entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Window window in System.Windows.Application.Current.Windows)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string windowType = window.GetType().Name;
            string windowTitle = string.IsNullOrWhiteSpace(window.Title) ? windowType : window.Title;
            // Hidden, minimized or zero-sized windows are listed as "skipped" with no entry name.
            if (!window.IsVisible || window.WindowState == WindowState.Minimized || window.ActualWidth <= 0 || window.ActualHeight <= 0)
            {
                manifestEntries.Add(new WindowCaptureManifestEntry(
                    windowType,
                    windowTitle,
                    null,
                    "skipped",
                    "Window is hidden, minimized, or has no layout size."));
                continue;
            }

            try
            {
                string entryName = CreateWindowEntryName(window, entryNames);
                byte[] pngData = RenderWindow(window);
                captures.Add(new WindowCapture(entryName, pngData));
                manifestEntries.Add(new WindowCaptureManifestEntry(windowType, windowTitle, entryName, "captured", null));
            }
            catch (Exception ex)
            {
                // A render failure is kept in the manifest with its message rather than aborting
                // the remaining windows.
                manifestEntries.Add(new WindowCaptureManifestEntry(windowType, windowTitle, null, "failed", ex.Message));
            }
        }

        return new WindowCaptureResult(captures, new WindowCaptureManifest(DateTime.Now, manifestEntries));
    }

    /// <summary>
    /// Renders at device resolution: TransformToDevice holds the DPI scale, so an 800-unit-wide
    /// window at 125% gives a 1000-pixel bitmap at 120 DPI. Sizes are rounded up and kept at least
    /// 1 pixel, and a window with no presentation source renders at scale 1.
    /// </summary>
    private static byte[] RenderWindow(Window window)
    {
        PresentationSource? source = PresentationSource.FromVisual(window);
        double scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        double scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1;
        int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth * scaleX));
        int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight * scaleY));
        var bitmap = new RenderTargetBitmap(width, height, 96 * scaleX, 96 * scaleY, PixelFormats.Pbgra32);
        bitmap.Render(window);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Builds "windows/window-&lt;type&gt;-&lt;title&gt;.png" and, on a clash (ignoring case),
    /// appends -2, -3 and so on; two windows both titled "Main" give "...-Main.png" and
    /// "...-Main-2.png".
    /// </summary>
    private static string CreateWindowEntryName(Window window, HashSet<string> entryNames)
    {
        string type = SanitizeWindowName(window.GetType().Name);
        string title = SanitizeWindowName(string.IsNullOrWhiteSpace(window.Title) ? "untitled" : window.Title);
        string baseName = $"windows/window-{type}-{title}";
        string entryName = baseName + ".png";
        int suffix = 2;
        while (!entryNames.Add(entryName))
        {
            entryName = $"{baseName}-{suffix++}.png";
        }

        return entryName;
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_' and turns everything else, including spaces, into '_', so
    /// "My Window" becomes "My_Window". An empty input yields "untitled".
    /// </summary>
    private static string SanitizeWindowName(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            builder.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }

        return builder.Length == 0 ? "untitled" : builder.ToString();
    }

    // Top-level CSV files are always bundled; dated archive folders (yyyy-MM-dd) only
    // when they fall within the last <paramref name="days"/> days.
    internal static async Task<int> AddWheelChecksToArchiveAsync(
        ZipArchive archive,
        string sourceDirectory,
        DateOnly today,
        int days,
        CancellationToken cancellationToken)
    {
        // Returns the number of files copied; a missing source directory gives 0 without touching
        // the archive.
        if (string.IsNullOrEmpty(sourceDirectory) || !Directory.Exists(sourceDirectory))
        {
            return 0;
        }

        int copied = 0;
        foreach (var file in Directory.GetFiles(sourceDirectory, "*.csv", SearchOption.TopDirectoryOnly))
        {
            if (await AddFileToArchiveAsync(archive, file, "wheel-checks/" + Path.GetFileName(file), cancellationToken))
            {
                copied++;
            }
        }

        // With days 30 the oldest accepted folder is today minus 29 days, so 30 dates including
        // today qualify. Folder names that are not exact yyyy-MM-dd dates, or that lie after
        // today, are skipped.
        var oldest = today.AddDays(1 - days);
        foreach (var subDir in Directory.GetDirectories(sourceDirectory))
        {
            string folderName = Path.GetFileName(subDir);
            if (!DateOnly.TryParseExact(folderName, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ||
                day < oldest || day > today)
            {
                continue;
            }

            // Inside an accepted dated folder only JSON files are copied, searched recursively.
            copied += await AddDirectoryToArchiveAsync(archive, subDir, "wheel-checks/" + folderName, "*.json", cancellationToken);
        }

        return copied;
    }

    /// <summary>
    /// Copies every file matching the pattern under the directory, keeping its relative path below
    /// the prefix, and returns how many copies succeeded. Cancellation is checked before each file.
    /// </summary>
    internal static async Task<int> AddDirectoryToArchiveAsync(
        ZipArchive archive,
        string sourceDirectory,
        string archivePrefix,
        string searchPattern,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(sourceDirectory))
        {
            return 0;
        }

        int copied = 0;
        foreach (var file in Directory.GetFiles(sourceDirectory, searchPattern, SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Zip entry names use forward slashes, so "a\b.json" under prefix "devices" becomes
            // "devices/a/b.json".
            string relativePath = Path.GetRelativePath(sourceDirectory, file).Replace('\\', '/');
            string entryName = $"{archivePrefix}/{relativePath}";
            if (await AddFileToArchiveAsync(archive, file, entryName, cancellationToken))
            {
                copied++;
            }
        }

        return copied;
    }

    /// <summary>
    /// Driver-conflict name lists are read from SimOs.Shared.DriverConstants when the type is
    /// initialised.
    /// </summary>
    private static readonly IReadOnlyList<string> ConflictingServices = SimOs.Shared.DriverConstants.ConflictingServices;
    private static readonly IReadOnlyList<string> StmPatterns = SimOs.Shared.DriverConstants.StmPatterns;
    /// <summary>
    /// The current log and its one previous rotation are looked up by these exact names.
    /// </summary>
    private static readonly IReadOnlyList<string> InstallerLogFileNames = new[] { "setup.log", "setup.previous.log" };
    private static readonly IReadOnlyList<string> FatalErrorLogFileNames = new[] { "fatal-errors.log", "fatal-errors.previous.log" };

    /// <summary>
    /// Copies only the named files that exist and copy successfully, placed flat under the archive
    /// folder, and returns their names in list order; a null or empty directory returns an empty
    /// list.
    /// </summary>
    private static async Task<IReadOnlyList<string>> AddNamedFilesToArchiveAsync(
        ZipArchive archive,
        string? directory,
        IReadOnlyList<string> fileNames,
        string archiveFolder,
        CancellationToken cancellationToken)
    {
        var copied = new List<string>();
        if (string.IsNullOrEmpty(directory))
        {
            return copied;
        }

        foreach (string fileName in fileNames)
        {
            string path = Path.Combine(directory, fileName);
            if (!File.Exists(path) || !await AddFileToArchiveAsync(archive, path, $"{archiveFolder}/{fileName}", cancellationToken))
            {
                continue;
            }

            copied.Add(fileName);
        }

        return copied;
    }

    /// <summary>
    /// Copies a source file into the archive, opening it so that other processes can keep
    /// reading, writing, or deleting it.
    /// </summary>
    internal static async Task<bool> AddFileToArchiveAsync(
        ZipArchive archive,
        string filePath,
        string entryName,
        CancellationToken cancellationToken)
    {
        try
        {
            // The share flags let the file be read while the logger or another process still has
            // it open for writing.
            await using var stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            await using var entryStream = entry.Open();
            await stream.CopyToAsync(entryStream, cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Flattens the tree (skipping placeholder nodes) into a flat snapshot list.
    /// </summary>
    private static void FlattenTree(
        IEnumerable<UsbTreeNodeViewModel> nodes,
        List<UsbTreeSnapshotNode> result)
    {
        foreach (var node in nodes)
        {
            if (node.IsPortPlaceholder)
            {
                continue;
            }

            result.Add(new UsbTreeSnapshotNode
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
            });

            if (node.Children.Count > 0)
            {
                FlattenTree(node.Children, result);
            }
        }
    }

    /// <summary>
    /// Uses the snapshot's own source-generated JSON context, the same one LoadSnapshotAsync reads
    /// with.
    /// </summary>
    private static async Task WriteSnapshotJsonEntryAsync(
        ZipArchive archive,
        string entryName,
        UsbTreeSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        await JsonSerializer.SerializeAsync(entryStream, snapshot, UsbTreeSnapshotJsonContext.Default.UsbTreeSnapshot, cancellationToken);
    }

    /// <summary>
    /// Serialises through DiagnosticsBundleJsonContext with the runtime type T, so every T passed
    /// here needs type metadata in that context or serialisation fails.
    /// </summary>
    private static async Task WriteJsonEntryAsync<T>(
        ZipArchive archive,
        string entryName,
        T data,
        CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        await JsonSerializer.SerializeAsync(entryStream, data!, typeof(T), DiagnosticsBundleJsonContext.Default, cancellationToken);
    }

    /// <summary>
    /// Text is stored as UTF-8 without a byte-order mark.
    /// </summary>
    private static async Task WriteTextEntryAsync(
        ZipArchive archive,
        string entryName,
        string text,
        CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        await entryStream.WriteAsync(bytes, cancellationToken);
    }

    private static async Task WriteBytesEntryAsync(
        ZipArchive archive,
        string entryName,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        await entryStream.WriteAsync(bytes, cancellationToken);
    }

    /// <summary>
    /// Creates the bundle and returns its path. Each step appends entries to one zip, and the
    /// central directory is written when the archive is disposed at the end of this method, so the
    /// file is complete only once the task finishes. Steps run one after another on the caller's
    /// context.
    /// </summary>
    public async Task<string> ExportDiagnosticBundleAsync(
        IReadOnlyList<UsbTreeNodeViewModel>? usbRoots = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The external log exporter's decision is made first, before any bundle file is created;
        // its status is used in step 7.
        SimHubLogsStatus? simHubLogsStatus = simHubLogs is not null
            ? await simHubLogs.DecideAsync(cancellationToken)
            : null;

        Directory.CreateDirectory(_bundlePaths.BundleDirectory);

        // Second-resolution local timestamp; two exports within the same second target the same
        // path and the later one overwrites the earlier through FileMode.Create.
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        string bundlePath = System.IO.Path.Combine(_bundlePaths.BundleDirectory, $"diagnostics_{timestamp}.zip");

        using var fileStream = new FileStream(bundlePath, FileMode.Create);
        using var archive = new ZipArchive(fileStream, ZipArchiveMode.Create);

        // 1. System info
        progress?.Report("Collecting system info...");
        var systemInfo = CollectSystemInfo();
        await WriteJsonEntryAsync(archive, "system-info.json", systemInfo, cancellationToken);

        // 2. Driver conflicts
        progress?.Report("Scanning drivers...");
        var driverConflicts = ScanDriverConflicts();
        await WriteJsonEntryAsync(archive, "driver-conflicts.json", driverConflicts, cancellationToken);

        // 3. Component status
        progress?.Report("Checking component status...");
        // Only this step catches everything, so a failing installation check leaves
        // component-status.json out of the bundle rather than ending the export.
        try
        {
            var componentStatus = await GetComponentStatusAsync(cancellationToken);
            await WriteJsonEntryAsync(archive, "component-status.json", componentStatus, cancellationToken);
        }
        catch { /* ignore component check failures in bundle */ }

        // 4. USB tree - capture live snapshot
        progress?.Report("Capturing USB tree...");
        UsbTreeSnapshot usbSnapshot;
        // A non-empty displayed tree is preferred; otherwise the tree is walked on the thread pool
        // and captured from the flat node list.
        if (usbRoots is { Count: > 0 })
        {
            usbSnapshot = CaptureUsbTreeSnapshot(usbRoots);
        }
        else
        {
            var flatNodes = await Task.Run(() => UsbTreeWalker.GetFullUsbTree(), cancellationToken);
            usbSnapshot = CaptureUsbTreeSnapshot(flatNodes);
        }
        await WriteSnapshotJsonEntryAsync(archive, "usb-tree.json", usbSnapshot, cancellationToken);

        // The same snapshot is written twice, as JSON for reloading and as readable text.
        await WriteTextEntryAsync(
            archive,
            "usb-tree.txt",
            UsbTreeTextExporter.Export(usbSnapshot),
            cancellationToken);

        // 5. Open app windows as PNG
        progress?.Report("Capturing app windows...");
        // Window screenshots go in before the manifest, which lists skipped and failed windows as
        // well as captured ones.
        WindowCaptureResult windowCaptures = await CaptureOpenWindowsAsync(cancellationToken);
        foreach (WindowCapture capture in windowCaptures.Captures)
        {
            await WriteBytesEntryAsync(archive, capture.EntryName, capture.PngData, cancellationToken);
        }
        await WriteJsonEntryAsync(archive, "windows/manifest.json", windowCaptures.Manifest, cancellationToken);

        // 6. Main log
        progress?.Report("Collecting logs...");
        string? logPath = logWriter.LogFileLocation;
        // Records whether the main log file existed; the entry is always named "logs/IXTADOR
        // simOS.log" whatever the source file's name.
        bool copiedMainLog = logPath is not null && File.Exists(logPath);
        if (copiedMainLog)
        {
            await AddFileToArchiveAsync(archive, logPath!, "logs/IXTADOR simOS.log", cancellationToken);
        }
        // The fatal-error logs are looked up next to the main log; with no log path
        // GetDirectoryName gives null and nothing is copied.
        IReadOnlyList<string> copiedFatalLogs = await AddNamedFilesToArchiveAsync(
            archive,
            Path.GetDirectoryName(logPath),
            FatalErrorLogFileNames,
            "logs",
            cancellationToken);

        // The retention policy decides which archived logs go into the bundle.
        DiagnosticSelection includedArchiveLogs = DiagnosticRetentionPolicy.SelectArchivedLogsForBundle(
            EnumerateFiles(logWriter.ArchiveDirectory, "*.log"),
            _timeProvider.GetUtcNow());
        // Archived logs are flattened into logs/archive by file name, whatever subfolder they came
        // from.
        foreach (DiagnosticFileEntry archiveLog in includedArchiveLogs.Included)
        {
            string entryName = "logs/archive/" + Path.GetFileName(archiveLog.Path);
            await AddFileToArchiveAsync(archive, archiveLog.Path, entryName, cancellationToken);
        }

        IReadOnlyList<string> copiedInstallerLogs = await AddNamedFilesToArchiveAsync(
            archive,
            _bundlePaths.InstallerLogDirectory,
            InstallerLogFileNames,
            "installer",
            cancellationToken);

        // 7. SimHub logs
        SimHubLogsReport? simHubReport = null;
        // A status of Included has the exporter write its files into this archive; any other
        // status still yields a report, with empty selections, so the summary shows why nothing
        // was collected.
        if (simHubLogs is not null && simHubLogsStatus is { } statusForBundle)
        {
            progress?.Report("Collecting SimHub logs...");
            simHubReport = statusForBundle == SimHubLogsStatus.Included
                ? await simHubLogs.CollectAsync(archive, _timeProvider.GetUtcNow(), cancellationToken)
                : new SimHubLogsReport(statusForBundle,
                    new DiagnosticSelection(Array.Empty<DiagnosticFileEntry>(), Array.Empty<DiagnosticFileEntry>()),
                    Array.Empty<string>(), false);
        }

        // 8. Helper log
        progress?.Report("Collecting helper log...");
        int copiedHelperLogs = await AddDirectoryToArchiveAsync(
            archive,
            _bundlePaths.HelperLogDirectory,
            "logs/helper",
            "*.log",
            cancellationToken);

        // 9. Device profiles and live devices
        progress?.Report("Collecting devices...");
        int copiedDeviceProfiles = await AddDirectoryToArchiveAsync(
            archive,
            _bundlePaths.DevicesDirectory,
            "devices",
            "*.json",
            cancellationToken);

        // A null result means no live-device collector is registered; a failed capture still
        // returns a report carrying the failure text.
        SimOs.Core.Diagnostics.Models.LiveDeviceReport? liveDeviceReport =
            await CaptureLiveDevicesAsync(cancellationToken);
        if (liveDeviceReport is not null)
        {
            await WriteJsonEntryAsync(
                archive,
                "devices/live-devices.json",
                liveDeviceReport,
                cancellationToken);
        }

        // 10. Wheel diagnostic reports
        progress?.Report("Collecting wheel diagnostics...");
        await WriteDeviceDiagnosticReportsAsync(archive, cancellationToken);

        progress?.Report("Reading legacy settings areas...");
        IReadOnlyList<string> legacyEepromSummary =
            await WriteLegacyEepromDumpsAsync(archive, cancellationToken);

        IReadOnlyList<string> analogSignalSummary =
            await WriteAnalogSignalsAsync(archive, cancellationToken);

        // 11. Configuration and LED profiles
        progress?.Report("Collecting configuration...");
        const string configurationEntryName = "configuration/userConfiguration.json";
        bool copiedConfiguration = false;
        string? configurationError = null;
        // Three outcomes feed the summary: copied, present but unreadable, or not found. A
        // directory at the configuration path counts as unreadable rather than missing.
        if (File.Exists(_bundlePaths.ConfigurationFilePath))
        {
            copiedConfiguration = await AddFileToArchiveAsync(
                archive,
                _bundlePaths.ConfigurationFilePath,
                configurationEntryName,
                cancellationToken);
            if (!copiedConfiguration)
            {
                configurationError = "The configuration file could not be read.";
            }
        }
        else
        {
            configurationError = Directory.Exists(_bundlePaths.ConfigurationFilePath)
                ? "The configuration file could not be read."
                : "The configuration file was not found.";
        }

        progress?.Report("Collecting LED profiles...");
        int copiedLedProfiles = await AddDirectoryToArchiveAsync(
            archive,
            _bundlePaths.ProfilesDirectory,
            "profiles",
            "*.json",
            cancellationToken);

        // 12. Wheel check history (exporter CSVs and recent dated archive runs)
        progress?.Report("Collecting wheel checks...");
        await AddWheelChecksToArchiveAsync(
            archive,
            _bundlePaths.WheelChecksDirectory,
            DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime),
            WheelCheckBundleDays,
            cancellationToken);

        // 13. Crash dumps
        progress?.Report("Collecting crash dumps...");
        // The retention policy picks which found dumps go in; each is stored under crash-dumps/ by
        // file name alone.
        var crashDumps = DiagnosticRetentionPolicy.SelectCrashDumpsForBundle(EnumerateCrashDumpsFromEveryFolder());
        foreach (DiagnosticFileEntry crashDump in crashDumps.Included)
        {
            await AddFileToArchiveAsync(
                archive, crashDump.Path, "crash-dumps/" + Path.GetFileName(crashDump.Path), cancellationToken);
        }

        // 14. Bundle summary
        progress?.Report("Writing summary...");
        // Gathers every step's counts and flags for the summary. Skipped or failed windows are
        // derived as manifest entries minus captures, e.g. 3 windows with 2 captured gives 1.
        var inventory = new BundleInventory(
            DateTime.Now,
            systemInfo.AppVersion,
            _bundlePaths.CrashDumpDirectory,
            copiedMainLog,
            includedArchiveLogs,
            crashDumps,
            copiedHelperLogs,
            copiedDeviceProfiles,
            copiedConfiguration,
            configurationError,
            copiedLedProfiles,
            windowCaptures.Captures.Count,
            windowCaptures.Manifest.Windows.Count - windowCaptures.Captures.Count,
            usbSnapshot.Nodes.Count,
            liveDeviceReport,
            runLifetime?.PreviousRun,
            _bundlePaths.WerDumps?.Directory,
            copiedInstallerLogs,
            copiedFatalLogs,
            SimOs.Core.CrashHandling.FatalErrorLog.PreviousRunOutput,
            legacyEepromSummary,
            analogSignalSummary,
            PreReleaseBuild.Describe(systemInfo.AppVersion),
            simHubReport);
        // Written last so it can describe everything the bundle contains.
        await WriteTextEntryAsync(archive, "bundle-summary.txt", BundleSummaryWriter.Write(inventory), cancellationToken);

        progress?.Report("Bundle created.");
        return bundlePath;
    }
}
