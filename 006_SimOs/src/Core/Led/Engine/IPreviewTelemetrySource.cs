/*
 * Declares a preview telemetry source with a current frame and a FrameChanged event.
 */
using System;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;

namespace SimOs.Core.Led.Engine;

public interface IPreviewTelemetrySource
{
    SimOs.Models.TelemetryData Current { get; }
    event EventHandler FrameChanged;
}
