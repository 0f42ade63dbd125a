/*
 * Holds a USB device adapter, a reader-writer lock, a queue of asynchronous commands and a monitor
 * delegate bound to SendReceiveAsync, which returns an already completed task. Disposing releases
 * the adapter and the lock.
 */
using System.Collections.Concurrent;
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Devices.Processor;

public class CommandProcessor : ICommandProcessor, IDisposable
{
    private readonly IUsbDeviceAdapter _deviceAdapter;
    private readonly ReaderWriterLockSlim _readerWriterLock;
    private ConcurrentQueue<Func<Task>> _commandQueue = [];
    private Func<Task> _monitorTaskFunc;
    
    public CommandProcessor(IUsbDeviceAdapter deviceAdapter)
    {
        _monitorTaskFunc = SendReceiveAsync;
        _deviceAdapter = deviceAdapter;
        _readerWriterLock = new ReaderWriterLockSlim();
    }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    private Task SendReceiveAsync()
    {
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Resources are released only on the explicit Dispose path; with disposing false nothing is
    /// touched.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;
        _deviceAdapter.Dispose();
        _readerWriterLock.Dispose();
    }
}
