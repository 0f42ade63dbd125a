using System.Runtime.InteropServices;
using SimOs.Core.Logging;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

/// <summary>
/// Service for bringing up a display for wheel calibration and touch input.
/// Handles initialization, test pattern rendering, and touch event forwarding.
/// </summary>
/// <remarks>
/// <para>
/// This service creates the complete display pipeline:
/// </para>
/// <list type="number">
/// <item>Creates SharedFrameProducer for shared memory communication</item>
/// <item>Creates DisplayHandler process manager</item>
/// <item>Creates DashboardRenderService for WPF rendering</item>
/// <item>Starts DisplayHandler which listens for touch from firmware</item>
/// <item>Renders test pattern to confirm display is working</item>
/// </list>
/// <para>
/// Touch events from the firmware are forwarded to the caller.
/// </para>
/// </remarks>
[SimOs.ServiceRegistration(SimOs.Lifetime.Transient)]
public sealed class DisplayTestService : IAsyncDisposable
{
    private readonly IDisplayServiceFactory _displayServiceFactory;
    private readonly ILoggerAdapter<DisplayTestService> _logger;
    private DisplayServiceBundle? _testBundle;
    private CancellationTokenSource? _testCts;

    /// <summary>
    /// Initializes a new instance of the <see cref="DisplayTestService"/> class.
    /// </summary>
    /// <param name="displayServiceFactory">Factory for per-device display pipelines.</param>
    /// <param name="logger">Logger for diagnostics.</param>
    public DisplayTestService(
        IDisplayServiceFactory displayServiceFactory,
        ILoggerAdapter<DisplayTestService> logger)
    {
        _displayServiceFactory = displayServiceFactory ?? throw new ArgumentNullException(nameof(displayServiceFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets whether a test is currently running.
    /// </summary>
    public bool IsTestRunning => _testCts != null && !_testCts.IsCancellationRequested;

    /// <summary>
    /// Gets whether the display pipeline is initialized.
    /// </summary>
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Disposes the service and all associated resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _testCts?.Dispose();
    }

    /// <summary>
    /// Starts a test by initializing the display pipeline and rendering a test pattern.
    /// </summary>
    /// <param name="displayPath">USB device path for the display.</param>
    /// <param name="durationSeconds">Duration to hold the test pattern (0 = just send one frame).</param>
    /// <returns>True if test started successfully.</returns>
    public async Task<bool> RunTestAsync(string displayPath, int durationSeconds = 5)
    {
        if (IsTestRunning)
        {
            _logger.LogWarning("Display test already running");
            return false;
        }

        // A pipeline from a previous test holds the shared memory region; clear it out before
        // creating a new one.
        if (_testBundle != null)
        {
            _logger.LogInformation("Stopping previous display test before starting a new one");
            // Only one pipeline is held at a time, so any bundle kept alive by an earlier
            // successful run is stopped and disposed here before a new one is created.
            await StopAsync();
        }

        _testCts = new CancellationTokenSource();
        // Stays false until the display process has started; the finally block disposes the bundle
        // whenever it is still false, so a failed or cancelled start-up never leaves a half-built
        // pipeline behind.
        var keepBundle = false;
        DisplayServiceBundle? ownBundle = null;

        try
        {
            _logger.LogInformation("Starting display test for device: {Path}", displayPath);

            // Create per-device bundle (SharedFrameProducer + DisplayHandlerProcess with unique IDs)
            ownBundle = _displayServiceFactory.CreateForDevice(Guid.NewGuid());
            _testBundle = ownBundle;
            var frameProducer = _testBundle.FrameProducer;
            var displayProcess = _testBundle.DisplayProcess;
            var renderService = _testBundle.RenderService;

            // Use VoCore RGB565 preset
            var config = SharedFrameConfiguration.Presets.VoCoreRgb565 with
            {
                SharedMemoryName = _testBundle.SharedMemoryName
            };

            _logger.LogInformation("Initializing shared frame producer...");

            if (!await frameProducer.InitializeAsync(config, _testCts.Token))
            {
                _logger.LogError("Failed to initialize shared frame producer");
                return false;
            }

            _logger.LogInformation("Initializing render service...");

            // Initialize render service on UI thread (required for WPF)
            var renderInit = false;
            var token = _testCts.Token;
            // The token is captured once so the dispatcher lambdas below never read _testCts,
            // which the finally block disposes and sets to null.
            token.ThrowIfCancellationRequested();
            // The render service is WPF-based, so it has to be initialized and driven through the
            // application dispatcher rather than on the calling thread.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                renderInit = renderService.Initialize(config);
            });
            if (!renderInit)
            {
                _logger.LogError("Failed to initialize render service");
                return false;
            }

            _logger.LogInformation("Starting DisplayHandler process...");

            var startupConfig = new DisplayHandlerStartupConfig
            {
                DisplayPath = displayPath,
                DisplayType = UsbTreeWalker.DisplayType.VoCore,
                Width = config.Width,
                Height = config.Height,
                PixelFormat = config.PixelFormat,
                TargetFps = config.TargetFps,
                SharedMemoryName = config.SharedMemoryName
            };

            if (!await displayProcess.StartAsync(startupConfig, _testCts.Token))
            {
                _logger.LogError("Failed to start DisplayHandler process");
                return false;
            }

            // Small delay for process to initialize
            await Task.Delay(500, _testCts.Token);

            // From here the pipeline counts as up; even if the pattern loop is later cancelled or
            // throws, the bundle is kept so SendTestFrameAsync and StopAsync can still use it.
            IsInitialized = true;
            keepBundle = true;

            // Run test pattern continuously for specified duration
            _logger.LogInformation("Sending test pattern...");

            // A duration of zero or less renders a single frame and returns that render's result
            // without entering the timed loop.
            if (durationSeconds <= 0)
            {
                var success = false;
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    success = renderService.RenderTestPattern(frameProducer);
                });
                return success;
            }

            // The loop ends either at this UTC deadline or on cancellation, so with a 5 second
            // duration and a 33 ms delay it sends about 150 frames, fewer if each dispatcher call
            // takes time.
            var endTime = DateTime.UtcNow.AddSeconds(durationSeconds);
            var frameCount = 0;

            while (DateTime.UtcNow < endTime && !_testCts.Token.IsCancellationRequested)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The token is checked again inside the dispatcher call because StopAsync may
                    // cancel it while this work item is queued.
                    if (!token.IsCancellationRequested)
                    {
                        renderService.RenderTestPattern(frameProducer);
                    }
                });

                frameCount++;

                // Render at ~30fps
                await Task.Delay(33, _testCts.Token);
            }

            _logger.LogInformation("Display test completed. Sent {FrameCount} frames.", frameCount);
            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Display test cancelled");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Display test failed: {ex.Message}");
            return false;
        }
        finally
        {
            if (!keepBundle && ownBundle != null)
            {
                if (_testBundle == ownBundle)
                {
                    _testBundle = null;
                }
                await ownBundle.DisposeAsync();
            }

            // The CTS is discarded on every exit path, so IsTestRunning is false afterwards even
            // though the bundle may still be held.
            _testCts?.Dispose();
            _testCts = null;
        }
    }

    /// <summary>
    /// Raised on the thread that reported it each time the device's touch screen is pressed,
    /// while a wheel check is running.
    /// </summary>
    public event Action? Touched;

    /// <summary>
    /// Starts the wheel check pattern on a discovered display: puts up the test pattern
    /// and leaves it there until stopped or the service is disposed.
    /// </summary>
    /// <param name="display">The display to drive, with its device path already resolved.</param>
    /// <param name="cancellationToken">Cancellation for the start-up itself.</param>
    /// <param name="listenForTouch">
    /// Whether to also listen for the device's own touch reports, invoking <see cref="Touched"/>
    /// on each press.
    /// </param>
    /// <returns>True if the pipeline started successfully.</returns>
    public async Task<bool> StartPatternAsync(
        UsbTreeWalker.DisplayDeviceInfo display,
        CancellationToken cancellationToken = default,
        bool listenForTouch = true)
    {
        ArgumentNullException.ThrowIfNull(display);

        // A running pipeline, whether from RunTestAsync or an earlier pattern, is torn down first
        // so only one bundle exists at a time.
        if (_testBundle != null)
        {
            await StopAsync();
        }

        var preset = PresetFor(display);
        if (preset == null)
        {
            _logger.LogWarning("No test pattern frame format for display type {Type}", display.DisplayType);
            return false;
        }

        var bundle = _displayServiceFactory.CreateForDevice(Guid.CreateVersion7());
        _testBundle = bundle;
        // Unless the pattern actually renders, the finally block unhooks the touch handler and
        // disposes the bundle, so any failure, cancellation or exception leaves nothing running.
        var started = false;

        try
        {
            var config = preset with
            {
                SharedMemoryName = bundle.SharedMemoryName
            };

            if (!await bundle.FrameProducer.InitializeAsync(config, cancellationToken))
            {
                return false;
            }

            var renderInit = false;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => renderInit = bundle.RenderService.Initialize(config));
            if (!renderInit)
            {
                return false;
            }

            var startupConfig = new DisplayHandlerStartupConfig
            {
                DisplayPath = display.DevicePath,
                DisplayType = display.DisplayType,
                Width = config.Width,
                Height = config.Height,
                PixelFormat = config.PixelFormat,
                TargetFps = config.TargetFps,
                SharedMemoryName = config.SharedMemoryName
            };

            if (!await bundle.DisplayProcess.StartAsync(startupConfig, cancellationToken))
            {
                return false;
            }

            if (listenForTouch)
            {
                // The handler is attached before the touch service starts so presses reported
                // right after start-up are not missed; StopAsync and the finally block both detach
                // it.
                bundle.TouchInputService.TouchReceived += OnTouchReceived;
                await bundle.TouchInputService.StartAsync(bundle.DeviceSuffix, cancellationToken);
                bundle.FrameProducer.SetTouchEnabled(true);
            }

            started = await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => bundle.RenderService.RenderTestPattern(bundle.FrameProducer));

            IsInitialized = started;
            _logger.LogInformation(
                "Wheel check test pattern on {Type} display {Path}: {Started}",
                display.DisplayType, display.DevicePath, started);
            return started;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Test pattern failed: {ex.Message}");
            return false;
        }
        finally
        {
            if (!started)
            {
                bundle.TouchInputService.TouchReceived -= OnTouchReceived;
                // The field is cleared only while it still refers to this bundle, so a bundle
                // installed by a concurrent call is not dropped.
                if (_testBundle == bundle)
                {
                    _testBundle = null;
                }
                await bundle.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Which shared-memory format to put up for a check screen on this display variant.
    /// </summary>
    internal static SharedFrameConfiguration? PresetFor(UsbTreeWalker.DisplayDeviceInfo display)
    {
        // Display types without a case here return null, and StartPatternAsync then refuses to
        // start rather than guessing a frame format.
        return display.DisplayType switch
        {
            UsbTreeWalker.DisplayType.VoCore => SharedFrameConfiguration.Presets.VoCoreBgra32,
            UsbTreeWalker.DisplayType.Usbd480 => SharedFrameConfiguration.Presets.Usbd480Bgra32,
            UsbTreeWalker.DisplayType.Usbd480Nx => SharedFrameConfiguration.FromScreen(ScreenConfigurations.ForDisplay(display)),
            _ => null
        };
    }

    private void OnTouchReceived(TouchEvent touch)
    {
        // The touch details are dropped; subscribers only learn that a press happened, raised on
        // the thread that reported it.
        Touched?.Invoke();
    }

    /// <summary>
    /// Sends a single test frame.
    /// </summary>
    /// <returns>True if frame was sent.</returns>
    public async Task<bool> SendTestFrameAsync()
    {
        // This needs a pipeline that is still held, left by RunTestAsync or StartPatternAsync, and
        // StopAsync clears it.
        if (!IsInitialized || _testBundle == null)
        {
            _logger.LogWarning("Display not initialized. Call RunTestAsync first.");
            return false;
        }

        try
        {
            bool success = false;
            var renderService = _testBundle.RenderService;
            var frameProducer = _testBundle.FrameProducer;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                success = renderService.RenderTestPattern(frameProducer);
            });
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to send test frame: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Stops the display test and releases resources.
    /// </summary>
    public async Task StopAsync()
    {
        // Cancelling first makes a running RunTestAsync loop stop rendering and unwind before the
        // bundle underneath it is disposed.
        _testCts?.Cancel();

        if (_testBundle != null)
        {
            // The handler is detached before disposal so no touch raised during teardown reaches
            // Touched.
            _testBundle.TouchInputService.TouchReceived -= OnTouchReceived;

            // The display process is stopped explicitly only if it is running, and always before
            // the bundle that holds its shared memory is disposed.
            if (_testBundle.DisplayProcess.IsRunning)
            {
                _logger.LogInformation("Stopping DisplayHandler process...");
                await _testBundle.DisplayProcess.StopAsync();
            }

            await _testBundle.DisposeAsync();
            _testBundle = null;
        }

        IsInitialized = false;
    }
}
