using System;
using SimOs.Core.Devices.Adapters;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// A poller that decodes each query-reply payload and publishes the decoded report to any number of
/// subscribers.
/// </summary>
/// <remarks>
/// Multi-subscriber: the acquisition loop can serve several readers simultaneously.
/// </remarks>
public interface IIoHealthPoller : IDisposable
{
    /// <summary>
    /// Every subscriber receives each decoded report from the single acquisition loop.
    /// </summary>
    event EventHandler<IoHealthReport> ReportReceived;
    bool IsRunning { get; }
    void Start();
    /// <summary>
    /// Stops acquisition for all subscribers together.
    /// </summary>
    void Stop();
}
