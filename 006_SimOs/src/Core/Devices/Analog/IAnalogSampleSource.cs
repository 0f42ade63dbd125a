using System;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Devices.Analog;

/// <summary>Emits parsed, scaled analog samples paired with the firmware full-scale value.</summary>
public interface IAnalogSampleSource
{
    /// <summary>
    /// Each batch pairs the scaled samples with the firmware full-scale value.
    /// </summary>
    event EventHandler<AnalogSampleBatch> SamplesReceived;
    event EventHandler StateChanged;
    AnalogSampleSourceState State { get; }
    /// <summary>
    /// The input chooses what is captured; cancellation applies to the start.
    /// </summary>
    Task StartAsync(AnalogCaptureInput input, CancellationToken cancellationToken);
    Task StopAsync();
}
