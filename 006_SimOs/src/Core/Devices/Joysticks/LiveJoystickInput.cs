/*
 * Updates per-axis and per-button objects from a joystick device on one dispatcher thread. Listen
 * counts subscribers and keeps the device hooked only while at least one exists: InputPublished
 * when the device is an input source, PropertyChanged otherwise. Off-thread notifications set a
 * dirty flag and post OnPosted once. OnPosted delivers and attaches a per-frame callback, and
 * OnFrame delivers later changes and detaches after a run of idle frames. Deliver reads one
 * snapshot, updates all four axes, and updates only the buttons whose bit changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Devices.Joysticks;

// Coalesces a device's dense state notifications into at most one UI delivery per rendered frame on the supplied dispatcher; owns an idle detach/reattach lifecycle.
public sealed class LiveJoystickInput
{
    /// <summary>
    /// After this many consecutive frames without pending input, OnFrame detaches, and later
    /// changes go back through a post.
    /// </summary>
    internal const int IdleFramesBeforeDetach = 30;

    private readonly IJoystickDevice _device;
    private readonly IJoystickInputSource? _source;
    private readonly IInputFrameScheduler _scheduler;
    private readonly ButtonInput[] _buttons;
    // Cached delegates avoid per-event and per-transition method-group allocations.
    private readonly Action _onInputPublished;
    private readonly PropertyChangedEventHandler _onDevicePropertyChanged;
    private readonly Action _onPosted;
    private readonly EventHandler _onFrame;
    // Listener counts drive the device subscription lifecycle; the gate protects the listener bookkeeping.
    private readonly Lock _listenGate = new();
    private int _listeners;
    /// <summary>
    /// _posted allows one outstanding post, _dirty marks undelivered input, and _deliveredThisFrame
    /// stops new posts once this frame has delivered, leaving the change to OnFrame.
    /// </summary>
    private int _posted, _dirty, _deliveredThisFrame;
    private bool _frameAttached;
    private int _idleFrames;
    // Delivered-generation latches: only the changed-button bits are updated.
    private System.UInt128 _deliveredButtons;
    private long _deliveredSequence;

    internal LiveJoystickInput(IJoystickDevice device, IInputFrameScheduler scheduler)
    {
        _device = device;
        // Null when the device only raises PropertyChanged; Deliver then builds a snapshot from
        // the device's properties.
        _source = device as IJoystickInputSource;
        _scheduler = scheduler;
        _onInputPublished = OnInputChanged;
        _onDevicePropertyChanged = (_, _) => OnInputChanged();
        _onPosted = OnPosted;
        _onFrame = OnFrame;
        Clutch1 = new AxisInput(this);
        Clutch2 = new AxisInput(this);
        RotZ = new AxisInput(this);
        Z = new AxisInput(this);
        _buttons = new ButtonInput[JoystickInputSnapshot.ButtonCapacity];
        for (var i = 0; i < _buttons.Length; i++) _buttons[i] = new ButtonInput(this, i);
    }

    public AxisInput Clutch1 { get; }
    public AxisInput Clutch2 { get; }
    public AxisInput RotZ { get; }
    public AxisInput Z { get; }
    public IReadOnlyList<ButtonInput> Buttons => _buttons;

    /// <summary>
    /// Returns one instance per device reference while that device is alive, bound to the
    /// application dispatcher, or to the calling thread's dispatcher when there is no application.
    /// </summary>
    public static LiveJoystickInput For(IJoystickDevice device) =>
        Instances.GetValue(device, key =>
            new LiveJoystickInput(key, new DispatcherInputFrameScheduler(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)));

    internal void Listen(ref PropertyChangedEventHandler? handlers,
        PropertyChangedEventHandler? handler, bool subscribe)
    {
        if (handler is null)
        {
            return;
        }

        var firstListener = false;
        lock (_listenGate)
        {
            var previous = handlers;
            if (subscribe)
            {
                handlers += handler;
                if (++_listeners is 1) { SubscribeToDevice(); firstListener = true; }
            }
            else
            {
                handlers -= handler;
                // The count drops only if removal changed the delegate, so removing an unknown
                // handler leaves the device subscription alone.
                if (!ReferenceEquals(previous, handlers) && --_listeners is 0) UnsubscribeFromDevice();
            }
        }

        // Initial synchronization after flag publication so no mutation is missed.
        if (firstListener)
        {
            OnInputChanged();
        }
    }

    /// <summary>
    /// Buttons are all released in this snapshot, so devices without an input source only update
    /// axes.
    /// </summary>
    private static JoystickInputSnapshot ReadProperties(IJoystickDevice device) =>
        new(0L, 0L, device.Clutch1, device.Clutch1Percent, device.Clutch2, device.Clutch2Percent,
            device.RotZ, device.RotZPercent, device.Z, device.ZPercent, System.UInt128.Zero, -1, -1, -1, -1);

    private void SubscribeToDevice()
    {
        if (_source is not null) _source.InputPublished += _onInputPublished;
        else _device.PropertyChanged += _onDevicePropertyChanged;
    }

    private void UnsubscribeFromDevice()
    {
        if (_source is not null) _source.InputPublished -= _onInputPublished;
        else _device.PropertyChanged -= _onDevicePropertyChanged;
    }

    private void OnInputChanged()
    {
        // Already on the dispatcher thread: delivered synchronously, without frame coalescing.
        if (_scheduler.CheckAccess()) { Deliver(); return; }
        _ = Interlocked.Exchange(ref _dirty, 1);
        // The flag is set before this check, so if the post is skipped, OnFrame or a running
        // OnPosted still finds the change.
        if (Volatile.Read(ref _deliveredThisFrame) is 0 && Interlocked.CompareExchange(ref _posted, 1, 0) is 0)
            _scheduler.Post(_onPosted);
    }

    private void OnPosted()
    {
        // Cleared before taking the dirty flag, so a change arriving during Deliver can post again
        // instead of being lost.
        Volatile.Write(ref _posted, 0);
        if (Interlocked.Exchange(ref _dirty, 0) is 1)
        {
            Deliver();
            Volatile.Write(ref _deliveredThisFrame, 1);
        }
        // A post counts as activity: it restarts the idle countdown and makes sure the frame
        // callback is attached.
        _idleFrames = 0;
        if (!_frameAttached)
        {
            _frameAttached = true;
            _scheduler.AttachFrame(_onFrame);
        }
    }

    private void OnFrame(object? sender, System.EventArgs e)
    {
        _ = Interlocked.Exchange(ref _deliveredThisFrame, 0);
        if (Interlocked.Exchange(ref _dirty, 0) is 1)
        {
            Deliver();
            Volatile.Write(ref _deliveredThisFrame, 1);
            _idleFrames = 0;
            return;
        }
        if (++_idleFrames < IdleFramesBeforeDetach) return;

        _scheduler.DetachFrame(_onFrame);
        _frameAttached = false;
        // A change that raced with the detach saw _deliveredThisFrame set and did not post, so it
        // is posted here, which reattaches the frame callback.
        _ = Interlocked.Exchange(ref _deliveredThisFrame, 0);
        if (Volatile.Read(ref _dirty) is 1 && Interlocked.CompareExchange(ref _posted, 1, 0) is 0)
            _scheduler.Post(_onPosted);
    }

    private void Deliver()
    {
        var snapshot = _source?.Input ?? ReadProperties(_device);
        Clutch1.Update(snapshot.Clutch1, snapshot.Clutch1Percent);
        Clutch2.Update(snapshot.Clutch2, snapshot.Clutch2Percent);
        RotZ.Update(snapshot.RotZ, snapshot.RotZPercent);
        Z.Update(snapshot.Z, snapshot.ZPercent);

        // UInt128 support: XOR-diff over 128 bits.
        var changedButtons = snapshot.Buttons ^ _deliveredButtons;
        _deliveredButtons = snapshot.Buttons;
        // Clears the lowest set bit on each pass, once per changed button. For example, delivered
        // 0b0101 and new 0b0110 give 0b0011, so buttons 0 and 1 are updated.
        for (; changedButtons != System.UInt128.Zero; changedButtons &= changedButtons - System.UInt128.One)
        {
            var index = (int)System.UInt128.TrailingZeroCount(changedButtons);
            _buttons[index].Update(snapshot.IsButtonPressed(index));
        }
        _deliveredSequence = snapshot.Sequence;
    }

    // Identity-sensitive: one canonical input object per device reference.
    private static readonly ConditionalWeakTable<IJoystickDevice, LiveJoystickInput> Instances = new();
}
