using System;

namespace SimOs.Core.Dashboard.Design;

/// <summary>Requests the next design frame. Implementations must invoke the callback on the UI thread.</summary>
/// <remarks>
/// The core library cannot reference the application's UI code, so the page's frame source arrives through this
/// narrow seam: application wiring supplies the vsync-driven implementation.
/// </remarks>
public interface IDesignFrameScheduler
{
    /// <summary>Arranges for the callback to run on one upcoming UI frame.</summary>
    /// <param name="frameCallback">Invoked on the UI thread once, on the next frame.</param>
    void Request(Action frameCallback);

    /// <summary>Cancels any pending frame request; returns whether one was pending.</summary>
    bool Cancel();
}
