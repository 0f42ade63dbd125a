/*
 * Rotates each device's active dashboard layout on a fixed period, using one timer per device. Arm
 * or Restart creates the timer and records the armed time, the due time and the next planned
 * layout. Each tick saves a new layout through the device settings store, moves the schedule on by
 * one period and reports the layout key that was written. Release disposes the timer. Callers and
 * timer callbacks share the schedule map, and it is only touched under a single lock.
 */
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Display.Profiles;
using SimOs.Core.Logging;

namespace SimOs.Core.Expo;

public sealed class ExpoLayoutRotation
{
    /// <summary>
    /// Interval between rotations for every armed device, and also the upper bound of the random
    /// first delay used by Arm.
    /// </summary>
    private readonly TimeSpan _period;
    private readonly ExpoLayoutPicker _picker;
    private readonly IDevicePersistence _devicePersistence;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerAdapter<ExpoLayoutRotation> _logger;
    private readonly Random _random;
    private readonly Action<Guid, string>? _onRotated;
    /// <summary>
    /// Guards _schedules and the mutable fields of each Schedule; timers are disposed only after
    /// leaving it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Schedule> _schedules = new();
    /// <summary>
    /// Set to 1 by the first arm attempt against an empty pool, so the warning is logged once per
    /// instance.
    /// </summary>
    private int _emptyPoolWarned;

    public ExpoLayoutRotation(
        ExpoConfig config,
        ExpoLayoutPicker picker,
        IDevicePersistence devicePersistence,
        TimeProvider timeProvider,
        ILoggerAdapter<ExpoLayoutRotation> logger,
        Random? random = null,
        Action<Guid, string>? onRotated = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        _picker = picker ?? throw new ArgumentNullException(nameof(picker));
        _devicePersistence = devicePersistence ?? throw new ArgumentNullException(nameof(devicePersistence));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _random = random ?? Random.Shared;
        _onRotated = onRotated;

        // Non-positive minutes fall back to five, so a RotationMinutes of 0 gives a 5-minute
        // period.
        var minutes = config.RotationMinutes > 0 ? config.RotationMinutes : 5;
        _period = TimeSpan.FromMinutes(minutes);
    }

    public TimeSpan Period => _period;

    public void Arm(IUsbDeviceAdapter device, string? currentLayoutId = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The random first delay staggers devices: with a 5-minute period and NextDouble 0.4, the
        // first rotation comes after 2 minutes and then every 5.
        ArmFor(device.Id, TimeSpan.FromTicks((long)(_period.Ticks * _random.NextDouble())), currentLayoutId);
    }

    public void Restart(IUsbDeviceAdapter device, string? currentLayoutId = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Waits a full period before the first rotation, replacing any existing schedule for the
        // device.
        ArmFor(device.Id, _period, currentLayoutId);
    }

    public void Release(IUsbDeviceAdapter device)
    {
        ArgumentNullException.ThrowIfNull(device);
        Schedule? removed;
        lock (_gate)
        {
            _schedules.Remove(device.Id, out removed);
        }

        // Disposed outside the lock; a rotation already in flight then finds no schedule and skips
        // rescheduling.
        removed?.Timer.Dispose();
    }

    public bool TryGetSchedule(
        Guid deviceId,
        out DateTimeOffset armedAt,
        out DateTimeOffset due,
        out SimOs.Core.Dashboard.Models.DashboardLayout? next)
    {
        lock (_gate)
        {
            if (_schedules.TryGetValue(deviceId, out var schedule))
            {
                armedAt = schedule.ArmedAt;
                due = schedule.Due;
                next = schedule.Next;
                return true;
            }
        }

        armedAt = default;
        due = default;
        next = null;
        return false;
    }

    private void ArmFor(Guid deviceId, TimeSpan firstDue, string? currentLayoutId)
    {
        // With no layouts there is nothing to pick, so the device stays unscheduled and any
        // schedule it already has is kept.
        if (_picker.Pool.Count == 0)
        {
            if (Interlocked.Exchange(ref _emptyPoolWarned, 1) == 0)
            {
                _logger.LogWarning("Expo layout rotation has no layouts to rotate through; wheels keep their current layout");
            }

            return;
        }

        var armedAt = _timeProvider.GetUtcNow();
        var firstNext = _picker.Pick(currentLayoutId);
        // Fires first after firstDue and then every period, calling Rotate from the timer.
        var timer = _timeProvider.CreateTimer(_ => Rotate(deviceId), null, firstDue, _period);
        var schedule = new Schedule
        {
            Timer = timer,
            ArmedAt = armedAt,
            Due = armedAt + firstDue,
            Next = firstNext
        };

        Schedule? replaced = null;
        lock (_gate)
        {
            // Re-arming replaces the old schedule, and its timer is disposed after the lock is
            // released.
            if (_schedules.Remove(deviceId, out var existing))
            {
                replaced = existing;
            }

            _schedules[deviceId] = schedule;
        }

        replaced?.Timer.Dispose();
    }

    private void Rotate(Guid deviceId)
    {
        // The task is not awaited; RotateAsync catches and logs its own failures.
        _ = RotateAsync(deviceId);
    }

    private async Task RotateAsync(Guid deviceId)
    {
        try
        {
            SimOs.Core.Dashboard.Models.DashboardLayout? planned;
            lock (_gate)
            {
                // Null when the device was released meanwhile, in which case the callback picks a
                // fresh layout.
                planned = _schedules.TryGetValue(deviceId, out var schedule) ? schedule.Next : null;
            }

            var updated = await _devicePersistence.UpdateDeviceSettingsAsync(
                deviceId,
                settings =>
                {
                    var current = DisplayProfileCatalog.ActiveDashboardLayoutKey(settings);
                    // If the planned layout is already active, a pick based on the current key is
                    // used instead.
                    var next = planned is not null && !string.Equals(planned.Id, current, StringComparison.Ordinal)
                        ? planned
                        : _picker.Pick(current);
                    DisplayProfileCatalog.SetActiveDashboardLayout(settings, next.Id);
                },
                cancellationToken: default).ConfigureAwait(false);
            // Read back from the saved settings, so Reschedule and the callback see what was
            // actually persisted.
            string? written = DisplayProfileCatalog.ActiveDashboardLayoutKey(updated);

            Reschedule(deviceId, written);
            if (written is not null)
            {
                _onRotated?.Invoke(deviceId, written);
            }
        }
        catch (Exception ex)
        {
            // The timer keeps firing each period, but Due is not advanced for this failed tick.
            _logger.LogWarning("Expo layout rotation failed for device {DeviceId}: {Message}", deviceId, ex.Message);
        }
    }

    private void Reschedule(Guid deviceId, string? writtenLayoutId)
    {
        // Picked outside the lock; if the device was released, the pick is discarded.
        var nextAfter = _picker.Pick(writtenLayoutId);
        lock (_gate)
        {
            if (!_schedules.TryGetValue(deviceId, out var schedule))
            {
                return;
            }

            // Advances from the previous Due rather than the current time: armed at T with a
            // 2-minute first delay gives Due T+2m, then ArmedAt T+2m and Due T+7m with a 5-minute
            // period.
            schedule.ArmedAt = schedule.Due;
            schedule.Due += _period;
            schedule.Next = nextAfter;
        }
    }

    /// <summary>
    /// Timer is fixed for the schedule's lifetime; the other fields change only under _gate.
    /// </summary>
    private sealed class Schedule
    {
        public required ITimer Timer { get; init; }
        public required DateTimeOffset ArmedAt { get; set; }
        public required DateTimeOffset Due { get; set; }
        public required SimOs.Core.Dashboard.Models.DashboardLayout Next { get; set; }
    }
}
