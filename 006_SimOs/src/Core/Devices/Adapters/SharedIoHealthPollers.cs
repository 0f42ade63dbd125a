/*
 * Gives each caller its own IO-health poller view while a single underlying poller per adapter
 * does the actual polling. GetPoller finds or creates one SharedPoller per adapter and wraps it in
 * a new ConsumerPoller. Each consumer counts at most once toward the shared start count: the
 * underlying poller starts with the first running consumer and stops when the last one stops.
 * Reports are re-raised by each running consumer.
 */
using System.Runtime.CompilerServices;
using SimOs.Core.Devices.Core;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Default shared IO-health poller factory.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ISharedIoHealthPollers))]
public sealed class SharedIoHealthPollers : ISharedIoHealthPollers
{
    private readonly TimeProvider _timeProvider;

    public SharedIoHealthPollers()
        : this(TimeProvider.System)
    {
    }

    internal SharedIoHealthPollers(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Keys are held weakly, so an entry does not keep its adapter alive, and the table keeps only
    /// one SharedPoller per adapter.
    /// </summary>
    private readonly ConditionalWeakTable<SimOsUsbDeviceAdapter, SharedPoller> _pollers = new();

    public IIoHealthPoller GetPoller(SimOsUsbDeviceAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        var shared = _pollers.GetValue(
            adapter,
            key => new SharedPoller(new SimOsIoHealthPoller(key, _timeProvider)));
        return new ConsumerPoller(shared);
    }

    private sealed class SharedPoller
    {
        private readonly Lock _gate = new();
        private int _starts;

        public SharedPoller(SimOsIoHealthPoller poller)
        {
            Poller = poller;
        }

        public SimOsIoHealthPoller Poller { get; }

        public void AddStart()
        {
            using (_gate.EnterScope())
            {
                // Only the 0-to-1 transition starts polling: with two consumers, the count goes
                // 0→1 (start), then 1→2 (nothing).
                if (++_starts == 1)
                {
                    Poller.Start();
                }
            }
        }

        public void RemoveStart()
        {
            using (_gate.EnterScope())
            {
                // The positive check keeps the count from going below zero; only the 1-to-0
                // transition stops the poller.
                if (_starts > 0 && --_starts == 0)
                {
                    Poller.Stop();
                }
            }
        }
    }

    private sealed class ConsumerPoller : IIoHealthPoller, IDisposable
    {
        private readonly SharedPoller _shared;
        private readonly Lock _gate = new();
        /// <summary>
        /// Makes repeated Start or Stop calls on one consumer no-ops, so it adds or removes at most
        /// one count.
        /// </summary>
        private bool _started;

        public ConsumerPoller(SharedPoller shared)
        {
            _shared = shared;
        }

        public event EventHandler<IoHealthReport>? ReportReceived;

        public bool IsRunning
        {
            get
            {
                using (_gate.EnterScope())
                {
                    return _started && _shared.Poller.IsRunning;
                }
            }
        }

        public void Start()
        {
            using (_gate.EnterScope())
            {
                if (_started)
                {
                    return;
                }

                _started = true;
                // Subscribing before AddStart means reports from a poller this call starts reach
                // this consumer.
                _shared.Poller.ReportReceived += OnReportReceived;
                _shared.AddStart();
            }
        }

        public void Stop()
        {
            using (_gate.EnterScope())
            {
                if (!_started)
                {
                    return;
                }

                _started = false;
                _shared.Poller.ReportReceived -= OnReportReceived;
                _shared.RemoveStart();
            }
        }

        public void Dispose() => Stop();

        private void OnReportReceived(object? sender, IoHealthReport report)
        {
            // Reports are raised with this consumer as the sender, not the shared poller.
            ReportReceived?.Invoke(this, report);
        }
    }
}
