using System;

namespace SimOs.Core.Devices.Joysticks;

/// <summary>
/// Frame scheduling for input. The device library never imports WPF: the app supplies the dispatcher-bound
/// implementation.
/// </summary>
internal interface IInputFrameScheduler
{
    /// <summary>
    /// True when called on the UI thread, so work can run inline.
    /// </summary>
    bool CheckAccess();

    /// <summary>Posts a callback to the UI thread; callers check CheckAccess and run inline when true.</summary>
    void Post(Action callback);

    /// <summary>
    /// The handler runs once per UI frame until it is detached.
    /// </summary>
    void AttachFrame(EventHandler handler);
    void DetachFrame(EventHandler handler);
}
