using System.Management;

namespace SimOs.BrabeTec;

public sealed class WindowsSerialPortWatcher : ISerialPortWatcher
{
    // EventType 2 is a device arrival, 3 a removal. Configuration changes and
    // docking events are not interesting when the list of ports has not moved.
    private const string ArrivalOrRemovalQuery =
        "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3";

    /// <summary>
    /// The handler is attached in the constructor, but no events arrive until Start.
    /// </summary>
    private readonly ManagementEventWatcher _watcher = new(new WqlEventQuery(ArrivalOrRemovalQuery));
    private bool _started;

    /// <summary>
    /// Changed is raised on a WMI thread, not the caller's.
    /// </summary>
    public WindowsSerialPortWatcher() => _watcher.EventArrived += OnEventArrived;

    public event EventHandler? Changed;

    /// <summary>
    /// Repeated calls are ignored; the watcher is started only once.
    /// </summary>
    public void Start()
    {
        if (_started)
            return;

        _watcher.Start();
        _started = true;
    }

    public void Dispose()
    {
        _watcher.EventArrived -= OnEventArrived;
        // Stop is called only if Start ran, since the watcher was never started otherwise.
        if (_started)
            _watcher.Stop();
        _watcher.Dispose();
    }

    private void OnEventArrived(object sender, EventArrivedEventArgs e)
    {
        // Changed carries no port details; subscribers are expected to query the catalog again.
        using (e.NewEvent)
            Changed?.Invoke(this, EventArgs.Empty);
    }
}
