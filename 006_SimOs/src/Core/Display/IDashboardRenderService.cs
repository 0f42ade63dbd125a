using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Display.Contracts;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Models;
using SimOs.Core.Expo;
using SimOs.Core.GameTelemetry;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SimOs.Core.Display;

/// <summary>
/// Renders dashboards and idle screens into shared frames and preview bitmaps; dispose it to
/// release its resources.
/// </summary>
public interface IDashboardRenderService : IDisposable
{
    /// <summary>
    /// Returns true if the service has been initialized with a shared frame configuration.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// True while the engine reports any registered one-shot animation, such as a shift-light
    /// flash or a gear change, still counting down. Display-only clocks do not count here.
    /// </summary>
    bool HasActiveAnimations { get; }

    /// <summary>
    /// Dashboard style to render.
    /// </summary>
    string DashboardStyle { get; set; }

    /// <summary>
    /// Idle tier above the SimOs logo. What the device shows when telemetry is absent, the session
    /// is over, or the dashboard cannot be displayed.
    /// </summary>
    IdleBehavior IdleBehavior { get; set; }

    /// <summary>
    /// Asset id of the custom idle screen, persisted device setting. null outside CustomScreen.
    /// </summary>
    Guid? CustomIdleScreenId { get; set; }

    /// <summary>
    /// Preview layout override; null inherits the device layout.
    /// </summary>
    string? PreviewLayoutId { get; set; }  // null = inherit device layout

    /// <summary>
    /// Layout used to render the RevCounter in feed mode, whether the live feed or an Expo
    /// recording. null falls back to the simple fixed dashboard.
    /// </summary>
    string? FeedLayoutId { get; set; }

    /// <summary>
    /// The loaded feed layout, or null when none is set or it failed to load. Exposed so the
    /// telemetry pipeline knows exactly which properties this service will produce, and can
    /// compute the byte layout that drives engine binding.
    /// </summary>
    DashboardLayout? FeedLayout { get; }

    /// <summary>
    /// The currently loaded dashboard layout. Used to identify hub touchpad zones for
    /// whole-dashboard overlay rendering.
    /// </summary>
    DashboardLayout? CurrentLayout { get; }

    /// <summary>
    /// Initialize the dashboard service with the shared frame configuration.
    /// Must be called before RenderFrame is called.
    /// Uses the new SharedFrameConfiguration which supports multiple pixel formats.
    /// For legacy RGB565 devices, use SharedFrameConfiguration.ForRgb565Compatibility().
    /// </summary>
    /// <param name="config">Shared frame configuration with dimensions and pixel format</param>
    /// <returns>True if initialization succeeded, false otherwise</returns>
    bool Initialize(SharedFrameConfiguration config);

    /// <summary>
    /// Render a dashboard frame with the given telemetry data to a shared frame producer.
    /// The frame will be rendered directly to the producer's pinned memory, enabling zero-copy.
    /// </summary>
    /// <param name="telemetry">Telemetry data from the game adapter</param>
    /// <param name="frameProducer">The frame producer to write to</param>
    /// <param name="telemetrySnapshot">Optional pre-snapshotted double data for lock-free rendering</param>
    /// <param name="telemetryStringSnapshot">Optional pre-snapshotted string data for lock-free rendering.
    /// When null, GaugeRateLimiter will not be used for rate-limiting number updates.</param>
    /// <returns>True if render succeeded, false if frame producer not ready</returns>
    bool RenderFrame(
        TelemetryData telemetry,
        ISharedFrameProducer frameProducer,
        ReadOnlySpan<double> telemetrySnapshot = default,
        ReadOnlySpan<string> telemetryStringSnapshot = default);

    /// <summary>
    /// Returns true if the telemetry has changed since the last RenderFrame call.
    /// Use this to decide whether to call RenderFrame from a background thread.
    /// </summary>
    /// <param name="telemetryBag">Telemetry bag to check</param>
    /// <param name="telemetryRegistry">Telemetry registry to check</param>
    /// <returns>True if bound telemetry properties have changed since last render</returns>
    bool HasBoundTelemetryChanged(PropertyBag telemetryBag, PropertyRegistry telemetryRegistry);

    /// <summary>
    /// Render the idle screen to the shared frame. The shape depends on IdleBehavior:
    /// generated logo, cleared display, waiting text, or a trusted local asset file.
    /// Always renders directly, bypassing throttle - idle screen updates are infrequent.
    /// </summary>
    /// <param name="frameProducer">Frame producer to write to</param>
    /// <returns>True if written, false if nothing was produced (ClearDisplay, not initialized)</returns>
    bool RenderIdleScreen(ISharedFrameProducer frameProducer);

    /// <summary>
    /// Repeat the last produced dashboard frame to the shared frame producer.
    /// Used when a hub goes temporarily stale and the firmware still needs bytes.
    /// </summary>
    /// <param name="frameProducer">Frame producer to write to</param>
    /// <returns>True if a cached frame was repeated, false if unavailable.</returns>
    bool RepeatLastFrame(ISharedFrameProducer frameProducer);

    /// <summary>
    /// Clear the manager-owned frame source(s) for this shared-frame session.
    /// Actual hardware black output is owned by SharedAccess/firmware idle handling.
    /// </summary>
    /// <param name="frameProducer">Frame producer to clear</param>
    void Clear(ISharedFrameProducer frameProducer);

    /// <summary>
    /// Render a test pattern to verify the shared frame pipeline works.
    /// Fills the frame with a solid color based on sequence number.
    /// </summary>
    /// <param name="frameProducer">Frame producer to write to</param>
    /// <returns>True if written, false if frame producer not ready</returns>
    bool RenderTestPattern(ISharedFrameProducer frameProducer);

    /// <summary>
    /// Render a frame with telemetry data and return a WriteableBitmap for preview display.
    /// Renders directly to the returned bitmap using zero-copy VisualSandbox rendering.
    /// The pipeline is initialized with the bitmap's dimensions.
    /// </summary>
    /// <param name="telemetry">Telemetry data from the game adapter</param>
    /// <returns>WriteableBitmap containing the rendered dashboard</returns>
    WriteableBitmap RenderFrameForPreview(TelemetryData telemetry);

    /// <summary>
    /// Render an idle screen to a WriteableBitmap for preview display.
    /// Initializes the pipeline with default 800x480 size if not already initialized.
    /// </summary>
    /// <returns>WriteableBitmap containing the idle screen</returns>
    WriteableBitmap RenderIdleScreenForPreview();

    /// <summary>
    /// Render the current idle screen at the actual connected device's dimensions.
    /// Used on device connect to show the idle screen at full resolution.
    /// </summary>
    /// <returns>WriteableBitmap at device resolution containing the idle screen</returns>
    WriteableBitmap RenderIdleScreenSnapshot();

    /// <summary>
    /// Initialize the render pipeline for preview mode with the embedded dimensions.
    /// Used to lazily initialize the preview without a full SharedFrameConfiguration.
    /// </summary>
    /// <param name="width">Width of the preview</param>
    /// <param name="height">Height of the preview</param>
    /// <returns>True if initialization succeeded</returns>
    bool InitializeForPreview(int width, int height);

    /// <summary>
    /// Render a frame and return a WriteableBitmap directly.
    /// Used for UI preview display - no shared memory frame production needed.
    /// </summary>
    /// <param name="telemetry">Telemetry data from the game adapter</param>
    /// <param name="frameProducer">Frame producer to write to (for actual device output)</param>
    /// <returns>WriteableBitmap containing the rendered dashboard</returns>
    WriteableBitmap RenderFrameWithPreview(TelemetryData telemetry, ISharedFrameProducer frameProducer);

    /// <summary>
    /// Returns true when the owning window has a visible preview that wants the off-thread
    /// owner thread to keep populating LatestPreviewFrame. Avoids maintaining a shadow buffer
    /// when no preview is displayed.
    /// </summary>
    bool PreviewRequested { get; set; }

    /// <summary>
    /// Returns a small WriteableBitmap snapshot of the most recent successfully rendered frame,
    /// or null if no frame has been produced yet.
    /// Thumbnail is scaled-down from the engine's actual pixel format to the requested max
    /// dimensions; free to cache (e.g. per sandbox in PreviewSetupViewModel).
    /// Safe to call from any thread (T9.5).
    /// </summary>
    WriteableBitmap? CaptureLastFrameThumbnail(int maxWidth, int maxHeight);

    /// <summary>
    /// The most recently produced WPF preview frame, or null until the first off-thread
    /// render has completed. The instance may be reused for subsequent updates (double-
    /// buffered); always-render callers should use RenderFrameForPreview instead, which
    /// renders synchronously. Updates here fire PreviewFrameUpdated on the dispatcher,
    /// so consumers must not change context reactions (SetAlwaysRender, etc.) based on it.
    /// </summary>
    WriteableBitmap? LatestPreviewFrame { get; }

    /// <summary>
    /// Raised on the dispatcher thread when LatestPreviewFrame has been replaced by a
    /// fresh render. Subscribers should refresh their cached reference and re-bind in
    /// the same handler — never rebind from inside LatestPreviewFrame during setter
    /// (the value is already the new instance, so a re-render isn't triggered).
    /// </summary>
    event Action? PreviewFrameUpdated;
}
