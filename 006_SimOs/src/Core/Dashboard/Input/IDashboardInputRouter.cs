using System;
using SimOs.Display.Contracts;

namespace SimOs.Core.Dashboard.Input;
using Size = System.Windows.Size;

/// <summary>
/// Routes transport-neutral display touch input to component activations and centimeter-tap compatibility events.
/// </summary>
public interface IDashboardInputRouter : IDisposable
{
    /// <summary>Gets or sets whether component activations are applied. Geometry updates continue while disabled.</summary>
    bool IsEnabled { get; set; }

    /// <summary>
    /// Gets or sets the width and height, in logical pixels, reported by the current display driver.
    /// Zero width or height disables centimeter-tap compatibility while retaining the last known hit-test geometry.
    /// </summary>
    Size DisplaySize { get; set; }

    /// <summary>Gets the number of display touch events processed.</summary>
    long EventsProcessed { get; }

    /// <summary>Gets the number of taps detected.</summary>
    long TapsDetected { get; }

    /// <summary>Raised with a <c>1cm</c>, <c>2cm</c>, or <c>3cm</c> touch-zone description.</summary>
    event Action<string>? PodTapped;

    /// <summary>Raised with the logical screen position when the overlay receives a tap.</summary>
    event Action<System.Windows.Point>? OverlayTapped;

    /// <summary>
    /// Raised once for each activation whose release is inside the matched component's logical bounds.
    /// </summary>
    event Action<ComponentActivation>? ComponentActivated;

    /// <summary>Processes one parsed display touch event as if it arrived from the device transport.</summary>
    void ProcessTouchEvent(TouchEvent evt);

    /// <summary>Starts listening for display touch events on the default (first matching) device.</summary>
    void StartListening();

    /// <summary>
    /// Starts listening for touch events from a specific device.
    /// </summary>
    /// <param name="deviceSuffix">
    /// Device-path suffix for a targeted display device, or <see langword="null"/> for the default device.
    /// </param>
    void StartListening(string deviceSuffix);

    /// <summary>Stops listening for display touch events.</summary>
    void StopListening();
}
