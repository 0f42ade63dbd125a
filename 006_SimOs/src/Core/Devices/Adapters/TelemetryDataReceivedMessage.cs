using CommunityToolkit.Mvvm.Messaging.Messages;
using SimOs.Models;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Messenger message carrying one telemetry frame; an adapter unregisters its receivers and
/// presenters from it when it tears down.
/// </summary>
public sealed class TelemetryDataReceivedMessage(TelemetryData value) : ValueChangedMessage<TelemetryData>(value);
