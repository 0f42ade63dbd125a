using System;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Devices.Analog;

/// <summary>Explicit device-adapter surface for the 0x27 family; plain IUsbDeviceAdapter never exposes it.</summary>
public interface IAnalogTransport
{
    /// <summary>Gates capture UI and service operations; a missing transport disables, never fakes, capture.</summary>
    bool SupportsAnalogCapture { get; }
    /// <summary>Gates streaming independently of capture.</summary>
    bool SupportsAnalogStream { get; }
    /// <summary>One complete 0x27 exchange.</summary>
    Task<byte[]> RequestAnalogAsync(byte command, byte[] payload,
        CancellationToken cancellationToken);
    /// <summary>Asynchronous stream frames.</summary>
    event EventHandler<byte[]> AnalogStreamReportReceived;
}
