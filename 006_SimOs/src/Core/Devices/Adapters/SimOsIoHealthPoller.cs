using SimOs.Core.Devices.Core;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Default IO-health poller.
/// </summary>
public sealed class SimOsIoHealthPoller : IIoHealthPoller, IDisposable
{
    /// <summary>
    /// The polling interval used when none is given.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(100);

    private readonly SimOsUsbDeviceAdapter _adapter;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _interval;
    private ITimer? _timer;
    private int _requestInFlight;
    private readonly object _gate = new();
    /// <summary>
    /// Task from the most recent tick's request. Exposed so a test can
    /// await the actual adapter request instead of a fixed-delay sleep that
    /// has to guess how long the USB round-trip will take.
    /// </summary>
    internal Task LastRequest { get; private set; } = Task.CompletedTask;

    public SimOsIoHealthPoller(
        SimOsUsbDeviceAdapter adapter,
        TimeProvider timeProvider,
        TimeSpan? interval = null)
    {
        _adapter = adapter;
        _timeProvider = timeProvider;
        _interval = interval ?? DefaultInterval;
    }

    public event EventHandler<IoHealthReport>? ReportReceived;

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _timer != null;
            }
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_timer != null)
            {
                return;
            }

            // Reports come from the adapter's IoHealth change notifications, not from the tick, so
            // the subscription lives exactly as long as the timer.
            _adapter.PropertyChanged += OnAdapterPropertyChanged;
            _timer = _timeProvider.CreateTimer(
                OnTick,
                null,
                _interval,
                _interval);
        }
    }

    public void Stop()
    {
        ITimer? timer;
        lock (_gate)
        {
            timer = _timer;
            // The field is cleared under the lock while the timer is disposed outside it, so
            // IsRunning turns false at once and later ticks return early.
            _timer = null;
            if (timer == null)
            {
                return;
            }

            // Unsubscribing with the timer stopped means no report is raised after Stop returns
            // from a property change.
            _adapter.PropertyChanged -= OnAdapterPropertyChanged;
        }

        timer.Dispose();
    }

    public void Dispose() => Stop();

    private void OnTick(object? state)
    {
        // A tick already queued when Stop ran finds no timer and sends no request.
        if (!IsRunning)
        {
            return;
        }
        // Only one request runs at a time; with a 100 ms interval, a round-trip of 250 ms lets the
        // next two ticks pass without a request.
        if (Interlocked.Exchange(ref _requestInFlight, 1) == 1)
        {
            return;
        }

        // Assigned here, not returned, because OnTick is the TimerCallback — the
        // timer's contract is void, so an awaited task has to be parked somewhere
        // a test can reach it.
        LastRequest = RequestAsync();
    }

    private async Task RequestAsync()
    {
        try
        {
            await _adapter.GetIoHealthAsync().ConfigureAwait(false);
        }
        finally
        {
            // The flag is cleared even when the request throws, so a single failure does not stop
            // polling for good.
            Volatile.Write(ref _requestInFlight, 0);
        }
    }

    private void OnAdapterPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SimOsUsbDeviceAdapter.IoHealth))
        {
            return;
        }

        var report = _adapter.IoHealth;
        if (report != null)
        {
            ReportReceived?.Invoke(this, report);
        }
    }
}
