using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Installer.Services;
using SimOs.Models.Enums;

namespace SimOs.Core.Display;

/// <summary>
/// Observable resolution of who should own the connected device's screen output.
///
/// This is the screen-side counterpart to the LED side's authoritative
/// LedSourceMode / LedActiveSource record. Once SimHub is running, it owns anything
/// the operating system does not already own; so the screen has exactly two owners,
/// and ownership is a derived fact, never a remembered one. SimOS yields at once while
/// no program shows a window on the device and re-asserts only when one appears.
/// </summary>
public sealed class OutputOwnershipState
{
    /// <summary>
    /// One state per adapter, held weakly: the entry goes away with the adapter, and the
    /// subscription to its PropertyChanged never keeps the adapter alive on its own.
    /// </summary>
    private static readonly ConditionalWeakTable<IUsbDeviceAdapter, OutputOwnershipState> States = new();

    private readonly object _gate = new();
    private readonly IUsbDeviceAdapter _adapter;
    private readonly Func<bool> _isSimHubRunning;
    private bool _screenInUse;

    internal OutputOwnershipState(IUsbDeviceAdapter adapter, Func<bool> isSimHubRunning)
    {
        _adapter = adapter;
        _isSimHubRunning = isSimHubRunning;
        // Subscribe before the first Recompute so a property change during construction is not
        // missed.
        adapter.PropertyChanged += OnAdapterPropertyChanged;
        Recompute();
    }

    public event EventHandler Changed;

    public LedSourceMode LedSource { get; private set; }
    public LedActiveSource LedOwner { get; private set; }
    public bool ScreenSuppressed { get; private set; }

    /// <summary>
    /// Whether the operating system confirms a program currently has a window shown on
    /// this device's display. The auto-return signal — onscreen presence, not merely
    /// that SimHub is alive.
    /// </summary>
    public bool ScreenInUse
    {
        get { lock (_gate) return _screenInUse; }
    }

    public ScreenOwner Screen { get; private set; }

    /// <summary>
    /// Whether SimHub is showing this device right now — by driving LEDs (Auto/Force)
    /// or, under Off, by rendering onto the screen — while SimOS is running.
    /// </summary>
    public bool IsSimHubDriving
    {
        get
        {
            // Any of the three SimHub screen owners counts, as does SimHub holding the LEDs even
            // while the screen stays with SimOS.
            return Screen is ScreenOwner.SimHubOnAuto
                or ScreenOwner.SimHubOnSimOs or ScreenOwner.SimHubByLedSource
                || LedOwner == LedActiveSource.SimHub;
        }
    }

    /// <summary>Whether the SimHub process is running, regardless of device ownership.</summary>
    public bool IsSimHubRunning => _isSimHubRunning();

    public static OutputOwnershipState For(IUsbDeviceAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        // GetValue creates the state at most once per adapter, so all callers share one instance
        // and one Changed event.
        return States.GetValue(
            adapter,
            static a => new OutputOwnershipState(
                a,
                () => IsSimHubRunningFor(a)));
    }

    /// <summary>
    /// The pure ownership function. SimHub owns anything the operating system does not;
    /// SimOS and SimHub are its only two documented modes, though a window appearing on
    /// the device can withdraw SimHub while it remains the mode.
    /// </summary>
    public static ScreenOwner Resolve(
        LedSourceMode ledSource,
        LedActiveSource ledOwner,
        bool screenSuppressed,
        bool screenInUse,
        Func<bool> isSimHubRunning)
    {
        ArgumentNullException.ThrowIfNull(isSimHubRunning);

        // An explicit whole-device override; it holds across any user change.
        if (ledSource == LedSourceMode.ForceSimHub) return ScreenOwner.SimHubByLedSource;

        // With nothing suppressing the presenter and no window on the device, SimOS keeps the
        // screen even while SimHub runs.
        if (!screenSuppressed && !screenInUse) return ScreenOwner.SimOs;
        // The LED owner is checked first so the process query only runs when it is needed.
        if (ledOwner == LedActiveSource.SimHub || isSimHubRunning())
        {
            return ledSource == LedSourceMode.Auto
                ? ScreenOwner.SimHubOnAuto
                : ScreenOwner.SimHubOnSimOs;
        }

        // No SimHub: a shown window belongs to some other program; otherwise a suppressed
        // presenter alone does not hand the screen away.
        return screenInUse ? ScreenOwner.OtherProgram : ScreenOwner.SimOs;
    }

    public void ReportScreenInUse(bool inUse)
    {
        lock (_gate)
        {
            // Repeated reports of the same value do nothing, so no request or event is raised.
            if (_screenInUse == inUse) return;
            _screenInUse = inUse;
            Recompute();
        }

        // A window appearing means SimHub is now drawing onto the device; ask for the
        // authoritative value rather than infer it.
        if (inUse) _ = RequestLedOwnerAsync();
        // Raised outside the lock so handlers can read state or call back in without deadlocking.
        // Raised on every real change of the in-use flag, even if Screen stayed the same.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Refresh()
    {
        bool changed;
        lock (_gate)
        {
            changed = Recompute();
        }

        // Only raised when a published value moved, and outside the lock for the same reason as
        // above.
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    private static bool IsSimHubRunningFor(IUsbDeviceAdapter adapter)
    {
        // Prefers the adapter's own check; otherwise asks the process coordinator, and treats a
        // missing coordinator as not running.
        return adapter is UsbDeviceAdapterBase adapterBase
            ? adapterBase.IsSimHubRunning()
            : App.GetService<ISimHubProcessCoordinator>()?.IsSimHubRunning() ?? false;
    }

    private void OnAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the three inputs of Resolve trigger a recompute; other adapter properties are
        // ignored.
        if (e.PropertyName is nameof(IUsbDeviceAdapter.LedSourceMode)
                           or nameof(IUsbDeviceAdapter.LedActiveSource)
                           or nameof(IUsbDeviceAdapter.DashboardPresenterSuppressed))
        {
            Refresh();
        }
    }

    /// <returns>True when the published value changed.</returns>
    private bool Recompute()
    {
        var ledSource = _adapter.LedSourceMode;
        var ledOwner = _adapter.LedActiveSource;
        var suppressed = _adapter.DashboardPresenterSuppressed;
        var screen = Resolve(ledSource, ledOwner, suppressed, _screenInUse, _isSimHubRunning);

        // Compares against the previously published values before overwriting them; callers must
        // hold _gate, apart from the first call in the constructor.
        var changed = ledSource != LedSource || ledOwner != LedOwner || suppressed != ScreenSuppressed || screen != Screen;

        LedSource = ledSource;
        LedOwner = ledOwner;
        ScreenSuppressed = suppressed;
        Screen = screen;
        return changed;
    }

    private async Task RequestLedOwnerAsync()
    {
        try
        {
            await _adapter.GetLedActiveSourceAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // The adapter detached while the answer was in flight.
        }
    }
}
