/*
 * Adapts a WPF Dispatcher to the frame scheduler interface: callbacks are queued asynchronously,
 * and per-frame handlers hook the static CompositionTarget.Rendering event.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace SimOs.Core.Devices.Joysticks;

// Posts callbacks to the dispatcher and hooks the per-frame Rendering event.
internal sealed class DispatcherInputFrameScheduler : IInputFrameScheduler
{
    private readonly Dispatcher _dispatcher;
    public DispatcherInputFrameScheduler(Dispatcher dispatcher) { _dispatcher = dispatcher; }
    public bool CheckAccess() => _dispatcher.CheckAccess();
    /// <summary>
    /// DataBind priority runs ahead of Render-priority work. The returned operation is discarded,
    /// so callers cannot await or abort it.
    /// </summary>
    public void Post(System.Action callback) => _ = _dispatcher.BeginInvoke(DispatcherPriority.DataBind, callback);
    /// <summary>
    /// Rendering is static, so a handler keeps firing every frame until DetachFrame removes that
    /// same delegate.
    /// </summary>
    public void AttachFrame(System.EventHandler handler) => CompositionTarget.Rendering += handler;
    public void DetachFrame(System.EventHandler handler) => CompositionTarget.Rendering -= handler;
}
