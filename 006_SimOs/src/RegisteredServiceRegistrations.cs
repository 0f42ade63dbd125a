/*
 * Fills one service collection with the application's dependency-injection registrations, so that
 * a provider built from it can construct each listed service, view model and page together with
 * its constructor dependencies. The single extension method adds descriptors as a fixed list. Core
 * device, display, telemetry, installer, LED and wheel-check services come first, then
 * application-level services from the SimOs.Services namespaces, then view models, and last the
 * device sub-pages. Nothing is constructed here: each descriptor only records a service type, an
 * implementation type, a lifetime and, for game telemetry sources, a key. The lifetime on each
 * line decides whether callers share one object or each get a fresh one.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SimOs;

/// <summary>
/// Registers the application's services, view models and pages with the service collection.
/// </summary>
public static class RegisteredServiceRegistrations
{
    /// <summary>
    /// Extension method on IServiceCollection. It appends every registration to the collection
    /// passed in and returns that same collection, so it can be chained with other Add calls.
    /// Calling it twice on one collection appends a second copy of each descriptor. For an unkeyed
    /// service type, single-service resolution then uses the last descriptor added, while resolving
    /// an IEnumerable of that type yields both.
    /// </summary>
    public static IServiceCollection AddRegisteredServicesForLandeTor(this IServiceCollection services)
    {
        // Open generic registration. The container closes it for each requested type argument, so
        // IAsyncFrameAwareQueue<A> and IAsyncFrameAwareQueue<B> resolve to two different
        // AsyncFrameAwareQueue singletons, while every request for the same closed type gets the
        // same instance. The implementation must keep the interface's generic arity for the
        // container to be able to close it.
        services.AddSingleton(typeof(SimOs.Core.IAsyncFrameAwareQueue<>), typeof(SimOs.Core.AsyncFrameAwareQueue<>));
        // Singletons are created lazily on their first resolve, not when registered here. The
        // order of these lines therefore does not need to follow the constructor dependencies
        // between services, because the provider resolves each constructor parameter from whatever
        // the collection holds when the object is first requested.
        services.AddSingleton(typeof(SimOs.Core.Content.IContentImageResolver), typeof(SimOs.Core.Content.ContentImageResolver));
        services.AddSingleton(typeof(SimOs.Core.Content.IContentService), typeof(SimOs.Core.Content.ContentService));
        services.AddSingleton(typeof(SimOs.Core.Content.Markdown.IMarkdownRenderer), typeof(SimOs.Core.Content.Markdown.WpfMarkdownRenderer));
        // A concrete type registered as its own service type, as here, can only be resolved by
        // asking for DashboardAssetStore itself. No interface maps to it in this method, so a
        // consumer must take the class as its constructor parameter.
        services.AddSingleton(typeof(SimOs.Core.Dashboard.Assets.DashboardAssetStore), typeof(SimOs.Core.Dashboard.Assets.DashboardAssetStore));
        services.AddSingleton(typeof(SimOs.Core.Dashboard.Editor.DashboardClipboardService), typeof(SimOs.Core.Dashboard.Editor.DashboardClipboardService));
        services.AddSingleton(typeof(SimOs.Core.Dashboard.Overlays.IDashboardOverlayService), typeof(SimOs.Core.Dashboard.Overlays.DashboardOverlayService));
        services.AddSingleton(typeof(SimOs.Core.Dashboard.Persistence.IDashboardLayoutPersistence), typeof(SimOs.Core.Dashboard.Persistence.DashboardLayoutPersistence));
        services.AddSingleton(typeof(SimOs.Core.Dashboard.Serialization.IDashboardJsonService), typeof(SimOs.Core.Dashboard.Serialization.DashboardJsonService));
        services.AddSingleton(typeof(SimOs.Core.Dashboard.Services.IDashboardManager), typeof(SimOs.Core.Dashboard.Services.DashboardManager));
        services.AddSingleton(typeof(SimOs.Core.DevTools.IDevToolLauncher), typeof(SimOs.Core.DevTools.DevToolLauncher));
        // Resolving ISharedIoHealthPollers yields SharedIoHealthPollers from the Devices.Adapters
        // namespace, while the interface is declared under Devices.Core. A consumer that depends
        // only on the interface never names the adapter class.
        services.AddSingleton(typeof(SimOs.Core.Devices.Core.ISharedIoHealthPollers), typeof(SimOs.Core.Devices.Adapters.SharedIoHealthPollers));
        services.AddSingleton(typeof(SimOs.Core.Devices.Analog.IAnalogSampleStore), typeof(SimOs.Core.Devices.Analog.AnalogSampleStore));
        services.AddSingleton(typeof(SimOs.Core.Devices.DeviceApis.IDfuConnectAttemptTracker), typeof(SimOs.Core.Devices.DeviceApis.DfuConnectAttemptTracker));
        // DriverMitigationService is registered under two service types: IDriverMitigationService
        // here and System.IDisposable on the next line. Each line is its own descriptor.
        services.AddSingleton(typeof(SimOs.Core.Devices.Drivers.IDriverMitigationService), typeof(SimOs.Core.Devices.Drivers.DriverMitigationService));
        // A consumer that resolves System.IDisposable, or IEnumerable<IDisposable>, receives a
        // DriverMitigationService from this descriptor. It is the only IDisposable registration in
        // this method, so a single IDisposable request returns it unless another registration for
        // that type is appended later. Disposing the root provider disposes each singleton the
        // provider created that implements IDisposable.
        services.AddSingleton(typeof(System.IDisposable), typeof(SimOs.Core.Devices.Drivers.DriverMitigationService));
        // The generic AddSingleton<T>() form registers the class as both service and
        // implementation type. This gives the same result as the typeof pairs on the surrounding
        // lines, so the two styles are interchangeable.
        services.AddSingleton<SimOs.Core.Devices.ExtendedButtonBudgetCoordinator>();
        services.AddSingleton<SimOs.Core.Devices.FirmwareGate.IFirmwareGate, SimOs.Core.Devices.FirmwareGate.FirmwareGate>();
        services.AddSingleton(typeof(SimOs.Core.Devices.LegacySettings.ILegacyEepromDumpCollector), typeof(SimOs.Core.Devices.LegacySettings.LegacyEepromDumpCollector));
        services.AddSingleton<SimOs.Core.Devices.Persistence.IDevicePersistence, SimOs.Core.Devices.Persistence.FileDevicePersistence>();
        // UltraLinkModeNameStore and UltraLinkModeNameSync are both concrete singletons. Every
        // consumer that injects either class receives the one instance that the provider holds for
        // its whole lifetime.
        services.AddSingleton<SimOs.Core.Devices.Persistence.UltraLinkModeNameStore>();
        services.AddSingleton<SimOs.Core.Devices.Persistence.UltraLinkModeNameSync>();
        // Transient, so every resolve constructs a new Pic24BootloaderProgrammer, and fields set
        // on one programmer object are not seen by another. A singleton that takes it as a
        // constructor parameter keeps that one copy for as long as the singleton lives.
        services.AddTransient<SimOs.Core.Devices.Programmers.Pic24BootloaderProgrammer>();
        services.AddSingleton<SimOs.Core.Devices.IRemapperBridgePresence, SimOs.Core.Devices.RemapperBridgePresence>();
        services.AddSingleton(typeof(SimOs.Core.Devices.State.IDeliberateRecoveryTrips), typeof(SimOs.Core.Devices.State.DeliberateRecoveryTrips));
        services.AddSingleton<SimOs.Core.Devices.State.IDeviceStateTracker, SimOs.Core.Devices.State.DeviceStateTracker>();
        services.AddSingleton<SimOs.Core.Devices.State.IRecoveryRebootService, SimOs.Core.Devices.State.RecoveryRebootService>();
        services.AddSingleton(typeof(SimOs.Core.Diagnostics.Devices.IDeviceDiagnosticReportCollector), typeof(SimOs.Core.Diagnostics.Devices.DeviceDiagnosticReportCollector));
        services.AddSingleton(typeof(SimOs.Core.Diagnostics.Devices.IDeviceDiagnosticsService), typeof(SimOs.Core.Diagnostics.Devices.DeviceDiagnosticsService));
        services.AddSingleton(typeof(SimOs.Core.Diagnostics.DiagnosticsService), typeof(SimOs.Core.Diagnostics.DiagnosticsService));
        services.AddSingleton(typeof(SimOs.Core.Diagnostics.ExitReasonRecorder), typeof(SimOs.Core.Diagnostics.ExitReasonRecorder));
        services.AddSingleton(typeof(SimOs.Core.Diagnostics.ILiveDeviceReportCollector), typeof(SimOs.Core.Diagnostics.LiveDeviceReportCollector));
        // ISimHubLogExport is transient, so each request builds a new SimHubLogExport. If that
        // class implements IDisposable and is resolved from the root provider, the provider holds
        // a reference to it until the provider itself is disposed.
        services.AddTransient(typeof(SimOs.Core.Diagnostics.ISimHubLogExport), typeof(SimOs.Core.Diagnostics.SimHubLogExport));
        services.AddSingleton(typeof(SimOs.Core.Diagnostics.RunLifetimeMonitor), typeof(SimOs.Core.Diagnostics.RunLifetimeMonitor));
        services.AddSingleton(typeof(SimOs.Core.Diagnostics.UsbIds.UsbIdsLookupService), typeof(SimOs.Core.Diagnostics.UsbIds.UsbIdsLookupService));
        services.AddSingleton(typeof(SimOs.Core.Display.DashboardPreviewService), typeof(SimOs.Core.Display.DashboardPreviewService));
        services.AddSingleton(typeof(SimOs.Core.Display.DisplayBundleParkingLot), typeof(SimOs.Core.Display.DisplayBundleParkingLot));
        services.AddSingleton<SimOs.Core.Display.IDisplayServiceFactory, SimOs.Core.Display.DisplayServiceFactory>();
        services.AddSingleton(typeof(SimOs.Core.Display.DisplayTestService), typeof(SimOs.Core.Display.DisplayTestService));
        services.AddSingleton(typeof(SimOs.Core.Display.IdleScreens.IdleScreenLibrary), typeof(SimOs.Core.Display.IdleScreens.IdleScreenLibrary));
        services.AddSingleton(typeof(SimOs.Core.Display.ILivePreviewRendererFactory), typeof(SimOs.Core.Display.LivePreviewRendererFactory));
        services.AddSingleton(typeof(SimOs.Core.Display.RenderWorker.IWorkerSnapshotRenderer), typeof(SimOs.Core.Display.RenderWorker.WorkerSnapshotRenderer));
        services.AddSingleton(typeof(SimOs.Core.Display.ISimHubDeviceApi), typeof(SimOs.Core.Display.SimHubDeviceApi));
        services.AddSingleton(typeof(SimOs.Core.Display.ISimHubScreenOwnershipService), typeof(SimOs.Core.Display.SimHubScreenOwnershipService));
        services.AddSingleton(typeof(SimOs.Core.Display.ISimHubScreenOwnershipStore), typeof(SimOs.Core.Display.SimHubScreenOwnershipStore));
        services.AddSingleton(typeof(SimOs.Core.Expo.IExpoDashboardThumbnailSource), typeof(SimOs.Core.Expo.AdapterDashboardThumbnailSource));
        services.AddSingleton(typeof(SimOs.Core.Expo.IExpoFirmwareFlasher), typeof(SimOs.Core.Expo.DeviceExpoFirmwareFlasher));
        // Resolving IExpoWheelDirectory yields EmptyExpoWheelDirectory. Switching to another
        // implementation means pointing this line at a different class that implements the
        // interface, with no change needed in consumers that ask for the interface.
        services.AddSingleton(typeof(SimOs.Core.Expo.IExpoWheelDirectory), typeof(SimOs.Core.Expo.EmptyExpoWheelDirectory));
        services.AddSingleton(typeof(SimOs.Core.Expo.ExpoFirmwareUpdater), typeof(SimOs.Core.Expo.ExpoFirmwareUpdater));
        // One FfbFrameQueue singleton serves every consumer of IFfbFrameQueue, so any class that
        // writes to it and any class that reads from it hold the same queue object.
        services.AddSingleton(typeof(SimOs.Core.IFfbFrameQueue), typeof(SimOs.Core.FfbFrameQueue));
        // Keyed registration. Each game source is registered under IGameTelemetryApi with its own
        // key, and a consumer asks for one by that key, for example
        // GetRequiredKeyedService<IGameTelemetryApi>("ac1") or a [FromKeyedServices("ac1")]
        // parameter, to get the singleton Ac1TelemetryApi. A plain unkeyed request for
        // IGameTelemetryApi does not return these keyed entries.
        services.AddKeyedSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryApi), "ac1", typeof(SimOs.Core.GameTelemetry.Ac1TelemetryApi));
        services.AddKeyedSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryApi), "acc", typeof(SimOs.Core.GameTelemetry.AccTelemetryApi));
        services.AddKeyedSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryApi), "acevo", typeof(SimOs.Core.GameTelemetry.AcEvoTelemetryApi));
        services.AddKeyedSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryApi), "acrally", typeof(SimOs.Core.GameTelemetry.AcRallyTelemetryApi));
        services.AddKeyedSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryApi), "ams2", typeof(SimOs.Core.GameTelemetry.Ams2TelemetryApi));
        // DebugTelemetryAnimator is an unkeyed concrete singleton placed among the keyed telemetry
        // sources. Any class that injects it shares the same instance.
        services.AddSingleton<SimOs.Core.GameTelemetry.DebugTelemetryAnimator>();
        // Keys are compared with the string's default equality, which is ordinal and
        // case-sensitive. "Debug" therefore matches only that exact casing. Callers must copy each
        // key exactly as written here: lowercase "acc" and "lmu" sit beside "Debug", "IRacing" and
        // "rFactor2".
        services.AddKeyedSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryApi), "Debug", typeof(SimOs.Core.GameTelemetry.DebugTelemetryApi));
        services.AddSingleton(typeof(SimOs.Core.GameTelemetry.Detection.IGameDetectionService), typeof(SimOs.Core.GameTelemetry.Detection.GameDetectionService));
        services.AddSingleton(typeof(SimOs.Core.GameTelemetry.Detection.IGameProcessDetector), typeof(SimOs.Core.GameTelemetry.Detection.GameProcessDetector));
        services.AddSingleton(typeof(SimOs.Core.GameTelemetry.Detection.IIRacingProcessDetector), typeof(SimOs.Core.GameTelemetry.Detection.IRacingProcessDetector));
        services.AddSingleton(typeof(SimOs.Core.GameTelemetry.Detection.IIRacingTelemetryLoggingService), typeof(SimOs.Core.GameTelemetry.Detection.IRacingTelemetryLoggingService));
        services.AddSingleton(typeof(SimOs.Core.GameTelemetry.Detection.PluginInstallService), typeof(SimOs.Core.GameTelemetry.Detection.PluginInstallService));
        services.AddSingleton(typeof(SimOs.Core.GameTelemetry.Feeds.ITelemetryFeedResolver), typeof(SimOs.Core.GameTelemetry.Feeds.DefaultTelemetryFeedResolver));
        services.AddSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryManager), typeof(SimOs.Core.GameTelemetry.GameTelemetryManager));
        // Position in the list has no effect on keyed lookup, so the "lmu" source can sit after
        // the detection and manager services. A lookup depends only on the service type and the
        // key.
        services.AddKeyedSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryApi), "lmu", typeof(SimOs.Core.GameTelemetry.LmuTelemetryApi));
        services.AddSingleton(typeof(SimOs.Core.GameTelemetry.Playback.IbtPlaybackImporter), typeof(SimOs.Core.GameTelemetry.Playback.IbtPlaybackImporter));
        services.AddSingleton(typeof(SimOs.Core.GameTelemetry.Playback.PlaybackEngine), typeof(SimOs.Core.GameTelemetry.Playback.PlaybackEngine));
        // The "IRacing" key resolves to the class RacingTelemetryApi, whose name differs from its
        // key. A caller reaches it with the key string, not the class name.
        services.AddKeyedSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryApi), "IRacing", typeof(SimOs.Core.GameTelemetry.RacingTelemetryApi));
        // With "rFactor2" there are nine keyed IGameTelemetryApi entries: ac1, acc, acevo,
        // acrally, ams2, Debug, lmu, IRacing and rFactor2. Adding a second registration under an
        // existing key would make a single keyed lookup return the later one.
        services.AddKeyedSingleton(typeof(SimOs.Core.GameTelemetry.IGameTelemetryApi), "rFactor2", typeof(SimOs.Core.GameTelemetry.RFactor2TelemetryApi));
        // Installation step services are transient. Each resolve yields a new object that carries
        // no field values from an earlier resolve.
        services.AddTransient(typeof(SimOs.Core.Installer.Services.AppUpdateInstallationStepService), typeof(SimOs.Core.Installer.Services.AppUpdateInstallationStepService));
        services.AddSingleton(typeof(SimOs.Core.Installer.Services.IAtsrDeviceProfilePayloadSource), typeof(SimOs.Core.Installer.Services.AtsrDeviceProfilePayloadSource));
        services.AddTransient(typeof(SimOs.Core.Installer.Services.AtsrPluginInstallationService), typeof(SimOs.Core.Installer.Services.AtsrPluginInstallationService));
        services.AddTransient(typeof(SimOs.Core.Installer.Services.FirmwareUpdateInstallationService), typeof(SimOs.Core.Installer.Services.FirmwareUpdateInstallationService));
        services.AddSingleton(typeof(SimOs.Core.Installer.Services.ILovelyCarDataAutoSyncTrigger), typeof(SimOs.Core.Installer.Services.LovelyCarDataAutoSyncTrigger));
        // AddHttpClient<T>() registers LovelyCarDataSyncService as a transient typed client. Each
        // resolve constructs it with an HttpClient created by IHttpClientFactory, which pools and
        // recycles the underlying message handlers. The class must accept an HttpClient
        // constructor parameter for the factory to supply one, and it is resolvable only as its
        // concrete type.
        services.AddHttpClient<SimOs.Core.Installer.Services.LovelyCarDataSyncService>();
        services.AddTransient(typeof(SimOs.Core.Installer.Services.RFactor2PluginInstallationService), typeof(SimOs.Core.Installer.Services.RFactor2PluginInstallationService));
        services.AddSingleton(typeof(SimOs.Core.Installer.Services.ISimHubDevicePackageService), typeof(SimOs.Core.Installer.Services.SimHubDevicePackageService));
        services.AddTransient(typeof(SimOs.Core.Installer.Services.SimHubDeviceProfileInstallationStepService), typeof(SimOs.Core.Installer.Services.SimHubDeviceProfileInstallationStepService));
        services.AddSingleton(typeof(SimOs.Core.Installer.Services.ISimHubDeviceProfileService), typeof(SimOs.Core.Installer.Services.SimHubDeviceProfileService));
        // SimHubInstallationService is also a typed HTTP client, and therefore transient, unlike
        // the singleton SimHub services around it. Its HttpClient is named after the type, so
        // client configuration added under that name applies to it.
        services.AddHttpClient<SimOs.Core.Installer.Services.SimHubInstallationService>();
        services.AddSingleton(typeof(SimOs.Core.Installer.Services.ISimHubProcessCoordinator), typeof(SimOs.Core.Installer.Services.SimHubProcessCoordinator));
        services.AddTransient(typeof(SimOs.Core.Installer.Services.Usbd480DriverInstallationService), typeof(SimOs.Core.Installer.Services.Usbd480DriverInstallationService));
        services.AddTransient(typeof(SimOs.Core.Installer.Services.VoCoreDriverInstallationService), typeof(SimOs.Core.Installer.Services.VoCoreDriverInstallationService));
        services.AddSingleton(typeof(SimOs.Core.Installer.UpdateCheckService), typeof(SimOs.Core.Installer.UpdateCheckService));
        services.AddSingleton(typeof(SimOs.Core.Led.IDeviceLedControl), typeof(SimOs.Core.Led.DeviceLedControl));
        // LED rendering types are transient, so each consumer that injects one gets its own
        // renderer instance rather than one shared across consumers.
        services.AddTransient(typeof(SimOs.Core.Led.Effects.Rendering.ILedEffectRenderer), typeof(SimOs.Core.Led.Effects.Rendering.LedEffectRenderer));
        services.AddTransient(typeof(SimOs.Core.Led.Effects.Rendering.MatrixGlyphRenderer), typeof(SimOs.Core.Led.Effects.Rendering.MatrixGlyphRenderer));
        services.AddTransient(typeof(SimOs.Core.Led.Effects.Rendering.RpmBarRenderer), typeof(SimOs.Core.Led.Effects.Rendering.RpmBarRenderer));
        services.AddSingleton(typeof(SimOs.Core.Led.Encoders.UltraLinkLightingPreferenceService), typeof(SimOs.Core.Led.Encoders.UltraLinkLightingPreferenceService));
        services.AddTransient(typeof(SimOs.Core.Led.Engine.LedEnginePreviewService), typeof(SimOs.Core.Led.Engine.LedEnginePreviewService));
        services.AddTransient(typeof(SimOs.Core.Led.Engine.LedRuleEngine), typeof(SimOs.Core.Led.Engine.LedRuleEngine));
        // The font, LED map and palette types below are singletons. All consumers within one
        // provider see the same object for each of those registrations.
        services.AddSingleton(typeof(SimOs.Core.Led.Fonts.MatrixFontRegistry), typeof(SimOs.Core.Led.Fonts.MatrixFontRegistry));
        services.AddSingleton(typeof(SimOs.Core.Led.LedMapRegistry), typeof(SimOs.Core.Led.LedMapRegistry));
        // FilePaletteManager is reachable both as the concrete class here and through
        // IPaletteManager on the next line. These are separate descriptors with separate service
        // types, so a consumer may depend on either name.
        services.AddSingleton(typeof(SimOs.Core.Led.Palettes.FilePaletteManager), typeof(SimOs.Core.Led.Palettes.FilePaletteManager));
        services.AddSingleton(typeof(SimOs.Core.Led.Palettes.IPaletteManager), typeof(SimOs.Core.Led.Palettes.FilePaletteManager));
        services.AddSingleton(typeof(SimOs.Core.Led.Palettes.PaletteApplier), typeof(SimOs.Core.Led.Palettes.PaletteApplier));
        services.AddSingleton(typeof(SimOs.Core.Led.Presets.ILedSidebarPresetStore), typeof(SimOs.Core.Led.Presets.LedSidebarPresetStore));
        services.AddSingleton(typeof(SimOs.Core.Led.Profiles.Defaults.BasicLedProfileComposer), typeof(SimOs.Core.Led.Profiles.Defaults.BasicLedProfileComposer));
        services.AddSingleton(typeof(SimOs.Core.Led.Profiles.Defaults.IDefaultProfileBuilder), typeof(SimOs.Core.Led.Profiles.Defaults.DefaultProfileBuilder));
        services.AddSingleton(typeof(SimOs.Core.Led.Profiles.IDeviceLedProfileSelector), typeof(SimOs.Core.Led.Profiles.DeviceLedProfileSelector));
        services.AddSingleton(typeof(SimOs.Core.Led.Profiles.LovelyCarDataProfileLoader), typeof(SimOs.Core.Led.Profiles.LovelyCarDataProfileLoader));
        services.AddSingleton(typeof(SimOs.Core.Led.Profiles.Persistence.IProfilePersistence), typeof(SimOs.Core.Led.Profiles.Persistence.FileProfilePersistence));
        services.AddSingleton(typeof(SimOs.Core.Led.Profiles.IProfileManager), typeof(SimOs.Core.Led.Profiles.ProfileManager));
        // ProfileUndoService is transient, so each consumer holds its own undo service object
        // instead of one shared by every consumer.
        services.AddTransient(typeof(SimOs.Core.Led.ProfileUndoService), typeof(SimOs.Core.Led.ProfileUndoService));
        services.AddSingleton(typeof(SimOs.Core.Led.Templates.RuleTemplateLoader), typeof(SimOs.Core.Led.Templates.RuleTemplateLoader));
        // Consumers can depend on either RuleTemplateLoader, from the previous line, or
        // IRuleTemplateLoader. Each name resolves to a RuleTemplateLoader through its own
        // singleton descriptor.
        services.AddSingleton(typeof(SimOs.Core.Led.Templates.IRuleTemplateLoader), typeof(SimOs.Core.Led.Templates.RuleTemplateLoader));
        services.AddTransient(typeof(SimOs.Core.Led.Thumbnails.LedThumbnailRenderer), typeof(SimOs.Core.Led.Thumbnails.LedThumbnailRenderer));
        // LegacyFirmwareUpdateManager is transient, so each resolve returns a new manager object.
        services.AddTransient(typeof(SimOs.Core.LegacyFirmwareUpdateManager), typeof(SimOs.Core.LegacyFirmwareUpdateManager));
        services.AddSingleton(typeof(SimOs.Core.TaskDialog.ITaskDialogPromptService), typeof(SimOs.Core.TaskDialog.TaskDialogPromptService));
        services.AddSingleton(typeof(SimOs.Core.Troubleshooting.ISetupEnvironment), typeof(SimOs.Core.Troubleshooting.SetupEnvironment));
        services.AddSingleton(typeof(SimOs.Core.Troubleshooting.ILedSourceSwitcher), typeof(SimOs.Core.Troubleshooting.LedSourceSwitcher));
        services.AddSingleton(typeof(SimOs.Core.Troubleshooting.ISetupWheelSource), typeof(SimOs.Core.Troubleshooting.DeviceManagerSetupWheelSource));
        services.AddSingleton(typeof(SimOs.Core.Troubleshooting.ISetupTroubleshooter), typeof(SimOs.Core.Troubleshooting.SetupTroubleshooter));
        services.AddSingleton(typeof(SimOs.Core.Visualizer.Services.RegionMapRegistry), typeof(SimOs.Core.Visualizer.Services.RegionMapRegistry));
        services.AddSingleton(typeof(SimOs.Core.WheelCheck.IWheelCheckScreen), typeof(SimOs.Core.WheelCheck.DeviceWheelCheckScreen));
        services.AddSingleton(typeof(SimOs.Core.WheelCheck.WheelCheckFirstConnectPrompt), typeof(SimOs.Core.WheelCheck.WheelCheckFirstConnectPrompt));
        services.AddSingleton(typeof(SimOs.Core.WheelCheck.IWheelCheckLeds), typeof(SimOs.Core.WheelCheck.AdapterWheelCheckLeds));
        services.AddSingleton(typeof(SimOs.Core.WheelCheck.IWheelCheckRecordWriter), typeof(SimOs.Core.WheelCheck.WheelCheckRecordWriter));
        services.AddSingleton(typeof(SimOs.Core.WheelCheck.IWheelCheckService), typeof(SimOs.Core.WheelCheck.WheelCheckService));
        services.AddSingleton(typeof(SimOs.Core.WheelCheck.IWheelCheckSimHub), typeof(SimOs.Core.WheelCheck.WheelCheckSimHub));
        // From here the registrations move from the SimOs.Core namespaces to SimOs.Services. They
        // all go into the same collection and provider, so Core and application services can take
        // each other as constructor parameters. The one exception is a chain of constructors that
        // loops back on itself, which the container rejects with an exception when it tries to
        // resolve the chain.
        services.AddSingleton(typeof(SimOs.Services.Account.AccountHandleCache), typeof(SimOs.Services.Account.AccountHandleCache));
        services.AddSingleton(typeof(SimOs.Services.Account.IProfilePhotoPrompt), typeof(SimOs.Services.Account.ProfilePhotoPrompt));
        services.AddSingleton(typeof(SimOs.Services.ApplicationExitCoordinator), typeof(SimOs.Services.ApplicationExitCoordinator));
        services.AddSingleton(typeof(SimOs.Services.Backup.IRestorePickerPrompt), typeof(SimOs.Services.Backup.RestorePickerPrompt));
        services.AddSingleton(typeof(SimOs.Services.Catalog.CatalogPublishedItems), typeof(SimOs.Services.Catalog.CatalogPublishedItems));
        services.AddSingleton(typeof(SimOs.Services.Catalog.ICatalogPublishPrompt), typeof(SimOs.Services.Catalog.CatalogPublishPrompt));
        services.AddSingleton(typeof(SimOs.Services.Catalog.ICatalogWheelSource), typeof(SimOs.Services.Catalog.CatalogWheelSource));
        services.AddSingleton(typeof(SimOs.Services.IConfirmationDialogService), typeof(SimOs.Services.ConfirmationDialogService));
        services.AddSingleton(typeof(SimOs.Services.IContentNavigationService), typeof(SimOs.Services.ContentNavigationService));
        services.AddSingleton(typeof(SimOs.Services.IDashboardImagePrompts), typeof(SimOs.Services.DashboardImagePrompts));
        services.AddSingleton(typeof(SimOs.Services.IFirstTimeSetup), typeof(SimOs.Services.FirstTimeSetup));
        services.AddSingleton(typeof(SimOs.Services.IFolderOpener), typeof(SimOs.Services.FolderOpener));
        services.AddSingleton(typeof(SimOs.Services.HelperProcessClient), typeof(SimOs.Services.HelperProcessClient));
        services.AddSingleton(typeof(SimOs.Services.IIdleScreenEditorLauncher), typeof(SimOs.Services.IdleScreenEditorLauncher));
        services.AddSingleton(typeof(SimOs.Services.ILedSourceOnboarding), typeof(SimOs.Services.LedSourceOnboarding));
        services.AddSingleton(typeof(SimOs.Services.ILedSourceSetupCheckPrompt), typeof(SimOs.Services.LedSourceSetupCheckPrompt));
        services.AddSingleton(typeof(SimOs.Services.ILegacySettingsImportPrompts), typeof(SimOs.Services.LegacySettingsImportPrompts));
        // The three library kinds are concrete singletons, each resolvable only by its own class
        // type. No common service type is registered for them in this method.
        services.AddSingleton(typeof(SimOs.Services.Library.Kinds.DashboardKind), typeof(SimOs.Services.Library.Kinds.DashboardKind));
        services.AddSingleton(typeof(SimOs.Services.Library.Kinds.LedProfileKind), typeof(SimOs.Services.Library.Kinds.LedProfileKind));
        services.AddSingleton(typeof(SimOs.Services.Library.Kinds.LedRuleSetKind), typeof(SimOs.Services.Library.Kinds.LedRuleSetKind));
        services.AddSingleton(typeof(SimOs.Services.Library.LibraryContentKinds), typeof(SimOs.Services.Library.LibraryContentKinds));
        services.AddSingleton(typeof(SimOs.Services.Library.LibraryDashboardPreviewRenderer), typeof(SimOs.Services.Library.LibraryDashboardPreviewRenderer));
        services.AddSingleton(typeof(SimOs.Services.Library.LibraryExportSession), typeof(SimOs.Services.Library.LibraryExportSession));
        services.AddSingleton(typeof(SimOs.Services.Library.ILibraryImportHost), typeof(SimOs.Services.Library.LibraryImportHost));
        // ILibraryImportSession is transient while ILibraryImportHost on the previous line is a
        // singleton. Each resolve gives a new session object, but a session injected into a
        // singleton's constructor would be kept for that singleton's whole lifetime.
        services.AddTransient(typeof(SimOs.Services.Library.ILibraryImportSession), typeof(SimOs.Services.Library.LibraryImportSession));
        services.AddSingleton(typeof(SimOs.Services.Library.LibraryLedPreviewRenderer), typeof(SimOs.Services.Library.LibraryLedPreviewRenderer));
        services.AddTransient(typeof(SimOs.Services.Library.LibraryPreviewService), typeof(SimOs.Services.Library.LibraryPreviewService));
        services.AddSingleton(typeof(SimOs.Services.Library.SafeModeImportNotice), typeof(SimOs.Services.Library.SafeModeImportNotice));
        // LicenseService and LiveTelemetryLookupService are concrete singletons, so consumers must
        // inject the class types directly.
        services.AddSingleton(typeof(SimOs.Services.LicenseService), typeof(SimOs.Services.LicenseService));
        services.AddSingleton(typeof(SimOs.Services.LiveTelemetryLookupService), typeof(SimOs.Services.LiveTelemetryLookupService));
        services.AddSingleton(typeof(SimOs.Services.IMainWindowActivator), typeof(SimOs.Services.MainWindowActivator));
        services.AddSingleton(typeof(SimOs.Services.INewWheelSetup), typeof(SimOs.Services.NewWheelSetup));
        services.AddSingleton(typeof(SimOs.Services.RecordingManager), typeof(SimOs.Services.RecordingManager));
        // SessionEndCoordinator and ApplicationExitCoordinator, registered above, are concrete
        // singletons. Each is one instance per provider for any class that injects it.
        services.AddSingleton(typeof(SimOs.Services.SessionEndCoordinator), typeof(SimOs.Services.SessionEndCoordinator));
        services.AddSingleton(typeof(SimOs.Services.Sharing.IDashboardExportService), typeof(SimOs.Services.Sharing.DashboardExportService));
        services.AddSingleton(typeof(SimOs.Services.Sharing.DashboardGrantStore), typeof(SimOs.Services.Sharing.DashboardGrantStore));
        services.AddSingleton(typeof(SimOs.Services.Sharing.IDashboardImportService), typeof(SimOs.Services.Sharing.DashboardImportService));
        services.AddSingleton(typeof(SimOs.Services.Sharing.IDashboardSharePrompts), typeof(SimOs.Services.Sharing.DashboardSharePrompts));
        services.AddSingleton(typeof(SimOs.Services.Sharing.IDashboardTrust), typeof(SimOs.Services.Sharing.DashboardTrust));
        // IImportCandidateQueue maps to a singleton ImportCandidateQueue, so every consumer that
        // takes the interface works with the same queue instance.
        services.AddSingleton(typeof(SimOs.Services.Sharing.IImportCandidateQueue), typeof(SimOs.Services.Sharing.ImportCandidateQueue));
        services.AddSingleton(typeof(SimOs.Services.Sharing.ILedImportRoute), typeof(SimOs.Services.Sharing.LedImportRoute));
        services.AddSingleton(typeof(SimOs.Services.Sharing.ILedProfileImportService), typeof(SimOs.Services.Sharing.LedProfileImportService));
        services.AddSingleton(typeof(SimOs.Services.Sharing.ILedProfileInUseRefresher), typeof(SimOs.Services.Sharing.LedProfileInUseRefresher));
        services.AddSingleton(typeof(SimOs.Services.Sharing.ILedRuleSetImportService), typeof(SimOs.Services.Sharing.LedRuleSetImportService));
        services.AddSingleton(typeof(SimOs.Services.Sharing.IRuleSetSharePrompts), typeof(SimOs.Services.Sharing.RuleSetSharePrompts));
        services.AddSingleton(typeof(SimOs.Services.Sharing.ISharePrompts), typeof(SimOs.Services.Sharing.SharePrompts));
        // This interface is declared under SimOs.Core.Led.Profiles.Importing, yet its
        // implementation lives in SimOs.Services. Core consumers receive the Services class only
        // through this registration, without naming it.
        services.AddSingleton(typeof(SimOs.Core.Led.Profiles.Importing.ISimHubLedProfileImportPrompts), typeof(SimOs.Services.SimHubLedProfileImportPrompts));
        services.AddSingleton(typeof(SimOs.Services.ITelemetryProcessingService), typeof(SimOs.Services.TelemetryProcessingService));
        // ContextualHelpSession is a singleton, so every view model or service that injects it
        // shares the same session instance.
        services.AddSingleton(typeof(SimOs.ViewModels.ContextualHelpSession), typeof(SimOs.ViewModels.ContextualHelpSession));
        // Most view models are transient. Each caller that resolves one gets a fresh instance, and
        // values held in one instance are not visible in another.
        services.AddTransient(typeof(SimOs.ViewModels.DashboardDesignerViewModel), typeof(SimOs.ViewModels.DashboardDesignerViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.DashboardPreviewViewModel), typeof(SimOs.ViewModels.DashboardPreviewViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.DebugTelemetryViewModel), typeof(SimOs.ViewModels.DebugTelemetryViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.DeviceDisplaySubPageViewModel), typeof(SimOs.ViewModels.DeviceDisplaySubPageViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.DeviceFirmwareSubPageViewModel), typeof(SimOs.ViewModels.DeviceFirmwareSubPageViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.DeviceGeneralSubPageViewModel), typeof(SimOs.ViewModels.DeviceGeneralSubPageViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.DeviceInputTestSubPageViewModel), typeof(SimOs.ViewModels.DeviceInputTestSubPageViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.DeviceLedSubPageViewModel), typeof(SimOs.ViewModels.DeviceLedSubPageViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.DeviceLogViewModel), typeof(SimOs.ViewModels.DeviceLogViewModel));
        // DeviceUltraLinkSubPageViewModel is a singleton, unlike the sibling device sub-page view
        // models around it. Every resolve returns the same object and its values carry over
        // between requests, while the DeviceUltraLinkSubPage view registered further down is
        // transient.
        services.AddSingleton(typeof(SimOs.ViewModels.DeviceUltraLinkSubPageViewModel), typeof(SimOs.ViewModels.DeviceUltraLinkSubPageViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.DiagnosticsViewModel), typeof(SimOs.ViewModels.DiagnosticsViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.LedProfileStudioViewModel), typeof(SimOs.ViewModels.LedProfileStudioViewModel));
        // The effect editor view models are transient, so each editor that is opened through the
        // container binds to its own view model instance.
        services.AddTransient(typeof(SimOs.ViewModels.Led.Effects.FlagColorMapEffectEditorViewModel), typeof(SimOs.ViewModels.Led.Effects.FlagColorMapEffectEditorViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.Effects.FlashEffectEditorViewModel), typeof(SimOs.ViewModels.Led.Effects.FlashEffectEditorViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.Effects.GradientEffectEditorViewModel), typeof(SimOs.ViewModels.Led.Effects.GradientEffectEditorViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.Effects.MatrixGlyphEffectEditorViewModel), typeof(SimOs.ViewModels.Led.Effects.MatrixGlyphEffectEditorViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.Effects.PerLedColorsEffectEditorViewModel), typeof(SimOs.ViewModels.Led.Effects.PerLedColorsEffectEditorViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.Effects.PulseEffectEditorViewModel), typeof(SimOs.ViewModels.Led.Effects.PulseEffectEditorViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.Effects.RpmBarEffectEditorViewModel), typeof(SimOs.ViewModels.Led.Effects.RpmBarEffectEditorViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.Effects.SolidColorEffectEditorViewModel), typeof(SimOs.ViewModels.Led.Effects.SolidColorEffectEditorViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.LedPaletteManagerViewModel), typeof(SimOs.ViewModels.Led.LedPaletteManagerViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.LedPerLedGridViewModel), typeof(SimOs.ViewModels.Led.LedPerLedGridViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.LedRuleEditorViewModel), typeof(SimOs.ViewModels.Led.LedRuleEditorViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.LedRulesWorkspaceViewModel), typeof(SimOs.ViewModels.Led.LedRulesWorkspaceViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.Led.LedSidebarViewModel), typeof(SimOs.ViewModels.Led.LedSidebarViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.LegacySettingsImportViewModel), typeof(SimOs.ViewModels.LegacySettingsImportViewModel));
        // TelemetryTesterViewModel is a singleton among transient view models. Its values persist
        // across every resolve until the provider is disposed.
        services.AddSingleton(typeof(SimOs.ViewModels.TelemetryTesterViewModel), typeof(SimOs.ViewModels.TelemetryTesterViewModel));
        services.AddTransient(typeof(SimOs.ViewModels.UnifiedDevicePageViewModel), typeof(SimOs.ViewModels.UnifiedDevicePageViewModel));
        // WheelCheckQcViewModel is a singleton, matching the singleton WheelCheckQcPage registered
        // at the end of the method. Each of the two resolves to one instance for the provider's
        // lifetime.
        services.AddSingleton(typeof(SimOs.ViewModels.WheelCheckQcViewModel), typeof(SimOs.ViewModels.WheelCheckQcViewModel));
        // Device sub-pages are transient, so each resolve creates a new page object and a single
        // page instance is never returned to two callers.
        services.AddTransient(typeof(SimOs.Views.Pages.Device.DeviceDiagnosticsSubPage), typeof(SimOs.Views.Pages.Device.DeviceDiagnosticsSubPage));
        services.AddTransient(typeof(SimOs.Views.Pages.Device.DeviceDisplaySubPage), typeof(SimOs.Views.Pages.Device.DeviceDisplaySubPage));
        services.AddTransient(typeof(SimOs.Views.Pages.Device.DeviceFirmwareSubPage), typeof(SimOs.Views.Pages.Device.DeviceFirmwareSubPage));
        services.AddTransient(typeof(SimOs.Views.Pages.Device.DeviceGeneralSubPage), typeof(SimOs.Views.Pages.Device.DeviceGeneralSubPage));
        services.AddTransient(typeof(SimOs.Views.Pages.Device.DeviceInputTestSubPage), typeof(SimOs.Views.Pages.Device.DeviceInputTestSubPage));
        services.AddTransient(typeof(SimOs.Views.Pages.Device.DeviceLedSubPage), typeof(SimOs.Views.Pages.Device.DeviceLedSubPage));
        services.AddTransient(typeof(SimOs.Views.Pages.Device.DevicePowerSubPage), typeof(SimOs.Views.Pages.Device.DevicePowerSubPage));
        services.AddTransient(typeof(SimOs.Views.Pages.Device.DeviceUltraLinkSubPage), typeof(SimOs.Views.Pages.Device.DeviceUltraLinkSubPage));
        // RensaRixDeviceLedSubPage is registered beside DeviceLedSubPage as a separate transient
        // page type. A caller chooses between them by asking for the class it wants.
        services.AddTransient(typeof(SimOs.Views.Pages.Device.RensaRixDeviceLedSubPage), typeof(SimOs.Views.Pages.Device.RensaRixDeviceLedSubPage));
        // WheelCheckQcPage, unlike the other pages, is a singleton. Every resolve returns the same
        // page object, so any values set on it persist for the life of the provider.
        services.AddSingleton<SimOs.Views.Pages.WheelCheckQcPage>();
        // Returning the collection lets the call be chained. Errors such as a missing constructor
        // dependency appear only when a service is resolved, or when the provider is built with
        // validation enabled.
        return services;
    }
}
