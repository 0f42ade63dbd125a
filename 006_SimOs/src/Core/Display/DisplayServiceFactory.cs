using Microsoft.Extensions.Logging;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Templates;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Display.IdleScreens;
using SimOs.Core.Display.RenderWorker;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Display.Contracts;
using SimOs.Services;
using SimOs.Services.Sharing;

namespace SimOs.Core.Display;

using System.Security.Cryptography;

/// <summary>
/// Factory for creating device display services
/// </summary>
[ServiceRegistrationAttribute(Lifetime.Singleton, ServiceType = typeof(IDisplayServiceFactory))]
public sealed class DisplayServiceFactory : IDisplayServiceFactory
{
	/// <summary>
	/// Optional collaborators stay null when not registered; the render, input-router and layout
	/// paths below each check them before use.
	/// </summary>
	private readonly IDashboardManager? _dashboardManager;
	private readonly ILoggerFactory _loggerFactory;
	private readonly IServiceProvider _serviceProvider;
	private readonly SkiaPodRendererRegistry? _skiaPodRegistry;
	private readonly IOverlayManager? _overlayManager;
	private readonly ICarProfileResolver _carProfiles;

	/// <summary>
	/// Initializes a new instance of the <see cref="DisplayServiceFactory"/> class.
	/// </summary>
	public DisplayServiceFactory(IServiceProvider serviceProvider, ILoggerFactory loggerFactory, IDashboardManager? dashboardManager = null, SkiaPodRendererRegistry? skiaPodRegistry = null, IOverlayManager? overlayManager = null, ICarProfileResolver? carProfiles = null)
	{
		_serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		_dashboardManager = dashboardManager;
		_skiaPodRegistry = skiaPodRegistry;
		_overlayManager = overlayManager;
		// Falls back to the shared profile loader, so the compositors always receive a car profile
		// resolver.
		_carProfiles = carProfiles ?? LovelyCarDataProfileLoader.Shared;
	}

	/// <summary>
	/// Determines whether the shutdown is in progress.
	/// </summary>
	/// <returns><c>true</c> if the shutdown is in progress; otherwise, <c>false</c>.</returns>
	private bool IsSessionEnding()
	{
		// No coordinator registered means no session end is ever reported.
		var coordinator = _serviceProvider.GetService(typeof(SimOs.Services.SessionEndCoordinator)) as SimOs.Services.SessionEndCoordinator;
		return coordinator?.IsSessionEnding ?? false;
	}

	/// <summary>
	/// Determines whether isolation dashboard rendering is enabled based on the application configuration.
	/// </summary>
	/// <returns>Gets a value indicating if the dashboard rendering is isolated in its own process or performed on the core / main thread.</returns>
	private bool IsRenderIsolationEnabled()
	{
		var appCore = _serviceProvider.GetService(typeof(ApplicationCore)) as ApplicationCore;
		// Isolation is on by default: with no ApplicationCore or no configuration it stays
		// enabled, and only an explicit false turns it off.
		if (appCore == null) return true;

		return appCore.AppConfiguration?.IsolateDashboardRendering != false;
	}

	/// <summary>
	/// Creates a new <see cref="DisplayServiceBundle"/> instance, which includes all services required for managing
	/// device display, rendering, touch input, and flag management.
	/// </summary>
	/// <remarks>Use this method to obtain a fully initialized set of services for a specific device. The
	/// returned bundle can manage the device's display output, process touch input, update indicator flags, and generate
	/// shared memory frames for rendering.</remarks>
	/// <returns>A <see cref="DisplayServiceBundle"/> containing service instances for rendering, touch input handling, flag
	/// management, frame production, display processing, popup notifications, and shared memory access.</returns>
	public DisplayServiceBundle CreateForDevice(Guid deviceId)
	{
		// Compute a per-device shared memory suffix using more than the Guid alone to avoid collisions
		// if a device GUID were ever reused or to provide host-unique context for IPC.
		// Use 8 hex chars of randomness (4 bytes) plus the full Guid hex.
		var randomPart = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)); // 8 hex chars
		// Example: Guid 0f8e…c2 with random bytes AB12CD34 gives "0f8e…c2_AB12CD34", 32 hex
		// digits, an underscore and 8 hex digits. Each call yields a new suffix even for the same
		// device.
		var deviceSuffix = $"{deviceId:N}_{randomPart}"; // unique per device instance
		var sharedMemoryName = "LandeTor_DisplayFrame_" + deviceSuffix;

		// Producer and display process take the same suffix so both ends open the same
		// shared-memory channel; SharedMemoryName is built from that suffix too.
		var frameProducer = new SharedFrameProducer(deviceSuffix);
		// The process receives the session-end check as a delegate, so it can query the current
		// state later instead of a value captured now.
		var displayProcess = new DisplayHandlerProcess(new LoggerAdapter<DisplayHandlerProcess>(_loggerFactory), deviceSuffix, IsSessionEnding);
		// Throws before any render service is built; without a registry no bundle can be created.
		var skiaPodRegistry = _skiaPodRegistry ?? throw new InvalidOperationException("A SkiaPodRendererRegistry is required to create the render service.");
		var flagManager = new FlagIndicatorManager();
		var popupManager = new PopupManager();
		var propertyFeed = new DeviceDashboardPropertyFeed();
		var idleScreenLibrary = _serviceProvider.GetService(typeof(IdleScreenLibrary)) as IdleScreenLibrary;
		// This in-process renderer is the primary service and is also passed to the worker wrapper
		// below.
		var renderService = new SkiaDashboardRenderService(new LoggerAdapter<SkiaDashboardRenderService>(_loggerFactory), new SkiaDashboardLayerCompositor(skiaPodRegistry, flagManager, popupManager, _overlayManager, carProfiles: _carProfiles, propertyFeed: propertyFeed), _dashboardManager, idleScreenLibrary, propertyFeed, trust: _serviceProvider.GetService(typeof(IDashboardTrust)) as IDashboardTrust);
		IDashboardRenderService effectiveRenderService = renderService;
		if (IsRenderIsolationEnabled())
		{
			// Resolved through the IRenderWorkerHost abstraction so tests can substitute it.
			var workerHost = _serviceProvider.GetService(typeof(IRenderWorkerHost)) as IRenderWorkerHost;
			// A missing worker host silently keeps the in-process renderer even when isolation is
			// enabled.
			if (workerHost != null)
			{
				// The fallback shares the flag, popup and property-feed instances with the
				// primary, so both render the same state, but it is pinned to the built-in
				// fallback layout and gets no dashboard trust.
				var fallbackService = new SkiaDashboardRenderService(new LoggerAdapter<SkiaDashboardRenderService>(_loggerFactory), new SkiaDashboardLayerCompositor(skiaPodRegistry, flagManager, popupManager, _overlayManager, carProfiles: _carProfiles, propertyFeed: propertyFeed), _dashboardManager, idleScreenLibrary, propertyFeed) { FixedLayout = BuiltInDashboardLayouts.Fallback };
				// The UI dispatcher is null when no WPF Application exists.
				effectiveRenderService = new WorkerDashboardRenderService(new LoggerAdapter<WorkerDashboardRenderService>(_loggerFactory), renderService, fallbackService, workerHost, _dashboardManager, new SceneSnapshotBuilder(popupManager, _overlayManager, flagManager), new DeviceSnapshotBuilder(propertyFeed), _carProfiles, TimeProvider.System,
					uiDispatcher: System.Windows.Application.Current?.Dispatcher);
			}
		}
		var touchInputService = new TouchInputService(_loggerFactory.CreateLogger<TouchInputService>());
		var hitTestMap = new DashboardHitTestMap();

		// LSP capability: cast to the narrower IDeviceDashboardRenderTarget interface
		// so the wire-up below doesn't depend on the concrete renderer type.
		if (effectiveRenderService is IDeviceDashboardRenderTarget deviceTarget)
		{
			// The same hit-test map instance goes to the renderer and the input router, so touch
			// hits resolve against what was last rendered.
			deviceTarget.HitTestMap = hitTestMap;
		}

		DashboardInputRouter? inputRouter = null;
		// Input routing needs both overlays and dashboards; without either, InputRouter in the
		// bundle is null.
		if (_overlayManager is not null && _dashboardManager is not null)
		{
			inputRouter = new DashboardInputRouter(
				_loggerFactory.CreateLogger<DashboardInputRouter>(),
				_overlayManager,
				_dashboardManager,
				hitTestMap);
		}

		// Each source reader below is null when device persistence is not registered.
		return new DisplayServiceBundle
		{
			FrameProducer = frameProducer,
			DisplayProcess = displayProcess,
			RenderService = effectiveRenderService,
			TouchInputService = touchInputService,
			FlagManager = flagManager,
			PopupManager = popupManager,
			SharedMemoryName = sharedMemoryName,
			DeviceSuffix = deviceSuffix,
			DeviceLayoutSource = BuildDeviceLayoutSource(deviceId),
			DeviceIdleScreenSource = BuildDeviceIdleScreenSource(deviceId),
			IdleScreenLibrary = idleScreenLibrary,
			DeviceDisplaySettingsSource = BuildDeviceDisplaySettingsSource(deviceId),
			InputRouter = inputRouter,
			PropertyFeed = propertyFeed,
		};
	}

	/// <summary>
	/// Simply reads the device's stored <see cref="DeviceSettings"/> per call; returns
	/// null (don't apply anything) when the persistence service isn't available.</summary>
	private Func<Task<DisplaySettingsSelection>>? BuildDeviceDisplaySettingsSource(Guid deviceId)
	{
		var persistence = _serviceProvider.GetService(typeof(IDevicePersistence)) as IDevicePersistence;
		if (persistence == null) return null;

		// Settings are reloaded on every call, so later changes apply without rebuilding the
		// bundle.
		return async () => DisplaySettingsSelection.FromSettings(await persistence.LoadDeviceSettingsAsync(deviceId).ConfigureAwait(false));
	}

	/// <summary>
	/// Reads a device's persisted idle screen selection. No
	/// <see cref="IDevicePersistence"/> → null (no applier).</summary>
	private Func<Task<IdleScreenSelection>>? BuildDeviceIdleScreenSource(Guid deviceId)
	{
		var persistence = _serviceProvider.GetService(typeof(IDevicePersistence)) as IDevicePersistence;
		if (persistence == null) return null;

		// Reloaded on every call, like the display settings source.
		return async () => IdleScreenSelection.FromSettings(await persistence.LoadDeviceSettingsAsync(deviceId).ConfigureAwait(false));
	}

	/// <summary>
	/// Creates the per-device read for the resolved layout id. Reads the
	/// device's persisted record on every call, migrates legacy selections and
	/// composes the layout id with its colorway (<see cref="DashboardColorways"/>).
	/// </summary>
	private Func<Task<string?>>? BuildDeviceLayoutSource(Guid deviceId)
	{
		var persistence = _serviceProvider.GetService(typeof(IDevicePersistence)) as IDevicePersistence;
		if (persistence == null) return null;

		return async () =>
		{
			var settings = await persistence.LoadDeviceSettingsAsync(deviceId).ConfigureAwait(false);
			// Old stored selections are mapped to a layout and colorway pair before the key is
			// composed.
			var (layoutId, colorwayId) = DashboardColorways.MigrateLegacySelection(settings?.SelectedDashboardLayoutId, settings?.SelectedDashboardColorwayId);
			// No layout id after migration yields null, not a composed key with an empty layout.
			return layoutId != null ? DashboardColorways.ComposeKey(layoutId, colorwayId) : null;
		};
	}
}
