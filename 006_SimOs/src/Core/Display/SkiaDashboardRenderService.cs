/*
 * Renders dashboard frames, idle screens and test patterns with Skia into one pixel buffer and
 * hands it to a shared frame producer, optionally mirroring the surface into WPF bitmaps for
 * previews. Initialize must run first: it creates the frame renderer's surface, sizes the pixel
 * buffer and loads the idle-screen assets, and every render method returns false or null until it
 * has. Dashboard frames fill a reused DashboardFrameInputs from the resolved layout (fixed, then
 * feed, then the manager's current one), pass it through the trust gate, and let
 * DashboardFrameRenderer compose and convert. Idle and test screens draw straight onto the same
 * surface and are converted here. The feed layout is resolved from the manager's catalog under a
 * lock and re-resolved when that catalog changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Rendering.Frames;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Dashboard.Templates;
using SimOs.Core.Display.IdleScreens;
using SimOs.Core.Logging;
using SimOs.Display.Contracts;
using SimOs.Models;
using SimOs.Services.Sharing;
using SkiaSharp;

namespace SimOs.Core.Display
{
    /// <summary>
    /// Skia-based rendering service optimized for 800x480 dashboard displays.
    /// Directly renders to byte arrays compatible with shared memory.
    /// </summary>
    public sealed class SkiaDashboardRenderService : IDashboardRenderService, IDisposable, IDeviceDashboardRenderTarget
    {
        /// <summary>
        /// Failures are logged on the 1st consecutive failure and then on every 600th (600, 1200,
        /// ...), so a renderer that fails every frame does not flood the log.
        /// </summary>
        private const int FailureLogInterval = 600;

        // Idle-screen geometry on the 800x480 design canvas: the logo fills its box, the tagline
        // spans the logo's width and the status line spans its own band below it.
        private const float IdleDesignWidth = 800f;
        private const float IdleDesignHeight = 480f;
        /// <summary>
        /// The logo box spans 422 x 134 design units (611 - 189 by 294 - 160), and the logo is
        /// fitted inside it by CalculateLogoDestination.
        /// </summary>
        private const float IdleLogoBoxLeft = 189f, IdleLogoBoxTop = 160f;
        private const float IdleLogoBoxRight = 611f, IdleLogoBoxBottom = 294f;
        private const float IdleTaglineCapHeight = 13f;
        /// <summary>
        /// A horizontal glyph stretch: the tagline font is 1.35 times wider than its size alone
        /// would make it, while the status font below is compressed to 0.8.
        /// </summary>
        private const float IdleTaglineScaleX = 1.35f;
        private const float IdleTaglineBaseline = 320f;
        private const float IdleStatusCapHeight = 14f;
        private const float IdleStatusScaleX = 0.8f;
        private const float IdleStatusLeft = 232f, IdleStatusRight = 574f, IdleStatusBaseline = 360f;
        private const string IdleTagline = "TALNERIA SIM INDUSTRIES";
        private const string IdleStatusConnected = "CONNECTED.";
        /// <summary>
        /// The leading space belongs to this second segment, because DrawSpreadText joins both
        /// segments into one evenly spaced run.
        /// </summary>
        private const string IdleStatusWaiting = " WAITING FOR TELEMETRY";
        private static readonly SKColor IdleStatusConnectedColor = new((byte)0x3C, (byte)0xFF, (byte)0x00);
        private static readonly SKColor IdleStatusWaitingColor = new((byte)0x70, (byte)0x70, (byte)0x70);
        private const string IdleFontFileName = "Oxanium-SemiBold.ttf";

        private readonly SkiaDashboardLayerCompositor _compositor;
        private readonly IDashboardManager? _dashboardManager;
        private readonly ILoggerAdapter<SkiaDashboardRenderService> _logger;
        private readonly IdleScreenLibrary? _idleScreenLibrary;
        private readonly DeviceDashboardPropertyFeed? _deviceFeed;
        private readonly IdleScreenCompositor? _idleScreenCompositor;
        private readonly DashboardFrameRenderer _frameRenderer;
        private readonly IFlagIndicatorManager? _previewFlags;
        private readonly IDashboardTrust? _trust;
        private SharedFrameConfiguration? _config;
        /// <summary>
        /// The first eight hex digits of a new GUID, fixed for this instance, so that every preview
        /// renderer gets its own shared-memory name in InitializeForPreview.
        /// </summary>
        private readonly string _previewSharedMemorySuffix = Guid.CreateVersion7().ToString("N")[..8];
        /// <summary>
        /// Surface description (size, BGRA, premultiplied) taken from the last configuration, and
        /// used only to create the idle snapshot surface.
        /// </summary>
        private SKImageInfo _imageInfo;
        /// <summary>
        /// Transfer buffer that is written to the frame producer. Its length comes from the frame
        /// renderer's FrameBytes, so it follows the negotiated pixel format and not simply
        /// width*height*4.
        /// </summary>
        private byte[]? _pixelBuffer;
        /// <summary>
        /// Consecutive RenderFrame failures. A wedged renderer fails identically every frame, so
        /// errors are counted instead of logged per frame.
        /// </summary>
        private int _consecutiveRenderFailures;
        /// <summary>
        /// Preview bitmap that is reused across frames, so LatestPreviewFrame keeps pointing at the
        /// same object until the configured size changes.
        /// </summary>
        private WriteableBitmap? _writeableBitmap;
        private SkiaSharp.SKBitmap? _logoBitmap;
        /// <summary>
        /// Pixel bounds of the logo's non-transparent content, computed once per load so the logo
        /// screen can fit the letterforms rather than the whole PNG canvas.
        /// </summary>
        private SKRectI _logoContentBounds;
        private SKTypeface? _idleTypeface;
        private SkiaDashboardRenderContext? _renderContext;

        /// <summary>
        /// Identity of the car whose pod cycle states are in use ("sim" + "\x1F" + car path), or
        /// null before the first car. Cycle positions mean nothing against another car, so a
        /// different car resets them.
        /// </summary>
        private string? _cycleStateCarIdentity;

        /// <summary>
        /// Tracks which telemetry slots the current layout binds, so HasBoundTelemetryChanged can
        /// report changes to those slots only.
        /// </summary>
        private readonly BoundSlotMaskCache _boundSlotMaskCache = new();
        /// <summary>
        /// One inputs object is refilled before every composition. FillFrameInputs sets every field
        /// each time, so nothing from the previous frame or layout carries over.
        /// </summary>
        private readonly DashboardFrameInputs _frameInputs = new();
        private readonly FlagPresence _previewFlagPresence = new();
        /// <summary>
        /// Serializes writes to the feed layout id and resolved layout between the FeedLayoutId
        /// setter and catalog-change callbacks.
        /// </summary>
        private readonly object _feedLayoutLock = new();
        private string? _feedLayoutId;
        private DashboardLayout? _feedLayout;
        /// <summary>
        /// The last layout object the trust gate reported as withheld. It is compared by reference
        /// so that the report is not repeated every frame.
        /// </summary>
        private DashboardLayout? _withheldLayout;
        /// <summary>
        /// Separate surface for idle snapshots, so that drawing one never overwrites the live frame
        /// on the renderer's surface. Initialize disposes it because its size may change.
        /// </summary>
        private SKSurface? _idleSnapshotSurface;
        /// <summary>
        /// Layout id plus frame and shared-memory sizes of the last logged composition. The default
        /// tuple means nothing has been logged yet.
        /// </summary>
        private (string LayoutId, int FrameWidth, int FrameHeight, int ShmWidth, int ShmHeight) _loggedComposition;

        /// <summary>
        /// Dashboard layout name from settings (e.g., "Default", "DefaultBlackOrange", etc.)
        /// </summary>
        public string DashboardStyle { get; set; } = "Default";

        /// <summary>
        /// Logger and compositor are required. Every other service is optional, and each feature
        /// built on one (layout resolution, idle documents, device feed, preview flags, trust
        /// gating) is skipped when it is null.
        /// </summary>
        public SkiaDashboardRenderService(
            ILoggerAdapter<SkiaDashboardRenderService> logger,
            SkiaDashboardLayerCompositor compositor,
            IDashboardManager? dashboardManager = null,
            IdleScreenLibrary? idleScreenLibrary = null,
            DeviceDashboardPropertyFeed? deviceFeed = null,
            IFlagIndicatorManager? previewFlags = null,
            IDashboardTrust? trust = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _compositor = compositor ?? throw new ArgumentNullException(nameof(compositor));
            _frameRenderer = new DashboardFrameRenderer(_compositor);
            _dashboardManager = dashboardManager;
            _idleScreenLibrary = idleScreenLibrary;
            _deviceFeed = deviceFeed;
            _previewFlags = previewFlags;
            _trust = trust;
            if (_dashboardManager is not null)
            {
                // Catalog changes re-resolve the feed layout. Dispose removes this handler, so the
                // manager stops holding a reference to this instance.
                _dashboardManager.LayoutCatalogChanged += OnLayoutCatalogChanged;
            }
            if (idleScreenLibrary is not null)
            {
                // Custom idle screens can only be drawn when a library is supplied, and its path
                // resolver is what the compositor uses to find images.
                _idleScreenCompositor = new IdleScreenCompositor(idleScreenLibrary.ResolveImagePath, logger);
            }
        }

        /// <summary>
        /// Exposes the renderer that owns the surface, dirty-region tracking and pixel conversion
        /// that this service drives.
        /// </summary>
        internal DashboardFrameRenderer FrameRenderer => _frameRenderer;

        /// <summary>
        /// A view of the last converted frame bytes, which is empty before Initialize and after
        /// Dispose.
        /// </summary>
        internal ReadOnlySpan<byte> FramePixels => _pixelBuffer;

        /// <summary>
        /// The drawing surface belongs to the frame renderer. Idle, fallback and test drawing go
        /// onto it directly and are converted through ConvertSurfaceToPixelBuffer or
        /// ConvertAndTrack.
        /// </summary>
        private SKSurface? Surface => _frameRenderer.Surface;

        /// <summary>
        /// Check if the service is initialized
        /// </summary>
        public bool IsInitialized => _config != null && Surface != null;
        /// <summary>
        /// Forwarded from the compositor, so a caller can keep rendering while an animation is
        /// running even if telemetry is idle.
        /// </summary>
        public bool HasActiveAnimations => _compositor.HasActiveAnimations;
        /// <summary>
        /// Selects which idle screen DrawIdleScreen and RenderIdleScreen produce. ClearDisplay
        /// skips drawing altogether in RenderIdleScreen.
        /// </summary>
        public IdleBehavior IdleBehavior { get; set; }
        /// <summary>
        /// Only consulted for ShowCustomScreen. When it is null or not found in the library, the
        /// logo screen is drawn instead.
        /// </summary>
        public Guid? CustomIdleScreenId { get; set; }

        /// <summary>
        /// Overrides the layout used for preview rendering only.
        /// </summary>
        public string? PreviewLayoutId { get; set; }

        /// <summary>
        /// Id of the layout the frame feed renders. Setting it resolves the layout from the
        /// available catalog.
        /// </summary>
        public string? FeedLayoutId
        {
            get => _feedLayoutId;
            set
            {
                lock (_feedLayoutLock)
                {
                    // An ordinal comparison, so a repeated assignment of the same id does not
                    // search the catalog again. Ids that differ only in case count as different.
                    if (string.Equals(_feedLayoutId, value, StringComparison.Ordinal))
                    {
                        return;
                    }
                    _feedLayoutId = value;
                    // Can resolve to null when the id is null, when there is no manager, or when
                    // neither an exact nor a colorway match exists. The frame then falls back to
                    // the current layout.
                    _feedLayout = ResolveLayoutById(value);
                }
            }
        }

        /// <summary>
        /// Layout pinned for this instance; it takes precedence over the feed and current layouts.
        /// </summary>
        public DashboardLayout? FixedLayout { get; init; }

        /// <summary>
        /// The layout currently resolved for the frame feed.
        /// </summary>
        public DashboardLayout? FeedLayout => _feedLayout;
        /// <summary>
        /// Last step of the layout precedence. It is null when no manager was supplied.
        /// </summary>
        public DashboardLayout? CurrentLayout => _dashboardManager?.CurrentLayout;

        /// <summary>Whether RenderFrame also refreshes the preview bitmap after writing a frame.</summary>
        public bool PreviewRequested { get; set; }

        /// <summary>Latest dashboard frame on the UI thread (see LatestPreviewFrame).</summary>
        public WriteableBitmap? LatestPreviewFrame => _writeableBitmap;

        /// <summary>
        /// Raised after RenderFrame copies a written frame into the preview bitmap, only when
        /// PreviewRequested is set.
        /// </summary>
        public event Action? PreviewFrameUpdated;

        /// <summary>
        /// Active screen index passed to dashboard composition.
        /// </summary>
        public int ActiveScreenIndex { get; set; }

        /// <summary>
        /// Passed into frame composition for feed frames. Preview overrides render without it.
        /// </summary>
        public IDashboardHitTestMap? HitTestMap { get; set; }

        /// <summary>
        /// Initialize the rendering service with shared memory configuration
        /// </summary>
        public bool Initialize(SharedFrameConfiguration config)
        {
            // A null config throws instead of returning false. Every other failure is logged and
            // reported as false.
            ArgumentNullException.ThrowIfNull(config);

            try
            {
                _config = config;
                // Stored for the idle snapshot surface. The main surface is created by the frame
                // renderer from the same width and height.
                _imageInfo = new SKImageInfo(config.Width, config.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                // The old snapshot surface may have the previous size. It is dropped so the next
                // RenderIdleScreenSnapshot recreates it from the new image info.
                _idleSnapshotSurface?.Dispose();
                _idleSnapshotSurface = null;

                // Skia surface and pixel buffer in device row order.
                if (!_frameRenderer.Initialize(config.Width, config.Height, config.PixelFormat))
                {
                    _logger.LogError("Failed to create SKSurface");
                    return false;
                }

                // Allocated after the renderer is initialized because FrameBytes depends on its
                // format. A failed renderer initialization leaves any previous buffer in place.
                _pixelBuffer = new byte[_frameRenderer.FrameBytes];

                // Start with no WPF preview bitmap; LatestPreviewFrame builds one if ever requested.
                _writeableBitmap = null;

                // Load the SimOS logo
                LoadLogo();

                _logger.LogInformation("Skia render service initialized: {Width}x{Height}, {Format}", 
                                     config.Width, config.Height, config.PixelFormat);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to initialize Skia render service: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Initialize the renderer for preview purposes.
        /// </summary>
        public bool InitializeForPreview(int width, int height)
        {
            // Preview renderers always use BGRA32 at 60 fps. The name suffix keeps two preview
            // instances in one process from sharing a memory name.
            var config = new SharedFrameConfiguration
            {
                Width = width,
                Height = height,
                PixelFormat = SharedFramePixelFormat.Bgra32,
                SharedMemoryName = "Preview_" + _previewSharedMemorySuffix,
                TargetFps = 60
            };
            return Initialize(config);
        }

        /// <summary>
        /// Render the current dashboard frame and write to shared memory
        /// </summary>
        public bool RenderFrame(
            TelemetryData telemetry,
            ISharedFrameProducer frameProducer,
            ReadOnlySpan<double> telemetrySnapshot = default,
            ReadOnlySpan<string> telemetryStringSnapshot = default)
        {
            // Every buffer and surface the frame path needs is checked before the try block, so an
            // uninitialized or disposed service returns false without counting as a failure.
            if (!IsInitialized || _config == null || Surface == null || _pixelBuffer == null)
            {
                return false;
            }

            try
            {
                // Compose the dashboard frame and convert it to the negotiated pixel buffer.
                bool rendered = RenderDashboardFrame(
                    telemetry,
                    telemetrySnapshot,
                    telemetryStringSnapshot);

                // A frame that did not render carries no dirty regions.
                frameProducer.SetDirtyRegions(rendered ? _frameRenderer.DirtyRegions : []);

                // Write to shared memory (non-blocking)
                bool written = frameProducer.TryWriteFrame(_pixelBuffer);
                if (written && PreviewRequested)
                {
                    // The preview copy runs only after a successful write, so a frame the producer
                    // rejected never reaches the preview event.
                    CopySurfaceToWriteableBitmap();
                    PreviewFrameUpdated?.Invoke();
                }
                // Any call that does not throw resets the streak, including one where the producer
                // declined the write.
                _consecutiveRenderFailures = 0;
                return written;
            }
            catch (Exception ex)
            {
                _consecutiveRenderFailures++;
                // Example: failures 1, 2, ..., 599 log only at 1. Failure 600 logs again and
                // carries the running count in the message.
                if (_consecutiveRenderFailures == 1 || _consecutiveRenderFailures % FailureLogInterval == 0)
                {
                    _logger.LogError($"Error rendering dashboard frame (failure {_consecutiveRenderFailures} in a row): {ex}");
                }
                return false;
            }
        }

        /// <summary>
        /// True when telemetry bound by the frame layout changed since the last call.
        /// </summary>
        public bool HasBoundTelemetryChanged(PropertyBag telemetryBag, PropertyRegistry telemetryRegistry)
        {
            // Uses the same precedence as ResolveFrameLayout: fixed, then feed, then current. A
            // null layout is passed through to the cache as it is.
            return _boundSlotMaskCache.HasBoundChange(FixedLayout ?? _feedLayout ?? _dashboardManager?.CurrentLayout, telemetryBag, telemetryRegistry);
        }

        /// <summary>
        /// Render one frame for preview purposes (without writing to shared memory)
        /// Returns the rendered frame as a WPF bitmap
        /// </summary>
        public WriteableBitmap? RenderFrameForPreview(TelemetryData telemetry)
        {
            if (!IsInitialized || _config == null || Surface == null)
            {
                return null;
            }

            try
            {
                // Updates the preview flag indicator from the telemetry's flag state at the
                // current UTC time before composing, so the preview shows the flag alongside the
                // frame.
                _previewFlags?.ShowFlag(_previewFlagPresence.Resolve(telemetry, DateTimeOffset.UtcNow));
                // Composes onto the surface only. The pixel buffer and the shared memory keep the
                // last real frame.
                ComposePreviewDashboard(telemetry, ResolvePreviewLayout());

                // Copy Skia surface to WriteableBitmap for WPF preview
                return CopySurfaceToWriteableBitmap();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error rendering frame for preview: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Draws the selected idle screen onto the live surface, which replaces whatever frame was
        /// there, and returns the shared preview bitmap.
        /// </summary>
        public WriteableBitmap? RenderIdleScreenForPreview()
        {
            if (!IsInitialized || _config == null || Surface == null)
            {
                return null;
            }

            try
            {
                DrawIdleScreen(Surface.Canvas);
                return CopySurfaceToWriteableBitmap();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error rendering idle screen for preview: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same steps as RenderFrame, but with no telemetry snapshots, no failure counting, and a
        /// returned preview bitmap instead of a flag. A declined write returns null.
        /// </summary>
        public WriteableBitmap? RenderFrameWithPreview(TelemetryData telemetry, ISharedFrameProducer frameProducer)
        {
            if (!IsInitialized || _config == null || Surface == null || _pixelBuffer == null)
            {
                return null;
            }

            try
            {
                // Compose the dashboard frame into the Skia surface
                bool rendered = RenderDashboardFrame(telemetry, ReadOnlySpan<double>.Empty, ReadOnlySpan<string>.Empty);

                // A frame that did not render carries no dirty regions.
                frameProducer.SetDirtyRegions(rendered ? _frameRenderer.DirtyRegions : []);

                // Write to shared memory
                bool written = frameProducer.TryWriteFrame(_pixelBuffer);
                if (!written) return null;

                // Capture for WPF preview
                return CopySurfaceToWriteableBitmap();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error rendering frame with preview: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Render and send an idle screen when no telemetry is available.
        /// </summary>
        public bool RenderIdleScreen(ISharedFrameProducer frameProducer)
        {
            // Initialization is checked the same way as in RenderFrame, so an uninitialized
            // service neither draws nor writes.
            if (!IsInitialized || _config == null || Surface == null || _pixelBuffer == null)
            {
                return false;
            }

            try
            {
                // Idle screens draw full-frame, so clear any partial update regions.
                _frameRenderer.RequireFullFrame();

                if (IdleBehavior == IdleBehavior.ClearDisplay)
                {
                    // ClearDisplay zeroes the transfer buffer and sends it without touching the
                    // surface, so a later preview or thumbnail still reads the previous surface
                    // content.
                    Array.Clear(_pixelBuffer, 0, _pixelBuffer.Length);
                    return frameProducer.TryWriteFrame(_pixelBuffer);
                }

                // Render the idle screen to the Skia surface
                DrawIdleScreen(Surface.Canvas);

                // The idle screen still uses the shared compositor's negotiated upload.
                ConvertSurfaceToPixelBuffer();

                return frameProducer.TryWriteFrame(_pixelBuffer);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error rendering idle screen: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns a frozen bitmap drawn on its own surface, so it neither disturbs the live frame
        /// nor needs a frame producer or the main surface.
        /// </summary>
        public WriteableBitmap? RenderIdleScreenSnapshot()
        {
            if (!IsInitialized || _config == null)
            {
                return null;
            }

            try
            {
                // Created lazily once and then reused. If creation fails, null is returned and
                // creation is tried again on the next call.
                _idleSnapshotSurface ??= SKSurface.Create(_imageInfo);
                if (_idleSnapshotSurface == null)
                {
                    return null;
                }

                DrawIdleScreen(_idleSnapshotSurface.Canvas);
                return CopySurfaceToFrozenBitmap(_idleSnapshotSurface, _config.Width, _config.Height);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error rendering idle screen snapshot: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Re-write the last composed frame with no dirty regions.
        /// </summary>
        public bool RepeatLastFrame(ISharedFrameProducer frameProducer)
        {
            // A null producer throws. An uninitialized service returns false.
            ArgumentNullException.ThrowIfNull(frameProducer);
            if (!IsInitialized || _pixelBuffer == null)
            {
                return false;
            }
            // An empty region list signals that nothing changed, while the whole unchanged buffer
            // is still delivered.
            frameProducer.SetDirtyRegions([]);
            return frameProducer.TryWriteFrame(_pixelBuffer);
        }

        /// <summary>
        /// Clear the display (all black)
        /// </summary>
        public void Clear(ISharedFrameProducer frameProducer)
        {
            // Only the pixel buffer is required, so this works even when the surface is gone, and
            // does nothing after Dispose.
            if (_pixelBuffer == null)
            {
                return;
            }

            Array.Clear(_pixelBuffer, 0, _pixelBuffer.Length);
            // Marked full-frame so that the black frame replaces the whole display rather than
            // some regions only.
            _frameRenderer.RequireFullFrame();
            frameProducer.TryWriteFrame(_pixelBuffer);
        }

        /// <summary>
        /// Render a test pattern to verify display connectivity
        /// </summary>
        public bool RenderTestPattern(ISharedFrameProducer frameProducer)
        {
            // Initialization is checked the same way as in RenderFrame. On success the written
            // result is logged at information level.
            if (!IsInitialized || _config == null || Surface == null || _pixelBuffer == null)
            {
                return false;
            }

            try
            {
                // Draw the test pattern
                RenderTestPatternToCanvas(Surface.Canvas);

                // Convert to pixel buffer
                ConvertSurfaceToPixelBuffer();

                // Test patterns are full-frame, no need for dirty regions
                _frameRenderer.RequireFullFrame();

                // Write to shared memory
                bool written = frameProducer.TryWriteFrame(_pixelBuffer);
                // Logged every time, because test patterns are sent on demand and not once per
                // frame.
                _logger.LogInformation("Test pattern rendered and sent: {Result}", written);
                return written;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error rendering test pattern: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Composite the dashboard into an external canvas, scaled to displaySize. Returns the
        /// composite's design-space geometry.
        ///
        /// layout defaults to the feed layout, then the current one.
        /// </summary>
        public DesignFrameGeometry? RenderToCanvas(SKCanvas canvas, SKSize displaySize,
            TelemetryData telemetry, DesignRenderOptions? designOptions = null, DashboardLayout? layout = null)
        {
            // An explicit layout wins over the feed layout, then the current one. FixedLayout is
            // not consulted here, unlike in the frame path.
            var composed = layout ?? _feedLayout ?? _dashboardManager?.CurrentLayout;
            if (composed is null)
            {
                // With no layout at all, the external canvas is cleared to black and null is
                // returned so that callers know no geometry exists.
                canvas.Clear(SKColors.Black);
                return null;
            }

            // External canvases pass the same trust gate as frames, so a withheld layout is drawn
            // as the built-in fallback here as well.
            composed = AllowedInApp(composed);
            // Cycle states come only from a concrete DashboardManager. Any other manager gets a
            // fresh empty dictionary.
            var cycleStates = _dashboardManager is DashboardManager manager ? manager.GetCycleStates() : new Dictionary<string, int>();
            // A single render context is reused across calls. Reset with no telemetry snapshot
            // means the compositor works from the TelemetryData object alone.
            _renderContext ??= new SkiaDashboardRenderContext();
            _renderContext.Reset(
                composed,
                composed.Theme,
                displaySize,
                cycleStates,
                designOptions?.ActiveScreenIndex ?? ActiveScreenIndex,
                telemetrySnapshot: null,
                telemetrySnapshotLength: 0,
                telemetryStringSnapshot: null,
                telemetryStringSnapshotLength: 0);
            // Measurement preferences also need the concrete DashboardManager. Otherwise they stay
            // at their default value.
            _renderContext.MeasurementPreferences = _dashboardManager is DashboardManager d
                ? d.GetMeasurementPreferences()
                : default;
            _renderContext.DesignOptions = designOptions;

            // Renders into the caller's canvas at displaySize, so the service's own surface, pixel
            // buffer and frame inputs stay untouched.
            _compositor.Render(canvas, telemetry, _renderContext);
            return _renderContext.DesignGeometry;
        }

        /// <summary>
        /// The layer compositor behind this service.
        /// </summary>
        public SkiaDashboardLayerCompositor Compositor => _compositor;

        /// <summary>
        /// Hands the selected device (null on unplug) and its joystick to the device feed.
        /// </summary>
        public void SetDeviceContext(IUsbDeviceAdapter? adapter, DeviceSettings? settings = null)
        {
            // The joystick is set before the device. A null adapter clears both, and nothing
            // happens when no feed was supplied.
            _deviceFeed?.SetJoystick(adapter?.Joystick);
            _deviceFeed?.SetDevice(adapter, settings);
        }

        /// <summary>
        /// Disposes only what this instance created or loaded. The injected compositor and services
        /// are left as they are. After this, IsInitialized is false and every render call returns
        /// early.
        /// </summary>
        public void Dispose()
        {
            if (_dashboardManager is not null)
            {
                _dashboardManager.LayoutCatalogChanged -= OnLayoutCatalogChanged;
            }
            _frameRenderer.Dispose();
            _idleSnapshotSurface?.Dispose();
            _idleSnapshotSurface = null;
            _idleScreenCompositor?.Dispose();
            _logoBitmap?.Dispose();
            _logoBitmap = null;
            _idleTypeface?.Dispose();
            _idleTypeface = null;
            _writeableBitmap = null; // Let GC handle this
            _pixelBuffer = null;
            _config = null;
        }

        /// <summary>
        /// The same precedence as elsewhere: fixed layout, then feed layout, then the manager's
        /// current layout, or null when neither a layout nor a manager exists.
        /// </summary>
        internal DashboardLayout? ResolveFrameLayout()
        {
            var layout = FixedLayout ?? _feedLayout;
            if (layout is null)
            {
                if (_dashboardManager is null) return null;
                layout = _dashboardManager.CurrentLayout;
            }
            return layout;
        }

        /// <summary>
        /// A preview override wins when it resolves. Otherwise this falls back to the layout the
        /// frame feed would use.
        /// </summary>
        internal DashboardLayout? ResolvePreviewOrFrameLayout() => ResolvePreviewLayout() ?? ResolveFrameLayout();

        /// <summary>
        /// The same flag resolution RenderFrameForPreview performs, exposed for callers that
        /// compose previews themselves.
        /// </summary>
        internal void ShowPreviewFlag(TelemetryData telemetry) =>
            _previewFlags?.ShowFlag(_previewFlagPresence.Resolve(telemetry, DateTimeOffset.UtcNow));

        /// <summary>
        /// Returns whether the renderer reports a rendered frame. The caller decides from that
        /// whether its dirty regions are sent.
        /// </summary>
        private bool RenderDashboardFrame(TelemetryData telemetry, ReadOnlySpan<double> telemetrySnapshot, ReadOnlySpan<string> telemetryStringSnapshot)
        {
            if (_config == null || _pixelBuffer == null || Surface == null)
            {
                return false;
            }

            // A fixed layout or any manager selects the compositor path. With neither, there is no
            // layout to compose, and the built-in text fallback is drawn.
            if (FixedLayout is not null || _dashboardManager is not null)
            {
                // The null-forgiving operator relies on the branch condition: a fixed layout or a
                // manager is present, so ResolveFrameLayout has a source to return.
                FillFrameInputs(telemetry, ResolveFrameLayout()!, HitTestMap);
                LogCompositionOnChange(_frameInputs.Layout, _config);
                // Render composes, converts into _pixelBuffer and tracks dirty regions in one
                // call. Only its Rendered flag is used here.
                return _frameRenderer.Render(
                    telemetry, _frameInputs, telemetrySnapshot, telemetryStringSnapshot, _pixelBuffer).Rendered;
            }
            else
            {
                // The fallback path clears and draws itself, and then ConvertAndTrack converts the
                // surface and still updates dirty-region tracking.
                Surface.Canvas.Clear(SKColors.Black);
                RenderFallbackDashboard(Surface.Canvas, telemetry);
                return _frameRenderer.ConvertAndTrack(_pixelBuffer).Rendered;
            }
        }

        /// <summary>
        /// Log the first composition per layout and frame configuration.
        /// </summary>
        private void LogCompositionOnChange(DashboardLayout layout, SharedFrameConfiguration config)
        {
            // The identity combines the layout with both the renderer's frame size and the
            // configured shared-memory size, so a change in either logs again.
            var identity = (layout.Id, FrameWidth: _frameRenderer.Width, FrameHeight: _frameRenderer.Height, ShmWidth: config.Width, ShmHeight: config.Height);
            // Only the previous identity is compared, so switching between layouts A, B and back
            // to A logs three times.
            if (identity == _loggedComposition) return;
            _loggedComposition = identity;
            _logger.LogInformation("Dashboard {0} composing at {1}x{2} on {3} (frame configuration {4}x{5}).",
                layout.Id, _frameRenderer.Width, _frameRenderer.Height, config.SharedMemoryName, config.Width, config.Height);
        }

        private void ComposePreviewDashboard(TelemetryData telemetry, DashboardLayout? previewLayout)
        {
            if (_config == null || Surface == null)
            {
                return;
            }

            // This mirrors RenderDashboardFrame's branch choice but calls Compose, which leaves
            // the pixel buffer holding the last real frame.
            if (FixedLayout is not null || _dashboardManager is not null)
            {
                // A preview override gets no hit-test map, because that map is tied to the frame
                // layout. Without an override, the frame layout and its map are used.
                FillFrameInputs(telemetry, previewLayout ?? ResolveFrameLayout()!, previewLayout is null ? HitTestMap : null);
                _frameRenderer.Compose(telemetry, _frameInputs, ReadOnlySpan<double>.Empty, ReadOnlySpan<string>.Empty);
            }
            else
            {
                Surface.Canvas.Clear(SKColors.Black);
                RenderFallbackDashboard(Surface.Canvas, telemetry);
            }
        }

        private void FillFrameInputs(TelemetryData telemetry, DashboardLayout layout, IDashboardHitTestMap? hitRegions)
        {
            // Runs before the cycle states are read, so a car change resets them before this
            // composition rather than one frame later.
            ResetPodCycleStatesForCarChange(telemetry);
            _frameInputs.Layout = AllowedInApp(layout);
            // A new empty dictionary is allocated each call when the manager is not a concrete
            // DashboardManager.
            _frameInputs.CycleStates = _dashboardManager is DashboardManager manager
                ? manager.GetCycleStates()
                : new Dictionary<string, int>();
            _frameInputs.ActiveScreenIndex = ActiveScreenIndex;
            _frameInputs.MeasurementPreferences = _dashboardManager is DashboardManager d
                ? d.GetMeasurementPreferences()
                : default;
            _frameInputs.HitRegions = hitRegions;
            // Cleared on every frame fill, because design options are only meant for
            // RenderToCanvas.
            _frameInputs.DesignOptions = null;
        }

        /// <summary>
        /// Final gate before dashboard composition: a layout the trust service withholds is
        /// replaced by the built-in fallback. A withheld layout is reported once in a row.
        /// </summary>
        private DashboardLayout AllowedInApp(DashboardLayout layout)
        {
            // With no trust service every layout is allowed. Allowed layouts do not clear
            // _withheldLayout.
            if (_trust is null || _trust.MayRenderInApp(layout))
            {
                return layout;
            }
            // Notifies once per newly withheld layout object. If the same object is withheld again
            // after an allowed layout in between, it is not reported a second time.
            if (!ReferenceEquals(layout, _withheldLayout))
            {
                _withheldLayout = layout;
                _trust.NotifyWithheld(layout);
            }
            return BuiltInDashboardLayouts.Fallback;
        }

        /// <summary>
        /// Read the current Skia surface pixels into the device-ordered transfer buffer.
        /// </summary>
        private void ConvertSurfaceToPixelBuffer()
        {
            // Quietly does nothing when the service is not initialized, leaving the previous
            // buffer contents in place.
            if (Surface == null || _pixelBuffer == null)
            {
                return;
            }

            // Ensure all drawing operations are flushed
            Surface.Canvas.Flush();

            // Access the surface pixels directly
            using var pixmap = Surface.PeekPixels();
            // When the surface does not expose its pixels, the buffer keeps its previous frame,
            // and that frame is what the caller writes next.
            if (pixmap != null)
            {
                FramePixelConverter.Convert(pixmap, _frameRenderer.PixelFormat, _pixelBuffer);
            }
        }

        // Pod cycle states belong to the car being driven: when the sim or car changes, the
        // dashboard manager's cycle states are reset. The first car seen only records its identity.
        internal void ResetPodCycleStatesForCarChange(TelemetryData telemetry)
        {
            // Cycle states are only tracked when the layout is not fixed and the manager is a
            // concrete DashboardManager, since the reset goes through that type.
            if (FixedLayout is not null || _dashboardManager is not DashboardManager manager) return;
            // Null telemetry or a blank car path leaves the recorded identity unchanged, so a gap
            // in telemetry between laps of the same car does not reset anything.
            if (telemetry.IsNull || string.IsNullOrWhiteSpace(telemetry.CarPath)) return;
            // The unit-separator character keeps the two parts from running together: sim "a" with
            // car "bc" and sim "ab" with car "c" give different identities.
            var identity = telemetry.SimId + "\x1F" + telemetry.CarPath; // ordinal ids, never localized prose
            // The first car only records its identity. A later car, compared ordinally, triggers
            // the reset, and then becomes the recorded identity.
            if (_cycleStateCarIdentity is not null
                && !string.Equals(_cycleStateCarIdentity, identity, StringComparison.Ordinal))
            {
                manager.ResetPodCycleStates();
            }
            _cycleStateCarIdentity = identity;
        }

        private void OnLayoutCatalogChanged()
        {
            lock (_feedLayoutLock)
            {
                // If the id no longer resolves, the previously resolved layout is kept, so a
                // catalog refresh that briefly lacks the layout does not blank the feed.
                _feedLayout = ResolveLayoutById(_feedLayoutId) ?? _feedLayout;
            }
        }

        /// <summary>
        /// Resolves the preview override layout, or null when none is set.
        /// </summary>
        private DashboardLayout? ResolvePreviewLayout() => ResolveLayoutById(PreviewLayoutId);

        private DashboardLayout? ResolveLayoutById(string? layoutId)
        {
            // No manager or an empty id means there is no override. Callers fall back down their
            // own precedence chain.
            if (_dashboardManager is null || string.IsNullOrEmpty(layoutId)) return null;
            var layouts = _dashboardManager.AvailableLayouts;
            // An exact ordinal id match wins before any colorway interpretation of the id.
            var exact = layouts.FirstOrDefault(layout => layout.Id.Equals(layoutId, StringComparison.Ordinal));
            if (exact is not null) return exact;
            // Otherwise the id is treated as a combined key: it is split into a base id and a
            // colorway, and legacy selections are migrated before the base layout is looked up.
            var (baseId, colorwayId) = DashboardColorways.SplitKey(layoutId);
            var (migratedId, migratedColorway) = DashboardColorways.MigrateLegacySelection(baseId, colorwayId);
            var baseLayout = layouts.FirstOrDefault(layout => layout.Id.Equals(migratedId, StringComparison.Ordinal));
            // A base layout that is found is returned with the colorway applied through
            // DashboardColorways.Apply. A missing base layout yields null.
            return baseLayout is null
                ? null
                : DashboardColorways.Apply(baseLayout, migratedColorway);
        }

        /// <summary>
        /// Render a fallback dashboard when the compositor isn't available
        /// </summary>
        private void RenderFallbackDashboard(SKCanvas canvas, TelemetryData telemetry)
        {
            // Draws with the configured size rather than the surface size. Gear -1 is shown as R
            // and 0 as N, and every other value is shown as its number.
            if (_config == null) return;

            float canvasWidth = _config.Width;
            float canvasHeight = _config.Height;

            // Draw gear
            string gearText = telemetry.Gear switch
            {
                -1 => "R",
                0 => "N",
                _ => telemetry.Gear.ToString()
            };

            // Reverse and neutral get their own colors so that they stand apart from the forward
            // gears.
            var gearColor = telemetry.Gear switch
            {
                -1 => SKColors.Yellow,
                0 => SKColors.Gray,
                _ => SKColors.White
            };

            // Fonts and paints are created for each call and disposed at the end of the method,
            // because the fallback path is not expected to run every frame for long.
            using var gearFont = SkiaRenderCache.CreateFont("Consolas", 120, true);
            using var gearTextPaint = new SKPaint { Color = gearColor, IsAntialias = true };
            float gearWidth = DashRenderKit.MeasureTextWidth(gearText, "Consolas", 120, true);
            // Centred horizontally by measured width, with the baseline 30 units below mid-height.
            // Speed sits near the top and RPM sits under the gear.
            canvas.DrawText(gearText, (canvasWidth - gearWidth) / 2, canvasHeight / 2 + 30, gearFont, gearTextPaint);

            // Draw speed
            string speedText = $"{telemetry.Speed:0}";
            using var speedFont = SkiaRenderCache.CreateFont("Consolas", 48, true);
            using var speedTextPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
            float speedWidth = DashRenderKit.MeasureTextWidth(speedText, "Consolas", 48, true);
            canvas.DrawText(speedText, (canvasWidth - speedWidth) / 2, 60, speedFont, speedTextPaint);

            // Draw RPM
            string rpmText = $"{telemetry.Rpm:0}";
            using var rpmFont = SkiaRenderCache.CreateFont("Consolas", 28, true);
            using var rpmPaint = new SKPaint { Color = new SKColor(0xFF, 0xA5, 0x00), IsAntialias = true };
            float rpmWidth = DashRenderKit.MeasureTextWidth(rpmText, "Consolas", 28, true);
            canvas.DrawText(rpmText, (canvasWidth - rpmWidth) / 2, canvasHeight / 2 + 80, rpmFont, rpmPaint);
        }

        /// <summary>
        /// Draw the logo idle screen: logo, tagline and status line.
        /// </summary>
        private void RenderLogoScreen(SKCanvas canvas)
        {
            if (_config == null)
            {
                return;
            }

            // Cleared before the transform, so letterbox bands outside the scaled design area stay
            // black.
            canvas.Clear(SKColors.Black);

            // The idle design is laid out on an 800x480 canvas; preserve its aspect ratio and
            // centre it rather than stretching content to unusual dashboard resolutions.
            float scale = CalculateIdleScale(_config.Width, _config.Height);
            // Saves the canvas state so the translate and scale below are undone at
            // RestoreToCount, and later drawing on a shared canvas is unaffected.
            int saved = canvas.Save();
            // Centres the scaled design. On 1024x600 the scale is 1.25, the design becomes
            // 1000x600, and the offset is (12, 0).
            canvas.Translate((_config.Width - IdleDesignWidth * scale) / 2f, (_config.Height - IdleDesignHeight * scale) / 2f);
            canvas.Scale(scale);

            // Without a logo bitmap, this default box still sets the tagline's horizontal extent.
            var logoBox = new SKRect(IdleLogoBoxLeft, IdleLogoBoxTop, IdleLogoBoxRight, IdleLogoBoxBottom);
            if (_logoBitmap is not null)
            {
                // The PNG has transparent canvas outside its letterforms; fit its opaque content
                // into the logo box.
                var content = _logoContentBounds;
                // Fits the opaque content's aspect ratio into the logo box, so transparent padding
                // in the PNG does not shrink the visible letterforms.
                logoBox = CalculateLogoDestination(content.Width, content.Height);
                // The scale that maps content pixels to design units. Width alone is enough
                // because the fitted box keeps the content's aspect ratio.
                float logoScale = logoBox.Width / content.Width;
                // The whole bitmap is placed so that its content rectangle lands exactly on
                // logoBox. The left padding is pushed out by content.Left * logoScale, and the
                // rest extends past the box edge.
                var logoDestination = new SKRect(
                    logoBox.Left - content.Left * logoScale,
                    logoBox.Top - content.Top * logoScale,
                    logoBox.Left + (_logoBitmap.Width - content.Left) * logoScale,
                    logoBox.Top + (_logoBitmap.Height - content.Top) * logoScale);
                // Draws with Mitchell cubic resampling, because the logo is usually scaled away
                // from its native size.
                using var image = SkiaSharp.SKImage.FromBitmap(_logoBitmap);
                using var paint = new SKPaint { IsAntialias = true };
                canvas.DrawImage(image, logoDestination,
                    new SKSamplingOptions(SKCubicResampler.Mitchell),
                    paint);
            }

            // Prefer the bundled Oxanium face; text is sized by cap height.
            var typeface = _idleTypeface ?? SkiaRenderCache.GetTypeface("Oxanium", 600);
            // A 70 percent ratio would give the tagline a font size of 13 / 0.7, about 18.6, so
            // that its capitals are 13 design units tall.
            float capRatio = CapHeightRatio(typeface);
            using var taglineFont = new SKFont(typeface, IdleTaglineCapHeight / capRatio, scaleX: IdleTaglineScaleX, 0f) { Subpixel = true };
            using var statusFont = new SKFont(typeface, IdleStatusCapHeight / capRatio, scaleX: IdleStatusScaleX, 0f) { Subpixel = true };

            // The tagline spans the fitted logo's width, so it stays aligned with the logo
            // whatever its aspect ratio.
            DrawSpreadText(canvas, taglineFont, logoBox.Left, logoBox.Right, IdleTaglineBaseline,
                (IdleTagline, SKColors.White));
            // The two status segments are spread as one run across the fixed status band, each
            // drawn in its own color.
            DrawSpreadText(canvas, statusFont, IdleStatusLeft, IdleStatusRight, IdleStatusBaseline,
                (IdleStatusConnected, IdleStatusConnectedColor), (IdleStatusWaiting, IdleStatusWaitingColor));

            // Restores to the saved count, which also discards anything DrawSpreadText might have
            // left saved.
            canvas.RestoreToCount(saved);
        }

        private void DrawIdleScreen(SKCanvas canvas)
        {
            // ShowCustomScreen falls through to the logo when the custom screen cannot be drawn.
            // Any behaviour not listed gets the waiting screen.
            switch (IdleBehavior)
            {
                case IdleBehavior.ClearDisplay:
                    canvas.Clear(SKColors.Black);
                    break;
                case IdleBehavior.ShowCustomScreen when TryRenderCustomScreen(canvas):
                    break;
                case IdleBehavior.ShowCustomScreen:
                case IdleBehavior.ShowLogo:
                    RenderLogoScreen(canvas);
                    break;
                default:
                    RenderWaitingScreen(canvas);
                    break;
            }
        }

        private bool TryRenderCustomScreen(SKCanvas canvas)
        {
            // Returns false when not initialized, when there is no idle compositor, when no screen
            // id is set, or when the library has no document for the id. The caller then draws the
            // logo screen.
            if (_config is null ||
                _idleScreenCompositor is null ||
                CustomIdleScreenId is not { } screenId ||
                _idleScreenLibrary?.Find(screenId) is not { } document)
            {
                return false;
            }
            // The document is drawn at the configured size. The idle compositor handles its own
            // scaling to that size.
            _idleScreenCompositor.Draw(canvas, document, _config.Width, _config.Height);
            return true;
        }

        /// <summary>
        /// Draw waiting-for-telemetry screen (dark gray text, no logo).
        /// </summary>
        private void RenderWaitingScreen(SKCanvas canvas)
        {
            if (_config == null)
            {
                return;
            }

            canvas.Clear(SKColors.Black);
            // The text is centred on the middle of the configured frame through DrawCenteredText,
            // in a 24-unit font.
            DrawCenteredText(canvas, "Waiting for telemetry...", _config.Width / 2f, _config.Height / 2f, 24, SKColors.Gray);
        }

        /// <summary>
        /// Uniform scale by the tighter axis. 800x480 gives 1, and 1280x480 gives min(1.6, 1) = 1,
        /// so the design is centred with side bands.
        /// </summary>
        internal static float CalculateIdleScale(float displayWidth, float displayHeight)
        {
            return Math.Min(displayWidth / IdleDesignWidth, displayHeight / IdleDesignHeight);
        }

        /// <summary>
        /// Fit a logo of the given aspect inside the 422 × 134 logo box, centred in it.
        /// </summary>
        internal static SKRect CalculateLogoDestination(float logoWidth, float logoHeight)
        {
            // Box size is 422 x 134. The fitted rectangle is limited by whichever dimension runs
            // out first.
            const float boxWidth = IdleLogoBoxRight - IdleLogoBoxLeft;
            const float boxHeight = IdleLogoBoxBottom - IdleLogoBoxTop;
            float aspect = logoWidth / logoHeight;
            // Example: content 600x200 has aspect 3. The width is min(422, 134*3 = 402) = 402 and
            // the height is 134.
            float width = Math.Min(boxWidth, boxHeight * aspect);
            float height = width / aspect;
            // Centred inside the box. In that example left is 189 + (422 - 402)/2 = 199 and top
            // stays 160.
            float left = IdleLogoBoxLeft + (boxWidth - width) / 2f;
            float top = IdleLogoBoxTop + (boxHeight - height) / 2f;
            return new SKRect(left, top, left + width, top + height);
        }

        private static SKRectI FindOpaqueBounds(SKBitmap bitmap)
        {
            // Starts with an empty range (min beyond the bitmap, max at -1) so that the first
            // non-transparent pixel sets every bound.
            int minX = bitmap.Width, minY = bitmap.Height, maxX = -1, maxY = -1;
            for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
            {
                // Any non-zero alpha counts as content, so faint anti-aliased edges are included
                // in the bounds.
                if (bitmap.GetPixel(x, y).Alpha == 0) continue;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
            // Right and bottom are exclusive: opaque columns 10 through 89 give left 10, right 90
            // and width 80. A fully transparent bitmap returns its full bounds instead.
            return maxX < 0 ? new SKRectI(0, 0, bitmap.Width, bitmap.Height) : new SKRectI(minX, minY, maxX + 1, maxY + 1);
        }

        private static float CapHeightRatio(SKTypeface typeface)
        {
            // Measured at size 100, so the cap height in pixels divided by 100 is the ratio of cap
            // height to font size.
            using var f = new SKFont(typeface, 100, scaleX: 1, 0);
            float cap = f.Metrics.CapHeight;
            // Falls back to 0.7 when the typeface reports no cap height, which keeps the division
            // in RenderLogoScreen finite.
            return cap > 0 ? cap / 100f : 0.7f;
        }

        private static float MeasureAdvance(SKFont font, string text)
        {
            float width = 0;
            // Sums the width of each character measured alone, matching DrawSpreadText's
            // glyph-by-glyph pen, so kerning between characters is ignored in both places.
            foreach (char c in text) width += font.MeasureText(c.ToString());
            return width;
        }

        // Draw text glyph by glyph between left and right, with uniform extra spacing between
        // characters so the run spans the band; the run is centred between left and right.
        private static void DrawSpreadText(SKCanvas canvas, SKFont font, float left, float right,
            float baseline, params (string Text, SKColor Color)[] segments)
        {
            // Totals the advance and character count over all segments, so the spacing is uniform
            // across color changes.
            int characters = 0;
            float advance = 0;
            foreach (var (text, _) in segments)
            {
                advance += MeasureAdvance(font, text);
                characters += text.Length;
            }
            // Gaps are counted between characters only, and at least one gap is assumed. A run
            // that is already wider than the band gets zero extra spacing.
            float spacing = Math.Max(0f, (right - left - advance) / Math.Max(1, characters - 1));
            // Example: a band of 342 units and an advance of 280 over 32 characters give spacing
            // 62 / 31 = 2, so the extent is 342.
            float extent = advance + spacing * (characters - 1);
            // Centred between left and right: in the example the pen starts at 403 - 171 = 232,
            // the band's left edge. Overflowing runs spill equally past both sides.
            float pen = (left + right) / 2f - extent / 2f;
            foreach (var (text, color) in segments)
            {
                // Each segment gets a paint in its own color. The pen position carries over, so
                // the segments read as one run.
                using var paint = new SKPaint { Color = color, IsAntialias = true };
                foreach (char c in text)
                {
                    string glyph = c.ToString();
                    canvas.DrawText(glyph, pen, baseline, font, paint);
                    // Each advance is the glyph's own width plus the spacing, the same terms used
                    // to compute the extent, so the run ends at the computed right edge.
                    pen += font.MeasureText(glyph) + spacing;
                }
            }
        }

        /// <summary>
        /// Render a test pattern to the Skia surface (for display verification)
        /// </summary>
        private void RenderTestPatternToCanvas(SKCanvas canvas)
        {
            // Every size comes from the configuration. On 800x480 the seven bars are about 114.3
            // wide and 160 high.
            if (_config == null) return;

            float canvasWidth = _config.Width;
            float canvasHeight = _config.Height;

            // Clear to black
            canvas.Clear(SKColors.Black);

            // Draw rainbow color bars at top
            var colors = new[]
            {
                SKColors.White, SKColors.Yellow, SKColors.Cyan,
                SKColors.Green, SKColors.Magenta, SKColors.Red, SKColors.Blue
            };

            // The bar width is the canvas width divided evenly by the seven colors.
            float barWidth = canvasWidth / colors.Length;
            // The bars take the top third. The gradient band below them takes half of that height,
            // so on 480 lines it spans 160 to 240.
            float barHeight = canvasHeight / 3;

            for (int i = 0; i < colors.Length; i++)
            {
                var paint = SkiaRenderCache.GetFillPaint(colors[i]);
                canvas.DrawRect(i * barWidth, 0, barWidth, barHeight, paint);
            }

            // Gradient at middle
            using var gradientPaint = new SKPaint { IsAntialias = true };
            // A horizontal black-to-white ramp across the full width, clamped at the ends.
            using var shader = SKShader.CreateLinearGradient(
                new SKPoint(0, barHeight),
                new SKPoint(canvasWidth, barHeight),
                new[] { SKColors.Black, SKColors.White },
                SKShaderTileMode.Clamp);
            gradientPaint.Shader = shader;
            // After the gradient, the text content starts 20 units below the band, at 260 on a
            // 480-line canvas.
            canvas.DrawRect(0, barHeight, canvasWidth, barHeight / 2, gradientPaint);

            // Content area below gradient
            float contentY = barHeight + barHeight / 2 + 20;

            // Logo text
            DrawCenteredText(canvas, "IXTADOR simOS", canvasWidth / 2, contentY + 30, 48, SKColors.White);
            // The text lines are spaced downward from contentY. The timestamp is placed relative
            // to the bottom edge instead.
            DrawCenteredText(canvas, "Display Test Pattern", canvasWidth / 2, contentY + 80, 24, SKColors.LimeGreen);

            // Resolution and format info
            string infoText = $"{_config.Width} x {_config.Height} @ {_config.PixelFormat}";
            // Shows the configured size and pixel format, so the display can confirm what was
            // negotiated.
            DrawCenteredText(canvas, infoText, canvasWidth / 2, contentY + 115, 16, SKColors.Gray);

            // Timestamp
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // A local time with milliseconds, so consecutive test patterns look different and the
            // display visibly updates.
            DrawCenteredText(canvas, timestamp, canvasWidth / 2, canvasHeight - 30, 20, SKColors.Cyan);

            // Corner markers (red squares) to verify alignment
            float markerSize = 20;
            // A 20-unit marker in each corner shows whether the frame lands on the panel without
            // clipping or offset.
            var markerPaint = SkiaRenderCache.GetFillPaint(SKColors.Red);
            canvas.DrawRect(0, 0, markerSize, markerSize, markerPaint);
            canvas.DrawRect(canvasWidth - markerSize, 0, markerSize, markerSize, markerPaint);
            canvas.DrawRect(0, canvasHeight - markerSize, markerSize, markerSize, markerPaint);
            canvas.DrawRect(canvasWidth - markerSize, canvasHeight - markerSize, markerSize, markerSize, markerPaint);

            // White border
            var borderPaint = SkiaRenderCache.GetStrokePaint(SKColors.White, 1);
            // Offset by half a pixel so that the one-pixel stroke falls on pixel centres and stays
            // crisp along all four edges.
            canvas.DrawRect(0.5f, 0.5f, canvasWidth - 1, canvasHeight - 1, borderPaint);
        }

        /// <summary>
        /// Draw centered text at a specific position
        /// </summary>
        private static void DrawCenteredText(SKCanvas canvas, string text, float centerX, float centerY, 
                                            float fontSize, SKColor color)
        {
            // Each call creates and disposes its own font and paint. The size is in canvas units.
            using var font = SkiaRenderCache.CreateFont("Consolas", fontSize, true);
            using var paint = new SKPaint { Color = color, IsAntialias = true };

            // The width comes from the shared measuring helper with the same family, size and
            // weight, so horizontal centring matches the drawn font.
            float textWidth = DashRenderKit.MeasureTextWidth(text, "Consolas", fontSize, true);
            var metrics = font.Metrics;

            // For centered text, we need to account for the ascent and descent
            // centerY is the desired visual center of the text (accounting for descenders like 'p')
            float textHeight = metrics.Descent - metrics.Ascent;
            // Skia's ascent is negative. With an ascent of -20 and a descent of 6 the height is
            // 26, and the baseline is centerY - 13 + 20 = centerY + 7.
            float yPos = centerY - (textHeight / 2) - metrics.Ascent;

            canvas.DrawText(text, centerX - textWidth / 2, yPos, font, paint);
        }

        /// <summary>
        /// Captures the most recently composed frame as a small, frozen WPF thumbnail without
        /// rendering again. Returns null when capture is unavailable.
        /// </summary>
        public WriteableBitmap? CaptureLastFrameThumbnail(int maxWidth, int maxHeight)
        {
            // Non-positive bounds or an uninitialized service return null. The surface holds
            // whatever was last drawn: a frame, an idle screen or a test pattern.
            if (maxWidth <= 0 || maxHeight <= 0 || _config is null || Surface is null)
            {
                return null;
            }

            // Flushing first makes pending drawing visible in the peeked pixels.
            Surface.Canvas.Flush();
            using var pixmap = Surface.PeekPixels();
            if (pixmap is null)
            {
                return null;
            }

            // Assumes the surface rows are tightly packed at the configured width, which is what
            // CreateThumbnail reads.
            return CreateThumbnail(pixmap.GetPixelSpan(), _config.Width, _config.Height, maxWidth, maxHeight);
        }

        /// <summary>
        /// Nearest-neighbour downscale of a top-down BGRA32 buffer into a frozen WPF bitmap. No
        /// upscale (scale is capped at 1) and every output pixel comes from a valid source pixel.
        /// </summary>
        internal static unsafe WriteableBitmap? CreateThumbnail(
            ReadOnlySpan<byte> bgra32, int width, int height, int maxWidth, int maxHeight)
        {
            // Rejects empty sizes and a buffer shorter than width*height*4, so the pointer reads
            // below stay inside the source.
            if (maxWidth <= 0 || maxHeight <= 0 || width <= 0 || height <= 0 ||
                bgra32.Length < width * height * 4)
            {
                return null;
            }

            // Example: 800x480 into at most 200x200 gives min(0.25, 0.4167, 1) = 0.25, so the
            // thumbnail is 200x120.
            var scale = Math.Min(Math.Min((double)maxWidth / width, (double)maxHeight / height), 1.0);
            // Truncation toward zero, clamped to at least one pixel, so a very small scale still
            // produces a 1x1 bitmap.
            var thumbWidth = Math.Max(1, (int)(width * scale));
            var thumbHeight = Math.Max(1, (int)(height * scale));

            // The bitmap is created at 96 DPI, so WPF shows one bitmap pixel per
            // device-independent unit.
            var bitmap = new WriteableBitmap(thumbWidth, thumbHeight, 96, 96, PixelFormats.Bgra32, null);
            // The back buffer is only written between Lock and Unlock. The finally block unlocks
            // even when the copy throws.
            bitmap.Lock();
            try
            {
                // Pinning the span keeps the managed buffer from moving while raw pointers into it
                // are used.
                fixed (byte* source = &bgra32.GetPinnableReference())
                {
                    var dst = (byte*)bitmap.BackBuffer;
                    var srcStride = width * 4;
                    var dstStride = bitmap.BackBufferStride;
                    for (var y = 0; y < thumbHeight; y++)
                    {
                        // The source row is y*height/thumbHeight. In the 200x120 example it is 4y,
                        // always below height because y is below thumbHeight.
                        var srcRow = (uint*)(source + (long)(y * height / thumbHeight) * srcStride);
                        var dstRow = (uint*)(dst + (long)y * dstStride);
                        for (var x = 0; x < thumbWidth; x++)
                        {
                            // Each BGRA pixel is copied as one 32-bit value. The column
                            // x*width/thumbWidth is 4x in the example.
                            dstRow[x] = srcRow[x * width / thumbWidth];
                        }
                    }
                }
                // The dirty rect covers the whole bitmap, which tells WPF the entire image
                // changed.
                bitmap.AddDirtyRect(new Int32Rect(0, 0, thumbWidth, thumbHeight));
            }
            finally
            {
                bitmap.Unlock();
            }

            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Allocates a new BGRA32 bitmap at 96 DPI and fills it from the given top-down buffer.
        /// </summary>
        internal static WriteableBitmap CreatePreviewBitmap(ReadOnlySpan<byte> bgra32, int width, int height)
        {
            var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            CopyIntoPreviewBitmap(bitmap, bgra32, width, height);
            return bitmap;
        }

        /// <summary>
        /// Expects at least width*height*4 bytes and a bitmap of the same size. The length is not
        /// checked here.
        /// </summary>
        internal static unsafe void CopyIntoPreviewBitmap(WriteableBitmap bitmap, ReadOnlySpan<byte> bgra32, int width, int height)
        {
            bitmap.Lock();
            try
            {
                var rowBytes = width * 4;
                var destinationStride = bitmap.BackBufferStride;
                fixed (byte* source = &bgra32.GetPinnableReference())
                {
                    var destination = (byte*)bitmap.BackBuffer;
                    // When the bitmap's stride equals the packed row size, the rows are contiguous
                    // and one bulk copy suffices.
                    if (rowBytes == destinationStride)
                    {
                        Buffer.MemoryCopy(source, destination, (long)destinationStride * height, (long)rowBytes * height);
                    }
                    else
                    {
                        // Otherwise each row is copied separately to skip the bitmap's row
                        // padding.
                        for (var row = 0; row < height; row++)
                        {
                            Buffer.MemoryCopy(source + (long)row * rowBytes, destination + (long)row * destinationStride, rowBytes, rowBytes);
                        }
                    }
                }

                bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                bitmap.Unlock();
            }
        }

        private static WriteableBitmap? CopySurfaceToFrozenBitmap(SKSurface surface, int width, int height)
        {
            // Flushes before peeking so the returned snapshot includes all drawing done on the
            // given surface.
            surface.Canvas.Flush();
            using var pixmap = surface.PeekPixels();
            if (pixmap is null)
            {
                return null;
            }
            var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            // Uses the pixmap's own row bytes as the stride, so padded surfaces are copied
            // correctly.
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixmap.GetPixels(), pixmap.RowBytes * height, pixmap.RowBytes);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Throws when not initialized. Its callers catch that inside their own try blocks and
        /// return null.
        /// </summary>
        private WriteableBitmap? CopySurfaceToWriteableBitmap()
        {
            if (_config == null || Surface == null)
            {
                throw new InvalidOperationException("Render service not initialized");
            }

            Surface.Canvas.Flush();
            using var pixmap = Surface.PeekPixels();
            if (pixmap is null)
            {
                // If the pixels cannot be peeked, the existing preview bitmap is returned
                // unchanged, or a blank one is created the first time.
                return _writeableBitmap ??= new WriteableBitmap(_config.Width, _config.Height, 96, 96, PixelFormats.Bgra32, null);
            }
            // A missing bitmap or a size change since the last Initialize replaces the preview
            // bitmap. Otherwise pixels are copied into the same instance.
            if (_writeableBitmap is null || _writeableBitmap.PixelWidth != _config.Width || _writeableBitmap.PixelHeight != _config.Height)
            {
                _writeableBitmap = CreatePreviewBitmap(pixmap.GetPixelSpan(), _config.Width, _config.Height);
            }
            else
            {
                CopyIntoPreviewBitmap(_writeableBitmap, pixmap.GetPixelSpan(), _config.Width, _config.Height);
            }
            return _writeableBitmap;
        }

        /// <summary>
        /// Load the logo PNG from the Assets folder
        /// </summary>
        private void LoadLogo()
        {
            // The typeface is loaded before the logo so that a logo failure cannot stop the font
            // from loading.
            LoadIdleTypeface();
            try
            {
                // Try loading from file first
                var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Dashboards", "ixtador-logo.png");
                // A file next to the application takes precedence over the packed resource.
                if (File.Exists(logoPath))
                {
                    _logoBitmap?.Dispose();
                    _logoBitmap = SkiaSharp.SKBitmap.Decode(logoPath);
                    // Content bounds are recomputed with each newly decoded bitmap, so they always
                    // describe the bitmap currently in use.
                    _logoContentBounds = FindOpaqueBounds(_logoBitmap);
                    return;
                }

                // Fallback: try loading from embedded resource
                var resourceUri = new Uri("pack://application:,,,/Assets/Dashboards/ixtador-logo.png", UriKind.Absolute);
                // Reads a WPF pack resource. When neither the file nor the resource exists, any
                // previously loaded logo stays in place.
                var resource = Application.GetResourceStream(resourceUri);
                if (resource?.Stream != null)
                {
                    using var stream = resource.Stream;
                    _logoBitmap?.Dispose();
                    _logoBitmap = SkiaSharp.SKBitmap.Decode(stream);
                    _logoContentBounds = FindOpaqueBounds(_logoBitmap);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to load logo image: " + ex.Message);
                // Without a logo, RenderLogoScreen still draws the tagline across the default logo
                // box and the status line below it.
                _logoBitmap = null;
            }
        }

        private void LoadIdleTypeface()
        {
            if (_idleTypeface is not null)
            {
                return;
            }
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", IdleFontFileName);
            // Loaded only once per instance. A missing file leaves it null, and RenderLogoScreen
            // then asks the render cache for the typeface by family name and weight.
            _idleTypeface = File.Exists(path) ? SKTypeface.FromFile(path) : null;
        }
    }
}
