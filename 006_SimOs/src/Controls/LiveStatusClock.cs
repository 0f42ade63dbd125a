/*
 * Supplies the clock for live status displays and a ticker that calls a refresh action twice a
 * second on a UI dispatcher. The TimeProvider attached property inherits down the element tree and
 * defaults to the system clock, so setting it on an ancestor swaps the clock for every descendant.
 * LiveStatusTicker builds its timer from a given provider, routes each tick to the dispatcher
 * thread and skips ticks after Dispose.
 */
using System.Windows;
using System.Windows.Threading;

namespace SimOs.Controls;

public static class LiveStatusClock
{
    public static readonly DependencyProperty TimeProviderProperty =
        DependencyProperty.RegisterAttached(
            "TimeProvider",
            typeof(System.TimeProvider),
            typeof(LiveStatusClock),
            new FrameworkPropertyMetadata(
                System.TimeProvider.System,
                FrameworkPropertyMetadataOptions.Inherits));

    public static System.TimeProvider GetTimeProvider(DependencyObject element) =>
        (System.TimeProvider)element.GetValue(TimeProviderProperty);

    public static void SetTimeProvider(DependencyObject element, System.TimeProvider value) =>
        element.SetValue(TimeProviderProperty, value);
}

internal sealed class LiveStatusTicker : IDisposable
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);

    private readonly Dispatcher _dispatcher;
    private readonly Action _refresh;
    private System.Threading.ITimer? _timer;

    /// <summary>
    /// The timer first fires one Interval after construction, then every Interval until it is
    /// disposed.
    /// </summary>
    internal LiveStatusTicker(System.TimeProvider timeProvider, Dispatcher dispatcher, Action refresh)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(refresh);

        _dispatcher = dispatcher;
        _refresh = refresh;
        _timer = timeProvider.CreateTimer(
            _ => OnTimer(),
            state: null,
            dueTime: Interval,
            period: Interval);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Timer callbacks may arrive on a pool thread. On the dispatcher thread the refresh runs
    /// inline; otherwise it is queued at Background priority without waiting.
    /// </summary>
    private void OnTimer()
    {
        if (_dispatcher.CheckAccess())
        {
            RefreshIfRunning();
            return;
        }

        _ = _dispatcher.InvokeAsync(RefreshIfRunning, DispatcherPriority.Background);
    }

    /// <summary>
    /// A refresh queued before Dispose can still arrive here afterwards; the null timer check drops
    /// it.
    /// </summary>
    private void RefreshIfRunning()
    {
        if (_timer != null)
        {
            _refresh();
        }
    }
}
