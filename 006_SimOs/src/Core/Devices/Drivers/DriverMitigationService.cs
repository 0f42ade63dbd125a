using System.Collections.Concurrent;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Microsoft.Extensions.Logging;
using SimOs.Core.Display;
using SimOs.Core.Logging;
using SimOs.Services;
using SimOs.Shared;

namespace SimOs.Core.Devices.Drivers;

/// <summary>
/// Detects and resolves driver conflicts on the DFU bootloader device by reinstalling the
/// STM32 bootloader (WinUSB) driver through an elevated helper process.
/// </summary>
/// <remarks>
/// The IXTADOR DFU device (VID_0483, PID_df11) is expected to be bound to WinUSB. When another
/// driver service owns it instead, firmware operations fail.
///
/// Mitigation strategy:
/// 1. Enumerate devices to find which service is bound to the DFU device.
/// 2. Locate the bundled STM32 bootloader INF, falling back to the Windows DriverStore.
/// 3. Ask the elevated helper to update the device's driver from that INF.
///
/// Conflicting driver services can also be suspended around a driver swap and are restored
/// once the last suspension is released.
/// </remarks>
[ServiceRegistration(Lifetime.Singleton, true)]
public sealed class DriverMitigationService : IDriverMitigationService, IDisposable
{
    private const string StmBootloaderInfName = "stm32bootloader.inf";

    /// <summary>
    /// Relative path from application directory to bundled INF (deployed alongside executable).
    /// </summary>
    private const string BundledInfRelativePath = @"drivers\dfu\STM32Bootloader.inf";

    /// <summary>
    /// Path to the Windows driver store containing system driver files.
    /// Used as fallback if bundled INF is unavailable.
    /// </summary>
    private const string DriverStoreDirectory = @"C:\Windows\System32\DriverStore\FileRepository";

    /// <summary>
    /// Mitigations permitted before the service reports the conflict as needing manual resolution.
    /// A successful install is expected to hold, so a second success already implies the device
    /// is being reclaimed, and repeating mitigation cannot change that.
    /// </summary>
    private const int MaxSuccessfulMitigations = 2;

    /// <summary>
    /// Error code reported with a <see cref="DriverMitigationResult.Failed"/> result when a
    /// mitigation succeeded yet the device lost the mitigated driver again.
    /// </summary>
    private const int DriverReclaimedErrorCode = 3;

    private readonly ILogger<DriverMitigationService> _logger;
    private readonly HelperProcessClient _helperClient;
    private readonly Func<List<RawCmNode>> _enumerateDeviceNodes;
    private readonly Func<string, Task<DriverMitigationResult>> _applyDriver;
    private readonly Func<HelperCommand, CancellationToken, Task<HelperResult>> _executeHelperCommand;
    private readonly Func<bool> _hasInterruptedSuspension;
    private readonly SemaphoreSlim _suspensionLock = new(1, 1);
    /// <summary>
    /// Serializes the suspension depth and the stop/restore calls, so the first suspend stops
    /// services and the last release restores them, with no overlapping pass.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<DriverMitigationResult>>> _mitigationsInFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, MitigationHistory> _mitigationHistory = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of suspensions not yet released; read and changed only while _suspensionLock is held.
    /// </summary>
    private int _suspensionDepth;
    /// <summary>
    /// Whether the outermost suspension actually stopped a running service; every nested suspension
    /// reports this same value.
    /// </summary>
    private bool _anyServiceStopped;

    public DriverMitigationService(
        ILogger<DriverMitigationService> logger,
        HelperProcessClient helperClient)
        : this(logger, helperClient, CmTreeEnumerator.EnumerateAll)
    {
    }

    internal DriverMitigationService(
        ILogger<DriverMitigationService> logger,
        HelperProcessClient helperClient,
        Func<List<RawCmNode>> enumerateDeviceNodes,
        Func<string, Task<DriverMitigationResult>>? applyDriver = null,
        Func<HelperCommand, CancellationToken, Task<HelperResult>>? executeHelperCommand = null,
        Func<bool>? hasInterruptedSuspension = null)
    {
        _logger = logger;
        _helperClient = helperClient;
        _enumerateDeviceNodes = enumerateDeviceNodes;
        // The overloads with defaults keep the public constructor on the real helper, device
        // enumeration and journal check, while tests can pass their own.
        _applyDriver = applyDriver ?? ApplyDriverAsync;
        _executeHelperCommand = executeHelperCommand ?? ExecuteHelperCommandAsync;
        _hasInterruptedSuspension = hasInterruptedSuspension ?? JournalExists;
    }

    /// <summary>
    /// Indicates whether the current process is running with administrator privileges,
    /// which are required to perform driver uninstall/reinstall operations.
    /// </summary>
    public bool IsRunningAsAdmin
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <inheritdoc/>
    public bool HasInterruptedSuspension => _hasInterruptedSuspension();

    /// <inheritdoc/>
    public async Task<IDriverServiceSuspension> SuspendConflictingServicesAsync(CancellationToken cancellationToken = default)
    {
        // The stop runs inside the lock, so a second suspender waits until the services are
        // actually stopped before it gets its handle.
        await _suspensionLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Only the outermost suspension stops services; nested ones just add to the depth. If
            // the stop throws, the depth is left unchanged, so no handle is returned that would
            // need releasing.
            if (_suspensionDepth == 0)
            {
                bool wasStopped;
                try
                {
                    wasStopped = await StopConflictingServicesAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Services stopped before the throw are restored, since no handle will release them.
                    await RestoreConflictingServicesAsync().ConfigureAwait(false);
                    throw;
                }

                _anyServiceStopped = wasStopped;
            }

            _suspensionDepth++;
            return new ServiceSuspension(this, _anyServiceStopped);
        }
        finally
        {
            _suspensionLock.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<int> RecoverInterruptedSuspensionAsync(CancellationToken cancellationToken = default)
    {
        if (!HasInterruptedSuspension)
        {
            return 0;
        }

        _logger.LogWarning("An interrupted run left conflicting driver services stopped. Asking the helper to restore them");

        // The helper reports how many services it restored in Message; a message that is not an
        // integer counts as zero restored.
        var result = await _executeHelperCommand(new ServiceRecoverCommand(), cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            _logger.LogError(
                "Could not restore conflicting driver services left stopped by an interrupted run: {Message}", result.Message);
            return 0;
        }

        // Parsed with the invariant culture, because the count is machine text rather than
        // user-facing.
        var restored = int.TryParse(result.Message, System.Globalization.CultureInfo.InvariantCulture, out var count) ? count : 0;
        _logger.LogInformation(
            "Restored {Count} conflicting driver service(s) left stopped by an interrupted run", restored);

        return restored;
    }

    /// <summary>
    /// Detects a driver conflict for the IXTADOR DFU device by enumerating the device tree
    /// and checking which driver service is bound to it.
    /// </summary>
    public Task<DriverConflictInfo?> DetectConflictAsync(string hardwareId)
    {
        _logger.LogDebug("Checking for driver conflict on hardware ID: {HardwareId}", hardwareId);

        try
        {
            var nodes = _enumerateDeviceNodes();

            // IXTADOR DFU device: VID=0x0483, PID=0xDF11 (decimal 1155, 57105)
            const ushort ixtadorVid = 0x0483;
            const ushort ixtadorPid = 0xDF11;

            // Only the first node matching VID/PID decides the result; any other matching nodes
            // are never examined.
            foreach (var node in nodes)
            {
                if (node.VendorId == ixtadorVid && node.ProductId == ixtadorPid)
                {
                    var boundService = node.ServiceName;

                    // A device with no bound service is not a conflict, so nothing is recorded in
                    // its history.
                    if (string.IsNullOrEmpty(boundService))
                    {
                        _logger.LogDebug("DFU device {DeviceId} has no service bound. No conflict", node.DeviceInstanceId);
                        return Task.FromResult<DriverConflictInfo?>(null);
                    }

                    const string wantedService = "WinUSB";
                    if (string.Equals(boundService, wantedService, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogDebug("DFU device {DeviceId} has correct driver service: {Service}", node.DeviceInstanceId, boundService);
                        return Task.FromResult<DriverConflictInfo?>(null);
                    }

                    _logger.LogWarning(
                        "DFU device {DeviceId} has conflicting driver service '{CurrentService}' instead of expected '{ExpectedService}'",
                        node.DeviceInstanceId, boundService, wantedService);

                    // Remembers the service that holds the device, so a later refusal message can
                    // name it.
                    HistoryFor(hardwareId).RecordConflict(boundService);

                    var conflictInfo = new DriverConflictInfo(
                        HardwareId: hardwareId,
                        CurrentDriverProvider: boundService,
                        ExpectedDriverProvider: "STMicroelectronics (WinUSB)"
                    );

                    return Task.FromResult<DriverConflictInfo?>(conflictInfo);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to query device tree for driver conflict detection");
        }

        _logger.LogDebug("No DFU device found in device tree for hardware ID: {HardwareId}", hardwareId);
        return Task.FromResult<DriverConflictInfo?>(null);
    }

    /// <summary>
    /// Resolves a driver conflict by elevating a helper process and reinstalling the
    /// correct driver for the conflicting device.
    /// </summary>
    /// <remarks>
    /// Concurrent calls for the same device share one mitigation instead of each spawning their
    /// own elevated helper, and a device the mitigation cannot hold stops being mitigated rather
    /// than turning every attempt to use it into another driver reinstall.
    /// </remarks>
    public Task<DriverMitigationResult> ResolveConflictAsync(string hardwareId)
    {
        // Lazy with ExecutionAndPublication makes sure that only one RunMitigationAsync starts per
        // hardware ID, even when GetOrAdd races and builds several Lazy wrappers. Concurrent
        // callers all await the same task.
        return _mitigationsInFlight.GetOrAdd(hardwareId, id => new Lazy<Task<DriverMitigationResult>>(
            () => RunMitigationAsync(id), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <inheritdoc/>
    public void ResetMitigationHistory(string hardwareId)
    {
        // Resets the success count, so a device that was refused can be mitigated again, for
        // example after the user removes the conflicting software.
        if (_mitigationHistory.TryRemove(hardwareId, out _))
        {
            _logger.LogDebug("Cleared driver mitigation history for {HardwareId}", hardwareId);
        }
    }

    /// <summary>
    /// Releases the suspension gate.
    /// </summary>
    public void Dispose()
    {
        _suspensionLock.Dispose();
    }

    /// <summary>
    /// Finds the DriverStore folder containing a specific INF file by scanning the repository.
    /// </summary>
    public string? FindInfInDriverStore(string infFileName)
    {
        if (!Directory.Exists(DriverStoreDirectory))
        {
            _logger.LogWarning("DriverStore directory not found: {Directory}", DriverStoreDirectory);
            return null;
        }

        try
        {
            var folders = Directory.GetDirectories(DriverStoreDirectory);

            // Returns the first folder that contains the INF in enumeration order; when several
            // package versions are present, which one wins is not defined.
            foreach (var folder in folders)
            {
                var infPath = Path.Combine(folder, infFileName);

                if (File.Exists(infPath))
                {
                    return infPath;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching DriverStore for {InfFileName}", infFileName);
        }

        return null;
    }

    /// <summary>
    /// Explains a reclaim that the recorded mitigation history already forbids repeating,
    /// naming what is doing the reclaiming once the conflict has been observed at least once.
    /// </summary>
    private static string DescribeReclaim(string hardwareId, int successCount, string? conflictingService)
    {
        var identified = string.IsNullOrEmpty(conflictingService)
            ? "another driver service"
            : $"the '{conflictingService}' driver service";

        return $"Driver mitigation for {hardwareId} succeeded {successCount} times and {identified} " +
               "reclaimed the device each time. Stop or uninstall the software that provides that driver, then reconnect the device.";
    }

    /// <summary>
    /// Whether a prior run left the services stopped, informing startup recovery.
    /// </summary>
    private static bool JournalExists()
    {
        try
        {
            return File.Exists(DriverConstants.ServiceSuspensionJournalPath);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private Task<HelperResult> ExecuteHelperCommandAsync(HelperCommand command, CancellationToken cancellationToken)
    {
        return _helperClient.ExecuteAsync(command, progress: null, cancellationToken);
    }

    /// <summary>
    /// Stops the conflicting driver services through the elevated helper. Returns whether any
    /// service was running before it was stopped.
    /// </summary>
    private async Task<bool> StopConflictingServicesAsync(CancellationToken cancellationToken)
    {
        var anyStopped = false;

        foreach (var serviceName in DriverConstants.ConflictingServices)
        {
            var command = new ServiceSuspendCommand { ServiceName = serviceName };

            // Each service is attempted independently. A failure on one does not abort the rest.
            var result = await _executeHelperCommand(command, cancellationToken).ConfigureAwait(false);

            if (!result.Success)
            {
                _logger.LogWarning(
                    "Could not stop conflicting service {Service}: {Message}", serviceName, result.Message);
                continue;
            }

            // The helper reports the service's prior state in Message. Only "Running" means this
            // call stopped it.
            var stopped = string.Equals(result.Message, "Running", StringComparison.OrdinalIgnoreCase);
            anyStopped |= stopped;

            _logger.LogInformation(
                "Conflicting service {Service} was {PriorState} before the driver swap and is now {CurrentState}",
                serviceName, result.Message, stopped ? "Stopped" : result.Message);
        }

        return anyStopped;
    }

    /// <summary>
    /// Restores every conflicting service to the state recorded before it was suspended.
    /// Called when the last suspension is released.
    /// </summary>
    private async Task RestoreConflictingServicesAsync()
    {
        foreach (var serviceName in DriverConstants.ConflictingServices)
        {
            var command = new ServiceRestoreCommand { ServiceName = serviceName };

            // Uses no cancellation token, so a restore is never abandoned halfway and services are
            // not left stopped.
            var result = await _executeHelperCommand(command, CancellationToken.None).ConfigureAwait(false);

            if (!result.Success)
            {
                _logger.LogError(
                    "Could not restore conflicting service {Service}: {Message}", serviceName, result.Message);
                continue;
            }

            _logger.LogInformation(
                "Conflicting service {Service} restored to {State} after the driver swap",
                serviceName, result.Message);
        }
    }

    /// <summary>
    /// Releases one suspension. The final release restores the conflicting services.
    /// </summary>
    private async Task ReleaseSuspensionAsync()
    {
        await _suspensionLock.WaitAsync().ConfigureAwait(false);

        try
        {
            // Also covers a release that arrives after a suspend whose stop threw, since that
            // suspend never raised the depth.
            if (_suspensionDepth == 0)
            {
                // Released without a matching suspend. Releasing twice is a no-op.
                return;
            }

            _suspensionDepth--;

            if (_suspensionDepth > 0)
            {
                return;
            }

            // Cleared before restoring, so a suspension taken after this release starts from a
            // fresh stop.
            _anyServiceStopped = false;

            await RestoreConflictingServicesAsync().ConfigureAwait(false);
        }
        finally
        {
            _suspensionLock.Release();
        }
    }

    /// <summary>
    /// Runs one mitigation and retires it from the in-flight set, refusing outright once this
    /// device has already been mitigated as far as ever reaching a resolution.
    /// </summary>
    private async Task<DriverMitigationResult> RunMitigationAsync(string hardwareId)
    {
        try
        {
            var history = HistoryFor(hardwareId);

            // With a maximum of 2, the first two successes go through and the third call is
            // refused with error code 3 and no helper run.
            if (history.SuccessCount >= MaxSuccessfulMitigations)
            {
                // The driver install is the last thing this service can do and it already
                // reported success. Repeating it cannot change the outcome, it only rebinds the
                // device again. Hand the conflicting software to the caller instead.
                var failure = DescribeReclaim(hardwareId, history.SuccessCount, history.ConflictingService);

                _logger.LogError("{Message}", failure);

                return DriverMitigationResult.Failed(failure, DriverReclaimedErrorCode);
            }

            _logger.LogInformation("Attempting to resolve driver conflict for: {HardwareId}", hardwareId);

            var result = await _applyDriver(hardwareId).ConfigureAwait(false);

            if (result.Success)
            {
                // Only successes are counted. Failed attempts, such as declined elevation, can be
                // retried without limit.
                history.RecordSuccess();
            }

            return result;
        }
        finally
        {
            // Retires the in-flight entry on every path, so the next call after this one completes
            // starts a fresh mitigation instead of reusing the finished task.
            _mitigationsInFlight.TryRemove(hardwareId, out _);
        }
    }

    /// <summary>
    /// The mitigation history for one device, created if this is its first recorded event.
    /// </summary>
    private MitigationHistory HistoryFor(string hardwareId)
    {
        return _mitigationHistory.GetOrAdd(hardwareId, _ => new MitigationHistory());
    }

    /// <summary>
    /// Installs the STM32 bootloader driver for the device through the elevated helper,
    /// using the bundled INF or, failing that, one from the DriverStore.
    /// </summary>
    private async Task<DriverMitigationResult> ApplyDriverAsync(string hardwareId)
    {
        var infPath = FindBundledInf();

        if (infPath == null)
        {
            _logger.LogWarning("Bundled INF not found, falling back to DriverStore search for {InfName}", StmBootloaderInfName);
            infPath = FindInfInDriverStore(StmBootloaderInfName);
        }

        if (infPath == null)
        {
            _logger.LogWarning("Could not find {InfName} in the DriverStore", StmBootloaderInfName);
            return DriverMitigationResult.Failed("Driver package not found. Please ensure SimOS drivers are installed.", 2);
        }

        _logger.LogDebug("Using INF at: {InfPath}", infPath);

        try
        {
            var command = new DriverUpdateCommand { HardwareId = hardwareId, InfPath = infPath };

            // Uses no cancellation token, so a driver install is never abandoned mid-way.
            var result = await _helperClient.ExecuteAsync(command, progress: null, CancellationToken.None).ConfigureAwait(false);

            if (result.Success)
            {
                _logger.LogInformation("Driver updated successfully, reboot required: {Reboot}", result.RebootRequired);
                return DriverMitigationResult.Succeeded(result.RebootRequired);
            }

            _logger.LogError("Driver update failed: {ErrorCode} - {Message}", result.ErrorCode, result.Message);
            return DriverMitigationResult.Failed(result.Message ?? "Unknown error", result.ErrorCode);
        }
        catch (HelperElevationDeclinedException)
        {
            _logger.LogWarning("User declined UAC elevation prompt");
            // This ErrorCode identifies a declined elevation prompt, so callers can tell it apart
            // from other failures.
            return DriverMitigationResult.Failed("Administrator permission was denied", 1223);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to run driver helper process");
            // A code of -1 marks an unexpected exception, as opposed to a failure the helper
            // itself reported.
            return DriverMitigationResult.Failed(ex.Message, -1);
        }
    }

    /// <summary>
    /// Locates the INF deployed alongside the executable, or null when it is missing.
    /// </summary>
    private string? FindBundledInf()
    {
        var appDirectory = Path.GetDirectoryName(Environment.ProcessPath);

        if (appDirectory == null)
        {
            return null;
        }

        // GetFullPath normalizes the combined path before the existence check, and the normalized
        // form is what gets logged.
        var infPath = Path.GetFullPath(Path.Combine(appDirectory, BundledInfRelativePath));

        if (File.Exists(infPath))
        {
            _logger.LogDebug("Found bundled INF at: {InfPath}", infPath);
            return infPath;
        }

        _logger.LogDebug("Bundled INF not found at expected path: {InfPath}", infPath);
        return null;
    }

    /// <summary>
    /// The driver providers whose services are treated as conflicting with the DFU device.
    /// </summary>
    private static readonly HashSet<string> ConflictingDriverProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Thrustmaster",
        "Fanatec",
        "Logitech",
    };

    /// <summary>
    /// A suspension of the conflicting driver services, held by one consumer.
    /// </summary>
    /// <remarks>
    /// The final release restores the conflicting services.
    /// </remarks>
    private sealed class ServiceSuspension : IDriverServiceSuspension
    {
        private readonly DriverMitigationService _owner;
        private int _released;

        public ServiceSuspension(DriverMitigationService owner, bool anyServiceStopped)
        {
            _owner = owner;
            AnyServiceStopped = anyServiceStopped;
        }

        public bool AnyServiceStopped { get; }

        public async ValueTask DisposeAsync()
        {
            // Released exactly once even if the consumer disposes twice (for example an
            // `await using` alongside an explicit dispose), so the depth never double-counts.
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }

            await _owner.ReleaseSuspensionAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// What has already been done for one device, so the next attempt can stop early.
    /// </summary>
    /// <remarks>
    /// Reads and writes run on overlapping mitigations. The count is the only value compared and
    /// the service name is display-only, so neither needs a lock.
    /// </remarks>
    private sealed class MitigationHistory
    {
        /// <summary>
        /// Only ever incremented, through Interlocked; it is cleared only by removing the whole
        /// history entry.
        /// </summary>
        private int _successCount;
        private string? _conflictingService;

        /// <summary>
        /// How many mitigations have reported success against this device.
        /// </summary>
        public int SuccessCount => Volatile.Read(ref _successCount);

        /// <summary>
        /// The last service observed bound to this device, when one has ever been seen.
        /// </summary>
        public string? ConflictingService => Volatile.Read(ref _conflictingService);

        /// <summary>
        /// Records the service now bound to the device instead of WinUSB.
        /// </summary>
        public void RecordConflict(string serviceName)
        {
            Volatile.Write(ref _conflictingService, serviceName);
        }

        /// <summary>
        /// Records that mitigation reported success against this device.
        /// </summary>
        public void RecordSuccess()
        {
            Interlocked.Increment(ref _successCount);
        }
    }
}
