/*
 * Shows a full-white frame on a device while the brightness slider is dragged. Only one adapter is
 * held at a time, with its state guarded by a lock. Each ShowAsync call takes manual output on
 * first use and restarts a 1.5-second one-shot timer. When that timer fires, or Cancel is called,
 * output is released back through the owner token or the saved override flag.
 */
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;

namespace SimOs.Core.Led;

/// <summary>
/// A short manual white stimulus for the live brightness slider. It owns output only while
/// dragging; releasing the handle cancels it immediately and restores the selected source.
/// </summary>
internal sealed class LedBrightnessReferencePreview(TimeProvider? timeProvider = null)
{
  public static readonly TimeSpan Hold = TimeSpan.FromSeconds(1.5);
  private static readonly RgbColor ReferenceWhite = new(byte.MaxValue, byte.MaxValue, byte.MaxValue);
  private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
  /// <summary>
  /// Guards every mutable field, because the timer callback calls Cancel from another thread.
  /// </summary>
  private readonly object _sync = new();
  private IUsbDeviceAdapter? _adapter;
  private object? _owner;
  private int _generation;
  private bool _previousOverride;
  private ITimer? _timer;

  public bool IsActive
  {
    get { lock (_sync) { return _adapter is not null; } }
  }

  public async Task ShowAsync(IUsbDeviceAdapter adapter, int ledCount)
  {
    ArgumentNullException.ThrowIfNull(adapter);
    // No LEDs, a disconnected device or a SimHub-driven source ends any running preview instead of
    // showing one.
    if (ledCount <= 0 || !adapter.IsConnected || SimHubOwnsLeds(adapter))
    {
      Cancel();
      return;
    }

    object? owner;
    int generation;
    lock (_sync)
    {
      // Switching to a different adapter first releases the old one.
      if (_adapter is not null && !ReferenceEquals(_adapter, adapter))
      {
        EndLocked();
      }

      // Repeated calls for the same adapter keep their existing ownership; nothing is shown if
      // another party already holds the override.
      if (_adapter is null && !TryBeginLocked(adapter))
      {
        return;
      }

      owner = _owner;
      generation = _generation;
      _timer?.Dispose();
      // The timer is replaced on every call, so continuous dragging keeps the preview alive, and
      // it ends 1.5 s after the last call.
      _timer = _timeProvider.CreateTimer(static state => ((LedBrightnessReferencePreview)state!).Cancel(), this, Hold, Timeout.InfiniteTimeSpan);
    }

    var colors = new RgbColor[ledCount];
    Array.Fill(colors, ReferenceWhite);
    if (owner is not null && adapter is UsbDeviceAdapterBase owned)
    {
      await owned.SendOwnedManualLedDataAsync(owner, generation, colors).ConfigureAwait(false);
    }
    else
    {
      await LedMessageSender.SendLedDataAsync(adapter, colors, LedWriteRole.Startup).ConfigureAwait(false);
    }
  }

  public void Cancel()
  {
    lock (_sync)
    {
      EndLocked();
    }
  }

  private static bool SimHubOwnsLeds(IUsbDeviceAdapter adapter) => adapter.LedSourceMode == LedSourceMode.ForceSimHub ||
    adapter.LedActiveSource == LedActiveSource.SimHub;

  private bool TryBeginLocked(IUsbDeviceAdapter adapter)
  {
    if (adapter.ManualLedOverrideActive)
    {
      return false;
    }

    if (adapter is UsbDeviceAdapterBase owned)
    {
      var owner = new object();
      var generation = owned.ConnectionGeneration;
      if (!owned.TryAcquireManualLedOverride(owner, generation))
      {
        return false;
      }

      _owner = owner;
      _generation = generation;
    }
    else
    {
      _previousOverride = adapter.ManualLedOverrideActive;
      adapter.ManualLedOverrideActive = true;
    }

    _adapter = adapter;
    return true;
  }

  private void EndLocked()
  {
    _timer?.Dispose();
    _timer = null;
    // Fields are cleared before the release, so IsActive turns false at once and a second Cancel
    // finds nothing to end.
    var adapter = _adapter;
    var owner = _owner;
    _adapter = null;
    _owner = null;
    if (adapter is null)
    {
      return;
    }

    if (owner is not null && adapter is UsbDeviceAdapterBase owned)
    {
      if (!owned.TryReleaseManualLedOverrideAndRefresh(owner, _generation))
      {
        owned.RefreshLedProfileIfManualOutputAvailable();
      }
    }
    else
    {
      adapter.ManualLedOverrideActive = _previousOverride;
    }
  }
}
