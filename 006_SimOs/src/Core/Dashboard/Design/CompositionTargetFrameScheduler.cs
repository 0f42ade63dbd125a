using System;
using System.Windows.Media;

namespace SimOs.Core.Dashboard.Design;

/// <summary>
/// Production <see cref="IDesignFrameScheduler"/> backed by
/// <see cref="CompositionTarget.Rendering"/> — fires exactly once on the next
/// frame, then unhooks. Multiple rapid invalidations before the next frame
/// collapse into one publish because <see cref="Request"/> overwrites the
/// pending callback rather than queueing additional handlers.
/// </summary>
public sealed class CompositionTargetFrameScheduler : IDesignFrameScheduler, IDisposable
{
    private Action? _pending;
    private bool _hooked;

    public void Request(Action frameCallback)
    {
        ArgumentNullException.ThrowIfNull(frameCallback);

        // Overwrites any earlier callback, so only the last request before a frame runs.
        _pending = frameCallback;
        // The flag keeps the handler from being attached more than once, which would make it run
        // several times per frame.
        if (!_hooked)
        {
            CompositionTarget.Rendering += OnRendering;
            _hooked = true;
        }
    }

    public bool Cancel()
    {
        // Reports whether a callback was actually dropped; a second Cancel returns false.
        var hadPending = _pending is not null;
        _pending = null;
        Unhook();
        return hadPending;
    }

    public void Dispose()
    {
        Cancel();
    }

    private void Unhook()
    {
        if (!_hooked)
        {
            return;
        }

        CompositionTarget.Rendering -= OnRendering;
        _hooked = false;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // The callback is cleared and the handler detached before invoking it, so a callback that
        // calls Request again schedules the following frame instead of being wiped out.
        var callback = _pending;
        _pending = null;
        Unhook();
        callback?.Invoke();
    }
}
