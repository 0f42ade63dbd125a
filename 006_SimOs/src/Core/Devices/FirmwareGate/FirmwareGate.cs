using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SimOs.Core.Devices.Core;
using SimOs.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.FirmwareGate;

/// <summary>
/// Evaluates SimOS Mode eligibility against the installed release type, the connected
/// firmware version, and <see cref="AppConfiguration.FirmwareGateDevBypass"/>, and raises
/// <see cref="StatusChanged"/> whenever the firmware version or the bypass setting changes, or when
/// a pending firmware read outlasts its window.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IFirmwareGate))]
public sealed class FirmwareGate : IFirmwareGate
{
    // Firmware older than this is walled out of SimOS Mode.
    internal static readonly Version MinimumFirmware = new(2, 1, 12);
    /// <summary>
    /// Runs from the first empty version read; until it elapses an empty read reports ReadPending
    /// instead of FirmwareUnreadable.
    /// </summary>
    internal static readonly TimeSpan PendingReadWindow = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Firmware older than this version, or of unknown version, is reported as expecting button remapping.
    /// </summary>
    private static readonly Version ButtonRemappingIntroducedAt = new(1, 9, 1);
    private readonly ApplicationCore _applicationCore;
    private readonly Func<ReleaseType>? _releaseTypeOverride;
    private readonly AppConfiguration? _configOverride;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Keyed weakly, so an adapter that is dropped without Untrack does not stay alive through its
    /// pending entry.
    /// </summary>
    private readonly ConditionalWeakTable<IUsbDeviceAdapter, PendingRead> _pendingSince = [];
    private readonly ConcurrentDictionary<Guid, WeakReference<IUsbDeviceAdapter>> _tracked = [];
    /// <summary>
    /// The public constructor cannot subscribe, because ApplicationCore may not have its
    /// configuration ready yet; subscription happens on first Evaluate or Track instead.
    /// </summary>
    private bool _configSubscribed;

    public FirmwareGate(ApplicationCore applicationCore)
    {
        ArgumentNullException.ThrowIfNull(applicationCore);
        _applicationCore = applicationCore;
        _timeProvider = TimeProvider.System;
    }

    internal FirmwareGate(
        Func<ReleaseType> releaseTypeProvider,
        AppConfiguration config,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(releaseTypeProvider);
        ArgumentNullException.ThrowIfNull(config);
        _releaseTypeOverride = releaseTypeProvider;
        _configOverride = config;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Subscribed here at once because the supplied config is already complete.
        config.PropertyChanged += OnConfigPropertyChanged;
        _configSubscribed = true;
    }

    public event EventHandler<FirmwareGateStatusChangedEventArgs>? StatusChanged;

    private ReleaseType CurrentReleaseType => _releaseTypeOverride?.Invoke() ?? ApplicationCore.GetAppReleaseType();

    private AppConfiguration CurrentConfig => _configOverride ?? _applicationCore.AppConfiguration;

    public FirmwareGateStatus Evaluate(IUsbDeviceAdapter? adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        EnsureConfigSubscribed();
        var releaseType = CurrentReleaseType;
        // An unknown release type turns the gate off completely, and the dev bypass is never
        // consulted.
        if (!Enum.IsDefined(releaseType))
            return FirmwareGateStatus.NotApplicable;
        if (!adapter.IsFirmwareGateInScope)
            return FirmwareGateStatus.NotApplicable;

        // Bypass applies only to Dev builds; in any other release type the setting is ignored. The
        // version is still parsed so callers can show it and judge button remapping.
        if (releaseType == ReleaseType.Dev && CurrentConfig.FirmwareGateDevBypass)
        {
            Version? current = Version.TryParse(adapter.FirmwareVersion, out Version? parsedCurrent)
                ? parsedCurrent
                : null;
            return new FirmwareGateStatus(
                IsWalled: false,
                Required: MinimumFirmware,
                Current: current,
                Reason: FirmwareGateReason.DevBypassActive,
                ButtonRemappingExpectedFor(current));
        }

        // Unparseable versions are walled in both cases; the only difference is whether the window
        // is still running.
        if (!Version.TryParse(adapter.FirmwareVersion, out Version? firmwareVersion))
        {
            var reason = IsStillPending(adapter)
                ? FirmwareGateReason.PendingFirmware
                : FirmwareGateReason.UnreadableFirmware;
            return new FirmwareGateStatus(
                IsWalled: true,
                Required: MinimumFirmware,
                Current: null,
                Reason: reason,
                ButtonRemappingExpectedFor(null));
        }

        // A good read ends any pending window and cancels its timer, so a later empty read starts
        // a fresh five-second window.
        ClearPending(adapter);
        // Compares by Version ordering: 2.1.11 is walled, 2.1.12 and 2.2.0 are not.
        bool walled = firmwareVersion < MinimumFirmware;
        return new FirmwareGateStatus(
            IsWalled: walled,
            Required: MinimumFirmware,
            Current: firmwareVersion,
            Reason: walled ? FirmwareGateReason.OutdatedFirmware : FirmwareGateReason.NotApplicable,
            ButtonRemappingExpectedFor(firmwareVersion));
    }

    // While the firmware version is pending or unreadable, refresh it a few times before
    // returning a final evaluation.
    public async Task<FirmwareGateStatus> EvaluateAsync(IUsbDeviceAdapter adapter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        const int maximumApproachAttempts = 3;
        for (int attempt = 0; attempt < maximumApproachAttempts; attempt++)
        {
            var status = Evaluate(adapter);
            // Stops early on any result other than an unread version, including NotApplicable and
            // DevBypassActive.
            if (status.Reason is not (FirmwareGateReason.PendingFirmware or FirmwareGateReason.UnreadableFirmware))
                return status;
            await adapter.RefreshFirmwareVersionAsync(cancellationToken).ConfigureAwait(false);
            // Delay goes through the injected TimeProvider so a fake clock can advance it. At most
            // three refreshes and about 750 ms in total, then one final Evaluate whose result is
            // returned as is.
            await Task.Delay(TimeSpan.FromMilliseconds(250), _timeProvider, cancellationToken).ConfigureAwait(false);
        }
        return Evaluate(adapter);
    }

    public void Track(IUsbDeviceAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        EnsureConfigSubscribed();
        // Adapters that do not raise PropertyChanged are still recorded, but version changes on
        // them raise no StatusChanged.
        if (adapter is INotifyPropertyChanged notifying)
            notifying.PropertyChanged += OnAdapterPropertyChanged;
        // Re-tracking the same Id replaces the entry. Calling Track twice subscribes the handler
        // twice.
        _tracked[adapter.Id] = new WeakReference<IUsbDeviceAdapter>(adapter);
        // Result is discarded; the call is there so an empty version starts its pending window and
        // timer right away.
        Evaluate(adapter);
    }

    public void Untrack(IUsbDeviceAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        if (adapter is INotifyPropertyChanged notifying)
            notifying.PropertyChanged -= OnAdapterPropertyChanged;
        _tracked.TryRemove(adapter.Id, out _);
        // Disposes any running timer so no late expiry event fires for an adapter that is no
        // longer tracked.
        ClearPending(adapter);
    }

    private void EnsureConfigSubscribed()
    {
        if (_configSubscribed)
            return;
        CurrentConfig.PropertyChanged += OnConfigPropertyChanged;
        _configSubscribed = true;
    }

    /// <summary>
    /// True while the firmware version is empty and the pending-read window, started the first time
    /// the empty read was seen, has neither expired nor elapsed.
    /// </summary>
    private bool IsStillPending(IUsbDeviceAdapter adapter)
    {
        // Non-empty text that fails to parse skips the window and is reported as unreadable at
        // once.
        if (!string.IsNullOrWhiteSpace(adapter.FirmwareVersion))
            return false;
        // GetValue adds the entry only on the first miss, so later calls keep the original start
        // time.
        PendingRead pending = _pendingSince.GetValue(adapter, StartPending);
        // Both checks are needed: Expired flips on the timer thread, while the elapsed check
        // covers calls that run before the callback does.
        return !pending.Expired && _timeProvider.GetElapsedTime(pending.Started) < PendingReadWindow;
    }

    private PendingRead StartPending(IUsbDeviceAdapter adapter)
    {
        var pending = new PendingRead(_timeProvider.GetTimestamp());
        // When the window elapses, mark the read expired and notify listeners so they re-evaluate.
        pending.Timer = _timeProvider.CreateTimer(
            static (object? state) =>
            {
                // State is passed as a tuple so the callback can be static and capture nothing.
                var (pendingRead, gate, pendingAdapter) = ((PendingRead, FirmwareGate, IUsbDeviceAdapter))state!;
                pendingRead.Expired = true;
                // Raised on the timer's thread, not the caller's; handlers that touch the UI must
                // marshal.
                gate.StatusChanged?.Invoke(gate, new FirmwareGateStatusChangedEventArgs(pendingAdapter));
            },
            (pending, this, adapter), PendingReadWindow, Timeout.InfiniteTimeSpan);
        return pending;
    }

    private void ClearPending(IUsbDeviceAdapter adapter)
    {
        if (!_pendingSince.TryGetValue(adapter, out PendingRead? pending))
            return;
        pending.Timer?.Dispose();
        _pendingSince.Remove(adapter);
    }

    private static bool ButtonRemappingExpectedFor(Version? current)
        => current is null || current < ButtonRemappingIntroducedAt;

    private void OnConfigPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppConfiguration.FirmwareGateDevBypass))
            StatusChanged?.Invoke(this, new FirmwareGateStatusChangedEventArgs(null));
    }

    private void OnAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IUsbDeviceAdapter.FirmwareVersion))
            StatusChanged?.Invoke(this, new FirmwareGateStatusChangedEventArgs(sender as IUsbDeviceAdapter));
    }

    /// <summary>
    /// A firmware read that has not yet produced a version. While inside the pending window the
    /// gate reports <see cref="FirmwareGateReason.PendingFirmware"/>; once <see cref="Expired"/> is set
    /// by <see cref="Timer"/> it reports the version as unreadable.
    /// </summary>
    private sealed class PendingRead(long started)
    {
        public long Started { get; } = started;
        public ITimer? Timer { get; set; }
        /// <summary>Written by the timer, possibly on a thread-pool thread.</summary>
        private volatile bool _expired;
        public bool Expired { get => _expired; set => _expired = value; }
    }
}
